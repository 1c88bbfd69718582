// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A piece of geometry; it may carry the graphics style it was made with.</summary>
public class GeometryObject : APIObject
{
    public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
}
