// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

/// <summary>An item on a ribbon panel: holds its text, tooltip and state.</summary>
public class RibbonItem
{
    internal RibbonItem(RibbonItemData data)
    {
        Name = data.Name;
        ItemText = data.Text;
        ToolTip = data.ToolTip;
        LongDescription = data.LongDescription;
        ToolTipImage = data.ToolTipImage;
    }

    public string Name { get; }
    public string ItemText { get; set; }
    public string ToolTip { get; set; }
    public string LongDescription { get; set; }
    public ImageSource ToolTipImage { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
}

/// <summary>A button on a ribbon panel: the command class it runs and its images.</summary>
public class RibbonButton : RibbonItem
{
    internal RibbonButton(ButtonData data) : base(data)
    {
        AssemblyName = data.AssemblyName;
        ClassName = data.ClassName;
        AvailabilityClassName = data.AvailabilityClassName;
        Image = data.Image;
        LargeImage = data.LargeImage;
    }

    public string AssemblyName { get; }
    public string ClassName { get; }
    public string AvailabilityClassName { get; set; }
    public ImageSource Image { get; set; }
    public ImageSource LargeImage { get; set; }
}

/// <summary>A push button on a ribbon panel.</summary>
public class PushButton : RibbonButton
{
    internal PushButton(PushButtonData data) : base(data) { }
}
