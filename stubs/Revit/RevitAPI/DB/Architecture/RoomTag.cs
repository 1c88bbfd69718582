// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB.Architecture;

/// <summary>A tag of a room in a view.</summary>
public class RoomTag : Element
{
    internal RoomTag(Document document, ElementId roomId, LocationPoint location, ElementId viewId) : base(document)
    {
        TaggedLocalRoomId = roomId;
        Location = location;
        OwnerViewId = viewId ?? ElementId.InvalidElementId;
        Category = Category.GetCategory(document, BuiltInCategory.OST_RoomTags);
    }

    public ElementId TaggedLocalRoomId { get; }
    public Room Room => Document.GetElement(TaggedLocalRoomId) as Room;
    public bool HasLeader { get; set; }
    public XYZ TagHeadPosition { get => (Location as LocationPoint)?.Point; set => Location = new LocationPoint(value); }
}
