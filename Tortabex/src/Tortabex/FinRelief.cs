/*
 * Computes a 0..1 relief field over a fin's normalized (u, v) and converts it to a width in feet.
 * Evaluate picks a base pattern by name through Shape and can blend in a second pattern at 1.7×
 * frequency with a shifted seed. It then multiplies in the end and radial fades. Shape and Noise
 * draw their variation from the integer Hash, so a given seed and settings always produce the same
 * field.
 */
using System;

namespace Tortabex
{
    /// <summary>
    /// Relief pattern over a fin's surface: a 0..1 field over (u, v) that
    /// scales the fin's width between the settings' minimum and maximum.
    /// </summary>
    internal static class FinRelief
    {
        public static double Evaluate(FinReliefSettings s, double u, double v)
        {
            // Null or disabled settings return 1, which WidthFt maps to the maximum width.
            if (s == null || !s.Enabled) return 1;
            u = Clamp01(u);
            v = Clamp01(v);
            double value = Shape(s.Shape, u, v, s.Frequency, s.Seed);
            // A mix shape that is empty or "None" is skipped. Otherwise the clamped MixAmount
            // blends the two patterns linearly.
            if (!string.IsNullOrEmpty(s.MixShape) && s.MixShape != "None")
            {
                double mix = Clamp01(s.MixAmount);
                value = (1 - mix) * value + mix * Shape(s.MixShape, u, v, s.Frequency * 1.7, s.Seed + 31);
            }
            double fade = 1;
            // Ramps from 0 at each end over the first and last 0.18 of u. At u=0.09 the factor is
            // 0.5.
            if (s.FadeEnds)
                fade *= Smooth(0, 0.18, u) * Smooth(0, 0.18, 1 - u);
            if (s.FadeBeyond > 0)
            {
                // Distance from the centre, scaled so a corner is about 1. The fade runs from
                // FadeBeyond to FadeBeyond+0.2, so with 0.5 the centre keeps full value and the
                // corners drop to 0.
                double r = Math.Sqrt((u - 0.5) * (u - 0.5) + (v - 0.5) * (v - 0.5)) / 0.7071;
                fade *= 1 - Smooth(s.FadeBeyond, s.FadeBeyond + 0.2, r);
            }
            return Clamp01(value * fade);
        }

        /// <summary>The fin width in feet at (u, v).</summary>
        public static double WidthFt(FinReliefSettings s, double u, double v)
        {
            // The bounds are sorted, with the lower one floored at 0.5 cm, and the result is
            // divided by 30.48 cm per foot. MinCm 2, MaxCm 10 and a field of 0.5 give 6 cm, about
            // 0.197 ft.
            double lo = Math.Max(0.5, Math.Min(s.MinCm, s.MaxCm));
            double hi = Math.Max(lo, Math.Max(s.MinCm, s.MaxCm));
            return (lo + (hi - lo) * Evaluate(s, u, v)) / 30.48;
        }

        private static double Shape(string shape, double u, double v, double freq, int seed)
        {
            // Frequency is floored at 0.25. The phase is a fixed turn derived from the seed.
            freq = Math.Max(0.25, freq);
            double phase = Hash(seed) * Math.PI * 2;
            switch (shape)
            {
                case "Dunes":
                {
                    // A sawtooth that rises smoothly over 78% of each period and falls over the
                    // remaining 22%.
                    double t = u * freq + 0.35 * v + 0.15 * Math.Sin(v * Math.PI * 2 + phase);
                    double frac = t - Math.Floor(t);
                    return frac < 0.78
                        ? Smooth(0, 1, frac / 0.78)
                        : 1 - Smooth(0, 1, (frac - 0.78) / 0.22);
                }
                case "Rings":
                {
                    // The ring centre sits 0.2 from the middle, at the seed's phase angle.
                    // Contrast fades as distance grows.
                    double cx = 0.5 + 0.2 * Math.Cos(phase);
                    double cy = 0.5 + 0.2 * Math.Sin(phase);
                    double r = Math.Sqrt((u - cx) * (u - cx) + (v - cy) * (v - cy));
                    return 0.5 + 0.5 * Math.Cos(r * freq * Math.PI * 4) * (1 - 0.5 * Math.Min(1, r * 1.4));
                }
                case "Waves":
                    return Clamp01(0.5
                        + 0.28 * Math.Sin(2 * Math.PI * (u * freq + v * 0.65) + phase)
                        + 0.22 * Math.Sin(2 * Math.PI * (u * freq * 0.55 - v * 1.25) + phase * 1.7));
                case "Terraces":
                    // Rounds to the nearest fifth, so the result takes one of six levels from 0 to
                    // 1.
                    return Math.Floor(Clamp01(0.5 + 0.5 * Math.Sin(2 * Math.PI * u * freq * 0.5 + phase)
                        * (0.6 + 0.4 * Math.Cos(Math.PI * v))) * 5 + 0.5) / 5;
                case "Bulge":
                    // Peaks at 1 in the centre. At a corner with freq 1, the value is exp(-1.8),
                    // about 0.165.
                    return Math.Exp(-(((u - 0.5) * (u - 0.5) + (v - 0.5) * (v - 0.5)) * 4) * freq * 0.9);
                case "Noise":
                    return Clamp01(0.5
                        + 0.55 * (Noise(u * freq * 2.2, v * 2.2, seed) - 0.5) * 2
                        + 0.2 * (Noise(u * freq * 5, v * 5, seed + 7) - 0.5));
                // Any unrecognised name, including a base shape of "None", gets this sine band.
                default:
                    return 0.5 + 0.5 * Math.Sin(2 * Math.PI * u * freq + phase + Math.Sin(Math.PI * v) * 0.8);
            }
        }

        private static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);

        private static double Smooth(double a, double b, double x)
        {
            // A degenerate range acts as a step at b.
            double t = b > a ? Clamp01((x - a) / (b - a)) : (x >= b ? 1 : 0);
            return t * t * (3 - 2 * t);
        }

        /// <summary>Integer hash to [0, 1).</summary>
        private static double Hash(int n)
        {
            // unchecked lets the multiplications wrap around instead of throwing in a checked
            // build. The low 24 bits divided by 2^24 give a value in [0, 1).
            unchecked
            {
                uint h = (uint)n * 747796405u + 2891336453u;
                h = ((h >> (int)((h >> 28) + 4u)) ^ h) * 277803737u;
                h = (h >> 22) ^ h;
                return (h & 0xFFFFFFu) / 16777216.0;
            }
        }

        private static double Lattice(int x, int y, int seed)
        {
            unchecked
            {
                // Cell coordinates and seed are combined by wrapping products and XOR before
                // hashing.
                return Hash(x * 73856093 ^ y * 19349663 ^ seed * 83492791);
            }
        }

        /// <summary>Smoothed value noise.</summary>
        private static double Noise(double x, double y, int seed)
        {
            // Blends the four surrounding lattice values with smoothstep weights, so the field is
            // continuous across cells.
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            double fx = x - x0;
            double fy = y - y0;
            double sx = fx * fx * (3 - 2 * fx);
            double sy = fy * fy * (3 - 2 * fy);
            double n00 = Lattice(x0, y0, seed);
            double n10 = Lattice(x0 + 1, y0, seed);
            double n01 = Lattice(x0, y0 + 1, seed);
            double n11 = Lattice(x0 + 1, y0 + 1, seed);
            double bottom = n00 + (n10 - n00) * sx;
            double top = n01 + (n11 - n01) * sx;
            return bottom + (top - bottom) * sy;
        }
    }
}
