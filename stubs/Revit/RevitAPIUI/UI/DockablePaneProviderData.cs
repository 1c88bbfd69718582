// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System.Windows;

namespace Autodesk.Revit.UI;

/// <summary>What a pane provider hands the host: its content and first state.</summary>
public class DockablePaneProviderData
{
    public FrameworkElement FrameworkElement { get; set; }
    public DockablePaneState InitialState { get; set; }
    public bool VisibleByDefault { get; set; } = true;
}
