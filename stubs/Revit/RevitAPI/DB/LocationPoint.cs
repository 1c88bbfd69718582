// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>An element's location as a point and a rotation about Z (radians).</summary>
public class LocationPoint : Location
{
    public LocationPoint(XYZ point) { Point = point; }

    public XYZ Point { get; set; }
    public double Rotation { get; set; }

    public override bool Move(XYZ translation)
    {
        Point = Point + translation;
        return true;
    }
}
