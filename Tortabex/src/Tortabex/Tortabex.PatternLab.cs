using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.PatternLab;

namespace Tortabex
{
    public partial class PatternGenerator
    {
        // ---- surface lab frame ------
        internal static SurfaceLabFrame BuildSurfaceLabFrame(Face face)
        {
            var bb = face.GetBoundingBox();
            var f = new SurfaceLabFrame
            {
                Face = face,
                U0 = bb.Min.U, U1 = bb.Max.U,
                V0 = bb.Min.V, V1 = bb.Max.V
            };

            // arc-length sizing along each uv parameter line (64 segments)
            double Arc(bool alongU, double fixedParam)
            {
                double len = 0;
                XYZ prev = null;
                const int ARC_SEGMENTS = 64;
                // Sampling 65 points (64 chords) underestimates the length of a curved span
                // slightly; a flat span comes out exact.
                for (int i = 0; i <= ARC_SEGMENTS; i++)
                {
                    double t = i / (double)ARC_SEGMENTS;
                    var p_uv = alongU
                        ? new UV(f.U0 + t * (f.U1 - f.U0), fixedParam)
                        : new UV(fixedParam, f.V0 + t * (f.V1 - f.V0));
                    var p = face.Evaluate(p_uv);
                    if (prev != null) len += p.DistanceTo(prev);
                    prev = p;
                }
                return len;
            }

            var uvm = new UV((f.U0 + f.U1) / 2, (f.V0 + f.V1) / 2);
            var d = face.ComputeDerivatives(uvm);
            XYZ tu = d.BasisX, tv = d.BasisY, n = f.Normal(uvm);
            // When the normal is within about 25 degrees of vertical, world Z projects to almost
            // nothing on the tangent plane, so Y is used as the reference up instead.
            XYZ up = System.Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisY;
            var upProj = up - n * up.DotProduct(n);
            // If the projection still vanishes, Z is used as a fallback so the tangent comparisons
            // below always have a nonzero vector to work with.
            upProj = upProj.GetLength() > 1e-9 ? upProj.Normalize() : XYZ.BasisZ;
            // Swap is set when the u tangent lines up with up more closely than the v tangent
            // does, so the frame's vertical axis (H) tracks whichever parameter runs closest to
            // world up.
            f.Swap = System.Math.Abs(tu.DotProduct(upProj)) > System.Math.Abs(tv.DotProduct(upProj));
            XYZ sAxis = f.Swap ? tu : tv, tAxis = f.Swap ? tv : tu;
            // The flips make frame y increase upward and frame x run along up × n, so patterns
            // keep the same handedness however the face is parameterized.
            f.FlipY = sAxis.DotProduct(upProj) < 0;
            f.FlipX = tAxis.DotProduct(upProj.CrossProduct(n)) < 0;

            // Spans are measured only along the mid-parameter lines, so on a strongly non-uniform
            // surface W and H are the lengths at the centre, not the widest extent.
            double sSpan = Arc(true, uvm.V), tSpan = Arc(false, uvm.U);
            // The 0.1 ft floor keeps later divisions by W or H away from zero on a degenerate or
            // sliver face.
            f.W = System.Math.Max(0.1, f.Swap ? tSpan : sSpan);
            f.H = System.Math.Max(0.1, f.Swap ? sSpan : tSpan);

            // every edge loop in frame coordinates: the outer contour is picked
            // below, all other loops become openings.
            var loops = new List<List<V2>>();
            foreach (EdgeArray loop in face.EdgeLoops)
            {
                var pts = new List<V2>();
                // Each edge's uv points are built by one tessellation call and are then oriented
                // below; a face edge that yields fewer than two points cannot form part of a loop,
                // so the whole frame build stops with an exception.
                foreach (Edge e in loop)
                {
                    var uvs = e.TessellateOnFace(face).ToList();
                    if (uvs.Count < 2) throw new InvalidOperationException("An edge of the picked face could not be tessellated.");
                    // Orient each edge's tessellation along the curve that follows
                    // the face: bound curves by endpoint proximity, others by the
                    // edge's flip flag on the face.
                    var curve = e.AsCurveFollowingFace(face);
                    if (curve.IsBound)
                    {
                        var startP = curve.GetEndPoint(0);
                        if (startP.DistanceTo(face.Evaluate(uvs[uvs.Count - 1])) <
                            startP.DistanceTo(face.Evaluate(uvs[0]))) uvs.Reverse();
                    }
                    else if (e.IsFlippedOnFace(face)) uvs.Reverse();
                    // drop each edge's last point (it starts the next edge)
                    for (int i = 0; i < uvs.Count - 1; i++) pts.Add(f.FromUV(uvs[i]));
                }
                // Cleaning with a 0.005 tolerance drops near-duplicate points left where one
                // edge's end meets the next edge's start, so loops stay simple polygons for the
                // contour and opening tests.
                pts = Tortabex.PatternLab.Geo.Clean(pts, 0.005);
                loops.Add(pts);
            }
            // Whichever loop is chosen as the outer contour, every other loop is treated as an
            // opening, so a face with one loop gets no openings at all.
            int outerIndex = Tortabex.PatternLab.Geo.OuterContour(loops);
            f.Outer = loops[outerIndex];
            for (int i = 0; i < loops.Count; i++) if (i != outerIndex) f.Openings.Add(loops[i]);
            return f;
        }

