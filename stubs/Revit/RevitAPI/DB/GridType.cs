// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

public class GridType : ElementType
{
    public GridType(Document document, string name) : base(document) { Name = name; }
}
