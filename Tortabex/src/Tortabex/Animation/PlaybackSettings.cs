using System;

namespace Tortabex.Animation
{
    /// <summary>The playback shape of a clip: a six-second clip at 30 fps, normal speed, looping
    /// unless set otherwise (as <see cref="SavedMotion"/>).</summary>
    public sealed class PlaybackSettings
    {
        public double DurationSeconds { get; set; } = 6;
        public int FramesPerSecond { get; set; } = 30;
        public double PlaybackSpeed { get; set; } = 1;
        public bool Loop { get; set; } = true;

        /// <summary>Frames of one pass of the clip; at least one.</summary>
        public int FrameCount => Math.Max(1, (int)Math.Round(DurationSeconds * FramesPerSecond));

        /// <summary>Seconds at which frame <paramref name="index"/> is shown.</summary>
        public double TimeOfFrame(int index) => FramesPerSecond > 0 ? index / (double)FramesPerSecond : 0;

        /// <summary>Seconds as a fraction 0..1 of the clip.</summary>
        public double Normalize(double seconds)
        {
            if (!(DurationSeconds > 0) || double.IsNaN(seconds)) return 0;
            return Math.Max(0, Math.Min(1, seconds / DurationSeconds));
        }
    }
}
