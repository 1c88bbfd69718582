/*
 * Builds a square icon from a pose image. The image is loaded through PoseImageCache.Load at 256
 * pixels high and converted to Bgra32. It is then cut down to the box around its clearly opaque
 * pixels, scaled so its longer side fills the square, centred, and rendered to a frozen bitmap. A
 * failed load or any exception while rendering is logged and gives null.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Wpf.Rendering;

public static class IconFactory
{
    public static BitmapSource? CreateTrimmedIcon(string path, int size, IPetLog log)
    {
        var source = PoseImageCache.Load(path, 256, log, "icon");
        if (source is null)
        {
            return null;
        }

        try
        {
            // FindOpaqueBounds reads each pixel's bytes as B, G, R, A, so the source has to be
            // Bgra32 first.
            var bgra = source.Format == PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

            // When no pixel passes the alpha threshold, the whole image is used.
            var opaque = FindOpaqueBounds(bgra) ?? new Int32Rect(0, 0, bgra.PixelWidth, bgra.PixelHeight);

            // Scaling by the longer side keeps the aspect ratio and makes the image fit inside the
            // square.
            var side = opaque.Width > opaque.Height ? opaque.Width : opaque.Height;
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // Example: an opaque box of 40x80 and a size of 32 give a scale of 0.4, so the
                // image is drawn at 16x32 from (8, 0) and centred on the narrow side.
                var scale = size / (double)side;
                var cropped = new CroppedBitmap(bgra, opaque);
                var targetWidth = opaque.Width * scale;
                var targetHeight = opaque.Height * scale;
                context.DrawImage(cropped, new Rect((size - targetWidth) / 2, (size - targetHeight) / 2, targetWidth, targetHeight));
            }

            // Fant is set before Render, which is when the visual is rasterized at the smaller
            // size.
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.Fant);
            var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            target.Freeze();
            return target;
        }
        catch (Exception ex)
        {
            log.Error("Icon creation failed", ex);
            return null;
        }
    }

    private static Int32Rect? FindOpaqueBounds(BitmapSource bgra)
    {
        var width = bgra.PixelWidth;
        var height = bgra.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);

        var left = width;
        var top = height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Byte 3 of each pixel is alpha, and only alpha above 64 counts, so faint fringes
                // do not widen the box.
                if (pixels[(y * stride) + (x * 4) + 3] > 64)
                {
                    if (x < left)
                    {
                        left = x;
                    }

                    if (x > right)
                    {
                        right = x;
                    }

                    if (y < top)
                    {
                        top = y;
                    }

                    if (y > bottom)
                    {
                        bottom = y;
                    }
                }
            }
        }

        // right stays -1 only when no pixel qualified. Width and height are inclusive, so pixels
        // 10 through 49 give a width of 40.
        return right < 0 ? null : new Int32Rect(left, top, right - left + 1, bottom - top + 1);
    }
}
