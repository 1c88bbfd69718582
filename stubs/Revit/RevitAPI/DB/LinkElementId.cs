// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>An element of this document or of a linked one.</summary>
public class LinkElementId : APIObject
{
    public LinkElementId(ElementId hostElementId)
    {
        HostElementId = hostElementId;
    }

    public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId)
    {
        LinkInstanceId = linkInstanceId;
        LinkedElementId = linkedElementId;
    }

    public ElementId HostElementId { get; } = ElementId.InvalidElementId;
    public ElementId LinkInstanceId { get; } = ElementId.InvalidElementId;
    public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
}
