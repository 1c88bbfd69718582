/*
 * Builds and reshapes hole-pattern geometry on Revit faces. GeneratePatternPolygons picks a grid
 * start inside the face's UV bounds, sends the work to a generator for the pattern type, then
 * optionally randomizes, recentres, rotates and clips the result to the face. SoftenPolygonCorners
 * maps UV polygons into a metric frame so RoundRingCorners can fillet corners in feet, then maps
 * them back; SoftEdgeMinSegmentFeet supplies the shortest allowed arc segment.
 * CreateTaperedHoleSolid lofts a hole outline on the face to a shrunken, offset copy and uses
 * BuildSafeFaceCurveLoop for both loops. The remaining helpers offset UV polygons, convert margins
 * into UV units and count overlaps between randomized polygons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    public partial class PatternGenerator
    {
        /// <summary>
        /// Replaces each sharp corner of a closed ring with a circular arc tangent to both adjacent
        /// edges. When the input is unusable or the result collapses below three points, the same
        /// list instance is returned, and SoftenPolygonCorners tests for that with ReferenceEquals.
        /// </summary>
        internal static List<(double x, double y)> RoundRingCorners(List<(double x, double y)> ring, double roundness, double minSeg)
        {
            // The test !(roundness > 0) also rejects NaN. A null ring or one with fewer than three
            // points comes back unchanged.
            if (ring == null || ring.Count < 3 || !(roundness > 0.0)) return ring;
            // Capping at 1 limits each fillet to half of the shorter adjacent edge, so the two
            // fillets sharing an edge can at most meet at its midpoint.
            roundness = Math.Min(1.0, roundness);
            minSeg = Math.Max(1e-9, minSeg);

            var src = new List<(double x, double y)>(ring.Count);
            foreach (var pt in ring)
            {
                // Consecutive coincident points are dropped because a zero-length edge has no
                // direction to round against.
                if (src.Count == 0 || RingDistance(src[src.Count - 1], pt) > 1e-9) src.Add(pt);
            }
            while (src.Count > 3 && RingDistance(src[0], src[src.Count - 1]) <= 1e-9) src.RemoveAt(src.Count - 1);
            // n counts the distinct vertices left after the clean-up.
            int n = src.Count;
            if (n < 3) return ring;

            var outRing = new List<(double x, double y)>(n * 4);
            for (int i = 0; i < n; i++)
            {
                var c = src[i];
                // The previous and next vertices wrap around the ends, so the first and last
                // corners are rounded too.
                var aPt = src[(i - 1 + n) % n];
                var b = src[(i + 1) % n];

                double ax = aPt.x - c.x, ay = aPt.y - c.y, bx = b.x - c.x, by = b.y - c.y;
                double la = Math.Sqrt(ax * ax + ay * ay);
                double lb = Math.Sqrt(bx * bx + by * by);
                if (la < 1e-12 || lb < 1e-12) { outRing.Add(c); continue; }
                ax /= la; ay /= la; bx /= lb; by /= lb;

                // angle is the interior angle between the two edges, and the dot product is
                // clamped so rounding error cannot push Acos to NaN. For a square corner, angle =
                // turn = π/2.
                double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, ax * bx + ay * by)));
                double turn = Math.PI - angle;
                // A corner is kept sharp when it turns less than 0.035 rad (nearly straight) or
                // forms a hairpin spike.
                if (turn < 0.035 || angle < 1e-6) { outRing.Add(c); continue; }

                // cap is the distance from the corner along each edge to the tangent points. With
                // roundness 1 and edges of length 2 and 4, cap = 1.
                double cap = roundness * 0.5 * Math.Min(la, lb);
                double half = angle / 2.0;
                // t is the arc radius that makes the arc tangent at distance cap for interior
                // angle θ: radius = cap·tan(θ/2). For a right angle with cap 1, t = 1.
                double t = cap * Math.Tan(half);

                const double maxStep = Math.PI / 12.0;
                // The arc gets one segment per π/12 of turn, clamped to 1..8, so a right angle
                // starts with 6. Segments are then removed until each chord 2·t·sin(turn/(2·segs))
                // reaches minSeg; with t = 1 and 6 segments the chord is about 0.26.
                int segs = Math.Max(1, Math.Min(8, (int)Math.Ceiling(turn / maxStep)));
                while (segs > 1 && (2.0 * t * Math.Sin(turn / (2.0 * segs))) < minSeg) segs--;
                // When even a single segment is shorter than minSeg, the corner stays sharp.
                if (cap < minSeg || (2.0 * t * Math.Sin(turn / (2.0 * segs))) < minSeg) { outRing.Add(c); continue; }

                // The sum of the two unit edge vectors points along the angle bisector, toward the
                // inside of the corner.
                double bx0 = ax + bx, by0 = ay + by;
                double bl = Math.Sqrt(bx0 * bx0 + by0 * by0);
                if (bl < 1e-12) { outRing.Add(c); continue; }
                // The arc centre lies t/sin(θ/2) from the corner along the bisector. For the
                // right-angle example that distance is √2, so the centre sits at (1,1) relative to
                // the corner.
                double r = t / Math.Sin(half);
                double cx = c.x + bx0 / bl * r;
                double cy = c.y + by0 / bl * r;

                double p1x = c.x + ax * cap, p1y = c.y + ay * cap;
                double p2x = c.x + bx * cap, p2y = c.y + by * cap;
                double a0 = Math.Atan2(p1y - cy, p1x - cx);
                // The sweep is normalized into (-π, π] so the arc runs the short way between the
                // tangent points, whatever the ring's winding.
                double a1 = Math.Atan2(p2y - cy, p2x - cx) - a0;
                while (a1 > Math.PI) a1 -= 2.0 * Math.PI;
                while (a1 <= -Math.PI) a1 += 2.0 * Math.PI;

                // Each rounded corner emits p1, then segs−1 interior arc points, then p2, which is
                // segs+1 points in total.
                outRing.Add((p1x, p1y));
                for (int k = 1; k < segs; k++)
                {
                    double th = a0 + a1 * k / segs;
                    outRing.Add((cx + t * Math.Cos(th), cy + t * Math.Sin(th)));
                }
                outRing.Add((p2x, p2y));
            }

            var filtered = new List<(double x, double y)>(outRing.Count);
            foreach (var pt in outRing)
            {
                // A final pass drops output points closer than minSeg to the previous one, because
                // arcs on adjacent corners can leave near-duplicates.
                if (filtered.Count == 0 || RingDistance(filtered[filtered.Count - 1], pt) >= minSeg) filtered.Add(pt);
            }
            while (filtered.Count > 3 && RingDistance(filtered[0], filtered[filtered.Count - 1]) < minSeg) filtered.RemoveAt(filtered.Count - 1);
            // If filtering leaves fewer than three points, the original ring is returned
            // unchanged.
            return filtered.Count >= 3 ? filtered : ring;
        }

        /// <summary>
        /// Returns the shortest allowed fillet segment in feet: the largest of 0.004, twice Revit's
        /// short-curve tolerance, and 1.5% of the target thickness. For a 0.5 ft thickness and the
        /// default tolerance, that gives max(0.004, 0.00512, 0.0075) = 0.0075.
        /// </summary>
        private double SoftEdgeMinSegmentFeet(PatternOptions o)
        {
            double tFt = GetTargetThickness(o.Element, o.WallThickness);
            double sct = 0.00256;
            // The built-in tolerance value is kept when there is no document or when reading the
            // application setting throws.
            try { if (_doc != null) sct = _doc.Application.ShortCurveTolerance; } catch { }
            return Math.Max(0.004, Math.Max(sct * 2.0, tFt * 0.015));
        }

        /// <summary>
        /// Rounds corners in feet rather than raw UV, so the roundness and minimum segment length
        /// mean the same thing on faces whose UV parameters are not to scale. If no metric frame
        /// can be built, the input list is returned.
        /// </summary>
        private static List<List<UV>> SoftenPolygonCorners(Face face, BoundingBoxUV bb, List<List<UV>> polygons, double roundness, double minSegFeet)
        {
            var frame = FaceMetricFrame.Create(face, bb);
            if (frame == null) return polygons;
            var result = new List<List<UV>>(polygons.Count);
            foreach (var poly in polygons)
            {
                // Null or degenerate polygons are passed through as they are, which keeps the
                // result aligned index by index with the input.
                if (poly == null || poly.Count < 3) { result.Add(poly); continue; }
                var ring = poly.Select(uv => frame.ToMetric(uv)).ToList();
                var soft = RoundRingCorners(ring, roundness, minSegFeet);
                // An unchanged ring keeps the original UV list, so the vertices skip a needless
                // round trip through the frame.
                if (ReferenceEquals(soft, ring)) result.Add(poly);
                else result.Add(soft.Select(xy => frame.ToUV(xy.x, xy.y)).ToList());
            }
            return result;
        }

        /// <summary>
        /// Builds a lofted solid from the hole outline on the face to a copy moved thickness along
        /// the negative face normal and scaled toward the vertex centroid, giving tapered walls.
        /// Any failure, including a thrown exception, returns null.
        /// </summary>
        private Solid CreateTaperedHoleSolid(Face face, List<UV> polyUV, double thickness, double minCurveLength, double softness)
        {
            try
            {
                var pts = new List<XYZ>();
                foreach (var uv in polyUV)
                {
                    try
                    {
                        var p = face.Evaluate(uv);
                        // UV points that fail to evaluate are skipped, and points coinciding with
                        // the previous one are dropped.
                        if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > 1e-9) pts.Add(p);
                    }
                    catch { }
                }
                while (pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 1e-9) pts.RemoveAt(pts.Count - 1);
                if (pts.Count < 3) return null;

                // A single normal, sampled at UV (0.5, 0.5), is used to offset the whole outline.
                var normal = face.ComputeNormal(new UV(0.5, 0.5));
                if (normal == null || normal.GetLength() < LabSurfaceMicroOffset) return null;
                normal = normal.Normalize();

                // c is the plain average of the vertices, not an area centroid.
                var c = XYZ.Zero;
                foreach (var p in pts) c = c + p;
                c = c / pts.Count;

                double rMin = double.MaxValue;
                // rMin is the shortest distance from c to any edge. Each edge's projection
                // parameter u is clamped to [0,1] so the nearest point stays on the segment, and
                // an edge of zero length uses its start point.
                for (int i = 0; i < pts.Count; i++)
                {
                    var a = pts[i];
                    var seg = pts[(i + 1) % pts.Count] - a;
                    double l2 = seg.DotProduct(seg);
                    double u = (l2 > 1e-18) ? Math.Max(0.0, Math.Min(1.0, (c - a).DotProduct(seg) / l2)) : 0.0;
                    rMin = Math.Min(rMin, c.DistanceTo(a + seg * u));
                }
                if (!(rMin > 1e-6) || rMin == double.MaxValue) return null;

                // b is the inset at the far end: softness clamped to 0..1, times the smaller of
                // half the thickness and 40% of rMin. With thickness 0.4, rMin 1 and softness 1, b
                // = 0.2 and k = 0.8.
                double b = Math.Max(0.0, Math.Min(1.0, softness)) * Math.Min(thickness * 0.5, rMin * 0.4);
                double k = 1.0 - b / rMin;
                // A scale factor this close to 1 would give no visible taper, so no solid is made.
                if (k > 0.999) return null;
                // The far loop is kept at least half the size of the outline.
                k = Math.Max(0.5, k);

                var topPts = pts.Select(p => (p - c) * k + c - normal * thickness).ToList();
                var topLoop = BuildSafeFaceCurveLoop(topPts, minCurveLength);
                var bottomLoop = BuildSafeFaceCurveLoop(pts, minCurveLength);
                // Both loops must pass the edge-length check, otherwise the loft is not attempted.
                if (topLoop == null || bottomLoop == null) return null;

                var solid = GeometryCreationUtilities.CreateLoftGeometry(
                    new List<CurveLoop> { bottomLoop, topLoop },
                    new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
                // Solids with negligible volume count as failures.
                return solid != null && solid.Volume > 1e-9 ? solid : null;
            }
            catch { return null; }
        }

        /// <summary>A closed loop of lines through the points; null when an edge is not longer than minCurveLength.</summary>
        private static CurveLoop BuildSafeFaceCurveLoop(List<XYZ> points, double minCurveLength)
        {
            if (points == null || points.Count < 3) return null;
            var loop = new CurveLoop();
            for (int i = 0; i < points.Count; i++)
            {
                // The last edge wraps from the final point back to the first, which closes the
                // loop.
                XYZ a = points[i], b = points[(i + 1) % points.Count];
                if (a.DistanceTo(b) <= minCurveLength) return null;
                loop.Append(Line.CreateBound(a, b));
            }
            return loop;
        }

        /// <summary>
        /// Converts a margin in feet into UV units by scaling it with the ratio of UV range to
        /// model-space extent between the bounding-box corners, then averaging the U and V results.
        /// With rangeU 10 over 5 ft, a 0.5 ft margin becomes 1.0 in U.
        /// </summary>
        private static double EstimateMarginInUV(Face face, BoundingBoxUV bboxUV, double marginFt)
        {
            try
            {
                XYZ minPoint = face.Evaluate(new UV(bboxUV.Min.U, bboxUV.Min.V));
                XYZ maxPoint = face.Evaluate(new UV(bboxUV.Max.U, bboxUV.Max.V));

                double sizeX = Math.Abs(maxPoint.X - minPoint.X);
                // The Z extent is used as the second size when it exceeds 0.1 ft; otherwise the Y
                // extent is used, as on a horizontal face.
                double sizeZ = Math.Abs(maxPoint.Z - minPoint.Z) > 0.1 ? Math.Abs(maxPoint.Z - minPoint.Z) : Math.Abs(maxPoint.Y - minPoint.Y);
                // Extents of 0.01 ft or less are replaced by 1.0 so the ratios below never divide
                // by near-zero.
                sizeX = sizeX > 0.01 ? sizeX : 1.0;
                sizeZ = sizeZ > 0.01 ? sizeZ : 1.0;

                double rangeU = bboxUV.Max.U - bboxUV.Min.U;
                double rangeV = bboxUV.Max.V - bboxUV.Min.V;

                double marginInU = marginFt * (rangeU / sizeX);
                double marginInV = marginFt * (rangeV / sizeZ);

                return (marginInU + marginInV) / 2.0;
            }
            catch
            {
                // An evaluation failure yields a margin of zero.
                return 0.0;
            }
        }

        /// <summary>
        /// Moves each vertex by offsetDist along the average of the left-hand normals of its two
        /// edges. On a counter-clockwise polygon a positive distance therefore moves vertices
        /// inward. Each vertex moves exactly offsetDist, so at a corner the edges shift by less
        /// than that.
        /// </summary>
        private static List<UV> OffsetUVPolygon(List<UV> uvPolygon, double offsetDist)
        {
            if (uvPolygon == null || uvPolygon.Count < 3)
                return uvPolygon;

            int n = uvPolygon.Count;
            var offsetPolygon = new List<UV>();

            for (int i = 0; i < n; i++)
            {
                var pPrev = uvPolygon[i == 0 ? n - 1 : i - 1];
                var pCurr = uvPolygon[i];
                var pNext = uvPolygon[(i + 1) % n];

                var v1 = new UV(pCurr.U - pPrev.U, pCurr.V - pPrev.V);
                var v2 = new UV(pNext.U - pCurr.U, pNext.V - pCurr.V);

                var v1n = Normalize(v1);
                var v2n = Normalize(v2);

                // (-V, U) rotates the edge direction 90° counter-clockwise.
                var n1 = new UV(-v1n.V, v1n.U);
                var n2 = new UV(-v2n.V, v2n.U);

                var nAvg = new UV((n1.U + n2.U) / 2, (n1.V + n2.V) / 2);
                double lenAvg = Math.Sqrt(nAvg.U * nAvg.U + nAvg.V * nAvg.V);
                // When the two normals cancel, as at a full reversal or at duplicate vertices
                // where Normalize returns zero, nAvg stays zero and the vertex is not moved.
                if (lenAvg != 0)
                    nAvg = new UV(nAvg.U / lenAvg, nAvg.V / lenAvg);

                var offsetPoint = new UV(
                    pCurr.U + offsetDist * nAvg.U,
                    pCurr.V + offsetDist * nAvg.V
                );

                offsetPolygon.Add(offsetPoint);
            }

            return offsetPolygon;
        }

        private static UV Normalize(UV vector)
        {
            double len = Math.Sqrt(vector.U * vector.U + vector.V * vector.V);
            // A zero-length vector gives a zero vector instead of a division by zero.
            if (len == 0) return new UV(0.0, 0.0);
            return new UV(vector.U / len, vector.V / len);
        }

        /// <summary>
        /// Non-planar faces map their surface-frame outline straight to UV. Planar faces turn the
        /// lab-frame outline into 3D and project it onto the plane; an entry becomes null wherever
        /// Project returns null.
        /// </summary>
        private static List<UV> GetUVBoundary(Face face)
        {
            var plane = face as PlanarFace;
            if (plane == null)
            {
                var lab = BuildSurfaceLabFrame(face);
                return lab.Outer.Select(lab.ToUV).ToList();
            }

            var frame = BuildLabFrame(plane);
            return frame.Outer.Select(p => plane.Project(frame.To3D(p))?.UVPoint).ToList();
        }

        private List<List<UV>> GeneratePatternPolygons(
            double minU, double maxU, double minV, double vMax,
            string patternType, double scaleFactor, double spacing, List<UV> uvBoundary,
            Face face, double margin,
            double rotationAngle = 0, bool randomizePattern = false,
            double randomizationStrength = 0.5, int seed = 42)
        {
            // With rotation, the generation area grows on every side by 30% of the larger span, so
            // the grid still covers the face after rotating; it is clipped back to the original
            // bounds later. A 10×4 range gets a 3-unit buffer.
            double genMinU = minU, genMaxU = maxU, genMinV = minV, genMaxV = vMax;
            if (Math.Abs(rotationAngle) > LabSurfaceMicroOffset)
            {
                double du = maxU - minU;
                double dv = vMax - minV;
                double bufferFt = Math.Max(du, dv) * 0.3;
                genMinU = minU - bufferFt;
                genMaxU = maxU + bufferFt;
                genMinV = minV - bufferFt;
                genMaxV = vMax + bufferFt;
            }

            // Voronoi keeps the raw minimum, while the grid patterns below overwrite the start so
            // that leftover space is centred.
            double? startU = genMinU;
            double? startV = genMinV;
            if (patternType != PatternTypeNames.VORONOI)
            {
                double spacingU = 0, spacingV = 0;
                switch (patternType)
                {
                    case var _ when patternType == PatternTypeNames.RECTANGULAR:
                    case var _ when patternType == PatternTypeNames.RECTANGULARFILLET:
                        // Rectangular spacing is never below half the scale factor.
                        spacingU = spacingV = Math.Max(scaleFactor * spacing, scaleFactor * 0.5);
                        break;
                    case var _ when patternType == PatternTypeNames.HEXAGONAL:
                        spacingU = scaleFactor * spacing * 0.866;
                        spacingV = scaleFactor * spacing * 0.75;
                        break;
                    case var _ when patternType == PatternTypeNames.CIRCULAR:
                    case var _ when patternType == PatternTypeNames.PARALLELOGRAM:
                    case var _ when patternType == PatternTypeNames.ROUNDEDRHOMBUS:
                    case var _ when patternType == PatternTypeNames.STARBURST:
                        spacingU = spacingV = scaleFactor * spacing;
                        break;
                    case var _ when patternType == PatternTypeNames.TRIANGULARSTRAIGHT:
                        {
                            double diam = 0.6 * scaleFactor;
                            double shift = StraightSolidTriangleVerticalAlignShiftFeet * scaleFactor;
                            // The triangle row stride is the diameter times √3/2, and both strides
                            // add the alignment shift.
                            double rowStride = diam * (Math.Sqrt(3.0) / 2.0);
                            spacingU = diam + shift;
                            spacingV = rowStride + shift;
                            break;
                        }
                    default:
                        spacingU = spacingV = scaleFactor * spacing;
                        break;
                }

                // The spacing here only positions the grid start; each generator still receives
                // scaleFactor and spacing itself.
                if (spacingU > 0 && spacingV > 0)
                {
                    double rangeU = genMaxU - genMinU;
                    double rangeV = genMaxV - genMinV;
                    // The remainder of the range modulo the spacing is split evenly on both sides.
                    // A range of 10 with spacing 3 leaves 1, so the grid starts 0.5 in.
                    double extraU = rangeU % spacingU;
                    double extraV = rangeV % spacingV;
                    startU = genMinU + extraU / 2.0;
                    startV = genMinV + extraV / 2.0;
                }
            }

            List<List<UV>> polygons;
            switch (patternType)
            {
                case var _ when patternType == PatternTypeNames.HEXAGONAL:
                    polygons = GenerateHexagonalPolygons(startU.Value, genMaxU, startV.Value, genMaxV, scaleFactor, spacing);
                    break;
                case var _ when patternType == PatternTypeNames.RECTANGULAR:
                    polygons = GenerateRectangularPolygons(startU.Value, genMaxU, startV.Value, genMaxV, scaleFactor, spacing);
                    break;
                case var _ when patternType == PatternTypeNames.CIRCULAR:
                    polygons = GenerateCircularPolygons(startU.Value, genMaxU, startV.Value, genMaxV, scaleFactor, spacing);
                    break;
                case var _ when patternType == PatternTypeNames.TRIANGULARSTRAIGHT:
                    polygons = GenerateTriangularPolygons(startU.Value, genMaxU, startV.Value, genMaxV, scaleFactor, spacing);
                    break;
                case var _ when patternType == PatternTypeNames.VORONOI:
                    // Voronoi receives scaleFactor and spacing truncated to int.
                    polygons = GenerateVoronoiPolygons(genMinU, genMaxU, genMinV, genMaxV, (int)scaleFactor, uvBoundary, (int)spacing, margin, face, false, 0.0);
                    break;
                case var _ when patternType == PatternTypeNames.PARALLELOGRAM:
                    polygons = GenerateParallelogramPolygons(startU.Value, genMaxU, startV.Value, genMaxV, scaleFactor, spacing);
                    break;
                case var _ when patternType == PatternTypeNames.ROUNDEDRHOMBUS:
                    polygons = GenerateRoundedRhombusPolygons(startU.Value, genMaxU, startV.Value, genMaxV, scaleFactor, spacing);
                    break;
                case var _ when patternType == PatternTypeNames.STARBURST:
                    polygons = GenerateStarBurstPolygons(startU.Value, genMaxU, startV.Value, genMaxV, scaleFactor, spacing);
                    break;
                case var _ when patternType == PatternTypeNames.RECTANGULARFILLET:
                    polygons = GenerateFilletRectangularPolygons(startU.Value, genMaxU, startV.Value, genMaxV, scaleFactor, spacing);
                    break;
                default:
                    polygons = GenerateHexagonalPolygons(startU.Value, genMaxU, startV.Value, genMaxV, scaleFactor, spacing);
                    break;
            }

            // Strength is given on a 0..100 scale and clamped. Voronoi gets one rigid shift of the
            // whole pattern, while the other types have their polygons moved individually without
            // overlap.
            if (randomizePattern)
            {
                if (patternType == PatternTypeNames.VORONOI)
                {
                    double calcFactor = Math.Max(0, Math.Min(100, randomizationStrength)) / 100.0;
                    var bounds = new BoundingBoxUV(genMinU, genMinV, genMaxU, genMaxV);
                    polygons = ApplyGlobalPatternShift(polygons, bounds, calcFactor, seed);
                }
                else
                {
                    double strength01 = Math.Max(0.0, Math.Min(100.0, randomizationStrength)) / 100.0;
                    // The cell size falls back from scaleFactor to spacing to 1.0, and the safe
                    // gap is 15% of the cell.
                    double approxCell = Math.Abs(scaleFactor) > LabSurfaceMicroOffset ? scaleFactor : spacing;
                    if (approxCell < LabSurfaceMicroOffset) approxCell = 1.0;
                    double safeSpacing = 0.15 * approxCell;

                    var bounds = new BoundingBoxUV(genMinU, genMinV, genMaxU, genMaxV);
                    polygons = RandomizePolygons_GlobalWall_NoOverlap(polygons, bounds, strength01, seed, safeSpacing, approxCell);
                }
            }

            // Voronoi output is recentred: the midpoint of the bounding box of all finite vertices
            // is moved onto the midpoint of the unbuffered frame. If polygons span U 0..8 in a
            // 0..10 frame, deltaU = 1.
            if (patternType == PatternTypeNames.VORONOI && polygons != null && polygons.Count > 0)
            {
                double pMinU = double.MaxValue;
                double pMaxU = double.MinValue;
                double pMinV = double.MaxValue;
                double pMaxV = double.MinValue;
                int dbgPtN = 0;
                foreach (var poly in polygons)
                {
                    if (poly == null || poly.Count < 3) continue;
                    foreach (var uv in poly)
                    {
                        if (double.IsNaN(uv.U) || double.IsInfinity(uv.U) || double.IsNaN(uv.V) || double.IsInfinity(uv.V)) continue;
                        if (uv.U < pMinU) pMinU = uv.U;
                        if (uv.U > pMaxU) pMaxU = uv.U;
                        if (uv.V < pMinV) pMinV = uv.V;
                        if (uv.V > pMaxV) pMaxV = uv.V;
                        dbgPtN++;
                    }
                }

                if (dbgPtN > 0 && pMinU < pMaxU && pMinV < pMaxV)
                {
                    double genMidU = (pMinU + pMaxU) / 2.0;
                    double genMidV = (pMinV + pMaxV) / 2.0;
                    double frameMidU = (minU + maxU) / 2.0;
                    double frameMidV = (minV + vMax) / 2.0;
                    double deltaU = frameMidU - genMidU;
                    double deltaV = frameMidV - genMidV;

                    var recentered = new List<List<UV>>();
                    foreach (var poly in polygons)
                    {
                        // The recentred list also drops null and degenerate polygons.
                        if (poly == null || poly.Count < 3) continue;
                        var shifted = new List<UV>(poly.Count);
                        foreach (var uv in poly)
                            shifted.Add(new UV(uv.U + deltaU, uv.V + deltaV));
                        recentered.Add(shifted);
                    }

                    polygons = recentered;
                }
            }

            // Rotated patterns are clipped back to the original bounds before hexagonal and
            // filleted-rectangular patterns are centred, so the centring uses only the polygons
            // that were kept.
            if (Math.Abs(rotationAngle) > LabSurfaceMicroOffset)
            {
                polygons = ApplyRotationToPolygons(polygons, rotationAngle);
                polygons = FilterPolygonsToBounds(polygons, minU, maxU, minV, vMax);
                if (patternType == PatternTypeNames.HEXAGONAL || patternType == PatternTypeNames.RECTANGULARFILLET)
                    polygons = CenterPolygonsUV(polygons, minU, maxU, minV, vMax);
            }
            else
            {
                if (patternType == PatternTypeNames.HEXAGONAL || patternType == PatternTypeNames.RECTANGULARFILLET)
                    polygons = CenterPolygonsUV(polygons, minU, maxU, minV, vMax);
            }

            // Every pattern type is finally clipped against the face boundary itself.
            polygons = FilterPolygonsToFaceBoundary(polygons, face);
            return polygons;
        }

        private List<List<UV>> RandomizePolygons_GlobalWall_NoOverlap(
            List<List<UV>> polygons,
            BoundingBoxUV wallBounds,
            double strength01,
            int seed,
            double safeSpacing,
            double approxCellSize)
        {
            if (polygons == null || polygons.Count == 0 || strength01 <= LabSurfaceMicroOffset) return polygons;

            var randomizer = new NoOverlapRandomizer(wallBounds, seed, safeSpacing);

            // The largest displacement per polygon is the cell size times the strength, capped at
            // the safe gap. A cell of 2 with strength 0.5 gives 1, capped to 0.3.
            double maxDelta = (approxCellSize * strength01);
            maxDelta = Math.Min(maxDelta, safeSpacing);
            return randomizer.Randomize(polygons, maxDelta);
        }

        /// <summary>
        /// Shifts every polygon by one shared random vector, so shapes and their spacing are
        /// unchanged. The fixed seed makes the shift repeatable, and each component lies within
        /// ±half the range times the strength; a range of 10 at strength 0.4 moves up to ±2.
        /// </summary>
        private static List<List<UV>> ApplyGlobalPatternShift(List<List<UV>> polygons, BoundingBoxUV bounds, double strength01, int seed)
        {
            if (polygons == null || polygons.Count == 0 || strength01 <= LabSurfaceMicroOffset)
                return polygons;

            var rnd = new System.Random(seed);
            double rangeU = bounds.Max.U - bounds.Min.U;
            double rangeV = bounds.Max.V - bounds.Min.V;
            double dU = (rnd.NextDouble() - 0.5) * rangeU * strength01;
            double dV = (rnd.NextDouble() - 0.5) * rangeV * strength01;

            var outPolys = new List<List<UV>>();
            foreach (var poly in polygons)
            {
                var newPoly = new List<UV>();
                foreach (var uv in poly)
                {
                    newPoly.Add(new UV(uv.U + dU, uv.V + dV));
                }
                outPolys.Add(newPoly);
            }

            return outPolys;
        }

        /// <summary>
        /// Retries the no-overlap randomization up to nine times, lowering the strength by a factor
        /// of 0.85 on each try and changing the seed by 1000. It returns the first collision-free
        /// result, otherwise the one with the fewest collisions, otherwise the input.
        /// </summary>
        private static List<List<UV>> ApplyRandomizationWithAutoStrength(
            List<List<UV>> polygons,
            double minU,
            double maxU,
            double minV,
            double maxV,
            double strengthUser,
            int seed,
            double gapFactor = 0.15)
        {
            if (polygons == null || polygons.Count == 0) return polygons;

            double userFactor = Math.Max(0, Math.Min(100, strengthUser)) / 100.0;
            if (userFactor < LabSurfaceMicroOffset) return polygons;

            int maxIterations = 8;
            double decayRate = 0.85;
            double minStrength = 0.05;

            int acceptableCollisions = 0;

            List<List<UV>> bestResult = null;
            int bestCollisionCount = int.MaxValue;

            for (int iter = 0; iter <= maxIterations; iter++)
            {
                double currentStrength = Math.Pow(decayRate, iter);
                // The floor applies after decay, so a user strength of 60 runs at 60, 51, 43.35
                // and so on, never below 5 on the 0..100 scale that the callee expects.
                double calcFactor = Math.Max(minStrength, userFactor * currentStrength) * 100.0;
                int calcSeed = seed + (iter * 1000);

                try
                {
                    var randomized = RandomizePatternPolygons_GlobalNoOverlap(
                        polygons, minU, maxU, minV, maxV, calcFactor, calcSeed, gapFactor, 30, 25);

                    int collisions = CountCollisionsSpatialHash(randomized, gapFactor);

                    if (collisions < bestCollisionCount)
                    {
                        bestCollisionCount = collisions;
                        bestResult = randomized;
                    }

                    if (collisions <= acceptableCollisions)
                    {
                        return randomized;
                    }
                }
                catch
                {
                }
            }

            return bestResult ?? polygons;
        }

        /// <summary>
        /// Approximates each polygon by the centre and radius from GetPolygonCenterAndRadius and
        /// counts the pairs whose circles overlap. Polygons that cannot be measured are marked with
        /// radius −1 and ignored.
        /// </summary>
        private static int CountCollisionsSpatialHash(List<List<UV>> polygons, double gapFactor)
        {
            if (polygons == null || polygons.Count < 2) return 0;

            int n = polygons.Count;
            var centers = new UV[n];
            var radii = new double[n];
            double maxR = 0.0;
            int validIdx = 0;

            for (int i = 0; i < n; i++)
            {
                var pts = polygons[i];
                if (pts == null || pts.Count < 3) { radii[i] = -1.0; continue; }
                if (GetPolygonCenterAndRadius(pts, gapFactor, out var c, out var r))
                {
                    centers[i] = c;
                    radii[i] = r;
                    if (r > maxR) maxR = r;
                    validIdx++;
                }
                else radii[i] = -1.0;
            }

            if (validIdx < 2 || maxR <= 1e-6) return 0;

            // With cells of 2·maxR, any two overlapping circles have centres less than 2·maxR
            // apart, so they lie in the same cell or adjacent cells and a 3×3 neighbourhood search
            // finds every pair.
            double cellSize = maxR * 2.0;
            var grid = new Dictionary<(int ix, int iy), List<int>>();
            for (int i = 0; i < n; i++)
            {
                if (radii[i] < 0.0) continue;
                int gx = (int)Math.Floor(centers[i].U / cellSize);
                int gy = (int)Math.Floor(centers[i].V / cellSize);
                var key = (gx, gy);
                if (!grid.TryGetValue(key, out var list)) { list = new List<int>(); grid[key] = list; }
                list.Add(i);
            }

            int cnt = 0;
            foreach (var kv in grid)
            {
                int cx = kv.Key.ix;
                int cy = kv.Key.iy;
                var cellList = kv.Value;
                for (int ox = -1; ox <= 1; ox++)
                {
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        var nk = (cx + ox, cy + oy);
                        if (!grid.TryGetValue(nk, out var nList)) continue;
                        foreach (var ia in cellList)
                        {
                            foreach (var ib in nList)
                            {
                                // Each pair is seen twice, once from either cell, or twice within
                                // one cell; requiring ia < ib counts it exactly once.
                                if (ia >= ib) continue;
                                double du = centers[ia].U - centers[ib].U;
                                double dv = centers[ia].V - centers[ib].V;
                                double distSq = du * du + dv * dv;
                                double minDist = radii[ia] + radii[ib];
                                if (distSq < minDist * minDist) cnt++;
                            }
                        }
                    }
                }
            }
            return cnt;
        }
    }
}
