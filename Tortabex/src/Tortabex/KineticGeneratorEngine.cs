/*
 * Turns kinetic panel layouts on a planar host face into geometry and writes them as model
 * elements. A planar basis maps between face UV and world points. Grid generators yield triangle,
 * rectangle or brick, and hexagon cells, optionally with jittered corners. Clipping helpers cut
 * panel faces to cell fragments and drop degenerate rings, and TriangulateFace splits polygons.
 * WriteFace first checks that the stable face key still matches, then collects the elements
 * already written for that face. It writes either one grouped piece or one piece per module,
 * updating the shared report's counters, and replaces the earlier elements only after at least one
 * panel was created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    public static partial class KineticGeneratorEngine
    {
        private const int MaxPanelsPerFace = 20000;
        /// <summary>
        /// Cap on the estimated cell count of a rectangular or triangular grid; above it, those
        /// generators yield nothing at all.
        /// </summary>
        private const int MaxGridCandidates = 400000;
        private const int MeshBatchSize = 64;
        private const int MaxTrimChecks = 4096;
        private const int MaxTrimSubdivision = 6;
        /// <summary>
        /// Module edge in centimetres; the panel-size property is 90 × 10 × Scale, so a scale of
        /// 1.5 records 1350.
        /// </summary>
        private const double BaseModuleCm      = 90.0;
        /// <summary>
        /// Open fraction used when fade is on, and the weight left to it as fade intensity drops
        /// toward zero.
        /// </summary>
        private const double BaseOpenFraction = 0.5;
        private const int AnimFrameSlot = 0;
        private const int AnimPanelSlot = 1;
        private const int AnimContextSlot = 2;
        private const int AnimMorphSamples = 5;
        internal const string KineticDay = "kinetic.day";

        /// <summary>
        /// Elements this tool already owns on the host and face; WriteFace uses this only when no
        /// BIM run is supplied.
        /// </summary>
        private static IEnumerable<ElementId> OwnedPanels(Document doc, string host, string face) =>
            PatternOutput.Owned(doc, host, face, Bim.BimTool.Kinetic);

        private static bool IsPlate(string type) =>
            type == KineticGeneratorOptions.PanelTpEp || type == KineticGeneratorOptions.PanelTpMypo ||
            type == KineticGeneratorOptions.PanelMpMypo;

        /// <summary>
        /// Builds a prism for plate panel types by extruding a base polygon from the module's
        /// faces. It returns null for any other type, and also on failure. A regeneration failure
        /// is not caught and propagates to the caller.
        /// </summary>
        private static Solid FamilyPlate(string type, List<XYZ[]> faces, KineticGeneratorResult report)
        {
            if (!IsPlate(type)) return null;
            try
            {
                // For PanelMpMypo the six base corners come from faces 4, 5, 0, 1, 2 (vertex 3)
                // and face 3 (vertex 2). Other plate types use the four corners of face 0.
                XYZ[] v = type == KineticGeneratorOptions.PanelMpMypo
                    ? Enumerable.Range(0, 6).Select(c => faces[(c + 4) % 6][c == 5 ? 2 : 3]).ToArray()
                    : new[] { faces[0][0], faces[0][1], faces[0][2], faces[0][3] };
                // With faces from BoxFaces, faces[1][0] is the back corner pb[0] and v[0] is
                // pf[0]. The vector between them therefore spans the plate's thickness.
                XYZ d = type == KineticGeneratorOptions.PanelMpMypo ? faces[1][2] - v[0] : faces[1][0] - v[0];
                var loop = new CurveLoop();
                for (int i = 0; i < v.Length; i++)
                    loop.Append(Line.CreateBound(v[i], v[(i + 1) % v.Length]));
                // The unit direction and the length of d together give the extrusion, so the solid
                // ends exactly at the back corner.
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop }, d.Normalize(), d.GetLength());
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                // The failure is counted and its message recorded; the null result means no family
                // plate for this module.
                report.FamilyFallbacks++;
                report.SetError("Family plate failed: " + ex.Message);
                return null;
            }
        }

        private static void WriteFace(Document doc, KineticGeneratorOptions options,
            KineticGeneratorFaceSelection face, string name, IList<GeometryObject> grouped,
            List<ModuleGeometry> modules, ElementId material, Bim.BimRun bim,
            KineticGeneratorResult report)
        {
            // The face key is recomputed from the live reference and must equal the stored one.
            // Otherwise the method throws before reading or writing any element.
            string host = doc.GetElement(face.HostElementId).UniqueId;
            string referenced = Tortabex.Bim.PixyIdentity.FaceKey(doc, face.FaceReference);
            if (string.IsNullOrEmpty(referenced) || referenced != face.StableFaceReference)
                throw new InvalidOperationException("Stable face key did not survive reconstruction — write aborted.");
            // Earlier outputs are gathered before anything new is written, so the new panels are
            // not among them.
            List<ElementId> previous =
                (bim?.OwnedOnFace(host, referenced) ?? OwnedPanels(doc, host, referenced)).ToList();
            // The digest folds in type, scale, alignment, grid origin, rotation and offsets. A
            // change to any of these changes every logical key written below.
            string settings = Tortabex.Bim.PixyIdentity.SettingsDigest(
                options.PanelType, options.Scale, options.Alignment, options.GridOrigin,
                options.GridRotation, options.OffsetX, options.OffsetY);
            var output = new PatternOutput(doc, host, referenced, settings, null, Bim.BimTool.Kinetic);
            // With no modules, the grouped geometry becomes one element, and CreatedPanels is set
            // to the planned count rather than counted.
            if (modules == null)
            {
                output.Write(new PatternPiece(grouped, KineticGeneratorOptions.LconSingleMelt, null, material),
                             name + options.PanelType, false);
                report.DirectShapes++;
                report.CreatedPanels = report.PlannedPanels;
            }
            else
            {
                // Every non-null family plate is handed over before any module is written.
                if (options.PreferFamilies)
                    output.Families.FindRepeated(
                        modules.Where(m => m.FamilyPlate != null).Select(m => m.FamilyPlate));
                foreach (var m in modules)
                {
                    // Invariant culture keeps the slot text, and the names and keys built from it,
                    // the same on any locale.
                    string slot = m.Slot.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    var element = output.TryWrite(new PatternPiece(m.Geometry, KineticGeneratorOptions.LconModular,
                                                                   slot, material, null, m.FamilyPlate),
                                                  name + options.PanelType + "-" + slot, m.FamilyPlate != null);
                    // A module that could not be written counts as a solid failure and gets
                    // neither BIM data nor a created-panel count.
                    if (element == null) { report.SolidFailures++; continue; }
                    if (element is FamilyInstance) report.FamilyInstances++; else report.DirectShapes++;
                    report.CreatedPanels++;
                    if (bim != null)
                    {
                        var s = bim.Add(element.Id, KineticGeneratorOptions.LconModular);
                        s.Variant = options.PanelType; s.TypeName = "Kinetic " + options.PanelType + " panel";
                        s.HostUniqueId = host; s.MaterialId = material;
                        s.LogicalKey = Tortabex.Bim.PixyIdentity.LogicalKey("kinetic", host, referenced,
                            KineticGeneratorOptions.LconModular, settings, slot);
                        s.Width = m.Width; s.Height = m.Height; s.Scale = options.Scale;
                        s.Details = "Panel" + slot + " type=" + options.PanelType +
                            (m.Clipped ? " cell=clip" : " cell=rect");
                        // Rotation stores OpenFraction × MaxAngle as computed, while RotationAngle
                        // converts it to degrees. For example, 0.785 becomes about 45.
                        if (m.Rigid)
                        {
                            string Csv(XYZ p) => FormattableString.Invariant($"{p.X},{p.Y},{p.Z}");
                            s.Rotation = m.OpenFraction * MaxAngle(options.PanelType);
                            s.With(Bim.BimPropertyNames.RevitAxisWorldLocation, Csv(m.Pivot))
                             .With(Bim.BimPropertyNames.RevitAxisWorldDirection, Csv(m.Axis))
                             .With(Bim.BimPropertyNames.RotationAngle, m.OpenFraction * MaxAngle(options.PanelType) * 180.0 / Math.PI);
                        }
                        // The envelope shape is chosen by priority: clipped wins over rigid, which
                        // wins over rectangle.
                        s.With(Bim.BimPropertyNames.ProductEnvelopeShape, m.Clipped ? "cell-clipped" : m.Rigid ? "rigid-hinged" : "rectangle");
                        s.With("FaceReference", referenced)
                         .With(Bim.BimPropertyNames.BimToolFamily, options.PanelType).With(Bim.BimPropertyNames.BimToolGlobalIndex, m.Slot)
                         .With(Bim.BimPropertyNames.BimToolPanelSize, Math.Round(BaseModuleCm * 10 * options.Scale, 1))
                         .With(Bim.BimPropertyNames.Scale, options.Scale).With(Bim.BimPropertyNames.Clipped, m.Clipped)
                         .With(Bim.BimPropertyNames.OpenFraction, m.OpenFraction)
                         .With(Bim.BimPropertyNames.ProductFade, options.FadeEnabled)
                         .With(Bim.BimPropertyNames.ProductFadeOrigin, options.FadeOrigin)
                         .With(Bim.BimPropertyNames.ProductFadeIntensity, options.FadeIntensity);
                    }
                }
                // Family definitions and family failures are totalled from the output once every
                // module has been tried.
                report.CreatedFamilies += output.Families.CreatedDefinitions;
                report.FamilyFallbacks += output.Report.FamilyFailures;
            }
            // When earlier panels exist and the report holds any solid failure, the method throws
            // instead of replacing them. The report's count may include failures from earlier
            // calls that share it.
            if (previous.Count > 0 && report.SolidFailures > 0)
                throw new InvalidOperationException("No module was replaced because at least one new solid was invalid.");
            // With nothing created, the earlier elements are left untouched.
            if (report.CreatedPanels == 0) return;
            // Without a BIM run, the output settles the earlier elements itself and reports how
            // many it kept. Otherwise the run replaces them.
            if (bim == null)
            {
                output.FinishUnscheduled(previous);
                report.ProtectedOutputs += output.Report.RetainedOutputs;
            }
            else bim.ReplacePrevious(previous, null);
        }

        /// <summary>
        /// 1 cm is 0.0328084 ft, so the 90 cm module is about 2.953 ft.
        /// </summary>
        private static double CmToFt(double cm) => cm * 0.0328084;
        private static double Lerp(double a, double b, double t) => a + (b - a) * t;
        private static XYZ LerpXYZ(XYZ a, XYZ b, double t) =>
            new XYZ(Lerp(a.X, b.X, t), Lerp(a.Y, b.Y, t), Lerp(a.Z, b.Z, t));

        /// <summary>
        /// A near-zero vector falls back to +Z instead of being normalized.
        /// </summary>
        private static XYZ NormalizeXYZ(XYZ v)
        {
            if (v.GetLength() < 1e-9) return new XYZ(0, 0, 1);
            return v.Normalize();
        }

        /// <summary>
        /// U is reference × normal, with Y as the reference for near-horizontal faces and Z
        /// otherwise. For a wall with normal +X, U = Z × X = +Y and V = X × Y = +Z, so U runs
        /// horizontally and V runs up.
        /// </summary>
        private static PlanarBasis GetPlanarBasis(Face face)
        {
            var planarFace = face as PlanarFace;
            if (planarFace == null) throw new InvalidOperationException("Element panel generation requires a planar face.");
            var normal = planarFace.FaceNormal.Normalize();
            var reference = Math.Abs(normal.Z) > 0.999 ? XYZ.BasisY : XYZ.BasisZ;
            var uAxis = reference.CrossProduct(normal).Normalize();
            return new PlanarBasis { Origin = planarFace.Origin, Normal = normal, UAxis = uAxis, VAxis = normal.CrossProduct(uAxis) };
        }

        /// <summary>
        /// U turns by the angle within the plane, and V is recomputed as Normal × U so the frame
        /// stays orthonormal.
        /// </summary>
        private static PlanarBasis Rotate(PlanarBasis basis, double angle)
        {
            var u = basis.UAxis * Math.Cos(angle) + basis.VAxis * Math.Sin(angle);
            basis.UAxis = u;
            basis.VAxis = basis.Normal.CrossProduct(u);
            return basis;
        }

        /// <summary>
        /// Projects onto the two in-plane axes; for points on the plane, PlanarToWorld reverses it
        /// exactly.
        /// </summary>
        private static UV WorldToPlanar(PlanarBasis basis, XYZ pt)
        {
            var delta = pt - basis.Origin;
            return new UV(delta.DotProduct(basis.UAxis), delta.DotProduct(basis.VAxis));
        }

        private static XYZ PlanarToWorld(PlanarBasis basis, UV uv) =>
            basis.Origin + basis.UAxis * uv.U + basis.VAxis * uv.V;

        private static void GetStableFaceBasis(PlanarBasis basis, out XYZ u, out XYZ v)
        {
            u = basis.UAxis;
            v = basis.VAxis;
        }

        private static XYZ GetOutwardFaceNormal(PlanarBasis basis, Element host) =>
            basis.Normal;

        /// <summary>
        /// With fade off the result is 0. With fade on and zero intensity it is 0.5. Otherwise the
        /// driver value is snapped to twentieths of 19 steps and blended. For example, level 0.8
        /// snaps to 15/19 ≈ 0.789, and with intensity 0.5 gives 0.25 + 0.395 ≈ 0.645, clamped to
        /// [0, 1].
        /// </summary>
        private static double CellOpenFraction(KineticGeneratorOptions options, UV cellCenter,
            FaceLayout layout)
        {
            double H = options.FadeEnabled ? BaseOpenFraction : 0.0;
            if (options.FadeEnabled && options.FadeIntensity > 0)
            {
                double level = DriverValue(options, cellCenter, layout);
                double stepped = Math.Round(level * 19.0) / 19.0;
                H = Math.Max(0.0, Math.Min(1.0,
                    BaseOpenFraction * (1.0 - options.FadeIntensity) + stepped * options.FadeIntensity));
            }
            return H;
        }

        /// <summary>
        /// Wave order runs opposite to the driver value: a cell with driver value 1 gets order 0.
        /// </summary>
        private static double CellWaveOrder(KineticGeneratorOptions options, UV cellCenter,
            FaceLayout layout) => 1.0 - DriverValue(options, cellCenter, layout);

        /// <summary>
        /// A cage applies only when options exist and the cage is enabled; otherwise callers get
        /// null.
        /// </summary>
        internal static PatternLab.PatternCage ActiveCage(KineticGeneratorOptions options) =>
            options != null && options.CageEnabled
                ? PatternLab.PatternCage.Active(options.CageData) : null;

        /// <summary>
        /// Without an active cage the digest is the literal "none", so enabling or disabling a cage
        /// changes it.
        /// </summary>
        private static string CageDigest(KineticGeneratorOptions options) =>
            ActiveCage(options)?.Serialize() ?? "none";

        /// <summary>
        /// Freed areas are taken within the face layout bounds. Rings under three points are
        /// dropped, and tuples become V2 points.
        /// </summary>
        private static System.Collections.Generic.List<System.Collections.Generic.List<PatternLab.V2>>
            CageFreedAreas(PatternLab.PatternCage cage, FaceLayout f)
        {
            return cage == null
                ? new System.Collections.Generic.List<System.Collections.Generic.List<PatternLab.V2>>()
                : cage.FreedAreas(f.FU0, f.FV0, f.FU1, f.FV1)
                    .Where(a => a.Count >= 3)
                    .Select(a => a.Select(q => new PatternLab.V2(q.Item1, q.Item2)).ToList()).ToList();
        }

        /// <summary>
        /// Every character that is not an ASCII letter or digit becomes '-', so "a:b/1" turns into
        /// "a-b-1".
        /// </summary>
        private static string PanelNamePrefix(KineticGeneratorFaceSelection faceSel) =>
            "Kinetic-" + faceSel.HostElementId + "-" +
            System.Text.RegularExpressions.Regex.Replace(faceSel.StableFaceReference, @"[^0-9A-Za-z]", "-") + "-";
        // A grid cell: its corners, and their mean as the centre. Clipping and trim fragments are
        // added later, by EnumerateFaceCells.
        private static PanelCell Cell(UV[] verts) => new PanelCell
        {
            Verts = verts,
            Center = new UV(verts.Average(p => p.U), verts.Average(p => p.V))
        };

        // A grid corner moved by the jitter keyed on its position (quarter-cell lattice), so every
        // cell sharing the corner moves it alike; at most 22% of a cell, as the animation's grid.
        private static UV Jittered(CornerJitter jitter, UV p, double spanU, double spanV) =>
            p + jitter.Offset((long)Math.Round(p.U / spanU * 4), (long)Math.Round(p.V / spanV * 4), spanU * 0.22, spanV * 0.22);

        /// <summary>
        /// Rows are sideV·√3/2 apart, and every other row starts half a side further left. Each row
        /// yields triangles with a flat base on the row line and an apex one row up.
        /// </summary>
        private static IEnumerable<PanelCell> GenerateTriGrid(
            double uMin, double uMax, double vMin, double vMax,
            double sideU, double sideV)
        {
            double heightV = sideV * Math.Sqrt(3) / 2.0;
            // The guard multiplies columns by rows plus two. For a 10 × 10 area with side 1, that
            // is 10 × (11.55 + 2) ≈ 135 candidates.
            if (sideU <= 0 || heightV <= 0 || uMax <= uMin || vMax <= vMin ||
                (uMax - uMin) / sideU * ((vMax - vMin) / heightV + 2) > MaxGridCandidates)
                yield break;
            // Starts snap down to multiples of the cell size, so grid lines stay fixed in UV
            // whatever the bounds.
            double uStart = Math.Floor(uMin / sideU) * sideU;
            double vStart = Math.Floor(vMin / heightV) * heightV;
            for (double vb = vStart; vb <= vMax; vb += heightV)
            {
                // Row parity comes from a rounded row index rather than from the accumulated vb,
                // which drifts under repeated addition.
                double stagger = ((long)Math.Round((vb - vStart) / heightV) % 2) == 0 ? 0.0 : 0.5;
                double staggeredStart = uStart - sideU * stagger;
                // The odd-row branch lists the same three points in the other order.
                int row = (int)Math.Round((vb - vStart) / heightV);
                for (double ub = staggeredStart; ub <= uMax; ub += sideU)
                {
                    double ubr = ub + sideU;
                    yield return Cell(
                        row % 2 == 0
                            ? new[] { new UV(ub, vb), new UV(ubr, vb), new UV(ub + sideU * 0.5, vb + heightV) }
                            : new[] { new UV(ub, vb), new UV(ub + sideU * 0.5, vb + heightV), new UV(ubr, vb) });
                }
            }
        }

        private static IEnumerable<PanelCell> GenerateRectGrid(
            double uMin, double uMax, double vMin, double vMax,
            double cw, double ch, bool brick = false, CornerJitter jitter = null)
        {
            // The estimate is columns × (rows + 2); with cw = ch = 1 on a 10 × 10 area that is
            // 120, far below the cap.
            if (cw <= 0 || ch <= 0 || uMax <= uMin || vMax <= vMin ||
                (uMax - uMin) / cw * ((vMax - vMin) / ch + 2) > MaxGridCandidates) yield break;
            double u0 = Math.Floor(uMin / cw) * cw, v0 = Math.Floor(vMin / ch) * ch;
            for (double vb = v0; vb <= vMax; vb += ch)
            {
                // In brick mode every odd row shifts right by half a cell width.
                double off = brick && ((long)Math.Round((vb - v0) / ch) % 2 != 0) ? cw * 0.5 : 0.0;
                for (double ub = u0 + off; ub <= uMax; ub += cw)
                {
                    var cell = new[] { new UV(ub, vb), new UV(ub + cw, vb), new UV(ub + cw, vb + ch), new UV(ub, vb + ch) };
                    yield return Cell(
                            jitter == null ? cell.ToArray()
                                : cell.Select(p => Jittered(jitter, p, cw, ch)).ToArray());
                }
            }
        }

        private static IEnumerable<PanelCell> GenerateHexGrid(
            double uMin, double uMax, double vMin, double vMax,
            double sizeU, double sizeV, CornerJitter jitter = null)
        {
            // Only non-positive sizes or empty bounds stop the enumeration.
            if (sizeU <= 0 || sizeV <= 0 || uMax <= uMin || vMax <= vMin) yield break;
            // Pointy-top hexagons: columns are √3 r apart and rows 1.5·sizeV apart, odd rows
            // shifted by half a column. One extra cell on each side covers hexagons that only
            // partly overlap the bounds.
            double du = sizeU * Math.Sqrt(3.0), dv = sizeV * 3.0 / 2.0, r = sizeU;
            for (double cu = Math.Floor(uMin / du) * du - du; cu <= uMax + du; cu += du)
            {
                for (double cv = Math.Floor(vMin / dv) * dv - dv; cv <= vMax + dv; cv += dv)
                {
                    // Rows whose rounded index is odd are shifted by half a column. With sizeU =
                    // sizeV = 1, columns are about 1.732 apart and rows 1.5 apart.
                    double su = cu + (((long)Math.Round(cv / dv) % 2 != 0) ? du / 2.0 : 0.0);
                    var poly = new List<UV>();
                    for (int c = 0; c < 6; c++)
                    {
                        // Corners sit at −30°, 30°, …, 270°, so the 90° corner is the top point.
                        // sizeU scales the horizontal radius and sizeV the vertical one.
                        double a = Math.PI / 180.0 * (60.0 * c - 30.0);
                        var p = new UV(su + r * Math.Cos(a), cv + sizeV * Math.Sin(a));
                        poly.Add(jitter == null ? p : Jittered(jitter, p, sizeU, sizeV));
                    }
                    yield return Cell(poly.ToArray());
                }
            }
        }

        /// <summary>
        /// Each fragment is simplified and mapped back to world. Fragments reduced below three
        /// points are skipped.
        /// </summary>
        private static void BuildClippedInfill(PlanarBasis basis, PanelCell cell,
            List<XYZ[]> panels)
        {
            foreach (var fragment in cell.Fragments)
            {
                var simplified = SimplifyRing(fragment);
                if (simplified.Count < 3) continue;
                panels.Add(simplified.Select(p => PlanarToWorld(basis, p)).ToArray());
            }
        }

        /// <summary>
        /// Clips each face against each fragment in the plane, keeping one piece per face and
        /// fragment pair. The test is done in projected UV while new points are interpolated in 3D,
        /// so faces off the plane are cut by their projection.
        /// </summary>
        private static List<XYZ[]> ClipFacesToFragments(PlanarBasis basis, List<XYZ[]> faces,
            List<UV[]> fragments, double tolerance = 1e-6)
        {
            // The vertex merge distance is four times the tolerance, but never below 1e-6.
            double vertexMerge = Math.Max(1e-6, tolerance * 4.0);
            var result = new List<XYZ[]>();
            if (faces == null || faces.Count == 0 || fragments == null || fragments.Count == 0) return result;

            // Clippers are made counter-clockwise first, so the sign test below keeps the same
            // side of every edge.
            var clippers = fragments
                .Select(f => PatternLab.Geo.EnsureCcw(f.Select(p => new PatternLab.V2(p.U, p.V)).ToList()))
                .Where(f => f.Count >= 3).ToList();
            foreach (var face in faces)
            {
                if (face == null || face.Length < 3) continue;
                foreach (var clipper in clippers)
                {
                    var piece = face.ToList();
                    for (int ci = 0; ci < clipper.Count && piece.Count >= 3; ci++)
                    {
                        var a = clipper[ci];
                        var b = clipper[(ci + 1) % clipper.Count];
                        var edge = (b - a).Perp;
                        var distance = piece.Select(p =>
                        {
                            var uv = WorldToPlanar(basis, p);
                            return (uv.U - a.X) * edge.X + (uv.V - a.Y) * edge.Y;
                        }).ToList();
                        var output = new List<XYZ>(piece.Count + 2);
                        for (int i = 0; i < piece.Count; i++)
                        {
                            int j = (i + 1) % piece.Count;
                            if (distance[i] >= 0) output.Add(piece[i]);
                            // When an edge crosses the clip line, a point is inserted at t =
                            // d_i/(d_i − d_j). For example, distances 2 and −1 give t = 2/3.
                            if ((distance[i] >= 0) != (distance[j] >= 0))
                                output.Add(piece[i] + (piece[j] - piece[i]) * (distance[i] / (distance[i] - distance[j])));
                        }
                        piece = output;
                    }
                    // Clipping can leave duplicate or collinear points, or zero width; such pieces
                    // are cleaned or dropped.
                    var cleaned = CleanRing3D(piece, vertexMerge);
                    if (cleaned.Count >= 3) result.Add(cleaned.ToArray());
                }
            }
            return result;
        }

        /// <summary>
        /// Removes consecutive and closing near-duplicates, then removes, one at a time, any vertex
        /// closer than merge to the line through its neighbours, rescanning after each removal. A
        /// ring left with under three points comes back empty.
        /// </summary>
        private static List<XYZ> CleanRing3D(List<XYZ> pts, double merge)
        {
            var result = new List<XYZ>();
            foreach (var p in pts)
                if (result.Count == 0 || result[result.Count - 1].DistanceTo(p) > merge) result.Add(p);
            while (result.Count > 1 && result[0].DistanceTo(result[result.Count - 1]) <= merge)
                result.RemoveAt(result.Count - 1);
            bool changed = true;
            while (changed && result.Count >= 3)
            {
                changed = false;
                for (int i = 0; i < result.Count; i++)
                {
                    var p0 = result[(i + result.Count - 1) % result.Count];
                    var p1 = result[i];
                    var p2 = result[(i + 1) % result.Count];
                    double segment = p0.DistanceTo(p2);
                    double height = segment < 1e-12 ? 0 : (p1 - p0).CrossProduct(p2 - p0).GetLength() / segment;
                    if (height < merge)
                    {
                        result.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
            if (result.Count < 3) return new List<XYZ>();
            var normal = XYZ.Zero;
            double longest = 0.0;
            for (int i = 0; i < result.Count; i++)
            {
                // The summed cross products give twice the area vector; divided by the longest
                // edge they estimate width. For example, a 1 × 1e-6 sliver gives 2e-6, below a
                // merge of 4e-6, so it is discarded.
                normal = normal + result[i].CrossProduct(result[(i + 1) % result.Count]);
                longest = Math.Max(longest, result[i].DistanceTo(result[(i + 1) % result.Count]));
            }
            return longest < 1e-12 || normal.GetLength() / longest < merge
                ? new List<XYZ>() : result;
        }

        /// <summary>
        /// Works like the 2D counterpart of CleanRing3D, but stops at three points. It drops a
        /// vertex when its height from the neighbouring chord is under 1e-9, and never returns an
        /// empty ring on its own.
        /// </summary>
        private static List<UV> SimplifyRing(IList<UV> pts)
        {
            const double tolerance = 1e-6;
            var result = new List<UV>();
            foreach (var p in pts)
                if (result.Count == 0 || result[result.Count - 1].DistanceTo(p) > tolerance)
                    result.Add(p);
            if (result.Count > 1 && result[0].DistanceTo(result[result.Count - 1]) <= tolerance)
                result.RemoveAt(result.Count - 1);

            bool changed = true;
            while (changed && result.Count > 3)
            {
                changed = false;
                for (int i = 0; i < result.Count; i++)
                {
                    var a = result[(i + result.Count - 1) % result.Count];
                    var b = result[i];
                    var c = result[(i + 1) % result.Count];
                    double cross = (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);
                    if (Math.Abs(cross) < 1e-9 * Math.Max(1e-9, a.DistanceTo(c)))
                    {
                        result.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Polygons of three points or fewer come back unchanged. Larger ones are triangulated in a
        /// projection chosen from the Newell normal.
        /// </summary>
        internal static List<XYZ[]> TriangulateFace(XYZ[] poly)
        {
            if (poly.Length <= 3) return new List<XYZ[]> { poly };

            var loop = poly.ToList();

            // 평면 좌표화: Newell 법선의 가장 큰 성분에 수직한 평면을 쓴다
            var n = XYZ.Zero;
            for (int i = 0; i < poly.Length; i++) n += poly[i].CrossProduct(poly[(i + 1) % poly.Length]);
            double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
            Func<XYZ, PatternLab.V2> to2d = az >= ax && az >= ay
                ? new Func<XYZ, PatternLab.V2>(p => new PatternLab.V2(p.X, p.Y))
                : ay >= ax ? new Func<XYZ, PatternLab.V2>(p => new PatternLab.V2(p.Z, p.X))
                            : new Func<XYZ, PatternLab.V2>(p => new PatternLab.V2(p.Y, p.Z));

            var outer = loop.Select(to2d).ToList();
            var faces = new List<XYZ[]>();
            List<int> tri = null;
            // Any triangulation exception is swallowed. With no usable indices, the polygon is
            // fanned from vertex 0 instead.
            try { tri = PatternLab.Earcut.Triangulate(outer, new List<List<PatternLab.V2>>(), out _); } catch { tri = null; }

            if (tri == null || tri.Count < 3)
                for (int i = 1; i + 1 < poly.Length; i++)
                    faces.Add(new[] { poly[0], poly[i], poly[i + 1] });
            else
                for (int t = 0; t + 2 < tri.Count; t += 3)
                {
                    var a = poly[tri[t]]; var b = poly[tri[t + 1]]; var c = poly[tri[t + 2]];
                    // Each triangle is rewound when needed so its normal agrees with the Newell
                    // normal n.
                    faces.Add((b - a).CrossProduct(c - a).DotProduct(n) >= 0
                        ? new[] { a, b, c } : new[] { a, c, b });
                }
            return faces;
        }

        /// <summary>
        /// The front quad comes first, then the back quad reversed, then the four sides. faces[0]
        /// and faces[1] begin at pf[0] and pb[0], which FamilyPlate relies on for its extrusion
        /// vector.
        /// </summary>
        private static List<XYZ[]> BoxFaces(XYZ[] pf, XYZ[] pb) => new List<XYZ[]> {
            new []{pf[0],pf[1],pf[2],pf[3]},
            new []{pb[0],pb[3],pb[2],pb[1]},
            new []{pf[0],pb[0],pb[1],pf[1]},
            new []{pf[3],pf[2],pb[2],pb[3]},
            new []{pf[0],pf[3],pb[3],pb[0]},
            new []{pf[1],pb[1],pb[2],pf[2]},
        };
    }
}
