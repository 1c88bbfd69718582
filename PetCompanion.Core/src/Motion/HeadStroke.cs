using System;
using System.Collections.Generic;

namespace PetCompanion.Core.Motion
{
    /// <summary>
    /// Recognizes a deliberate head stroke from pointer samples.
    ///
    /// A stroke is a back-and-forth along the horizontal axis within the head
    /// band. Each swing must travel at least <see cref="MinTravel"/> before its
    /// reversal counts; <see cref="Reversals"/> reversals within
    /// <see cref="Window"/> complete a stroke, after which further strokes are
    /// ignored for <see cref="Cooldown"/>.
    /// </summary>
    public sealed class StrokeDetector
    {
        private readonly List<TimeSpan> _reversals = new();
        private double? _extreme;
        private int _direction;
        private TimeSpan _coolUntil = TimeSpan.MinValue;
        private TimeSpan? _lastSeen;

        public static readonly TimeSpan Window = TimeSpan.FromSeconds(1.8);
        public static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(3);

        /// <summary>
        /// The lower edge of the head band, in normalized coordinates: samples
        /// below it do not count toward a stroke.
        /// </summary>
        public const double HeadBottom = 0.50;

        public const int Reversals = 3;

        /// <summary>
        /// One horizontal swing must be at least this wide (normalized coordinates),
        /// or jitter at the extreme of a stroke would manufacture reversals.
        /// </summary>
        private const double MinTravel = 0.08;

        /// <summary>
        /// <c>now</c> is a monotonic clock, so intervals are compared directly rather
        /// than routed through <c>DateTime</c> — the detector stays pure and testable
        /// with a scripted timeline.
        ///
        /// True when this sample completed a stroke. Samples outside the head band
        /// cannot build one.
        /// </summary>
        public bool Feed(double x, double y, TimeSpan now)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y)) return false;

            // A sample outside the head band, or one arriving more than half a
            // second after the previous sample, restarts tracking.
            bool fresh = _lastSeen is { } t0 && now - t0 <= TimeSpan.FromMilliseconds(500);
            // Reset does not clear _coolUntil, so the cooldown survives leaving the head band.
            if (y < 0 || y > HeadBottom || x < 0 || x > 1 || !fresh) Reset();
            _lastSeen = now;
            // The timestamp is recorded even for rejected samples, so a pointer moving outside the
            // band still counts as continuous.
            if (y < 0 || y > HeadBottom || x < 0 || x > 1) return false;

            double x0;
            switch (_extreme)
            {
                case double e: x0 = e; break;
                // The first sample inside the band only seeds the extreme.
                default: _extreme = x; return false;
            }

            int step = Math.Sign(x - x0);
            if (step == 0) return false;

            if (_direction == 0 || step == _direction)
            {
                // The first direction is committed only after MinTravel, so a tiny drift at the
                // start cannot fix the direction.
                if (_direction == 0 && Math.Abs(x - x0) < MinTravel) return false;
                _direction = step;
                // While moving the same way, the extreme follows the furthest point reached, so
                // travel for the next reversal is measured from the turn point.
                _extreme = step > 0 ? Math.Max(x0, x) : Math.Min(x0, x);
                return false;
            }

            // Direction changed relative to the last extreme. Only count it as a
            // reversal once the new direction has carried real distance away from
            // the old extreme.
            if (Math.Abs(x - x0) < MinTravel) return false;

            _direction = step;
            _extreme = x;
            _reversals.Add(now);
            // Reversals older than Window are dropped after each add; example: three reversals at
            // 0.0, 1.0 and 1.9 s leave only two, since the first is older than 1.8 s.
            _reversals.RemoveAll(t => now - t > Window);

            // During cooldown the reversals are kept, so a stroke can complete the moment the
            // cooldown ends.
            if (_reversals.Count >= Reversals && now >= _coolUntil)
            {
                _coolUntil = now + Cooldown;
                _reversals.Clear();
                return true;
            }
            return false;
        }

        public void Reset()
        {
            _reversals.Clear();
            _extreme = null;
            _direction = 0;
        }
    }

    /// <summary>
    /// Recognizes a deliberate shake of the pet while it is dragged: direction
    /// reversals of the motion on either axis are counted, and
    /// <see cref="Reversals"/> of them within <see cref="Window"/> latch
    /// <see cref="WasShaken"/>.
    ///
    /// Steps below <see cref="MinStep"/> in either axis are ignored, so a slow
    /// settle and sampling jitter cannot manufacture reversals.
    /// </summary>
    public sealed class ShakeDetector
    {
        public const int Reversals = 4;

        private readonly List<TimeSpan> _reversals = new();
        /// <summary>
        /// Units are those of dx/dy as fed, not normalized like the stroke detector.
        /// </summary>
        private const double MinStep = 6;
        private int _horizontal;
        private int _vertical;

        public static readonly TimeSpan Window = TimeSpan.FromSeconds(1.2);

        /// <summary>True once the current session has seen the shake recipe.</summary>
        public bool WasShaken { get; private set; }

        /// <summary>
        /// Arms the detector at the start of a drag, clearing any state left from
        /// the previous session.
        /// </summary>
        public void Begin()
        {
            _reversals.Clear();
            _horizontal = _vertical = 0;
            WasShaken = false;
        }

        /// <summary>
        /// Feeds the drag's motion per sample; <see cref="WasShaken"/> latches once
        /// enough reversals fall within <see cref="Window"/>.
        /// </summary>
        public void Feed(double dx, double dy, TimeSpan now)
        {
            if (WasShaken || !double.IsFinite(dx) || !double.IsFinite(dy)) return;

            // Each axis keeps its own direction, and reversals from both axes go into one list, so
            // a circular shake counts on both.
            Track(dx, ref _horizontal, now);
            Track(dy, ref _vertical, now);
            _reversals.RemoveAll(t => now - t > Window);

            // Latches until Begin; later samples are ignored by the early return above.
            if (_reversals.Count >= Reversals) WasShaken = true;
        }

        private void Track(double step, ref int direction, TimeSpan now)
        {
            if (Math.Abs(step) < MinStep) return; // jitter must not move direction

            int d = Math.Sign(step);
            // A direction only exists after a step of at least MinStep, so the first real step
            // never counts as a reversal.
            if (direction != 0 && d != direction) _reversals.Add(now);
            direction = d;
        }
    }
}
