/*
 * Builds a 0–1 density grid from an image file or from rendered text, sized to the rectangle's
 * aspect and stored bottom row first. Sample reads it bilinearly at 0–1 coordinates. Both
 * factories return null on any exception, so the caller can fall back.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;

namespace Tortabex.PatternLab
{
    /// <summary>
    /// Image/Text → greyscale density grid (v0.1.0 §9). Values run 0–1 with 1 =
    /// busiest performance: image luminance is INVERTED, text is its coverage.
    /// </summary>
    internal sealed class LabRaster
    {
        /// <summary>
        /// Indexed [x, y], with y = 0 as the bottom image row.
        /// </summary>
        private readonly double[,] _v;
        private readonly int _w, _h;
        public LabRaster(double[,] v)
        { _v = v; _w = v.GetLength(0); _h = v.GetLength(1); }

        /// <summary>
        /// Example with _w = 3: u = 0.75 gives fx = 1.5, x0 = 1, x1 = 2 and tx = 0.5. At u = 1, the
        /// Min keeps x1 on the last column.
        /// </summary>
        public double Sample(double u, double v)
        {
            double fx = Fields.Clamp01(u) * (_w - 1), fy = Fields.Clamp01(v) * (_h - 1);
            int x0 = (int)fx, y0 = (int)fy;
            int x1 = Math.Min(_w - 1, x0 + 1), y1 = Math.Min(_h - 1, y0 + 1);
            double tx = fx - x0, ty = fy - y0;
            double a = _v[x0, y0], b = _v[x1, y0], c = _v[x0, y1], d = _v[x1, y1];
            return (a * (1 - tx) + b * tx) * (1 - ty) + (c * (1 - tx) + d * tx) * ty;
        }

        // Grid dimensions matching the rectangle's aspect, longest side = longSide.
        private static (int, int) Size(double width, double height, int longSide)
        {
            // A 10 × 5 rectangle with longSide 360 gives aspect 2 and a 360 × 180 grid. The
            // shorter side never drops below 8.
            double aspect = width / Math.Max(1e-9, height);
            if (aspect >= 1) return (longSide, Math.Max(8, (int)(longSide / aspect)));
            return (Math.Max(8, (int)(longSide * aspect)), longSide);
        }

        public static LabRaster FromImage(string path, double width, double height)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                using (var src = new Bitmap(path))
                {
                    var (gw, gh) = Size(width, height, 360);
                    using (var bmp = new Bitmap(gw, gh))
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // Center-crop the source to the grid aspect so texture isn't stretched.
                        double sa = src.Width / (double)src.Height, ga = gw / (double)gh;
                        // A 1000 × 400 source into a 2:1 grid keeps the full height, takes a width
                        // of 800 and starts at x = 100.
                        Rectangle crop = sa > ga
                            ? new Rectangle((int)((src.Width - src.Height * ga) / 2), 0, (int)(src.Height * ga), src.Height)
                            : new Rectangle(0, (int)((src.Height - src.Width / ga) / 2), src.Width, (int)(src.Width / ga));
                        g.DrawImage(src, new Rectangle(0, 0, gw, gh), crop, GraphicsUnit.Pixel);
                        var v = new double[gw, gh];
                        for (int x = 0; x < gw; x++)
                            for (int y = 0; y < gh; y++)
                            {
                                var c = bmp.GetPixel(x, gh - 1 - y);   // y-up: image row 0 is the top
                                // These are the Rec. 709 luma weights.
                                double lum = (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
                                double alpha = c.A / 255.0;
                                // Fully transparent pixels give 0 whatever their colour.
                                v[x, y] = (1.0 - lum) * alpha;      // dark/opaque = busy, light = vacant
                            }
                        return new LabRaster(v);
                    }
                }
            }
            catch { return null; }   // missing/corrupt image → caller falls back to Point
        }

        public static LabRaster FromText(string text, double width, double height, double cellFt)
        {
            try
            {
                var (gw, gh) = Size(width, height, 480);
                using (var bmp = new Bitmap(gw, gh))
                {
                    double[,] v;
                    int blur;
                    using (var g = Graphics.FromImage(bmp))
                    {
                        // White text on black makes the red channel equal to text coverage.
                        g.Clear(Color.Black);
                        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                        using (var f = new Font("Segoe UI", 100f, FontStyle.Bold, GraphicsUnit.Pixel))
                        {
                            var sz = g.MeasureString(text, f);
                            // Measures at 100 px, then scales the text to fit 90% of the width and
                            // 80% of the height. The Max(1, …) guards an empty measurement, and
                            // the font never goes below 6 px.
                            float scale = (float)Math.Min(gw * 0.9 / Math.Max(1, sz.Width), gh * 0.8 / Math.Max(1, sz.Height));
                            using (var big = new Font("Segoe UI", Math.Max(6f, 100f * scale), FontStyle.Bold, GraphicsUnit.Pixel))
                            {
                                var m = g.MeasureString(text, big);
                                g.DrawString(text, big, Brushes.White, (gw - m.Width) / 2f, (gh - m.Height) / 2f);
                            }
                        }
                    }
                    v = new double[gw, gh];
                    for (int x = 0; x < gw; x++)
                        for (int y = 0; y < gh; y++)
                            v[x, y] = bmp.GetPixel(x, gh - 1 - y).R / 255.0;   // text = coverage, not inverted
                    // The radius is 0.35 cell in grid pixels. A cell of 1 and a width of 10 with
                    // gw 480 give 16.8, which becomes 16, with a minimum of 1.
                    blur = Math.Max(1, (int)(cellFt / Math.Max(1e-9, width) * gw * 0.35));
                    BoxBlur(v, blur); BoxBlur(v, blur);   // two passes — smooth letterform ramps
                    return new LabRaster(v);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A separable running-sum blur. It works horizontally into tmp, then vertically back into
        /// v. Each output averages only the in-range samples of its window, so edges are not
        /// darkened by zero padding.
        /// </summary>
        private static void BoxBlur(double[,] v, int r)
        {
            int gw = v.GetLength(0), gh = v.GetLength(1);
            var tmp = new double[gw, gh];
            for (int y = 0; y < gh; y++)
            {
                double acc = 0; int cnt = 0;
                for (int i = -r; i < gw + r; i++)
                {
                    int add = i + r, drop = i - r - 1;
                    if (add >= 0 && add < gw) { acc += v[add, y]; cnt++; }
                    if (drop >= 0 && drop < gw) { acc -= v[drop, y]; cnt--; }
                    if (i >= 0 && i < gw) tmp[i, y] = acc / Math.Max(1, cnt);
                }
            }
            for (int x = 0; x < gw; x++)
            {
                double acc = 0; int cnt = 0;
                for (int i = -r; i < gh + r; i++)
                {
                    int add = i + r, drop = i - r - 1;
                    if (add >= 0 && add < gh) { acc += tmp[x, add]; cnt++; }
                    if (drop >= 0 && drop < gh) { acc -= tmp[x, drop]; cnt--; }
                    if (i >= 0 && i < gh) v[x, i] = acc / Math.Max(1, cnt);
                }
            }
        }
    }
}
