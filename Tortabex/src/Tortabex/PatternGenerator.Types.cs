/*
 * Provides nested helper types for PatternGenerator: a randomizer that shifts 2D polygons by small
 * random offsets inside fixed bounds without letting them overlap, a brute-force Voronoi
 * approximation, a grid-indexed nearest-centre lookup, and frame classes that map 2D lab
 * coordinates onto a plane or a curved face. The randomizer places polygons one at a time in
 * shuffled order. Each candidate offset is clamped to the bounds and then checked against the
 * polygons already placed. A spatial hash narrows that check before exact edge and containment
 * tests run. The frame classes hold state that callers fill in, and expose conversions between 2D
 * and 3D or face UV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    public partial class PatternGenerator {
        private partial class NoOverlapRandomizer {
            /// <summary>
            /// Each polygon tries up to 30 random offsets at each of 3 jitter levels. The range
            /// starts at maxJitter and is multiplied by 0.7 after each failed level, so it goes
            /// 1.0, 0.7, 0.49 times maxJitter. The first offset that does not collide is kept. If
            /// every attempt fails, the polygon gets the offset nearest zero that still fits the
            /// bounds. That fallback is stored without a collision check. The output list keeps the
            /// input order.
            /// </summary>
            public List<List<UV>> Randomize(List<List<UV>> inputPolygons, double maxJitter) {
                int n = inputPolygons.Count;
                // An empty input returns the same list instance rather than a new one.
                if (n == 0) return inputPolygons;

                List<AABB> placedBoxes = new List<AABB>(n);
                List<List<UV>> placedPolys = new List<List<UV>>(n);
                List<int> order = Enumerable.Range(0, n).ToList();
                int remaining = order.Count;
                // Fisher–Yates shuffle of the indices, so the polygons placed first, which face
                // the fewest obstacles, are a random subset rather than the first entries.
                while (remaining > 1) { remaining--; int swap = _rng.Next(remaining + 1); int tmp = order[swap]; order[swap] = order[remaining]; order[remaining] = tmp; }

                // Results are indexed by original position, so output order matches input even
                // though placement order is shuffled.
                List<UV>[] results = new List<UV>[n];

                double effMaxU = maxJitter;
                double effMaxV = maxJitter;

                // The cell size for the spatial hash is the largest bounding-box side plus twice
                // the gap. For example, a largest side of 2.0 and a gap of 0.1 give cells of 2.2,
                // so a padded box touches only a few cells.
                double maxDim = 0;
                foreach (var poly in inputPolygons) {
                    if (poly != null && poly.Count > 0) {
                        AABB box = GetAABB(poly);
                        maxDim = Math.Max(maxDim, Math.Max(box.Width, box.Height));
                    }
                }

                double cellSize = maxDim + _minGap * 2;
                // When every polygon is degenerate and the gap is tiny, the cell size would be
                // near zero and blow up the cell indices, so 1.0 is used instead.
                if (cellSize < LabSurfaceMicroOffset) cellSize = 1.0;
                var grid = new Dictionary<(int, int), List<int>>();

                foreach (int index in order) {
                    List<UV> poly = inputPolygons[index];
                    // Null polygons and those with fewer than 3 vertices pass through unchanged.
                    // They are never added to the grid, so they never block other polygons.
                    if (poly == null || poly.Count < 3) { results[index] = poly; continue; }

                    AABB originalBox = GetAABB(poly);

                    bool placed = false;
                    int maxAttempts = 30;
                    int currentScaleLevel = 3;
                    double currentMaxU = effMaxU;
                    double currentMaxV = effMaxV;

                    for (int scaleLevel = 0; scaleLevel < currentScaleLevel; scaleLevel++) {
                        for (int attempt = 0; attempt < maxAttempts; attempt++) {
                            // The offset is uniform in [-range, range) on each axis, drawn
                            // independently.
                            double dU = (_rng.NextDouble() - 0.5) * 2.0 * currentMaxU;
                            double dV = (_rng.NextDouble() - 0.5) * 2.0 * currentMaxV;

                            // This is the offset range that keeps the moved box inside _bounds.
                            // For example, with bounds U 0..10 and a box U 1..3, dU must lie in
                            // [-1, 7].
                            double minAllowedDU = _bounds.Min.U - originalBox.MinU;
                            double maxAllowedDU = _bounds.Max.U - originalBox.MaxU;
                            double minAllowedDV = _bounds.Min.V - originalBox.MinV;
                            double maxAllowedDV = _bounds.Max.V - originalBox.MaxV;

                            // A polygon larger than the bounds on either axis leaves an empty
                            // range. Both offsets are then zeroed, even if only one axis is too
                            // large.
                            if (minAllowedDU > maxAllowedDU || minAllowedDV > maxAllowedDV) {
                                dU = 0;
                                dV = 0;
                            }
                            else {
                                dU = Math.Max(minAllowedDU, Math.Min(maxAllowedDU, dU));
                                dV = Math.Max(minAllowedDV, Math.Min(maxAllowedDV, dV));
                            }

                            // The box is copied so originalBox stays unmoved for the next attempt.
                            AABB candidateBox = new AABB(originalBox.MinU, originalBox.MaxU, originalBox.MinV, originalBox.MaxV);
                            candidateBox.Move(dU, dV);

                            if (!Collides(candidateBox, poly, dU, dV, placedBoxes, placedPolys, grid, cellSize)) {
                                List<UV> movedPoly = MovePoly(poly, dU, dV);
                                results[index] = movedPoly;
                                // The grid stores positions in placedBoxes and placedPolys, taken
                                // as placedBoxes.Count before the Add calls. Both lists must
                                // therefore grow together and in this order.
                                AddToGrid(candidateBox, placedBoxes.Count, grid, cellSize);
                                placedBoxes.Add(candidateBox);
                                placedPolys.Add(movedPoly);
                                placed = true;
                                break;
                            }
                        }

                        if (placed) break;
                        currentMaxU *= 0.7;
                        currentMaxV *= 0.7;
                    }

                    // On each axis the fallback is 0 clamped into the allowed range. For example,
                    // an allowed dU range of [0.5, 2] gives 0.5. If the range on an axis is empty,
                    // that axis stays at 0.
                    if (!placed) {
                        double fallbackDU = 0;
                        double fallbackDV = 0;
                        double minAllowedDU = _bounds.Min.U - originalBox.MinU;
                        double maxAllowedDU = _bounds.Max.U - originalBox.MaxU;
                        double minAllowedDV = _bounds.Min.V - originalBox.MinV;
                        double maxAllowedDV = _bounds.Max.V - originalBox.MaxV;

                        if (minAllowedDU <= maxAllowedDU) fallbackDU = Math.Max(minAllowedDU, Math.Min(maxAllowedDU, 0.0));
                        if (minAllowedDV <= maxAllowedDV) fallbackDV = Math.Max(minAllowedDV, Math.Min(maxAllowedDV, 0.0));

                        List<UV> movedPoly = MovePoly(poly, fallbackDU, fallbackDV);
                        AABB candidateBox = new AABB(originalBox.MinU, originalBox.MaxU, originalBox.MinV, originalBox.MaxV);
                        candidateBox.Move(fallbackDU, fallbackDV);
                        results[index] = movedPoly;
                        AddToGrid(candidateBox, placedBoxes.Count, grid, cellSize);
                        placedBoxes.Add(candidateBox);
                        placedPolys.Add(movedPoly);
                    }
                }

                return results.ToList();
            }

            /// <summary>
            /// Callers pass only non-empty polygons. An empty one would produce a box running from
            /// MaxValue to MinValue.
            /// </summary>
            private AABB GetAABB(List<UV> poly) {
                double minU = double.MaxValue, maxU = double.MinValue;
                double minV = double.MaxValue, maxV = double.MinValue;
                foreach (var p in poly) {
                    if (p.U < minU) minU = p.U;
                    if (p.U > maxU) maxU = p.U;
                    if (p.V < minV) minV = p.V;
                    if (p.V > maxV) maxV = p.V;
                }
                return new AABB(minU, maxU, minV, maxV);
            }

            /// <summary>
            /// Returns a new list, so the input polygon is left untouched.
            /// </summary>
            private List<UV> MovePoly(List<UV> poly, double dU, double dV) {
                List<UV> res = new List<UV>(poly.Count);
                foreach (var p in poly) {
                    res.Add(new UV(p.U + dU, p.V + dV));
                }
                return res;
            }

            /// <summary>
            /// The index is registered in every cell the box overlaps, bounds inclusive. Floor
            /// makes negative coordinates land in the correct cell: for example, -0.5 / 2.2 gives
            /// cell -1, where truncation would give 0.
            /// </summary>
            private void AddToGrid(AABB box, int index, Dictionary<(int, int), List<int>> grid, double cellSize) {
                int minCellU = (int)Math.Floor(box.MinU / cellSize);
                int maxCellU = (int)Math.Floor(box.MaxU / cellSize);
                int minCellV = (int)Math.Floor(box.MinV / cellSize);
                int maxCellV = (int)Math.Floor(box.MaxV / cellSize);
                for (int i = minCellU; i <= maxCellU; i++) {
                    for (int j = minCellV; j <= maxCellV; j++) {
                        var key = (i, j);
                        if (!grid.ContainsKey(key)) grid[key] = new List<int>();
                        grid[key].Add(index);
                    }
                }
            }

            /// <summary>
            /// This is the broad phase. Only grid cells under the padded candidate box are scanned,
            /// and checkedIndices stops a box that spans several cells from being tested twice.
            /// Both boxes are padded by _minGap before the box test. The exact test that decides a
            /// collision, however, uses the unpadded outlines.
            /// </summary>
            private bool Collides(AABB box, List<UV> poly, double dU, double dV, List<AABB> others, List<List<UV>> otherPolys, Dictionary<(int, int), List<int>> grid, double cellSize) {
                AABB paddedBox = new AABB(box.MinU, box.MaxU, box.MinV, box.MaxV);
                paddedBox.Expand(_minGap);

                int minCellU = (int)Math.Floor(paddedBox.MinU / cellSize);
                int maxCellU = (int)Math.Floor(paddedBox.MaxU / cellSize);
                int minCellV = (int)Math.Floor(paddedBox.MinV / cellSize);
                int maxCellV = (int)Math.Floor(paddedBox.MaxV / cellSize);

                HashSet<int> checkedIndices = new HashSet<int>();

                for (int i = minCellU; i <= maxCellU; i++) {
                    for (int j = minCellV; j <= maxCellV; j++) {
                        if (grid.TryGetValue((i, j), out List<int> indices)) {
                            foreach (int idx in indices) {
                                if (!checkedIndices.Contains(idx)) {
                                    checkedIndices.Add(idx);
                                    AABB otherBox = new AABB(others[idx].MinU, others[idx].MaxU, others[idx].MinV, others[idx].MaxV);
                                    otherBox.Expand(_minGap);
                                    if (paddedBox.Intersects(otherBox)) {
                                        if (PolygonsIntersect(poly, dU, dV, otherPolys[idx])) {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Polygon A is shifted on the fly by (dUA, dVA), so no moved copy is allocated for
            /// each attempt. Every edge of A, including the closing edge from the last vertex back
            /// to the first, is tested against every edge of B.
            /// </summary>
            private bool PolygonsIntersect(List<UV> polyA, double dUA, double dVA, List<UV> polyB) {
                int countA = polyA.Count;
                int countB = polyB.Count;

                for (int i = 0; i < countA; i++) {
                    UV a1 = polyA[i];
                    UV a2 = polyA[(i + 1) % countA];
                    UV a1Moved = new UV(a1.U + dUA, a1.V + dVA);
                    UV a2Moved = new UV(a2.U + dUA, a2.V + dVA);

                    for (int j = 0; j < countB; j++) {
                        UV b1 = polyB[j];
                        UV b2 = polyB[(j + 1) % countB];
                        if (SegmentsIntersect(a1Moved, a2Moved, b1, b2)) {
                            return true;
                        }
                    }
                }

                // Check for point containment (overlaps without edge crossing)
                UV ptA = new UV(polyA[0].U + dUA, polyA[0].V + dVA);
                // With no edge crossings, the polygons are either disjoint or one lies wholly
                // inside the other. Testing one vertex of each against the other polygon tells
                // these cases apart.
                if (IsPointInPolygon(ptA, polyB, 0, 0)) return true;

                UV ptB = polyB[0];
                if (IsPointInPolygon(ptB, polyA, dUA, dVA)) return true;

                return false;
            }

            /// <summary>
            /// Solves p1 + t(p2 - p1) = p3 + u(p4 - p3). Both parameters are accepted in the closed
            /// range [0, 1], so segments that only touch at an endpoint count as intersecting.
            /// Collinear overlapping segments also have det 0 and so return false.
            /// </summary>
            private bool SegmentsIntersect(UV p1, UV p2, UV p3, UV p4) {
                double det = (p2.U - p1.U) * (p4.V - p3.V) - (p2.V - p1.V) * (p4.U - p3.U);
                if (det == 0) return false; // parallel

                double t = ((p3.U - p1.U) * (p4.V - p3.V) - (p3.V - p1.V) * (p4.U - p3.U)) / det;
                double u = ((p3.U - p1.U) * (p2.V - p1.V) - (p3.V - p1.V) * (p2.U - p1.U)) / det;

                if (t < 0.0 || t > 1.0) return false;
                if (u < 0.0 || u > 1.0) return false;

                return true;
            }

            /// <summary>
            /// Even-odd ray casting towards +U, with the offset added to each polygon vertex.
            /// Horizontal edges fail the first condition, so the division never sees y2 == y1. For
            /// example, with the unit square and point (0.5, 0.5), only the right edge is crossed,
            /// giving inside.
            /// </summary>
            private bool IsPointInPolygon(UV p, List<UV> poly, double dU = 0, double dV = 0) {
                bool inside = false;
                for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) {
                    double x1 = poly[i].U + dU;
                    double y1 = poly[i].V + dV;
                    double x2 = poly[j].U + dU;
                    double y2 = poly[j].V + dV;

                    if (((y1 > p.V) != (y2 > p.V)) &&
                        (p.U < (x2 - x1) * (p.V - y1) / (y2 - y1) + x1)) {
                        inside = !inside;
                    }
                }
                return inside;
            }
        }

        /// <summary>
        /// A plain data record with no behaviour of its own.
        /// </summary>
        private class PolygonInfo {
            public int OriginalIndex;
            public UV Center;
            public UV TargetCenter;
            public double Radius;
            public double Width;
            public double Height;
        }

        /// <summary>
        /// Point2D does not override Equals or GetHashCode. Dictionary keys of this type therefore
        /// compare by reference.
        /// </summary>
        private class Point2D {
            double _x;
            double _y;
            public double X { get => _x; set => _x = value; }

            public double Y { get => _y; set => _y = value; }

            public Point2D(double x, double y) {
                X = x;
                Y = y;
            }

            public double DistanceTo(Point2D other) {
                // Euclidean distance.
                return Math.Sqrt(Math.Pow(X - other.X, 2) + Math.Pow(Y - other.Y, 2));
            }

            public override string ToString() {
                // Formats both coordinates to two decimals.
                return $"({X:F2}, {Y:F2})";
            }
        }

        /// <summary>
        /// Assigns each sample point to its nearest seed by checking every seed. This costs samples
        /// × seeds distance computations.
        /// </summary>
        private class VoronoiGenerator {
            private readonly double width;

            private readonly double height;

            private readonly int numPoints;

            private readonly List<Point2D> seedPoints;

            /// <summary>
            /// Initialize with a specified number of points
            /// </summary>
            public VoronoiGenerator(double width, double height, int numPoints, int? seed = null) {
                this.width = width;
                this.height = height;
                this.numPoints = numPoints;

                // Passing a seed makes the generated points repeatable.
                Random rand = seed.HasValue ? new Random(seed.Value) : new Random();
                seedPoints = new List<Point2D>();

                // Generate random seed points
                for (int i = 0; i < numPoints; i++) {
                    // Seeds are uniform within [0, width) × [0, height).
                    double x = rand.NextDouble() * width;
                    double y = rand.NextDouble() * height;
                    seedPoints.Add(new Point2D(x, y));
                }
            }

            /// <summary>
            /// Override: Initialize with specific seed points
            /// </summary>
            public VoronoiGenerator(double width, double height, List<Point2D> seeds) {
                this.width = width;
                this.height = height;
                // A null list becomes empty. GetVoronoiCell then returns null, and
                // GenerateCellPolygons returns no cells.
                seedPoints = seeds ?? new List<Point2D>();
                numPoints = seedPoints.Count;
            }

            /// <summary>
            /// Finds which Voronoi cell a point belongs to (the closest seed point)
            /// </summary>
            public Point2D GetVoronoiCell(Point2D testPoint) {
                double minDist = double.MaxValue;
                Point2D closest = null;

                foreach (var seed in seedPoints) {
                    double dist = testPoint.DistanceTo(seed);
                    // A strict comparison means that when distances tie, the earlier seed in the
                    // list wins.
                    if (dist < minDist) {
                        minDist = dist;
                        closest = seed;
                    }
                }

                return closest;
            }

            /// <summary>
            /// Generates a grid-based approximation of Voronoi cell boundaries
            /// Returns list of polygons (approximated by points) for each cell
            /// </summary>
            public List<List<Point2D>> GenerateCellPolygons(int resolution = 50) {
                // Keyed by seed instance, compared by reference.
                var cells = new Dictionary<Point2D, List<Point2D>>();

                // Sample space to find which cell each region belongs to
                double stepX = width / resolution;
                double stepY = height / resolution;

                // Both loops are inclusive, so the far edges are sampled: (resolution + 1)²
                // points, which is 2601 for the default of 50.
                for (int i = 0; i <= resolution; i++) {
                    for (int j = 0; j <= resolution; j++) {
                        double x = i * stepX;
                        double y = j * stepY;
                        Point2D testPoint = new Point2D(x, y);

                        var cell = GetVoronoiCell(testPoint);
                        if (cell != null) {
                            if (!cells.ContainsKey(cell))
                                cells[cell] = new List<Point2D>();
                            cells[cell].Add(testPoint);
                        }
                    }
                }

                // Convert cells to boundary polygons using convex hull
                var cellPolygons = new List<List<Point2D>>();

                foreach (var kvp in cells) {
                    var points = kvp.Value;
                    // Cells that caught fewer than 3 samples produce no polygon. Output order
                    // follows dictionary enumeration, not seed order, so results cannot be matched
                    // to seeds by position.
                    if (points.Count >= 3) {
                        var hull = ConvexHull(points);
                        if (hull.Count >= 3)
                            cellPolygons.Add(hull);
                    }
                }

                return cellPolygons;
            }

            /// <summary>
            /// Computes convex hull using Graham scan algorithm
            /// </summary>
            private List<Point2D> ConvexHull(List<Point2D> points) {
                if (points.Count < 3)
                    return points;

                // Find bottom-most point (or left-most if tie)
                Point2D start = points.OrderBy(p => p.Y).ThenBy(p => p.X).First();

                // Sort by polar angle
                var sorted = points
                    .Where(p => p != start)
                    .OrderBy(p => Math.Atan2(p.Y - start.Y, p.X - start.X))
                    .ToList();

                var hull = new List<Point2D> { start };

                foreach (var point in sorted) {
                    // A cross product of zero or less means a straight or clockwise turn, so the
                    // middle point cannot be on the hull.
                    while (hull.Count > 1 && CrossProduct(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0) {
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(point);
                }

                return hull;
            }

            /// <summary>
            /// Positive when o→a→b turns counter-clockwise, zero when the three points are
            /// collinear.
            /// </summary>
            private double CrossProduct(Point2D o, Point2D a, Point2D b) {
                return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            }
        }

        // ============================================================
        //  LAB GENERATOR GEOMETRY
        //
        //  Operates on vertices projected into a planar 2D frame
        //  (the "lab" frame) that lies on the surface.
        // ============================================================
        internal sealed class LabFrame {
            /// <summary>
            /// Callers fill in all fields directly. No constructor or check ties them together.
            /// </summary>
            public XYZ O, R, U, N;          // frame: origin, right, up, normal
            public double W, H;             // frame extent
            public List<PatternLab.V2> Outer;
            public IList<CurveLoop> Loops;
            public int OuterIndex;

            public XYZ To3D(PatternLab.V2 p, double offset = 0) {
                // Maps 2D to 3D as O + R·x + U·y, lifted along N by offset. For example, p = (2,
                // 3) with offset 0.1 gives O + 2R + 3U + 0.1N.
                return O + R * p.X + U * p.Y + N * offset;
            }

            public List<List<PatternLab.V2>> Openings = new List<List<PatternLab.V2>>();
            public List<int> OpeningIndices = new List<int>();
        }

        internal sealed class LabBuild {
            public Solid Panel;
            public PatternLab.LabResult Result;
            public double PanelDepth;
            public double? OpenAreaPercent;
            /// <summary>
            /// Starts empty, so callers can add pieces without a null check.
            /// </summary>
            public List<(Solid Solid, double Depth)> Pieces = new List<(Solid, double)>();
        }
        /// <summary>
        /// Finds the polygon whose centre is nearest a query point, using a uniform grid over the
        /// centres.
        /// </summary>
        private sealed class CentreLookup {
            private readonly List<List<PatternLab.V2>> _polys;
            private readonly List<PatternLab.V2> _centres;
            private readonly Dictionary<(int, int), List<int>> _grid =
                new Dictionary<(int, int), List<int>>();
            private readonly double _cell;
            public CentreLookup(List<List<PatternLab.V2>> polys) {
                _polys = polys;
                // An empty polygon gets centre (0, 0), so that _centres stays index-aligned with
                // _polys.
                _centres = polys.Select(p => p.Count > 0
                    ? PatternLab.PatternGeneratorRings.Centre(p) : new PatternLab.V2(0, 0)).ToList();
                double avg = polys.Count > 0 ? polys.Average(p => Math.Abs(PatternLab.PatternGeneratorRings.Area(p))) : 1.0;
                // The cell size is 1.5 × sqrt(mean absolute area), with a floor of 1e-4. For
                // example, a mean area of 4 gives cells of 3. With no polygons it defaults to 1.5.
                // The inner Max keeps sqrt positive when all areas are zero.
                _cell = Math.Max(1e-4, Math.Sqrt(Math.Max(avg, 1e-8)) * 1.5);
                for (int i = 0; i < _centres.Count; i++) {
                    var key = Key(_centres[i]);
                    if (!_grid.TryGetValue(key, out var lst)) _grid[key] = lst = new List<int>();
                    lst.Add(i);
                }
            }
            private (int, int) Key(PatternLab.V2 p) =>
                ((int)Math.Floor(p.X / _cell), (int)Math.Floor(p.Y / _cell));
            public int NearestIndex(PatternLab.V2 p) {
                if (_centres.Count == 0) return -1;
                var key = Key(p);
                int best = -1; double bd = double.MaxValue;
                // Searches square windows of (2·ring + 1)² cells, with ring taking the values 1,
                // 2, 4, … 64. The search stops after the first window that holds any centre,
                // keeping the closest centre within it.
                for (int ring = 1; ring <= 64 && best < 0; ring *= 2) {
                    for (int dx = -ring; dx <= ring; dx++)
                        for (int dy = -ring; dy <= ring; dy++)
                            if (_grid.TryGetValue((key.Item1 + dx, key.Item2 + dy), out var lst))
                                foreach (int i in lst) {
                                    double ddx = _centres[i].X - p.X, ddy = _centres[i].Y - p.Y;
                                    double d = ddx * ddx + ddy * ddy;
                                    if (d < bd) { bd = d; best = i; }
                                }
                }
                // If no centre lies within 64 cells, every centre is scanned instead.
                if (best < 0)
                    for (int i = 0; i < _centres.Count; i++) {
                        double ddx = _centres[i].X - p.X, ddy = _centres[i].Y - p.Y;
                        double d = ddx * ddx + ddy * ddy;
                        if (d < bd) { bd = d; best = i; }
                    }
                return best;
            }
            public List<PatternLab.V2> Nearest(PatternLab.V2 p) {
                int i = NearestIndex(p);
                // Returns null when the lookup holds no polygons.
                return i < 0 ? null : _polys[i];
            }
        }

        // Planar-projection sampling for a curved surface. Code working on 2D V2
        // recovers a 3D point + normal by calling
        // Sample(v): ToUV -> Face.Evaluate -> Face.ComputeNormal.
        internal sealed class SurfaceLabFrame {
            public Face Face;
            public double U0, U1, V0, V1;
            public double W, H;
            public bool Swap, FlipX, FlipY;
            public List<PatternLab.V2> Outer;
            public List<List<PatternLab.V2>> Openings = new List<List<PatternLab.V2>>();
            /// <summary>
            /// Clamps t to [0, 1].
            /// </summary>
            private static double C01(double t) => t < 0 ? 0 : (t > 1 ? 1 : t);
            /// <summary>
            /// Normalises by W and H and clamps, so points outside the frame snap to its edge. Next
            /// it applies the flips, then Swap sends x to the V range and y to the U range. For
            /// example, with W = 10, H = 5 and p = (5, 5), no flip or swap gives U = U0 + 0.5(U1 -
            /// U0) and V = V1.
            /// </summary>
            public UV ToUV(PatternLab.V2 p) {
                double x = C01(p.X / W);
                double y = C01(p.Y / H);
                if (FlipX) x = 1.0 - x;
                if (FlipY) y = 1.0 - y;

                return Swap
                    ? new UV(U0 + y * (U1 - U0), V0 + x * (V1 - V0))
                    : new UV(U0 + x * (U1 - U0), V0 + y * (V1 - V0));
            }
            /// <summary>
            /// The inverse of ToUV, undoing the swap first and then the flips. It does not clamp,
            /// so UVs outside U0..U1 or V0..V1 map outside 0..W or 0..H.
            /// </summary>
            public PatternLab.V2 FromUV(UV uv) {
                double x = (uv.U - U0) / (U1 - U0);
                double y = (uv.V - V0) / (V1 - V0);
                double px = Swap ? y : x;
                double py = Swap ? x : y;
                if (FlipX) px = 1.0 - px;
                if (FlipY) py = 1.0 - py;

                return new PatternLab.V2(px * W, py * H);
            }
            public XYZ Normal(UV uv) {
                XYZ n = Face.ComputeNormal(uv);
                // A null or near-zero normal falls back to XYZ.BasisZ, so callers always get a
                // unit vector.
                return (n != null && n.GetLength() >= 1e-9) ? n.Normalize() : XYZ.BasisZ;
            }
            /// <summary>
            /// The point and the normal are taken at the same UV, so they stay consistent with each
            /// other.
            /// </summary>
            public (XYZ P, XYZ N) Sample(PatternLab.V2 v) {
                UV uv = ToUV(v);
                return (Face.Evaluate(uv), Normal(uv));
            }
        }
    }
}
