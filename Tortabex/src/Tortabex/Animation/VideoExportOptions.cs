namespace Tortabex.Animation
{
    /// <summary>Where the camera is during an export: "Scene" keeps the captured camera.</summary>
    public enum VideoCameraMode
    {
        Scene
    }

    /// <summary>The camera for a moment of an export along the path of a camera mode.</summary>
    public static class CameraPaths
    {
        /// <summary><paramref name="t"/> runs 0..1 over the export; the Scene mode stands still.</summary>
        public static CameraSnapshot At(CameraSnapshot camera, VideoCameraMode mode, double t) => camera;
    }

    /// <summary>What an export writes, and how.</summary>
    public sealed class VideoExportOptions
    {
        /// <summary>The video file; without it the PNG frames are written alone (see <see cref="FramesOnly"/>).</summary>
        public string OutputPath { get; set; }
        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;
        /// <summary>Save the PNG image sequence and no video.</summary>
        public bool FramesOnly { get; set; }
        /// <summary>Keep the PNG frames beside the video.</summary>
        public bool KeepFrames { get; set; }
        /// <summary>The encoder asked for; null = the first available one.</summary>
        public IVideoEncoder Encoder { get; set; }
        /// <summary>The model around the animated parts, drawn behind them.</summary>
        public ViewContextSnapshot Backdrop { get; set; }
        public VideoCameraMode Camera { get; set; } = VideoCameraMode.Scene;
    }

    /// <summary>One progress report of an export.</summary>
    public sealed class VideoExportProgress
    {
        public string Stage { get; set; }
        /// <summary>0..1 of the whole export.</summary>
        public double Fraction { get; set; }
    }
}
