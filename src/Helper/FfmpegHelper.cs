using System.Diagnostics;
using System.Globalization;
using recapweb.Interfaces;

namespace recapweb.Helper
{
    /// <summary>
    /// Runs ffmpeg/ffprobe (from PATH) on media files. Paths are relative to rootPath, the content
    /// root (an absolute path also works, Path.Combine keeps it). A resized file replaces the
    /// original under the same name; a failed run is logged and leaves the original untouched.
    /// </summary>
    public static class FfmpegHelper
    {
        private const string ImageScale = "scale=w='min(1080,iw)':h='min(1080,ih)':force_original_aspect_ratio=decrease";
        private const string VideoScale = "scale=w='min(1280,iw)':h='min(1280,ih)':force_original_aspect_ratio=decrease:force_divisible_by=2";
        private const string StoryScale = "scale=1280:720:force_original_aspect_ratio=decrease,pad=1280:720:(ow-iw)/2:(oh-ih)/2,setsar=1";
        private static readonly string[] H264Aac = { "-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "128k", "-movflags", "+faststart" };

        /// <summary>
        /// ffprobe's format duration in seconds as printed (e.g. "2.000000\n").
        /// </summary>
        public static string GetDuration(string rootPath, string videoPath)
        {
            RunProcess("ffprobe", out string output, out _, "-v", "error", "-show_entries", "format=duration",
                "-of", "default=noprint_wrappers=1:nokey=1", Path.Combine(rootPath, videoPath));
            return output;
        }

        /// <summary>
        /// Scales the image down to at most 1080x1080, keeping its aspect ratio and file name.
        /// </summary>
        public static void ResizeImageFfmpeg(string rootPath, string imageFile, ILoggerManager log)
        {
            log.InfoFormat("FfmpegHelper::ResizeImageFfmpeg file {0}", imageFile);
            string fullPath = Path.Combine(rootPath, imageFile);
            string tempPath = TempPathFor(fullPath);

            if (RunFfmpeg(log, "ResizeImageFfmpeg", "-i", fullPath, "-vf", ImageScale, "-frames:v", "1", "-update", "1", "-q:v", "2", tempPath))
            {
                File.Move(tempPath, fullPath, true);
            }
        }

        /// <summary>
        /// Re-encodes the video as H.264/AAC mp4 scaled down to at most 1280 per side, under the
        /// same name, and sets duration (seconds) from the resulting file.
        /// </summary>
        public static void ResizeVideoFfmpeg(string rootPath, string videoFile, ILoggerManager log, ref double duration)
        {
            log.InfoFormat("FfmpegHelper::ResizeVideoFfmpeg file {0}", videoFile);
            string fullPath = Path.Combine(rootPath, videoFile);
            string tempPath = TempPathFor(fullPath);

            var args = new List<string> { "-i", fullPath, "-map", "0:v:0", "-map", "0:a:0?", "-vf", VideoScale };
            args.AddRange(H264Aac);
            args.Add(tempPath);
            if (RunFfmpeg(log, "ResizeVideoFfmpeg", args.ToArray()))
            {
                File.Move(tempPath, fullPath, true);
            }

            if (double.TryParse(GetDuration(rootPath, videoFile).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            {
                duration = seconds;
            }
            log.InfoFormat("FfmpegHelper::ResizeVideoFfmpeg file {0}, duration {1}", videoFile, duration);
        }

        /// <summary>
        /// Writes the first frame of the video beside it as &lt;name&gt;.jpg and returns that path
        /// (relative when videoFile is); null when no frame could be taken.
        /// </summary>
        public static string ExtractFrameImageFfmpeg(string rootPath, string videoFile, ILoggerManager log)
        {
            log.InfoFormat("FfmpegHelper::ExtractFrameImageFfmpeg file {0}", videoFile);
            string imageFile = Path.ChangeExtension(videoFile, ".jpg");
            string fullPath = Path.Combine(rootPath, imageFile);
            string tempPath = TempPathFor(fullPath);

            if (!RunFfmpeg(log, "ExtractFrameImageFfmpeg", "-i", Path.Combine(rootPath, videoFile), "-frames:v", "1", "-update", "1", "-q:v", "2", tempPath))
            {
                return null;
            }

            File.Move(tempPath, fullPath, true);
            return imageFile;
        }

        /// <summary>
        /// Replaces the audio of videoFile with audioFile (base64 content, written beside the video as
        /// audioFileName and removed afterwards), padded with silence or cut to the video's length.
        /// The result is &lt;video folder&gt;/&lt;outFileName&gt;.mp4; its path relative to webPath is returned,
        /// null on failure.
        /// </summary>
        public static string MergeVideoAudioFiles(string webPath, string videoFile, string audioFile, string audioFileName, string outFileName, ILoggerManager log)
        {
            log.InfoFormat("FfmpegHelper::MergeVideoAudioFiles video {0}, out {1}", videoFile, outFileName);
            string folder = Path.GetDirectoryName(videoFile);
            string audioPath = Path.Combine(webPath, folder, audioFileName);
            string outFile = Path.Combine(folder, outFileName + ".mp4");

            try
            {
                File.WriteAllBytes(audioPath, Convert.FromBase64String(audioFile));

                if (!RunFfmpeg(log, "MergeVideoAudioFiles", "-i", Path.Combine(webPath, videoFile), "-i", audioPath,
                        "-map", "0:v:0", "-map", "1:a:0", "-c:v", "copy", "-c:a", "aac", "-b:a", "128k", "-af", "apad", "-shortest",
                        "-movflags", "+faststart", Path.Combine(webPath, outFile)))
                {
                    return null;
                }

                return outFile;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("FfmpegHelper::MergeVideoAudioFiles video {0} failed: {1}-{2}", videoFile, ex.HResult, ex.Message);
                return null;
            }
            finally
            {
                File.Delete(audioPath);
            }
        }

        /// <summary>
        /// Joins the clips of an ffmpeg concat list ("file '&lt;path&gt;'" lines) into
        /// &lt;webRoot&gt;/stories/&lt;recapId&gt;.mp4 (1280x720, H.264/AAC), replacing the previous story only
        /// when the new one is complete; an empty list removes the story. False when ffmpeg fails.
        /// </summary>
        public static bool CreateStory(ulong recapId, string webRoot, string clipListFile, ILoggerManager log)
        {
            log.InfoFormat("FfmpegHelper::CreateStory recap {0}, list {1}", recapId, clipListFile);
            string storiesFolder = Path.Combine(webRoot, "stories");
            Directory.CreateDirectory(storiesFolder);
            string storyPath = Path.Combine(storiesFolder, recapId + ".mp4");
            string tempPath = TempPathFor(storyPath);

            // A recap without clips has no story: the previous one goes.
            if (new FileInfo(clipListFile).Length == 0)
            {
                File.Delete(storyPath);
                return true;
            }

            var args = new List<string> { "-f", "concat", "-safe", "0", "-i", clipListFile, "-vf", StoryScale };
            args.AddRange(H264Aac);
            args.Add(tempPath);
            if (!RunFfmpeg(log, "CreateStory", args.ToArray()))
            {
                return false;
            }

            File.Move(tempPath, storyPath, true);
            return true;
        }

        /// <summary>
        /// "dir/name.ext" → "dir/name.tmp.ext": the extension stays last so ffmpeg picks the format.
        /// </summary>
        private static string TempPathFor(string fullPath)
        {
            return Path.ChangeExtension(fullPath, ".tmp" + Path.GetExtension(fullPath));
        }

        /// <summary>
        /// Runs ffmpeg with -y -nostdin; on a non-zero exit logs its error output, removes the
        /// (temporary or new) output file, the last argument, and returns false.
        /// </summary>
        private static bool RunFfmpeg(ILoggerManager log, string operation, params string[] args)
        {
            int exitCode = RunProcess("ffmpeg", out _, out string error, new[] { "-y", "-nostdin", "-v", "error" }.Concat(args).ToArray());
            if (exitCode != 0)
            {
                log.ErrorFormat("FfmpegHelper::{0} ffmpeg exit code {1}: {2}", operation, exitCode, error);
                File.Delete(args[args.Length - 1]);
                return false;
            }

            return true;
        }

        private static int RunProcess(string fileName, out string output, out string error, params string[] args)
        {
            var startInfo = new ProcessStartInfo(fileName)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using (Process process = Process.Start(startInfo))
            {
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                error = errorTask.Result;
                return process.ExitCode;
            }
        }
    }
}
