// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Boolean operations on flat-faced solids, computed by cutting with the faces' planes where one
/// operand is convex (solids that do not meet need no cut). Two non-convex solids that overlap
/// need the host's solid modeller, which is not here: that fails as the host's failure does.
/// </summary>
public static class BooleanOperationsUtils
{
    public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
    {
        if (!Overlap(solid0, solid1))
        {
            return booleanType switch
            {
                BooleanOperationsType.Union => new Solid(solid0.Faces.Items.Concat(solid1.Faces.Items).Select(f => f.Transformed(Transform.Identity))),
                BooleanOperationsType.Difference => SolidUtils.Clone(solid0),
                _ => new Solid(Enumerable.Empty<Face>()),
            };
        }
        bool convex0 = SolidClipper.IsConvex(solid0), convex1 = SolidClipper.IsConvex(solid1);
        if (!convex0 && !convex1)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to perform the Boolean operation for the two solids.");
        return booleanType switch
        {
            BooleanOperationsType.Intersect => convex1 ? SolidClipper.Intersect(solid0, solid1) : SolidClipper.Intersect(solid1, solid0),
            BooleanOperationsType.Difference when convex1 => new Solid(SolidClipper.Subtract(solid0, solid1)),
            BooleanOperationsType.Difference => throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to perform the Boolean operation for the two solids."),
            _ => convex0
                ? new Solid(solid0.Faces.Items.Select(f => f.Transformed(Transform.Identity)).Concat(SolidClipper.Subtract(solid1, solid0)))
                : new Solid(SolidClipper.Subtract(solid0, solid1).Concat(solid1.Faces.Items.Select(f => f.Transformed(Transform.Identity)))),
        };
    }

    /// <summary>The part of the solid on the side of the plane its normal points to.</summary>
    public static Solid CutWithHalfSpace(Solid solid, Plane plane) => SolidClipper.Clip(solid, plane.Origin, plane.Normal.Negate());

    private static bool Overlap(Solid a, Solid b)
    {
        var boxA = a.GetBoundingBox();
        var boxB = b.GetBoundingBox();
        return boxA != null && boxB != null && new Outline(boxA.Min, boxA.Max).Intersects(new Outline(boxB.Min, boxB.Max), -1e-9);
    }
}
