// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.UI.Selection;

public enum ObjectType
{
    Nothing,
    Element,
    PointOnElement,
    Edge,
    Face,
    LinkedElement,
    Subelement,
}
