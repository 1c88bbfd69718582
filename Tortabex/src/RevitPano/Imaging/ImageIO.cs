using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RevitPano.Stitch;

namespace RevitPano.Imaging;

/// <summary>
/// Image IO via WPF's built-in PNG/JPEG codecs — no external dependency. Reading unwraps a
/// PNG into its top-level face; writing encodes our panorama (or a loaded PNG) as a JPEG.
/// </summary>
public static class ImageIO
{
    /// <summary>Loads a PNG from disk as a square face.</summary>
    public static FaceImage LoadPngAsSquareFace(string path)
    {
        using var fs = File.OpenRead(path);
        // OnLoad decodes everything before the stream is disposed, so the frame stays usable after
        // the using block ends.
        var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        BitmapSource frame = decoder.Frames[0];
        // CopyPixels below assumes four bytes per pixel in BGRA order, so every other source
        // format is converted first.
        if (frame.Format != PixelFormats.Bgra32)
            frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);

        int w = frame.PixelWidth, h = frame.PixelHeight;
        var bgra = new byte[w * h * 4];
        frame.CopyPixels(bgra, w * 4, 0);

        if (w == h) return new FaceImage(bgra, w, h);

        // Not square: accept a centre-cropped square if the excess is trivial, else refuse.
        int size = Math.Min(w, h);
        // The tolerance is 5% of the short side, so 1000×1050 is cropped to 1000×1000 but
        // 1000×1051 is refused.
        if (Math.Max(w, h) - size > size / 20)
            throw new InvalidOperationException(
                $"'{Path.GetFileName(path)}' is {w}×{h}; expected a square 360 face.");

        var square = new byte[size * size * 4];
        // The crop is centred and an odd excess leaves the extra pixel on the right or bottom, so
        // 1000×1003 starts at row 1.
        int x0 = (w - size) / 2, y0 = (h - size) / 2;
        for (int y = 0; y < size; y++)
            Buffer.BlockCopy(bgra, ((y + y0) * w + x0) * 4, square, y * size * 4, size * 4);
        return new FaceImage(square, size, size);
    }

    /// <summary>
    /// Decodes an image and encodes its centred 2:1 region as a JPEG. JPEG has no alpha,
    /// so any transparency is dropped. The region is as wide as the image allows (at most
    /// twice its height), rounded down to an even width.
    /// </summary>
    public static void SaveAsExactPanoJpeg(byte[] imageBytes, string path, int quality)
    {
        using var ms = new MemoryStream(imageBytes);
        var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        BitmapSource frame = decoder.Frames[0];
        if (frame.Format != PixelFormats.Bgra32)
            frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);

        int w = frame.PixelWidth, h = frame.PixelHeight;
        int side = Math.Min(w, 2 * h);
        // The width is made even so the height is exactly half of it, so 4001×3000 gives
        // 4000×2000.
        side = (side / 2) * 2;
        int outH = side / 2;

        // An image that is already 2:1 with an even width skips the crop and is copied directly.
        BitmapSource src = (w == side && h == outH) ? frame
            : new CroppedBitmap(frame, new Int32Rect((w - side) / 2, (h - outH) / 2, side, outH));
        var bgra = new byte[side * outH * 4];
        src.CopyPixels(bgra, side * 4, 0);
        SaveJpeg(bgra, side, outH, path, quality);
    }

    /// <summary>
    /// Reads an image file and encodes it as a JPEG at the given quality, dropping the
    /// alpha channel (JPEG has none).
    /// </summary>
    public static void ConvertToJpeg(string imagePath, string jpgPath, int quality)
        => SaveBytesAsJpeg(File.ReadAllBytes(imagePath), jpgPath, quality);

    /// <summary>Image bytes → first frame → JPEG (alpha dropped).</summary>
    public static void SaveBytesAsJpeg(byte[] imageBytes, string path, int quality)
    {
        using var ms = new MemoryStream(imageBytes);
        var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        BitmapSource frame = decoder.Frames[0];
        if (frame.Format != PixelFormats.Bgra32)
            frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);

        int w = frame.PixelWidth, h = frame.PixelHeight;
        var bgra = new byte[w * h * 4];
        frame.CopyPixels(bgra, w * 4, 0);
        SaveJpeg(bgra, w, h, path, quality);
    }
    /// <summary>
    /// Encodes a BGRA pixel buffer as a baseline JPEG at the given quality (1–100; any alpha
    /// byte in the buffer is ignored since JPEG has no transparency).
    /// </summary>
    public static void SaveJpeg(byte[] bgra, int width, int height, string path, int quality)
    {
        // The stride must be width × 4 to match the Bgra32 buffer, and the buffer must hold width
        // × height × 4 bytes.
        var src = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null,
                                      bgra, width * 4);
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(src));
        // File.Create overwrites any existing file at the path.
        using var fs = File.Create(path);
        encoder.Save(fs);
    }
}