        // ---- facet shells on the picked face via TessellatedShapeBuilder ----

        /// <summary>A solid-target builder (salvaging on failure) with one
        /// open connected face set.</summary>
        /// <returns>The builder, primed to build one shell piece.</returns>
        private static TessellatedShapeBuilder NewLabPieceBuilder()
        {
            var b = new TessellatedShapeBuilder { Target = TessellatedShapeBuilderTarget.Solid, Fallback = TessellatedShapeBuilderFallback.Salvage };
            b.OpenConnectedFaceSet(true);
            return b;
        }

        private static bool LabDegenerate(XYZ a, XYZ b, XYZ c)
        {
            return (b - a).CrossProduct(c - a).GetLength() < 1e-9;
        }

        /// <summary>Triangles are added as given; quads become two triangles on
        /// the 0-2 diagonal (0-1-2 / 0-2-3). Degenerate triangles are skipped.</summary>
        private static void LabFace(TessellatedShapeBuilder b, ElementId mat, params XYZ[] pts)
        {
            if (pts.Length == 3)
            {
                if (!LabDegenerate(pts[0], pts[1], pts[2])) b.AddFace(new TessellatedFace(pts.ToList(), mat));
            }
            else
            {
                if (!LabDegenerate(pts[0], pts[1], pts[2])) b.AddFace(new TessellatedFace(new List<XYZ> { pts[0], pts[1], pts[2] }, mat));
                if (!LabDegenerate(pts[0], pts[2], pts[3])) b.AddFace(new TessellatedFace(new List<XYZ> { pts[0], pts[2], pts[3] }, mat));
            }
        }

