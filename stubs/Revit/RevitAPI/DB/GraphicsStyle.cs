// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A line style of a category.</summary>
public class GraphicsStyle : Element
{
    public GraphicsStyle(Document document, Category category, GraphicsStyleType type) : base(document)
    {
        GraphicsStyleCategory = category;
        GraphicsStyleType = type;
        Name = category?.Name ?? string.Empty;
    }

    public Category GraphicsStyleCategory { get; }
    public GraphicsStyleType GraphicsStyleType { get; }
}
