using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Tortabex.Animation
{
    /// <summary>Turns a folder of PNG frames into a video file.</summary>
    public interface IVideoEncoder
    {
        string Name { get; }
        /// <summary>Whether this encoder can run on this PC; <paramref name="why"/> says why not.</summary>
        bool IsAvailable(out string why);
        void Encode(VideoEncodeJob job, IProgress<double> progress, CancellationToken cancel);
    }

    /// <summary>Where an FFmpeg copy was found.</summary>
    public enum VideoEncoderOrigin
    {
        Bundled,
        Installed
    }

    /// <summary>Encodes with an ffmpeg executable: H.264 in an MP4 (yuv420p).</summary>
    public sealed class FfmpegVideoEncoder : IVideoEncoder
    {
        private readonly string _path;
        private readonly VideoEncoderOrigin _origin;

        public FfmpegVideoEncoder(string path, VideoEncoderOrigin origin)
        {
            _path = path;
            _origin = origin;
        }

        public string Name => _origin == VideoEncoderOrigin.Bundled ? "FFmpeg (bundled)" : "FFmpeg";

        public bool IsAvailable(out string why)
        {
            why = File.Exists(_path) ? null : "not found at " + _path;
            return why == null;
        }

        public void Encode(VideoEncodeJob job, IProgress<double> progress, CancellationToken cancel)
        {
            var start = new ProcessStartInfo(_path)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            foreach (var arg in new[]
            {
                "-y", "-framerate", job.FramesPerSecond.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-i", Path.Combine(job.FramesDirectory, job.FramePattern),
                "-frames:v", job.FrameCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-c:v", "libx264", "-pix_fmt", "yuv420p", "-movflags", "+faststart", job.OutputPath
            })
            {
                start.ArgumentList.Add(arg);
            }

            using var process = Process.Start(start) ?? throw new InvalidOperationException(Name + " did not start.");
            var frameLine = new Regex(@"frame=\s*(\d+)");
            process.OutputDataReceived += (_, __) => { };
            process.ErrorDataReceived += (_, e) =>
            {
                var m = e.Data == null ? null : frameLine.Match(e.Data);
                if (m != null && m.Success && job.FrameCount > 0)
                {
                    progress?.Report(Math.Min(1.0, int.Parse(m.Groups[1].Value) / (double)job.FrameCount));
                }
            };
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            while (!process.WaitForExit(200))
            {
                if (cancel.IsCancellationRequested)
                {
                    try { process.Kill(true); } catch { }
                    cancel.ThrowIfCancellationRequested();
                }
            }
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(Name + " failed with exit code " + process.ExitCode + ".");
            }
            progress?.Report(1.0);
        }
    }

    /// <summary>
    /// Windows' built-in H.264 encoder through a Media Foundation sink writer (Windows only; the
    /// calls compile everywhere and are only made on Windows).
    /// </summary>
    public sealed class MediaFoundationVideoEncoder : IVideoEncoder
    {
        public string Name => "Windows Media Foundation";

        public bool IsAvailable(out string why)
        {
            why = null;
            if (!OperatingSystem.IsWindows())
            {
                why = "only available on Windows";
                return false;
            }
            try
            {
                // The H.264 encoder is missing on "N" editions without the Media Feature Pack: a
                // sink writer for an MP4 with an H.264 stream is the real test.
                Marshal.ThrowExceptionForHR(MFStartup(MF_VERSION, 0));
                try
                {
                    string probe = Path.Combine(Path.GetTempPath(), "pixy_mf_probe_" + Guid.NewGuid().ToString("N") + ".mp4");
                    try
                    {
                        Marshal.ThrowExceptionForHR(MFCreateSinkWriterFromURL(probe, IntPtr.Zero, IntPtr.Zero, out var writer));
                        try
                        {
                            AddH264Stream(writer, 64, 64, 30, out _);
                        }
                        finally { Marshal.ReleaseComObject(writer); }
                    }
                    finally { try { File.Delete(probe); } catch { } }
                }
                finally { MFShutdown(); }
                return true;
            }
            catch (Exception ex)
            {
                why = "the H.264 encoder is not installed (" + ex.Message + ")";
                return false;
            }
        }

        public void Encode(VideoEncodeJob job, IProgress<double> progress, CancellationToken cancel)
        {
            Marshal.ThrowExceptionForHR(MFStartup(MF_VERSION, 0));
            try
            {
                Marshal.ThrowExceptionForHR(MFCreateSinkWriterFromURL(job.OutputPath, IntPtr.Zero, IntPtr.Zero, out var writer));
                try
                {
                    int fps = Math.Max(1, job.FramesPerSecond);
                    AddH264Stream(writer, job.Width, job.Height, fps, out int stream);
                    Marshal.ThrowExceptionForHR(writer.BeginWriting());
                    long duration = 10_000_000L / fps;
                    int stride = job.Width * 4;
                    for (int i = 0; i < job.FrameCount; i++)
                    {
                        cancel.ThrowIfCancellationRequested();
                        Marshal.ThrowExceptionForHR(MFCreateMemoryBuffer(stride * job.Height, out var buffer));
                        try
                        {
                            Marshal.ThrowExceptionForHR(buffer.Lock(out IntPtr data, out _, out _));
                            try
                            {
                                // Each frame under the name the exporter writes it by.
                                CopyFrame(Path.Combine(job.FramesDirectory, string.Format("p_{0:D5}.png", i)), data, job.Width, job.Height);
                            }
                            finally { buffer.Unlock(); }
                            Marshal.ThrowExceptionForHR(buffer.SetCurrentLength(stride * job.Height));
                            Marshal.ThrowExceptionForHR(MFCreateSample(out var sample));
                            try
                            {
                                Marshal.ThrowExceptionForHR(sample.AddBuffer(buffer));
                                Marshal.ThrowExceptionForHR(sample.SetSampleTime(duration * i));
                                Marshal.ThrowExceptionForHR(sample.SetSampleDuration(duration));
                                Marshal.ThrowExceptionForHR(writer.WriteSample(stream, sample));
                            }
                            finally { Marshal.ReleaseComObject(sample); }
                        }
                        finally { Marshal.ReleaseComObject(buffer); }
                        progress?.Report((i + 1) / (double)job.FrameCount);
                    }
                    Marshal.ThrowExceptionForHR(writer.Finalize_());
                }
                finally { Marshal.ReleaseComObject(writer); }
            }
            finally { MFShutdown(); }
        }

        private static void CopyFrame(string png, IntPtr destination, int width, int height)
        {
            using var bmp = new Bitmap(png);
            var rows = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                var row = new byte[width * 4];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(rows.Scan0 + y * rows.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, destination + y * width * 4, row.Length);
                }
            }
            finally { bmp.UnlockBits(rows); }
        }

        private static void AddH264Stream(IMFSinkWriter writer, int width, int height, int fps, out int stream)
        {
            ulong size = ((ulong)(uint)width << 32) | (uint)height;
            ulong rate = ((ulong)(uint)fps << 32) | 1u;
            ulong square = (1UL << 32) | 1u;

            Marshal.ThrowExceptionForHR(MFCreateMediaType(out var output));
            try
            {
                Marshal.ThrowExceptionForHR(output.SetGUID(MF_MT_MAJOR_TYPE, MFMediaType_Video));
                Marshal.ThrowExceptionForHR(output.SetGUID(MF_MT_SUBTYPE, MFVideoFormat_H264));
                Marshal.ThrowExceptionForHR(output.SetUINT32(MF_MT_AVG_BITRATE, (uint)Math.Max(2_000_000L, (long)width * height * fps / 8)));
                Marshal.ThrowExceptionForHR(output.SetUINT32(MF_MT_INTERLACE_MODE, 2));
                Marshal.ThrowExceptionForHR(output.SetUINT64(MF_MT_FRAME_SIZE, size));
                Marshal.ThrowExceptionForHR(output.SetUINT64(MF_MT_FRAME_RATE, rate));
                Marshal.ThrowExceptionForHR(output.SetUINT64(MF_MT_PIXEL_ASPECT_RATIO, square));
                Marshal.ThrowExceptionForHR(writer.AddStream(output, out stream));
            }
            finally { Marshal.ReleaseComObject(output); }

            Marshal.ThrowExceptionForHR(MFCreateMediaType(out var input));
            try
            {
                Marshal.ThrowExceptionForHR(input.SetGUID(MF_MT_MAJOR_TYPE, MFMediaType_Video));
                Marshal.ThrowExceptionForHR(input.SetGUID(MF_MT_SUBTYPE, MFVideoFormat_RGB32));
                Marshal.ThrowExceptionForHR(input.SetUINT32(MF_MT_INTERLACE_MODE, 2));
                // Top-down rows, as the PNG frames are stored.
                Marshal.ThrowExceptionForHR(input.SetUINT32(MF_MT_DEFAULT_STRIDE, (uint)(width * 4)));
                Marshal.ThrowExceptionForHR(input.SetUINT64(MF_MT_FRAME_SIZE, size));
                Marshal.ThrowExceptionForHR(input.SetUINT64(MF_MT_FRAME_RATE, rate));
                Marshal.ThrowExceptionForHR(input.SetUINT64(MF_MT_PIXEL_ASPECT_RATIO, square));
                Marshal.ThrowExceptionForHR(writer.SetInputMediaType(stream, input, IntPtr.Zero));
            }
            finally { Marshal.ReleaseComObject(input); }
        }

        private const int MF_VERSION = 0x00020070;
        private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        private static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
        private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
        private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
        private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
        private static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");

        [DllImport("mfplat.dll")] private static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll")] private static extern int MFShutdown();
        [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out IMFMediaType type);
        [DllImport("mfplat.dll")] private static extern int MFCreateSample(out IMFSample sample);
        [DllImport("mfplat.dll")] private static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);
        [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
        private static extern int MFCreateSinkWriterFromURL(string url, IntPtr byteStream, IntPtr attributes, out IMFSinkWriter writer);

        // COM vtables in declaration order; slots this encoder does not call are placeholders.
        [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaType
        {
            void GetItem(); void GetItemType(); void CompareItem(); void Compare(); void GetUINT32(); void GetUINT64();
            void GetDouble(); void GetGUID(); void GetStringLength(); void GetString(); void GetAllocatedString();
            void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown(); void SetItem(); void DeleteItem();
            void DeleteAllItems();
            [PreserveSig] int SetUINT32([In] in Guid key, uint value);
            [PreserveSig] int SetUINT64([In] in Guid key, ulong value);
            void SetDouble();
            [PreserveSig] int SetGUID([In] in Guid key, [In] in Guid value);
        }

        [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFSample
        {
            void GetItem(); void GetItemType(); void CompareItem(); void Compare(); void GetUINT32(); void GetUINT64();
            void GetDouble(); void GetGUID(); void GetStringLength(); void GetString(); void GetAllocatedString();
            void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown(); void SetItem(); void DeleteItem();
            void DeleteAllItems(); void SetUINT32(); void SetUINT64(); void SetDouble(); void SetGUID(); void SetString();
            void SetBlob(); void SetUnknown(); void LockStore(); void UnlockStore(); void GetCount(); void GetItemByIndex();
            void CopyAllItems();
            void GetSampleFlags(); void SetSampleFlags(); void GetSampleTime();
            [PreserveSig] int SetSampleTime(long time);
            void GetSampleDuration();
            [PreserveSig] int SetSampleDuration(long duration);
            void GetBufferCount(); void GetBufferByIndex(); void ConvertToContiguousBuffer();
            [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
        }

        [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaBuffer
        {
            [PreserveSig] int Lock(out IntPtr buffer, out int maxLength, out int currentLength);
            [PreserveSig] int Unlock();
            void GetCurrentLength();
            [PreserveSig] int SetCurrentLength(int length);
        }

        [ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFSinkWriter
        {
            [PreserveSig] int AddStream(IMFMediaType targetType, out int streamIndex);
            [PreserveSig] int SetInputMediaType(int streamIndex, IMFMediaType inputType, IntPtr encodingParameters);
            [PreserveSig] int BeginWriting();
            [PreserveSig] int WriteSample(int streamIndex, IMFSample sample);
            void SendStreamTick(); void PlaceMarker(); void NotifyEndOfSegment(); void Flush();
            [PreserveSig] int Finalize_();
        }
    }
}