        /// <summary>Builds one lab shell (one connected chunk of the mesh) and
        /// collects its GeometryObjects; false if the build fails or is empty.</summary>
        private static bool AddLabShell(List<GeometryObject> geometry, PanelMesh mesh, int chunk,
            XYZ[] inner, XYZ[] outer, ElementId mat)
        {
            try
            {
                // outer and inner skin per triangle, then a side quad per
                // boundary edge of the chunk.
                var b = NewLabPieceBuilder();
                foreach (int ti in mesh.Chunks[chunk])
                {
                    int a = mesh.Tris[3 * ti], c = mesh.Tris[3 * ti + 1], d = mesh.Tris[3 * ti + 2];
                    LabFace(b, mat, outer[a], outer[c], outer[d]);
                    // The inner skin reverses the vertex order (a, d, c) so its normals face the
                    // opposite way from the outer skin and the shell can close.
                    LabFace(b, mat, inner[a], inner[d], inner[c]);
                }
                // ChunkEdges holds only the chunk's boundary edges; one side quad per edge seals
                // the gap between the two skins.
                foreach (var (a, c) in mesh.ChunkEdges[chunk])
                    LabFace(b, mat, inner[a], inner[c], outer[c], outer[a]);
                b.CloseConnectedFaceSet();
                b.Build();
                var go = b.GetBuildResult().GetGeometricalObjects();
                // An empty build result is reported as failure, the same as an exception, so
                // callers count the piece as skipped.
                if (go == null || go.Count == 0) return false;
                geometry.AddRange(go);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Inner/outer skin points along the face normal for a 2D
        /// panel vertex set: inner at the micro offset plus <paramref name="offset"/>,
        /// outer a further <paramref name="depth"/> out.</summary>
        private static (XYZ[] Inner, XYZ[] Outer) LabSkins(SurfaceLabFrame f, List<V2> verts, double offset, double depth)
        {
            var inner = new XYZ[verts.Count];
            var outer = new XYZ[verts.Count];
            for (int i = 0; i < verts.Count; i++)
            {
                var (p, n) = f.Sample(verts[i]);
                inner[i] = p + n * (LabSurfaceMicroOffset + offset);
                outer[i] = p + n * (LabSurfaceMicroOffset + offset + depth);
            }
            return (inner, outer);
        }

        /// <summary>Lab facet-size target (ft): the smallest radius of curvature
        /// sampled over a 5x5 grid of the frame gives a chord-based edge length,
        /// clamped to 0.3..1.0 ft (1.0 when no curvature is found).</summary>
        private static double LabFacetSize(SurfaceLabFrame f, double cellFt)
        {
            double worst = double.MaxValue;
            try
            {
                const int N = 4;
                for (int i = 0; i <= N; i++)
                for (int j = 0; j <= N; j++)
                {
                    // Samples sit at 10%, 30% … 90% of the frame, so they stay clear of the face
                    // boundary.
                    var p = new V2(f.W * (0.1 + 0.2 * i), f.H * (0.1 + 0.2 * j));
                    double step = System.Math.Min(f.W, f.H) * 0.02 + 0.05;
                    var (p0, n0) = f.Sample(p);
                    foreach (var ap in new[] { new V2(p.X + step, p.Y), new V2(p.X, p.Y + step) })
                    {
                        var (p1, n1) = f.Sample(ap);
                        double turn = n0.AngleTo(n1); // radians
                        double gap = p0.DistanceTo(p1);
                        // gap / turn estimates a radius of curvature. For example, a 0.1 ft step
                        // whose normal turns 0.05 rad gives a 2 ft radius.
                        if (turn > 1e-6 && gap > 1e-9) worst = System.Math.Min(worst, gap / turn);
                    }
                }
            }
            catch { }
            // sqrt(8·R·s) is the chord length whose sagitta is s = 0.0033 ft on radius R. With R =
            // 2 ft that gives about 0.23, which is then clamped up to 0.3 ft.
            double epsilon = worst == double.MaxValue ? 1.0
                : System.Math.Sqrt(8.0 * worst * 0.0033);
            return System.Math.Max(0.3, System.Math.Min(1.0, epsilon));
        }

        /// <summary>Project level elevations as frame t positions. Only faces
        /// whose center line rises by at least 70% of their height get lines;
        /// levels within 0.5 ft of the bottom or top are left out.</summary>
        private List<double> SurfaceLevelLines(SurfaceLabFrame f)
        {
            var lines = new List<double>();
            try
            {
                double cu = f.W / 2;
                double zLo = f.Face.Evaluate(f.ToUV(new V2(cu, 0))).Z;
                double zHi = f.Face.Evaluate(f.ToUV(new V2(cu, f.H))).Z;
                // A face whose centre line rises less than 70% of its frame height is not treated
                // as a wall, so it gets no level lines.
                if (System.Math.Abs(zHi - zLo) < f.H * 0.7) return lines; // not a rising face
                foreach (var lvl in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>())
                {
                    // This maps elevation linearly between the bottom and top of the centre line.
                    // For example, with zLo 0, zHi 10, H 10 and a level at 4, the line falls at t
                    // = 4.
                    double tL = (lvl.ProjectElevation - zLo) / (zHi - zLo) * f.H;
                    if (tL > 0.5 && tL < f.H - 0.5) lines.Add(tL);
                }
            }
            catch { }
            return lines;
        }

        /// <summary>2D layout of a face for previews: frame size, outer contour,
        /// openings, pattern cells and whether the cells are holes.</summary>
        internal (double W, double H, List<V2> Outer, List<List<V2>> Openings, List<List<V2>> Cells, bool Holes) ExplorerLayout(Face face, PatternOptions o)
        {
            if (DepthStyles.IsSoft(o.DepthStyle))
            {
                var (soft, softCells, _) = SoftCells(face, o);
                return (soft.W, soft.H, soft.Outer, soft.Openings, softCells, o.DepthStyle == "depth-style-placeholder");
            }
            var f = BuildSurfaceLabFrame(face);
            if (PatternLabCatalog.IsLab(o.PatternType))
            {
                var settings = MakeLabSettings(new LabFrame { W = f.W, H = f.H, Outer = f.Outer, Openings = f.Openings }, o);
                // The preview has no element context for a shadow field, so shadow-driven patterns
                // are refused rather than drawn wrong.
                if (settings.Driver == LabDriver.Shadows)
                    throw new InvalidOperationException("This pattern cannot be shown in the layout preview.");
                // Lower piece caps than the full build keep previews fast. The preview allows 4000
                // pieces and the real build 2500.
                settings.LowDetail = true; settings.MaxPieces = 4000;
                var lab = PatternLabEngine.Generate(settings);
                bool holes = lab.Holes.Count > 0;
                return (f.W, f.H, f.Outer, f.Openings, (holes ? lab.Holes : lab.Solids).Select(p => p.Pts).ToList(), holes);
            }
            var cells = ComputePatternPolygons(face, o)
                .Select(poly => poly.Select(uv => f.FromUV(uv)).ToList())
                .Where(p => p.Count >= 3)
                .ToList();
            return (f.W, f.H, f.Outer, f.Openings, cells, o.CreateHoles);
        }

        // ---- Pattern Library lab generation --------------------------------
        /// <summary>
        /// Builds a lab pattern on one picked face and writes its pieces;
        /// <paramref name="directShapeName"/> is passed on to the element writer.
        /// </summary>
        internal SurfacePatternResult GenerateLabSurfacePattern(Face face, PatternOptions o, string directShapeName)
        {
            var result = new SurfacePatternResult();
            var f = BuildSurfaceLabFrame(face);
            var settings = MakeLabSettings(new LabFrame { W = f.W, H = f.H, Outer = f.Outer, Openings = f.Openings }, o);
            settings.LowDetail = true; settings.MaxPieces = 2500; Output.Report.LowDetail = true;
            settings.FloorLines = SurfaceLevelLines(f); // project level elevations as lines
            if (settings.Driver == LabDriver.Shadows)
                settings.ShadowField = BuildShadowFieldSampled(f.W, f.H,
                    p => f.Sample(p),
                    o.Element, settings.CellFt);
            var lab = PatternLabEngine.Generate(settings);

            // Depths under 1 cm are raised to 1 cm before converting from cm to feet (÷ 30.48).
            double DepthFt(double cm) => System.Math.Max(1.0, cm) / 30.48;
            double sd = System.Math.Max(0.01, o.WallThickness);                 // solid-model depth knob
            double ld = DepthFt(o.LabDepthCm);                                  // lab relief cm -> ft
            bool shadow = o.PatternType == Tortabex.PatternLab.PatternLabCatalog.Jasper;
            double baseLayer = System.Math.Max(0.1, ld * 0.6);
            double tipLayer = System.Math.Max(0.15, ld * 0.5);
            var mat = o.MaterialId ?? ElementId.InvalidElementId;
            bool creaseLines = o.PatternType == Tortabex.PatternLab.PatternLabCatalog.Odonata;

            var geo = new List<GeometryObject>();
            double? openArea = null;

            // Holes: one pierced facet shell over the whole face; shadow-line
            // patterns lift it off the face by the base and tip layers.
            if (lab.Holes.Count > 0)
            {
                var voidList = lab.Holes.Select(h => h.Pts).ToList();
                // Crease-line patterns leave the face openings out of the mesh voids, so those
                // openings get covered by the shell.
                if (!creaseLines) voidList.AddRange(f.Openings);
                var mesh = PanelMesh.Build(f.Outer, voidList, 2500, LabFacetSize(f, settings.CellFt));
                // Shadow-line patterns lift the pierced shell by base plus tip layers so it sits
                // above the solid pieces laid at the base layer.
                var (inner, outer) = LabSkins(f, mesh.Verts, shadow ? baseLayer + tipLayer : 0, sd);
                bool ok = mesh.Chunks.Count > 0;
                for (int ci = 0; ci < mesh.Chunks.Count; ci++)
                    if (!AddLabShell(geo, mesh, ci, inner, outer, mat)) ok = false;
                // A single failed chunk discards every chunk, so a partial pierced surface is
                // never written.
                if (!ok)
                {
                    // Facet-shell path failed (empty mesh or a rejected chunk):
                    // nothing is written for any hole.
                    geo.Clear();
                    result.SkippedPieceCount += lab.Holes.Count;
                    Output.Report.Warn("The pierced-surface facet shell failed the kernel; no cutouts were created for this surface.");
                }
                openArea = LabOpenArea(lab, f.Outer, f.Openings, creaseLines);
            }

            var thinSolids = Tortabex.PatternLab.PatternLabCatalog.IsAlwaysSolid(o.PatternType);
            var solidPieces = new List<(List<GeometryObject> Geo, double Depth)>();
            foreach (var p in lab.Solids)
            {
                // Layer 1 pieces always use the base layer depth. Other pieces scale by relief
                // depth for always-solid patterns and by wall thickness otherwise, with a 0.01 ft
                // floor.
                double layer = p.Layer == 1 ? baseLayer : System.Math.Max(0.01, p.Depth * (thinSolids ? ld : sd));
                // Solid pieces are meshed without a vertex cap. Only chunk 0 is built, so any
                // further disconnected chunks of a piece are dropped.
                var mesh = PanelMesh.Build(p.Pts, null, int.MaxValue, LabFacetSize(f, settings.CellFt));
                if (mesh.Chunks.Count == 0) { result.SkippedPieceCount++; continue; }
                var (inner, outer) = LabSkins(f, mesh.Verts, 0, layer);
                var pieceGeo = new List<GeometryObject>();
                if (AddLabShell(pieceGeo, mesh, 0, inner, outer, mat))
                    solidPieces.Add((pieceGeo, layer));
                else
                    result.SkippedPieceCount++;
            }
            // Requested counts pieces cut by the MaxPieces limit too, and Skipped reports those
            // pieces separately.
            Output.Report.Requested += lab.Solids.Count + lab.Holes.Count + lab.OmittedAtLimit;
            Output.Report.Skipped += lab.OmittedAtLimit;
            if (!string.IsNullOrEmpty(lab.Warning)) Output.Report.Warn(lab.Warning);
            // Failed solid pieces and every hole of a failed pierced shell come off Generated; the
            // value is clamped so it never goes negative.
            Output.Report.Generated += System.Math.Max(0, lab.Solids.Count + lab.Holes.Count - result.SkippedPieceCount);

            result.CreatedElementCount = WriteLabElements(geo, solidPieces, directShapeName, o, lab, sd, openArea, false, out var matFailed);
            result.MaterialAssignmentFailed = matFailed;
            return result;
        }

        #region Panel grid

        /// <summary>Metric (s,t) frame over a face's uv parameters, built from the
        /// tangents at the center of the uv bounding box.</summary>
        private sealed class FaceMetricFrame
        {
            private double _uc, _vc;            // surface parameter at the frame center
            private double _sU, _sV, _tU, _tV;  // raw uv -> metric
            private double _det;
            public double S0, S1, T0, T1;       // metric bounds of the uv box
            public double Width => S1 - S0;

            /// <summary>
            /// Creates a local metric frame on a UV face using tangent and normal projections.
            /// </summary>
            /// <returns>A metric frame or null if projection fails.</returns>
            public static FaceMetricFrame Create(Face face, BoundingBoxUV bb)
            {
                if (face == null || bb == null) return null;
                var center = new UV((bb.Min.U + bb.Max.U) / 2, (bb.Min.V + bb.Max.V) / 2);
                var d = face.ComputeDerivatives(center);
                var tanS = d?.BasisX; var tanT = d?.BasisY;
                if (tanS == null || tanT == null) return null;
                var n = face.ComputeNormal(center);
                // If the normal is missing or zero, the cross product of the tangents stands in
                // for it.
                if (n == null || n.GetLength() < 1e-9) n = tanS.CrossProduct(tanT);
                if (n.GetLength() < 1e-12) return null;
                n = n.Normalize();
                // Metric axes: world up projected onto the tangent plane, with the
                // projected second tangent for faces nearly perpendicular to up.
                var up = XYZ.BasisZ - n.Multiply(XYZ.BasisZ.DotProduct(n));
                // A length under 0.3 means the face is within about 17° of horizontal, where
                // projected Z gives an unstable direction, so the second tangent sets up instead.
                if (up.GetLength() < 0.3) up = tanT - n.Multiply(tanT.DotProduct(n));  // near-horizontal faces
                if (up.GetLength() < 1e-12) return null;
                up = up.Normalize();
                var side = up.CrossProduct(n);
                if (side.GetLength() < 1e-12) return null;
                side = side.Normalize();
                var f = new FaceMetricFrame
                {
                    _uc = center.U, _vc = center.V,
                    _sU = tanS.DotProduct(side), _sV = tanT.DotProduct(side),
                    _tU = tanS.DotProduct(up), _tV = tanT.DotProduct(up)
                };
                // A near-zero determinant means the tangents are parallel in metric space, so the
                // frame could not be inverted by ToUV.
                f._det = f._sU * f._tV - f._sV * f._tU;
                if (System.Math.Abs(f._det) < 1e-12) return null;
                // Only the four corners of the uv box are mapped; the linear map sends the box to
                // a parallelogram, whose extremes lie at those corners.
                f.S0 = f.T0 = double.MaxValue; f.S1 = f.T1 = double.MinValue;
                foreach (var c in new[] { bb.Min, new UV(bb.Max.U, bb.Min.V), bb.Max, new UV(bb.Min.U, bb.Max.V) })
                {
                    var (s, t) = f.Raw(c.U, c.V);
                    f.S0 = System.Math.Min(f.S0, s); f.S1 = System.Math.Max(f.S1, s);
                    f.T0 = System.Math.Min(f.T0, t); f.T1 = System.Math.Max(f.T1, t);
                }
                return f;
            }

            /// <summary>
            /// raw the specified parameters.
            /// </summary>
            /// <param name="u">The u.</param>
            /// <param name="v">The v.</param>
            /// <returns>The result.</returns>
            private (double s, double t) Raw(double u, double v)
            {
                double du = u - _uc, dv = v - _vc;
                return (_sU * du + _sV * dv, _tU * du + _tV * dv);
            }

            /// <summary>
            /// To metric.
            /// </summary>
            /// <param name="uv">The uv.</param>
            /// <returns>The result.</returns>
            public (double s, double t) ToMetric(UV uv) { var (s, t) = Raw(uv.U, uv.V); return (s - S0, t - T0); }

            /// <summary>
            /// To uv.
            /// </summary>
            /// <param name="s">The s.</param>
            /// <param name="t">The t.</param>
            /// <returns>The result.</returns>
            public UV ToUV(double s, double t)
            {
                // ToMetric subtracts S0 and T0, so ToUV must add them back before inverting about
                // the centre; using the centre here would shift every point.
                double si = s + S0, ti = t + T0; // offset by the metric origin (range min), NOT the uv center
                return new UV(_uc + (_tV * si - _sV * ti) / _det,
                              _vc + (-_tU * si + _sU * ti) / _det);
            }
        }

        /// <summary>Axis-aligned box in uv space.</summary>
        private class AABB
        {
            public double MinU, MaxU, MinV, MaxV;
            public double Width => MaxU - MinU;
            public double Height => MaxV - MinV;
            public AABB(double minU, double maxU, double minV, double maxV) { MinU = minU; MaxU = maxU; MinV = minV; MaxV = maxV; }
            public void Move(double dU, double dV) { MinU += dU; MaxU += dU; MinV += dV; MaxV += dV; }

            /// <summary>
            /// expand the specified amount.
            /// </summary>
            /// <param name="amount">The amount.</param>
            public void Expand(double amount)
            {
                MinU -= amount; MaxU += amount;
                MinV -= amount; MaxV += amount;
            }

            /// <summary>
            /// intersects the specified other.
            /// </summary>
            /// <param name="other">The other.</param>
            /// <returns>The result.</returns>
            public bool Intersects(AABB other)
            {
                // The comparisons are strict, so boxes that only touch along an edge do not count
                // as intersecting.
                return (MinU < other.MaxU && MaxU > other.MinU && MinV < other.MaxV && MaxV > other.MinV);
            }
        }

        /// <summary>Seeded randomizer over a uv bounding box with a minimum gap.</summary>
        private partial class NoOverlapRandomizer
        {
            private BoundingBoxUV _bounds;
            private Random _rng;
            private double _minGap;
            private double _wallW, _wallH;

            /// <summary>
            /// Creates a randomizer over the given bounds.
            /// </summary>
            /// <param name="bounds">The bounds.</param>
            /// <param name="seed">The seed.</param>
            /// <param name="minGap">The min gap.</param>
            public NoOverlapRandomizer(BoundingBoxUV bounds, int seed, double minGap)
            {
                _bounds = bounds;
                _rng = new Random(seed);
                _minGap = minGap;
                _wallW = _bounds.Max.U - _bounds.Min.U;
                _wallH = _bounds.Max.V - _bounds.Min.V;
            }
        }
        #endregion
    }
}
