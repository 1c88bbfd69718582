// Stand-in for the Revit host's ribbon (AdWindows.dll): only what the add-in calls, written from its calls.
using System.Collections.ObjectModel;

namespace Autodesk.Windows;

/// <summary>An item on the ribbon, identified by its Id.</summary>
public class RibbonItem
{
    public string Id { get; set; }
    public string Text { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
}

/// <summary>A row of items stacked in one column.</summary>
public class RibbonRowPanel : RibbonItem
{
    public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
}

/// <summary>A button that opens a list of items (a split or drop-down).</summary>
public class RibbonListButton : RibbonItem
{
    public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
}
