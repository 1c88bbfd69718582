using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalvaLia.Meshing
{
    /// <summary>
    /// A texture decoded to BGRA32 and held in a byte array.
    ///
    /// The pixels are copied out once, up front, and every lookup after that is an
    /// ordinary array read.
    /// </summary>
    public sealed class TextureSampler : ITextureSampler
    {
        /// <summary>
        /// Width textures are decoded at. Sampling is a nearest-pixel lookup at a
        /// triangle's centroid, so full resolution is not needed.
        /// </summary>
        private const int MaxDecodeWidth = 512;

        private readonly byte[] _pixels;
        private readonly int _stride;
        public int Width { get; }
        public int Height { get; }

        private TextureSampler(byte[] pixels, int stride, int width, int height)
        {
            _pixels = pixels;
            _stride = stride;
            Width = width;
            Height = height;
        }

        /// <summary>Decode PNG/JPEG bytes. Returns null when the bytes are unreadable.</summary>
        public static TextureSampler TryCreate(byte[] encoded)
        {
            if (encoded == null || encoded.Length == 0) return null;

            try
            {
                using var stream = new MemoryStream(encoded, writable: false);

                // Decode, then freeze.
                var decoder = new BitmapImage();
                decoder.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed
                // afterwards.
                decoder.CacheOption = BitmapCacheOption.OnLoad;
                decoder.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // Only the width is set, so the height scales to keep the aspect ratio.
                decoder.DecodePixelWidth = MaxDecodeWidth;
                decoder.StreamSource = stream;
                decoder.EndInit();
                decoder.Freeze();

                // Bgra32 gives a fixed 4-byte layout whatever the source format, and Sample relies
                // on that.
                var converted = new FormatConvertedBitmap(decoder, PixelFormats.Bgra32, null, 0);
                converted.Freeze();

                int width = converted.PixelWidth;
                int height = converted.PixelHeight;
                if (width <= 0 || height <= 0) return null;

                // Rows are tightly packed, so stride is exactly width times 4.
                int stride = width * 4;
                var copy = new byte[stride * height];
                converted.CopyPixels(copy, stride, 0);

                return new TextureSampler(copy, stride, width, height);
            }
            catch (Exception)
            {
                // Undecodable texture: the caller falls back to the vertex-colour /
                // flat-colour path.
                return null;
            }
        }

        public void Sample(double u, double v, out double r, out double g, out double b, out double a)
        {
            // Truncation picks the pixel at or below, and u = 1.0 maps to the last column. v is
            // not flipped because the glTF UV origin is the image's top-left, which matches row 0.
            int x = (int)(Wrap(u) * (Width - 1));
            int y = (int)(Wrap(v) * (Height - 1));

            // This guards against rounding at the edges.
            if (x < 0) x = 0; else if (x >= Width) x = Width - 1;
            if (y < 0) y = 0; else if (y >= Height) y = Height - 1;

            int i = y * _stride + x * 4; // BGRA
            b = _pixels[i] / 255.0;
            g = _pixels[i + 1] / 255.0;
            r = _pixels[i + 2] / 255.0;
            a = _pixels[i + 3] / 255.0;
        }

        /// <summary>Wrap a texture coordinate into [0,1] (REPEAT addressing).</summary>
        private static double Wrap(double value)
        {
            // 1.0 is returned as-is rather than wrapping to 0, so the last texel stays reachable.
            // -0.25 wraps to 0.75 and 2.3 to 0.3.
            if (value >= 0.0 && value <= 1.0) return value;
            double wrapped = value - Math.Floor(value);
            // Infinity minus its floor is NaN, so infinite and NaN coordinates both sample at 0.
            return double.IsNaN(wrapped) ? 0.0 : wrapped;
        }
    }
}
