using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;

namespace Tortabex;

/// <summary>
/// Members the other pieces of the window call: the colour palette work, the small red mask,
/// the flat parts of a clipped block, and the family checks (nearest level, cell fit).
/// </summary>
public partial class ImageToBlocksWindow
{
    private BitmapSource _previewMaskSmall;

    /// <summary>
    /// The palette for the current image, invert and threshold at the colour slider's count; the
    /// running or finished task is reused while none of them changes.
    /// </summary>
    private Task<ImageColorMap> ColorWork(bool invert, int threshold)
    {
        int count = (int)Math.Round(_colorSlider?.Value ?? 4);
        var key = (_originalImage, invert, threshold, count);
        if (_colorWork != null && _colorKey.Equals(key)) return _colorWork;
        BitmapSource image = _originalImage;
        if (image != null && !image.IsFrozen) image = (BitmapSource)image.GetAsFrozen();
        _colorKey = key;
        _colorWork = image == null
            ? Task.FromResult<ImageColorMap>(null)
            : Task.Run(() => ImageColorMap.From(image, count));
        return _colorWork;
    }

    /// <summary>Shows the palette's colours under the colour toggle once it is worked out.</summary>
    private async void ShowPalettePreview()
    {
        if (_colorCountsText == null) return;
        if (_colorToggle?.IsChecked != true || _originalImage == null)
        {
            _colorCountsText.Text = string.Empty;
            return;
        }
        int revision = ++_paletteRevision;
        ImageColorMap map;
        try { map = await ColorWork(_invertColorsCheckBox?.IsChecked == true, ThresholdValue); }
        catch (Exception) { return; }
        // A newer request or a generation run started meanwhile: its own palette wins.
        if (map == null || revision != _paletteRevision) return;
        _colorCountsText.Text = string.Join("  ", map.Palette.Select(c => "#" + ImageColorMap.Hex(c)));
    }

    /// <summary>The mask's ink in translucent red on transparent, at most 256 px on its longer side.</summary>
    private static BitmapSource BuildRedMaskReferenceSmall(BitmapSource mask)
    {
        double scale = Math.Min(1.0, 256.0 / Math.Max(1, Math.Max(mask.PixelWidth, mask.PixelHeight)));
        BitmapSource small = scale < 1 ? new TransformedBitmap(mask, new ScaleTransform(scale, scale)) : mask;
        byte[] pixels = ImageToBlocksVision.Pixels(small);
        for (int i = 0; i + 3 < pixels.Length; i += 4)
        {
            bool ink = ImageToBlocksVision.Tone(pixels, i) < 128.0;
            pixels[i] = 0;
            pixels[i + 1] = 0;
            pixels[i + 2] = ink ? (byte)255 : (byte)0;
            pixels[i + 3] = ink ? (byte)160 : (byte)0;
        }
        return ImageToBlocksVision.Mask(pixels, small.PixelWidth, small.PixelHeight);
    }

    /// <summary>One piece of a clipped flat block: its outer cap pushed back down to the surface.</summary>
    private static Solid FlatFacePart(PlanarFace cap, ImageBlockSurface surface, double depth, ElementId material) =>
        GeometryCreationUtilities.CreateExtrusionGeometry(cap.GetEdgesAsCurveLoops(), surface.Normal.Negate(), depth,
            new SolidOptions(material ?? ElementId.InvalidElementId, ElementId.InvalidElementId));

    /// <summary>Height of a block's anchor above or below a level.</summary>
    private static double LevelDistance(Level level, BlockItem item) => Math.Abs(item.Anchor.Z - level.ProjectElevation);

    /// <summary>True when a placed family's solid leaves the picked face (its edge, an opening or its curvature).</summary>
    private static bool OutsideCell(Solid solid, FinFaceFootprint footprint, Autodesk.Revit.DB.Transform frame) =>
        footprint.CheckSolid(solid, frame) != FinFaceFootprint.Limit.None;
}
