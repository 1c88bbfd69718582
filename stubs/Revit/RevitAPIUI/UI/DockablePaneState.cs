// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.UI;

/// <summary>Where a pane docks when first shown.</summary>
public class DockablePaneState
{
    public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
    public DockablePaneId TabBehind { get; set; }
}
