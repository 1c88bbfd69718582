using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Tortabex;

/// <summary>
/// The few colours an image is made of (k-means over its opaque pixels), with each pixel's
/// palette entry, so blocks and colour presets can take the colour that dominates their area.
/// </summary>
internal sealed class ImageColorMap
{
    private readonly int[] _labels;
    private readonly int _width, _height;

    public IReadOnlyList<Color> Palette { get; }

    private ImageColorMap(List<Color> palette, int[] labels, int width, int height)
    {
        Palette = palette;
        _labels = labels;
        _width = width;
        _height = height;
    }

    /// <summary>Palette of up to count colours; fully transparent pixels take no part.</summary>
    internal static ImageColorMap From(BitmapSource image, int count = 4)
    {
        byte[] pixels = ImageToBlocksVision.Pixels(image);
        int width = image.PixelWidth, height = image.PixelHeight;
        var opaque = new List<int>();
        for (int p = 0; p < width * height; p++)
            if (pixels[p * 4 + 3] != 0) opaque.Add(p * 4);

        // Seeds: the first opaque pixel, then each time the pixel farthest from every seed so far.
        var centres = new List<double[]>();
        if (opaque.Count > 0) centres.Add(Rgb(pixels, opaque[0]));
        var nearest = opaque.Select(i => double.MaxValue).ToArray();
        while (centres.Count < Math.Max(1, count) && opaque.Count > 0)
        {
            double[] last = centres[^1];
            int farthest = -1;
            for (int k = 0; k < opaque.Count; k++)
            {
                nearest[k] = Math.Min(nearest[k], Distance(Rgb(pixels, opaque[k]), last));
                if (nearest[k] > 0 && (farthest < 0 || nearest[k] > nearest[farthest])) farthest = k;
            }
            if (farthest < 0) break;
            centres.Add(Rgb(pixels, opaque[farthest]));
        }

        var assignment = new int[opaque.Count];
        for (int round = 0; round < 12 && centres.Count > 0; round++)
        {
            var sums = new double[centres.Count, 3];
            var sizes = new int[centres.Count];
            bool moved = false;
            for (int k = 0; k < opaque.Count; k++)
            {
                int c = Closest(centres, Rgb(pixels, opaque[k]));
                if (c != assignment[k]) moved = true;
                assignment[k] = c;
                sizes[c]++;
                for (int j = 0; j < 3; j++) sums[c, j] += pixels[opaque[k] + 2 - j];
            }
            for (int c = 0; c < centres.Count; c++)
                if (sizes[c] > 0)
                    centres[c] = new[] { sums[c, 0] / sizes[c], sums[c, 1] / sizes[c], sums[c, 2] / sizes[c] };
            if (!moved && round > 0) break;
        }

        var palette = centres.Select(c => Color.FromRgb(
            (byte)Math.Round(c[0]), (byte)Math.Round(c[1]), (byte)Math.Round(c[2]))).ToList();
        var labels = new int[width * height];
        Array.Fill(labels, -1);
        for (int k = 0; k < opaque.Count; k++) labels[opaque[k] / 4] = assignment[k];
        return new ImageColorMap(palette, labels, width, height);
    }

    /// <summary>Index of the palette colour nearest to r, g, b.</summary>
    internal int Closest(byte r, byte g, byte b)
    {
        int best = 0;
        double bestDistance = double.MaxValue;
        for (int i = 0; i < Palette.Count; i++)
        {
            double d = Distance(new double[] { Palette[i].R, Palette[i].G, Palette[i].B }, new double[] { r, g, b });
            if (d < bestDistance) { bestDistance = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// The palette entry covering most pixels of the rectangle given in fractions (0..1) of the
    /// image, or -1 when it holds no opaque pixel.
    /// </summary>
    internal int Dominant(double fx0, double fy0, double fx1, double fy1)
    {
        int x0 = Math.Clamp((int)Math.Floor(fx0 * _width), 0, Math.Max(0, _width - 1));
        int y0 = Math.Clamp((int)Math.Floor(fy0 * _height), 0, Math.Max(0, _height - 1));
        int x1 = Math.Clamp((int)Math.Ceiling(fx1 * _width), x0 + 1, _width);
        int y1 = Math.Clamp((int)Math.Ceiling(fy1 * _height), y0 + 1, _height);
        var votes = new int[Palette.Count];
        for (int y = y0; y < y1; y++)
            for (int x = x0; x < x1; x++)
            {
                int label = _labels[y * _width + x];
                if (label >= 0) votes[label]++;
            }
        int dominant = -1;
        for (int i = 0; i < votes.Length; i++)
            if (votes[i] > 0 && (dominant < 0 || votes[i] > votes[dominant])) dominant = i;
        return dominant;
    }

    /// <summary>The colour as six hex digits, "FF8000".</summary>
    internal static string Hex(Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";

    private static double[] Rgb(byte[] pixels, int i) => new double[] { pixels[i + 2], pixels[i + 1], pixels[i] };

    private static double Distance(double[] a, double[] b) =>
        (a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]);

    private static int Closest(List<double[]> centres, double[] rgb)
    {
        int best = 0;
        for (int c = 1; c < centres.Count; c++)
            if (Distance(centres[c], rgb) < Distance(centres[best], rgb)) best = c;
        return best;
    }
}
