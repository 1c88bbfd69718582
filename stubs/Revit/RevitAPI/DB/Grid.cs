// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A grid line.</summary>
public class Grid : Element
{
    private Grid(Document document, Curve curve) : base(document) { Curve = curve; }

    public Curve Curve { get; }

    public static Grid Create(Document document, Line line) =>
        new Grid(document, line) { Category = Category.GetCategory(document, BuiltInCategory.OST_Grids) };

    public static Grid Create(Document document, Arc arc) =>
        new Grid(document, arc) { Category = Category.GetCategory(document, BuiltInCategory.OST_Grids) };
}
