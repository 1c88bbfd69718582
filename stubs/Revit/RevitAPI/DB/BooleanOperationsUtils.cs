// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Boolean operations where they follow from the solids' boxes alone: solids that do not meet
/// unite into both, subtract into the first and intersect into nothing. Solids that overlap need
/// the host's solid modeller, which is not here: that fails as the host's failure does.
/// </summary>
public static class BooleanOperationsUtils
{
    public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
    {
        if (Overlap(solid0, solid1))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to perform the Boolean operation for the two solids.");
        return booleanType switch
        {
            BooleanOperationsType.Union => new Solid(solid0.Faces.Items.Concat(solid1.Faces.Items).Select(f => f.Transformed(Transform.Identity))),
            BooleanOperationsType.Difference => SolidUtils.Clone(solid0),
            _ => new Solid(Enumerable.Empty<Face>()),
        };
    }

    /// <summary>The part of the solid on the side of the plane its normal points to.</summary>
    public static Solid CutWithHalfSpace(Solid solid, Plane plane)
    {
        var distances = solid.Triangles().SelectMany(t => new[] { t.A, t.B, t.C }).Select(p => (p - plane.Origin).DotProduct(plane.Normal)).ToList();
        if (distances.Count == 0 || distances.All(d => d >= -1e-9)) return SolidUtils.Clone(solid);
        if (distances.All(d => d <= 1e-9)) return new Solid(Enumerable.Empty<Face>());
        throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to cut the solid with the half space.");
    }

    private static bool Overlap(Solid a, Solid b)
    {
        var boxA = a.GetBoundingBox();
        var boxB = b.GetBoundingBox();
        return boxA != null && boxB != null && new Outline(boxA.Min, boxA.Max).Intersects(new Outline(boxB.Min, boxB.Max), -1e-9);
    }
}
