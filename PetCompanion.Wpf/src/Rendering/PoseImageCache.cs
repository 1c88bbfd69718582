/*
 * Loads pose images by key and keeps them for the session, falling back to the configured fallback
 * pose when a key yields no image. Get goes through GetOrLoad, which resolves a path from
 * PetConfig and calls the static Load. Load decodes the file and, only when a crop or alpha cutoff
 * is given, passes it to Clean for cropping and matte clearing. Failed loads are cached as null,
 * so they are not retried until Clear.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PetCompanion.Core.Assets;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Wpf.Rendering;

/// what the cache hands back: the image that reached the screen and whether it is the
/// documented fallback or the source pose itself
public sealed record PoseLookup(string? RequestedKey, string? ResolvedKey, ImageSource? Image)
{
    /// <summary>
    /// A fallback shows as a resolved key that differs from the requested one, compared ignoring
    /// case as the cache does.
    /// </summary>
    public bool IsFallback => Image is not null
                              && !string.Equals(RequestedKey, ResolvedKey, StringComparison.OrdinalIgnoreCase);

    public bool IsMissing => Image is null;
}

public sealed class PoseImageCache
{
    private readonly PetConfig _config;
    private readonly IPetLog _log;
    private readonly Dictionary<string, ImageSource?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public PoseImageCache(PetConfig config, IPetLog log)
    {
        _config = config;
        _log = log;
    }

    /// <summary>
    /// Both counts include the fallback pose once it has been requested.
    /// </summary>
    public int LoadedCount => _cache.Values.Count(v => v is not null);
    public int FailedCount => _cache.Values.Count(v => v is null);

    public PoseLookup Get(string? key)
    {
        if (key is null)
        {
            // A null key is reported as missing without touching the cache or the fallback.
            return new PoseLookup(null, null, null);
        }

        var image = GetOrLoad(key);
        if (image is not null)
        {
            return new PoseLookup(key, key, image);
        }

        var fallback = GetOrLoad(_config.FallbackPose);
        // ResolvedKey is null when the fallback also failed, which makes IsMissing true.
        return new PoseLookup(key, fallback is null ? null : _config.FallbackPose, fallback);
    }

    public void Clear() => _cache.Clear();

    /// loaded once for the whole session
    private ImageSource? GetOrLoad(string key)
    {
        if (_cache.TryGetValue(key, out var hit))
        {
            return hit;
        }

        var path = _config.ResolvePosePath(key);
        var loaded = path is null ? null : Load(path, _config.PoseDecodeHeight, _log, key, _config.PoseCrop, _config.AlphaCutoff);
        if (path is null)
        {
            _log.Warn($"Pose '{key}' is not defined in config");
        }

        // A null result is stored too, so a missing or undefined pose is warned about once per key
        // until Clear.
        _cache[key] = loaded;
        return loaded;
    }

    /// <param name="alphaCutoff">Residue of the generation matte under this value is cleared</param>
    public static BitmapSource? Load(string path, int decodeHeight, IPetLog log, string label,
        PixelRect? crop = null, byte alphaCutoff = 0)
    {
        try
        {
            if (!PetAssets.Exists(path))
            {
                log.Warn($"Pose '{label}' file missing: {Path.GetFileName(path)}");
                return null;
            }

            using var stream = PetAssets.OpenRead(path);
            var image = new BitmapImage();
            image.BeginInit();
            /// release the source stream right after decoding
            image.CacheOption = BitmapCacheOption.OnLoad;
            // With only the height set, the decoder scales the width to keep the aspect ratio; a
            // value of 0 or less keeps the file's own size.
            if (decodeHeight > 0)
            {
                image.DecodePixelHeight = decodeHeight;
            }
            image.StreamSource = stream;
            image.EndInit();
            // Freezing makes the image immutable, so the cached copy can't be changed and can be
            // used from other threads.
            image.Freeze();
            // Without a crop or a cutoff the decoded image is returned as is; otherwise Clean
            // builds a new bitmap.
            if (crop is null && alphaCutoff == 0)
            {
                return image;
            }

            return Clean(image, path, crop, alphaCutoff, log, label);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                              or NotSupportedException or FormatException
                                              or ArgumentException or InvalidOperationException
                                              or System.Runtime.InteropServices.COMException)
        {
            log.Error($"Pose '{label}' could not be decoded ({Path.GetFileName(path)})", ex);
            return null;
        }
    }

    /// the generation matte is not alpha 0 everywhere: around the painted strokes and the
    /// subject edge there is translucent residue. One cutoff for every pose, so nothing is
    /// fitted to one image.
    private static BitmapSource Clean(BitmapSource decoded, string path, PixelRect? crop,
        byte alphaCutoff, IPetLog log, string label)
    {
        BitmapSource working = decoded;

        /// source coordinates -> pixels of the decoded copy (which may be scaled)
        if (crop is { } rect)
        {
            // The crop is given in the file's own pixels. If the PNG size can't be read, the crop
            // is skipped and only the cutoff applies.
            var png = PngInfo.TryRead(path);
            if (png is not null)
            {
                var scale = decoded.PixelWidth / (double)png.Width;
                var scaleY = decoded.PixelHeight / (double)png.Height;
                // Example: a 2048-wide file decoded at 1024 gives a scale of 0.5, so X 101 floors
                // to 50 and a width of 201 ceils to 101. The origin rounds down and the size up,
                // and the clamps keep the rectangle inside the decoded image.
                var x = Math.Clamp((int)Math.Floor(rect.X * scale), 0, decoded.PixelWidth - 1);
                var y = Math.Clamp((int)Math.Floor(rect.Y * scaleY), 0, decoded.PixelHeight - 1);
                var width = Math.Clamp((int)Math.Ceiling(rect.Width * scale), 1, decoded.PixelWidth - x);
                var height = Math.Clamp((int)Math.Ceiling(rect.Height * scaleY), 1, decoded.PixelHeight - y);
                working = new CroppedBitmap(decoded, new Int32Rect(x, y, width, height));
            }
        }

        var bgra = working.Format == PixelFormats.Bgra32
            ? working
            : new FormatConvertedBitmap(working, PixelFormats.Bgra32, null, 0);

        var pixelWidth = bgra.PixelWidth;
        var pixelHeight = bgra.PixelHeight;
        var stride = pixelWidth * 4;
        var pixels = new byte[stride * pixelHeight];
        bgra.CopyPixels(pixels, stride, 0);

        var cleared = 0;
        if (alphaCutoff > 0)
        {
            for (var offset = 3; offset < pixels.Length; offset += 4)
            {
                // Alpha 0 is skipped because it is already invisible and would inflate the count.
                // With a cutoff of 24, alpha 23 is zeroed in all four bytes and alpha 24 stays.
                if (pixels[offset] != 0 && pixels[offset] < alphaCutoff)
                {
                    pixels[offset - 3] = pixels[offset - 2] = pixels[offset - 1] = pixels[offset] = 0;
                    cleared++;
                }
            }
        }

        if (cleared > 0)
        {
            log.Info($"Pose '{label}': cleared {cleared} near-transparent pixels (alpha < {alphaCutoff})");
        }

        // The result is always a new 96 DPI Bgra32 bitmap, even when only a crop was asked for.
        var result = BitmapSource.Create(pixelWidth, pixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }
}
