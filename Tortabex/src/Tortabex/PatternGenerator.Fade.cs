/*
 * Provides geometry and Revit helpers for a pattern generator. ApplyFadeEffect shrinks UV polygons
 * about their own vertex averages according to their distance from a chosen point, line or sine
 * curve. FilterPolygonsOutsideOpenings drops shapes whose centers fall inside opening loops, using
 * an even-odd ray test. The rounded-shape builders return point lists made from 9-point arcs, and
 * SetMaterial applies a material to a DirectShape through the document held in _doc. RunLabEngine
 * builds a LabFrame from a planar face, turns PatternOptions into LabSettings, optionally adds
 * level lines and a shadow field, then runs the PatternLab engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Tortabex;

public partial class PatternGenerator
{
    // Fade function
    private static List<List<UV>> ApplyFadeEffect(List<List<UV>> polygonsUV, BoundingBoxUV bboxUV, string originType, double intensity, double fadeAngle = 0, bool reverse = false)
    {
        // An empty list or a non-positive intensity returns the input list itself, not a copy, so
        // callers may get back the same instance they passed in.
        if (polygonsUV?.Count == 0 || intensity <= 0)
        {
            return polygonsUV;
        }

        var adjustedPolygons = new List<List<UV>>();
        // Determine origin center
        UV originCenter;
        // Each of these eight keys places the origin at a bounding-box corner or at the midpoint
        // of one box edge; any other key, including the curve and line keys tested later, falls
        // back to the box center.
        if (originType == bva.epy.nv())
        {
            originCenter = new UV(bboxUV.Min.U, bboxUV.Max.V);
        }
        else if (originType == bva.epy.nW())
        {
            originCenter = new UV(bboxUV.Max.U, bboxUV.Max.V);
        }
        else if (originType == bva.epy.RE())
        {
            originCenter = new UV(bboxUV.Min.U, bboxUV.Min.V);
        }
        else if (originType == bva.epy.Rd())
        {
            originCenter = new UV(bboxUV.Max.U, bboxUV.Min.V);
        }
        else if (originType == bva.epy.nw())
        {
            originCenter = new UV((bboxUV.Min.U + bboxUV.Max.U) / 2, bboxUV.Max.V);
        }
        else if (originType == bva.epy.RF())
        {
            originCenter = new UV((bboxUV.Min.U + bboxUV.Max.U) / 2, bboxUV.Min.V);
        }
        else if (originType == bva.epy.nX())
        {
            originCenter = new UV(bboxUV.Max.U, (bboxUV.Min.V + bboxUV.Max.V) / 2);
        }
        else if (originType == bva.epy.Re())
        {
            originCenter = new UV(bboxUV.Min.U, (bboxUV.Min.V + bboxUV.Max.V) / 2);
        }
        else
        {
            originCenter = new UV((bboxUV.Min.U + bboxUV.Max.U) / 2, (bboxUV.Min.V + bboxUV.Max.V) / 2);
        }

        // Calculate maximum distance
        double maxDistance = 0;
        // The first pass finds the largest distance over all polygons so that the second pass can
        // map every distance onto the range 0 to 1; both passes must use the same distance rule or
        // the ratios would not match.
        foreach (var polygon in polygonsUV)
        {
            double centerU = polygon.Average(p => p.U);
            double centerV = polygon.Average(p => p.V);
            double distance = 0;

            if (originType == bva.epy.OU())
            {
                double middleV = (bboxUV.Min.V + bboxUV.Max.V) / 2;
                distance = Math.Abs(centerV - middleV);
            }
            else if (originType == bva.epy.Ou())
            {
                double middleU = (bboxUV.Min.U + bboxUV.Max.U) / 2;
                distance = Math.Abs(centerU - middleU);
            }
            else if (originType == bva.epy.OV())
            {
                // S-shapes: distance measured from the sine curve center
                double widthU = bboxUV.Max.U - bboxUV.Min.U;
                double heightV = bboxUV.Max.V - bboxUV.Min.V;
                double normalizedU = (centerU - bboxUV.Min.U) / widthU;
                double normalizedV = (centerV - bboxUV.Min.V) / heightV;
                // The sine curve runs through the box: at normalizedU 0.5 the sine is 1, giving
                // 0.85, and at normalizedU 0 it is -1, giving 0.15, so the curve stays between 15%
                // and 85% of the height.
                double sineCenter = 0.5 + 0.35 * Math.Sin((normalizedU - 0.25) * Math.PI * 2);
                // The gap is measured in normalized V and then scaled back by heightV, so the
                // distance uses model units like the other branches.
                distance = Math.Abs(normalizedV - sineCenter) * heightV;
            }
            else if (originType == bva.epy.nx())
            {
                // Diagonal lines: distance from the diagonal line
                distance = CalculateLineDistance(centerU, centerV, bboxUV, fadeAngle);
            }
            else if (originType == bva.epy.nY())
            {
                // Diagonal curves: distance from the diagonal sine curve
                distance = CalculateCurveDistance(centerU, centerV, bboxUV, fadeAngle);
            }
            else
            {
                distance = originCenter.DistanceTo(new UV(centerU, centerV));
            }

            if (distance > maxDistance)
            {
                maxDistance = distance;
            }
        }

        // If every polygon sits exactly on the origin, line or curve, the distances cannot be
        // normalized, so the input is returned unchanged.
        if (maxDistance == 0)
        {
            return polygonsUV;
        }

        // Apply scaling
        foreach (var polygon in polygonsUV)
        {
            double centerU = polygon.Average(p => p.U);
            double centerV = polygon.Average(p => p.V);
            double distance = 0;

            if (originType == bva.epy.OU())
            {
                // Horizontal S: distance from the middle horizontal line
                double middleV = (bboxUV.Min.V + bboxUV.Max.V) / 2;
                distance = Math.Abs(centerV - middleV);
            }
            else if (originType == bva.epy.Ou())
            {
                // Vertical S: distance from the middle vertical line
                double middleU = (bboxUV.Min.U + bboxUV.Max.U) / 2;
                distance = Math.Abs(centerU - middleU);
            }
            else if (originType == bva.epy.OV())
            {
                // S-shapes: distance measured from the sine curve center
                double widthU = bboxUV.Max.U - bboxUV.Min.U;
                double heightV = bboxUV.Max.V - bboxUV.Min.V;
                double normalizedU = (centerU - bboxUV.Min.U) / widthU;
                double normalizedV = (centerV - bboxUV.Min.V) / heightV;
                double sineCenter = 0.5 + 0.35 * Math.Sin((normalizedU - 0.25) * Math.PI * 2);
                distance = Math.Abs(normalizedV - sineCenter) * heightV;
            }
            else if (originType == bva.epy.nx())
            {
                // Diagonal lines: distance from the diagonal line
                distance = CalculateLineDistance(centerU, centerV, bboxUV, fadeAngle);
            }
            else if (originType == bva.epy.nY())
            {
                // Diagonal curves: distance from the diagonal sine curve
                distance = CalculateCurveDistance(centerU, centerV, bboxUV, fadeAngle);
            }
            else
            {
                distance = originCenter.DistanceTo(new UV(centerU, centerV));
            }

            // Normalized distance (0 = center, 1 = at maximum distance from the center)
            double normalizedDistance = distance / maxDistance;
            // Lower intensity gives a steeper falloff. With intensity 2 and a normalized distance
            // of 0.5, the scale is 1 - 0.5 * 0.5 = 0.75; with intensity 0.5 at distance 1, the
            // scale is 1 - 2 = -1, which the clamp below raises to 0.1.
            double scaleFactor = 1 - (normalizedDistance * (1 / intensity));

            //Reverse effect if requested (small shapes at the sides, large in the middle)
            if (reverse)
            {
                // This mirrors the factor and adds 0.1, so 0.75 becomes 0.35 and a full-size 1.0
                // becomes the 0.1 floor.
                scaleFactor = 1 - scaleFactor + 0.1; // Invert with small offset
            }

            // The clamp keeps every shape between 10% and 100% of its size, so no polygon
            // collapses to a point or grows beyond its original size.
            scaleFactor = Math.Max(0.1, Math.Min(1.0, scaleFactor));

            // Scale from the polygon's center
            var adjustedPolygon = polygon.Select(p =>
            {
                // Each vertex moves toward the polygon's vertex average by the factor, so the
                // shape keeps its place in the grid and only its size changes.
                double deltaU = (p.U - centerU) * scaleFactor;
                double deltaV = (p.V - centerV) * scaleFactor;
                return new UV(centerU + deltaU, centerV + deltaV);
            }).ToList();

            adjustedPolygons.Add(adjustedPolygon);
        }

        return adjustedPolygons;
    }

    // Distance from the diagonal line at an angle
    private static double CalculateLineDistance(double centerU, double centerV, BoundingBoxUV bboxUV, double angleDegrees)
    {
        // Convert angle to radians
        double angleRad = angleDegrees * Math.PI / 180.0;

        // Surface center
        double centerSurfaceU = (bboxUV.Min.U + bboxUV.Max.U) / 2;
        // The line passes through the center of the UV box, not through the origin chosen by
        // originType.
        double centerSurfaceV = (bboxUV.Min.V + bboxUV.Max.V) / 2;

        // Point relative to the surface center
        double relativeU = centerU - centerSurfaceU;
        double relativeV = centerV - centerSurfaceV;

        // Rotate the line according to the defined angle
        // Rotation: y' = -x*sin(θ) + y*cos(θ)
        double rotatedV = -relativeU * Math.Sin(angleRad) + relativeV * Math.Cos(angleRad);

        // Distance from the line horizontal in the new coordinate system (after rotation)
        return Math.Abs(rotatedV);
    }

    // Distance from the diagonal sine curve at an angle
    private static double CalculateCurveDistance(double centerU, double centerV, BoundingBoxUV bboxUV, double angleDegrees)
    {
        // Convert angle to radians
        double angleRad = angleDegrees * Math.PI / 180.0;

        // Surface center
        double centerSurfaceU = (bboxUV.Min.U + bboxUV.Max.U) / 2;
        double centerSurfaceV = (bboxUV.Min.V + bboxUV.Max.V) / 2;

        // Surface dimensions
        double widthU = bboxUV.Max.U - bboxUV.Min.U;
        double heightV = bboxUV.Max.V - bboxUV.Min.V;

        // Point relative to the surface center
        double relativeU = centerU - centerSurfaceU;
        double relativeV = centerV - centerSurfaceV;

        // Rotate the point according to the defined angle
        double rotatedU = relativeU * Math.Cos(-angleRad) - relativeV * Math.Sin(-angleRad);
        // Rotating by -angleRad lines the tilted curve up with the unrotated sine used for the
        // other S-shape key; at 0° normalizedU reduces to (centerU - Min.U) / widthU, the same
        // value that branch computes.
        double rotatedV = relativeU * Math.Sin(-angleRad) + relativeV * Math.Cos(-angleRad);

        // Normalize the rotated coordinates
        double normalizedU = (rotatedU / widthU) + 0.5;
        // Width and height come from the unrotated box, so at angles other than 0 the normalized
        // values can fall outside 0 to 1; the sine formula still gives a value for them.
        double normalizedV = (rotatedV / heightV) + 0.5;

        // Diagonal sine curve from the rotated coordinates
        double sineCenter = 0.5 + 0.35 * Math.Sin((normalizedU - 0.25) * Math.PI * 2);

        // Distance from the curve in the rotated coordinate system
        return Math.Abs(normalizedV - sineCenter) * heightV;
    }

    // Filter polygons that fall outside the openings
    private List<List<UV>> FilterPolygonsOutsideOpenings(
        List<List<UV>> polygons,
        List<List<UV>> openingLoops)
    {
        var filtered = new List<List<UV>>();
        int countInOpening = 0;

        foreach (var polygon in polygons)
        {
            // Degenerate entries are dropped from the result instead of being passed through.
            if (polygon == null || polygon.Count < 3)
            {
                continue;
            }

            // The test point is the plain average of the vertices, not an area centroid, so a
            // shape is kept or removed as a whole by that one point.
            var center = new UV(polygon.Average(p => p.U), polygon.Average(p => p.V));
            var inside = false;
            // The loop stops at the first opening that contains the center; with no opening loops,
            // every polygon that has at least three vertices is kept.
            foreach (var opening in openingLoops)
            {
                if (IsPointInPolygon(center, opening))
                {
                    inside = true;
                    countInOpening++;
                    break;
                }
            }
            if (!inside)
            {
                filtered.Add(polygon);
            }
        }

        return filtered;
    }

    private bool IsPointInPolygon(UV point, List<UV> polygon)
    {
        if (polygon == null || polygon.Count < 3)
        {
            return false;
        }

        bool inside = false;
        // j trails i by one vertex and starts at the last vertex, so the edge from the last vertex
        // back to the first is tested too.
        int j = polygon.Count - 1;

        for (int i = 0; i < polygon.Count; i++)
        {
            double xi = polygon[i].U;
            double yi = polygon[i].V;
            double xj = polygon[j].U;
            double yj = polygon[j].V;

            // Even-odd ray casting: each edge that crosses the horizontal line through the point,
            // to the right of the point, flips the result. The division only runs when yi and yj
            // lie on opposite sides, so yj - yi is never zero there.
            if (((yi > point.V) != (yj > point.V)) &&
                (point.U < (xj - xi) * (point.V - yi) / (yj - yi) + xi))
            {
                inside = !inside;
            }
            j = i;
        }

        return inside;
    }

    // Fillet-rectangle pattern generation
    private static List<List<UV>> GenerateFilletRectangularPolygons(
        double uMin, double uMax, double vMin, double vMax, double scale, double spacing)
    {
        var polygons = new List<List<UV>>();

        double rectWidth = 0.6 * scale;
        double rectHeight = 0.6 * scale;
        // The corner radius is 10% of the side, so a scale of 1 gives a 0.6 square with 0.06
        // rounding.
        double cornerRadius = rectWidth * 0.1;

        double shiftUpFeet = StraightSolidTriangleVerticalAlignShiftFeet * scale;
        // Rows and columns both use this one step, so the cells form a square grid whose pitch is
        // the rectangle size plus the vertical shift.
        double verticalStep = rectHeight + shiftUpFeet;
        // Two extra steps, plus rows starting at -1, let the grid run past the bounds. For
        // example, a range of 10 with a step of 1 gives numRows 12, so rows run from -1 to 12 and
        // centers from vMin - 1 to vMin + 12.
        int numRows = (int)((vMax - vMin) / verticalStep) + 2;
        int numCols = (int)((uMax - uMin) / verticalStep) + 2;

        for (int row = -1; row <= numRows; row++)
        {
            for (int col = -1; col <= numCols; col++)
            {
                // Centers sit on grid points counted from uMin and vMin, so the pattern is
                // anchored at the box's minimum corner.
                double centerU = uMin + col * verticalStep;
                double centerV = vMin + row * verticalStep;

                var rect = CreateFilletRectangle(centerU, centerV, rectWidth, rectHeight, cornerRadius);
                if (rect.Count >= 3)
                {
                    polygons.Add(rect);
                }
            }
        }

        return polygons;
    }

    /// <summary>
    /// Builds the outline counterclockwise from the lower-left corner: four 9-point quarter arcs,
    /// each followed by one straight point, for 40 points in all.
    /// </summary>
    private static List<UV> CreateFilletRectangle(double centerU, double centerV, double width, double height, double cornerRadius)
    {
        var points = new List<UV>();
        double halfW = width / 2;
        double halfH = height / 2;
        double r = cornerRadius;

        double cU = centerU - halfW;
        double cV = centerV - halfH;
        // Each arc is centered one radius inside its corner, so the arc touches both adjacent
        // sides.
        points.AddRange(CreateRoundedCorner(cU + r, cV + r, r, Math.PI, 3.0f * Math.PI / 2.0f));

        points.Add(new UV(centerU + halfW - r, centerV - halfH));
        double h2U = centerU + halfW;
        double h2V = centerV - halfH;
        points.AddRange(CreateRoundedCorner(h2U - r, h2V + r, r, 3.0f * Math.PI / 2.0f, 2.0f * Math.PI));

        points.Add(new UV(centerU + halfW, centerV + halfH - r));
        double h3U = centerU + halfW;
        double h3V = centerV + halfH;
        points.AddRange(CreateRoundedCorner(h3U - r, h3V - r, r, 0f, Math.PI / 2.0f));

        points.Add(new UV(centerU - halfW + r, centerV + halfH));
        double h4U = centerU - halfW;
        double h4V = centerV + halfH;
        points.AddRange(CreateRoundedCorner(h4U + r, h4V - r, r, Math.PI / 2.0f, Math.PI));

        points.Add(new UV(centerU - halfW, centerV - halfH + r));

        return points;
    }

    private static List<UV> CreateRoundedTriangle(double centerU, double centerV, double size, double cornerRadius)
    {
        var points = new List<UV>();
        // h is half the height of an equilateral triangle with side size, so the apex lies at
        // centerV - h and the base at centerV + h.
        double h = (size * Math.Sqrt(3) / 2) / 2.0;
        double r = cornerRadius;

        double topU = centerU;
        double topV = centerV - h;
        // The three corner arcs run through consecutive angle ranges that end at 3π, with one
        // straight point after each, giving 30 points.
        points.AddRange(CreateRoundedCorner(topU, topV + r, r, Math.PI / 3.0f, 5.0f * Math.PI / 3.0f));

        points.Add(new UV(centerU + size / 2 - r, centerV + h - r));
        double rightU = centerU + size / 2;
        double rightV = centerV + h;
        points.AddRange(CreateRoundedCorner(rightU - r, rightV - r, r, 5.0f * Math.PI / 3.0f, 7.0f * Math.PI / 3.0f));

        points.Add(new UV(centerU - size / 2 + r, centerV + h));
        double leftU = centerU - size / 2;
        double leftV = centerV + h;
        points.AddRange(CreateRoundedCorner(leftU + r, leftV - r, r, 7.0f * Math.PI / 3.0f, 3.0f * Math.PI));

        points.Add(new UV(centerU - size / 2, centerV - h + r));

        return points;
    }

    private static List<UV> CreateRoundedCorner(double centerU, double centerV, double radius, double startAngle, double endAngle)
    {
        var points = new List<UV>();
        // With 8 segments and both ends included, each arc returns 9 points, and it runs
        // counterclockwise when endAngle is greater than startAngle.
        int segments = 8;

        for (int i = 0; i <= segments; i++)
        {
            double t = (double)i / segments;
            double angle = startAngle + (endAngle - startAngle) * t;

            double u = centerU + radius * Math.Cos(angle);
            double v = centerV + radius * Math.Sin(angle);

            points.Add(new UV(u, v));
        }

        return points;
    }

    private static List<UV> CreateInternalRoundedCorner(double centerU, double centerV, double radius, double startAngle, double endAngle)
    {
        var points = new List<UV>();
        int segments = 8;

        for (int i = 0; i <= segments; i++)
        {
            double t = (double)i / segments;
            double angle = startAngle + (endAngle - startAngle) * t;

            // Subtracting the offset places each point opposite the matching point of
            // CreateRoundedCorner, as if the angle were increased by π.
            double u = centerU - radius * Math.Cos(angle);
            double v = centerV - radius * Math.Sin(angle);

            points.Add(new UV(u, v));
        }

        return points;
    }

    // Compute normal variation (for detecting rounded walls)
    private static double CalculateNormalVariation(List<XYZ> normals)
    {
        // Fewer than two normals means there are no pairs to compare, so the result is zero
        // variation.
        if (normals.Count < 2) return 0;

        try
        {
            double totalVariation = 0;
            int comparisons = 0;

            // Every unordered pair is compared once, giving n(n-1)/2 comparisons, so the cost
            // grows with the square of the count.
            for (int i = 0; i < normals.Count; i++)
            {
                for (int j = i + 1; j < normals.Count; j++)
                {
                    var dotProduct = normals[i].DotProduct(normals[j]);
                    // The dot product is clamped because rounding can push it just past ±1, where
                    // Math.Acos would return NaN; the result is a true angle only for unit
                    // normals. Two perpendicular normals give π/2.
                    var angle = Math.Acos(Math.Max(-1, Math.Min(1, dotProduct)));
                    totalVariation += angle;
                    comparisons++;
                }
            }

            // The result is the mean pairwise angle in radians; any exception yields 0, the same
            // as no variation.
            return comparisons > 0 ? totalVariation / comparisons : 0;
        }
        catch
        {
            return 0;
        }
    }

    // Compute the face area
    private static double CalculateSurfaceArea(Face face, BoundingBoxUV bboxUV)
    {
        try
        {
            double uSize = bboxUV.Max.U - bboxUV.Min.U;
            double vSize = bboxUV.Max.V - bboxUV.Min.V;

            // Three corners of the UV box are mapped to model space, and the two edge lengths are
            // multiplied. For example, edges of 10 and 3 give 30, a rectangle-like estimate.
            XYZ p1 = face.Evaluate(new UV(bboxUV.Min.U, bboxUV.Min.V));
            XYZ p2 = face.Evaluate(new UV(bboxUV.Max.U, bboxUV.Min.V));
            XYZ p3 = face.Evaluate(new UV(bboxUV.Min.U, bboxUV.Max.V));

            if (p1 != null && p2 != null && p3 != null)
            {
                double edgeU = p1.DistanceTo(p2);
                double edgeV = p1.DistanceTo(p3);
                return edgeU * edgeV;
            }

            // If any evaluated point is null, the product of the UV extents is used instead.
            return uSize * vSize;
        }
        catch
        {
            // Any exception gives 1.0 instead of failing the caller.
            return 1.0;
        }
    }

    private void SetMaterial(DirectShape ds, ElementId materialId, bool regenerate = true)
    {
        if (materialId == null || materialId == ElementId.InvalidElementId)
        {
            return;
        }

        if (regenerate)
        {
            // Regenerating first makes the geometry read below reflect the latest shape; a
            // regeneration failure is not caught anywhere in this method and reaches the caller.
            ds.Document.Regenerate();
        }

        var materialApplied = false;

        try
        {
            var materialParam = ds.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
            if (materialParam != null && !materialParam.IsReadOnly)
            {
                // Success counts only when Set returns true and reading the parameter back gives
                // the same id.
                materialApplied = materialParam.Set(materialId) && materialParam.AsElementId() == materialId;
            }
        }
        catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            Trace.TraceInformation($"The painter could not set the material parameter: {ex.Message}");
        }

        try
        {
            var geometry = ds.get_Geometry(new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = true
            });

            var painted = false;
            if (geometry != null)
            {
                foreach (var solid in geometry.OfType<Solid>())
                {
                    foreach (Face face in solid.Faces)
                    {
                        // Every face of every solid in the fine-detail geometry is painted, in
                        // addition to the parameter set above.
                        _doc.Paint(ds.Id, face, materialId);
                        painted = true;
                    }
                }
            }

            // The exception is thrown only when neither route worked; the catch below turns it
            // into a counted warning, so SetMaterial never throws for this case.
            if (!painted && !materialApplied)
            {
                throw new InvalidOperationException("The painter did not find paintable solid faces.");
            }
        }
        catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            // This failure counter and warning are shared report state; other failures are only
            // traced.
            Output.Report.MaterialFailures++;
            Output.Report.Warn($"Material painting failed: {ex.Message}");
        }
    }

    // Pattern-lab bridge: build the face frame the engine runs in.
    internal static LabFrame BuildLabFrame(PlanarFace face)
    {
        var frame = new LabFrame();
        var n = face.FaceNormal.Normalize();
        // World Z serves as the up reference unless the face is nearly horizontal (|N.Z| ≥ 0.9),
        // where Z would be almost parallel to the normal; then world Y is used.
        var up = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisY;
        // This projects up onto the face plane and normalizes it. For a wall with normal (1,0,0),
        // U is (0,0,1) and R = U × N is (0,1,0).
        var u = (up - n * up.DotProduct(n)).Normalize();
        var r = u.CrossProduct(n).Normalize();
        frame.N = n;
        frame.U = u;
        frame.R = r;
        frame.Loops = face.GetEdgesAsCurveLoops();

        var o = face.Origin;
        var uvLoops = new List<List<PatternLab.V2>>();
        foreach (var loop in frame.Loops)
        {
            var pts = new List<PatternLab.V2>();
            foreach (var seg in loop)
            {
                var tess = seg.Tessellate();
                // The last tessellated point of each segment is skipped because it repeats the
                // first point of the next segment.
                for (var i = 0; i < tess.Count - 1; i++)
                {
                    var w = tess[i] - o;
                    // Each point is stored as its offsets from face.Origin along R (X) and U (Y).
                    pts.Add(new PatternLab.V2(w.DotProduct(r), w.DotProduct(u)));
                }
            }

            uvLoops.Add(pts);
        }

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        foreach (var pts in uvLoops)
        {
            foreach (var p in pts)
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }
        }

        // The frame origin moves to the minimum corner of the projected loops, so normalized
        // coordinates start at (0,0) and run to (W,H).
        frame.O = o + r * minX + u * minY;
        frame.W = maxX - minX;
        frame.H = maxY - minY;
        var normLoops = uvLoops.Select(l => l.Select(p => new PatternLab.V2(p.X - minX, p.Y - minY)).ToList()).ToList();
        frame.OuterIndex = PatternLab.Geo.OuterContour(normLoops);
        for (var i = 0; i < normLoops.Count; i++)
        {
            // Loops with fewer than three points are left out of the openings. OpeningIndices
            // keeps each opening's position in frame.Loops so the two lists can be matched.
            if (i == frame.OuterIndex)
            {
                frame.Outer = normLoops[i];
            }
            else if (normLoops[i].Count >= 3)
            {
                frame.Openings.Add(normLoops[i]);
                frame.OpeningIndices.Add(i);
            }
        }

        return frame;
    }

    /// <summary>
    /// Values given in centimeters become feet by dividing by 30.48, after a floor of 1 cm for
    /// cells and 0.3 cm for ribs; for example, 15 cm becomes about 0.492 ft. Percent options are
    /// clamped to 0–100 and scaled to 0–1.
    /// </summary>
    internal static PatternLab.LabSettings MakeLabSettings(LabFrame f, PatternOptions o) => new()
    {
        Pattern = o.PatternType,
        Width = f.W,
        Height = f.H,
        CellFt = Math.Max(1.0, o.LabCellCm) * (1.0 / 30.48),
        RibFt = Math.Max(0.3, o.LabRibCm) * (1.0 / 30.48),
        Variation = Math.Max(0.0, Math.Min(100.0, o.LabVariation)) / 100.0,
        Seed = o.LabSeed,
        Invert = o.LabInvert,
        Driver = PatternLab.PatternLabCatalog.ParseDriver(o.LabDriver),
        DriverX = Math.Max(0.0, Math.Min(100.0, o.LabDriverX)) / 100.0,
        DriverY = Math.Max(0.0, Math.Min(100.0, o.LabDriverY)) / 100.0,
        DriverAngleDeg = o.LabDriverAngle,
        DriverReach = Math.Max(0.0, Math.Min(100.0, o.LabDriverReach)) / 100.0,
        CustomFade = Math.Max(0.0, Math.Min(100.0, o.LabCustomFade)) / 100.0,
        Text = o.LabText,
        ImagePath = o.LabImagePath,
        AsSolids = !o.CreateHoles,
        Outer = f.Outer,
        Openings = f.Openings,
        Cage = PatternLab.PatternCage.Active(o.CageData),
        MotifGrid = o.LabMotifGrid,
        Motif = o.LabMotif,
        MotifDrive = o.LabMotifDrive,
        OpenAreaZoning = o.OpenAreaZoning,
        OpenAreaTargets = o.OpenAreaTargets,
        Custom = PatternLab.PatternLabCatalog.IsCustom(o.PatternType)
            ? PatternLab.CustomPatternDefinition.Parse(o.LabCustomJson)
            : null,
    };

    private PatternLab.LabResult RunLabEngine(PlanarFace face, PatternOptions o, out LabFrame frame)
    {
        // The frame is always built and returned through the out parameter, even when a prepared
        // drawing short-circuits generation.
        frame = BuildLabFrame(face);
        if (o.PreparedDrawing != null)
        {
            return o.PreparedDrawing;
        }

        var s = MakeLabSettings(frame, o);
        // Custom patterns that request native lines take a separate generator that uses the
        // application's short-curve tolerance, and they skip level lines and shadows.
        if (s.Custom?.NativeLines ?? false)
        {
            s.ShortCurveFt = _doc.Application.ShortCurveTolerance;
            return PatternLab.ModelLineRegions.Generate(s, default);
        }

        // Level lines only where the face is vertical (floors anchor at the level).
        if (Math.Abs(frame.N.Z) < 0.3)
        {
            s.FloorLines = LevelLinesOnFace(frame);
        }

        if (s.Driver == PatternLab.LabDriver.Shadows)
        {
            // A shadow field is built only for the Shadows driver; it is sampled with the cell
            // size.
            s.ShadowField = BuildShadowField(frame, o.Element, s.CellFt);
        }

        return PatternLab.PatternLabEngine.Generate(s);
    }

    private List<double> LevelLinesOnFace(LabFrame f)
    {
        var ys = new List<double>();
        try
        {
            // When U has little vertical component, y would divide by a small number, so no lines
            // are returned.
            if (Math.Abs(f.U.Z) < 0.5)
            {
                return ys;
            }

            foreach (var lvl in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>())
            {
                // This solves O.Z + U.Z * y = elevation along the frame's U axis. For example,
                // with O.Z = 0, U.Z = 1 and H = 12, a level at 10 gives y = 10 and is kept, while
                // a level at 12 is dropped by the 0.5 margin.
                var y = (lvl.ProjectElevation - f.O.Z) / f.U.Z;
                if (y > 0.5 && y < f.H - 0.5)
                {
                    ys.Add(y);
                }
            }
        }
        catch
        {
        }

        // Errors are swallowed, so the list holds whatever levels were collected before the
        // failure.
        return ys;
    }

    /// <summary>
    /// Each frame coordinate is mapped to a pair of model points: the point on the face, and that
    /// point moved one unit along the normal.
    /// </summary>
    private Func<double, double, double> BuildShadowField(LabFrame f, Element host, double cellFt) => BuildShadowFieldSampled(f.W, f.H, uv => (
        f.O + f.R * uv.X + f.U * uv.Y,
        f.O + f.R * uv.X + f.U * uv.Y + f.N), host, cellFt);
}
