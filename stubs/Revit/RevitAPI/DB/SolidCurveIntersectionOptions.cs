// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>Options for intersecting a solid with a curve (the parts inside are returned).</summary>
public class SolidCurveIntersectionOptions : APIObject
{
}
