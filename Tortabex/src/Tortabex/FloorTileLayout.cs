using System.Linq;
using NetTopologySuite.Geometries;
using NT = NetTopologySuite.Geometries.Utilities;

namespace Tortabex;

/// <summary>Rectangular tile layout:
/// lays a regular grid of rectangular tiles over the bounding box of the area, rotated by the given angle
/// about the centre of the area's envelope, and keeps only the parts that lie inside the area.
/// </summary>
internal static class FloorTileLayout
{
    private const double MaxCandidates = 50000;
    private const int MaxFloors = 2000;

    /// <summary>Computes the tile layout.</summary>
    /// <param name="area">Plan area to fill (XY).</param>
    /// <param name="width">Tile width. &gt; 0.</param>
    /// <param name="height">Tile height. &gt; 0.</param>
    /// <param name="gapX">Gap between tiles along X. ≥ 0.</param>
    /// <param name="gapY">Gap between tiles along Y. ≥ 0.</param>
    /// <param name="angle">Rotation of the grid in degrees.</param>
    /// <param name="candidates">Number of grid cells that were tried.</param>
    /// <exception cref="System.ArgumentException">Invalid sizes, empty or invalid area, or too many grid cells.</exception>
    internal static System.Collections.Generic.List<Polygon> Compute(Geometry area, double width, double height, 
        double gapX, double gapY, double angle, out int candidates)
    {
        if (!new[] { width, height, gapX, gapY, angle }.All(double.IsFinite) || width <= 0 || height <= 0 || gapX < 0 || gapY < 0)
            throw new System.ArgumentException($"Tile size is a finite value out of range > 0.a finite value of space offset is ≥ 0.");
        if (area.IsEmpty || !area.IsValid)
            throw new System.ArgumentException("Target area is empty or valid area. Please roughly construct only a flat face.");

        // Rotate the area into the grid's axes about the centre of its envelope, lay the grid there and rotate the tiles back.
        var center = area.EnvelopeInternal.Centre;
        // IEEERemainder folds the angle into [-180, 180] before conversion, so large multiples of
        // 360 lose no precision; e.g. 450 becomes 90.
        double rad = System.Math.IEEERemainder(angle, 360.0) * System.Math.PI / 180.0;
        double cos = System.Math.Cos(rad), sin = System.Math.Sin(rad);
        // Snap values that are almost zero so that right angles give exact results.
        if (System.Math.Abs(cos) < 1e-14) cos = 0.0;
        if (System.Math.Abs(sin) < 1e-14) sin = 0.0;

        // toAxis turns by -angle and back by +angle about the same centre, so a tile laid
        // axis-aligned in the rotated frame lands at the requested angle in world space.
        var toAxis = NT.AffineTransformation.RotationInstance(-sin, cos, center.X, center.Y);
        var back = NT.AffineTransformation.RotationInstance(sin, cos, center.X, center.Y);
        var rotated = toAxis.Transform(area);
        var env = rotated.EnvelopeInternal;

        // A cell pitch is tile plus gap; e.g. a 10.5 wide envelope with width 2 and gapX 0.5 gives
        // Ceiling(10.5 / 2.5) = 5 columns, so the last column overhangs and is clipped by the
        // intersection.
        double cols = System.Math.Ceiling(env.Width / (width + gapX)), rows = System.Math.Ceiling(env.Height / (height + gapY));
        // The cell count is checked as a double before the int cast, so a huge count throws here
        // instead of overflowing.
        if (cols * rows > MaxCandidates)
            throw new System.ArgumentException(
                $"The detection alignment test attempt ({cols * rows:F0} count) exceeds the upper limit ({MaxCandidates}). Increase the tile size or area of the partition, or reduce the rotation angle.");
        candidates = (int)(cols * rows);

        var results = new System.Collections.Generic.List<Polygon>();
        // Cells are numbered row by row from the envelope's min corner, so result order is bottom
        // row first, left to right in the rotated frame.
        for (int iy = 0; iy < rows; iy++)
        {
            for (int ix = 0; ix < cols; ix++)
            {
                double minX = env.MinX + ix * (width + gapX), minY = env.MinY + iy * (height + gapY);
                // Cells are built in the rotated frame, so they are intersected with the rotated
                // area, not the original.
                var cell = area.Factory.ToGeometry(new Envelope(minX, minX + width, minY, minY + height));

                // Keep only the part of the cell that lies inside the area.
                Collect(rotated.Intersection(cell), back, results);
            }
        }
        return results;
    }

    /// <summary>Adds the polygons of an intersection result, rotated back into world axes.
    /// Collections are searched recursively; points, lines and empty or zero-area parts are skipped.</summary>
    private static void Collect(Geometry piece, NT.AffineTransformation back, System.Collections.Generic.List<Polygon> results)
    {
        // An intersection may yield points, lines or empty geometry at touching edges; only
        // polygons with positive area become tiles.
        if (piece is Polygon polygon && !polygon.IsEmpty && polygon.Area > 0)
        {
            // The limit counts clipped pieces, not cells, so one cell split by a concave area can
            // add several pieces.
            if (results.Count >= MaxFloors)
                throw new System.InvalidOperationException($"Too many number of partitions to create ({MaxFloors}.0. The diameter alignment is excessive because of the concern about the number of children or being tired).");
            // Validity is checked before rotating back, on the piece in the grid frame.
            if (!polygon.IsValid)
                throw new System.InvalidOperationException("A faulty boundary is generated due to rotation distortion. Reconsider whether the angle and measures are appropriate, or if the partition is a seemingly appropriate surface. ");
            results.Add((Polygon)back.Transform(polygon));
        }
        else if (piece is GeometryCollection collection)
        {
            foreach (var g in collection.Geometries) Collect(g, back, results);
        }
    }
}
