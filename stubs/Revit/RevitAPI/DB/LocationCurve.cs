// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>An element's location as a curve.</summary>
public class LocationCurve : Location
{
    public LocationCurve(Curve curve) { Curve = curve; }

    public Curve Curve { get; set; }

    public override bool Move(XYZ translation)
    {
        Curve = Curve?.CreateTransformed(Transform.CreateTranslation(translation));
        return true;
    }
}
