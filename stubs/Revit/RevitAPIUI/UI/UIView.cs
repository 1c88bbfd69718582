// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

/// <summary>An open view window: the view it shows and its zoom corners.</summary>
public class UIView
{
    private XYZ _corner1 = XYZ.Zero, _corner2 = XYZ.Zero;

    public UIView(ElementId viewId) { ViewId = viewId; }

    public ElementId ViewId { get; }

    public void Close() { }

    /// <summary>Zooms the view window to show its whole extent (a host-side display change).</summary>
    public void ZoomToFit() { }
}
