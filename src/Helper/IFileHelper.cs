/*
 * Declares media file operations. Base64 image or video strings are saved into a named folder, and
 * images and videos are read back as Base64 by full or partial path.
 */
using recapweb.Models;

namespace recapweb.Helper
{
    public interface IFileHelper
    {
        string SaveImage(string imgStrBase64, string folderContainer, string imgName);
        string SaveVideo(string videoStr, string folderContainer, string videoName);

        string GetVideo64Base(string fullPathVideo);

        string GetVideo64BaseFromPartialPath(string partialVideoPath);

        /// <summary>
        /// Returns nothing, so callers get no success signal from the result.
        /// </summary>
        void ResizeImage(string stPhotoPath);

        string GetImage64Base(string fullPathImage);

        string GetImage64BaseFromPartialPath(string partialImgPath);
    }
}
