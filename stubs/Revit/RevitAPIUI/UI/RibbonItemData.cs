// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

/// <summary>The description of a ribbon item before it is added to a panel.</summary>
public abstract class RibbonItemData
{
    protected RibbonItemData(string name) { Name = name; }

    public string Name { get; }
    public string Text { get; set; }
    public string ToolTip { get; set; }
    public string LongDescription { get; set; }
    public ImageSource ToolTipImage { get; set; }
}

/// <summary>The description of a button: the command class it runs.</summary>
public abstract class ButtonData : RibbonItemData
{
    protected ButtonData(string name, string text, string assemblyName, string className) : base(name)
    {
        Text = text;
        AssemblyName = assemblyName;
        ClassName = className;
    }

    public string AssemblyName { get; set; }
    public string ClassName { get; set; }
    public string AvailabilityClassName { get; set; }
    public ImageSource Image { get; set; }
    public ImageSource LargeImage { get; set; }
}

/// <summary>The description of a push button.</summary>
public class PushButtonData : ButtonData
{
    public PushButtonData(string name, string text, string assemblyName, string className)
        : base(name, text, assemblyName, className) { }
}
