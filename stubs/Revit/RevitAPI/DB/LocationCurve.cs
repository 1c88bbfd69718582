// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>An element's location as a curve.</summary>
public class LocationCurve : Location
{
    public LocationCurve(Curve curve) { Curve = curve; }

    public Curve Curve { get; set; }

    /// <summary>The element this is the location of.</summary>
    internal Element Owner { get; set; }

    /// <summary>The other walls whose location curves end where this curve's end <paramref name="end"/> is and that allow a join there.</summary>
    public ElementArray get_ElementsAtJoin(int end)
    {
        if (Owner?.Document == null || Curve == null) return new ElementArray();
        XYZ point = Curve.GetEndPoint(end);
        return new ElementArray(System.Linq.Enumerable.Where(Owner.Document.AllElements(), e =>
            e != Owner && e is Wall other && other.Location is LocationCurve c && c.Curve != null
            && ((c.Curve.GetEndPoint(0).IsAlmostEqualTo(point, 1e-6) && WallUtils.IsWallJoinAllowedAtEnd(other, 0))
                || (c.Curve.GetEndPoint(1).IsAlmostEqualTo(point, 1e-6) && WallUtils.IsWallJoinAllowedAtEnd(other, 1)))));
    }

    public override bool Move(XYZ translation)
    {
        Curve = Curve?.CreateTransformed(Transform.CreateTranslation(translation));
        return true;
    }
}
