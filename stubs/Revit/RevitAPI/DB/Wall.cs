// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A wall along its location curve; its type gives the width.</summary>
public class Wall : Element
{
    public Wall(Document document, Curve curve, WallType wallType, ElementId levelId, double height) : base(document)
    {
        Location = new LocationCurve(curve) { Owner = this };
        new Parameter(this, new InternalDefinition("Unconnected Height", SpecTypeId.Length, BuiltInParameter.WALL_USER_HEIGHT_PARAM), StorageType.Double).Hold(height);
        new Parameter(this, new InternalDefinition("Base Offset", SpecTypeId.Length, BuiltInParameter.WALL_BASE_OFFSET), StorageType.Double).Hold(0.0);
        double width = wallType?.Width ?? 0;
        if (curve is Line && width > 0 && height > 0)
        {
            // The wall body: its plan rectangle (the line widened to both sides) raised to its height.
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
            XYZ side = new XYZ(b.Y - a.Y, a.X - b.X, 0).Normalize() * (width / 2);
            var corners = new[] { a + side, b + side, b - side, a - side };
            var loop = CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % 4])).ToList());
            Geometry = new GeometryElement(new[] { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, height) });
        }
        WallType = wallType;
        LevelId = levelId ?? ElementId.InvalidElementId;
        Category = Category.GetCategory(document, BuiltInCategory.OST_Walls);
        ChangeTypeId(wallType?.Id ?? ElementId.InvalidElementId);
    }

    public WallType WallType { get; }

    /// <summary>Per end of the location curve: whether joins there are disallowed.</summary>
    internal bool[] JoinDisallowed { get; } = new bool[2];
    public double Width => WallType?.Width ?? 0;
    public bool Flipped { get; private set; }

    /// <summary>The exterior side's direction: left of the location curve's direction in plan.</summary>
    public XYZ Orientation
    {
        get
        {
            var curve = (Location as LocationCurve)?.Curve;
            if (curve == null) return XYZ.BasisY;
            XYZ d = curve.ComputeDerivatives(0.5, true).BasisX.Normalize();
            XYZ o = new XYZ(d.Y, -d.X, 0);
            return Flipped ? o.Negate() : o;
        }
    }

    public void Flip() => Flipped = !Flipped;

    /// <summary>The ids of the family instances hosted by this wall (doors, windows, openings).</summary>
    public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
        GetDependentElements(null);
}
