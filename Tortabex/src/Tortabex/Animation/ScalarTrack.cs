using System;

namespace Tortabex.Animation
{
    /// <summary>The shape of a track's ease between its values.</summary>
    public enum Easing
    {
        Linear,
        EaseOut,
        EaseInOut
    }

    /// <summary>A value over normalized time 0..1: from a start value to an end value,
    /// optionally returning to the start by the end.</summary>
    public sealed class ScalarTrack
    {
        private readonly double _start;
        private readonly double _end;
        private readonly Easing _easing;
        private readonly bool _thereAndBack;

        private ScalarTrack(double start, double end, Easing easing, bool thereAndBack)
        {
            _start = start;
            _end = end;
            _easing = easing;
            _thereAndBack = thereAndBack;
        }

        public static ScalarTrack FromTo(double start, double end, Easing easing) =>
            new ScalarTrack(start, end, easing, false);

        /// <summary>Reaches <paramref name="end"/> half way and is back at <paramref name="start"/> at the end.</summary>
        public static ScalarTrack ThereAndBack(double start, double end, Easing easing) =>
            new ScalarTrack(start, end, easing, true);

        public double Evaluate(double t)
        {
            t = double.IsNaN(t) ? 0 : Math.Max(0, Math.Min(1, t));
            double u = _thereAndBack ? (t <= 0.5 ? t * 2 : (1 - t) * 2) : t;
            return _start + (_end - _start) * Ease(_easing, u);
        }

        private static double Ease(Easing easing, double u)
        {
            switch (easing)
            {
                case Easing.EaseOut:
                    return 1 - Math.Pow(1 - u, 3);
                case Easing.EaseInOut:
                    return u < 0.5 ? 4 * u * u * u : 1 - Math.Pow(-2 * u + 2, 3) / 2;
                default:
                    return u;
            }
        }
    }
}
