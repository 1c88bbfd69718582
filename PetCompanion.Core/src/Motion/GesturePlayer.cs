using System;

namespace PetCompanion.Core.Motion
{
    /// <summary>
    /// Plays an <see cref="Gesture"/> against its own elapsed clock and yields the
    /// frame to render right now. Calling <see cref="Play"/> mid-flight replaces
    /// the current gesture and restarts the clock.
    /// </summary>
    public sealed class GesturePlayer
    {
        private Gesture? _current;
        private TimeSpan _elapsed;

        public bool IsActive => _current is not null;
        public string? Name => _current?.Name;

        public void Play(Gesture gesture)
        {
            _current = gesture;
            // Restarts from 0 even when the same gesture is already playing.
            _elapsed = TimeSpan.Zero;
        }

        public void Stop() => _current = null;

        public void Advance(TimeSpan delta)
        {
            // Zero or negative deltas are ignored so the clock never runs backwards.
            if (_current is null || delta <= TimeSpan.Zero) return;
            _elapsed += delta;
            // The gesture ends as soon as elapsed reaches Duration; after that Body is Rest and
            // Face is null.
            if (_elapsed >= _current.Duration) _current = null;
        }

        private double Progress
            => _current is null ? 1 : Math.Clamp(_elapsed.TotalMilliseconds / _current.Duration.TotalMilliseconds, 0, 1);

        /// <summary>The body frame to render now; <see cref="MotionFrame.Rest"/> once done.</summary>
        public MotionFrame Body => _current is null ? MotionFrame.Rest : Sanitize(_current.Body(Progress));

        /// <summary>The face name due now, or null.</summary>
        public string? Face => _current?.FaceAt(Progress);

        /// <summary>
        /// Clamps the output to fixed limits and scrubs non-finite values, so a badly
        /// composed curve can degrade to a calmer gesture but can never hand the
        /// window a NaN transform.
        /// </summary>
        private static MotionFrame Sanitize(MotionFrame f)
            => new(
                double.IsFinite(f.Tilt) ? Math.Clamp(f.Tilt, -20, 20) : 0,
                double.IsFinite(f.X) ? Math.Clamp(f.X, -0.2, 0.2) : 0,
                double.IsFinite(f.Y) ? Math.Clamp(f.Y, -0.3, 0.2) : 0,
                double.IsFinite(f.ScaleX) ? Math.Clamp(f.ScaleX, 0.7, 1.3) : 1,
                double.IsFinite(f.ScaleY) ? Math.Clamp(f.ScaleY, 0.7, 1.3) : 1);
    }
}
