/*
 * Builds three accessible palettes from colors, their area weights and their border scores, all
 * indexed alike. Create picks paper, accent and ink among the colors with positive weight. Each
 * Build tints the neutralized paper and accent into a surface and a fill, and lightens them until
 * a fixed heavy gray reaches 4.5:1. It then shifts ink and accent toward that gray until each
 * reaches 4.5:1 against both surface and fill. Luminance and Contrast use the WCAG
 * relative-luminance formulas.
 */
using System.Linq;

namespace Tortabex;

/// <summary>
/// Derives reference palettes from the drawn colors. Paper is the color weighted most by area and
/// border, ink the one standing furthest from it in luminance, and accent the most saturated one.
/// </summary>
internal static class ReferencePalettes
{
    internal static double Luminance(byte[] rgb)
    {
        static double Linear(byte channel)
        {
            var c = channel / 255.0;
            // sRGB linearization: a channel of 128 gives 0.502, which becomes about 0.216.
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Linear(rgb[0]) + 0.7152 * Linear(rgb[1]) + 0.0722 * Linear(rgb[2]);
    }

    internal static List<ReferencePalette> Create(byte[][] colors, double[] weights, double[] borders)
    {
        var drawn = Enumerable.Range(0, colors.Length).Where(i => weights[i] > 0).ToList();
        if (drawn.Count == 0)
        {
            throw new InvalidOperationException("The sheet draws no project colored material.");
        }

        var total = weights.Sum();
        // Flooring at 1 avoids dividing by zero when no border scores are present.
        var edge = Math.Max(1.0, borders.Sum());
        var paper = colors[drawn.OrderByDescending(i => 0.7 * weights[i] / total + 0.3 * borders[i] / edge).First()];
        // On dark paper, light becomes 0 and heavy becomes 255, so every tint direction below is
        // reversed.
        var dark = Luminance(paper) < 0.22;
        // Score = channel spread + luminance distance × 48, scaled by the square root of the area
        // share. For pure red on white, that is 255 + 0.787×48 ≈ 293.
        var accent = colors[drawn.OrderByDescending(i => (colors[i].Max() - colors[i].Min() + Math.Abs(Luminance(colors[i]) - Luminance(paper)) * 48) * Math.Sqrt(weights[i] / total)).First()];
        var light = dark ? 0 : 255;
        var heavy = 255 - light;
        var ink = colors[drawn.OrderByDescending(i => Math.Abs(Luminance(colors[i]) - Luminance(paper)) * Math.Sqrt(weights[i] / total)).First()];
        ReferencePalette Build(string name, double tone, double tint, int paperTone)
        {
            // On dark paper the target tone is mirrored, so 240 becomes 15.
            var surface = Tint(Neutral(paper), dark ? 255 - paperTone : paperTone, tone);
            var fill = Tint(Neutral(accent), light, tint);
            surface = Accessible(surface);
            fill = Accessible(fill);
            return new ReferencePalette(name, Required(ink, surface, fill), surface, fill, Required(Neutral(accent), surface, fill));
        }

        return [
            Build("Sheet", 0.4, 0.55, 240),
            Build("Monochrome", 0.7, 0.78, 255),
            Build("High Contrast", 0.55, 0.46, 219)];

        byte[] Accessible(byte[] background)
        {
            // The background is tinted toward the light end until the heavy neutral
            // reaches at least 4.5:1 against it.
            var gray = new[] { (byte)heavy, (byte)heavy, (byte)heavy };
            // The steps go in 10% increments, and i = 0 tests the untinted background first.
            for (var i = 0; i <= 10; i++)
            {
                var candidate = Tint(background, light, i / 10.0);
                if (Contrast(gray, candidate) >= 4.5)
                {
                    return candidate;
                }
            }

            return Tint(background, light, 1);
        }

        byte[] Required(byte[] source, byte[] background, byte[] foreground)
        {
            for (var i = 0; i <= 10; i++)
            {
                var candidate = Tint(source, heavy, i / 10.0);
                if (Math.Min(Contrast(candidate, background), Contrast(candidate, foreground)) >= 4.5)
                {
                    return candidate;
                }
            }

            return Tint(source, heavy, 1);
        }
    }

    /// <summary>
    /// Linear blend toward neutral: channel 100 toward 255 at 0.4 gives 162.
    /// </summary>
    internal static byte[] Tint(byte[] source, double neutral, double fraction) =>
        source.Select(c => (byte)Math.Round(c + (neutral - c) * fraction)).ToArray();

    /// <summary>
    /// Pulls each channel 28% toward the channel mean, so (255,0,0) becomes (207,24,24).
    /// </summary>
    internal static byte[] Neutral(byte[] source) =>
        Tint(source, source.Average(static c => (double)c), 0.28);

    internal static double Contrast(byte[] a, byte[] b)
    {
        var la = Luminance(a) + 0.05;
        var lb = Luminance(b) + 0.05;
        // Dividing the larger value by the smaller makes the ratio order-independent and keeps it
        // between 1 and 21.
        return Math.Max(la, lb) / Math.Min(la, lb);
    }
}
