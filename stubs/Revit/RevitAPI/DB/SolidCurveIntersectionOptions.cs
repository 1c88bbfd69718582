// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

public class SolidCurveIntersectionOptions : APIObject
{
    public SolidCurveIntersectionMode ResultType { get; set; } = SolidCurveIntersectionMode.CurveSegmentsInside;
}

public enum SolidCurveIntersectionMode
{
    CurveSegmentsInside,
    CurveSegmentsOutside,
}
