/*
 * Exports an animated scene as numbered PNG frames and, unless only frames are wanted, hands them
 * to a video encoder. ExportAsync checks the inputs and picks an encoder on the caller's thread,
 * then Run does the work on the thread pool. Run splits rendering across several workers that
 * claim frame indices from a shared counter, each with its own renderer and frame buffer. The
 * frames are then encoded and the output file is checked. Progress uses 0 to 0.8 for rendering and
 * 0.8 to 1 for encoding, or the whole range when no encoder runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Pixy.Licensing;

namespace Tortabex.Animation
{
    /// <summary>
    /// Result of an export run.
    /// </summary>
    public sealed class VideoExportResult
    {
        /// <summary>
        /// Set only when an encoder ran and wrote a non-empty file at the output path.
        /// </summary>
        public string VideoPath { get; set; }
        /// <summary>
        /// Null when the frames were written to a temporary folder, because that folder is deleted
        /// before Run returns.
        /// </summary>
        public string FramesDirectory { get; set; }
        public string EncoderName { get; set; }
        public int Frames { get; set; }
        public TimeSpan Elapsed { get; set; }
    }

    /// <summary>
    /// Renders a scene offline, frame by frame, into PNG frames and optionally
    /// encodes them into a video. All heavy work happens on background threads.
    /// </summary>
    public static class VideoExporter
    {
        /// <summary>
        /// Exports on a background thread.
        /// </summary>
        public static Task<VideoExportResult> ExportAsync(AnimationScene scene, SceneLayout layout, CameraSnapshot camera,
            VideoExportOptions options, IProgress<VideoExportProgress> progress, CancellationToken cancel)
        {
            // Argument errors are thrown here, synchronously, rather than through the returned
            // task.
            if (scene == null || layout == null) { throw new ArgumentNullException(); }
            if (camera == null || !camera.IsUsable) { throw new InvalidOperationException("No camera position."); }
            if (options == null || (!options.FramesOnly && string.IsNullOrWhiteSpace(options.OutputPath)))
            {
                throw new ArgumentException("Output path missing.", nameof(options));
            }

            // Pick an encoder up front
            IVideoEncoder encoder = null;
            // An encoder the options name but report as unavailable is replaced by the first one
            // the catalog finds, so the output may come from a different encoder than requested.
            if (!options.FramesOnly)
            {
                encoder = options.Encoder;
                string unavailable;
                if (encoder == null || !encoder.IsAvailable(out unavailable))
                {
                    encoder = VideoEncoderCatalog.FindAvailable(out unavailable);
                }
                if (encoder == null)
                {
                    throw new InvalidOperationException("No video encoder found – install FFmpeg/RIFE "
                                                      + "(Pro → Download video creation tools).");
                }
            }

            // The background task uses the result of Clone rather than the caller's snapshot.
            var cam = camera.Clone();
            return Task.Run(() => Run(scene, layout, cam, options, encoder, progress, cancel), cancel);
        }

        private static VideoExportResult Run(AnimationScene scene, SceneLayout layout, CameraSnapshot cam,
                                             VideoExportOptions options, IVideoEncoder encoder,
                                             IProgress<VideoExportProgress> progress, CancellationToken cancel)
        {
            var sw = Stopwatch.StartNew();
            var playback = layout.Definition.Playback;
            // Clearing the lowest bit rounds down to an even number: 1081 becomes 1080, and
            // anything below 16 becomes 16.
            int width = Math.Max(16, options.Width) & ~1; // round down to even number (yuv420)
            int height = Math.Max(16, options.Height) & ~1;
            int frames = playback.FrameCount;

            // Target folder for the PNG frames
            string framesDir;
            bool framesAreTemp;
            // Frames that are kept go next to the output file, e.g. "out/clip.mp4" gives
            // "out/clip_frames". Otherwise a unique folder under the temp path is used.
            if (options.FramesOnly || options.KeepFrames)
            {
                string baseName = string.IsNullOrWhiteSpace(options.OutputPath)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Dorlevik")
                    : Path.Combine(Path.GetDirectoryName(options.OutputPath) ?? ".",
                                   Path.GetFileNameWithoutExtension(options.OutputPath));
                framesDir = baseName + "_frames";
                framesAreTemp = false;
            }
            else
            {
                framesDir = Path.Combine(Path.GetTempPath(), "Pixy_frames", Guid.NewGuid().ToString("N"));
                framesAreTemp = true;
            }
            Directory.CreateDirectory(framesDir);
            // If an existing frames directory is being reused: remove leftovers from previous
            // runs so encoders (which glob the directory) don't mix old/new frames.
            if (!framesAreTemp)
            {
                foreach (var stale in Directory.GetFiles(framesDir, "p_*.png"))
                {
                    try { File.Delete(stale); } catch { }
                }
            }

            // Trial frames get a small corner logo stamped on the pixels of the saved PNG.
            // The stamp is built once and only blended into the stored pixels.
            TrialWatermark watermark = null;
            try
            {
                if (LicenseService.IsTrial())
                {
                    // The stamp is sized for the final even width and height, which StampedCopy
                    // relies on for its offsets.
                    watermark = TrialWatermark.Build(width, height);
                }
            }
            catch (Exception)
            {
                // watermark is best-effort; an export must never fail because of it
            }

            bool success = false;
            try
            {
                // Supersample 2x up to 1440p-sized outputs, 1x above.
                int ss = ((long)width * height <= 2560L * 1440) ? 2 : 1;
                long takeLoad = (long)width * height * ss * ss; // per-frame sample load

                // Several frame renderers, one per worker; fewer workers for large sample loads.
                int workers = Math.Max(1, Math.Min(takeLoad > 10000000L ? 2 : 3,
                                  Environment.ProcessorCount - 1));
                // next starts at -1 so the first Interlocked.Increment hands out frame 0. Each
                // index goes to exactly one worker, but frames finish in any order.
                int done = 0; int next = -1;
                var tasks = new Task[workers];
                Action worker = () =>
                {
                    // Each worker builds its own renderer and frame buffer, so nothing mutable is
                    // shared between threads apart from the two counters.
                    var renderer = new SoftwareFrameRenderer(cam, width, height, ss, true);
                    renderer.SetBackdrop(options.Backdrop);
                    renderer.Attach(scene, layout);
                    var buffer = AnimationScene.CreateFrameBuffer(layout);
                    int idx;
                    while ((idx = Interlocked.Increment(ref next)) < frames)
                    {
                        cancel.ThrowIfCancellationRequested();
                        double t = playback.TimeOfFrame(idx);
                        AnimationScene.EvaluateFrame(scene, layout, t, buffer);
                        // Sun/shadow follows the animation timeline.
                        renderer.SetSun(scene.Sun?.At(layout.Definition, playback.Normalize(t)));
                        // Moving camera modes follow their path; "Scene" leaves the captured camera untouched.
                        if (options.Camera != VideoCameraMode.Scene)
                        {
                            renderer.SetCamera(CameraPaths.At(cam, options.Camera,
                                frames > 1 ? (double)idx / (frames - 1) : 0.0));
                        }
                        renderer.Present(buffer);
                        SavePng(watermark != null ? watermark.StampedCopy(renderer.Image, width) : renderer.Image,
                                width, height, Path.Combine(framesDir, string.Format("p_{0:D5}.png", idx)));
                        // done counts completed frames, not the index, so progress rises steadily
                        // even though frames finish out of order.
                        int d = Interlocked.Increment(ref done);
                        progress?.Report(new VideoExportProgress
                        {
                            Stage = $"Rendered – #{d}/{frames}",
                            Fraction = encoder == null ? (double)d / frames : 0.8 * d / frames
                        });
                    }
                    renderer.Detach();
                };
                for (int w = 0; w < workers; w++) { tasks[w] = Task.Run(worker, cancel); }
                try
                {
                    Task.WaitAll(tasks);
                }
                catch (AggregateException aex)
                {
                    // If cancellation was requested, it takes priority over whatever failure the
                    // workers raised.
                    cancel.ThrowIfCancellationRequested();
                    // Only the first failure is reported. Cancellation passes through unchanged,
                    // and any other error is wrapped with a rendering message.
                    var inner = aex.Flatten().InnerExceptions[0];
                    if (inner is OperationCanceledException)
                    {
                        throw inner;
                    }
                    throw new InvalidOperationException(
                        "Rendering failed: " + inner.Message,
                        inner);
                }
                cancel.ThrowIfCancellationRequested();

                var result = new VideoExportResult { Frames = frames, FramesDirectory = framesAreTemp ? null : framesDir };

                // Encoding
                if (encoder != null)
                {
                    progress?.Report(new VideoExportProgress { Stage = "Encoding – " + encoder.Name, Fraction = 0.8 });
                    var job = new VideoEncodeJob
                    {
                        FramesDirectory = framesDir,
                        FrameCount = frames,
                        Width = width,
                        Height = height,
                        FramesPerSecond = playback.FramesPerSecond,
                        OutputPath = options.OutputPath
                    };
                    // GetFullPath makes a bare file name resolve to the current directory, so the
                    // directory to create is never empty.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.OutputPath)) ?? ".");
                    encoder.Encode(job, new SyncProgress(f => progress?.Report(
                        new VideoExportProgress { Stage = "Encoding – " + encoder.Name, Fraction = 0.8 + 0.2 * f })), cancel);
                    // A missing or zero-length output is treated as a failure even when Encode
                    // returned normally.
                    if (!File.Exists(options.OutputPath) || new FileInfo(options.OutputPath).Length == 0)
                    {
                        throw new InvalidOperationException(encoder.Name + " did not produce a video file.");
                    }
                    result.VideoPath = options.OutputPath;
                    result.EncoderName = encoder.Name;
                }
                result.Elapsed = sw.Elapsed;
                success = true;
                return result;
            }
            finally
            {
                // A temporary frame folder is removed whether or not the export succeeded. A
                // folder the user chose to keep survives failures too.
                if (framesAreTemp || (!success && !options.FramesOnly && !options.KeepFrames))
                {
                    try { Directory.Delete(framesDir, true); } catch { }
                }
            }
        }

        /// <summary>
        /// Expects tightly packed BGRA rows of width×4 bytes.
        /// </summary>
        private static void SavePng(byte[] bgra, int width, int height, string path)
        {
            // Image data is BGRA, matching the memory layout of Format32bppArgb.
            using (var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bmp.PixelFormat);
                try
                {
                    for (int y = 0; y < height; y++)
                    {
                        // Copied row by row because the bitmap's Stride may include padding beyond
                        // width×4 bytes.
                        Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
                    }
                }
                finally { bmp.UnlockBits(data); }
                bmp.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Trial watermark: a text label in the bottom right corner, rendered once and blended into the
        /// pixels of each saved frame. Sizes are relative to the output height.
        /// </summary>
        private sealed class TrialWatermark
        {
            /// <summary>
            /// The label is measured and drawn once in Build. Each frame then only pays for a
            /// per-pixel blend.
            /// </summary>
            private const string Text = "Made with Pixy";
            private byte[] _bgra; // BGRA pixels of the stamp
            private int _x, _y, _w, _h;

            public static TrialWatermark Build(int width, int height)
            {
                // At 1080 pixels high the font is 41.5 px. Below 364 pixels the 14 px minimum
                // applies.
                float font = Math.Max(14f, height / 26f);
                using (var fnt = new Font("Segoe UI", font, FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    SizeF sz;
                    using (var probe = new Bitmap(1, 1))
                    using (var pg = Graphics.FromImage(probe))
                    {
                        sz = pg.MeasureString(Text, fnt);
                    }
                    int padX = (int)(font * 0.7f), padY = (int)(font * 0.3f); // padding
                    // The stamp is clipped to the frame size so its buffer never covers more than
                    // the frame.
                    int w = Math.Min(width, (int)Math.Ceiling(sz.Width) + padX * 2);
                    int h = Math.Min(height, (int)Math.Ceiling(sz.Height) + padY * 2);
                    // At 1080 pixels high the margin is 27. Position is clamped at 0 so a stamp as
                    // wide as the frame starts at the left edge.
                    int margin = Math.Max(8, height / 40);
                    var wm = new TrialWatermark
                    {
                        _w = w, _h = h,
                        _x = Math.Max(0, width - w - margin),
                        _y = Math.Max(0, height - h - margin),
                        _bgra = new byte[w * h * 4]
                    };
                    using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        using (var bg = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                        using (var fg = new SolidBrush(Color.FromArgb(240, 255, 255, 255)))
                        using (var gp = new GraphicsPath())
                        {
                            g.Clear(Color.Transparent);
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                            // r is the smaller side, so the two 180° arcs form semicircular ends
                            // joined by the closed figure, giving a pill shape.
                            float r = Math.Min(h - 1, w - 1); // round corners
                            gp.AddArc(0, 0, r, r, 90, 180); gp.AddArc(w - 1 - r, 0, r, r, 270, 180);
                            gp.CloseFigure();
                            g.FillPath(bg, gp);
                            g.DrawString(Text, fnt, fg, padX, padY);
                        }
                        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, bmp.PixelFormat);
                        try
                        {
                            for (int y = 0; y < h; y++)
                            {
                                // Rows are repacked into a tight w×4 layout that matches the
                                // indexing in StampedCopy.
                                Marshal.Copy(data.Scan0 + y * data.Stride, wm._bgra, y * w * 4, w * 4);
                            }
                        }
                        finally { bmp.UnlockBits(data); }
                    }
                    return wm;
                }
            }

            /// <summary>Frame copy with the watermark alpha-blended into its corner area.</summary>
            public byte[] StampedCopy(byte[] frame, int width)
            {
                // Works on a clone so the renderer's own image is left unchanged.
                var copy = (byte[])frame.Clone();
                for (int row = 0; row < _h; row++)
                {
                    int s = row * _w * 4;
                    int d = ((_y + row) * width + _x) * 4;
                    for (int col = 0; col < _w; col++)
                    {
                        // Fully transparent stamp pixels are skipped. The bounds check stops any
                        // write past the end of the frame.
                        int a = _bgra[s + 3];
                        if (a != 0 && d + 2 < copy.Length)
                        {
                            int inv = 255 - a;
                            // Integer blend of stamp and frame by the stamp's alpha. Black at
                            // alpha 120 over a channel of 200 gives (0×120 + 200×135)/255 = 105.
                            // The frame's alpha byte is left unchanged.
                            copy[d] = (byte)((_bgra[s] * a + copy[d] * inv) / 255);
                            copy[d + 1] = (byte)((_bgra[s + 1] * a + copy[d + 1] * inv) / 255);
                            copy[d + 2] = (byte)((_bgra[s + 2] * a + copy[d + 2] * inv) / 255);
                        }
                        s += 4;
                        d += 4;
                    }
                }
                return copy;
            }
        }

        /// <summary>
        /// Calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to a captured synchronization context.
        /// </summary>
        private sealed class SyncProgress : IProgress<double>
        {
            private readonly Action<double> _report;
            public SyncProgress(Action<double> report) { _report = report; }
            public void Report(double value) { _report?.Invoke(value); }
        }
    }
}
