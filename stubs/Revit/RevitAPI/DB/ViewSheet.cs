// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A sheet: its number and the views placed on it by viewports.</summary>
public class ViewSheet : View
{
    private ViewSheet(Document document) : base(document) { ViewType = ViewType.DrawingSheet; }

    public string SheetNumber { get; set; } = string.Empty;

    /// <summary>The extent of the sheet's title block in sheet coordinates (none until the host lays one out).</summary>
    public BoundingBoxUV Outline { get; set; }

    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        if (!document.IsModifiable)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Creating an element needs an open transaction.");
        int number = document.AllElements().OfType<ViewSheet>().Count() + 1;
        return new ViewSheet(document) { SheetNumber = "A" + number, Name = "Unnamed" };
    }

    public ISet<ElementId> GetAllPlacedViews() =>
        new HashSet<ElementId>(Document.AllElements().OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
}
