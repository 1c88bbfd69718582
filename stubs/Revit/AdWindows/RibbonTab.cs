// Stand-in for the Revit host's ribbon (AdWindows.dll): only what the add-in calls, written from its calls.
using System.Collections.ObjectModel;

namespace Autodesk.Windows;

/// <summary>A ribbon tab: its title, state and panels.</summary>
public class RibbonTab
{
    public string Id { get; set; }
    public string Title { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsActive { get; set; }
    public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
}
