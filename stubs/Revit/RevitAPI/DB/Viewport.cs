// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A view placed on a sheet at a point.</summary>
public class Viewport : Element
{
    private Viewport(Document document, ElementId sheetId, ElementId viewId, XYZ point) : base(document)
    {
        SheetId = sheetId;
        ViewId = viewId;
        Center = point;
        OwnerViewId = sheetId;
    }

    public ElementId SheetId { get; }
    public ElementId ViewId { get; }
    public XYZ Center { get; set; }

    /// <summary>A view can go on a sheet once: not a sheet, schedule or template, and not placed already.</summary>
    public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
        document.GetElement(viewSheetId) is ViewSheet
        && document.GetElement(viewId) is View view && !(view is ViewSheet) && !(view is ViewSchedule) && !view.IsTemplate
        && !document.AllElements().OfType<Viewport>().Any(v => v.ViewId == viewId);

    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        if (!CanAddViewToSheet(document, viewSheetId, viewId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
        return new Viewport(document, viewSheetId, viewId, point);
    }
}
