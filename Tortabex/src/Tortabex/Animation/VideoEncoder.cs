using System;
using System.Collections.Generic;
using System.IO;

namespace Tortabex.Animation
{
    /// <summary>
    /// One unit of encoding work.
    /// </summary>
    public sealed class VideoEncodeJob
    {
        public string FramesDirectory { get; set; }
        public string FramePattern { get; set; } = "p_%05d.png";
        public int FrameCount { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int FramesPerSecond { get; set; }
        public string OutputPath { get; set; }

        public string FramePath(int index)
        {
            // The frame index is the only argument passed to the format.
            return Path.Combine(FramesDirectory, string.Format(bva.epy.BBp(), (object)index));
        }
    }

    /// <summary>
    /// The catalogue of encoders, in the order they should be tried: a bundled FFmpeg,
    /// an installed FFmpeg, then Windows' built-in encoder.
    /// </summary>
    public static class VideoEncoderCatalog
    {
        public const string Requirement = "No MP4 encoder is available on this PC.\n\n" + "Pixy can use either of these:\n" + "  • FFmpeg — install it (for example: winget install Gyan.FFmpeg) or place " + "ffmpeg.exe in an \"ffmpeg\" folder next to Pixy.dll.\n" + "  • Windows' built-in H.264 encoder — on Windows \"N\" editions, install the " + "Media Feature Pack.\n\n" + "The rendered frames can still be saved as a PNG image sequence.";

        public static IReadOnlyList<IVideoEncoder> All()
        {
            List<IVideoEncoder> il = new List<IVideoEncoder>();

            // Two FFmpeg copies: the one shipped next to the add-in is tried first, then one
            // the user installed, unless it is the very same file.
            string text = FindBundledFfmpeg();
            if (text != null)
            {
                il.Add(new FfmpegVideoEncoder(text, VideoEncoderOrigin.Bundled));
            }
            string text2 = FindInstalledFfmpeg();
            // Compared case-insensitively because Windows paths are case-insensitive. This avoids
            // listing the same executable twice.
            if (text2 != null && !string.Equals(text2, text, StringComparison.OrdinalIgnoreCase))
            {
                il.Add(new FfmpegVideoEncoder(text2, VideoEncoderOrigin.Installed));
            }
            // Always appended last, so the list is never empty and Windows' encoder is the final
            // fallback.
            il.Add(new MediaFoundationVideoEncoder());
            return il;
        }

        /// <summary>
        /// The first encoder that can genuinely do the job, explaining the rest if none can.
        /// </summary>
        public static IVideoEncoder FindAvailable(out string whyNot)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            foreach (IVideoEncoder item in All())
            {
                // The first available encoder wins, so the order from All() decides the
                // preference.
                if (item.IsAvailable(out var why))
                {
                    whyNot = null;
                    return item;
                }
                // Each rejected encoder adds one line, its name and the reason it gave.
                stringBuilder.AppendLine(item.Name + bva.epy.di() + why);
            }
            // Trim removes the trailing line break that AppendLine leaves.
            whyNot = stringBuilder.ToString().Trim();
            return null;
        }

        private static string FindBundledFfmpeg()
        {
            // Any failure while probing means no bundled copy: null is returned rather than an
            // exception thrown.
            try
            {
                // Location can be empty for an assembly loaded without a file, which is covered by
                // the empty check below.
                string directoryName = Path.GetDirectoryName(typeof(VideoEncoderCatalog).Assembly.Location);
                if (string.IsNullOrEmpty(directoryName))
                {
                    return null;
                }
                string path = Path.Combine(directoryName, bva.epy.BBq(), bva.epy.BBR());
                if (File.Exists(path))
                {
                    return path;
                }

                // One folder deeper as well, for install layouts that nest the binary further.
                string path2 = Path.Combine(directoryName, bva.epy.BBq(), bva.epy.xu(), bva.epy.BBR());
                if (File.Exists(path2))
                {
                    return path2;
                }

                // And directly next to the assembly, in case a build lays it flat.
                string path3 = Path.Combine(directoryName, bva.epy.BBR());
                if (File.Exists(path3))
                {
                    return path3;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// FFmpeg the user has installed themselves: on PATH first, then the places the
        /// common installers drop it. Winget puts the build under LocalAppData with the
        /// binary buried a little deeper, so its package folders are searched as well.
        /// </summary>
        private static string FindInstalledFfmpeg()
        {
            List<string> list = new List<string>();
            try
            {
                // A missing variable falls back to a default, and entries are split on the
                // platform's path separator.
                string[] array = (Environment.GetEnvironmentVariable(bva.epy.BBr()) ?? bva.epy.cD()).Split(Path.PathSeparator);
                foreach (string value in array)
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // Surrounding quotes and spaces are stripped, because PATH entries may
                        // carry them.
                        list.Add(Path.Combine(value.Trim().Trim('"'), bva.epy.BBR()));
                    }
                }
            }
            catch
            {
            }
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folderPath2 = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string folderPath3 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string folderPath4 = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            list.Add(Path.Combine(folderPath, bva.epy.BBS(), bva.epy.BBs(), bva.epy.BBT(), bva.epy.BBR()));
            list.Add(Path.Combine(folderPath4, bva.epy.BBt(), bva.epy.xu(), bva.epy.BBR()));
            list.Add(Path.Combine(folderPath2, bva.epy.BBU(), bva.epy.BBu(), bva.epy.BBR()));
            list.Add(Path.Combine(folderPath3, bva.epy.BBq(), bva.epy.xu(), bva.epy.BBR()));
            list.Add(bva.epy.BBV());
            try
            {
                string path = Path.Combine(folderPath, bva.epy.BBS(), bva.epy.BBs(), bva.epy.BBv());
                if (Directory.Exists(path))
                {
                    string[] directories = Directory.GetDirectories(path, bva.epy.BBW());
                    foreach (string searchPath in directories)
                    {
                        list.AddRange(Directory.GetFiles(searchPath, bva.epy.BBR(), SearchOption.AllDirectories));
                    }
                }
            }
            catch
            {
            }
            // The first existing candidate wins in insertion order: PATH entries, then fixed
            // locations, then the package-folder search.
            foreach (string item in list)
            {
                try
                {
                    if (File.Exists(item))
                    {
                        // Returned as a full path so it can be compared with the bundled path in
                        // All().
                        return Path.GetFullPath(item);
                    }
                }
                catch
                {
                }
            }
            return null;
        }
    }
}
