// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A point found by a projection: its model and face coordinates, parameter and distance.</summary>
public class IntersectionResult : APIObject
{
    public IntersectionResult(XYZ xyzPoint, UV uvPoint, double parameter, double distance)
    {
        XYZPoint = xyzPoint;
        UVPoint = uvPoint;
        Parameter = parameter;
        Distance = distance;
    }

    public XYZ XYZPoint { get; }
    public UV UVPoint { get; }
    public double Parameter { get; }
    public double Distance { get; }
    public int EdgeParameter => 0;
}
