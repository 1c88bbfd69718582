/*
 * Generates structural nets on a Revit face and turns them into DirectShape solids. A face is
 * sampled over its UV bounding box into a (uDivs+1) × (vDivs+1) point grid, with division counts
 * taken from target spacings measured along the face's middle iso-lines. GeneratePattern turns
 * that grid, or for Voronoi the UV box itself, into straight members, deduplicated through the
 * order-independent EdgeKey. ClipEdgesToFace, CapEdges and CleanupNodes each take and return an
 * edge list, so they can sit between pattern and output. CreateMembers, CreateMeroNodes and
 * CreatePanels extrude bars, node spheres or cylinders and panels into Generic Model DirectShapes
 * whose names carry a tag that the Find and Remove methods later match by substring;
 * BuildPreviewSolidsForFace returns the same solids without creating elements. Every creator reads
 * the thread-static Bim context and, when it is set, registers each new element under a key built
 * from its role and a rounded edge or point key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Tortabex.Bim;

namespace Tortabex
{
    public static class SpaceFrameGenerator
    {
        /// <summary>
        /// Feet per millimetre, because Revit's internal length unit is the foot: 1000 mm becomes
        /// 1000 / 304.8 ≈ 3.2808 ft.
        /// </summary>
        public const double MmToFeet = 1.0 / 304.8;
        /// <summary>
        /// Per-thread registration context read by every DirectShape creator below. When it is null
        /// on the current thread, elements are still created but nothing is registered;
        /// [ThreadStatic] means a value set on one thread is not visible on another.
        /// </summary>
        [ThreadStatic] internal static SpaceFrameBimContext Bim;

        // 每面构件数量上限，超限时由 CapEdges 截断。
        public const int MaxMembersPerFace = 4000;

        /// <summary>
        /// Slot key for nodes and panels: coordinates rounded to 5 decimal feet. Points that round
        /// to the same values share a key, while two points very close together can still straddle
        /// a rounding boundary and get different keys.
        /// </summary>
        private static string PointKey(XYZ p)
        {
            return $"{Math.Round(p.X, 5)},{Math.Round(p.Y, 5)},{Math.Round(p.Z, 5)}";
        }

        /// <summary>
        /// Feet to a whole-millimetre, culture-invariant string for type names; 0.5 ft gives 0.5 /
        /// (1/304.8) = 152.4, which rounds to "152".
        /// </summary>
        private static string Mm(double ft) => Math.Round(ft / MmToFeet).ToString(CultureInfo.InvariantCulture);
        public static double MmToFt(double mm) => mm * MmToFeet;

        /// <summary>
        /// Order-independent identity of a segment: both endpoints are rounded to 6 decimals and
        /// written smallest first, so (A, B) and (B, A) yield the same string and every pattern
        /// dictionary keeps one entry per segment. For example (1,0,0)–(0,5,0) and (0,5,0)–(1,0,0)
        /// both give "0,5,0,1,0,0".
        /// </summary>
        private static string EdgeKey(XYZ p1, XYZ p2)
        {
            double x1 = Math.Round(p1.X, 6), y1 = Math.Round(p1.Y, 6), z1 = Math.Round(p1.Z, 6);
            double x2 = Math.Round(p2.X, 6), y2 = Math.Round(p2.Y, 6), z2 = Math.Round(p2.Z, 6);

            // The comparison is lexicographic on the rounded values, X first, then Y, then Z;
            // equal endpoints (cmp 0) keep input order, which gives the same string either way.
            int cmp = x1.CompareTo(x2);
            if (cmp == 0) cmp = y1.CompareTo(y2);
            if (cmp == 0) cmp = z1.CompareTo(z2);

            if (cmp <= 0) return $"{x1},{y1},{z1},{x2},{y2},{z2}";
            return $"{x2},{y2},{z2},{x1},{y1},{z1}";
        }

        /// <summary>
        /// Approximates the model-space length of the face along its middle V line (varying U) and
        /// its middle U line (varying V) by summing 48 chords each, which tells callers how many
        /// feet one parameter range covers. It returns false for a null face, an empty or inverted
        /// UV box, or when either length is at most 1e-9 ft.
        /// </summary>
        public static bool TryGetFaceIsoCurveLengths(Face face, out double lengthAlongU, out double lengthAlongV)
        {
            // Outputs are zeroed first so every early exit reports 0 for both lengths.
            lengthAlongU = lengthAlongV = 0;
            if (face == null) return false;
            var b = face.GetBoundingBox();
            double uMin = b.Min.U, uMax = b.Max.U, vMin = b.Min.V, vMax = b.Max.V;
            // A zero or negative parameter range would make every chord zero length, so such faces
            // are rejected before Evaluate is called.
            if (uMax <= uMin || vMax <= vMin) return false;

            // 沿 V 固定 mid-range，沿 U 采样（短距离即可，用于网格步距）
            double vMid = (vMin + vMax) * 0.5;
            double uMid = (uMin + uMax) * 0.5;
            // On a flat face the chord sum equals the true iso-line length; on a curved face it
            // comes out slightly short, because a chord is never longer than its arc.
            const int n = 48;
            for (int i = 0; i < n; i++)
            {
                // Parameter ends of the i-th chord: with uMin 0, uMax 48 and n 48, chord i runs
                // from u = i to u = i + 1.
                double u0 = uMin + (uMax - uMin) * i / n;
                double u1 = uMin + (uMax - uMin) * (i + 1) / n;
                var p0 = face.Evaluate(new UV(u0, vMid));
                var p1 = face.Evaluate(new UV(u1, vMid));
                lengthAlongU += p0.DistanceTo(p1);
            }
            for (int i = 0; i < n; i++)
            {
                double v0 = vMin + (vMax - vMin) * i / n;
                double v1 = vMin + (vMax - vMin) * (i + 1) / n;
                var p0 = face.Evaluate(new UV(uMid, v0));
                var p1 = face.Evaluate(new UV(uMid, v1));
                lengthAlongV += p0.DistanceTo(p1);
            }

            // Both lengths must be positive because callers divide by them or by spacings derived
            // from them.
            return lengthAlongU > 1e-9 && lengthAlongV > 1e-9;
        }

        /// <summary>
        /// Turns a target member spacing in feet into division counts: iso-line length over
        /// spacing, rounded, clamped into [minDivs, maxDivs], then raised to at least 1 so
        /// GenerateUvGrid never divides by zero. For example lu = 30 ft with 4 ft spacing gives
        /// 7.5, which Math.Round sends to 8 (half to even), and lu = 30 ft with 0.1 ft spacing
        /// gives 300, clamped to 200.
        /// </summary>
        public static (int uDivs, int vDivs) GetDivisionsForSpacing(Face face, double spacingAlongUFt, double spacingAlongVFt, int minDivs = 1, int maxDivs = 200)
        {
            if (!TryGetFaceIsoCurveLengths(face, out var lu, out var lv))
                return (Math.Max(minDivs, 10), Math.Max(minDivs, 10));

            // Spacings are floored at 1e-6 ft, so a zero or negative input gives a very large
            // count that the clamp cuts to maxDivs instead of dividing by zero.
            double s_u = Math.Max(spacingAlongUFt, 1e-6);
            double s_v = Math.Max(spacingAlongVFt, 1e-6);

            int uDivs = (int)Math.Round(lu / s_u);
            int vDivs = (int)Math.Round(lv / s_v);

            uDivs = Math.Max(minDivs, Math.Min(maxDivs, uDivs));
            vDivs = Math.Max(minDivs, Math.Min(maxDivs, vDivs));
            // The last Math.Max covers a minDivs of zero or below.
            return (Math.Max(1, uDivs), Math.Max(1, vDivs));
        }

        /// <summary>
        /// 用多面的<b>平均等效 U/V 长度</b>除以细分数，得到各面共用的参考步长（英尺）。
        /// </summary>
        public static (double stepUFt, double stepVFt) GetUniformReferenceSpacingFeet(IReadOnlyList<Face> faces, int uDivs, int vDivs, int minDivs = 1, int maxDivs = 200)
        {
            // Null and unmeasurable faces are left out of both the sums and the count n. A null or
            // empty list, or a list with no measurable face, yields 1 ft in each direction.
            // Example: faces with lu 20 ft and 40 ft and uDivs 10 give (20 + 40) / 2 / 10 = 3 ft.
            if (faces == null || faces.Count == 0) return (1.0, 1.0);
            double sumU = 0, sumV = 0;
            int n = 0;
            foreach (var fc in faces)
            {
                if (fc == null) continue;
                if (!TryGetFaceIsoCurveLengths(fc, out var lu, out var lv)) continue;
                sumU += lu;
                sumV += lv;
                n++;
            }
            if (n == 0) return (1.0, 1.0);
            // Division counts are clamped with the same bounds as GetDivisionsForSpacing, so uDivs
            // 0 with minDivs 1 divides by 1 rather than by 0.
            double u = Math.Max(minDivs, Math.Min(maxDivs, uDivs));
            double v = Math.Max(minDivs, Math.Min(maxDivs, vDivs));
            return (sumU / n / u, sumV / n / v);
        }

        /// <summary>
        /// Keeps only edges whose midpoint, projected onto the face, lies inside the face's UV
        /// outline (outer loop minus holes), which can first be shrunk inward by marginFt. A null
        /// face, a null or empty list, or an outline of fewer than three points returns the input
        /// list itself. Because only the midpoint is tested, an edge that crosses the boundary is
        /// kept or dropped whole, never cut.
        /// </summary>
        public static List<Tuple<XYZ, XYZ>> ClipEdgesToFace(Face face, List<Tuple<XYZ, XYZ>> edges, double marginFt)
        {
            if (face == null || edges == null || edges.Count == 0) return edges;
            var outer = FaceUvBoundary.GetOuterBoundary(face);
            if (outer == null || outer.Count < 3) return edges;
            var holes = FaceUvBoundary.GetHoles(face);
            // The margin is in feet but the outline is in UV, so it is converted with the mean of
            // the two UV-per-foot ratios. Example: a 10-unit U extent over 20 ft gives 0.5 per ft,
            // a 10-unit V extent over 10 ft gives 1 per ft, so a 2 ft margin becomes 2 × 0.75 =
            // 1.5 UV units. When the two ratios differ, the band is not the same width in feet
            // along U and along V.
            if (marginFt > 1e-9 && TryGetFaceIsoCurveLengths(face, out var lu, out var lv))
            {
                var bb = face.GetBoundingBox();
                double uExtent = bb.Max.U - bb.Min.U;
                double vExtent = bb.Max.V - bb.Min.V;
                double uPerFt = lu > 1e-9 ? uExtent / lu : 0;
                double vPerFt = lv > 1e-9 ? vExtent / lv : 0;
                double uvMargin = marginFt * (uPerFt + vPerFt) * 0.5;
                if (uvMargin > 1e-9)
                {
                    // A negative distance is passed for the inward offset; when the result is null
                    // or has fewer than three points, the original outline stays in use and the
                    // margin has no effect.
                    var shrunk = FaceUvBoundary.OffsetPolygon(outer, -uvMargin);
                    if (shrunk != null && shrunk.Count >= 3) outer = shrunk;
                }
            }
            var kept = new List<Tuple<XYZ, XYZ>>(edges.Count);
            foreach (var (ep1, ep2) in edges)
            {
                var a = ep1;
                var b = ep2;
                // The midpoint is taken on the straight chord, and Project maps it to the face.
                var mid = (a + b) * 0.5;
                try
                {
                    // A null projection, like an exception from Project, drops the edge just as a
                    // midpoint outside the outline does.
                    var ir = face.Project(mid);
                    if (ir == null) continue;
                    if (FaceUvBoundary.IsInsideFace(ir.UVPoint, outer, holes)) kept.Add(Tuple.Create(a, b));
                }
                catch { /* 投影失败则丢弃该边 */ }
            }
            // 剪切零结果防护：中点投影全落在形状之外会把整面剪空时，宁可保留未剪切边。
            return kept.Count > 0 ? kept : edges;
        }

        /// <summary>
        /// Enforces MaxMembersPerFace by keeping the first 4000 edges in list order, so which
        /// members survive depends on the order the pattern produced them in, not on their
        /// position. A null list, or one at or under the limit, comes back as the same instance
        /// with capped false; otherwise GetRange returns a new list.
        /// </summary>
        public static List<Tuple<XYZ, XYZ>> CapEdges(List<Tuple<XYZ, XYZ>> edges, out bool capped)
        {
            capped = false;
            if (edges == null || edges.Count <= MaxMembersPerFace) return edges;
            capped = true;
            return edges.GetRange(0, MaxMembersPerFace);
        }

        /// <summary>
        /// Evaluates the face at (uDivs+1) × (vDivs+1) evenly spaced parameters over its UV
        /// bounding box; grid[i] holds the points of the i-th constant-U line in increasing V. Both
        /// counts must be at least 1 because each is a divisor. The positions come from the
        /// parameter box, not from the trimmed outline.
        /// </summary>
        public static List<List<XYZ>> GenerateUvGrid(Face face, int uDivs, int vDivs)
        {
            var bb = face.GetBoundingBox();
            double uMin = bb.Min.U, uMax = bb.Max.U, vMin = bb.Min.V, vMax = bb.Max.V;
            var grid = new List<List<XYZ>>();
            for (int i = 0; i <= uDivs; i++)
            {
                var spine = new List<XYZ>();
                // Example: uMin 0, uMax 10 and uDivs 4 give u = 0, 2.5, 5, 7.5 and 10.
                double u = uMin + (uMax - uMin) * i / uDivs;
                for (int j = 0; j <= vDivs; j++)
                {
                    double v = vMin + (vMax - vMin) * j / vDivs;
                    spine.Add(face.Evaluate(new UV(u, v)));
                }
                grid.Add(spine);
            }
            return grid;
        }

        /// <summary>
        /// Plain rectangular grid linking every pair of neighbours along U and along V. A grid of
        /// uDivs × vDivs cells gives uDivs(vDivs+1) + (uDivs+1)vDivs members, 12 for 2 × 2. The
        /// grid needs uDivs+1 rows of vDivs+1 points, as GenerateUvGrid makes with the same counts.
        /// </summary>
        public static List<Tuple<XYZ, XYZ>> QuadPattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            // Writing through the EdgeKey dictionary makes a repeated segment overwrite its
            // earlier entry instead of adding a second member.
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int i = 0; i <= uDivs; i++)
            {
                for (int j = 0; j <= vDivs; j++)
                {
                    // The i < uDivs and j < vDivs guards keep the last row and column from
                    // reaching past the grid.
                    if (i < uDivs)
                    {
                        var k = EdgeKey(grid[i][j], grid[i + 1][j]);
                        edges[k] = Tuple.Create(grid[i][j], grid[i + 1][j]);
                    }
                    if (j < vDivs)
                    {
                        var k = EdgeKey(grid[i][j], grid[i][j + 1]);
                        edges[k] = Tuple.Create(grid[i][j], grid[i][j + 1]);
                    }
                }
            }
            return edges.Values.ToList();
        }

        /// <summary>
        /// Quad grid plus one diagonal per cell, always from (i, j) to (i+1, j+1), so every cell
        /// splits the same way; 2 × 2 cells give 12 + 4 = 16 members. GetTriangularFacesFromQuads
        /// splits panels along the same diagonal.
        /// </summary>
        public static List<Tuple<XYZ, XYZ>> TriangularPattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int i = 0; i <= uDivs; i++)
            {
                for (int j = 0; j <= vDivs; j++)
                {
                    if (i < uDivs)
                    {
                        var k = EdgeKey(grid[i][j], grid[i + 1][j]);
                        edges[k] = Tuple.Create(grid[i][j], grid[i + 1][j]);
                    }
                    if (j < vDivs)
                    {
                        var k = EdgeKey(grid[i][j], grid[i][j + 1]);
                        edges[k] = Tuple.Create(grid[i][j], grid[i][j + 1]);
                    }
                }
            }
            for (int i = 0; i < uDivs; i++)
            {
                for (int j = 0; j < vDivs; j++)
                {
                    var k = EdgeKey(grid[i][j], grid[i + 1][j + 1]);
                    edges[k] = Tuple.Create(grid[i][j], grid[i + 1][j + 1]);
                }
            }
            return edges.Values.ToList();
        }

        /// <summary>
        /// Double-layer frame. The grid is the top layer, a bottom layer is made by moving each
        /// node layerHeightFt against the face normal at its own parameter, and the two are joined
        /// by verticals and by two diagonals per cell. A single 1 × 1 cell yields 4 top, 4 bottom,
        /// 4 vertical and 2 diagonal members, 14 in all.
        /// </summary>
        public static List<Tuple<XYZ, XYZ>> SpaceFramePattern(List<List<XYZ>> grid, int uDivs, int vDivs, Face face, double layerHeightFt)
        {
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            var bb = face.GetBoundingBox();
            for (int i = 0; i <= uDivs; i++)
            {
                for (int j = 0; j <= vDivs; j++)
                {
                    if (i < uDivs)
                    {
                        var k = EdgeKey(grid[i][j], grid[i + 1][j]);
                        edges[k] = Tuple.Create(grid[i][j], grid[i + 1][j]);
                    }
                    if (j < vDivs)
                    {
                        var k = EdgeKey(grid[i][j], grid[i][j + 1]);
                        edges[k] = Tuple.Create(grid[i][j], grid[i][j + 1]);
                    }
                }
            }
            var bottomSpine = new List<List<XYZ>>();
            for (int i = 0; i <= uDivs; i++)
            {
                var rowBottom = new List<XYZ>();
                // This repeats GenerateUvGrid's parameter formula so each normal is taken at the
                // parameter where grid[i][j] was evaluated; a grid built with other counts or from
                // another face would pair nodes with the wrong normals.
                double u = bb.Min.U + (bb.Max.U - bb.Min.U) * i / uDivs;
                for (int j = 0; j <= vDivs; j++)
                {
                    double v = bb.Min.V + (bb.Max.V - bb.Min.V) * j / vDivs;
                    var normal = face.ComputeNormal(new UV(u, v));
                    var topPt = grid[i][j];
                    // Subtracting the normal puts the bottom layer on the side opposite the
                    // normal; a negative layerHeightFt puts it on the normal side.
                    rowBottom.Add(new XYZ(topPt.X - normal.X * layerHeightFt, topPt.Y - normal.Y * layerHeightFt, topPt.Z - normal.Z * layerHeightFt));
                }
                bottomSpine.Add(rowBottom);
            }
            // The bottom layer gets the same U and V lines as the top.
            for (int i = 0; i <= uDivs; i++)
            {
                for (int j = 0; j <= vDivs; j++)
                {
                    if (i < uDivs)
                    {
                        var k = EdgeKey(bottomSpine[i][j], bottomSpine[i + 1][j]);
                        edges[k] = Tuple.Create(bottomSpine[i][j], bottomSpine[i + 1][j]);
                    }
                    if (j < vDivs)
                    {
                        var k = EdgeKey(bottomSpine[i][j], bottomSpine[i][j + 1]);
                        edges[k] = Tuple.Create(bottomSpine[i][j], bottomSpine[i][j + 1]);
                    }
                }
            }
            for (int i = 0; i <= uDivs; i++)
            {
                for (int j = 0; j <= vDivs; j++)
                {
                    // Verticals join each top node to its own bottom copy.
                    var k = EdgeKey(grid[i][j], bottomSpine[i][j]);
                    edges[k] = Tuple.Create(grid[i][j], bottomSpine[i][j]);
                }
            }
            for (int i = 0; i < uDivs; i++)
            {
                for (int j = 0; j < vDivs; j++)
                {
                    // Each cell gets two web diagonals from a top corner down to the diagonally
                    // opposite bottom corner, one in each direction, so they cross between the
                    // layers.
                    var k1 = EdgeKey(grid[i][j], bottomSpine[i + 1][j + 1]);
                    edges[k1] = Tuple.Create(grid[i][j], bottomSpine[i + 1][j + 1]);
                    var k2 = EdgeKey(grid[i + 1][j], bottomSpine[i][j + 1]);
                    edges[k2] = Tuple.Create(grid[i + 1][j], bottomSpine[i][j + 1]);
                }
            }
            return edges.Values.ToList();
        }

        /// <summary>
        /// Diamond lattice: both diagonals of every cell, while U and V grid lines are kept only on
        /// the four borders (j = 0 and vDivs, i = 0 and uDivs) to close the net. No interior grid
        /// line becomes a member.
        /// </summary>
        public static List<Tuple<XYZ, XYZ>> DiamondPattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int i = 0; i < uDivs; i++)
            {
                for (int j = 0; j < vDivs; j++)
                {
                    var k1 = EdgeKey(grid[i][j], grid[i + 1][j + 1]);
                    edges[k1] = Tuple.Create(grid[i][j], grid[i + 1][j + 1]);
                    var k2 = EdgeKey(grid[i + 1][j], grid[i][j + 1]);
                    edges[k2] = Tuple.Create(grid[i + 1][j], grid[i][j + 1]);
                }
            }
            // Borders along U at the first and last V index.
            for (int i = 0; i < uDivs; i++)
            {
                var k1 = EdgeKey(grid[i][0], grid[i + 1][0]);
                edges[k1] = Tuple.Create(grid[i][0], grid[i + 1][0]);
                var k2 = EdgeKey(grid[i][vDivs], grid[i + 1][vDivs]);
                edges[k2] = Tuple.Create(grid[i][vDivs], grid[i + 1][vDivs]);
            }
            // Borders along V at the first and last U index.
            for (int j = 0; j < vDivs; j++)
            {
                var k1 = EdgeKey(grid[0][j], grid[0][j + 1]);
                edges[k1] = Tuple.Create(grid[0][j], grid[0][j + 1]);
                var k2 = EdgeKey(grid[uDivs][j], grid[uDivs][j + 1]);
                edges[k2] = Tuple.Create(grid[uDivs][j], grid[uDivs][j + 1]);
            }
            return edges.Values.ToList();
        }

        /// <summary>
        /// Full quad grid with both diagonals in every cell; 2 × 2 cells give 12 + 8 = 20 members.
        /// The two diagonals cross at the cell centre without a node there.
        /// </summary>
        public static List<Tuple<XYZ, XYZ>> CrossBracePattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int i = 0; i <= uDivs; i++)
            {
                for (int j = 0; j <= vDivs; j++)
                {
                    if (i < uDivs)
                    {
                        var k = EdgeKey(grid[i][j], grid[i + 1][j]);
                        edges[k] = Tuple.Create(grid[i][j], grid[i + 1][j]);
                    }
                    if (j < vDivs)
                    {
                        var k = EdgeKey(grid[i][j], grid[i][j + 1]);
                        edges[k] = Tuple.Create(grid[i][j], grid[i][j + 1]);
                    }
                }
            }
            for (int i = 0; i < uDivs; i++)
            {
                for (int j = 0; j < vDivs; j++)
                {
                    var k1 = EdgeKey(grid[i][j], grid[i + 1][j + 1]);
                    edges[k1] = Tuple.Create(grid[i][j], grid[i + 1][j + 1]);
                    var k2 = EdgeKey(grid[i + 1][j], grid[i][j + 1]);
                    edges[k2] = Tuple.Create(grid[i + 1][j], grid[i][j + 1]);
                }
            }
            return edges.Values.ToList();
        }

        /// <summary>
        /// Dispatches by exact string equality against PatternNames, so a name's position in that
        /// array decides which generator runs, and an unknown or null name falls back to the quad
        /// grid. Only the space-frame, hex and Voronoi branches use the face, and only the space
        /// frame uses layerHeightFt, which defaults to 3 ft.
        /// </summary>
        public static List<Tuple<XYZ, XYZ>> GeneratePattern(string patternName, List<List<XYZ>> grid, int uDivs, int vDivs, Face face, double layerHeightFt = 3.0)
        {
            if (patternName == PatternNames[0]) return QuadPattern(grid, uDivs, vDivs);
            if (patternName == PatternNames[1]) return TriangularPattern(grid, uDivs, vDivs);
            if (patternName == PatternNames[3]) return SpaceFramePattern(grid, uDivs, vDivs, face, layerHeightFt);
            if (patternName == PatternNames[4]) return DiamondPattern(grid, uDivs, vDivs);
            if (patternName == PatternNames[8]) return CrossBracePattern(grid, uDivs, vDivs);
            // Index 2 and index 5 share HexTilingPattern; index 5 passes a tenth of the counts by
            // integer division with a floor of 2, so uDivs 25 becomes 2 and 35 becomes 3.
            if (patternName == PatternNames[2]) return HexTilingPattern(grid, uDivs, vDivs, face);
            if (patternName == PatternNames[5]) return HexTilingPattern(grid, Math.Max(2, uDivs / 10), Math.Max(2, vDivs / 10), face);
            // Voronoi takes no grid and places its own sites in the face's UV box.
            if (patternName == PatternNames[7]) return VoronoiPattern(face, uDivs, vDivs);
            if (patternName == PatternNames[6]) return IslamicStarPattern(grid, uDivs, vDivs);
            if (patternName == PatternNames[9]) return HerringbonePattern(grid, uDivs, vDivs);
            if (patternName == PatternNames[10]) return RadialFanPattern(grid, uDivs, vDivs);
            if (patternName == PatternNames[11]) return RibbedDomePattern(grid, uDivs, vDivs);
            if (patternName == PatternNames[12]) return SchwedlerDomePattern(grid, uDivs, vDivs);
            if (patternName == PatternNames[13]) return LamellaPattern(grid, uDivs, vDivs);
            if (patternName == PatternNames[14]) return GeodesicPattern(grid, uDivs, vDivs);
            if (patternName == PatternNames[15]) return ThreeWayPattern(grid, uDivs, vDivs);
            return QuadPattern(grid, uDivs, vDivs);
        }

        /// <summary>
        /// Maps UV-plane Voronoi segments onto the face. Each endpoint is clamped into the UV box
        /// before Evaluate, so circumcentres outside the box are pulled onto its border. Points are
        /// cached by UV rounded to 8 decimals, so segments that meet at one Voronoi vertex reuse
        /// one XYZ and deduplicate cleanly through EdgeKey.
        /// </summary>
        static List<Tuple<XYZ, XYZ>> VoronoiPattern(Face face, int uDivs, int vDivs)
        {
            var bb = face.GetBoundingBox();
            double uMin = bb.Min.U, uMax = bb.Max.U, vMin = bb.Min.V, vMax = bb.Max.V;
            var segs = ComputeVoronoiSegmentsUv(uMin, uMax, vMin, vMax, uDivs, vDivs);
            // A too-small box or an empty triangulation gives no segments and therefore no
            // members.
            if (segs.Count == 0) return new List<Tuple<XYZ, XYZ>>();

            var pointCache = new Dictionary<Tuple<double, double>, XYZ>();
            XYZ Eval(double u, double v)
            {
                u = Math.Max(uMin, Math.Min(uMax, u));
                v = Math.Max(vMin, Math.Min(vMax, v));
                var key = Tuple.Create(Math.Round(u, 8), Math.Round(v, 8));
                if (!pointCache.TryGetValue(key, out var p))
                {
                    p = face.Evaluate(new UV(u, v));
                    pointCache[key] = p;
                }
                return p;
            }
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            foreach (var (u0, v0, u1, v1) in segs)
            {
                var p0 = Eval(u0, v0);
                var p1 = Eval(u1, v1);
                edges[EdgeKey(p0, p1)] = Tuple.Create(p0, p1);
            }
            return edges.Values.ToList();
        }

        /// <summary>UV 平面向量叉积 z（2D 朝向）；为真表示 ABC 逆时针。</summary>
        static bool UvCCW(UvSite a, UvSite b, UvSite c)
            => (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U) > 1e-20;

        /// <summary>点 p 是否严格位于三角形 abc 的外接圆内（基于行列式）。</summary>
        static bool InCircumcircle(UvSite p, UvSite a, UvSite b, UvSite c)
        {
            // The determinant test below is written for counter-clockwise triangles, so a triangle
            // that is not counter-clockwise is tested again with b and c swapped.
            if (!UvCCW(a, b, c)) return InCircumcircle(p, a, c, b);
            // Coordinates are shifted so p is the origin. Example: a(0,0), b(2,0), c(0,2) and
            // p(1,1) give det = 0 − 2·(−2) + 2·2 = 8 > 0, so p is inside; it is in fact the centre
            // of that circle of radius √2.
            double ax = a.U - p.U, ay = a.V - p.V;
            double bx = b.U - p.U, by = b.V - p.V;
            double cx = c.U - p.U, cy = c.V - p.V;
            // 行列式 > 0 当且仅当 ABC 逆时针且 P 严格在外接圆内
            double det = (ax * ax + ay * ay) * (bx * cy - by * cx)
                       - (bx * bx + by * by) * (ax * cy - ay * cx)
                       + (cx * cx + cy * cy) * (ax * by - ay * bx);
            return det > 0;
        }

        /// <summary>求三角形 abc 外接圆圆心 (cu, cv)；退化返回 false。</summary>
        static bool TryCircumcenter(UvSite a, UvSite b, UvSite c, out double cu, out double cv)
        {
            // d equals four times the signed area of abc and is zero for collinear points.
            // Example: a(0,0), b(2,0), c(0,2) give d = 8, a2 = 0, b2 = c2 = 4, so cu = (4·2)/8 = 1
            // and cv = (4·2)/8 = 1, the centre (1,1).
            double d = 2.0 * (a.U * (b.V - c.V) + b.U * (c.V - a.V) + c.U * (a.V - b.V));
            if (Math.Abs(d) < 1e-20) { cu = cv = 0; return false; }
            double a2 = a.U * a.U + a.V * a.V;
            double b2 = b.U * b.U + b.V * b.V;
            double c2 = c.U * c.U + c.V * c.V;
            cu = (a2 * (b.V - c.V) + b2 * (c.V - a.V) + c2 * (a.V - b.V)) / d;
            cv = (a2 * (c.U - b.U) + b2 * (a.U - c.U) + c2 * (b.U - a.U)) / d;
            return true;
        }

        /// <summary>把三角形索引按 CCW 顺序写回（保证外接圆测试一致性）。</summary>
        static (int, int, int) OrientTriangle(int p, int i, int j, List<UvSite> pts)
            => UvCCW(pts[p], pts[i], pts[j]) ? (p, i, j) : (p, j, i);

        /// <summary>提取空洞边界边：被恰好一个三角形持有的边。</summary>
        static List<(int, int)> BoundaryEdgesFromTris(List<(int, int, int)> tris)
        {
            // Counts each undirected edge over the given triangles; the edges owned by exactly one
            // triangle form the outline of the cavity. Example: bad triangles (0,1,2) and (1,3,2)
            // share 1–2, which counts 2 and is dropped, leaving 0–1, 0–2, 1–3 and 2–3. Edges come
            // back as (low, high) pairs without their orientation, so callers orient the new
            // triangles themselves.
            var edgeCount = new Dictionary<(int, int), int>();
            void AddEdge(int i, int j)
            {
                if (i == j) return;
                var k = i < j ? (i, j) : (j, i);
                // GetValueOrDefault gives 0 the first time an edge is seen.
                edgeCount[k] = edgeCount.GetValueOrDefault(k) + 1;
            }
            foreach (var t in tris) { AddEdge(t.Item1, t.Item2); AddEdge(t.Item2, t.Item3); AddEdge(t.Item3, t.Item1); }
            return edgeCount.Where(kv => kv.Value == 1).Select(kv => kv.Key).ToList();
        }

        /// <summary>
        /// 完整 Bowyer–Watson 增量 Delaunay 三角剖分（UV 平面）。
        /// 前 siteCount 个点为真实站点，最后 3 个为超大包络三角的虚拟顶点。
        /// </summary>
        static List<(int, int, int)> BowyerWatsonDelaunay(List<UvSite> pts, int siteCount, Random rnd)
        {
            // Starts from one enclosing triangle over indices n, n+1 and n+2 and inserts the real
            // sites in an order shuffled by rnd, so the result depends on the generator's state.
            // For each site, every triangle whose circumcircle strictly contains it is removed and
            // the cavity outline is fanned to the site; a site that no circumcircle contains is
            // not inserted. Each pass scans all triangles, so the cost grows roughly with the
            // square of the site count.
            int n = siteCount;
            int A = n, B = n + 1, C = n + 2;
            var tris = new List<(int, int, int)> { OrientTriangle(A, B, C, pts) };

            foreach (int i in Enumerable.Range(0, n).OrderBy(_ => rnd.Next()).ToList())
            {
                var bad = new List<(int, int, int)>();
                foreach (var t in tris)
                    if (InCircumcircle(pts[i], pts[t.Item1], pts[t.Item2], pts[t.Item3]))
                        bad.Add(t);
                if (bad.Count == 0) continue;
                // Remove deletes the first tuple equal to the bad triangle.
                foreach (var b in bad) tris.Remove(b);
                foreach (var (eI, eJ) in BoundaryEdgesFromTris(bad))
                {
                    int eK = eI, eM = eJ;
                    // OrientTriangle keeps the new site first and orders the other two
                    // counter-clockwise, so each stored triangle passes UvCCW.
                    tris.Add(OrientTriangle(i, eK, eM, pts));
                }
            }
            // Triangles that use an enclosing vertex are dropped, leaving only triangles among
            // real sites.
            tris.RemoveAll(t => t.Item1 >= n || t.Item2 >= n || t.Item3 >= n);
            return tris;
        }

        /// <summary>
        /// A plain 2D point in face parameter space.
        /// </summary>
        struct UvSite { public double U; public double V; }

        /// <summary>
        /// Builds Voronoi edges in the UV box from a Delaunay triangulation of random sites: each
        /// triangle's circumcentre is a Voronoi vertex, and each Delaunay edge shared by two
        /// triangles becomes a segment between their circumcentres. Hull edges, owned by one
        /// triangle, would need unbounded rays and are skipped, so the outer cells stay open.
        /// </summary>
        static List<(double u0, double v0, double u1, double v1)> ComputeVoronoiSegmentsUv(
            double uMin, double uMax, double vMin, double vMax, int uDivs, int vDivs)
        {
            const double MarginFrac = 0.03;
            // Site count is uDivs·vDivs clamped to [4, 120], counts below 1 treated as 1: 10 × 10
            // gives 100 sites, 20 × 20 gives 120 and 1 × 1 gives 4.
            int siteCap = Math.Max(4, Math.Min(Math.Max(uDivs, 1) * Math.Max(vDivs, 1), 120));

            // Sites stay 3% of each extent away from the box edges; a box with no positive room
            // left inside those margins gives no segments.
            double margin = (uMax - uMin) * MarginFrac;
            double marginV = (vMax - vMin) * MarginFrac;
            if (uMax - uMin - 2 * margin <= 1e-9 || vMax - vMin - 2 * marginV <= 1e-9)
                return new List<(double, double, double, double)>();
            // The generator is seeded only through FaceUvBoundary.StableSeed from the division
            // counts, and it also drives the insertion shuffle, so the output depends on the
            // counts and the box through that seed.
            var rnd = new Random(FaceUvBoundary.StableSeed(uDivs, vDivs));

            // 站点（n 个）+ 超大包络三角虚拟顶点（3 个）
            var pts = new List<UvSite>(siteCap + 3);
            // Each site is uniform within the inner box; nothing prevents two sites from landing
            // close together.
            for (int i = 0; i < siteCap; i++)
            {
                pts.Add(new UvSite
                {
                    U = uMin + margin + rnd.NextDouble() * (uMax - uMin - 2 * margin),
                    V = vMin + marginV + rnd.NextDouble() * (vMax - vMin - 2 * marginV)
                });
            }
            double du = uMax - uMin, dv = vMax - vMin;
            // The enclosing triangle must contain every site with room to spare. span is 20 × the
            // larger extent, so a 10 × 4 box gives span 200 and vertices at (cx − 600, cy − 200),
            // (cx + 600, cy − 200) and (cx, cy + 600).
            double span = Math.Max(du, dv) * 20.0;
            double cx = (uMin + uMax) * 0.5, cy = (vMin + vMax) * 0.5;
            pts.Add(new UvSite { U = cx - 3 * span, V = cy - span });
            pts.Add(new UvSite { U = cx + 3 * span, V = cy - span });
            pts.Add(new UvSite { U = cx, V = cy + 3 * span });

            // ---- Bowyer–Watson 增量剖分 ----
            var tris = BowyerWatsonDelaunay(pts, siteCap, rnd);
            if (tris.Count == 0) return new List<(double, double, double, double)>();

            // ---- Voronoi 共享边提取 ----
            // 每个三角外接圆圆心 V(t)；相邻两三角共享边 (d1,d2) 恰好对应
            // Voronoi 边 V(t1)–V(t2)，依此枚举全部真实 Voronoi 边。
            var ccMap = new Dictionary<int, (double u, double v)>();
            // Collinear triangles get no entry in ccMap, and any edge that touches one is skipped
            // below.
            for (int i = 0; i < tris.Count; i++)
            {
                var t = tris[i];
                if (TryCircumcenter(pts[t.Item1], pts[t.Item2], pts[t.Item3], out var ccu, out var ccv))
                    ccMap[i] = (ccu, ccv);
            }

            // Maps each undirected edge to the triangles that use it; after triangulation a list
            // holds one triangle on the hull and two inside.
            var edgeToTris = new Dictionary<(int, int), List<int>>();
            void AddEdgeMap(int ae, int af, int triIdx)
            {
                var k = ae < af ? (ae, af) : (af, ae);
                if (!edgeToTris.TryGetValue(k, out var list)) { list = new List<int>(); edgeToTris[k] = list; }
                list.Add(triIdx);
            }
            for (int i = 0; i < tris.Count; i++)
            {
                var t = tris[i];
                AddEdgeMap(t.Item1, t.Item2, i);
                AddEdgeMap(t.Item2, t.Item3, i);
                AddEdgeMap(t.Item3, t.Item1, i);
            }

            // 过滤超长边（顶点无穷远时圆心会飞出场外）
            double len = Math.Sqrt(du * du + dv * dv);
            // Circumcentres of thin hull triangles can lie far outside the box, so segments longer
            // than four box diagonals are dropped; a 3 × 4 box has diagonal 5 and limit 20.
            // Squared lengths are compared to avoid a square root.
            double maxLen = len * 4.0;
            var segs = new List<(double, double, double, double)>();
            foreach (var kv in edgeToTris)
            {
                // Only edges shared by exactly two triangles produce a segment.
                if (kv.Value.Count != 2) continue;
                int t0 = kv.Value[0], t1 = kv.Value[1];
                if (!ccMap.TryGetValue(t0, out var c0) || !ccMap.TryGetValue(t1, out var c1)) continue;
                double ddu = c1.u - c0.u, ddv = c1.v - c0.v;
                if (ddu * ddu + ddv * ddv > maxLen * maxLen) continue;
                segs.Add((c0.u, c0.v, c1.u, c1.v));
            }
            return segs;
        }

        /// <summary>
        /// Lays hexagons of one circumradius r in UV, with a corner pointing along +U, and maps
        /// their corners onto the face. r is the smaller of the two radii that fit uSize columns
        /// across U and vSize rows up V, so cells keep a regular shape in parameter space. Columns
        /// step 1.5r apart with odd columns shifted half a row, and the loops run until a cell lies
        /// wholly past the far edge, so partial cells at the upper U and V limits are included and
        /// clamped onto the border by Eval.
        /// </summary>
        static List<Tuple<XYZ, XYZ>> HexTilingPattern(List<List<XYZ>> grid, int uDivs, int vDivs, Face face)
        {
            var bb = face.GetBoundingBox();
            double uMin = bb.Min.U, uMax = bb.Max.U, vMin = bb.Min.V, vMax = bb.Max.V;
            int uSize = Math.Max(uDivs, 2), vSize = Math.Max(vDivs, 2);
            // uSize columns span r(1.5·uSize + 0.5), so a 10-unit range with uSize 4 gives r = 10
            // / 6.5 ≈ 1.54. Each row takes √3·r, plus half a row for the shifted columns.
            double rU = (uMax - uMin) / (1.5 * uSize + 0.5);
            double rV = (vMax - vMin) / (Math.Sqrt(3) * vSize + Math.Sqrt(3) * 0.5);
            double r = Math.Min(rU, rV);
            double horizontalSpacing = 1.5 * r;
            double verticalSpacing = Math.Sqrt(3) * r;
            var pointCache = new Dictionary<Tuple<double, double>, XYZ>();
            // Same clamp and rounded-UV cache as in VoronoiPattern. Neighbouring hexes compute a
            // shared corner from different centres, and the 8-decimal key lands both on one XYZ,
            // so the shared side is stored once.
            XYZ Eval(double u, double v)
            {
                u = Math.Max(uMin, Math.Min(uMax, u));
                v = Math.Max(vMin, Math.Min(vMax, v));
                var key = Tuple.Create(Math.Round(u, 8), Math.Round(v, 8));
                if (!pointCache.TryGetValue(key, out var p))
                {
                    p = face.Evaluate(new UV(u, v));
                    pointCache[key] = p;
                }
                return p;
            }
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int colIdx = 0; ; colIdx++)
            {
                double uC = uMin + r + colIdx * horizontalSpacing;
                // Columns stop once the cell's leftmost point passes uMax, rows once the cell's
                // lower edge passes vMax.
                if (uC - r > uMax) break;
                for (int rowIdx = 0; ; rowIdx++)
                {
                    double cx = uC;
                    double cy = vMin + verticalSpacing * 0.5 + rowIdx * verticalSpacing;
                    if (colIdx % 2 == 1) cy += verticalSpacing * 0.5;
                    if (cy - verticalSpacing * 0.5 > vMax) break;
                    var verts = new List<XYZ>();
                    for (int k = 0; k < 6; k++)
                    {
                        // Corners at 0°, 60° … 300° around the centre in UV.
                        double angle = Math.PI / 3.0 * k;
                        verts.Add(Eval(cx + r * Math.Cos(angle), cy + r * Math.Sin(angle)));
                    }
                    for (int k = 0; k < 6; k++)
                    {
                        var a = verts[k];
                        var b = verts[(k + 1) % 6];
                        edges[EdgeKey(a, b)] = Tuple.Create(a, b);
                    }
                }
            }
            return edges.Values.ToList();
        }

        /// <summary>
        /// Straight-line interpolation in model space: t = 0 gives a and t = 1 gives b. Points
        /// between curved-face nodes lie on the chord, not on the face.
        /// </summary>
        static XYZ Lerp(XYZ a, XYZ b, double t)
        {
            return new XYZ(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        }

        /// <summary>
        /// For each cell, marks the two third-points of every side, joins the eight in order into
        /// an octagon that cuts across each corner, and ties each third-point back to its nearer
        /// corner. Adjacent cells compute the same third-points on their shared side from opposite
        /// ends, so the side segments and corner ties match up to rounding and collapse to one
        /// entry through EdgeKey.
        /// </summary>
        static List<Tuple<XYZ, XYZ>> IslamicStarPattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int i = 0; i < uDivs; i++)
            {
                for (int j = 0; j < vDivs; j++)
                {
                    var p1 = grid[i][j];
                    var p2 = grid[i + 1][j];
                    var p3 = grid[i + 1][j + 1];
                    var p4 = grid[i][j + 1];
                    // Example: with p1 at 0 and p2 at 3 along a side, s1 sits at 1 and s2 at 2.
                    var s1 = Lerp(p1, p2, 1.0 / 3.0);
                    var s2 = Lerp(p1, p2, 2.0 / 3.0);
                    var s3 = Lerp(p2, p3, 1.0 / 3.0);
                    var s4 = Lerp(p2, p3, 2.0 / 3.0);
                    var s5 = Lerp(p3, p4, 1.0 / 3.0);
                    var s6 = Lerp(p3, p4, 2.0 / 3.0);
                    var s7 = Lerp(p4, p1, 1.0 / 3.0);
                    var s8 = Lerp(p4, p1, 2.0 / 3.0);
                    var pts = new[] { s1, s2, s3, s4, s5, s6, s7, s8 };
                    // Consecutive points alternate between lying on one side (s1–s2) and crossing
                    // a corner (s2–s3), which gives the octagon.
                    for (int a = 0; a < 8; a++)
                    {
                        var b = pts[a];
                        var c = pts[(a + 1) % 8];
                        edges[EdgeKey(b, c)] = Tuple.Create(b, c);
                    }
                    // Each corner gets two ties, one from each side that meets there; corner p2,
                    // for instance, connects to s2 and s3.
                    var connections = new[] {
                        Tuple.Create(s1, p1), Tuple.Create(s2, p2),
                        Tuple.Create(s3, p2), Tuple.Create(s4, p3),
                        Tuple.Create(s5, p3), Tuple.Create(s6, p4),
                        Tuple.Create(s7, p4), Tuple.Create(s8, p1)
                    };
                    foreach (var (a, b) in connections)
                        edges[EdgeKey(a, b)] = Tuple.Create(a, b);
                }
            }
            return edges.Values.ToList();
        }

        /// <summary>
        /// Each cell gets one diagonal and one V-direction side, mirrored between even and odd
        /// columns so the diagonals form chevrons; then every U-direction grid line is added. Even
        /// column i uses its own side i and odd column i uses side i+1, so V members appear only on
        /// even grid columns: with uDivs 3 they lie on columns 0 and 2, and column 3 has none.
        /// </summary>
        static List<Tuple<XYZ, XYZ>> HerringbonePattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int i = 0; i < uDivs; i++)
            {
                for (int j = 0; j < vDivs; j++)
                {
                    if (i % 2 == 0)
                    {
                        var k1 = EdgeKey(grid[i][j], grid[i + 1][j + 1]);
                        edges[k1] = Tuple.Create(grid[i][j], grid[i + 1][j + 1]);
                        var k2 = EdgeKey(grid[i][j], grid[i][j + 1]);
                        edges[k2] = Tuple.Create(grid[i][j], grid[i][j + 1]);
                    }
                    else
                    {
                        var k1 = EdgeKey(grid[i + 1][j], grid[i][j + 1]);
                        edges[k1] = Tuple.Create(grid[i + 1][j], grid[i][j + 1]);
                        var k2 = EdgeKey(grid[i + 1][j], grid[i + 1][j + 1]);
                        edges[k2] = Tuple.Create(grid[i + 1][j], grid[i + 1][j + 1]);
                    }
                }
            }
            // U-direction lines on every V index, 0 through vDivs.
            for (int i = 0; i < uDivs; i++)
            {
                for (int j = 0; j <= vDivs; j++)
                {
                    var k = EdgeKey(grid[i][j], grid[i + 1][j]);
                    edges[k] = Tuple.Create(grid[i][j], grid[i + 1][j]);
                }
            }
            return edges.Values.ToList();
        }

        /// <summary>
        /// Full quad grid plus one diagonal per cell whose direction alternates by (i + j) parity
        /// in a checkerboard. Cell (0,0) runs (0,0)–(1,1) and cell (1,0) runs (2,0)–(1,1), so four
        /// diagonals meet at every other interior node.
        /// </summary>
        static List<Tuple<XYZ, XYZ>> RadialFanPattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int j = 0; j <= vDivs; j++)
            {
                for (int i = 0; i < uDivs; i++)
                {
                    var k = EdgeKey(grid[i][j], grid[i + 1][j]);
                    edges[k] = Tuple.Create(grid[i][j], grid[i + 1][j]);
                }
            }
            for (int i = 0; i <= uDivs; i++)
            {
                for (int j = 0; j < vDivs; j++)
                {
                    var k = EdgeKey(grid[i][j], grid[i][j + 1]);
                    edges[k] = Tuple.Create(grid[i][j], grid[i][j + 1]);
                }
            }
            for (int i = 0; i < uDivs; i++)
            {
                for (int j = 0; j < vDivs; j++)
                {
                    if ((i + j) % 2 == 0)
                    {
                        var k = EdgeKey(grid[i][j], grid[i + 1][j + 1]);
                        edges[k] = Tuple.Create(grid[i][j], grid[i + 1][j + 1]);
                    }
                    else
                    {
                        var k = EdgeKey(grid[i + 1][j], grid[i][j + 1]);
                        edges[k] = Tuple.Create(grid[i + 1][j], grid[i][j + 1]);
                    }
                }
            }
            return edges.Values.ToList();
        }

        /// <summary>
        /// Chord midpoint in model space, not projected back onto the face.
        /// </summary>
        static XYZ Mid(XYZ a, XYZ b) => new XYZ((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0, (a.Z + b.Z) / 2.0);

        /// <summary>
        /// Refines the grid to twice the divisions in each direction, filling new slots with
        /// midpoints of neighbouring nodes and each cell centre with the midpoint of its two
        /// diagonal midpoints, then emits plain U and V lines on the finer grid. A 1 × 1 input thus
        /// becomes a 2 × 2 grid with 12 members. The added nodes lie on chords, so on a curved face
        /// they sit slightly off the surface.
        /// </summary>
        static List<Tuple<XYZ, XYZ>> RibbedDomePattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            // P is indexed in half steps: P[2i, 2j] = grid[i][j], and odd indices hold the
            // inserted points.
            int U = 2 * uDivs, V = 2 * vDivs;
            var P = new XYZ[U + 1, V + 1];
            for (int i = 0; i <= uDivs; i++)
                for (int j = 0; j <= vDivs; j++)
                    P[2 * i, 2 * j] = grid[i][j];
            // Midpoints along V, on original U lines.
            for (int i = 0; i <= uDivs; i++)
                for (int j = 0; j < vDivs; j++)
                    P[2 * i, 2 * j + 1] = Mid(grid[i][j], grid[i][j + 1]);
            // Midpoints along U, on original V lines.
            for (int i = 0; i < uDivs; i++)
                for (int j = 0; j <= vDivs; j++)
                    P[2 * i + 1, 2 * j] = Mid(grid[i][j], grid[i + 1][j]);
            // Cell centres: the mean of the two diagonal midpoints, which for a non-planar cell is
            // the average of its four corners.
            for (int i = 0; i < uDivs; i++)
                for (int j = 0; j < vDivs; j++)
                    P[2 * i + 1, 2 * j + 1] = Mid(Mid(grid[i][j], grid[i + 1][j + 1]), Mid(grid[i + 1][j], grid[i][j + 1]));
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int j = 0; j <= V; j++)
                for (int i = 0; i < U; i++)
                    if (P[i, j] != null && P[i + 1, j] != null)
                        edges[EdgeKey(P[i, j], P[i + 1, j])] = Tuple.Create(P[i, j], P[i + 1, j]);
            for (int i = 0; i <= U; i++)
                for (int j = 0; j < V; j++)
                    if (P[i, j] != null && P[i, j + 1] != null)
                        edges[EdgeKey(P[i, j], P[i, j + 1])] = Tuple.Create(P[i, j], P[i, j + 1]);
            return edges.Values.ToList();
        }

        /// <summary>
        /// Full quad grid plus a single (i, j)–(i+1, j+1) diagonal per cell, all running the same
        /// way.
        /// </summary>
        static List<Tuple<XYZ, XYZ>> SchwedlerDomePattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int j = 0; j <= vDivs; j++)
                for (int i = 0; i < uDivs; i++)
                {
                    var k = EdgeKey(grid[i][j], grid[i + 1][j]);
                    edges[k] = Tuple.Create(grid[i][j], grid[i + 1][j]);
                }
            for (int i = 0; i <= uDivs; i++)
                for (int j = 0; j < vDivs; j++)
                {
                    var k = EdgeKey(grid[i][j], grid[i][j + 1]);
                    edges[k] = Tuple.Create(grid[i][j], grid[i][j + 1]);
                }
            for (int i = 0; i < uDivs; i++)
                for (int j = 0; j < vDivs; j++)
                {
                    var k = EdgeKey(grid[i][j], grid[i + 1][j + 1]);
                    edges[k] = Tuple.Create(grid[i][j], grid[i + 1][j + 1]);
                }
            return edges.Values.ToList();
        }

        /// <summary>
        /// On the doubled grid, each sub-cell gets one diagonal whose direction alternates by (i +
        /// j) parity, so the diagonals meet in diamonds around every other node; U and V lines are
        /// kept only along the outer border to close the net.
        /// </summary>
        static List<Tuple<XYZ, XYZ>> LamellaPattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            int U = 2 * uDivs, V = 2 * vDivs;
            var P = new XYZ[U + 1, V + 1];
            for (int i = 0; i <= uDivs; i++)
                for (int j = 0; j <= vDivs; j++)
                    P[2 * i, 2 * j] = grid[i][j];
            for (int i = 0; i <= uDivs; i++)
                for (int j = 0; j < vDivs; j++)
                    P[2 * i, 2 * j + 1] = Mid(grid[i][j], grid[i][j + 1]);
            for (int i = 0; i < uDivs; i++)
                for (int j = 0; j <= vDivs; j++)
                    P[2 * i + 1, 2 * j] = Mid(grid[i][j], grid[i + 1][j]);
            for (int i = 0; i < uDivs; i++)
                for (int j = 0; j < vDivs; j++)
                    P[2 * i + 1, 2 * j + 1] = Mid(Mid(grid[i][j], grid[i + 1][j + 1]), Mid(grid[i + 1][j], grid[i][j + 1]));
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int i = 0; i < U; i++)
                for (int j = 0; j < V; j++)
                {
                    var p0 = P[i, j];
                    var p1 = P[i + 1, j + 1];
                    var p2 = P[i + 1, j];
                    var p3 = P[i, j + 1];
                    if (p0 == null || p1 == null || p2 == null || p3 == null) continue;
                    // Even-parity sub-cells take the (i, j)–(i+1, j+1) diagonal, odd ones the
                    // (i+1, j)–(i, j+1) diagonal.
                    if ((i + j) % 2 == 0)
                        edges[EdgeKey(p0, p1)] = Tuple.Create(p0, p1);
                    else
                        edges[EdgeKey(p2, p3)] = Tuple.Create(p2, p3);
                }
            // Border lines along U at V index 0 and V.
            for (int i = 0; i < U; i++)
            {
                if (P[i, 0] != null && P[i + 1, 0] != null) edges[EdgeKey(P[i, 0], P[i + 1, 0])] = Tuple.Create(P[i, 0], P[i + 1, 0]);
                if (P[i, V] != null && P[i + 1, V] != null) edges[EdgeKey(P[i, V], P[i + 1, V])] = Tuple.Create(P[i, V], P[i + 1, V]);
            }
            // Border lines along V at U index 0 and U.
            for (int j = 0; j < V; j++)
            {
                if (P[0, j] != null && P[0, j + 1] != null) edges[EdgeKey(P[0, j], P[0, j + 1])] = Tuple.Create(P[0, j], P[0, j + 1]);
                if (P[U, j] != null && P[U, j + 1] != null) edges[EdgeKey(P[U, j], P[U, j + 1])] = Tuple.Create(P[U, j], P[U, j + 1]);
            }
            return edges.Values.ToList();
        }

        /// <summary>
        /// Splits every cell into four triangles that share the cell centre c and adds their sides:
        /// the four cell sides plus four spokes to c, 8 members for a 1 × 1 grid. SubdivideTri
        /// splits a triangle into four at its side midpoints per level of depth; with depth 0, as
        /// passed here, it adds just the triangle's three sides.
        /// </summary>
        static List<Tuple<XYZ, XYZ>> GeodesicPattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            void Add(XYZ a, XYZ b) => edges[EdgeKey(a, b)] = Tuple.Create(a, b);
            void SubdivideTri(XYZ p0, XYZ p1, XYZ p2, int depth)
            {
                if (depth <= 0)
                {
                    Add(p0, p1); Add(p1, p2); Add(p2, p0);
                    return;
                }
                var m01 = Mid(p0, p1);
                var m12 = Mid(p1, p2);
                var m20 = Mid(p2, p0);
                SubdivideTri(p0, m01, m20, depth - 1);
                SubdivideTri(m01, p1, m12, depth - 1);
                SubdivideTri(m20, m12, p2, depth - 1);
                SubdivideTri(m01, m12, m20, depth - 1);
            }
            for (int i = 0; i < uDivs; i++)
                for (int j = 0; j < vDivs; j++)
                {
                    var p0 = grid[i][j];
                    var p1 = grid[i + 1][j];
                    var p2 = grid[i][j + 1];
                    var p3 = grid[i + 1][j + 1];
                    // The centre is the mean of the two diagonal midpoints, so it lies on the
                    // chords, not on the face.
                    var c = Mid(Mid(p0, p3), Mid(p1, p2));
                    SubdivideTri(p0, p1, c, 0);
                    SubdivideTri(p1, p3, c, 0);
                    SubdivideTri(p3, p2, c, 0);
                    SubdivideTri(p2, p0, c, 0);
                }
            return edges.Values.ToList();
        }

        /// <summary>
        /// On the doubled grid, adds every V-direction line and both diagonals of every sub-cell;
        /// no U-direction lines are added, so the three member directions are V and the two
        /// diagonals.
        /// </summary>
        static List<Tuple<XYZ, XYZ>> ThreeWayPattern(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            int U = 2 * uDivs, V = 2 * vDivs;
            var P = new XYZ[U + 1, V + 1];
            for (int i = 0; i <= uDivs; i++)
                for (int j = 0; j <= vDivs; j++)
                    P[2 * i, 2 * j] = grid[i][j];
            for (int i = 0; i <= uDivs; i++)
                for (int j = 0; j < vDivs; j++)
                    P[2 * i, 2 * j + 1] = Mid(grid[i][j], grid[i][j + 1]);
            for (int i = 0; i < uDivs; i++)
                for (int j = 0; j <= vDivs; j++)
                    P[2 * i + 1, 2 * j] = Mid(grid[i][j], grid[i + 1][j]);
            for (int i = 0; i < uDivs; i++)
                for (int j = 0; j < vDivs; j++)
                    P[2 * i + 1, 2 * j + 1] = Mid(Mid(grid[i][j], grid[i + 1][j + 1]), Mid(grid[i + 1][j], grid[i][j + 1]));
            var edges = new Dictionary<string, Tuple<XYZ, XYZ>>();
            for (int i = 0; i <= U; i++)
                for (int j = 0; j < V; j++)
                    if (P[i, j] != null && P[i, j + 1] != null)
                        edges[EdgeKey(P[i, j], P[i, j + 1])] = Tuple.Create(P[i, j], P[i, j + 1]);
            for (int i = 0; i < U; i++)
                for (int j = 0; j < V; j++)
                    if (P[i, j] != null && P[i + 1, j + 1] != null)
                        edges[EdgeKey(P[i, j], P[i + 1, j + 1])] = Tuple.Create(P[i, j], P[i + 1, j + 1]);
            for (int i = 0; i < U; i++)
                for (int j = 0; j < V; j++)
                    if (P[i + 1, j] != null && P[i, j + 1] != null)
                        edges[EdgeKey(P[i + 1, j], P[i, j + 1])] = Tuple.Create(P[i + 1, j], P[i, j + 1]);
            return edges.Values.ToList();
        }

        /// <summary>
        /// Snaps endpoints onto shared node objects and removes zero-length and repeated members,
        /// keeping first occurrences in input order. Canon first looks up the point's 5-decimal
        /// key; on a miss it scans every stored node for one closer than tolerance (0.001 ft by
        /// default, about 0.3 mm) and maps the new key to it. That scan makes the cleanup quadratic
        /// in the number of distinct nodes.
        /// </summary>
        public static List<Tuple<XYZ, XYZ>> CleanupNodes(List<Tuple<XYZ, XYZ>> edges, double tolerance = 0.001)
        {
            var ptMap = new Dictionary<string, XYZ>();
            XYZ Canon(XYZ pt)
            {
                var key = $"{Math.Round(pt.X, 5)},{Math.Round(pt.Y, 5)},{Math.Round(pt.Z, 5)}";
                if (ptMap.TryGetValue(key, out var existing)) return existing;
                // The first stored node that enumeration finds within tolerance wins, so a point
                // near two distinct nodes joins whichever comes up first.
                foreach (var ec in ptMap.Values)
                    if (pt.DistanceTo(ec) < tolerance) { ptMap[key] = ec; return ec; }
                ptMap[key] = pt;
                return pt;
            }
            var seenKeys = new HashSet<string>();
            var cleaned = new List<Tuple<XYZ, XYZ>>();
            foreach (var (src, dst) in edges)
            {
                var p1 = Canon(src);
                var p2 = Canon(dst);
                // An edge whose snapped ends are closer than tolerance is dropped.
                if (p1.DistanceTo(p2) < tolerance) continue;
                var ek = EdgeKey(p1, p2);
                // Two edges that snap onto the same pair of nodes, in either direction, are kept
                // once.
                if (seenKeys.Contains(ek)) continue;
                seenKeys.Add(ek);
                cleaned.Add(Tuple.Create(p1, p2));
            }
            return cleaned;
        }

        /// <summary>
        /// Creates one Generic Model DirectShape per edge, a round tube when profileType equals
        /// PixyStrings.Circular and a rectangular bar otherwise, and returns how many were made.
        /// Edges too short to build count 0, and an exception on one edge is swallowed so the rest
        /// are still built. As with any Revit element creation, the caller must hold an open
        /// transaction on doc.
        /// </summary>
        public static int CreateMembers(Document doc, List<Tuple<XYZ, XYZ>> edges, double widthFt, double depthFt,
            double offsetFt, string profileType, double radiusFt,
            ElementId materialId, Face face, string tag = null)
        {
            var catId = new ElementId(BuiltInCategory.OST_GenericModel);
            int created = 0;
            foreach (var (p1, p2) in edges)
            {
                try
                {
                    // 杆件为沿直线的实体挤出：矩形截面或圆管截面。
                    if (profileType == PixyStrings.Circular)
                        created += CreateMemberCircular(doc, p1, p2, radiusFt, catId, materialId, offsetFt, face, tag);
                    else
                        created += CreateMemberRectangular(doc, p1, p2, widthFt, depthFt, catId, materialId, offsetFt, face, tag);
                }
                catch { /* 跳过单杆失败 */ }
            }
            return created;
        }

        // ================================================================
        // DirectShape 构件（偏移 + 挤出）
        // ================================================================

        static XYZ GetOffsetPoint(Face face, XYZ pt, double offsetFt)
        {
            // Moves a point offsetFt along the face normal at the point's projection; a negative
            // offset moves it against the normal. Offsets under 1e-9 ft return the input point
            // itself.
            if (Math.Abs(offsetFt) < 1e-9) return pt;
            try
            {
                var ir = face.Project(pt);
                if (ir != null)
                {
                    var normal = face.ComputeNormal(ir.UVPoint);
                    return pt + normal * offsetFt;
                }
            }
            catch { }
            // When the projection is null or throws, which includes a null face, the point is
            // raised offsetFt along global Z instead.
            return new XYZ(pt.X, pt.Y, pt.Z + offsetFt);
        }

        /// <summary>
        /// 构造杆件坐标系：X=弦向主轴；有面时参考方向取面法线（更接近 V 向的杆取法线×主轴），
        /// 无面时取 Z（主轴近竖直时取 Y）。
        /// </summary>
        static (double dist, Transform tf) EdgeToTransformFace(XYZ p1, XYZ p2, Face face)
        {
            // Builds a right-handed frame with origin p1 and X running toward p2, and returns it
            // with the length; lengths under 0.001 ft give (0, null), which the builders treat as
            // nothing to create. With a face, a member closer to the V derivative than to U takes
            // n × axis as reference, otherwise the normal. Working through Y = ref × axis, members
            // along U get Z near the normal and Y in the surface, while members along V get Y near
            // −normal, so their section turns a quarter turn.
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y, dz = p2.Z - p1.Z;
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (length < 0.001) return (0.0, null);
            var axis = new XYZ(dx / length, dy / length, dz / length);

            XYZ zRef = XYZ.BasisZ;
            if (face != null)
            {
                try
                {
                    // The face is sampled at the member's midpoint, so on a curved face the frame
                    // follows the surface there rather than at either end.
                    var mid = p1 + axis * (length * 0.5);
                    var ir = face.Project(mid);
                    if (ir != null)
                    {
                        var n = face.ComputeNormal(ir.UVPoint);
                        var deriv = face.ComputeDerivatives(ir.UVPoint);
                        var du = deriv.BasisX.Normalize();
                        var dv = deriv.BasisY.Normalize();
                        // Derivatives are normalized first so the comparison measures direction
                        // only, not how fast the parameter moves.
                        if (Math.Abs(axis.DotProduct(dv)) > Math.Abs(axis.DotProduct(du)))
                            zRef = n.CrossProduct(axis).Normalize();
                        else
                            zRef = n;
                    }
                }
                catch { }
            }
            else if (Math.Abs(axis.DotProduct(zRef)) > 0.95)
            {
                // Without a face, a member within about 18° of vertical (|cos| above 0.95)
                // switches its reference to Y so the cross product below does not collapse.
                zRef = XYZ.BasisY;
            }

            // When the projection fails with a face present, zRef stays Z without the
            // near-vertical check, and the fallbacks below rebuild Y if the cross product
            // vanishes.
            var yAxis = zRef.CrossProduct(axis).Normalize();
            // If the reference is parallel to the bar, the cross product vanishes, so Y, and then
            // Z, is used to rebuild the frame.
            if (yAxis.GetLength() < 0.001) yAxis = XYZ.BasisY.CrossProduct(axis).Normalize();
            if (yAxis.GetLength() < 0.001) yAxis = XYZ.BasisZ.CrossProduct(axis).Normalize();
            // axis and yAxis are perpendicular unit vectors, so zAxis is already unit length up to
            // rounding.
            var zAxis = axis.CrossProduct(yAxis).Normalize();

            var tf = Transform.Identity;
            tf.BasisX = axis; tf.BasisY = yAxis; tf.BasisZ = zAxis; tf.Origin = p1;
            return (length, tf);
        }

        /// <summary>
        /// Offsets both ends, then extrudes a widthFt × depthFt rectangle centred on the origin
        /// along +Z by the member length and maps it onto the member frame. The remap sends local X
        /// to frame Y, local Y to frame Z and the extrusion to the member axis, so width lies along
        /// frame Y, depth along frame Z and the bar runs from p1 to p2. Members shorter than 0.001
        /// ft after offsetting return null.
        /// </summary>
        static Solid BuildMemberRectangularSolid(XYZ p1, XYZ p2, double widthFt, double depthFt,
            double offsetFt, Face face, ElementId materialId = null)
        {
            // Each end uses the normal at its own projection, so on a curved face the bar is the
            // chord between two offset points rather than a parallel shift of the original chord.
            p1 = GetOffsetPoint(face, p1, offsetFt);
            p2 = GetOffsetPoint(face, p2, offsetFt);
            var (dist, tf) = EdgeToTransformFace(p1, p2, face);
            if (dist < 0.001) return null;
            double halfW = widthFt / 2.0, halfD = depthFt / 2.0;
            var rect = new CurveLoop();
            rect.Append(Line.CreateBound(new XYZ(-halfW, -halfD, 0), new XYZ(halfW, -halfD, 0)));
            rect.Append(Line.CreateBound(new XYZ(halfW, -halfD, 0), new XYZ(halfW, halfD, 0)));
            rect.Append(Line.CreateBound(new XYZ(halfW, halfD, 0), new XYZ(-halfW, halfD, 0)));
            rect.Append(Line.CreateBound(new XYZ(-halfW, halfD, 0), new XYZ(-halfW, -halfD, 0)));
            var profile = new List<CurveLoop> { rect };
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(profile, XYZ.BasisZ, dist,
                new SolidOptions(materialId ?? ElementId.InvalidElementId, ElementId.InvalidElementId));
            var localTf = Transform.Identity;
            // Local Z becomes the member axis so the extrusion along +Z runs from p1 toward p2.
            localTf.BasisX = tf.BasisY; localTf.BasisY = tf.BasisZ; localTf.BasisZ = tf.BasisX;
            localTf.Origin = p1;
            return SolidUtils.CreateTransformed(solid, localTf);
        }

        /// <summary>
        /// Offsets both ends, then extrudes a circle of radiusFt, lying in the plane through the
        /// origin normal to X, along X by the member length. The frame is applied unchanged, since
        /// local X already is the extrusion direction. Members shorter than 0.001 ft after
        /// offsetting return null.
        /// </summary>
        static Solid BuildMemberCircularSolid(XYZ p1, XYZ p2, double radiusFt, double offsetFt,
            Face face, ElementId materialId = null)
        {
            p1 = GetOffsetPoint(face, p1, offsetFt);
            p2 = GetOffsetPoint(face, p2, offsetFt);
            var (dist, tf) = EdgeToTransformFace(p1, p2, face);
            if (dist < 0.001) return null;
            var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisX, XYZ.Zero);
            // The circle is built from two half arcs joined into one closed loop.
            var arc1 = Arc.Create(plane, radiusFt, 0, Math.PI);
            var arc2 = Arc.Create(plane, radiusFt, Math.PI, 2 * Math.PI);
            var circle = new CurveLoop();
            circle.Append(arc1);
            circle.Append(arc2);
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { circle },
                XYZ.BasisX, dist,
                new SolidOptions(materialId ?? ElementId.InvalidElementId, ElementId.InvalidElementId));
            var localTf = Transform.Identity;
            localTf.BasisX = tf.BasisX; localTf.BasisY = tf.BasisY; localTf.BasisZ = tf.BasisZ;
            localTf.Origin = p1;
            return SolidUtils.CreateTransformed(solid, localTf);
        }

        /// <summary>
        /// Builds the offset bar and wraps it in a DirectShape named by tag, or "SpaceFrame_Member"
        /// when tag is null or empty; that name is what FindPreviousElements and the Remove methods
        /// later match. Returns 1 on success and 0 when the bar is too short; exceptions reach
        /// CreateMembers, which swallows them.
        /// </summary>
        static int CreateMemberRectangular(Document doc, XYZ p1, XYZ p2, double widthFt, double depthFt,
            ElementId catId, ElementId materialId, double offsetFt, Face face, string tag = null)
        {
            var solid = BuildMemberRectangularSolid(p1, p2, widthFt, depthFt, offsetFt, face, materialId);
            if (solid == null) return 0;
            var ds = DirectShape.CreateElement(doc, catId);
            ds.SetShape(new List<GeometryObject> { solid });
            ds.Name = string.IsNullOrEmpty(tag) ? "SpaceFrame_Member" : tag;
            if (Bim != null)
            {
                // The slot key uses the original, un-offset endpoints, so it does not change with
                // offsetFt, while the recorded Length is measured between the offset ends by
                // calling GetOffsetPoint again for each.
                var spec = Bim.Register(ds, PixyStrings.BimRoleMember, EdgeKey(p1, p2));
                spec.Variant = PixyStrings.Rectangular;
                spec.Length = GetOffsetPoint(face, p1, offsetFt).DistanceTo(GetOffsetPoint(face, p2, offsetFt));
                spec.Width = widthFt;
                spec.Depth = depthFt;
                // The type name carries the section in whole millimetres; a 0.5 × 1 ft bar gives
                // "152" and "305" (304.8 rounds to 305) on either side of the "x".
                spec.TypeName = PixyStrings.SpaceFrameRectPrefix + Mm(widthFt) + "x" + Mm(depthFt) + PixyStrings.SpaceFrameMmSuffix;
            }
            return 1;
        }

        /// <summary>
        /// Same steps as the rectangular case with a round section; the record stores both diameter
        /// and radius, and the type name uses the diameter in millimetres, so radius 0.25 ft gives
        /// "152".
        /// </summary>
        static int CreateMemberCircular(Document doc, XYZ p1, XYZ p2, double radiusFt,
            ElementId catId, ElementId materialId, double offsetFt, Face face, string tag = null)
        {
            var solid = BuildMemberCircularSolid(p1, p2, radiusFt, offsetFt, face, materialId);
            if (solid == null) return 0;
            var ds = DirectShape.CreateElement(doc, catId);
            ds.SetShape(new List<GeometryObject> { solid });
            ds.Name = string.IsNullOrEmpty(tag) ? "SpaceFrame_Member" : tag;
            if (Bim != null)
            {
                var spec = Bim.Register(ds, PixyStrings.BimRoleMember, EdgeKey(p1, p2));
                spec.Variant = PixyStrings.Circular;
                spec.Length = GetOffsetPoint(face, p1, offsetFt).DistanceTo(GetOffsetPoint(face, p2, offsetFt));
                spec.Diameter = radiusFt * 2;
                spec.Radius = radiusFt;
                spec.TypeName = PixyStrings.SpaceFrameCylPrefix + Mm(radiusFt * 2) + PixyStrings.SpaceFrameMmSuffix;
            }
            return 1;
        }

        // ================================================================
        // 节点生成（球 / 圆柱）
        // ================================================================

        public static List<XYZ> GetUniqueVertices(List<Tuple<XYZ, XYZ>> edges, double tolerance = 0.001)
        {
            // Collects the distinct nodes of an edge list in first-seen order, snapping each
            // endpoint with the same key-then-tolerance rule as CleanupNodes, including its linear
            // scan per new point.
            var ptMap = new Dictionary<string, XYZ>();
            XYZ Canon(XYZ pt)
            {
                var key = $"{Math.Round(pt.X, 5)},{Math.Round(pt.Y, 5)},{Math.Round(pt.Z, 5)}";
                if (ptMap.TryGetValue(key, out var existing)) return existing;
                foreach (var ec in ptMap.Values)
                    if (pt.DistanceTo(ec) < tolerance) { ptMap[key] = ec; return ec; }
                ptMap[key] = pt;
                return pt;
            }
            var seenKeys = new HashSet<string>();
            var vertices = new List<XYZ>();
            foreach (var (p1, p2) in edges)
            {
                foreach (var raw in new[] { p1, p2 })
                {
                    var pt = Canon(raw);
                    // The seen-set key comes from the snapped point, not the raw one, so every
                    // point merged into one node adds that node only once.
                    var key = $"{Math.Round(pt.X, 5)},{Math.Round(pt.Y, 5)},{Math.Round(pt.Z, 5)}";
                    if (seenKeys.Contains(key)) continue;
                    seenKeys.Add(key);
                    vertices.Add(pt);
                }
            }
            return vertices;
        }

        /// <summary>
        /// Places one node solid at each distinct vertex, shifted by the same offset as the
        /// members: a sphere when profileType equals PixyStrings.Circular, otherwise a short
        /// cylinder. Projecting the un-offset point gives a tangent, the surface derivative with
        /// the smaller Z component; when projection fails, including for a null face, the defaults
        /// Z and X stay. Returns the number of nodes created, with failed nodes counting 0.
        /// </summary>
        public static int CreateMeroNodes(Document doc, List<Tuple<XYZ, XYZ>> edges,
            double radiusFt, double offsetFt, ElementId materialId, string profileType, Face face, string tag = null)
        {
            var vertices = GetUniqueVertices(edges);
            var catId = new ElementId(BuiltInCategory.OST_GenericModel);
            int created = 0;
            foreach (var raw in vertices)
            {
                var pt = raw;
                var offsetPt = GetOffsetPoint(face, pt, offsetFt);
                XYZ normal = XYZ.BasisZ, tangent = XYZ.BasisX;
                try
                {
                    var ir = face.Project(pt);
                    if (ir != null)
                    {
                        normal = face.ComputeNormal(ir.UVPoint);
                        var deriv = face.ComputeDerivatives(ir.UVPoint);
                        // Choosing the derivative with the smaller Z takes the flatter of the two
                        // surface directions, which sets the cylinder's orientation.
                        tangent = Math.Abs(deriv.BasisX.Z) < Math.Abs(deriv.BasisY.Z) ? deriv.BasisX : deriv.BasisY;
                    }
                }
                catch { }
                if (profileType == PixyStrings.Circular)
                    created += CreateSphereDirectShape(doc, offsetPt, radiusFt, catId, materialId, tag);
                else
                    created += CreateCylinderDirectShape(doc, offsetPt, radiusFt, catId, materialId, normal, tangent, tag);
            }
            return created;
        }

        /// <summary>
        /// Makes a cylinder of radius radiusFt and length 2·radiusFt centred on center, with its
        /// axis horizontal and perpendicular to the tangent flattened onto XY. Example: tangent
        /// (1,0,0) gives axis X × Z = (0,−1,0), frame X = Z × axis = (1,0,0) and frame Y = (0,0,1).
        /// Any exception yields null.
        /// </summary>
        static Solid BuildCylinderSolid(XYZ center, double radiusFt, XYZ tangent, ElementId materialId = null)
        {
            try
            {
                var tRaw = new XYZ(tangent.X, tangent.Y, 0);
                // A tangent with no horizontal part falls back to X so Normalize has a non-zero
                // vector to work on.
                if (tRaw.GetLength() < 0.001) tRaw = XYZ.BasisX;
                var t = tRaw.Normalize();
                var axis = t.CrossProduct(XYZ.BasisZ).Normalize();
                double height = radiusFt * 2;
                // The base circle sits at local z = −radiusFt and is extruded 2·radiusFt upward,
                // so the solid is centred on the origin before the transform.
                var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, -radiusFt));
                var arc1 = Arc.Create(plane, radiusFt, 0, Math.PI);
                var arc2 = Arc.Create(plane, radiusFt, Math.PI, 2 * Math.PI);
                var circle = new CurveLoop();
                circle.Append(arc1);
                circle.Append(arc2);
                var baseSolid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { circle },
                    XYZ.BasisZ, height,
                    new SolidOptions(materialId ?? ElementId.InvalidElementId, ElementId.InvalidElementId));
                var tf = Transform.Identity;
                tf.BasisZ = axis;
                tf.BasisX = (Math.Abs(axis.Z) < 0.999 ?
                    XYZ.BasisZ.CrossProduct(axis) : XYZ.BasisY.CrossProduct(axis)).Normalize();
                tf.BasisY = tf.BasisZ.CrossProduct(tf.BasisX).Normalize();
                tf.Origin = center;
                return SolidUtils.CreateTransformed(baseSolid, tf);
            }
            catch { return null; }
        }

        /// <summary>
        /// Revolves a closed profile one full turn about the frame's Z axis and then moves it to
        /// center; any exception yields null.
        /// </summary>
        static Solid BuildSphereSolid(XYZ center, double radiusFt, ElementId materialId = null)
        {
            try
            {
                // 球 = XZ 平面内的半圆弧绕 Z 轴旋转 360°。
                var plane = Plane.CreateByOriginAndBasis(XYZ.Zero, XYZ.BasisX, XYZ.BasisZ);
                // The half arc runs from (0,0,−r) through (r,0,0) to (0,0,r) in the plane spanned
                // by X and Z.
                var arc = Arc.Create(plane, radiusFt, -Math.PI / 2, Math.PI / 2);
                // The line runs from the arc's end back to its start along the Z axis, so arc and
                // line form one closed loop.
                var line = Line.CreateBound(arc.GetEndPoint(1), arc.GetEndPoint(0));
                var profile = new CurveLoop();
                profile.Append(arc);
                profile.Append(line);
                var solid = GeometryCreationUtilities.CreateRevolvedGeometry(
                    new Frame(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ),
                    new List<CurveLoop> { profile },
                    0, 2 * Math.PI,
                    new SolidOptions(materialId ?? ElementId.InvalidElementId, ElementId.InvalidElementId));
                var tf = Transform.Identity;
                tf.Origin = center;
                return SolidUtils.CreateTransformed(solid, tf);
            }
            catch { return null; }
        }

        /// <summary>
        /// 面板实体：四边形（或三角形）外轮廓沿其平面法向挤出。
        /// </summary>
        static Solid BuildPanelSolid(List<XYZ> facePts, double thicknessFt, ElementId materialId = null)
        {
            // Extrudes the polygon by thicknessFt along its normal, taken as (p1 − p0) × (p2 −
            // p0), so the panel grows toward the side the point order picks by the right-hand
            // rule. Fewer than three points, or a collinear first triple, gives null. The loop is
            // built from the points as given, so all of them should lie in that plane; any
            // exception from building the loop or the extrusion gives null.
            if (facePts == null || facePts.Count < 3) return null;
            try
            {
                var a = facePts[1] - facePts[0];
                var b = facePts[2] - facePts[0];
                var normal = a.CrossProduct(b);
                if (normal.GetLength() < 1e-9) return null;
                normal = normal.Normalize();
                var loop = new CurveLoop();
                for (int k = 0; k < facePts.Count; k++)
                {
                    var p = facePts[k];
                    var pn = facePts[(k + 1) % facePts.Count];
                    // Consecutive points within 1e-6 ft are skipped to keep zero-length lines out
                    // of the loop.
                    if (p.DistanceTo(pn) <= 1e-6) continue;
                    loop.Append(Line.CreateBound(p, pn));
                }
                var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, normal, thicknessFt,
                    new SolidOptions(materialId ?? ElementId.InvalidElementId, ElementId.InvalidElementId));
                return solid;
            }
            catch { return null; }
        }

        /// <summary>
        /// 预览实体集合：与产物同款几何（全长直挤出杆件 + 节点 + 面板）。
        /// </summary>
        public static List<Solid> BuildPreviewSolidsForFace(
            Face face,
            List<Tuple<XYZ, XYZ>> edges,
            List<List<XYZ>> grid,
            int uDivs, int vDivs,
            string pattern,
            double widthFt, double depthFt,
            double offsetFt,
            string profileType, double radiusFt,
            bool mero, double meroRadiusFt,
            bool panels, double panelThicknessFt)
        {
            // Returns the same member, node and panel solids the creation methods produce, without
            // creating elements and without materials. Members and nodes use the same offset rules
            // as CreateMembers and CreateMeroNodes, while panels are built straight on the grid
            // points with no offset. A null edge list returns an empty list even when panels are
            // requested.
            var solids = new List<Solid>();
            if (edges == null) return solids;

            foreach (var (p1, p2) in edges)
            {
                try
                {
                    Solid s = profileType == PixyStrings.Circular
                        ? BuildMemberCircularSolid(p1, p2, radiusFt, offsetFt, face)
                        : BuildMemberRectangularSolid(p1, p2, widthFt, depthFt, offsetFt, face);
                    if (s != null) solids.Add(s);
                }
                catch { /* 跳过失败的边 */ }
            }

            if (mero)
            {
                foreach (var raw in GetUniqueVertices(edges))
                {
                    // Nodes are placed at the offset point, while the tangent comes from
                    // projecting the un-offset point, as in CreateMeroNodes.
                    var pt = GetOffsetPoint(face, raw, offsetFt);
                    XYZ tangent = XYZ.BasisX;
                    try
                    {
                        var ir = face.Project(raw);
                        if (ir != null)
                        {
                            var deriv = face.ComputeDerivatives(ir.UVPoint);
                            tangent = Math.Abs(deriv.BasisX.Z) < Math.Abs(deriv.BasisY.Z) ? deriv.BasisX : deriv.BasisY;
                        }
                    }
                    catch { }
                    Solid s = profileType == PixyStrings.Circular
                        ? BuildSphereSolid(pt, meroRadiusFt)
                        : BuildCylinderSolid(pt, meroRadiusFt, tangent);
                    if (s != null) solids.Add(s);
                }
            }

            if (panels && grid != null && grid.Count > 0)
            {
                // Panels are triangles when the pattern name contains the given substring or
                // equals PixyStrings.PatternHex, and quads otherwise; CreatePanels uses the same
                // rule, so preview and output agree. Panels follow the grid cells, not the members
                // of the chosen pattern.
                var faces = pattern?.Contains("三角") == true || pattern == PixyStrings.PatternHex
                    ? GetTriangularFacesFromQuads(grid, uDivs, vDivs)
                    : GetQuadFaces(grid, uDivs, vDivs);
                foreach (var facePts in faces)
                {
                    var s = BuildPanelSolid(facePts, panelThicknessFt);
                    if (s != null) solids.Add(s);
                }
            }

            return solids;
        }

        /// <summary>
        /// Wraps a node cylinder in a DirectShape named by tag, or PixyStrings.SpaceFrameNodeCylTag
        /// when tag is null or empty, and registers it under PointKey of the offset centre. Returns
        /// 1 on success and 0 on a null solid or any exception.
        /// </summary>
        static int CreateCylinderDirectShape(Document doc, XYZ center, double radiusFt, ElementId catId, ElementId materialId, XYZ normal, XYZ tangent, string tag = null)
        {
            try
            {
                var solid = BuildCylinderSolid(center, radiusFt, tangent, materialId);
                if (solid == null) return 0;
                var ds = DirectShape.CreateElement(doc, catId);
                ds.SetShape(new List<GeometryObject> { solid });
                ds.Name = string.IsNullOrEmpty(tag) ? PixyStrings.SpaceFrameNodeCylTag : tag;
                if (Bim != null)
                {
                    var spec = Bim.Register(ds, PixyStrings.BimRoleNode, PointKey(center));
                    spec.Variant = PixyStrings.Rectangular;
                    spec.Height = radiusFt * 2;
                    spec.Diameter = radiusFt * 2;
                    spec.Radius = radiusFt;
                    spec.TypeName = PixyStrings.SpaceFrameNodeCylPrefix + Mm(radiusFt * 2) + PixyStrings.SpaceFrameMmSuffix;
                }
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Wraps a node sphere in a DirectShape named by tag, or
        /// PixyStrings.SpaceFrameNodeSphereTag when tag is null or empty, and registers it under
        /// PointKey of the offset centre. Returns 1 on success and 0 on a null solid or any
        /// exception.
        /// </summary>
        static int CreateSphereDirectShape(Document doc, XYZ center, double radiusFt, ElementId catId, ElementId materialId, string tag = null)
        {
            try
            {
                var solid = BuildSphereSolid(center, radiusFt, materialId);
                if (solid == null) return 0;
                var ds = DirectShape.CreateElement(doc, catId);
                ds.SetShape(new List<GeometryObject> { solid });
                ds.Name = string.IsNullOrEmpty(tag) ? PixyStrings.SpaceFrameNodeSphereTag : tag;
                if (Bim != null)
                {
                    var spec = Bim.Register(ds, PixyStrings.BimRoleNode, PointKey(center));
                    spec.Variant = PixyStrings.Circular;
                    spec.Diameter = radiusFt * 2;
                    spec.Radius = radiusFt;
                    spec.TypeName = PixyStrings.SpaceFrameNodeSphPrefix + Mm(radiusFt * 2) + PixyStrings.SpaceFrameMmSuffix;
                }
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>按名称中的标记清理上一次生成的 DirectShape（含节点）。</summary>
        public static void RemovePreviousSpaceFrame(Document doc, string tag)
        {
            // Deletes every DirectShape whose name contains tag as a substring, nodes and panels
            // included, so a tag contained in other tags also removes their elements. An empty tag
            // does nothing. Any exception, such as from calling Delete outside a transaction, is
            // swallowed and leaves the old elements in place.
            if (string.IsNullOrEmpty(tag)) return;
            try
            {
                var toDelete = new List<ElementId>();
                var existingDS = new FilteredElementCollector(doc)
                    .OfClass(typeof(DirectShape)).Cast<DirectShape>()
                    .Where(ds => ds.Name.Contains(tag))
                    .Select(ds => ds.Id);
                toDelete.AddRange(existingDS);
                if (toDelete.Count > 0) doc.Delete(toDelete);
            }
            catch { }
        }

        /// <summary>获取文档中所有材质（用于面板材质下拉）。</summary>
        public static List<Tuple<string, ElementId>> GetDocumentMaterials(Document doc)
        {
            // The first entry is the no-material choice paired with InvalidElementId, which the
            // solid builders take as no material; then each named Material follows in collector
            // order.
            var list = new List<Tuple<string, ElementId>> { Tuple.Create(PixyStrings.NoMaterial, ElementId.InvalidElementId) };
            foreach (Material mat in new FilteredElementCollector(doc).OfClass(typeof(Material)))
            {
                if (mat.Name != null) list.Add(Tuple.Create(mat.Name, mat.Id));
            }
            return list;
        }

        // ================================================================
        // 内置面板生成（DirectShape）
        // ================================================================

        public static void CreatePanels(Document doc, List<List<XYZ>> grid, int u, int v, string pattern,
            double thicknessFt, ElementId materialId, string tag)
        {
            // Creates one panel DirectShape per grid cell or half-cell, each named tag, or
            // "Facade_Panel" when tag is null. Failures per panel are swallowed and no count is
            // returned. Counts larger than the grid just produce fewer panels, because the face
            // builders skip cells past the grid.
            if (grid == null || grid.Count == 0) return;
            var faces = pattern?.Contains("三角") == true || pattern == PixyStrings.PatternHex
                ? GetTriangularFacesFromQuads(grid, u, v)
                : GetQuadFaces(grid, u, v);
            var catId = new ElementId(BuiltInCategory.OST_GenericModel);
            foreach (var facePts in faces)
            {
                try
                {
                    CreatePanelDirectShape(doc, facePts, thicknessFt, catId, materialId, tag);
                }
                catch { }
            }
        }

        /// <summary>
        /// Corners are listed (i,j), (i+1,j), (i+1,j+1), (i,j+1), walking around the cell so
        /// consecutive points share a side; this order sets the panel normal in BuildPanelSolid.
        /// </summary>
        static List<List<XYZ>> GetQuadFaces(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            var faces = new List<List<XYZ>>();
            for (int i = 0; i < uDivs; i++)
                for (int j = 0; j < vDivs; j++)
                {
                    // Cells past the grid are skipped instead of throwing. Row length is read from
                    // grid[i]; rows from GenerateUvGrid all hold vDivs+1 points.
                    if (i + 1 < grid.Count && j + 1 < grid[i].Count)
                        faces.Add(new List<XYZ>
                        {
                            grid[i][j], grid[i + 1][j], grid[i + 1][j + 1], grid[i][j + 1]
                        });
                }
            return faces;
        }

        /// <summary>
        /// Splits each cell along (i,j)–(i+1,j+1), the same diagonal as TriangularPattern and
        /// SchwedlerDomePattern. Both triangles keep the quad's cyclic corner order, so their
        /// normals point to the same side.
        /// </summary>
        static List<List<XYZ>> GetTriangularFacesFromQuads(List<List<XYZ>> grid, int uDivs, int vDivs)
        {
            var faces = new List<List<XYZ>>();
            for (int i = 0; i < uDivs; i++)
                for (int j = 0; j < vDivs; j++)
                {
                    if (i + 1 < grid.Count && j + 1 < grid[i].Count)
                    {
                        var p00 = grid[i][j];
                        var p10 = grid[i + 1][j];
                        var p11 = grid[i + 1][j + 1];
                        var p01 = grid[i][j + 1];
                        faces.Add(new List<XYZ> { p00, p10, p11 });
                        faces.Add(new List<XYZ> { p00, p11, p01 });
                    }
                }
            return faces;
        }

        /// <summary>
        /// Builds the panel with the material applied and registers it under the centroid of its
        /// corners, with the variant taken from the corner count. Unlike members and nodes, an
        /// empty-string tag is kept as the name; only null falls back to the default.
        /// </summary>
        static void CreatePanelDirectShape(Document doc, List<XYZ> facePts, double thicknessFt, ElementId catId,
            ElementId materialId, string tag)
        {
            var solid = BuildPanelSolid(facePts, thicknessFt, materialId);
            if (solid == null) return;

            var ds = DirectShape.CreateElement(doc, catId);
            ds.SetShape(new List<GeometryObject> { solid });
            ds.Name = tag ?? "Facade_Panel";
            if (Bim != null)
            {
                var c = new XYZ(facePts.Average(p => p.X), facePts.Average(p => p.Y), facePts.Average(p => p.Z));
                var spec = Bim.Register(ds, PixyStrings.BimRolePanel, PointKey(c));
                spec.Variant = facePts.Count == 3 ? PixyStrings.Triangular : PixyStrings.Quad;
                spec.Thickness = thicknessFt;
                // Thickness appears in whole millimetres; 0.1 ft gives 30.48, written as "30".
                spec.TypeName = PixyStrings.FacadePanelPrefix + Mm(thicknessFt) + PixyStrings.SpaceFrameMmSuffix;
            }
        }

        /// <summary>按名称中的标记查找上次生成的 DirectShape 元素。</summary>
        public static List<ElementId> FindPreviousElements(Document doc, List<string> tags)
        {
            // Collects ids of DirectShapes whose name contains any of the tags as a substring;
            // unnamed ones are skipped and a null or empty tag list returns an empty list. Nothing
            // is deleted here.
            var found = new List<ElementId>();
            if (tags == null || tags.Count == 0) return found;
            foreach (var ds in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>())
            {
                if (ds.Name != null && tags.Any(t => ds.Name.Contains(t)))
                    found.Add(ds.Id);
            }
            return found;
        }

        /// <summary>由稳定引用生成面标记（FNV-1a 哈希）。</summary>
        public static string BuildFaceTag(string stableReference)
        {
            // 32-bit FNV-1a over each UTF-16 character as two bytes, low then high, using the
            // usual FNV offset basis and prime; unchecked lets the multiply wrap modulo 2^32. The
            // result is "Pixy-" plus eight lowercase hex digits, so the same reference always
            // yields the same tag. A null or empty reference gives plain "Pixy", which is a prefix
            // of every tag built from a non-empty reference.
            if (string.IsNullOrEmpty(stableReference)) return "Pixy";
            unchecked
            {
                uint h = 2166136261u;
                foreach (char c in stableReference)
                {
                    // For a character below 256 the high byte is 0, so its second step only
                    // multiplies the hash.
                    h ^= (byte)(c & 0xFF);
                    h *= 16777619u;
                    h ^= (byte)(c >> 8);
                    h *= 16777619u;
                }
                return "Pixy-"+ h.ToString("x8");
            }
        }

        /// <summary>按名称中的标记删除已生成的元素（DirectShape）。</summary>
        public static void RemovePreviousElements(Document doc, List<string> tags)
        {
            // Same substring rule as FindPreviousElements, but all matches are deleted in one
            // call. There is no try/catch here, so an exception from the collector or from Delete
            // reaches the caller, unlike RemovePreviousSpaceFrame.
            if (tags == null || tags.Count == 0) return;
            var toDelete = new List<ElementId>();
            foreach (var ds in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>())
            {
                if (tags.Any(t => ds.Name.Contains(t)))
                    toDelete.Add(ds.Id);
            }
            if (toDelete.Count > 0) doc.Delete(toDelete);
        }

        // ----------------------------------------------------------------
        // 图案名称
        // ----------------------------------------------------------------
        public static readonly string[] PatternNames =
        {
            PixyStrings.Quad, PixyStrings.Triangular, PixyStrings.PatternHex, PixyStrings.SpaceFrame, PixyStrings.Diamond,
            PixyStrings.HexTiling, PixyStrings.IslamicStar, PixyStrings.Voronoi, PixyStrings.CrossBrace, PixyStrings.Herringbone,
            PixyStrings.RadialFan, PixyStrings.RibbedDome, PixyStrings.SchwedlerDome, PixyStrings.LamellaDome,
            PixyStrings.Geodesic, PixyStrings.ThreeWay
        };

        /// <summary>非泛型 BIM 侧车上下文(宿主 UniqueId + 接口键 + 版式摘要 + 材质)。</summary>
        internal sealed class SpaceFrameBimContext
        {
            /// <summary>
            /// Holds one run's identity inputs; each is set once here and is read-only afterwards.
            /// </summary>
            public SpaceFrameBimContext(BimRun run, string hostUniqueId, string faceKey, string layoutDigest, string pattern, ElementId materialId)
            {
                Run = run; HostUniqueId = hostUniqueId; FaceKey = faceKey;
                LayoutDigest = layoutDigest; Pattern = pattern; MaterialId = materialId;
            }
            public BimRun Run { get; }
            public string HostUniqueId { get; }
            public string FaceKey { get; }
            public string LayoutDigest { get; }
            public string Pattern { get; }
            public ElementId MaterialId { get; }

            /// <summary>
            /// Adds a record for the DirectShape's id and role to Run and gives it a logical key
            /// built from the fixed SpaceFrame name, host UniqueId, face key, layout digest, role
            /// and the caller's slot key. Only the slot key differs per element: members pass
            /// EdgeKey of their un-offset ends, nodes and panels a PointKey. The stored material is
            /// the context's MaterialId, not the one passed to the creation method.
            /// </summary>
            internal BimElementSpec Register(DirectShape ds, string role, string slotKey)
            {
                var spec = Run.Add(ds.Id, role);
                spec.LogicalKey = PixyIdentity.LogicalKey(PixyStrings.SpaceFrame, HostUniqueId, FaceKey, LayoutDigest, role, slotKey);
                spec.HostUniqueId = HostUniqueId;
                spec.MaterialId = MaterialId;
                // Face key and pattern are also attached as named values, and the spec is returned
                // so callers can fill in sizes and the type name.
                spec.With(PixyStrings.BimFaceKey, FaceKey).With("图案", Pattern);
                return spec;
            }
        }
    }
}
