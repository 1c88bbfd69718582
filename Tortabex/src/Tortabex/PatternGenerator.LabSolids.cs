/*
 * Builds Revit solids for a LAB pattern result on a planar face and writes them as DirectShape
 * elements, and also samples a sun-shadow field over a face. BuildLab runs the LAB engine, then
 * either extrudes the engine's panel regions directly or cuts the hole loops out of the face
 * outline in BuildLabPanel, plus extruded layer pieces. BuildLabPanel tries all holes in one
 * extrusion, drops failing loops by bisection, and switches to a tessellated slab when the hole or
 * point count is over budget. GenerateLabPattern adds BuildLab's counts to the report and passes
 * the geometry to WriteLabElements; BuildLabSolids returns the same solids without writing
 * anything. The _lastHoleCount field records how many holes the last panel actually cut, and the
 * report counts and hole-count spec read it after BuildLab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.PatternLab;

namespace Tortabex
{
    /// <summary>
    /// Desen uretici: LAB tabanli panel ve parca geometrisi.
    /// </summary>
    public partial class PatternGenerator
    {
        /// <summary>
        /// Gunes golgesi alani: yuzey noktalarindan gunes yonune isin atilir, golgede
        /// kalan hucreler 1 sayilir; gunese bakmayan noktalar guvenli tarafta golgede
        /// sayilir. 3D gorunum yoksa null.
        /// </summary>
        internal Func<double, double, double> BuildShadowFieldSampled(double w, double h,
            Func<V2, (XYZ pos, XYZ outward)> sample, Element host, double cellFt)
        {
            // Any exception from the view lookup, building the intersector or casting rays makes
            // the whole field null, the same result as having no 3D view.
            try
            {
                View3D view = _doc.ActiveView as View3D;
                // ReferenceIntersector needs a 3D view, so a template or non-3D active view is
                // replaced by the first non-template View3D in the document.
                if (view == null || view.IsTemplate)
                    view = new FilteredElementCollector(_doc).OfClass(typeof(View3D)).Cast<View3D>()
                        .FirstOrDefault(v => !v.IsTemplate);
                if (view == null) return null;

                XYZ dir = SunDirection();
                var exclude = new List<ElementId>();
                // Excluding the host keeps rays that start on its own surface from hitting the
                // host itself.
                if (host != null) exclude.Add(host.Id);
                ElementFilter filter = exclude.Count > 0 ? new ExclusionFilter(exclude) : null;

                var intersector = filter != null
                    ? new ReferenceIntersector(filter, FindReferenceTarget.Element, view)
                    : new ReferenceIntersector(view);
                intersector.FindReferencesInRevitLinks = false;

                // Cells per axis come from the size divided by cellFt, which is floored at 0.3,
                // then clamped to 8..40 columns and 6..28 rows. For example, w=10 and cellFt=0.5
                // give 20 columns, w=2 gives 4, which is raised to 8, and w=30 with cellFt=0.2
                // gives 100, which is capped at 40.
                int nx = Math.Max(8, Math.Min(40, (int)(w / Math.Max(0.3, cellFt))));
                int ny = Math.Max(6, Math.Min(28, (int)(h / Math.Max(0.3, cellFt))));
                var grid = new double[nx, ny];
                for (int gx = 0; gx < nx; gx++)
                    for (int gy = 0; gy < ny; gy++)
                    {
                        // Samples are taken at cell centres. With nx=20 and w=10, column 0 samples
                        // u=0.25.
                        var sp = sample(new V2((gx + 0.5) / nx * w, (gy + 0.5) / ny * h));
                        // Points whose outward normal faces away from the sun, or nearly grazes it
                        // (dot product at most 0.02), are marked shaded without casting a ray.
                        if (dir.DotProduct(sp.outward) <= 0.02)
                        {
                            grid[gx, gy] = 1; // arka yuz: hep golgede = guvenli taraf
                            continue;
                        }
                        // The ray starts at the surface point and runs toward the sun, so any hit
                        // means something stands between the point and the sun.
                        var hit = intersector.FindNearest(sp.pos, dir);
                        // gunese giden isin bir engele carparsa nokta golgede
                        grid[gx, gy] = (hit != null && hit.Proximity > 0.15) ? 1 : 0;
                    }
                var raster = new LabRaster(grid);
                // The returned function takes face coordinates in 0..w and 0..h and divides them
                // by w and h to get the unit coordinates the raster is sampled with.
                return (u, v) => raster.Sample(u / w, v / h);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Gunes yonu: aktif gorunumun gunes ayarlarindan altitude/azimut, proje kuzey acisiyla duzeltilmis; ayar yoksa 40/225 derece.</summary>
        private XYZ SunDirection()
        {
            // The default sun is at 40 degrees altitude and 225 degrees azimuth, stored in
            // radians. It is used when the view has no sun settings or reading them throws.
            double altitude = 40.0 * Math.PI / 180.0, azimuth = 225.0 * Math.PI / 180.0;
            try
            {
                var sun = _doc.ActiveView?.SunAndShadowSettings;
                if (sun != null)
                {
                    altitude = sun.GetFrameAltitude(sun.ActiveFrame);
                    azimuth = sun.GetFrameAzimuth(sun.ActiveFrame);
                }
            }
            catch { }
            double northAngle = 0;
            // A failure reading the project position leaves the north angle at 0, so the azimuth
            // is used unrotated.
            try { northAngle = _doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle; } catch { }
            double corrected = azimuth - northAngle;
            // Azimuth is measured from north: its sine gives X and its cosine gives Y. For
            // altitude 40, azimuth 225 and north 0 this gives about (-0.54, -0.54, 0.64), a unit
            // vector pointing south-west and upward.
            XYZ dir = new XYZ(Math.Cos(altitude) * Math.Sin(corrected),
                              Math.Cos(altitude) * Math.Cos(corrected),
                              Math.Sin(altitude));
            return dir.Normalize();
        }

        /// <summary>
        /// Rapordaki Acik % alaninin tanimi: delik alani / (dis kontur - acikliklar).
        /// </summary>
        internal static double? LabOpenArea(LabResult r, List<V2> outer, List<List<V2>> openings, bool coversOpenings)
        {
            // Null means no percentage can be reported: there is no result, no holes or no
            // outline.
            if (r == null || r.Holes.Count == 0 || outer == null) return null;
            double patternArea = Math.Abs(Geo.SignedArea(outer));
            // Openings are taken out of the denominator only when the pattern does not cover them.
            // For example, an outline of 10 with 2 of openings and holes totalling 4 gives 4 / 8 =
            // 50%.
            if (!coversOpenings && openings != null)
                foreach (var o in openings) patternArea -= Math.Abs(Geo.SignedArea(o));
            if (patternArea <= 1e-9) return null;
            double holeArea = r.Holes.Sum(h => Math.Abs(Geo.SignedArea(h.Pts)));
            // The result is clamped to 0..100, so overlapping holes or holes reaching into
            // openings cannot report more than 100%.
            return Math.Max(0, Math.Min(100, holeArea / patternArea * 100));
        }

        /// <summary>
        /// LAB sonucundan delikli paneli ve katman parcalarini kurar. Panel bolgeleri
        /// varsa panel ve parcalar dogrudan bunlardan olusturulur.
        /// </summary>
        internal LabBuild BuildLab(PlanarFace face, PatternOptions o)
        {
            // The net area of a piece is its outer loop area minus the areas of its inner loops.
            double Area(LabPiece piece)
                => Math.Abs(Geo.SignedArea(piece.Pts)) - (piece.InnerLoops?.Sum(l => Math.Abs(Geo.SignedArea(l))) ?? 0);

            var build = new LabBuild();
            // The frame returned here maps the engine's 2D points into the face plane, and every
            // extrusion below goes through it.
            build.Result = RunLabEngine(face, o, out LabFrame frame);

            double thickness = Math.Max(0.01, GetTargetThickness(o.Element, o.WallThickness));
            // LabDepthCm is converted from centimetres to feet with a floor of 1 cm, so 5 cm gives
            // about 0.164 ft.
            double layerZ = Math.Max(1, o.LabDepthCm) * 0.0328083989501312;
            bool maskPattern = o.PatternType == PixyEnglish.PlasticHook();
            // Strip depth is 60% of the layer depth with a minimum of 0.10, and container depth is
            // 50% with a minimum of 0.15. At 5 cm both minimums win: 0.098 becomes 0.10 and 0.082
            // becomes 0.15.
            double stripDepth = Math.Max(0.10, layerZ * 0.6);
            double containerDepth = Math.Max(0.15, layerZ * 0.5);
            bool borderedContainerPattern = o.PatternType == PixyEnglish.HexMesh();

            // When the engine returns panel regions, the panel and every piece are extruded at the
            // panel thickness and the method returns early, so the layer-depth rules further down
            // never apply. An empty region list gives no panel and a hole count of 0.
            if (build.Result.PanelRegions != null)
            {
                if (build.Result.PanelRegions.Count > 0)
                {
                    build.Panel = ExtrudeLabRegions(frame, build.Result.PanelRegions, thickness);
                    build.PanelDepth = thickness;
                    // Open area here is the net hole area over the face area.
                    build.OpenAreaPercent = 100 * build.Result.Holes.Sum(Area) / face.Area;
                }
                _lastHoleCount = build.Panel == null ? 0 : build.Result.Holes.Count;
                foreach (var piece in build.Result.Solids)
                {
                    var regionSolid = ExtrudeLabRegions(frame, new[] { piece }, thickness);
                    if (regionSolid != null) build.Pieces.Add((regionSolid, thickness));
                }
                return build;
            }
            if (build.Result.Holes.Count > 0)
            {
                // For the mask pattern the panel is moved along N by the strip and container
                // depths, so it starts beyond those layers.
                double offset = maskPattern ? stripDepth + containerDepth : 0;
                build.Panel = BuildLabPanel(frame, build.Result.Holes, thickness, offset, !borderedContainerPattern);
                build.PanelDepth = thickness;
                // The open percentage is derived from the volume the holes removed. For example,
                // thickness 0.1, area 20 and volume 1.5 give 1 - 1.5/2 = 25%. The bordered
                // container pattern measures the frame outline instead of the face.
                double area = borderedContainerPattern ? Math.Abs(Geo.SignedArea(frame.Outer)) : face.Area;
                if (build.Panel != null && area > 0)
                    build.OpenAreaPercent = Math.Clamp(100 * (1 - build.Panel.Volume / (thickness * area)), 0, 100);
            }

            bool alwaysSolid = PatternLabCatalog.IsAlwaysSolid(o.PatternType);
            foreach (var piece in build.Result.Solids)
            {
                // Layer 1 pieces use the strip depth. Other pieces scale their relative Depth by
                // the layer depth for always-solid patterns, or by the panel thickness otherwise,
                // with a minimum of 0.01. For example, Depth 0.5 at thickness 0.2 gives 0.1.
                double depth = piece.Layer == 1
                    ? stripDepth
                    : Math.Max(0.01, piece.Depth * (alwaysSolid ? layerZ : thickness));
                var extruded = ExtrudeLabLoop(frame, piece.Pts, 0, depth);
                if (extruded != null) build.Pieces.Add((extruded, depth));
            }
            return build;
        }

        /// <summary>
        /// Bu yuzey icin LAB geometrisini yazmadan kurar: panel ve parca solid'lerini,
        /// toplam parca sayisini ve LAB sonucunu doner.
        /// </summary>
        internal List<Solid> BuildLabSolids(PlanarFace face, PatternOptions o,
            out int pieceCount, out LabResult result)
        {
            var build = BuildLab(face, o);
            result = build.Result;
            // The count is taken from the engine result, so it includes holes and pieces that
            // failed to extrude.
            pieceCount = build.Result.Holes.Count + build.Result.Solids.Count;
            var solids = new List<Solid>();
            // The panel, when present, comes first and is followed by the pieces in the engine's
            // order.
            if (build.Panel != null) solids.Add(build.Panel);
            solids.AddRange(build.Pieces.Select(p => p.Solid));
            return solids;
        }

        /// <summary>2D noktalardan, offset kadar kaydirilmis duzlemde kapali 3D loop.</summary>
        private static CurveLoop LabLoop(LabFrame f, List<V2> pts, double offset)
        {
            var loop = new CurveLoop();
            for (int i = 0; i < pts.Count; i++)
            {
                // The modulo joins the last point back to the first, which closes the loop without
                // repeating a point.
                XYZ a = f.To3D(pts[i], offset), b = f.To3D(pts[(i + 1) % pts.Count], offset);
                loop.Append(Line.CreateBound(a, b));
            }
            return loop;
        }

        /// <summary>Loop yonunu tutarli kilar: dis CCW, delik CW (N'a gore).</summary>
        private static CurveLoop OrientedLabLoop(LabFrame f, List<V2> points, double offset, bool outer)
        {
            var loop = LabLoop(f, points, offset);
            // The loop is flipped whenever its winding about N differs from the wanted one: outer
            // loops counter-clockwise and holes clockwise, as the extrusion needs.
            if (loop.IsCounterclockwise(f.N) != outer) loop.Flip();
            return loop;
        }

        /// <summary>Tek loop'u N yonunde depth kadar extrude eder; basarisizsa null.</summary>
        private static Solid ExtrudeLabLoop(LabFrame f, List<V2> pts, double offset, double depth)
        {
            try
            {
                var loop = OrientedLabLoop(f, pts, offset, true);
                var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, f.N, depth);
                // A zero or near-zero volume counts as failure, the same as an exception.
                return solid != null && solid.Volume > 1e-9 ? solid : null;
            }
            catch { return null; }
        }

        /// <summary>Extrudes regions (outer loop and inner loops each) along N by depth as one solid; null if that fails.</summary>
        private static Solid ExtrudeLabRegions(LabFrame f, IEnumerable<LabPiece> regions, double depth)
        {
            try
            {
                var loops = new List<CurveLoop>();
                foreach (var region in regions)
                {
                    // Null regions, regions with fewer than 3 points and short or null inner loops
                    // are skipped rather than failing the whole extrusion.
                    if (region?.Pts == null || region.Pts.Count < 3) continue;
                    loops.Add(OrientedLabLoop(f, region.Pts, 0, true));
                    foreach (var inner in region.InnerLoops ?? new List<List<V2>>())
                        if (inner != null && inner.Count >= 3) loops.Add(OrientedLabLoop(f, inner, 0, false));
                }
                if (loops.Count == 0) return null;
                // All loops go into one extrusion, so each inner loop becomes a void in the solid.
                var solid = GeometryCreationUtilities.CreateExtrusionGeometry(loops, f.N, depth);
                return solid != null && solid.Volume > 1e-9 ? solid : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// LAB deliklerinden panel solid'i kurar: dis loop, istege bagli acikliklar ve
        /// delik loop'lari N yonunde extrude edilir. Bozuk loop'lar ikiye bolunerek ayiklanir.
        /// </summary>
        private Solid BuildLabPanel(LabFrame f, List<LabPiece> holes, double thickness, double offset, bool keepOpenings)
        {
            // The same offset is used for the frame loops here and for the hole loops built below,
            // so outline and holes lie in one plane.
            var transform = Transform.CreateTranslation(f.N * offset);
            var baseLoops = new List<CurveLoop>();

            // Try always adds the given inner loops to the outline and openings in a single
            // extrusion. It returns null on an exception or a near-zero volume.
            Solid Try(List<CurveLoop> inner)
            {
                try
                {
                    var all = new List<CurveLoop>(baseLoops);
                    all.AddRange(inner);
                    var solid = GeometryCreationUtilities.CreateExtrusionGeometry(all, f.N, thickness);
                    return solid != null && solid.Volume > 1e-9 ? solid : null;
                }
                catch { return null; }
            }

            var outerLoop = CurveLoop.CreateViaTransform(f.Loops[f.OuterIndex], transform);
            if (!outerLoop.IsCounterclockwise(f.N)) outerLoop.Flip();
            baseLoops.Add(outerLoop);
            // When openings are not kept (the bordered container case), the panel stays solid
            // across them.
            if (keepOpenings)
                foreach (int index in f.OpeningIndices)
                {
                    var opening = CurveLoop.CreateViaTransform(f.Loops[index], transform);
                    if (opening.IsCounterclockwise(f.N)) opening.Flip();
                    baseLoops.Add(opening);
                }

            var candidates = new List<CurveLoop>(holes.Count);
            // A hole whose loop cannot be built is skipped with a warning, but a regeneration
            // failure is not caught and propagates to the caller.
            foreach (var h in holes)
            {
                try
                {
                    var loop = OrientedLabLoop(f, h.Pts, offset, false);
                    candidates.Add(loop);
                }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    Output?.Report.Warn("Invalid hole loop skipped: " + ex.Message);
                }
            }
            // Butce asilirsa (400 delik / 12000 nokta) mesh'li panele inilir.
            if (candidates.Count > 400 || holes.Sum(h => h.Pts.Count) > 12000)
            {
                if (Output != null) Output.Report.PerformanceFallback = true;
                var meshed = BuildLabPanelMeshed(f, holes, thickness, offset, keepOpenings, out int meshedHoles);
                if (meshed != null) { _lastHoleCount = meshedHoles; return meshed; }
            }

            var good = new List<CurveLoop>();
            // Bisect: toplu extrude bozuk loop'lari atar, saglam olanlari tutar.
            void Sift(List<CurveLoop> group)
            {
                if (group.Count == 0) return;
                if (Try(group) != null) { good.AddRange(group); return; }
                if (group.Count == 1) return;
                int mid = group.Count / 2;
                Sift(group.GetRange(0, mid));
                Sift(group.GetRange(mid, group.Count - mid));
            }

            // The fast path extrudes all holes at once, and on success every candidate counts as
            // cut.
            var first = Try(candidates);
            if (first != null)
            {
                _lastHoleCount = candidates.Count;
                return first;
            }

            if (Output != null) Output.Report.PerformanceFallback = true;
            // Bisection example: with 8 loops and one bad, the full set fails, one half of 4
            // passes and is kept, and the other half splits into 2+2 and then 1+1. Only the single
            // bad loop is dropped.
            Sift(candidates);
            // Groups that passed separately can still fail together. Then the hole count is 0 and
            // a plain panel of the outline and openings is returned, or null if even that fails.
            var solid = Try(good);
            _lastHoleCount = solid != null ? good.Count : 0;
            return solid ?? Try(new List<CurveLoop>());
        }

        /// <summary>
        /// Performans yedegi: paneli FastPreview.Slab ile ucgenler ve
        /// TessellatedShapeBuilder ile geometriye cevirir; basarisizsa null.
        /// meshedHoles: temizlenen delik sayisi.
        /// </summary>
        private static Solid BuildLabPanelMeshed(LabFrame f, List<LabPiece> holes, double thickness,
            double offset, bool keepOpenings, out int meshedHoles)
        {
            // A converts a point to the array form FaceMap.PlanarMap takes.
            static double[] A(XYZ p) => new double[] { p.X, p.Y, p.Z };
            meshedHoles = 0;
            try
            {
                XYZ planRoot = f.To3D(new V2(0, 0), offset);
                var map = FaceMap.PlanarMap(f.W, f.H, A(planRoot), A(f.R), A(f.U), A(f.N));
                var openings = keepOpenings ? f.Openings : null;
                // meshedHoles is counted before the openings are appended, so openings are never
                // reported as holes.
                var holeLoops = FastPreview.CleanHoles(f.Outer, openings, holes.Select(h => h.Pts));
                meshedHoles = holeLoops.Count;
                if (openings != null) holeLoops.AddRange(openings);
                var tris = new List<float>();
                FastPreview.Slab(tris, map, f.Outer, holeLoops, 0, thickness, 0);
                // Slab writes 9 floats per triangle, so fewer than 9 means no triangle was
                // produced.
                if (tris.Count < 9) return null;
                var builder = new TessellatedShapeBuilder();
                builder.OpenConnectedFaceSet(true);
                for (int i = 0; i + 8 < tris.Count; i += 9)
                {
                    var p1 = new XYZ(tris[i], tris[i + 1], tris[i + 2]);
                    var p2 = new XYZ(tris[i + 3], tris[i + 4], tris[i + 5]);
                    var p3 = new XYZ(tris[i + 6], tris[i + 7], tris[i + 8]);
                    // Triangles with an edge shorter than 1e-6 are dropped before they reach the
                    // builder.
                    if (p1.DistanceTo(p2) < 1e-6 || p2.DistanceTo(p3) < 1e-6 || p3.DistanceTo(p1) < 1e-6) continue;
                    builder.AddFace(new TessellatedFace(new List<XYZ> { p1, p2, p3 }, ElementId.InvalidElementId));
                }
                builder.CloseConnectedFaceSet();
                builder.Target = TessellatedShapeBuilderTarget.AnyGeometry;
                // With the mesh fallback the result may not be a solid. The first solid with
                // volume is returned, otherwise null.
                builder.Fallback = TessellatedShapeBuilderFallback.Mesh;
                builder.Build();
                return builder.GetBuildResult().GetGeometricalObjects().OfType<Solid>()
                              .FirstOrDefault(s => s.Volume > 1e-9);
            }
            catch { return null; }
        }

        private int GenerateLabPattern(PlanarFace face, PatternOptions o, string wallId)
        {
            var build = BuildLab(face, o);
            // Requested covers everything the engine asked for, including items it omitted at its
            // limit.
            int transitions = build.Result.Solids.Count + build.Result.Holes.Count + build.Result.OmittedAtLimit;
            if (!string.IsNullOrEmpty(build.Result.Warning))
                Output.Report.Warn(build.Result.Warning);

            // Produced counts the written pieces plus the holes actually cut, capped at the
            // engine's hole count. For example, 10 solids, 50 holes and 5 omitted request 65; 9
            // pieces and 48 cut holes produce 57, so 8 are skipped.
            int produced = build.Pieces.Count + Math.Min(_lastHoleCount, build.Result.Holes.Count);
            Output.Report.Requested += transitions;
            Output.Report.Generated += produced;
            Output.Report.Skipped += Math.Max(0, transitions - produced);
            if (build.Result.CellEnlarged) Output.Report.Warn(PixyEnglish.RobustCellEnlarged());

            List<GeometryObject> panel = build.Panel != null ? new List<GeometryObject> { build.Panel } : new List<GeometryObject>();
            var pieces = build.Pieces
                .Select(p => (new List<GeometryObject> { p.Solid }, p.Depth))
                .ToList();
            // The element name joins the prefix, wall id and face unique id, and planar is passed
            // as true.
            return WriteLabElements(panel, pieces, PixyEnglish.Window() + wallId + ":" + GetFaceUniqueId(face),
                o, build.Result, build.PanelDepth, build.OpenAreaPercent, true, out _);
        }

        /// <summary>
        /// LAB elementlerini yazar (planar ve duvar boyu ortak): panel + katman parcalari,
        /// asistan spesifikasyonu ve malzeme. Yazilan element sayisini doner.
        /// </summary>
        internal int WriteLabElements(List<GeometryObject> panel,
            List<(List<GeometryObject> Geo, double Depth)> pieces, string name,
            PatternOptions o, LabResult lab, double panelDepth, double? openArea,
            bool planar, out bool materialFailed)
        {
            materialFailed = false;
            bool hasPanel = panel != null && panel.Count > 0;
            // Pieces with null or empty geometry are removed first, and nothing is written if
            // neither a panel nor a piece remains.
            pieces = (pieces ?? new List<(List<GeometryObject>, double)>())
                .Where(p => p.Geo != null && p.Geo.Count > 0).ToList();
            if (!hasPanel && pieces.Count == 0) return 0;

            DirectShape Make(IList<GeometryObject> geo, string role, string slot, double? depth)
                => (DirectShape)Output.Write(new PatternPiece(geo, role, slot, o.MaterialId, depth, null), name, false);

            var directShapes = new List<DirectShape>();
            // Without Bim, everything is written as one element with the panel role, even when
            // there is no panel.
            if (Bim == null)
            {
                // Dogrudan cagri yolu: hepsi tek elementte.
                var everything = new List<GeometryObject>();
                if (hasPanel) everything.AddRange(panel);
                foreach (var p in pieces) everything.AddRange(p.Geo);
                directShapes.Add(Make(everything, "pixy_pattern_panel", null, panelDepth));
            }
            else
            {
                if (hasPanel)
                {
                    var panelShape = Make(panel, "pixy_pattern_panel", null, panelDepth);
                    directShapes.Add(panelShape);
                    var spec = Bim.Register(panelShape, "pixy_pattern_panel", null, o, false);
                    // Planar panels report the holes actually cut, taken from _lastHoleCount;
                    // other panels report the engine's hole count.
                    int holeCount = planar ? _lastHoleCount : lab?.Holes.Count ?? 0;
                    spec.With("holeCount", holeCount);
                    spec.Details += $"; holeCount={holeCount}";
                    spec.Thickness = panelDepth;
                    spec.OpenAreaPercent = openArea;
                    spec.TypeName = "2Delkli Panel";
                }
                for (int i = 0; i < pieces.Count; i++)
                {
                    // Slots are numbered from 1 after filtering. A write that returns null skips
                    // that piece, which is neither listed nor registered.
                    var piece = (DirectShape)Output.TryWrite(new PatternPiece(pieces[i].Geo,
                        planar ? "pixy_window_layers" : "pixy_pattern_pieces",
                        (i + 1).ToString(CultureInfo.InvariantCulture), o.MaterialId, pieces[i].Depth, null), name, false);
                    if (piece == null) continue;
                    directShapes.Add(piece);
                    var spec = Bim.Register(piece, planar ? "pixy_window_layers" : "pixy_pattern_pieces",
                        (i + 1).ToString(CultureInfo.InvariantCulture), o, true);
                    spec.Depth = pieces[i].Depth;
                    spec.TypeName = "ParÃ§a";
                }
            }

            // Material is applied only for a real element id.
            if (o.MaterialId != null && o.MaterialId != ElementId.InvalidElementId)
            {
                // Planar: yeniden olusturmadan sonra malzeme atanir.
                if (planar)
                {
                    // The document is regenerated before SetMaterial runs on the new shapes.
                    _doc.Regenerate();
                    foreach (var ds in directShapes) SetMaterial(ds, o.MaterialId, false);
                }
                else
                {
                    // Parcali: yapisal malzeme parametresi dogrudan ayarlanir.
                    foreach (var ds in directShapes)
                    {
                        // A failure on one shape sets materialFailed and moves on to the next
                        // shape.
                        try
                        {
                            var p = ds.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                            if (p != null && !p.IsReadOnly) p.Set(o.MaterialId);
                        }
                        catch { materialFailed = true; }
                    }
                }
            }
            // The return value is the number of DirectShape elements written: 1 on the no-Bim
            // path, otherwise the panel plus each piece that was written.
            return directShapes.Count;
        }
    }
}
