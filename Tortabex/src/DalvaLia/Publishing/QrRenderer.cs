/*
 * Turns a URL into QR-code PNG bytes with QRCoder, converts PNG bytes into a frozen WPF
 * BitmapImage for display, and suggests a file name for saving the code.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace DalvaLia.Publishing;

public static class QrRenderer
{
    private const int DefaultPixelsPerModule = 20;
    public const int ComfortableUrlLength = 100;
    public static byte[] RenderPng(string url, int pixelsPerModule = DefaultPixelsPerModule)
    {
        if (string.IsNullOrWhiteSpace(url)) throw new ArgumentException("URL is empty.", nameof(url));
        // Clamps the module size to 4–64 pixels, so a request of 2 becomes 4 and 100 becomes 64.
        pixelsPerModule = Math.Max(4, Math.Min(64, pixelsPerModule));
        using var generator = new QRCodeGenerator();
        // Error-correction level Q lets a scan recover from roughly a quarter of the codewords
        // being damaged.
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }

    public static BitmapImage ToBitmap(byte[] pngBytes)
    {
        if (pngBytes == null || pngBytes.Length == 0) return null;
        using var ms = new MemoryStream(pngBytes);
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad decodes the whole stream during EndInit, which lets the MemoryStream be disposed
        // on return; Freeze makes the image usable from other threads.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }

    public static string SuggestFileName(string displayName)
    {
        var baseName = string.IsNullOrWhiteSpace(displayName) ? "pet-companion" : displayName.Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '-');
        // Blank names become "pet-companion". Invalid characters become hyphens, and the name is
        // cut to 60 characters before "-qr.png" is appended.
        if (baseName.Length > 60) baseName = baseName.Substring(0, 60).TrimEnd();
        return baseName + "-qr.png";
    }
}
