// Stand-in for the Revit host's ribbon (AdWindows.dll): only what the add-in calls, written from its calls.
using System.Collections.ObjectModel;

namespace Autodesk.Windows;

/// <summary>A ribbon panel; its items live in its source.</summary>
public class RibbonPanel
{
    public bool IsVisible { get; set; } = true;
    public RibbonPanelSource Source { get; set; }
}

/// <summary>The items of a ribbon panel.</summary>
public class RibbonPanelSource
{
    public string Id { get; set; }
    public string Title { get; set; }
    public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
}
