// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

public class View3D : View
{
    internal View3D(Document document) : base(document) { }
}
