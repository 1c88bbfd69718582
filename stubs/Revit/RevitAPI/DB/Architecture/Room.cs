// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB.Architecture;

/// <summary>A room.</summary>
public class Room : SpatialElement
{
    internal Room(Document document) : base(document)
    {
        Category = Category.GetCategory(document, BuiltInCategory.OST_Rooms);
    }

    public double Volume { get; set; }
}
