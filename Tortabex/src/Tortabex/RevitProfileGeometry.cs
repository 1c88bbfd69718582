using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>Checks on the point rings that become Revit panel profiles.</summary>
    internal static class RevitProfileGeometry
    {
        /// <summary>
        /// True when two neighbouring points of the closed ring (the last and the first included)
        /// lie within the tolerance of each other, which Revit rejects in a profile.
        /// </summary>
        internal static bool HasDuplicateAdjacentPoints(XYZ[] points, double tolerance)
        {
            for (int i = 0; i < points.Length; i++)
                if (points[i].DistanceTo(points[(i + 1) % points.Length]) <= tolerance) return true;
            return false;
        }
    }
}
