using System;
using System.IO;

namespace DalvaLia.Imaging
{
    /// <summary>A source image read from disk, ready to upload.</summary>
    public sealed class LoadedImage
    {
        public byte[] Bytes { get; set; }
        public string MimeType { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>Reads the image files a generation job is made from.</summary>
    public static class ImageLoader
    {
        public static bool IsSupported(string path) => MimeTypeOf(path) != null;

        public static LoadedImage Load(string path)
        {
            string mime = MimeTypeOf(path) ?? throw new NotSupportedException("Not a PNG, JPEG or WebP image: " + path);
            return new LoadedImage { Bytes = File.ReadAllBytes(path), MimeType = mime, FileName = Path.GetFileName(path) };
        }

        private static string MimeTypeOf(string path) => Path.GetExtension(path ?? string.Empty).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => null,
        };
    }
}
