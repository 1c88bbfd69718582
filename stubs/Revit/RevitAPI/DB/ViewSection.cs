// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A section or elevation view.</summary>
public class ViewSection : View
{
    internal ViewSection(Document document, ViewType viewType, XYZ viewDirection) : base(document)
    {
        ViewType = viewType;
        ViewDirection = viewDirection;
    }
}
