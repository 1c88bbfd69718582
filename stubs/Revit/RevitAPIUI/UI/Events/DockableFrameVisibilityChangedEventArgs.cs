// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.UI.Events;

/// <summary>A dockable pane was shown or hidden.</summary>
public class DockableFrameVisibilityChangedEventArgs : EventArgs
{
    public DockableFrameVisibilityChangedEventArgs(DockablePaneId paneId, bool shown)
    {
        PaneId = paneId;
        DockableFrameShown = shown;
    }

    public DockablePaneId PaneId { get; }
    public bool DockableFrameShown { get; }
}
