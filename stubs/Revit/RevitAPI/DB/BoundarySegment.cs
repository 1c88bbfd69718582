// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>One side of a spatial element's boundary: its curve and bounding element.</summary>
public class BoundarySegment : APIObject
{
    private readonly Curve _curve;

    public BoundarySegment(Curve curve, ElementId elementId)
    {
        _curve = curve;
        ElementId = elementId;
    }

    public ElementId ElementId { get; }
    public ElementId LinkElementId { get; } = ElementId.InvalidElementId;
    public Curve GetCurve() => _curve;
}
