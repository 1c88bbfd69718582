// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.UI;

/// <summary>The host's own panes, named so a pane can tab behind one.</summary>
public class DockablePanes
{
    public class BuiltInDockablePanes
    {
        public static DockablePaneId ProjectBrowser { get; } = new DockablePaneId(new Guid("b9c3a7f1-0d2e-4c5a-9e8b-1f6d2a3c4b50"));
        public static DockablePaneId PropertiesPalette { get; } = new DockablePaneId(new Guid("b9c3a7f1-0d2e-4c5a-9e8b-1f6d2a3c4b51"));
    }
}
