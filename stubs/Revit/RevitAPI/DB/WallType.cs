// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A type of walls, with its width (feet).</summary>
public class WallType : ElementType
{
    public WallType(Document document, string name, double width) : base(document)
    {
        Name = name;
        Width = width;
    }

    public double Width { get; set; }
}
