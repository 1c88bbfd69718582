// Stand-in for the Revit host's ribbon (AdWindows.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Windows;

/// <summary>The host's ribbon, when the host has shown one (none here until set).</summary>
public static class ComponentManager
{
    public static RibbonControl Ribbon { get; set; }
}
