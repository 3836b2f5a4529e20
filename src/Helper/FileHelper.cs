using Microsoft.AspNetCore.Hosting;
using recapweb.Interfaces;

namespace recapweb.Helper
{
    /// <summary>
    /// Keeps media files under the content root: &lt;ContentRoot&gt;/&lt;folder&gt;/&lt;name&gt;.jpg for images and
    /// .mp4 for videos. The returned path is relative to the content root ("folder/name.jpg"), as
    /// the engines store it and prefix it with the web path.
    /// </summary>
    public class FileHelper : IFileHelper
    {
        private readonly string _rootPath;
        private readonly ILoggerManager log;

        public FileHelper(IWebHostEnvironment hostingEnvironment, ILoggerManager logger)
        {
            _rootPath = hostingEnvironment.ContentRootPath;
            log = logger;
        }

        public string SaveImage(string imgStrBase64, string folderContainer, string imgName)
        {
            return SaveFile(imgStrBase64, folderContainer, imgName + ".jpg");
        }

        public string SaveVideo(string videoStr, string folderContainer, string videoName)
        {
            return SaveFile(videoStr, folderContainer, videoName + ".mp4");
        }

        public string GetVideo64Base(string fullPathVideo)
        {
            return ReadFile(fullPathVideo);
        }

        public string GetVideo64BaseFromPartialPath(string partialVideoPath)
        {
            return ReadFile(Path.Combine(_rootPath, partialVideoPath));
        }

        public void ResizeImage(string stPhotoPath)
        {
            FfmpegHelper.ResizeImageFfmpeg(_rootPath, stPhotoPath, log);
        }

        public string GetImage64Base(string fullPathImage)
        {
            return ReadFile(fullPathImage);
        }

        public string GetImage64BaseFromPartialPath(string partialImgPath)
        {
            return ReadFile(Path.Combine(_rootPath, partialImgPath));
        }

        /// <summary>
        /// Decodes the base64 content and writes it, replacing a file of the same name; "" on failure.
        /// </summary>
        private string SaveFile(string base64, string folderContainer, string fileName)
        {
            try
            {
                log.InfoFormat("FileHelper::SaveFile folder {0}, file {1}", folderContainer, fileName);

                Directory.CreateDirectory(Path.Combine(_rootPath, folderContainer));
                string relativePath = $"{folderContainer}/{fileName}";
                File.WriteAllBytes(Path.Combine(_rootPath, relativePath), Convert.FromBase64String(base64));

                return relativePath;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("FileHelper::SaveFile {0}/{1} failed: {2}-{3}", folderContainer, fileName, ex.HResult, ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the file content as base64; "" when it cannot be read.
        /// </summary>
        private string ReadFile(string fullPath)
        {
            try
            {
                log.InfoFormat("FileHelper::ReadFile {0}", fullPath);
                return Convert.ToBase64String(File.ReadAllBytes(fullPath));
            }
            catch (Exception ex)
            {
                log.ErrorFormat("FileHelper::ReadFile {0} failed: {1}-{2}", fullPath, ex.HResult, ex.Message);
                return string.Empty;
            }
        }
    }
}
