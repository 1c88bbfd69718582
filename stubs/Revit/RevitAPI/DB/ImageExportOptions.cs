// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>What image to export: file, views, size and quality.</summary>
public class ImageExportOptions : APIObject
{
    private readonly List<ElementId> _views = new List<ElementId>();

    public string FilePath { get; set; } = string.Empty;
    public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
    public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
    public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
    public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
    public int PixelSize { get; set; } = 512;
    public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
    public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;

    public void SetViewsAndSheets(IList<ElementId> viewsAndSheets)
    {
        _views.Clear();
        _views.AddRange(viewsAndSheets);
    }
}
