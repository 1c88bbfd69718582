/*
 * Generates kinetic façade panels on selected host faces of a Revit document, and computes the
 * same geometry for an in-memory preview. Generate takes each distinct face in its own
 * SubTransaction and calls BuildFaceGeometry to turn the face's layout cells into meshes. It then
 * calls WriteFace to emit them, and rolls back both the subtransaction and the BIM checkpoint when
 * a face ends with no created panels. Each cell's openness comes from a driver field that
 * OpeningField builds from the options and caches per layout, keyed by DriverDigest. Preview and
 * generation share the PreviewBoundary cached on each face selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using RegenerationFailedException = Autodesk.Revit.Exceptions.RegenerationFailedException;
using Tortabex.Bim;

namespace Tortabex
{
    public static partial class KineticGeneratorEngine
    {
        internal static KineticGeneratorResult Generate(Document doc, KineticGeneratorOptions options, BimRun bim)
        {
            KineticGeneratorResult res = new KineticGeneratorResult();
            // A failed validation returns a result carrying only the error; nothing is written to
            // the document.
            if (!options.TryValidate(out string problem)) { res.SetError(problem); return res; }
            // An enabled sun driver resolves its project site up front, before any panel is written.
            if (options.Sun?.Enabled == true) options.Sun.Site = FinSun.ResolveSite(doc);
            // The 0.001 ft floor keeps a zero or negative scale from producing a zero-sized
            // module; with scale 0 the side becomes 0.001.
            double physicalSide = Math.Max(0.001, CmToFt(BaseModuleCm) * options.Scale);
            (ElementId smid, ElementId mmid) = Materials(doc, options, res);
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // Selections that share a stable face reference collapse to the first one, so a face
            // picked twice is generated once.
            foreach (var faceSel in options.Faces.GroupBy(f => f.StableFaceReference).Select(g => g.First()))
            {
                // The checkpoint is taken before any face output exists, so BIM records for a face
                // that fails can be undone; it stays null when no BIM run is given.
                BimRun.Checkpoint? checkpoint = bim?.Mark();
                SubTransaction st = new SubTransaction(doc);
                try
                {
                    if (st.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Could not start the kinetic face transaction.");
                    // This face's counts go into a separate result, so created-element counts
                    // reach the total only after the subtransaction commits.
                    KineticGeneratorResult partial = new KineticGeneratorResult();
                    try
                    {
                        // The list is null only when there is no BIM run and families are not in
                        // play (not preferred, or not a plate panel type). A non-null list
                        // switches BuildFaceGeometry from batched meshes to per-module geometry.
                        List<ModuleGeometry> retained = bim == null && (!options.PreferFamilies || !IsPlate(options.PanelType))
                            ? null : new List<ModuleGeometry>();
                        // Passing true forces the opening boundary to be recaptured from the
                        // current host geometry.
                        var geos = BuildFaceGeometry(doc, options, faceSel, physicalSide, smid, mmid, true, partial, out string namePrefix, retained);
                        if (geos != null && geos.Count > 0)
                            WriteFace(doc, options, faceSel, namePrefix, geos, retained, mmid, bim, partial);
                        // A face that yields zero created panels is treated as a failure, so its
                        // subtransaction is rolled back as a whole.
                        if (partial.CreatedPanels == 0)
                            throw new InvalidOperationException(partial.LastError ?? "No kinetic modules could be regenerated for this face.");
                        if (st.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("The kinetic face transaction did not commit.");
                        res.CreatedPanels += partial.CreatedPanels;
                        res.DirectShapes += partial.DirectShapes;
                        res.FamilyInstances += partial.FamilyInstances;
                        res.CreatedFamilies += partial.CreatedFamilies;
                    }
                    catch (Exception ex) when (!(ex is RegenerationFailedException))
                    {
                        // Rollback is attempted only while the subtransaction is still started; if
                        // Revit refuses it, the exception is rethrown rather than leaving the
                        // document half-changed.
                        if (st.GetStatus() == TransactionStatus.Started && st.RollBack() != TransactionStatus.RolledBack)
                            throw;
                        // Undoes BIM records written for this face since the checkpoint.
                        if (checkpoint.HasValue) bim.RollbackTo(checkpoint.Value);
                        res.FacesWithoutPanels++;
                        res.SetError(ex.Message);
                    }
                    // Diagnostics are cumulative across every face, including faces that later fail and roll back.
                    res.PlannedPanels += partial.PlannedPanels;
                    res.RequestedModules += partial.RequestedModules;
                    res.ClippedModules += partial.ClippedModules;
                    res.OpeningIntersections += partial.OpeningIntersections;
                    res.PanelsCapped |= partial.PanelsCapped;
                    res.SolidFailures += partial.SolidFailures;
                    res.InvalidPolygons += partial.InvalidPolygons;
                    res.OmittedTrimFragments += partial.OmittedTrimFragments;
                    res.FamilyFallbacks += partial.FamilyFallbacks;
                    res.MaterialFailures += partial.MaterialFailures;
                    res.BatchRetries += partial.BatchRetries;
                    res.ProtectedOutputs += partial.ProtectedOutputs;
                    // Per-face warnings are appended to the overall error list whether or not the
                    // face committed.
                    foreach (string warning in partial.Warnings) res.SetError(warning);
                }
                finally { st.Dispose(); }
            }
            // Elapsed time covers every face, including failed ones.
            res.DurationMs = sw.ElapsedMilliseconds;
            return res;
        }

        // Builds all panel geometry for one selected host face without touching the
        // document. Generation and the interactive preview share this exact code path.
        static IList<GeometryObject> BuildFaceGeometry(
            Document doc, KineticGeneratorOptions options,
            KineticGeneratorFaceSelection faceSel, double physicalSide,
            ElementId smid, ElementId mmid, bool refreshBoundary,
            KineticGeneratorResult res, out string namePrefix,
            List<ModuleGeometry> modules = null)
        {
            // The prefix stays null when the face is rejected before a layout exists.
            namePrefix = null;
            var geos = new List<GeometryObject>();
            // Collects solid/material polygon pairs for the batched path; it is only used when
            // modules is null.
            var batch = new List<(List<XYZ[]> s, List<XYZ[]> m)>();

            Element host = doc.GetElement(faceSel.HostElementId);
            // A missing reference or deleted host counts the face as without panels instead of
            // throwing.
            if (faceSel.FaceReference == null || host == null) { res.FacesWithoutPanels++; return null; }
            Face face = host.GetGeometryObjectFromReference(faceSel.FaceReference) as Face;
            if (face == null) { res.FacesWithoutPanels++; return null; }

            FacePreviewBoundary captured = faceSel.PreviewBoundary;
            // Recapture happens when forced, when nothing is cached, or when the host, its version
            // guid or the stable reference changed. Preview passes false, so an unchanged face
            // reuses its stored boundary.
            if (refreshBoundary || captured == null || captured.SourceHost != host.UniqueId
                || captured.HostVersion != host.VersionGuid || captured.SourceFace != faceSel.StableFaceReference)
            {
                captured = CaptureFacePreviewBoundary(face, doc, true);
                if (captured == null)
                {
                    res.FacesWithoutPanels++;
                    res.SetError("Captured opening or roof boundaries could not be used for this face.");
                    return null;
                }
                // Stamping the boundary with its source lets later calls detect whether it is
                // still current.
                captured.HostVersion = host.VersionGuid;
                captured.SourceHost = host.UniqueId;
                captured.SourceFace = faceSel.StableFaceReference;
                faceSel.PreviewBoundary = captured;
            }
            // Omitted trim fragments are added on every call, including when a stored boundary is
            // reused.
            res.OmittedTrimFragments += captured.OmittedTrimFragments;
            FaceLayout layout = Layout(captured, options);
            // Rotating the basis by the layout angle makes cell U/V coordinates map to world space
            // in the laid-out direction.
            PlanarBasis basis = Rotate(GetPlanarBasis(face), layout.Angle);
            namePrefix = PanelNamePrefix(faceSel);
            IEnumerable<PanelCell> cells = EnumerateFaceCells(options, layout, physicalSide, res);
            // Sun openness is computed once per face and shared by all of its cells.
            double? sunOpenness = FaceSunOpenness(options, basis, host);
            foreach (var c in cells)
            {
                // soh is the list later meshed with smid, and m2 the one meshed with mmid.
                List<XYZ[]> soh = new List<XYZ[]>(), m2 = new List<XYZ[]>();
                try
                {
                    double open = (Openness(options, c, layout, sunOpenness));
                    if (c.Fragments != null)
                    {
                        // Cells cut by openings are built whole and then clipped to the cell's fragments.
                        List<XYZ[]> cs = new List<XYZ[]>(), cm = new List<XYZ[]>();
                        BuildPanel(options.PanelType, basis, c, open, host, cs, cm, options);
                        soh = ClipFacesToFragments(basis, cs, c.Fragments, captured.Tolerance);
                        m2 = ClipFacesToFragments(basis, cm, c.Fragments, captured.Tolerance);
                    }
                    else
                        BuildPanel(options.PanelType, basis, c, open, host, soh, m2, options);
                    // Degenerate polygons or out-of-range points abort only this cell; the catch
                    // below counts it as a solid failure.
                    if (soh.Concat(m2).Any(t => t.Length < 3 || !t.All(XYZ.IsWithinLengthLimits)))
                        throw new InvalidOperationException("A panel projected outside Revit's supported coordinate range. Move this face closer to the model origin.");
                    // Polygons with coincident neighbouring points within tolerance are dropped
                    // rather than passed to the mesher.
                    soh.RemoveAll(t => RevitProfileGeometry.HasDuplicateAdjacentPoints(t, captured.Tolerance));
                    m2.RemoveAll(t => RevitProfileGeometry.HasDuplicateAdjacentPoints(t, captured.Tolerance));
                    bool edgeApplied = false;
                    string edgeFailure = null;
                    if (c.Fragments != null)
                    {
                        // A clipped cell needs at least one m2 polygon, and a trial BuildMesh
                        // confirms Revit accepts the clipped edge.
                        edgeApplied = m2.Count > 0;
                        edgeFailure = edgeApplied ? null : "The solid edge required by the opening boundary collapsed.";
                        if (edgeApplied)
                        {
                            try { edgeApplied = BuildMesh(soh, m2, smid, mmid) != null; if (!edgeApplied) edgeFailure = "Revit rejected the solid edge after clipping."; }
                            catch (Exception ex) when (!(ex is RegenerationFailedException)) { edgeApplied = false; edgeFailure = ex.Message; }
                        }
                        if (!edgeApplied)
                        {
                            // When the clipped edge cannot be built, fall back to a closed flat infill
                            // over the clipped cell.
                            res.EdgeFallbacks++;
                            // Only the first fallback reason is kept; later ones just increment
                            // the count.
                            if (res.FirstEdgeFallback == null) res.FirstEdgeFallback = edgeFailure;
                            soh.Clear();
                            m2.Clear();
                            // Zero openness makes the module record the flat infill as closed.
                            open = 0;
                            BuildClippedInfill(basis, c, m2);
                            m2.RemoveAll(t => RevitProfileGeometry.HasDuplicateAdjacentPoints(t, captured.Tolerance));
                        }
                    }
                    // The throw also counts a solid failure in the catch, so such a cell raises
                    // both counters.
                    if (m2.Count == 0) { res.InvalidPolygons++; throw new InvalidOperationException("A panel produced no material geometry."); }
                    // In batch mode the cell is queued and flushed every MeshBatchSize cells;
                    // PlannedPanels is counted inside FlushBatch, and continue skips the
                    // per-module path.
                    if (modules == null) { batch.Add((soh, m2)); if (batch.Count >= MeshBatchSize) FlushBatch(); continue; }
                    // In per-module mode each cell is meshed on its own, with materials applied.
                    var sol = BuildMesh(soh, m2, smid, mmid);
                    if (sol == null) throw new InvalidOperationException("Revit could not replay this validated panel mesh.");
                    var mg = new ModuleGeometry
                    {
                        Geometry = sol, Slot = c.Slot, OpenFraction = open, Clipped = c.Fragments != null,
                        Pivot = PlanarToWorld(basis, c.Center),
                        Axis = basis.UAxis.CrossProduct(basis.Normal),
                        Width = c.Verts.Max(v => v.U) - c.Verts.Min(v => v.U),
                        Height = c.Verts.Max(v => v.V) - c.Verts.Min(v => v.V),
                        // Clipped modules carry per-module geometry; rigid assemblies repeat one
                        // profile and can become Revit families.
                        Rigid = c.Fragments == null && (options.PanelType == KineticGeneratorOptions.PanelTypeLouver ||
                            options.PanelType == KineticGeneratorOptions.PanelTypeVelum ||
                            options.PanelType == KineticGeneratorOptions.PanelTypeFin ||
                            options.PanelType == KineticGeneratorOptions.PanelTypeWall && options.BrickMotion != KineticGeneratorOptions.BrickMotionAngle)
                    };
                    // For louvers the pivot moves off the face by 3.5% of the smaller side. For a
                    // 2 by 3 cell that is 0.07 along the normal.
                    if (options.PanelType == KineticGeneratorOptions.PanelTypeLouver)
                    {
                        // Louver hinges sit slightly in front of the face and turn about an axis
                        // lying in the face plane.
                        mg.Pivot += basis.Normal * (Math.Min(mg.Width, mg.Height) * 0.035);
                        mg.Axis = basis.Normal.CrossProduct(basis.VAxis);
                    }
                    // Only unclipped modules get a family plate, since clipped ones carry their
                    // own geometry.
                    if (options.PreferFamilies && !mg.Clipped)
                        mg.FamilyPlate = FamilyPlate(options.PanelType, m2, res);
                    modules.Add(mg);
                    // In per-module mode the panel is counted here instead of in FlushBatch.
                    geos.AddRange(sol); res.PlannedPanels++;
                }
                catch (Exception ex) when (!(ex is RegenerationFailedException)) { res.SolidFailures++; res.SetError(ex.Message); }
            }
            // Flushes the final partial batch left over after the cell loop.
            FlushBatch();
            // A face that produced no geometry counts as both a solid failure and a face without
            // panels.
            if (geos == null || geos.Count == 0) { res.SolidFailures++; res.FacesWithoutPanels++; return null; }
            return geos;

            // Shares batch, geos and res with the enclosing method; each call either accepts the
            // whole batch or retries its items one by one.
            void FlushBatch()
            {
                if (batch.Count == 0) return;
                // On success all queued cells are counted at once, e.g. a batch of 40 adds 40
                // planned panels.
                if (TryCreate(doc, batch, out var created, out string error))
                {
                    geos.AddRange(created);
                    res.PlannedPanels += batch.Count;
                    batch.Clear();
                    return;
                }
                // An isolated numerically invalid panel must never discard unrelated valid panels.
                res.BatchRetries++;
                res.SetError(error);
                foreach (var item in batch)
                {
                    if (TryCreate(doc, new List<(List<XYZ[]> s, List<XYZ[]> m)> { item }, out var solo, out string singleError))
                    { geos.AddRange(solo); res.PlannedPanels++; continue; }
                    res.SolidFailures++; res.SetError(singleError);
                }
                // Clearing after the retry keeps failed items from being retried in the next
                // flush.
                batch.Clear();
            }
        }

        // One batch of panels built as one mesh. A batch Revit rejects reports why instead of
        // throwing, so the caller can retry its panels one by one. The panels' materials are set on
        // the written output, so the faces carry none.
        private static bool TryCreate(Document doc, List<(List<XYZ[]> s, List<XYZ[]> m)> batch,
            out IList<GeometryObject> created, out string error)
        {
            // Both outputs start null so every return path leaves them assigned.
            created = null;
            error = null;
            try
            {
                // All solid polygons and all material polygons in the batch are concatenated into
                // two lists, so one call meshes every panel in the batch.
                created = BuildMesh(batch.SelectMany(b => b.s).ToList(), batch.SelectMany(b => b.m).ToList(),
                    ElementId.InvalidElementId, ElementId.InvalidElementId);
                if (created != null) return true;
                // A null mesh is reported through a localized message rather than treated as an
                // exception.
                error = Messages.Get("build.tessellationEmpty");
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException)) { error = ex.Message; }
            return false;
        }

        /// <summary>
        /// Computes the union of all faces' panel geometry without writing to the document.
        /// </summary>
        public static IList<GeometryObject> ComputePreviewGeometry(Document doc, KineticGeneratorOptions options)
        {
            var previewGeos = new List<GeometryObject>();
            // Null or invalid options yield an empty list rather than an error.
            if (options == null || !options.TryValidate(out string _)) return previewGeos;
            double physicalSide = Math.Max(0.001, CmToFt(BaseModuleCm) * options.Scale);
            (ElementId smid, ElementId mmid) = Materials(doc, options, null);
            // This result only absorbs diagnostics from BuildFaceGeometry; it is discarded after
            // preview.
            var res = new KineticGeneratorResult();
            // Unlike Generate, preview iterates every selection without collapsing duplicates.
            foreach (var fs in options.Faces)
            {
                try
                {
                    // With refreshBoundary false and no module list, preview reuses matching
                    // stored boundaries and takes the batched mesh path.
                    var geos = BuildFaceGeometry(doc, options, fs, physicalSide, smid, mmid, false, res, out _);
                    if (geos != null) previewGeos.AddRange(geos);
                }
                catch (Exception ex) when (!(ex is RegenerationFailedException))
                {
                    // A failing face is traced and skipped so the other faces still preview.
                    System.Diagnostics.Trace.TraceWarning("[Pixy][Kinetic Generator] Preview face failed: " + ex.Message);
                }
            }
            return previewGeos;
        }

        // Stable references encode both element and face, so the current host id is recovered
        // from the stored face reference.
        public static void RefreshFaceSelection(Document doc, KineticGeneratorFaceSelection selection)
        {
            // Null inputs or an empty stable reference leave the selection unchanged.
            if (selection == null || doc == null || string.IsNullOrEmpty(selection.StableFaceReference)) return;
            try
            {
                // The parsed reference supplies both the face reference and the host element id.
                Reference parsed = Reference.ParseFromStableRepresentation(doc, selection.StableFaceReference);
                selection.FaceReference = parsed;
                // If parsing throws, only the face reference is cleared; HostElementId keeps its
                // old value, and BuildFaceGeometry then counts the face as without panels.
                selection.HostElementId = parsed.ElementId;
            }
            catch (Exception) { selection.FaceReference = null; }
        }

        /// <summary>
        /// Maps a named corner to (U, V) percentages. V is 100 at the bottom and 0 at the top, and
        /// any other value maps to the centre (50, 50).
        /// </summary>
        internal static (double U, double V) LegacyOriginPercent(string origin) => origin switch
        {
            KineticGeneratorOptions.OriginBottomLeft    => (0, 100),
            KineticGeneratorOptions.OriginBottomRight   => (100, 100),
            KineticGeneratorOptions.OriginTopLeft       => (0, 0),
            KineticGeneratorOptions.OriginTopRight      => (100, 0),
            _                                           => (50, 50)
        };

        /// <summary>
        /// True for drivers that read the driver X/Y position.
        /// </summary>
        internal static bool DriverUsesPosition(string driver) =>
            driver == KineticGeneratorOptions.DriverPoint ||
            driver == KineticGeneratorOptions.DriverWaveBand ||
            driver == KineticGeneratorOptions.DriverRipple;

        /// <summary>
        /// True for drivers that read the driver angle.
        /// </summary>
        internal static bool DriverUsesAngle(string driver) =>
            driver == KineticGeneratorOptions.DriverLine ||
            driver == KineticGeneratorOptions.DriverWaveBand ||
            driver == KineticGeneratorOptions.DriverRipple;

        /// <summary>
        /// True for drivers that read the reach; the line driver uses angle but not reach.
        /// </summary>
        internal static bool DriverUsesReach(string driver) =>
            driver == KineticGeneratorOptions.DriverPoint ||
            driver == KineticGeneratorOptions.DriverWaveBand ||
            driver == KineticGeneratorOptions.DriverRipple ||
            driver == KineticGeneratorOptions.DriverNoise ||
            driver == KineticGeneratorOptions.DriverStudioSequence;

        // Encodes the driver options into the key of the cached field.
        static string DriverDigest(KineticGeneratorOptions o)
        {
            // A null image path becomes empty so the key stays well formed.
            string image = o.DriverImage ?? "";
            try
            {
                // Replacing the image at the same path must invalidate the cached field.
                if (o.Driver == KineticGeneratorOptions.DriverImageName && System.IO.File.Exists(image))
                    image += "|" + System.IO.File.GetLastWriteTimeUtc(image).Ticks;
            }
            catch { }
            // Ten fields joined with "|" under the invariant culture, so the key does not change
            // with the locale's decimal separator. Text and image only enter the key for their own
            // drivers.
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}",
                o.Driver, o.DriverX, o.DriverY, o.DriverAngle, o.DriverReach, o.DriverInvert,
                o.Driver == KineticGeneratorOptions.DriverTextName ? (o.DriverText ?? "") : "",
                o.Driver == KineticGeneratorOptions.DriverImageName ? image : "",
                o.VariationSeed, o.Scale);
        }

        // Builds the driver field (u, v) -> 0..1 over the face box and caches it per layout
        // until the driver options change.
        static System.Func<double, double, double> OpeningField(KineticGeneratorOptions options, FaceLayout layout)
        {
            // The cache lookup needs both the same layout instance and an identical digest.
            string key = DriverDigest(options);
            if (FieldCache.TryGetValue(layout, out FieldHolder cached) && cached.Key == key)
                return cached.Field;
            // Width and height are floored at 1e-6 so a collapsed layout cannot give zero extents.
            double w = Math.Max(1e-6, layout.U1 - layout.U0), h = Math.Max(1e-6, layout.V1 - layout.V0);
            // The cell size is floored at 0.05 ft, independent of the 0.001 ft floor used for
            // panels.
            double cell = Math.Max(0.05, CmToFt(BaseModuleCm) * options.Scale);
            System.Func<double, double, double> local;
            if (options.Driver == KineticGeneratorOptions.DriverRipple) local = RippleField(options, w, h);
            else
            {
                // Invert is false here because inversion is applied by the wrapper below, for the
                // ripple field too.
                var lab = new Tortabex.PatternLab.LabSettings
                {
                    Width = w, Height = h, CellFt = cell, Seed = options.VariationSeed, Invert = false,
                    Driver = options.Driver switch
                    {
                        var d when d == KineticGeneratorOptions.DriverLine      => Tortabex.PatternLab.LabDriver.Line,
                        var d when d == KineticGeneratorOptions.DriverWaveBand  => Tortabex.PatternLab.LabDriver.WaveBand,
                        var d when d == KineticGeneratorOptions.DriverNoise     => Tortabex.PatternLab.LabDriver.Noise,
                        var d when d == KineticGeneratorOptions.DriverImageName     => Tortabex.PatternLab.LabDriver.Image,
                        var d when d == KineticGeneratorOptions.DriverTextName      => Tortabex.PatternLab.LabDriver.Text,
                        var d when d == KineticGeneratorOptions.DriverStudioSequence => Tortabex.PatternLab.LabDriver.OpeningsAndFloors,
                        _ => Tortabex.PatternLab.LabDriver.Point
                    },
                    DriverX = Clamp01(options.DriverX / 100.0), DriverY = Clamp01(options.DriverY / 100.0),
                    DriverAngleDeg = options.DriverAngle,
                    DriverReach = Clamp01(options.DriverReach / 100.0),
                    Text = string.IsNullOrWhiteSpace(options.DriverText) ? "PIXY" : options.DriverText,
                    ImagePath = options.DriverImage?.Trim().Trim('"'),
                    Openings = layout.Openings?.Select(l => l.ToList()).ToList() ?? new List<List<Tortabex.PatternLab.V2>>(),
                    FloorLines = layout.FloorVs?.Where(v => v > 0 && v < h).ToList() ?? new List<double>()
                };
                local = Tortabex.PatternLab.Fields.Build(lab);
            }
            // Invert and origin are read once, so the returned closure does not read the options
            // again.
            bool invert = options.DriverInvert;
            double u0 = layout.U0, v0 = layout.V0;
            // The field takes layout-space coordinates and shifts them by the layout origin; with
            // U0 = 10, u = 12 samples local u = 2.
            var field = new System.Func<double, double, double>((u, v) =>
            {
                double value = local(u - u0, v - v0);
                return invert ? 1.0 - value : value;
            });
            // AddOrUpdate replaces any stale field held for this layout.
            FieldCache.AddOrUpdate(layout, new FieldHolder { Key = key, Field = field });
            return field;
        }

        // Plane wave for the ripple; (dx, dy) is the travel direction and the reach sets the wavelength.
        static System.Func<double, double, double> RippleField(KineticGeneratorOptions o, double w, double h)
        {
            // Travel direction is a unit vector from the driver angle; 0 degrees travels along +U.
            double a = o.DriverAngle * Math.PI / 180.0, dx = Math.Cos(a), dy = Math.Sin(a);
            // The wavelength runs from 12% of the longer side at reach 0 to the full side at reach
            // 100, with a 0.5 floor. For w = 20, h = 10 and reach 50 it is (0.12 + 0.44) × 20 =
            // 11.2.
            double wl = Math.Max(0.5, (0.12 + 0.88 * Clamp01(o.DriverReach / 100.0)) * Math.Max(w, h));
            // The wave origin is the driver point as a clamped fraction of the face box.
            double cx = Clamp01(o.DriverX / 100.0) * w, cy = Clamp01(o.DriverY / 100.0) * h;
            // Output stays within 0..1 and is 0.5 at the driver point, where d = 0.
            return (u, v) => { double d = ((u - cx) * dx + (v - cy) * dy) / wl; return 0.5 + 0.5 * Math.Sin(2 * Math.PI * d); };
        }

        /// <summary>
        /// Clamps to 0..1; a driver X of 150 percent becomes 1.
        /// </summary>
        static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        // Falls back to 0.5 when the field cannot be evaluated.
        static double DriverValue(KineticGeneratorOptions options, UV center, FaceLayout layout)
        {
            // A null options or layout also yields the neutral 0.5.
            if (options == null || layout == null) return 0.5;
            try { return OpeningField(options, layout)(center.U, center.V); }
            catch { return 0.5; }
        }
    }
}
