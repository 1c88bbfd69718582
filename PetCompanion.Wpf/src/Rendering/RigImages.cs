using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Wpf.Rendering;

/// <summary>
/// Layers of the rig: the raised arm, the book and the clock hand as separate images
/// above the body, plus the body with its removal mask applied. Nothing here is tied to a
/// clip - the rig composes these at run time.
///
/// Every layer has exactly the pose's size, so the pivots below are canvas coordinates
/// that hold for all of them.
/// </summary>
public sealed class RigImages
{
    /// <summary>
    /// Layer files are read from this folder as pet_rig_&lt;name&gt;.png under the base directory.
    /// </summary>
    private const string Folder = "pet/rig/";

    /// <summary>Pivot over the raised arm's own shoulder, in canvas pixels</summary>
    public static readonly (double X, double Y) ArmLPivot = (424, 902);

    /// <summary>Pivot over the right hand's own wrist, in canvas pixels</summary>
    public static readonly (double X, double Y) ArmRPivot = (830, 902);

    /// <summary>Pivot over the left foot's own ankle, in canvas pixels</summary>
    public static readonly (double X, double Y) FootLPivot = (478, 1112);

    /// <summary>Pivot over the right foot's own ankle, in canvas pixels</summary>
    public static readonly (double X, double Y) FootRPivot = (776, 1112);

    /// <summary>The body turns about the centre of its feet</summary>
    public static readonly (double X, double Y) BodyPivot = (627, 1120);

    private readonly PetConfig _config;
    private readonly IPetLog _log;
    private bool? _available;
    private readonly Dictionary<string, BitmapSource?> _layers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The intact contour of a pose, keyed by the pose image itself: when several clips
    /// share one pose they share one contour.
    /// </summary>
    private readonly Dictionary<string, BitmapSource?> _bodies = new(StringComparer.OrdinalIgnoreCase);

    public RigImages(PetConfig config, IPetLog log)
    {
        _config = config;
        _log = log;
    }

    /// <summary>Every one of the eight layers loaded, the removal mask included</summary>
    public bool Available => _available ??= new[] { "arm_l", "arm_r", "foot_l", "foot_r", "remove", "patch", "book", "magnifier" }
        .All(n => Layer(n) is not null);

    public BitmapSource? ArmL => Layer("arm_l");
    public BitmapSource? ArmR => Layer("arm_r");
    public BitmapSource? FootL => Layer("foot_l");
    public BitmapSource? FootR => Layer("foot_r");
    public BitmapSource? Book => Layer("book");
    public BitmapSource? Magnifier => Layer("magnifier");

    /// <summary>
    /// The rig acts on one set of limbs, so it only composes off poses that fit them: the
    /// poses listed here are left to the plain animation, as is a missing pose key.
    /// </summary>
    public static bool CanRig(string? poseKey) => poseKey is not null and not (
        "greeting" or "confused" or "point_left" or "explaining" or "point_right"
        or "success" or "error" or "listening" or "master");

    /// <summary>
    /// The pose image with the removal mask applied: the limbs become clear and the layers
    /// above it are drawn in their place.
    ///
    /// A baked-in defect of the pose itself is covered over too, through a painting mask
    /// kept apart from the removal one.
    /// </summary>
    public BitmapSource? Body(string poseKey, ImageSource? pose)
    {
        // Cached per pose key, a null result included, so a failed body is logged once and not
        // rebuilt.
        if (_bodies.TryGetValue(poseKey, out var cached))
        {
            return cached;
        }

        BitmapSource? result = null;
        try
        {
            // The masks are read with the pose's stride and height, so any size mismatch must be
            // refused here or the pixel copies would not line up.
            if (pose is BitmapSource bgra && Layer("remove") is { } removal && Layer("patch") is { } paint &&
                removal.PixelWidth == bgra.PixelWidth && removal.PixelHeight == bgra.PixelHeight &&
                paint.PixelWidth == bgra.PixelWidth && paint.PixelHeight == bgra.PixelHeight)
            {
                var width = bgra.PixelWidth;
                var height = bgra.PixelHeight;
                var stride = width * 4;
                var pixels = Pixels(bgra, stride, height);
                var mask = Pixels(removal, stride, height);     /// BGRA; alpha is the covering
                var paintMask = Pixels(paint, stride, height); /// same shape, painted patch

                for (var offset = 0; offset < pixels.Length; offset += 4)
                {
                    // The painting mask wins over removal: where it has any alpha its pixel
                    // replaces the pose pixel outright.
                    if (paintMask[offset + 3] > 0)
                    {
                        pixels[offset] = paintMask[offset];
                        pixels[offset + 1] = paintMask[offset + 1];
                        pixels[offset + 2] = paintMask[offset + 2];
                        pixels[offset + 3] = paintMask[offset + 3];
                    }
                    else if (mask[offset + 3] > 0)
                    {
                        // Removal scales alpha down by the mask's covering; e.g. pose alpha 200
                        // under mask alpha 128 keeps 200*127/255 = 99.
                        var keep = 255 - mask[offset + 3];
                        pixels[offset + 3] = (byte)(pixels[offset + 3] * keep / 255);
                        if (pixels[offset + 3] == 0)
                        {
                            // Colour is cleared once alpha reaches zero so no hidden tint remains.
                            pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = 0;
                        }
                    }
                }

                result = BitmapSource.Create(
                    width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                    null, pixels, stride);
                result.Freeze();
            }
            else
            {
                // This also logs when the pose is not a BitmapSource or a mask layer failed to
                // load, not only on size mismatch.
                _log.Warn($"Rig: no body for '{poseKey}' (layer sizes differ from the pose)");
            }
        }
        catch (Exception ex)
        {
            _log.Error($"Rig: body for '{poseKey}' failed", ex);
        }

        _bodies[poseKey] = result;
        return result;
    }

    private static byte[] Pixels(BitmapSource source, int stride, int height)
    {
        var converted = source.Format == System.Windows.Media.PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);
        return pixels;
    }

    private BitmapSource? Layer(string name)
    {
        if (_layers.TryGetValue(name, out var cached))
        {
            return cached;
        }

        /// the removal mask is not re-cleared: its values are exactly what we want to keep
        var loaded = PoseImageCache.Load(
            Path.Combine(_config.BaseDirectory, Folder + "pet_rig_" + name + ".png"),
            _config.PoseDecodeHeight, _log, "rig " + name, _config.PoseCrop,
            name == "remove" ? (byte)0 : _config.AlphaCutoff);

        // Converted and frozen once here so Body's per-pixel work reads Bgra32 without
        // reconverting.
        if (loaded is not null && loaded.Format != System.Windows.Media.PixelFormats.Bgra32)
        {
            var converted = new FormatConvertedBitmap(loaded, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            loaded = converted;
        }

        _layers[name] = loaded;
        return loaded;
    }
}
