/*
 * Turns a Revit face and a set of pattern options into pattern geometry. The entry point sends
 * soft-depth and lab patterns to their own generators. Every other pattern becomes a list of UV
 * polygons: they are sized from the face's UV bounds, then optionally faded, zoned, softened and
 * cage-warped, and capped at 1000. In hole mode the polygon extrusions are subtracted from one
 * panel solid in batches of 32, and a failed batch is split in half and retried; in extrusion mode
 * each polygon becomes its own solid, which is written through Output and registered with Bim. The
 * hole builder sets _lastHoleCount and _lastBaseVolume, and CreateFlatWallHoles reads them
 * afterwards, so the solid must be built before they are used.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Tortabex.Bim;
using Tortabex.PatternLab;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using InvalidOperationException = System.InvalidOperationException;

namespace Tortabex
{
    public partial class PatternGenerator
    {
        /// <summary>
        /// Optional; when it is null, created elements are written but get no BIM registration.
        /// </summary>
        internal PatternBimContext Bim { get; set; }
        /// <summary>
        /// CreateFlatWallHoles and CreateFlatPatternExtrusions use this without a null check, so it
        /// must be assigned before they run; the solid builders only skip their report counters
        /// when it is null.
        /// </summary>
        internal PatternOutput Output { get; set; }

        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        /// <summary>
        /// A distance in feet, converted to a UV offset along V using the face's V scale at its
        /// centre; it applies only to straight-triangle solids, not to holes.
        /// </summary>
        private const double StraightSolidTriangleVerticalAlignShiftFeet = 0.2;
        /// <summary>
        /// Number of holes the most recent BuildFlatWallHoleSolid call managed to cut; a preview
        /// call overwrites it as well.
        /// </summary>
        private int _lastHoleCount;
        /// <summary>
        /// Volume of the uncut panel from the most recent hole build; it is the denominator of the
        /// open-area percentage.
        /// </summary>
        private double _lastBaseVolume;
        /// <summary>
        /// One centimetre expressed in feet (0.01 / 0.3048), since Revit geometry is measured in
        /// feet.
        /// </summary>
        private const double LabCm = 0.0328083989501312;
        private const double SoftCm = 0.0328083989501312;
        private const double LabSurfaceMicroOffset = 0.001;

        public PatternGenerator(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;
        }

        /// <summary>
        /// Returns the number of elements created; any failure other than
        /// RegenerationFailedException is rethrown as InvalidOperationException with the localized
        /// generation-error text in front.
        /// </summary>
        internal int GenerateVoidPattern(Face face, PatternOptions options, string wallId = null)
        {
            try
            {
                if (face == null)
                    throw new InvalidOperationException(Text.Get("msg_pattern_error_generation") + ": face is null");

                // An empty wallId falls back to options.WallId and then to "Unknown"; the value
                // becomes part of the element names.
                if (string.IsNullOrEmpty(wallId))
                    wallId = options.WallId ?? "Unknown";

                // Validate face before processing
                if (!ValidateFace(face))
                    throw new InvalidOperationException(Text.Get("msg_pattern_error_face_invalid"));

                // The soft check runs before the lab check, so a soft depth style takes over both
                // lab and polygon patterns unless the drawing is native.
                if (PatternLab.DepthStyles.IsSoft(options.DepthStyle) && !options.IsNativeDrawing)
                    return GenerateSoftPattern(face, options, wallId);

                // Lab patterns are generated on their own surface and do not
                // use the 2D polygon set below.
                if (PatternLabCatalog.IsLab(options.PatternType))
                {
                    // Planar faces go through the dedicated lab pipeline.
                    if (face is PlanarFace planar_lab)
                        return GenerateLabPattern(planar_lab, options, wallId);
                    // Non-planar lab faces are named "Tortabex_<wallId>_<face unique id>", and the
                    // count comes from the surface result.
                    return GenerateLabSurfacePattern(face, options,
                        "Tortabex_" + wallId + "_" + GetFaceUniqueId(face)).CreatedElementCount;
                }

                var patternPolygons = ComputePatternPolygons(face, options);

                // Create pattern geometry directly in Face UV space on the original surface
                return CreatePatternGeometry(_doc, face, patternPolygons, options, wallId);
            }
            catch (RegenerationFailedException)
            {
                // Regeneration failures pass through unchanged instead of being wrapped like the
                // other exceptions below.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(Text.Get("msg_pattern_error_generation") + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Pipeline: size the cells, generate the polygons, then apply fade, open-area zoning,
        /// softening and cage warp in that order, and cap the result; it throws if nothing
        /// survives.
        /// </summary>
        public List<List<UV>> ComputePatternPolygons(Face face, PatternOptions options)
        {
            var bounds = face.GetBoundingBox();
            var boundary = GetUVBoundary(face);
            bool isLines = options.PatternType == PatternTypeNames.VORONOI;

            double size;
            if (isLines)
            {
                // Voronoi uses Scale truncated to an integer and skips the clamping below, e.g.
                // 7.9 becomes 7.
                size = (int)options.Scale;
            }
            else
            {
                double uSpan = bounds.Max.U - bounds.Min.U;
                double vSpan = bounds.Max.V - bounds.Min.V;
                double shortSpan = Math.Min(uSpan, vSpan);
                // Very elongated faces get a larger minimum pattern size.
                double minSize = Math.Max(uSpan, vSpan) / shortSpan > 10.0
                    ? shortSpan * 0.15
                    : shortSpan * 0.05;
                minSize = Math.Max(minSize, 0.01);
                double maxSize = shortSpan * 0.5;
                size = Math.Max(minSize, Math.Min(maxSize, options.Scale));
            }
            // Only Voronoi uses options.Spacing; every other pattern gets 1.0.
            double spacing = isLines ? options.Spacing : 1.0;

            var polygons = GeneratePatternPolygons(bounds.Min.U, bounds.Max.U, bounds.Min.V, bounds.Max.V,
                options.PatternType, size, spacing, boundary, face, options.Margin, options.RotationAngle,
                options.RandomizePattern, options.RandomizationStrength, options.Seed);

            if (options.FadeEnabled && options.FadeIntensity > 0.0)
                polygons = ApplyFadeEffect(polygons, bounds, options.FadeOrigin, options.FadeIntensity, options.FadeAngle, options.FadeReverse);

            if (!string.IsNullOrEmpty(options.OpenAreaZoning) && options.OpenAreaTargets != null && polygons != null && polygons.Count > 0)
            {
                try
                {
                    // The return value is not assigned, so any zoning works on the list passed in;
                    // exceptions are ignored and generation continues.
                    PatternOpenArea.Apply(polygons, bounds, boundary, options.OpenAreaZoning, options.OpenAreaTargets);
                }
                catch { }
            }

            if (options.SoftEdges && options.EdgeRoundness > 0.0 && polygons != null && polygons.Count > 0)
            {
                try
                {
                    // If softening throws, the assignment never happens and the unsoftened
                    // polygons are kept.
                    polygons = SoftenPolygonCorners(face, bounds, polygons, options.EdgeRoundness, SoftEdgeMinSegmentFeet(options));
                }
                catch { }
            }

            // The cage warp maps each polygon within the face's UV box; polygons with fewer than
            // three points are dropped both before and after warping.
            var cage = PatternLab.PatternCage.Active(options.CageData);
            if (cage != null && polygons != null)
            {
                double u0 = bounds.Min.U;
                double v0 = bounds.Min.V;
                double u1 = bounds.Max.U;
                double v1 = bounds.Max.V;
                polygons = polygons
                    .Where(p => p != null && p.Count >= 3)
                    .Select(p => CagePolygon(cage, p, u0, v0, u1, v1))
                    .Where(p => p.Count >= 3)
                    .ToList();
                if (cage.CutOpen && options.CreateHoles)
                {
                    // Freed areas are added after the warp, so they are not warped themselves;
                    // this happens only when the cage cuts open and holes are being created.
                    foreach (var ring in cage.FreedAreas(u0, v0, u1, v1))
                        polygons.Add(ring.Select(q => new UV(q.Item1, q.Item2)).ToList());
                }
            }

            if (polygons == null || polygons.Count == 0)
            {
                double uRange = bounds.Max.U - bounds.Min.U;
                double vRange = bounds.Max.V - bounds.Min.V;
                // If one span is zero, this division yields infinity, which only appears in the
                // message.
                double aspect = Math.Max(uRange, vRange) / Math.Min(uRange, vRange);
                throw new InvalidOperationException(
                    $"No pattern polygons generated: pattern {options.PatternType}, size {size}, " +
                    $"U {bounds.Min.U:F3}..{bounds.Max.U:F3}, V {bounds.Min.V:F3}..{bounds.Max.V:F3}, " +
                    $"span {uRange:F3} x {vRange:F3}, aspect {aspect:F1}");
            }

            // Only the first 1000 polygons are kept; because the cap comes after the cage step,
            // freed areas at the end of the list can be cut off.
            if (polygons.Count > 1000)
                polygons = polygons.Take(1000).ToList();

            return polygons;
        }

        /// <summary>The polygon pushed through the cage warp over the face's uv box.</summary>
        private static List<UV> CagePolygon(PatternCage cage, List<UV> polygon, double u0, double v0, double u1, double v1)
            => cage.Warp(polygon.Select(uv => (uv.U, uv.V)).ToList(), u0, v0, u1, v1).Select(q => new UV(q.x, q.y)).ToList();

        /// <summary>
        /// Never throws on bad input or failed geometry: null arguments, an invalid face, or any
        /// exception during computation give an empty or partial list.
        /// </summary>
        public List<Solid> ComputePreviewSolids(Face face, PatternOptions options)
        {
            var solids = new List<Solid>();
            if (face == null || options == null)
                return solids;

            if (!ValidateFace(face))
                return solids;

            // Lab previews: produce the lab solids of planar faces as-is.
            if (PatternLabCatalog.IsLab(options.PatternType))
            {
                // Non-planar lab faces get no preview and return an empty list.
                if (face is PlanarFace planar_lab)
                {
                    try
                    {
                        // The element count and lab result from the out parameters are not needed
                        // for a preview.
                        int _; LabResult __;
                        solids.AddRange(BuildLabSolids(planar_lab, options, out _, out __));
                    }
                    catch { }
                }
                return solids;
            }

            List<List<UV>> polygons;
            try
            {
                polygons = ComputePatternPolygons(face, options);
            }
            catch
            {
                return solids;
            }

            if (polygons == null || polygons.Count == 0)
                return solids;

            if (options.CreateHoles)
            {
                // Preview the same perforated panel solid that hole creation uses.
                try
                {
                    // This also overwrites _lastHoleCount and _lastBaseVolume, because the hole
                    // builder sets them.
                    var hole = BuildFlatWallHoleSolid(face, polygons, options);
                    if (hole != null)
                        solids.Add(hole);
                }
                catch { }
            }
            else
            {
                solids.AddRange(BuildFlatPatternExtrusionSolids(face, polygons, options));
            }

            return solids;
        }

        /// <summary>
        /// Writes the whole perforated panel as one element and returns 1, or returns 0 when no
        /// hole could be cut.
        /// </summary>
        private int CreateFlatWallHoles(Document doc, Face face, List<List<UV>> polygonsUV, PatternOptions options, string wallId)
        {
            try
            {
                var cuttingSolid = BuildFlatWallHoleSolid(face, polygonsUV, options);
                if (cuttingSolid == null)
                    return 0;

                // A family is preferred only for non-randomized rectangular patterns with more
                // than one cut hole; the element is named "Tortabex_<wallId>_<face unique id>".
                var owned = Output.Write(new PatternPiece(new[] { cuttingSolid },
                    PatternLabNaming.Designs.HolePattern,
                    null, options.MaterialId,
                    (double?)GetTargetThickness(options.Element, options.WallThickness)), "Tortabex_" + wallId + "_" + GetFaceUniqueId(face),
                    options.PreferFamily && options.PatternType == PatternTypeNames.RECTANGULAR && _lastHoleCount > 1 && !options.RandomizePattern);
                if (owned is DirectShape shape)
                    SetMaterial(shape, options.MaterialId, true);
                if (Bim != null)
                {
                    var bimSpec = Bim.Register(owned, PatternLabNaming.Designs.HolePattern, null, options, false);
                    bimSpec.With("Tortabex_Holes_Created", _lastHoleCount);
                    bimSpec.Details += $", Holes_Created: {_lastHoleCount}";
                    bimSpec.Thickness = GetTargetThickness(options.Element, options.WallThickness);
                    // Example: a base volume of 2.0 and a cut panel volume of 1.5 give (1 - 0.75)
                    // * 100 = 25%, clamped to 0..100.
                    if (_lastBaseVolume > 1e-9 && cuttingSolid.Volume > 0.0)
                        bimSpec.OpenAreaPercent = Math.Max(0.0, Math.Min(100.0, (1.0 - cuttingSolid.Volume / _lastBaseVolume) * 100.0));
                    bimSpec.TypeName = Tortabex.Localization.Tortabex.PatternGeneratorPatternvoids;
                }
                // All holes are cut into one panel solid, so one element is created.
                return 1;
            }
            catch (RegenerationFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(Text.Get("msg_pattern_error_holecreate"), ex);
            }
        }

        /// <summary>
        /// Requires a PlanarFace, because of the cast to read the normal; each hole tool is
        /// extruded along that normal by the target thickness. Returns null when the panel cannot
        /// be built or no hole was cut.
        /// </summary>
        private Solid BuildFlatWallHoleSolid(Face face, List<List<UV>> polygonsUV, PatternOptions options)
        {
            var thickness = GetTargetThickness(options.Element, options.WallThickness);
            var panel = CreateBaseWallSolid(face, thickness);
            if (panel == null)
                return null;
            _lastBaseVolume = panel.Volume;
            _lastHoleCount = 0;

            var normal = ((PlanarFace)face).FaceNormal.Normalize();
            var pending = new List<(CurveLoop Loop, double Area)>();
            // Tries to subtract the pending loops in [start, start+count) as one tool; on any
            // mismatch or exception it splits the range in half and recurses, so a batch of 32
            // becomes 16+16, then 8+8, and so on down to single loops.
            void Cut(int start, int count)
            {
                if (count == 0)
                    return;
                try
                {
                    var loops = pending.GetRange(start, count);
                    var toolSolid = GeometryCreationUtilities.CreateExtrusionGeometry(
                        loops.Select(p => p.Loop).ToList(),
                        normal, thickness);
                    // Each pending entry stores its area times the thickness, so the sum is the
                    // volume the tool should have if no loops overlap or merge.
                    var expectedVolume = loops.Sum(p => p.Area);
                    // Relative tolerance with an absolute floor: an expected volume of 0.5 allows
                    // a difference of 5e-9.
                    var tolerance = Math.Max(1e-10, expectedVolume * 1e-8);
                    if (Math.Abs(toolSolid.Volume - expectedVolume) <= tolerance)
                    {
                        var subtracted = BooleanOperationsUtils.ExecuteBooleanOperation(
                            panel, toolSolid, BooleanOperationsType.Difference);
                        var cutVolume = panel.Volume - subtracted.Volume;
                        // A single loop may remove less than its full volume, e.g. a hole that
                        // overlaps the panel edge; a batch must remove exactly its expected
                        // volume.
                        if (subtracted.Volume > 0.0 && cutVolume > 1e-10 &&
                            (count == 1 || Math.Abs(cutVolume - expectedVolume) <= tolerance))
                        {
                            panel = subtracted;
                            _lastHoleCount += count;
                            return;
                        }
                    }
                }
                catch (Exception ex) when (!(ex is RegenerationFailedException))
                {
                    // A failed batch is split and retried below.
                    if (Output != null)
                    {
                        Output.Report.BooleanFailures++;
                        if (count == 1) Output.Report.Warn("Wall hole cut failed: " + ex.Message);
                    }
                }
                // A single loop that fails is dropped; it is counted later among the skipped
                // polygons.
                if (count > 1)
                {
                    if (Output != null) Output.Report.PerformanceFallback = true;
                    int left = count / 2;
                    Cut(start, left);
                    Cut(start + left, count - left);
                }
            }

            if (Output != null) Output.Report.Requested += polygonsUV.Count;
            // Softness is clamped to 0..1 and is zero when soft edges are off.
            double softness = options.SoftEdges ? Math.Max(0.0, Math.Min(1.0, options.EdgeSoftness)) : 0.0;
            foreach (var polygon in polygonsUV)
            {
                // Soft edges: try a tapered hole first; if it fails, the
                // straight hole below is used.
                if (softness > 0.0)
                {
                    try
                    {
                        // A tapered hole is subtracted immediately and on its own, outside the
                        // batching.
                        var taper = CreateTaperedHoleSolid(face, polygon, thickness,
                            thickness * 0.01, softness);
                        if (taper != null)
                        {
                            var subtracted = BooleanOperationsUtils.ExecuteBooleanOperation(
                                panel, taper, BooleanOperationsType.Difference);
                            if (subtracted != null && subtracted.Volume > 0.0 && panel.Volume - subtracted.Volume > 1e-10)
                            {
                                panel = subtracted;
                                _lastHoleCount++;
                                continue;
                            }
                        }
                    }
                    catch (Exception ex) when (!(ex is RegenerationFailedException))
                    {
                        // Fall back to the straight hole below.
                    }
                }

                try
                {
                    double hostArea;
                    // FlatLoop returns the loop's area through hostArea; loops it cannot build are
                    // skipped.
                    var loop = FlatLoop(face, polygon, thickness * 0.01, out hostArea);
                    if (loop == null)
                        continue;
                    pending.Add((loop, hostArea * thickness));
                    // The batch is flushed at 32 loops and cleared, so each batch is indexed from
                    // 0 again.
                    if (pending.Count == 32)
                    {
                        Cut(0, pending.Count);
                        pending.Clear();
                    }
                }
                catch (Exception ex) when (!(ex is RegenerationFailedException))
                {
                    Output?.Report.Warn("Flat hole loop rejected: " + ex.Message);
                }
            }
            // Flushes the last partial batch; Cut returns at once if nothing is pending.
            Cut(0, pending.Count);
            if (Output != null)
            {
                Output.Report.Generated += _lastHoleCount;
                // The skipped count covers rejected loops, failed tapers that also failed
                // straight, and dropped cuts alike.
                Output.Report.Skipped += polygonsUV.Count - _lastHoleCount;
            }
            return _lastHoleCount > 0 ? panel : null;
        }

        private int CreatePatternExtrusions(Document doc, Face face, List<List<UV>> polygonsUV, PatternOptions options, string wallId)
        {
            return CreateFlatPatternExtrusions(doc, face, polygonsUV, options, wallId);
        }

        /// <summary>
        /// Writes one element per extruded solid and returns how many writes succeeded; TryWrite
        /// returning null is not counted.
        /// </summary>
        private int CreateFlatPatternExtrusions(Document doc, Face face, List<List<UV>> polygonsUV, PatternOptions options, string wallId)
        {
            var cuttingSolids = BuildFlatPatternExtrusionSolids(face, polygonsUV, options);
            // Family reuse is limited to four regular pattern types with a uniform thickness, and
            // repeated solids are searched across the whole set before any writing.
            bool preferFamily = options.PreferFamily && !options.RandomizeThickness &&
                (options.PatternType == PatternTypeNames.RECTANGULAR ||
                 options.PatternType == PatternTypeNames.TRIANGULARSTRAIGHT ||
                 options.PatternType == PatternTypeNames.HEXAGONAL ||
                 options.PatternType == PatternTypeNames.CIRCULAR);
            if (preferFamily)
                Output.Families.FindRepeated(cuttingSolids);
            int totalCreated = 0;
            int patternIndex = 0;
            var henceforth = new List<DirectShape>();
            foreach (var cuttingSolid in cuttingSolids)
            {
                // Labels are 1-based and follow the built solids, not the input polygons, so
                // dropped polygons leave no gaps.
                var lbl = (++patternIndex).ToString(CultureInfo.InvariantCulture);
                // Depth is left null under randomized thickness, since the pieces differ in
                // thickness.
                var depth = options.RandomizeThickness ? (double?)null :
                    GetTargetThickness(options.Element, options.WallThickness);
                var owned = Output.TryWrite(new PatternPiece(new[] { cuttingSolid },
                    Tortabex.Localization.Tortabex.PatternGeneratorPatternholes, lbl,
                    options.MaterialId, depth), "Tortabex_" + wallId + "_" + GetFaceUniqueId(face), preferFamily);
                if (owned != null)
                {
                    totalCreated++;
                    if (owned is DirectShape owned_shape) henceforth.Add(owned_shape);
                    if (Bim != null)
                    {
                        var bimSpec = Bim.Register(owned, Tortabex.Localization.Tortabex.PatternGeneratorPatternholes, lbl, options, true);
                        bimSpec.Depth = depth;
                        bimSpec.TypeName = Tortabex.Localization.Tortabex.PatternGeneratorPatternpattern;
                    }
                }
            }
            if (henceforth.Count > 0 && options.MaterialId != null && options.MaterialId != ElementId.InvalidElementId)
            {
                // One regeneration covers all new shapes before their material is set; only
                // DirectShape results with a valid material id are painted.
                doc.Regenerate();
                foreach (var item in henceforth)
                    SetMaterial(item, options.MaterialId, false);
            }
            return totalCreated;
        }

        /// <summary>
        /// Builds one extrusion per polygon; any exception skips just that polygon and is counted
        /// as a boolean failure.
        /// </summary>
        private List<Solid> BuildFlatPatternExtrusionSolids(Face face, List<List<UV>> polygonsUV, PatternOptions options)
        {
            var solids = new List<Solid>();
            var thickness = GetTargetThickness(options.Element, options.WallThickness);
            var voidEndDepth = thickness * 0.01;
            Random thicknessRandom = null;
            if (options.RandomizeThickness)
                thicknessRandom = new Random(options.Seed + 1000);

            double verticalAlignShift = 0.0;
            if (!options.CreateHoles &&
                string.Equals(options.PatternType, PatternTypeNames.TRIANGULARSTRAIGHT, StringComparison.OrdinalIgnoreCase) &&
                Math.Abs(StraightSolidTriangleVerticalAlignShiftFeet) > 1e-9)
            {
                // Example: at 1 foot per UV unit of V, the shift is -0.2 UV.
                double feetPerUvV = GetFeetPerUvVAtFaceCenter(face);
                if (feetPerUvV > 1e-12)
                    verticalAlignShift = -StraightSolidTriangleVerticalAlignShiftFeet / feetPerUvV;
            }

            var rectangularFaceLoops = face.GetEdgesAsCurveLoops();
            var rectangularFaceEdges = rectangularFaceLoops.Count == 1
                ? rectangularFaceLoops[0].ToList()
                : null;
            // True only for a face with one loop of exactly four straight edges where the dot
            // product of each edge's direction with the next has the same sign beyond 1e-8; when
            // true, pieces whose points all lie inside the face skip clipping.
            bool acceptsOutsideCuts = false;
            if (rectangularFaceEdges?.Count == 4)
            {
                var lineEdges = rectangularFaceEdges.OfType<Line>().ToList();
                if (lineEdges.Count == rectangularFaceEdges.Count)
                {
                    var directions = lineEdges.Select(line => line.Direction).ToArray();
                    // (index + 1) & 3 wraps the last edge back to the first.
                    var tangents = Enumerable.Range(0, 4)
                        .Select(index => directions[index].DotProduct(directions[(index + 1) & 3]))
                        .ToArray();
                    acceptsOutsideCuts = tangents.All(t => t > 1e-8) ||
                        tangents.All(t => t < -1e-8);
                }
            }

            Solid planarPanel = null;
            if (Output != null) Output.Report.Requested += polygonsUV.Count;
            foreach (var polygonUV in polygonsUV)
            {
                try
                {
                    double thickAtPoint = thickness;
                    if (thicknessRandom != null)
                    {
                        // Multiplier range is 0.5 to 0.5 + strength; a strength of 1 gives 0.5 up
                        // to just under 1.5 times the thickness.
                        double randomMultiplier = 0.5 + thicknessRandom.NextDouble() * options.ThicknessRandomizationStrength;
                        thickAtPoint = thickness * randomMultiplier;
                    }

                    var polygon = verticalAlignShift != 0.0 ? ShiftPolygonInV(polygonUV, verticalAlignShift) : polygonUV;

                    var solid = CreateFlatHoleSolid(
                        face,
                        polygon,
                        thickAtPoint,
                        voidEndDepth);
                    if (solid != null &&
                        (!acceptsOutsideCuts || !polygon.All(face.IsInside)))
                    {
                        // Built at most once, and only if a piece needs clipping; its thickness
                        // times max(1, 0.5 + strength) covers the thickest random piece, e.g. 1.5
                        // times the base at strength 1.
                        if (planarPanel == null)
                            planarPanel = CreateBaseWallSolid(
                                face, thickness * Math.Max(1.0, 0.5 + options.ThicknessRandomizationStrength));
                        // Clip the piece to the panel over the face region.
                        solid = BooleanOperationsUtils.ExecuteBooleanOperation(
                            solid, planarPanel, BooleanOperationsType.Intersect);
                    }
                    // Solids of 0.0001 cubic feet or less are discarded, and so are empty
                    // intersection results.
                    if (solid != null && solid.Volume > 0.0001)
                        solids.Add(solid);
                }
                catch (Exception ex)
                {
                    if (Output != null)
                    {
                        Output.Report.BooleanFailures++;
                        Output.Report.Warn("Pattern piece rejected: " + ex.Message);
                    }
                }
            }
            if (Output != null)
            {
                Output.Report.Generated += solids.Count;
                Output.Report.Skipped += polygonsUV.Count - solids.Count;
            }
            return solids;
        }

        /// <summary>
        /// Plain Euclidean distance between two UV points, e.g. (0,0) to (3,4) is 5.
        /// </summary>
        private static double RingDistance((double u, double v) a, (double u, double v) b)
        {
            double du = a.u - b.u, dv = a.v - b.v;
            return Math.Sqrt(du * du + dv * dv);
        }
    }
}
