/*
 * Exports Revit's own image of one view as a PNG into a temporary folder owned by the instance,
 * reads it back as a 32-bit BGRA bitmap, and compares two such bitmaps pixel by pixel. Capture
 * runs Export and then Read. Compare copies both bitmaps into byte buffers and hands them to
 * PresentationDifference.Measure. All exports of an instance share the folder and the sequence
 * counter. Dispose deletes the folder with every image in it, so paths returned by Export stop
 * working after disposal.
 */
using System.IO;
using Autodesk.Revit.DB;
using System.Windows.Media.Imaging;

namespace Tortabex;

/// <summary>
/// Exports Revit's own rendering of a view as a PNG image into a temporary folder and
/// compares two such images.
/// </summary>
internal sealed class PresentationRender : IDisposable
{
    /// <summary>
    /// The GUID makes the folder unique to each instance; it is created only on the first Export.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), Branding.Safe + Guid.NewGuid().ToString("N"));
    private int sequence;

    internal BitmapSource Capture(View view) => Read(this.Export(view));

    internal string Export(View view)
    {
        // Every export of the session lands under a distinct file name prefix.
        var caption = (++this.sequence).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "-";
        try
        {
            Directory.CreateDirectory(this.directory);
            using var options = new ImageExportOptions
            {
                FilePath = Path.Combine(this.directory, caption),
                ExportRange = ExportRange.SetOfViews,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = 800,
                ImageResolution = ImageResolution.DPI_72,
            };
            options.SetViewsAndSheets([view.Id]);
            view.Document.ExportImage(options);
            // The wildcard accepts whatever Revit appends after the prefix. Prefix "1-" cannot
            // match a later "11-" file. Single throws if no file or more than one file matches,
            // and the catch below wraps that failure.
            return Directory.EnumerateFiles(this.directory, caption + "*.png").Single();
        }
        catch (Exception e)
        {
            // Every failure, including the one from Single, is rethrown with the view's name.
            throw new InvalidOperationException("Revit's own rendering of " + view.Name + " failed: " + e.Message, e);
        }
    }

    internal static BitmapSource Read(string path)
    {
        using var file = File.OpenRead(path);
        // OnLoad decodes all pixels now, so the file stream can be closed when the method returns.
        var frame = BitmapFrame.Create(file, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Converting to Bgra32 lets Compare count exactly four bytes per pixel.
        var argb = new System.Windows.Media.Imaging.FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        argb.Freeze();
        return argb;
    }

    /// <summary>
    /// Compares the pixels of two exports of equal size.
    /// </summary>
    internal static PresentationDifference Compare(BitmapSource before, BitmapSource after)
    {
        if (before.PixelWidth != after.PixelWidth || before.PixelHeight != after.PixelHeight)
        {
            throw new InvalidOperationException("Revit's presentation of a view changed between two exports.");
        }

        // For example, an 800-pixel-wide image gives a stride of 3200 bytes per row.
        var stride = before.PixelWidth * 4;
        var a = new byte[stride * before.PixelHeight];
        var b = new byte[a.Length];
        before.CopyPixels(a, stride, 0);
        after.CopyPixels(b, stride, 0);
        return PresentationDifference.Measure(a, b);
    }

    public void Dispose()
    {
        try
        {
            if (Directory.Exists(this.directory))
            {
                Directory.Delete(this.directory, true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Delete failures are only logged, so Dispose does not throw for them.
            System.Diagnostics.Trace.TraceWarning("PIXY witness image was not removed: " + e.Message);
        }
    }
}
