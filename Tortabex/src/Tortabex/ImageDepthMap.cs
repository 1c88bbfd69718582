using System.Windows.Media.Imaging;

namespace Tortabex;

/// <summary>
/// Depth from image for Image to Blocks: each pixel's ink, 0 for the lightest tone of the image
/// and 1 for the darkest (the other way round when inverted), so a block's depth follows the
/// darkness of the part of the image it covers.
/// </summary>
internal sealed class ImageDepthMap
{
    private readonly double[] _tones;
    private readonly int _width, _height;
    private readonly double _light, _dark;
    private readonly bool _invert;

    private ImageDepthMap(double[] tones, int width, int height, bool invert)
    {
        _tones = tones;
        _width = width;
        _height = height;
        _invert = invert;
        _light = tones.Length == 0 ? 255 : tones.Max();
        _dark = tones.Length == 0 ? 0 : tones.Min();
    }

    internal static ImageDepthMap From(BitmapSource image, bool invert)
    {
        byte[] pixels = ImageToBlocksVision.Pixels(image);
        var tones = new double[image.PixelWidth * image.PixelHeight];
        for (int p = 0; p < tones.Length; p++)
            tones[p] = ImageToBlocksVision.Tone(pixels, p * 4);
        return new ImageDepthMap(tones, image.PixelWidth, image.PixelHeight, invert);
    }

    /// <summary>Ink 0..1 of a tone 0..255, stretched over this image's tone range.</summary>
    internal double NormalizeTone(double tone)
    {
        double ink = _light - _dark < 1e-9 ? 0 : Math.Clamp((_light - tone) / (_light - _dark), 0, 1);
        return _invert ? 1 - ink : ink;
    }

    /// <summary>Mean ink over the image rectangle given in fractions (0..1) of its width and height.</summary>
    internal double Ink(double fx0, double fy0, double fx1, double fy1)
    {
        int x0 = Math.Clamp((int)Math.Floor(fx0 * _width), 0, Math.Max(0, _width - 1));
        int y0 = Math.Clamp((int)Math.Floor(fy0 * _height), 0, Math.Max(0, _height - 1));
        int x1 = Math.Clamp((int)Math.Ceiling(fx1 * _width), x0 + 1, _width);
        int y1 = Math.Clamp((int)Math.Ceiling(fy1 * _height), y0 + 1, _height);
        double sum = 0;
        int count = 0;
        for (int y = y0; y < y1; y++)
            for (int x = x0; x < x1; x++)
            {
                sum += _tones[y * _width + x];
                count++;
            }
        return count == 0 ? 0 : NormalizeTone(sum / count);
    }
}
