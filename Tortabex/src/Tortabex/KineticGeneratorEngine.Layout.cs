using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Tortabex.Animation;
using Tortabex.Bim;
using Tortabex.PatternLab;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Tortabex
{
    public static partial class KineticGeneratorEngine
    {
        /// <summary>
        /// Read one planar face's boundary and derive a faithful cage.  The
        /// coordinates stay in the face's UV space, so every later layer is
        /// optional.
        /// </summary>
        /// <param name="captureSun">
        /// False skips resolving the site without dropping it.  The preview
        /// resolves its own once, on the slider thread; a reader on a Revit
        /// worker thread would otherwise read the project timezone there.
        /// </param>
        internal static FacePreviewBoundary CaptureFacePreviewBoundary(Face face, Document doc, bool captureSun = true)
        {
            var measured = new Generation();
            if (!(face is PlanarFace planar))
                return null;
            measured.basis = GetPlanarBasis(face);

            IList<CurveLoop> loops = face.GetEdgesAsCurveLoops();
            var rings = loops.Select(r => r.Select(c => measured.ToLocal(c.GetEndPoint(0))).ToList()).ToList();

            Mesh mesh = face.Triangulate(1.0);
            measured.triangles = new List<List<V2>>(mesh.NumTriangles);
            // The tolerance has a floor of 1e-9, so a missing document or a tiny vertex tolerance
            // never makes it zero.
            measured.tolerance = Math.Max(1e-9, doc?.Application.VertexTolerance ?? 1e-8);
            measured.omitted = 0;
            measured.checks = 0;

            // A face whose boundary carries arcs keeps its real trim.  A plane
            // with a straight boundary cannot be distinguished from its own
            // bounding box by any geometric test, so only that case consults
            // the truck mask.
            bool hasCurvedTrim = loops.Any(loop => loop.Any(edge => !(edge is Line)));
            Solid mask = measured.mask = hasCurvedTrim ? null : GeometryCreationUtilities.CreateExtrusionGeometry(loops, measured.basis.Normal, 1.0);
            try
            {
                for (int t = 0; t < mesh.NumTriangles; t++)
                {
                    MeshTriangle tri = mesh.get_Triangle(t);
                    measured.AddTriangle(tri.get_Vertex(0), tri.get_Vertex(1), tri.get_Vertex(2), 0);
                }
                // A face with no kept triangles has nothing to lay out, so it fails here instead
                // of producing an empty preview.
                if (measured.triangles.Count == 0)
                    throw new System.InvalidOperationException(System.Resources.Strings.Kinetic_FaceEmpty);

                // The first loop is the outer boundary regardless of the order
                // Revit returns the others in; layouts key on ordinals 0..n-1.
                List<List<V2>> ordered = rings
                    .OrderByDescending(r => Math.Abs(Geo.SignedArea(r)))
                    .ToList();

                List<double> floors = null;
                // Levels are read only for a near-vertical face whose V axis points mostly upward,
                // where a floor elevation maps onto a V value.
                if (doc != null && Math.Abs(measured.basis.Normal.Z) < 0.3 && Math.Abs(measured.basis.VAxis.Z) > 0.5)
                {
                    try
                    {
                        floors = new FilteredElementCollector(doc)
                            .OfClass(typeof(Level)).Cast<Level>()
                            .Select(l => l.ProjectElevation).ToList();
                    }
                    catch
                    {
                        // Level names and hinge lines are conveniences; an
                        // unresolved level never hides the exact pocket path.
                        floors = null;
                    }
                }
                return new FacePreviewBoundary
                {
                    FloorVs = floors,
                    OuterUV = ToUv(ordered[0]),
                    HolesUV = ordered.Where((_, i) => i > 0).Select(ToUv).ToList(),
                    Rings = rings,
                    Triangles = measured.triangles,
                    Tolerance = measured.tolerance,
                    OmittedTrimFragments = measured.omitted,
                    Normal = RevitGeometryReader.ToVec(measured.basis.Normal),
                    Site = doc != null && captureSun ? FinSun.ResolveSite(doc) : null,
                    FaceAngle = Math.Atan2(planar.XVector.DotProduct(measured.basis.VAxis), planar.XVector.DotProduct(measured.basis.UAxis))
                };
            }
            finally
            {
                // The mask is a transient solid and is released even when the triangle pass
                // throws.
                mask?.Dispose();
            }

            List<UV> ToUv(List<V2> r) => r.Select(p => new UV(p.X, p.Y)).ToList();
        }

        private static FaceLayout Layout(FacePreviewBoundary source, KineticGeneratorOptions options)
        {
            // Aligned re-derives the frame from the host face; Manual is the
            // author's own degrees.
            double angle = options.Alignment == KineticGeneratorOptions.AlignHost ? source.FaceAngle
                : options.Alignment == KineticGeneratorOptions.AlignManual ? options.GridRotation * Math.PI / 180.0
                : 0;
            double cs = Math.Cos(angle), sn = -Math.Sin(angle);
            // The rings are turned about the UV origin into the layout frame (by −angle) and re-sorted
            // by area, so the outer ring stays first after rotation.
            var loops = source.Rings
                .Select(r => r.Select(p => new V2(p.X * cs - p.Y * sn, p.X * sn + p.Y * cs)).ToList())
                .OrderByDescending(r => Math.Abs(Geo.SignedArea(r)))
                .ToList();
            var outer = Geo.Bounds(loops.SelectMany(r => r).ToList());
            // The face bounds come from the unrotated rings, so hinge lines and cage lines keep to
            // the face rather than the rotated grid.
            var face = Geo.Bounds(source.Rings.SelectMany(r => r).ToList());
            return new FaceLayout
            {
                Angle = angle,
                FU0 = face.minX, FV0 = face.minY, FU1 = face.maxX, FV1 = face.maxY,
                U0 = outer.minX, U1 = outer.maxX, V0 = outer.minY, V1 = outer.maxY,
                Rings = loops.Select(r => r.Select(v => new UV(v.X, v.Y)).ToList()).ToList(),
                Openings = loops.Where((_, index) => index > 0).ToList(),
                FloorVs = Math.Abs(angle) < 1e-9 ? source.FloorVs : null,
                Region = new KineticFacadeRegion(source.Triangles.Select(t => t.Select(p => new V2(p.X * cs - p.Y * sn, p.X * sn + p.Y * cs)).ToList()).ToList(), source.Tolerance)
            };
        }

        /// <summary>
        /// The plan-UV field every exporter and surface agrees on, and the
        /// cells inside it.  The placement is kinetic; the lines are not.
        /// </summary>
        public static PreviewLayout GetPreviewLayout(FacePreviewBoundary boundary, KineticGeneratorOptions options)
        {
            List<V2> Ring(List<UV> r) => r.Select(p => new V2(p.U, p.V)).ToList();

            // Checked before any fallback or cache lookup, so a NaN or non-positive scale never
            // reaches the cache key or the cell placement.
            if (!double.IsFinite(options.Scale) || options.Scale <= 0 || !double.IsFinite(options.GridRotation) || !double.IsFinite(options.OffsetX) || !double.IsFinite(options.OffsetY))
                throw new System.InvalidOperationException(System.Resources.Strings.Kinetic_BadParameter);
            // Without a boundary and without faces, a flat rectangle stands in: 1200 by 750 cm
            // with the cage on, 400 by 250 cm without.
            if (boundary == null)
            {
                // Faces are authoritative.
                if (options.Faces != null && options.Faces.Count > 0)
                    return null;
                bool cage = options.CageEnabled;
                var rect = Geo.Rect(0, 0, CmToFt(cage ? 1200 : 400), CmToFt(cage ? 750 : 250));
                boundary = new FacePreviewBoundary
                {
                    Rings = new List<List<V2>> { rect },
                    Tolerance = 1e-8,
                    Triangles = new List<List<V2>> { new List<V2> { rect[0], rect[1], rect[2] }, new List<V2> { rect[0], rect[2], rect[3] } }
                };
            }
            // A boundary carrying only UV rings is triangulated here once, and rings and triangles
            // are written back so later calls skip this step.
            if (boundary.Triangles == null)
            {
                if (boundary.OuterUV == null)
                    return null;
                var outer = Ring(boundary.OuterUV);
                var holes = boundary.HolesUV?.Select(Ring).ToList() ?? new List<List<V2>>();
                var indices = Earcut.Triangulate(outer, holes, out var vertices);
                boundary.Rings = new List<List<V2>> { outer };
                boundary.Rings.AddRange(holes);
                boundary.Triangles = new List<List<V2>>();
                // The index list holds three entries per triangle, so it steps by three.
                for (int index = 0; index < indices.Count; index += 3)
                    boundary.Triangles.Add(new List<V2> { vertices[indices[index]], vertices[indices[index + 1]], vertices[indices[index + 2]] });
                boundary.Tolerance = 1e-8;
            }

            double angle = options.Alignment == KineticGeneratorOptions.AlignHost ? boundary.FaceAngle
                : options.Alignment == KineticGeneratorOptions.AlignManual ? options.GridRotation * Math.PI / 180.0
                : 0;

            // The key covers every option that changes cell placement, formatted with the
            // invariant culture so a comma decimal separator never yields a different key for the
            // same values.
            var layoutKey = (angle, options.Scale, options.PanelType, options.GridOrigin, options.OffsetX, options.OffsetY, CageDigest(options) + string.Format(CultureInfo.InvariantCulture, "|{0}|{1}|{2}", options.PocketPercent, options.VariationSeed, options.Irregularity));
            if (boundary.CachedCells == null || boundary.CacheKey != layoutKey)
            {
                // The rotated layout depends only on the angle and the rings, so it is reused when
                // only placement options changed; a new angle rebuilds it.
                var layout = boundary.CachedLayout?.Angle == angle ? boundary.CachedLayout : Layout(boundary, options);
                var measured = new KineticGeneratorResult();
                // Cells are materialised once per key, so repeated slider moves that only change
                // sun or fade reuse the cache and merely reshade.
                boundary.CachedCells = EnumerateFaceCells(options, layout, CmToFt(BaseModuleCm) * options.Scale, measured).ToList();
                boundary.CacheKey = layoutKey;
                boundary.CachedLayout = layout;
                boundary.CachedCap = measured.PanelsCapped;
            }
            var f = boundary.CachedLayout;
            Tortabex.PatternLab.PatternCage nodeFrame = ActiveCage(options);
            var sun = options.Sun;
            double? sunlight = sun?.Enabled == true && boundary.Site != null
                ? (double?)SunOpenness(FinSun.Direction(boundary.Site, FinSun.DayOfYear(sun.Month, sun.Day), sun.DesignHour),
                    boundary.Normal, sun.ViewPriority)
                : null;
            // The preview cells are the sampler's: each cell's own vertices, centre, lift and trim
            // fragments, shaded by its openness.
            var sampler = new PreviewSampler { options = options, f = f, sunlight = sunlight };
            var cells = boundary.CachedCells.Select(sampler.ToPreview).ToList();

            return new PreviewLayout
            {
                OuterUV = f.Rings[0],
                Rings = f.Rings,
                HolesUV = f.Openings.Select(r => Enumerable.ToList(r.Select(p => new UV(p.X, p.Y)))).ToList(),
                Cells = cells,
                // The uncovered part of the base grid, spelled out cell by
                // cell.
                FreedUV = nodeFrame == null ? null : CageFreedAreas(nodeFrame, f).Select(r => r.Select(p => new UV(p.X, p.Y)).ToList()).ToList(),
                CageLinesUV = nodeFrame == null ? null : CageLines(nodeFrame, f),
                FaceU0 = f.FU0, FaceV0 = f.FV0, FaceU1 = f.FU1, FaceV1 = f.FV1,
                LayoutAngle = f.Angle,
                U0 = f.U0, U1 = f.U1, V0 = f.V0, V1 = f.V1,
                DuLen = 1, DvLen = 1,
                ScreenRotationRadians = boundary.ScreenRotationRadians + f.Angle,
                Capped = boundary.CachedCap
            };
        }

        private static List<List<UV>> CageLines(PatternCage cage, FaceLayout f)
        {
            double w = f.FU1 - f.FU0, h = f.FV1 - f.FV0;
            var lines = new List<List<UV>>();
            // Each line is split into 40 equal segments, so 41 points include both ends.
            const int cagePolylineSamples = 41;
            // Rows and columns are spread from edge to edge, so the first and last lines sit on
            // the face bounds.
            for (int j = 0; j < cage.Rows; j++)
            {
                // PatternCage keeps at least two rows and two columns, so Rows - 1 is never zero.
                double t = (double)j / (cage.Rows - 1);
                lines.Add(Enumerable.Range(0, cagePolylineSamples)
                    .Select(n => new UV(f.FU0 + w * n / (cagePolylineSamples - 1), f.FV0 + h * t)).ToList());
            }
            for (int k = 0; k < cage.Cols; k++)
            {
                double s0 = (double)k / (cage.Cols - 1);
                lines.Add(Enumerable.Range(0, cagePolylineSamples)
                    .Select(n => new UV(f.FU0 + w * s0, f.FV0 + h * n / (cagePolylineSamples - 1))).ToList());
            }
            return lines;
        }

        private static double Openness(KineticGeneratorOptions options, PanelCell cell, FaceLayout layout, double? sun)
        {
            double baseOpen = CellOpenFraction(options, cell.Center, layout);
            if (sun == null) return baseOpen;
            // With the sun on and fade off, the sun alone sets openness; with fade on, both
            // multiply. Example: base 0.6 times sun 0.5 gives 0.3.
            return (options.FadeEnabled ? baseOpen : 1.0) * sun.Value;
        }

        /// <summary>The builders' own panel families, by the engine's family labels.</summary>
        internal enum KineticGeneratorType { RotatingRectangles, HexagonalPlates, Accordion, ClassicBricks }

        /// <summary>The builder's family opens as far as its panel label does.</summary>
        private static double MaxAngle(KineticGeneratorType type) => MaxAngle(type switch
        {
            KineticGeneratorType.RotatingRectangles => FamilyPanelTypeLabels.RotatingRect,
            KineticGeneratorType.HexagonalPlates => FamilyPanelTypeLabels.DiscFlip,
            KineticGeneratorType.Accordion => FamilyPanelTypeLabels.HexPanel,
            _ => FamilyPanelTypeLabels.BrickPixels
        });

        /// <summary>The brick motions: turning about the hinge (the default), randomized, or sliding out.</summary>
        internal static class BrickMotion
        {
            internal const string Rotate = "Rotate";
            internal const string Randomized = "Randomized";
            internal const string Extrude = "Extrude";
        }

        /// <summary>
        /// The engine's failure messages, by key. Their text is not had here: each key is returned
        /// as it is (an opaque token).
        /// </summary>
        private static class Messages
        {
            internal static string Get(string key) => key;
        }

        /// <summary>
        /// Scissor panels open to 55°, folding ones to 180°, and every other type to 90°.
        /// </summary>
        private static double MaxAngle(string type) =>
            type == KineticGeneratorOptions.PanelScissor ? Math.PI * 55.0 / 180.0
            : type == KineticGeneratorOptions.PanelFolding ? Math.PI
            : Math.PI / 2.0;

        /// <summary>
        /// Find the metal and wood materials the heuristic fallback would
        /// assign.  Exposed separately so tests can pin the selection without
        /// allocating geometry.
        /// </summary>
        public static (ElementId Metal, ElementId Wood) FindHeuristicMaterials(Document doc)
        {
            ElementId metalId = ElementId.InvalidElementId;
            ElementId woodId = ElementId.InvalidElementId;
            foreach (Material m in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
            {
                string name = (m.Name ?? "").ToLower();
                // The first material whose name matches wins for each role; the name is
                // lower-cased, so matching ignores case.
                if (metalId == ElementId.InvalidElementId)
                {
                    if (name.Contains("metal") || name.Contains("steel") || name.Contains("aluminum") || name.Contains("alloy"))
                        metalId = m.Id;
                }
                if (woodId == ElementId.InvalidElementId)
                {
                    // A name holding "panel" counts as wood, so a material named for panels can be
                    // chosen for the panel role.
                    if (name.Contains("wood") || name.Contains("timber") || name.Contains("panel"))
                        woodId = m.Id;
                }
            }
            return (metalId, woodId);
        }

        private static (ElementId Frame, ElementId Panel) Materials(Document doc, KineticGeneratorOptions options, KineticGeneratorResult report)
        {
            ElementId Resolve(ElementId id, ElementId replacement)
            {
                // An unset id takes the fallback quietly; only an id that resolves to something
                // other than a material is counted as a failure.
                if (id == (ElementId)null || id == ElementId.InvalidElementId)
                    return replacement;
                if (doc.GetElement(id) is Material)
                    return id;
                if (report != null)
                {
                    report.MaterialFailures++;
                    report.SetError(System.Resources.Strings.Kinetic_Material);
                }
                return replacement;
            }

            ElementId frameId = options.FrameMaterialId;
            ElementId panelId = options.PanelMaterialId;
            var fallback = (ElementId.InvalidElementId, ElementId.InvalidElementId);
            // The heuristic scan runs only if either choice is null or not a material; an invalid
            // id sent here still ends up in Resolve's fallback.
            if (frameId == (ElementId)null || panelId == (ElementId)null || !(doc.GetElement(frameId) is Material) || !(doc.GetElement(panelId) is Material))
                fallback = FindHeuristicMaterials(doc);
            return (Resolve(frameId, fallback.Item1), Resolve(panelId, fallback.Item2));
        }

        /// <summary>
        /// Generate the facade against an already open, group-free document.
        ///
        /// Transaction ownership stays with the caller: the authored command
        /// and the animation export each need to bracket this work in their
        /// own transaction, and a nested Start throws.
        /// </summary>
        public static KineticGeneratorResult Generate(Document doc, KineticGeneratorOptions options) =>
            Generate(doc, options, null);
    }
}
