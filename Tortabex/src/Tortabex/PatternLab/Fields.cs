/*
 * Turns the lab settings into a density function over the pattern rectangle in feet, with results
 * clamped to 0–1. Build picks one generator per Driver value, and each generator returns a
 * closure. Image and Text fall back to the point field when no raster could be made. Shadows uses
 * the supplied ShadowField, or else a fixed polygon. Inversion is applied before the final clamp.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Tortabex.PatternLab
{
    /// <summary>
    /// Pattern Field Atelier — the Driver (v0.1.0 §4). Turns the chosen kind into
    /// a scalar density field: 0 = vacant (no hole), 1 = busiest performance.
    /// </summary>
    internal static class Fields
    {
        /// <summary>
        /// Because Invert runs before Clamp01, a raw value of 1.3 becomes -0.3 and then clamps to
        /// 0, not to the 0 that clamping 1.0 first would give by another route.
        /// </summary>
        public static Func<double, double, double> Build(LabSettings s)
        {
            Func<double, double, double> f;
            switch (s.Driver)
            {
                case LabDriver.Point: f = PointField(s); break;
                case LabDriver.Line: f = LineField(s); break;
                case LabDriver.WaveBand: f = WaveBandField(s); break;
                case LabDriver.Noise: f = NoiseField(s); break;
                // FromImage yields null for a blank path, a missing file or a failed load, so
                // GridField returns null and the ?? falls back to the point field.
                case LabDriver.Image: f = GridField(LabRaster.FromImage(s.ImagePath, s.Width, s.Height), s) ?? PointField(s); break;
                case LabDriver.Text:
                    {
                        // Blank or whitespace text is replaced with the value returned by
                        // bva.epy.ow().
                        string t = string.IsNullOrWhiteSpace(s.Text) ? bva.epy.ow() : s.Text;
                        f = GridField(LabRaster.FromText(t, s.Width, s.Height, s.CellFt), s) ?? PointField(s);
                        break;
                    }
                case LabDriver.OpeningsAndFloors: f = OpeningsField(s); break;
                // Shadows reuses the renderer-supplied shadow field.
                case LabDriver.Shadows: f = s.ShadowField != null ? (x, y) => s.ShadowField(x, y) : FakeShadow(s); break;
                // An unrecognised driver gives a flat mid-density field.
                default: f = (x, y) => 0.5; break;
            }
            // The copy into b is required: a lambda that called f directly would see the
            // reassigned f and recurse forever.
            if (s.Invert) { var b = f; f = (x, y) => 1.0 - b(x, y); }
            return (x, y) => Clamp01(f(x, y));
        }

        public static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        // Smooth reach falloff: full at the source, 0 at the reach radius.
        private static double Smooth(double t) { t = Clamp01(t); return t * t * (3 - 2 * t); }

        /// <summary>
        /// Example with a 10 × 5 rectangle and reach 0.5: the diagonal is about 11.18, so reach ≈
        /// 0.65 × 11.18 × 0.675 ≈ 4.91. Density is 1 at the source, 0.5 at half the reach and 0 at
        /// or beyond the reach.
        /// </summary>
        static Func<double, double, double> PointField(LabSettings s)
        {
            var c = new V2(s.DriverX * s.Width, s.DriverY * s.Height);
            // The 1e-6 floor keeps the division finite for a zero-size rectangle.
            double reach = Math.Max(1e-6, 0.65 * Math.Sqrt(s.Width * s.Width + s.Height * s.Height) * (0.35 + 0.65 * s.DriverReach));
            return (x, y) => Smooth(1.0 - (new V2(x, y) - c).Length / reach);
        }

        /// <summary>
        /// Projects the four corners onto the direction to find the lowest (a) and highest (b)
        /// projections. The ramp then runs from 0 at the lowest corner to 1 at the highest. With a
        /// = 0 and b = 10, a point projecting to 2.5 gets 0.25.
        /// </summary>
        static Func<double, double, double> LineField(LabSettings s)
        {
            var dir = V2.FromAngle(s.DriverAngleDeg * Math.PI / 180.0);
            double a = double.MaxValue, b = double.MinValue;
            foreach (var c in new[] { new V2(0, 0), new V2(s.Width, 0), new V2(0, s.Height), new V2(s.Width, s.Height) })
            { double d = c.Dot(dir); a = Math.Min(a, d); b = Math.Max(b, d); }
            double span = Math.Max(1e-6, b - a);
            return (x, y) => (new V2(x, y).Dot(dir) - a) / span;   // ramps along the line axis
        }

        /// <summary>
        /// A Gaussian ridge around a sine-wave centreline through the driver origin. The defaults
        /// of 10 × 5, cell 1 and reach 0.5 give amp 0.6, wavelength 6 and halfWidth max(1.5, 0.72)
        /// = 1.5. At a sideways offset equal to halfWidth, density is e^-0.5 ≈ 0.61.
        /// </summary>
        static Func<double, double, double> WaveBandField(LabSettings s)
        {
            var c = new V2(s.DriverX * s.Width, s.DriverY * s.Height);
            var dir = V2.FromAngle(s.DriverAngleDeg * Math.PI / 180.0);  // the band axis
            var nrm = dir.Perp;                                          // band crest direction
            double span = Math.Max(s.Width, s.Height);
            double amp = 0.12 * Math.Min(s.Width, s.Height);
            double wl = 0.6 * span;                                      // wavelength along the axis
            double halfWidth = Math.Max(s.CellFt * 1.5, 0.12 * Math.Min(s.Width, s.Height) * (0.4 + 1.6 * s.DriverReach));
            return (x, y) =>
            {
                var d = new V2(x, y) - c;
                double t = d.Dot(dir), n = d.Dot(nrm) - amp * Math.Sin(2 * Math.PI * t / wl);
                return Math.Exp(-(n * n) / (2 * halfWidth * halfWidth));
            };
        }

        /// <summary>
        /// Three octaves of value noise, each at half the amplitude and 2.03 times the frequency of
        /// the last, with the seed offset by 101 per octave. The sum is divided by 1.75 and
        /// stretched around 0.5 by 2.2: a normalised 0.7 becomes 0.94, and 0.3 becomes 0.06.
        /// </summary>
        static Func<double, double, double> NoiseField(LabSettings s)
        {
            // Defaults give 0.25 × 10 × 1.0 = 2.5, which the cell-based minimum of 4 overrides.
            double wl = Math.Max(s.CellFt * 4, 0.25 * Math.Max(s.Width, s.Height) * (0.3 + 1.4 * s.DriverReach));
            int seed = s.Seed;
            return (x, y) =>
            {
                double sum = 0, amp = 1, max = 0, fx = x / wl, fy = y / wl;
                for (int o = 0; o < 3; o++)
                {
                    sum += amp * ValueNoise(fx, fy, seed + o * 101);
                    max += amp; amp *= 0.5; fx *= 2.03; fy *= 2.03;
                }
                return Clamp01((sum / max - 0.5) * 2.2 + 0.5);
            };
        }

        /// <summary>
        /// Integer overflow wraps inside unchecked. The final mask clears the sign bit, so dividing
        /// by int.MaxValue gives a value in 0–1.
        /// </summary>
        static double Hash(int x, int y, int seed)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 1442695041;
                h = (h ^ (h >> 13)) * 1274126177;
                return ((h ^ (h >> 16)) & 0x7fffffff) / 2147483647.0;
            }
        }

        /// <summary>
        /// Bilinear blend of the four lattice hashes, using smoothstep weights. Floor, not a cast,
        /// picks the cell: for x = -0.3 it gives x0 = -1 and tx = 0.7, where a cast would give 0.
        /// </summary>
        static double ValueNoise(double x, double y, int seed)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double tx = x - x0, ty = y - y0;
            double sx = tx * tx * (3 - 2 * tx), sy = ty * ty * (3 - 2 * ty);
            double n00 = Hash(x0, y0, seed), n10 = Hash(x0 + 1, y0, seed), n01 = Hash(x0, y0 + 1, seed), n11 = Hash(x0 + 1, y0 + 1, seed);
            double nx0 = n00 * (1 - sx) + n10 * sx, nx1 = n01 * (1 - sx) + n11 * sx;
            return nx0 * (1 - sy) + nx1 * sy;
        }

        // Image / Text: the density grid, sampled over the pattern rectangle.
        // Returns null when the grid is unusable.
        static Func<double, double, double> GridField(LabRaster r, LabSettings s)
        {
            if (r == null) return null;
            // Maps feet to 0–1 raster coordinates. Sample clamps anything outside to the edge
            // values.
            return (x, y) => r.Sample(x / Math.Max(1e-9, s.Width), y / Math.Max(1e-9, s.Height));
        }

        // Distance-band "edge glow" around the rectangle's own openings plus zero
        // density across its floor datum lines.
        static Func<double, double, double> OpeningsField(LabSettings s)
        {
            // Null lists count as empty.
            var openings = s.Openings ?? new List<List<V2>>();
            var floors = s.FloorLines ?? new List<double>();
            double sigma = Math.Max(s.CellFt * 1.2, 0.08 * Math.Min(s.Width, s.Height)) * (0.4 + 1.6 * s.DriverReach);
            double band = Math.Max(s.CellFt * 0.6, 0.66);
            // With neither openings nor floors, the field is a constant 0.35.
            if (openings.Count == 0 && floors.Count == 0) return (x, y) => 0.35;
            return (x, y) =>
            {
                var p = new V2(x, y);
                // Floors are checked first, so a point inside an opening but within band of a
                // floor line still gets 0. A cell of 1 gives band = 0.66.
                foreach (double fy in floors)
                    if (Math.Abs(y - fy) < band) return 0;   // datum line tolerance
                double best = double.MaxValue;
                foreach (var poly in openings)
                {
                    // Inside any opening returns 1 at once. Otherwise best keeps the nearest edge
                    // distance across all openings.
                    if (Geo.PointInPolygon(p, poly)) return 1;
                    best = Math.Min(best, Geo.DistToPolygonEdges(p, poly));
                }
                // best stays at MaxValue only when there are no openings, which means floors exist
                // and the point is off them. Density falls to e^-1 ≈ 0.37 at a distance of sigma.
                return best == double.MaxValue ? 0.35 : Math.Exp(-best / sigma);
            };
        }

        // Shadows fallback (v0.1.0 §4): a fixed shadow polygon plus a strip along
        // the top edge, dense inside and fading out softly beyond its edges.
        static Func<double, double, double> FakeShadow(LabSettings s)
        {
            var poly = new List<V2>
            {
                new V2(0, 0), new V2(0, 0.72 * s.Height),
                new V2(0.32 * s.Width, 0.9 * s.Height), new V2(0.6 * s.Width, 0),
            };
            double soft = Math.Max(s.CellFt, 0.04 * s.Width);
            return (x, y) =>
            {
                var p = new V2(x, y);
                // Points in the top strip (y > 0.93 H) count as inside, even outside the polygon.
                bool inside = Geo.PointInPolygon(p, poly) || y > 0.93 * s.Height;
                double dist = Geo.DistToPolygonEdges(p, poly);
                // Inside, density rises from 0.6 at the polygon edge to 1 at 3 × soft from it.
                // Outside, it starts at 0.12 and decays.
                return inside ? 0.6 + 0.4 * Clamp01(dist / (3 * soft))
                              : 0.12 * Math.Exp(-dist / soft);
            };
        }
    }
}
