/*
 * Turns a host face into smooth relief geometry. SoftCells collects 2D cell outlines in the face's
 * lab frame, taken either from the lab engine or from the regular polygon generator, plus any
 * areas freed by an active cage. BuildSoftGeometry passes those cells, the openings and the
 * clamped settings from SoftSettings to ReliefEngine, maps each relief vertex back onto the face
 * in 3D, groups triangles by tile and builds tessellated geometry per group. GenerateSoftPattern
 * writes each group through Output, then sets its material and comments and registers it with Bim.
 * The preview methods reuse BuildSoftGeometry at the lowest detail, and FastPreviewFrame builds a
 * planar or sampled face map from the same frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.PatternLab;

namespace Tortabex
{
    /// <summary>
    /// Produces stone-pattern geometry from a host wall face.
    /// </summary>
    public partial class PatternGenerator
    {
        /// <summary>
        /// Returns the frame, the cell polygons and the freed-area polygons. Lab cells use frame
        /// coordinates (0..W, 0..H), while the other path uses face UV and asks for freed areas
        /// over the face's UV bounding box.
        /// </summary>
        private (PatternGenerator.SurfaceLabFrame F, List<List<PatternLab.V2>> Cells, List<List<PatternLab.V2>> Freed) SoftCells(Face face, PatternOptions o)
        {
            SurfaceLabFrame f = BuildSurfaceLabFrame(face);
            var cells = new List<List<PatternLab.V2>>();
            var freed = new List<List<PatternLab.V2>>();
            var cage = PatternLab.PatternCage.Active(o.CageData);
            // Freed areas are collected only when a cage is active and frees area, and then only
            // for the Screen depth style or a cage that cuts open.
            bool detach = cage != null && cage.FreesArea && (o.DepthStyle == PatternLab.DepthStyles.Screen || cage.CutOpen);
            if (PatternLab.PatternLabCatalog.IsLab(o.PatternType))
            {
                var s = MakeLabSettings(new LabFrame { W = f.W, H = f.H, Outer = f.Outer, Openings = f.Openings }, o);
                s.AsSolids = false;
                // Curved faces get low-detail lab output, and the piece count is capped at 4000.
                s.LowDetail = face is not PlanarFace;
                s.MaxPieces = 4000;
                if (s.Driver == PatternLab.LabDriver.Shadows)
                {
                    // The shadow driver needs a field sampled over the whole frame at the lab cell
                    // size.
                    s.ShadowField = BuildShadowFieldSampled(f.W, f.H, v => f.Sample(v), o.Element, s.CellFt);
                }
                var res = PatternLab.PatternLabEngine.Generate(s);
                cells.AddRange(res.Holes.Select(h => h.Pts));
                // Holes are the preferred cells; only when the engine returns none are the layer-0
                // solids used instead.
                if (res.Holes.Count == 0)
                {
                    cells.AddRange(res.Solids.Where(p => p.Layer == 0).Select(p => p.Pts));
                }
                if (detach)
                {
                    // Cage areas are requested over the full frame rectangle, matching the lab
                    // cell coordinates.
                    foreach (var a in cage!.FreedAreas(0, 0, f.W, f.H))
                    {
                        freed.Add(a.Select(q => new V2(q.Item1, q.Item2)).ToList());
                    }
                }
                return (f, cells, freed);
            }
            PatternOptions c = o.CloneForFace();
            // Holes are turned off on the object returned by CloneForFace, not on o itself.
            c.CreateHoles = false;
            foreach (List<UV> poly in ComputePatternPolygons(face, c))
            {
                var pts = poly.Select(uv => new V2(uv.U, uv.V)).ToList();
                // Outlines with fewer than three points cannot enclose area and are dropped.
                if (pts.Count >= 3)
                {
                    cells.Add(pts);
                }
            }
            if (detach)
            {
                BoundingBoxUV b = face.GetBoundingBox();
                foreach (var a in cage!.FreedAreas(b.Min.U, b.Min.V, b.Max.U, b.Max.V))
                {
                    freed.Add(a.Select(q => new V2(q.Item1, q.Item2)).ToList());
                }
            }
            return (f, cells, freed);
        }

        internal static ReliefSettings SoftSettings(PatternOptions o, bool planar)
        {
            // SoftDetail is clamped to 0..2 so it can index the point-budget table, e.g. 5 gives 2
            // and 420000 points, while -1 gives 0 and 70000.
            int detail = Math.Max(0, Math.Min(2, o.SoftDetail));
            var r = new ReliefSettings();
            r.Screen = o.DepthStyle == PatternLab.DepthStyles.Screen;
            // Centimetre inputs are converted to Revit feet. Depth has a 0.5 cm floor, e.g. 2 cm
            // becomes about 0.0656 ft.
            r.Depth = Math.Max(0.5, o.SoftDepthCm) * 0.032808398950131233;
            r.Round = Math.Max(0.3, o.SoftRoundCm) * 0.032808398950131233;
            r.Gap = Math.Max(0, o.SoftGapCm) * 0.032808398950131233;
            r.Base = 0.049212598425196852;
            r.MaxPoints = (new[] { 70000, 180000, 420000 })[detail];
            // Planar faces use a block size of 16 and curved faces 4.
            r.FlatBlock = planar ? 16 : 4;
            // The fold count is clamped to 0..40.
            r.Flutes = Math.Max(0, Math.Min(40, o.SoftFlutes));
            r.FluteWidth = Math.Max(0.4, o.SoftFluteCm) * 0.032808398950131233;
            // ParseTile yields centimetres or (0, 0); a zero size reaches TileW and TileH
            // unchanged.
            var tile = ParseTile(o.SoftTile);
            r.TileW = tile.W * 0.032808398950131233;
            r.TileH = tile.H * 0.032808398950131233;
            r.Joint = Math.Max(StraightSolidTriangleVerticalAlignShiftFeet, o.SoftJointCm) * 0.032808398950131233;
            return r;
        }

        /// <summary>
        /// Parses a tile size such as "30×60" into (30, 60). A single number gives a square, e.g.
        /// "20" gives (20, 20), and any side under 5 rejects the whole size, e.g. "4x10" gives (0,
        /// 0).
        /// </summary>
        internal static (double W, double H) ParseTile(string? text)
        {
            double ParseN(string? t)
            {
                double result;
                // Invariant culture is tried first, then the current culture, so "2,5" can still
                // parse where a comma is the decimal mark. A part that parses under neither
                // becomes 0 and so fails the size check.
                if (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result) && !double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out result))
                {
                    return 0.0;
                }
                return result;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return (0, 0);
            }
            // Splitting on x, *, space and / with empty entries removed makes "30 x 60", "30*60"
            // and "30/60" all give ["30", "60"].
            string[] parts = ((text ?? "").ToLowerInvariant().Replace('×', 'x')).Split(new[] { 'x', '*', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            double width = (parts.Length != 0) ? ParseN(parts[0]) : 0;
            double height = (parts.Length > 1) ? ParseN(parts[1]) : width;
            if (width >= 5.0 && height >= 5.0)
            {
                return (width, height);
            }
            return (0, 0);
        }

        /// <summary>
        /// Returns one (tag, geometry) entry per tile group that produced geometry. It also reports
        /// the cell count and the relief triangle count.
        /// </summary>
        internal List<(string Tag, List<GeometryObject> Objects)> BuildSoftGeometry(Face face, PatternOptions o, out int cellCount, out int triangles)
        {
            var (f, cells, freed) = SoftCells(face, o);
            cellCount = cells.Count;
            bool planar = face is PlanarFace;
            bool carvedShape = o.PatternType == PatternLab.PatternLabCatalog.Fibonacci;
            var openings = new List<List<PatternLab.V2>>();
            // Pure-carving generators don't pass stone-tile openings.
            if (!carvedShape)
            {
                openings.AddRange(f.Openings);
            }
            openings.AddRange(freed.Where(v => v.Count >= 3));
            var s = SoftSettings(o, planar);
            // The result holds vertex coordinates X, Y and Z in frame units and a flat triangle
            // index list T, three indices per triangle.
            var r = PatternLab.ReliefEngine.Build(f.W, f.H, f.Outer, openings, cells, s);
            triangles = r.Triangles;
            var pts = new XYZ[r.X.Count];
            // A planar face is mapped affinely from three samples: the origin, (W, 0) and (0, H).
            // Each frame unit therefore maps to ux or vy, so the vertex (W/2, H) lands at o0 plus
            // half the x edge plus the full y edge. One normal serves for every vertex.
            if (planar)
            {
                var originSample = f.Sample(new V2(0, 0));
                XYZ o0 = originSample.P;
                XYZ n = originSample.N;
                XYZ xAxis = f.Sample(new V2(f.W, 0)).P;
                XYZ zAxis = f.Sample(new V2(0, f.H)).P;
                XYZ ux = (xAxis - o0) / f.W;
                XYZ vy = (zAxis - o0) / f.H;
                for (int i = 0; i < pts.Length; i++)
                {
                    pts[i] = o0 + ux * r.X[i] + vy * r.Y[i] + n * (PatternGenerator.LabSurfaceMicroOffset + r.Z[i]);
                }
            }
            else
            {
                // Curved faces sample every vertex separately so the relief follows the curvature,
                // with Z added along the local normal.
                for (int j = 0; j < pts.Length; j++)
                {
                    var sampled = f.Sample(new V2(r.X[j], r.Y[j]));
                    XYZ q = sampled.P;
                    XYZ normal = sampled.N;
                    pts[j] = q + normal * (PatternGenerator.LabSurfaceMicroOffset + r.Z[j]);
                }
            }
            var materialGroups = new Dictionary<(int, int), List<int>>();
            // The loop steps one triangle at a time, and k <= Count - 3 ignores any incomplete
            // trailing indices.
            for (int k = 0; k <= r.T.Count - 3; k += 3)
            {
                int a = r.T[k];
                int b = r.T[k + 1];
                int c = r.T[k + 2];
                (int, int) key = s.TileOf((r.X[a] + r.X[b] + r.X[c]) / 3, (r.Y[a] + r.Y[b] + r.Y[c]) / 3);
                if (!materialGroups.TryGetValue(key, out var group))
                {
                    materialGroups[key] = group = new List<int>();
                }
                group.Add(k);
            }
            var pieces = new List<(string Tag, List<GeometryObject> Objects)>();
            var piecesId = o.MaterialId ?? ElementId.InvalidElementId;
            double minimumEdge = 1E-06;
            double? shortCurveTolerance = _doc?.Application?.ShortCurveTolerance;
            // Triangles shorter than this are dropped. The value is the larger of 1e-6 and half
            // the document's short-curve tolerance, e.g. a tolerance of 0.0026 gives 0.0013.
            var minimumRetainedEdge = Math.Max(minimumEdge, shortCurveTolerance.GetValueOrDefault(0.0026) * 0.5);
            if (Output != null)
            {
                Output.Report.Requested += materialGroups.Count;
                // Requested counts tile groups. LowDetail is set when the relief hit its limit or
                // a lab pattern lies on a curved face.
                Output.Report.LowDetail = r.DetailLimited || (!planar && PatternLab.PatternLabCatalog.IsLab(o.PatternType));
            }
            // Groups are ordered by row (Item2) and then by column (Item1), so pieces come out in
            // a repeatable order.
            foreach (var item in materialGroups.OrderBy(k => k.Key.Item2).ThenBy(k => k.Key.Item1))
            {
                var polygons = new List<GeometryObject>();
                var triangleIds = item.Value;
                // Each builder takes at most 6000 triangles, e.g. 13000 triangles form batches
                // 0–6000, 6000–12000 and 12000–13000.
                for (int start = 0; start < triangleIds.Count; start += 6000)
                {
                    int end = Math.Min(triangleIds.Count, start + 6000);
                    try
                    {
                        var builder = new TessellatedShapeBuilder
                        {
                            Target = TessellatedShapeBuilderTarget.AnyGeometry,
                            Fallback = TessellatedShapeBuilderFallback.Mesh
                        };
                        builder.OpenConnectedFaceSet(false);
                        int added = 0;
                        for (int batchIndex = start; batchIndex < end; batchIndex++)
                        {
                            int p = triangleIds[batchIndex];
                            XYZ point = pts[r.T[p]];
                            XYZ edge = pts[r.T[p + 1]];
                            XYZ apex = pts[r.T[p + 2]];
                            // A triangle is skipped if any edge is shorter than the threshold, or
                            // if its cross-product length, twice its area, is under the threshold
                            // squared.
                            if (!(point.DistanceTo(edge) < minimumRetainedEdge || edge.DistanceTo(apex) < minimumRetainedEdge || apex.DistanceTo(point) < minimumRetainedEdge || (edge - point).CrossProduct(apex - point).GetLength() < minimumRetainedEdge * minimumRetainedEdge))
                            {
                                builder.AddFace(new TessellatedFace(new List<XYZ> { point, edge, apex }, piecesId));
                                added++;
                            }
                        }
                        builder.CloseConnectedFaceSet();
                        // The warning is issued once per batch that lost any triangle.
                        if (Output != null && added < end - start)
                        {
                            Output.Report.Warn("Skipped a short triangle edge.");
                        }
                        // A batch with no triangles left skips Build.
                        if (added == 0)
                        {
                            continue;
                        }
                        builder.Build();
                        var objects = builder.GetBuildResult().GetGeometricalObjects();
                        if (objects != null)
                        {
                            polygons.AddRange(objects);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Output != null)
                        {
                            Output.Report.Failed++;
                            Output.Report.Warn("Invalid relief facet: " + ex.Message);
                        }
                    }
                }
                if (polygons.Count > 0)
                {
                    // Tile keys are zero-based, so key (0, 2) becomes "G_T1_R3". Untiled relief
                    // uses "G_Relief".
                    pieces.Add((s.Tiled ? $"G_T{item.Key.Item1 + 1}_R{item.Key.Item2 + 1}" : "G_Relief", polygons));
                }
            }
            if (Output != null)
            {
                // Skipped counts groups in which no batch yielded geometry.
                Output.Report.Skipped += materialGroups.Count - pieces.Count;
            }
            return pieces;
        }
        /// <summary>Produces a stable standalone DirectShape per material-tile group so the recipe remains editable.</summary>
        private int GenerateSoftPattern(Face face, PatternOptions o, string wallId)
        {
            int cellCount;
            int triangleCount;
            var pieces = BuildSoftGeometry(face, o, out cellCount, out triangleCount);
            // Generated counts built pieces, whether or not Output manages to write them.
            Output.Report.Generated += pieces.Count;
            if (pieces.Count == 0)
            {
                return 0;
            }
            // The base name is wallId_PatternType_faceId, and each piece appends its tag, e.g.
            // "..._G_T1_R3".
            string text = $"{string.Concat(wallId, "_", o.PatternType)}_{GetFaceUniqueId(face)}";
            int written = 0;
            foreach (var tuple in pieces)
            {
                // Depth is taken from the same SoftSettings that shaped the geometry.
                var depth = SoftSettings(o, face is PlanarFace).Depth;
                // Substring(1) drops the leading "G", so "G_T1_R3" passes "_T1_R3".
                var element = Output.TryWrite(new PatternPiece(tuple.Objects, o.PatternType, tuple.Tag.Length > 0 ? tuple.Tag.Substring(1) : null, o.MaterialId, depth, null), text + tuple.Tag, false);
                if (element != null)
                {
                    written++;
                    // A material is set only when one is given and valid. Failures are counted and
                    // warned about, and the piece still counts as written.
                    if (!(o.MaterialId == null) && o.MaterialId != ElementId.InvalidElementId)
                    {
                        try
                        {
                            var parameter = element.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                            if (parameter != null && !parameter.IsReadOnly)
                            {
                                parameter.Set(o.MaterialId);
                            }
                        }
                        catch (Exception ex)
                        {
                            Output.Report.MaterialFailures++;
                            Output.Report.Warn("Could not set material: " + ex.Message);
                        }
                    }
                    try
                    {
                        var parameter2 = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        // Substring(2) of "G_T1_R3" gives "T1_R3", which becomes "Region T1-R3".
                        string region = (tuple.Tag.Length > 0) ? ("Region " + tuple.Tag.Substring(2).Replace('_', '-')) : "";
                        if (parameter2 != null && !parameter2.IsReadOnly)
                        {
                            parameter2.Set($"{o.DepthStyle}|{o.PatternType}{region}");
                        }
                    }
                    catch
                    {
                    }
                    // Bim registration repeats the tag handling used above, marks tiled pieces
                    // with hasTag and records DepthStyle and Region as extra values.
                    if (this.Bim != null)
                    {
                        bool hasTag = tuple.Tag.Length > 0;
                        var spec = this.Bim.Register(element, o.PatternType, hasTag ? tuple.Tag.Substring(1) : null, o, hasTag);
                        // Screen pieces get their own type name, and every other style uses the
                        // surface engine's type name.
                        spec.TypeName = o.DepthStyle == PatternLab.DepthStyles.Screen ? "Karoug Surface" : FacePatternEngine.SurfacePatternEngine.TypeName;
                        spec.Depth = SoftSettings(o, face is PlanarFace).Depth;
                        // The fold count is appended only when SoftFlutes is positive.
                        spec.Details = $"{spec.Details ?? o.PatternType}|{o.DepthStyle}{(hasTag ? "Region " + tuple.Tag.Substring(2).Replace('_', '-') : "")}" + ((o.SoftFlutes <= 0) ? "" : $"|{o.SoftFlutes} terrain folds");
                        spec.With("DepthStyle", o.DepthStyle);
                        if (hasTag)
                        {
                            spec.With("Region", tuple.Tag.Substring(2));
                        }
                    }
                }
            }
            return written;
        }

        /// <summary>Bounded representative geometry for brief host pattern refreshes.</summary>
        /// <summary>
        /// Shows the pattern of every face as Revit's transient preview, each face with its own copy
        /// of the options. Returns the number of faces shown; failed counts the faces left out.
        /// </summary>
        internal int PreviewPattern(IList<(Element Host, Reference Face)> faces, PatternOptions options, out int failed)
        {
            var geometry = new List<GeometryObject>();
            int shown = 0;
            failed = 0;
            // Each face gets its own cloned options tagged with its host. A reference that does
            // not resolve to a face, or any exception, counts as failed without stopping the other
            // faces.
            foreach (var (host, reference) in faces)
            {
                try
                {
                    if (!(host.GetGeometryObjectFromReference(reference) is Face face)) { failed++; continue; }
                    var o = options.CloneForFace();
                    o.Element = host;
                    o.WallId = host.Id.ToString();
                    geometry.AddRange(ComputePreviewGeometry(face, o));
                    shown++;
                }
                catch { failed++; }
            }
            // All collected geometry is shown in one call, even when every face failed.
            Tortabex.Preview.ModelPreview.Show(_uidoc.Application, geometry, this);
            return shown;
        }

        /// <summary>
        /// Returns soft relief at the lowest detail, or solid preview geometry for non-soft styles.
        /// </summary>
        public List<GeometryObject> ComputePreviewGeometry(Face face, PatternOptions options)
        {
            // A null face or options, or a depth style that is not soft, falls back to the solid
            // preview.
            if (face == null || options == null || !PatternLab.DepthStyles.IsSoft(options.DepthStyle))
            {
                return ComputePreviewSolids(face, options).Cast<GeometryObject>().ToList();
            }
            try
            {
                var preview = options.CloneForFace();
                // Detail 0 selects the smallest point budget, 70000.
                preview.SoftDetail = 0;
                var pieces = BuildSoftGeometry(face, preview, out _, out _);
                return pieces.SelectMany(g => g.Objects).ToList();
            }
            catch
            {
                return new List<GeometryObject>();
            }
        }
        /// <summary>Fast frame+map for live previews.</summary>
        internal static SurfaceLabFrame FastPreviewFrame(Face face, out PatternLab.FaceMap map, out bool planar, out double facet)
        {
            // The default curved-map resolution is 48.
            return FastPreviewFrame(face, out map, out planar, out facet, 48);
        }
        /// <summary>
        /// Builds the frame and a FaceMap. A planar face uses the same three-sample affine mapping
        /// as BuildSoftGeometry, and a curved face uses a grid sampled at the given resolution.
        /// </summary>
        internal static SurfaceLabFrame FastPreviewFrame(Face face, out PatternLab.FaceMap map, out bool planar, out double facet, int resolution)
        {
            // Flattens an XYZ into an [X, Y, Z] array for the FaceMap API.
            static double[] A(XYZ v)
            {
                return new[] {
                    v.X, v.Y, v.Z
                };
            }
            var f = BuildSurfaceLabFrame(face);
            planar = face is PlanarFace;
            if (planar)
            {
                var originSample = f.Sample(new V2(0, 0));
                var o = originSample.P;
                var normal = originSample.N;
                var xAxis = f.Sample(new V2(f.W, 0)).P;
                var zAxis = f.Sample(new V2(0, f.H)).P;
                map = PatternLab.FaceMap.PlanarMap(f.W, f.H, A(o), A((xAxis - o) / f.W), A((zAxis - o) / f.H), A(normal));
            }
            else
            {
                // Each grid sample returns position and normal, so the curved map can offset along
                // local normals.
                map = PatternLab.FaceMap.CurvedMap(f.W, f.H, resolution, (x, y) => { var q = f.Sample(new V2(x, y)); return (A(q.P), A(q.N)); });
            }
            // A facet size is computed only for curved faces; planar faces report 0.
            facet = planar ? 0 : LabFacetSize(f, 1);
            return f;
        }
    }
}
