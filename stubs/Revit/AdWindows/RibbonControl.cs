// Stand-in for the Revit host's ribbon (AdWindows.dll): only what the add-in calls, written from its calls.
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace Autodesk.Windows;

/// <summary>The ribbon control: a WPF control holding its tabs.</summary>
public class RibbonControl : Control
{
    public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
}
