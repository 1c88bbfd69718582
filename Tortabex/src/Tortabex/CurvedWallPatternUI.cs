/*
 * Builds patterned pieces on one Revit face and writes them out as DirectShape elements.
 * GenerateSurfacePatternFromStraightOptions copies the options into instance fields, then
 * BuildSurfacePatternGeometry turns the face's UV box into grid cells or Voronoi cells. Each
 * cell's polygon passes the trim test and is extruded with a TessellatedShapeBuilder, along the
 * face normal or radially on an arc wall. AppendPieceGeometry records where each piece starts in
 * one shared geometry list through the thread-static _pieceStarts and counts failures in the
 * static _lastRunSkippedPieces; the entry method resets both before building. Fading changes each
 * piece's opening size according to its position relative to a chosen origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>
    /// Holds the settings of one run in instance fields, which
    /// GenerateSurfacePatternFromStraightOptions overwrites on each call, so one instance can serve
    /// several runs. The helper methods read those fields instead of taking them as parameters.
    /// </summary>
    public class CurvedWallPatternUI
    {
        /// <summary>
        /// Read only by ResolveMaterialId, to check that a requested id names a Material.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Decides whether Voronoi takes the arc-wall path and how GetSurfaceRealDimensions
        /// measures the U span.
        /// </summary>
        private Element _hostElement;
        private ElementId _selectedMaterialId = ElementId.InvalidElementId;
        private bool _createSolids;
        private bool _fadingEnabled = false;
        /// <summary>
        /// Compared against a fixed set of origin keys in CalculateSurfaceOpeningRatio; a value
        /// that matches none of them takes the radial fade from the centre.
        /// </summary>
        private string _fadingOrigin = bva.epy.nV();
        private double _fadingIntensity = 1.0;
        private double _fadingAngle = 0.0;
        private bool _fadingReverse = false;
        /// <summary>
        /// When set, each piece's thickness is multiplied by 0.5 + r × strength, with r drawn from
        /// the run's fixed-seed Random.
        /// </summary>
        private bool _randomizeThickness;
        private double _thicknessRandomizationStrength;
        /// <summary>
        /// Set only when the pattern option is Voronoi; null sends the Voronoi builders to
        /// DefaultVoronoiSeed.
        /// </summary>
        private int? _straightVoronoiSeed;
        /// <summary>
        /// Voronoi cell count from the options; when null, the Voronoi builders use cols × rows
        /// instead.
        /// </summary>
        private int? _straightVoronoiCellCount;
        /// <summary>
        /// Physical cell size, set only for non-Voronoi patterns; null makes the grid helpers fall
        /// back to the square gridDensity layout.
        /// </summary>
        private double? _straightPatternCellSizeFt;
        /// <summary>
        /// Floor applied to the base thickness before randomization. A random factor of 0.5 can
        /// still halve it, so a 0.01 ft piece can end up 0.005 ft thick.
        /// </summary>
        private const double MinimumPatternThicknessFeet = 0.01; // 1/8 inch
        /// <summary>
        /// Lifts each piece's base off the face along its normal. The same distance is the merge
        /// tolerance for duplicate XYZ points and the minimum edge length in IsDegenerate.
        /// </summary>
        private const double FaceMicroOffsetFeet = 0.001;
        /// <summary>
        /// Seed used when no Voronoi seed was supplied; the seed is forced to at least 1 either
        /// way.
        /// </summary>
        private const int DefaultVoronoiSeed = 42;
        // Surface-local trim frame: every generated cell must lie inside the
        // face's own trim loop. Face.IsInside alone also accepts points just
        // outside the face. Set at the start of each surface build.
        private PatternGenerator.SurfaceLabFrame trim;
        public CurvedWallPatternUI(Document doc)
        {
            _doc = doc;
        }

        // Counts pieces refused by the trim check or whose build failed
        // (reported as the skipped-piece count).
        private static int _lastRunSkippedPieces;
        // Geometry index at which each generated piece starts.
        [ThreadStatic]
        private static List<int> _pieceStarts;

        /// <summary>
        /// Applies three tests to a UV polygon: every vertex lies on the face or within tolerance
        /// of its outer loop, no edge crosses the outer loop, and no opening is crossed or
        /// enclosed. Every refusal adds one to _lastRunSkippedPieces, so a caller that tests two
        /// polygons for the same piece can count one skip per failed test.
        /// </summary>
        private bool WithinTrim(Face face, IList<UV> polygon)
        {
            bool Fits()
            {
                // A null vertex can come from the arc-wall path, where face.Project may yield no
                // UV point; such a polygon is refused rather than tested.
                if (polygon.Count < 3 || polygon.Any(q => q is null)) return false;
                // A vertex outside the face is allowed only within 1e-8 ft of
                // the face's own trim loop (API precision).
                const double TrimEpsilonFeet = 1e-8;
                foreach (UV uv in polygon)
                {
                    if (!face.IsInside(uv) && PatternLab.Geo.DistToPolygonEdges(trim.FromUV(uv), trim.Outer) > TrimEpsilonFeet)
                        return false;
                }
                // A cell chord may not cross the trim boundary or swallow an interior
                // opening (re-entrant loops that still pass per-vertex tests).
                List<Tortabex.PatternLab.V2> p = polygon.Select(trim.FromUV).ToList();
                // Vertices can all pass while an edge between them leaves the face, as with a cell
                // spanning a notch; the crossing test catches that.
                if (PatternLab.Geo.CrossesContour(p, trim.Outer)) return false;
                foreach (List<Tortabex.PatternLab.V2> h in trim.Openings)
                    if (PatternLab.Geo.CrossesContour(p, h) || PatternLab.Geo.PointInPolygon(h[0], p)) return false;
                return true;
            }
            // The test sits in a local function so that every early false return reaches the
            // single counter increment.
            if (Fits()) return true;
            _lastRunSkippedPieces++;
            return false;
        }
        /// <summary>
        /// Computes the UV box, grid counts and physical scale of the face, then dispatches on
        /// pattern type. Voronoi goes to one of two Voronoi builders, triangles get a shrunk
        /// triangle per cell, and the other types get a shape centred in each cell. Returns the
        /// geometry of all accepted pieces, in the order they were built.
        /// </summary>
        private List<GeometryObject> BuildSurfacePatternGeometry(Face face, int gridDensity, double surfaceThickness, double holeRatio, PatternType patternType, ElementId materialId)
        {
            // Must run before any WithinTrim call, because WithinTrim reads this frame for its
            // outer loop and openings.
            trim = PatternGenerator.BuildSurfaceLabFrame(face);
            List<GeometryObject> geometry = new List<GeometryObject>();
            BoundingBoxUV bbox = face.GetBoundingBox();
            double uMin = bbox.Min.U;
            double uMax = bbox.Max.U;
            double vMin = bbox.Min.V;
            double vMax = bbox.Max.V;
            bool isSolidMode = _createSolids;
            (int cols, int rows) = CalculateSurfaceGridCounts(face, bbox, gridDensity, _straightPatternCellSizeFt, patternType);
            bool randomizeThickness = _randomizeThickness;
            double randomizationStrength = _thicknessRandomizationStrength;
            // The fixed seed makes randomized thickness repeat across runs with the same input; it
            // is separate from the Voronoi seed.
            Random random = new Random(42);
            (double realUDistance, double realVDistance) = GetSurfaceRealDimensions(face, bbox);
            // Converts UV spans to feet. Example: a real U distance of 20 ft over a U span of 10
            // gives 2 ft per unit; the 1e-9 floor avoids dividing by zero on a degenerate box.
            double feetPerU = realUDistance / Math.Max(1e-9, uMax - uMin);
            double feetPerV = realVDistance / Math.Max(1e-9, vMax - vMin);
            const double minimumCellSizeFt = 0.1;
            // For non-Voronoi runs this is options.Scale (at least 0.1); without a cell size it is
            // half the grid density, so a density of 10 gives 5 ft.
            double cellSizeFt = Math.Max(minimumCellSizeFt, _straightPatternCellSizeFt ?? (gridDensity * 0.5));
            // Keeps the opening-ratio divisions below finite when holeRatio is zero or negative.
            double safeHoleRatio = Math.Max(1e-6, holeRatio);
            if (patternType == PatternType.Voronoi)
            {
                // On an arc wall, Voronoi runs on a flat rectangle with the face's
                // physical proportions and is then bent onto the arc. Other faces
                // keep the direct UV path below.
                if (_hostElement is Wall curvedWall && curvedWall.Location is LocationCurve arcLoc && arcLoc.Curve is Arc wallArc)
                {
                    // The arc-wall builder works in its own flat coordinates, so it returns here
                    // and the UV-based Voronoi call below is skipped.
                    AddCurvedWallVoronoiPattern(geometry, face, wallArc, cols, rows, surfaceThickness, holeRatio, materialId, isSolidMode, randomizeThickness, randomizationStrength, random);
                    return geometry;
                }
                AddSurfaceVoronoiPattern(geometry, face, uMin, uMax, vMin, vMax, cols, rows, surfaceThickness, holeRatio, materialId, isSolidMode, randomizeThickness, randomizationStrength, random);
            }
            else
            {
                // Cells carry their own UV bounds and column/row indices; the indices drive the
                // staggered offsets and the triangle orientation below.
                List<SurfaceGridCell> cells = CreateSurfaceGridCells(face, bbox, cols, rows, _straightPatternCellSizeFt, patternType);
                foreach (SurfaceGridCell cell in cells)
                {
                    double cuMin = cell.U0;
                    double cuMax = cell.U1;
                    double cvMin = cell.V0;
                    double cvMax = cell.V1;
                    double cuRange = cuMax - cuMin;
                    double cvRange = cvMax - cvMin;
                    // Odd hexagon columns move up half a cell in V, and odd rows of circles and
                    // rounded rhombi move half a cell in U, to make staggered rows. Example: a
                    // cell with V from 2 to 4 becomes 3 to 5. A shifted cell can run past the box,
                    // and the trim test then decides.
                    if (patternType == PatternType.Hexagonal && (cell.Col % 2) == 1)
                    {
                        cvMin += cvRange * 0.5;
                        cvMax += cvRange * 0.5;
                    }
                    else if ((patternType == PatternType.Circular) || patternType == PatternType.RoundedRhombus)
                    {
                        if ((cell.Row % 2) == 1)
                        {
                            cuMin += cuRange * 0.5;
                            cuMax += cuRange * 0.5;
                        }
                    }
                    double pieceThickness = Math.Max(MinimumPatternThicknessFeet, surfaceThickness);
                    if (randomizeThickness)
                    {
                        // With strength 1 the factor spans 0.5 to 1.5, so a 0.2 ft piece ends up
                        // between 0.1 and 0.3 ft. A negative strength is treated as 0, which
                        // halves every piece.
                        double randomThicknessFactor = 0.5 + (random.NextDouble() * Math.Max(0d, randomizationStrength));
                        pieceThickness *= randomThicknessFactor;
                    }
                    // The triangle is anchored at the cell's minimum corner, with a base 2 × hu
                    // wide and a height of hv. Example: cell U 0–1, V 0–1 with even col+row gives
                    // (-1,-0.5), (1,-0.5), (0,0.5); odd parity flips it so the apex points down.
                    if (patternType == PatternType.Triangular)
                    {
                        double cu = cuMin;
                        double ccv = cvMin;
                        double hu = cuMax - cuMin;
                        double hv = cvMax - cvMin;
                        List<UV> triagLoc;
                        if (((cell.Col + cell.Row) % 2) != 0)
                        {
                            triagLoc = new List<UV>
                            {
                         new UV(cu - hu, ccv + hv / 2),
                         new UV(cu + hu, ccv + hv / 2),
                         new UV(cu, ccv - hv / 2)
                            };
                        }
                        else
                        {
                            triagLoc = new List<UV>
                            {
                                new UV(cu - hu, ccv - hv / 2),
                                new UV(cu + hu, ccv - hv / 2),
                                new UV(cu, ccv + hv / 2)
                            };
                        }
                        List<UV> localPolygon = triagLoc;
                        // Only a tiny triangle, ±0.0001 UV around the anchor corner, must lie on
                        // the face here; the full shape is tested later by WithinTrim.
                        if (IsCellInside(face, new UV(cu - 0.0001, ccv - 0.0001),
                                        new UV(cu + 0.0001, ccv - 0.0001),
                                        new UV(cu, ccv + 0.0001)))
                        {
                            double openingRatio = CalculateSurfaceOpeningRatio(holeRatio, uMin, uMax, vMin, vMax, cu, ccv);
                            // The fade-adjusted ratio relative to the base ratio gives a factor,
                            // and the shrink applied is 0.85 × that factor, clamped to 0.1–0.98.
                            // Example: with no fading, 0.8/0.8 gives 1 and a scale of 0.85; a
                            // faded ratio of 0.4 gives 0.5 and a scale of 0.425.
                            double compFactor = Math.Max(0.05, Math.Min(1.2, openingRatio / safeHoleRatio));
                            UV centroid = CalculateUvCenter(localPolygon);
                            double compScale = Math.Max(0.1, Math.Min(0.98, 0.85 * compFactor));
                            List<UV> compensatedLocal = ScaleUvPolygon(localPolygon, centroid, compScale);
                            // Scaling keeps the vertex count, so the outer and inner triangles
                            // stay paired by index for the annular prism.
                            localPolygon = RemoveDuplicateUvPoints(localPolygon, 0.0000001);
                            compensatedLocal = RemoveDuplicateUvPoints(compensatedLocal, 0.0000001);
                            // Solid mode tests the shrunk triangle that it will build. Frame mode
                            // tests the full triangle, because its frame reaches out to that
                            // outline.
                            if (localPolygon.Count >= 3 && compensatedLocal.Count >= 3 &&
                                WithinTrim(face, isSolidMode ? compensatedLocal : localPolygon))
                            {
                                // Solid mode extrudes the shrunk triangle alone. Frame mode
                                // extrudes the band between the full and shrunk triangles, which
                                // leaves a triangular hole.
                                if (isSolidMode)
                                {
                                    AddSurfacePolygonPiece(geometry, face, pieceThickness, materialId, compensatedLocal);
                                }
                                else
                                {
                                    TessellatedShapeBuilder pieceBuilder = CreatePieceBuilder();
                                    AddSurfaceAnnularPrism(pieceBuilder, face, pieceThickness, materialId, localPolygon, compensatedLocal);
                                    AppendPieceGeometry(geometry, pieceBuilder);
                                }
                            }
                        }
                        // Triangles never reach the centred-shape path below.
                        continue;
                    }
                    double uc = (cuMin + cuMax) / 2;
                    double vc = (cvMin + cvMax) / 2;
                    // Cell dims in physical feet (not raw UV).
                    double feetPerUForSize = realUDistance / Math.Max(1e-9, uMax - uMin);
                    double feetPerVForSize = realVDistance / Math.Max(1e-9, vMax - vMin);
                    // Fallback feet-per-unit rates, used when the face derivatives at the centre
                    // cannot be read.
                    double shapeSizeMulX = Math.Max(1e-9, feetPerUForSize);
                    double shapeSizeMulV = Math.Max(1e-9, feetPerVForSize);
                    if (patternType == PatternType.Parallelogram)
                    {
                        // The first placement uses the face-wide average rates, so that the
                        // derivatives below are sampled near the shape's real centre.
                        GetParallelogramShapeCenterUv(cuMin, cvMin, cellSizeFt, feetPerU, feetPerV, out uc, out vc);
                    }
                    try
                    {
                        // BasisX and BasisY of the derivative transform are the rates of change of
                        // the surface point with U and V, so their lengths are feet per UV unit at
                        // this point. Shapes then keep their physical size where the
                        // parametrization is not uniform; on a cylinder of radius 10 with U as the
                        // angle, BasisX is about 10 long.
                        Transform t = face.ComputeDerivatives(new UV(uc, vc));
                        if (t != null)
                        {
                            double bu = t.BasisX.GetLength();
                            double bv = t.BasisY.GetLength();
                            if (bu > 1e-9) shapeSizeMulX = bu;
                            if (bv > 1e-9) shapeSizeMulV = bv;
                        }
                    }
                    catch { /* keep feetPerU-based fallback */ }
                    // Recompute parallelogram center with the actual magnitudes.
                    if (patternType == PatternType.Parallelogram)
                    {
                        GetParallelogramShapeCenterUv(cuMin, cvMin, cellSizeFt, shapeSizeMulX, shapeSizeMulV,
                            out uc, out vc);
                    }
                    // The opening factor is passed as sizeMul, so fading scales the shape itself.
                    // Example: scale 2 ft and factor 1 give a rectangle with 0.8 ft half-sides; a
                    // factor of 0.5 halves them.
                    double openingRatioRegular = CalculateSurfaceOpeningRatio(holeRatio, uMin, uMax, vMin, vMax, uc, vc);
                    double compFactorRegular = Math.Max(0.05, Math.Min(1.2, openingRatioRegular / safeHoleRatio));
                    List<UV> pointsRegular = CreateSurfacePatternUvsPhysical(patternType, uc, vc,
                        cuMin, cuMax, cvMin, cvMax, cellSizeFt,
                        shapeSizeMulX, shapeSizeMulV,
                        compFactorRegular,
                        cell.Col, cell.Row);
                    pointsRegular = RemoveDuplicateUvPoints(pointsRegular, 0.0000001);
                    if (pointsRegular.Count >= 3 && WithinTrim(face, pointsRegular))
                    {
                        // A frame fills the whole cell rectangle, so in frame mode that rectangle
                        // must pass the trim test too. If it fails, one skip is counted even
                        // though the shape itself passed.
                        if (isSolidMode || WithinTrim(face, new UV[] { new UV(cuMin, cvMin), new UV(cuMax, cvMin), new UV(cuMax, cvMax), new UV(cuMin, cvMax) }))
                        {
                            if (isSolidMode)
                            {
                                AddSurfacePolygonPiece(geometry, face, pieceThickness, materialId, pointsRegular);
                            }
                            else
                            {
                                // Builds a plate covering the cell rectangle with the shape cut
                                // out, so neighbouring cells join into a perforated sheet.
                                AddSurfaceFrameCellPiece(geometry, face, pieceThickness, materialId, cuMin, cuMax, cvMin, cvMax, pointsRegular);
                            }
                        }
                    }
                }
            }
            return geometry;
        }
        /// <summary>
        /// Entry point for one face. Resets the skip counter, resolves the material and thickness,
        /// and copies the options into fields. It then builds the geometry and writes it, either as
        /// one DirectShape or as one per piece registered with the BIM context, and reports the
        /// counts of generated and skipped pieces.
        /// </summary>
        internal SurfacePatternResult GenerateSurfacePatternFromStraightOptions(Face face, Element hostElement, PatternOptions options, string directShapeName, double areaScale, PatternBimContext bim, PatternOutput output)
        {
            SurfacePatternResult result = new SurfacePatternResult();
            _lastRunSkippedPieces = 0;
            _hostElement = hostElement;
            _selectedMaterialId = ResolveMaterialId(options.MaterialId, out bool materialUnavailable);
            result.MaterialAssignmentFailed = materialUnavailable;
            double thickness = GetTargetThickness(hostElement, options.WallThickness, out bool thicknessClamped);
            result.ThicknessClampedToMinimum = thicknessClamped;
            // Area scale is limited to 0.1–1; it shrinks both the Voronoi cell count and the
            // fallback grid density.
            areaScale = Math.Max(0.1, Math.Min(1.0, areaScale));
            _straightVoronoiSeed = options.PatternType == bva.epy.nJ() ? Math.Max(1, options.Seed) : (int?)null;
            // Example: Spacing 40 with areaScale 0.5 gives 20 cells; Spacing 6 gives 3, raised to
            // the minimum of 5.
            _straightVoronoiCellCount = options.PatternType == bva.epy.nJ() ? Math.Max(5, (int)Math.Round(options.Spacing * areaScale)) : (int?)null;
            _straightPatternCellSizeFt = options.PatternType == bva.epy.nJ() ? (double?)null : Math.Max(0.1, options.Scale);
            // Without holes the run builds separate solid shapes; with holes it builds frames
            // around openings.
            _createSolids = !options.CreateHoles;
            _fadingEnabled = options.EnableFading;
            _fadingIntensity = options.FadeRadius;
            _fadingAngle = options.FadeAngle;
            _fadingReverse = options.FadeReverse;
            _randomizeThickness = options.RandomizeThickness;
            _thicknessRandomizationStrength = options.ThicknessRandomizationStrength;
            // An empty origin falls back to the same default key as the field initializer.
            _fadingOrigin = string.IsNullOrEmpty(options.FadeOrigin) ? bva.epy.nV() : options.FadeOrigin;
            // For Voronoi, 20 cells gives ceil(√20) = 5. Otherwise density is 20/Scale ×
            // √areaScale, rounded and kept within 2–80: Scale 2 with areaScale 1 gives 10, and
            // Scale 0.1 gives 200, clamped to 80. Non-Voronoi runs also set a cell size, so this
            // density matters only when the real dimensions cannot be measured.
            int gridDensity = options.PatternType == bva.epy.nJ() && _straightVoronoiCellCount.HasValue
                ? Math.Max(2, (int)Math.Ceiling(Math.Sqrt(_straightVoronoiCellCount.Value)))
                : Math.Max(2, Math.Min(80, (int)Math.Round((20.0 / Math.Max(0.1, options.Scale)) * Math.Sqrt(areaScale))));
            // Surface runs use a fixed opening ratio; the options' opening ratio is not applied here.
            double holeRatio = 0.8;
            PatternType patternType = GetPatternTypeFromName(options.PatternType);
            // AppendPieceGeometry adds to this list only when it is non-null, so it has to exist
            // before the build starts.
            _pieceStarts = new List<int>();
            List<GeometryObject> geometry;
            List<int> starts;
            try { geometry = BuildSurfacePatternGeometry(face, gridDensity, thickness, holeRatio, patternType, _selectedMaterialId); }
            finally { starts = _pieceStarts; _pieceStarts = null; }
            bool materialFailed;
            // Without a BIM context all pieces go into a single DirectShape; with one, each piece
            // becomes its own element.
            if (bim == null)
            {
                result.CreatedElementCount = CreateFaceDirectShape(geometry, directShapeName, _selectedMaterialId, out materialFailed, output);
            }
            else
            {
                result.CreatedElementCount = CreateFaceDirectShapesForBim(geometry, starts, directShapeName, _selectedMaterialId, out materialFailed, bim, options, thickness, output);
            }
            // Each generated piece counts once; skipped pieces add to the requested total.
            output.Report.Generated += starts?.Count ?? geometry.Count;
            output.Report.Requested += (starts?.Count ?? geometry.Count) + _lastRunSkippedPieces;
            result.SkippedPieceCount = _lastRunSkippedPieces;
            result.MaterialAssignmentFailed |= materialFailed;
            return result;
        }
        /// <summary>
        /// With a cell size, the counts come from the real dimensions divided by the pattern's
        /// physical pitch, rounded up and kept within 1–300. Example: 12 × 9 ft with a rectangular
        /// pitch of 2 ft gives 6 columns and 5 rows. Without a size, or on a face too small to
        /// measure, the result is a square grid of at least 2.
        /// </summary>
        private (int cols, int rows) CalculateSurfaceGridCounts(Face face, BoundingBoxUV bbox, int fallbackDensity, double? targetCellSizeFt, PatternType patternType)
        {
            if (targetCellSizeFt.HasValue)
            {
                (double realUDistance, double realVDistance) = GetSurfaceRealDimensions(face, bbox);
                double targetFt = Math.Max(0.1, targetCellSizeFt.Value);
                (double pitchXFt, double pitchZFt) = GetSurfacePhysicalCellPitchesFt(patternType, targetFt);
                if (realUDistance > 1e-6 && realVDistance > 1e-6) {
                    int cols = Math.Max(1, Math.Min(300, (int)Math.Ceiling(realUDistance / Math.Max(1e-6, pitchXFt))));
                    int rows = Math.Max(1, Math.Min(300, (int)Math.Ceiling(realVDistance / Math.Max(1e-6, pitchZFt))));
                    return (cols, rows);
                }
            }
            int fallback = Math.Max(2, fallbackDensity);
            return (fallback, fallback);
        }
        /// <summary>
        /// Makes either a uniform grid, cols × rows in UV ordered column by column, or cells tiled
        /// at the physical pitch converted to UV. Tiled cells are clipped to the box and capped at
        /// 400 columns, 400 rows per column and 40,000 cells. Row numbering restarts in each
        /// column.
        /// </summary>
        private List<SurfaceGridCell> CreateSurfaceGridCells(Face face, BoundingBoxUV bbox, int fallbackCols, int fallbackRows, double? targetCellSizeFt, PatternType patternType)
        {
            double uMin = bbox.Min.U;
            double uMax = bbox.Max.U;
            double vMin = bbox.Min.V;
            double vMax = bbox.Max.V;
            List<SurfaceGridCell> cells = new List<SurfaceGridCell>();
            if (!targetCellSizeFt.HasValue)
            {
                for (int ci = 0; ci < fallbackCols; ci++)
                {
                    for (int ri = 0; ri < fallbackRows; ri++)
                    {
                        cells.Add(new SurfaceGridCell(
                            uMin + ((uMax - uMin) * ci / fallbackCols),
                            uMin + ((uMax - uMin) * (ci + 1) / fallbackCols),
                            vMin + ((vMax - vMin) * ri / fallbackRows),
                            vMin + ((vMax - vMin) * (ri + 1) / fallbackRows),
                            ci,
                            ri));
                    }
                }
                return cells;
            }
            (double realUDistance, double realVDistance) = GetSurfaceRealDimensions(face, bbox);
            if (realUDistance <= 1e-6 || realVDistance <= 1e-6)
            {
                // Faces whose real size cannot be measured drop to the uniform grid through a
                // recursive call without a cell size.
                return CreateSurfaceGridCells(face, bbox, fallbackCols, fallbackRows, null, patternType);
            }
            const double minimumCellSizeFt = 0.1;
            double targetFt = Math.Max(minimumCellSizeFt, targetCellSizeFt.Value);
            // Tile on the physical cell pitch of the pattern type.
            (double pitchX, double pitchZ) = GetSurfacePhysicalCellPitchesFt(patternType, targetFt);
            // Converts the physical pitch to UV with the face-average rate. Example: a 2 ft pitch
            // over a U span of 1.0 that measures 10 ft gives 0.2 UV.
            double pitchU = pitchX * (uMax - uMin) / realUDistance;
            double pitchV = pitchZ * (vMax - vMin) / realVDistance;
            if (pitchU < 1e-18 || pitchV < 1e-18)
            {
                return CreateSurfaceGridCells(face, bbox, fallbackCols, fallbackRows, null, patternType);
            }
            double spanU = uMax - uMin;
            double spanV = vMax - vMin;
            // Tiling starts half the leftover span in from the minimum. Example: span 10 with
            // pitch 3 leaves 1, so cells start at 0.5, 3.5, 6.5 and 9.5, and the last is clipped
            // to 9.5–10.
            double offsetU = (spanU % pitchU) / 2.0;
            double offsetV = (spanV % pitchV) / 2.0;
            int colCount = 0;
            for (double currentU = uMin + offsetU; currentU < uMax - 1e-12 && colCount < 400; colCount++)
            {
                double nextU = currentU + pitchU;
                double uCellMin = Math.Max(uMin, currentU);
                double uCellMax = Math.Min(uMax, nextU);
                // A clipped column with no width is stepped over, but the loop's increment still
                // advances colCount, so the column numbers keep their parity.
                if (uCellMax <= uCellMin + 1e-12)
                {
                    currentU += pitchU;
                    continue;
                }
                int rowCount = 0;
                for (double currentV = vMin + offsetV; currentV < vMax - 1e-12 && rowCount < 400; rowCount++)
                {
                    // The early return keeps a very fine pitch on a large face from producing an
                    // unbounded number of pieces.
                    if (cells.Count >= 40000)
                    {
                        return cells;
                    }
                    double nextV = currentV + pitchV;
                    double vCellMin = Math.Max(vMin, currentV);
                    double vCellMax = Math.Min(vMax, nextV);
                    if (vCellMax > vCellMin + 1e-12)
                    {
                        cells.Add(new SurfaceGridCell(uCellMin, uCellMax, vCellMin, vCellMax, colCount, rowCount));
                    }
                    currentV += pitchV;
                }
                currentU += pitchU;
            }
            return cells;
        }
        /// <summary>
        /// Moves the centre from the cell's minimum corner by the parallelogram's unskewed
        /// half-width and half-height, 0.4 and 0.3 × scale in feet, converted to UV. Example: scale
        /// 2 ft at 4 ft per U unit moves the centre U by 0.2.
        /// </summary>
        private static void GetParallelogramShapeCenterUv(
        double u0,
        double v0,
        double scaleFt,
        double feetPerU,
        double feetPerV,
        out double uc,
        out double vc)
        {
            const double halfWidthFt = 0.4;
            const double halfHeightFt = 0.3;
            double scaleF = Math.Max(0.1, scaleFt);
            double fpu = Math.Max(1e-9, feetPerU);
            double fpv = Math.Max(1e-9, feetPerV);
            double halfWidthFracU = halfWidthFt * scaleF / fpu;
            double halfHeightFracV = halfHeightFt * scaleF / fpv;
            uc = u0 + halfWidthFracU;
            vc = v0 + halfHeightFracV;
        }
        // Physical grid pitch per pattern type; hexagons add a spacing gap.
        private static (double pitchUF, double pitchVF) GetSurfacePhysicalCellPitchesFt(
            PatternType patternType,
            double scaleFt)
        {
            double scale = Math.Max(0.1, scaleFt);
            const double spacingGapRatio = 0.2;
            switch (patternType)
            {
                case PatternType.Hexagonal:
                    {
                        double r = 0.6 * scale;
                        double gap = spacingGapRatio * scale;
                        double height = r * Math.Sqrt(3.0);
                        return (r * 2.0 + gap, height + gap);
                    }
                case PatternType.Triangular:
                    return (scale * 0.5, scale * (Math.Sqrt(3.0) / 2.0));
                case PatternType.Circular:
                    return (scale, scale);
                case PatternType.FilletRectangle:
                    return (0.8 * scale, 0.8 * scale);
                default:
                    return (scale, scale);
            }
        }
        /// <summary>
        /// A positive option value wins. Otherwise the width is read from a wall type, or from a
        /// floor's thickness parameter or compound structure width; API errors are swallowed and
        /// leave the option value. The result is raised to 0.01 ft with the flag set. Example:
        /// option 0 on a 0.5 ft wall gives 0.5, and an option of 0.005 gives 0.01 with clamping
        /// reported.
        /// </summary>
        private static double GetTargetThickness(Element element, double fallbackThickness, out bool clampedToMinimum)
        {
            double targetThickness = fallbackThickness;
            if (targetThickness <= 1e-9)
            {
                try
                {
                    if (element is Wall wall)
                    {
                        targetThickness = wall.WallType.Width;
                    }
                    else if (element is Floor floor)
                    {
                        Parameter thicknessParam = floor.FloorType.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                        if (thicknessParam != null && thicknessParam.HasValue)
                        {
                            targetThickness = thicknessParam.AsDouble();
                        }
                        else
                        {
                            var compoundStructure = floor.FloorType.GetCompoundStructure();
                            if (compoundStructure != null)
                            {
                                targetThickness = compoundStructure.GetWidth();
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            clampedToMinimum = targetThickness < MinimumPatternThicknessFeet;
            return clampedToMinimum ? MinimumPatternThicknessFeet : targetThickness;
        }
        /// <summary>
        /// Returns the face's width and height in feet. V is measured as the straight distance
        /// between the ends of the middle V line. On an arc-wall host, U is taken as an angle in
        /// radians times the radius at the face centre, so radius 10 over a U span of 1.5 gives 15
        /// ft. On other faces it is the chord across the middle U line, which on a curved face is
        /// shorter than the surface length.
        /// </summary>
        private (double, double) GetSurfaceRealDimensions(Face face, BoundingBoxUV bbox)
        {
            double uMid = (bbox.Min.U + bbox.Max.U) / 2;
            double vMid = (bbox.Min.V + bbox.Max.V) / 2;
            double realUDistance;
            if (_hostElement is Wall w && w.Location is LocationCurve wloc && wloc.Curve is Arc)
            {
                XYZ facePoint = face.Evaluate(new UV(uMid, vMid));
                XYZ arcCenter = ((Arc)wloc.Curve).Center;
                double arcRadius = Math.Sqrt(Math.Pow(facePoint.X - arcCenter.X, 2) + Math.Pow(facePoint.Y - arcCenter.Y, 2));
                realUDistance = Math.Max(1e-6, arcRadius * Math.Abs(bbox.Max.U - bbox.Min.U));
            }
            else
            {
                XYZ p0u = face.Evaluate(new UV(bbox.Min.U, vMid));
                XYZ p1u = face.Evaluate(new UV(bbox.Max.U, vMid));
                realUDistance = p0u.DistanceTo(p1u);
            }

            XYZ p0v = face.Evaluate(new UV(uMid, bbox.Min.V));
            XYZ p1v = face.Evaluate(new UV(uMid, bbox.Max.V));
            double realVDistance = p0v.DistanceTo(p1v);
            return (realUDistance, realVDistance);
        }
        /// <summary>
        /// Clamps the base ratio to 0.05–0.9 and returns it unless fading is on. With fading, (u,
        /// v) maps onto a 100 × 100 square and the origin key picks a fade that is 1 at the origin
        /// and falls toward 0 at the farthest point. The result is ratio × (0.1 + 0.9 × fade ×
        /// intensity), clamped again. Example: ratio 0.8 gives 0.8 at fade 1, 0.44 at fade 0.5 and
        /// 0.08 at fade 0.
        /// </summary>
        private double CalculateSurfaceOpeningRatio(double baseHoleRatio, double uMin, double uMax, double vMin, double vMax, double u, double v) {
            double ratio = Math.Max(0.05, Math.Min(0.9, baseHoleRatio));
            if (!_fadingEnabled) return ratio;
            double uRatio = (u - uMin) / Math.Max(1e-9, uMax - uMin);
            double vRatio = (v - vMin) / Math.Max(1e-9, vMax - vMin);
            double w = 100.0;
            double h = 100.0;
            double au = uRatio * w;
            double av = vRatio * h;
            double fadeRatio;
            string origin = _fadingOrigin;
            if (origin == bva.epy.nv())
            {
                // Corner fade from (0, 0): the distance is divided by the diagonal, so the point
                // (50, 50) gives 1 − 0.5 = 0.5 and the opposite corner gives 0.
                fadeRatio = 1.0 - (Math.Sqrt((au * au) / (w * w) + (av * av) / (h * h)) / Math.Sqrt(2.0));
            }
            else if (origin == bva.epy.nW())
            {
                // The same corner fade measured from (w, 0).
                fadeRatio = 1.0 - (Math.Sqrt(((w - au) * (w - au)) / (w * w) + (av * av) / (h * h)) / Math.Sqrt(2.0));
            }
            else if (origin == bva.epy.RE())
            {
                // The same corner fade measured from (0, h).
                fadeRatio = 1.0 - (Math.Sqrt((au * au) / (w * w) + ((h - av) * (h - av)) / (h * h)) / Math.Sqrt(2.0));
            }
            else if (origin == bva.epy.Rd())
            {
                // The same corner fade measured from (w, h).
                fadeRatio = 1.0 - (Math.Sqrt(((w - au) * (w - au)) / (w * w) + ((h - av) * (h - av)) / (h * h)) / Math.Sqrt(2.0));
            }
            else if (origin == bva.epy.nw())
            {
                // Fade from the midpoint of the v = 0 edge, divided by the distance to a far
                // corner, √(50² + 100²) ≈ 111.8, so the far corners reach 0.
                fadeRatio = 1.0 - (Math.Sqrt((au - w / 2.0) * (au - w / 2.0) + (av * av)) / Math.Sqrt((w / 2.0) * (w / 2.0) + h * h));
            }
            else if (origin == bva.epy.RF())
            {
                // The same edge-midpoint fade measured from the middle of the v = h edge.
                fadeRatio = 1.0 - (Math.Sqrt((au - w / 2.0) * (au - w / 2.0) + ((h - av) * (h - av))) / Math.Sqrt((w / 2.0) * (w / 2.0) + h * h));
            }
            else if (origin == bva.epy.nX())
            {
                // Edge-midpoint fade from the middle of the u = w edge; the divisor is the
                // distance to the far corners on the u = 0 side.
                fadeRatio = 1.0 - (Math.Sqrt((w - au) * (w - au) + (av - h / 2.0) * (av - h / 2.0)) / Math.Sqrt(w * w + (h / 2.0) * (h / 2.0)));
            }
            else if (origin == bva.epy.Re())
            {
                // The same edge-midpoint fade measured from the middle of the u = 0 edge.
                fadeRatio = 1.0 - (Math.Sqrt((au * au) + (av - h / 2.0) * (av - h / 2.0)) / Math.Sqrt(w * w + (h / 2.0) * (h / 2.0)));
            }
            else if (origin == bva.epy.nx())
            {
                // Fades with the distance from a line through the centre, tilted by the fade
                // angle.
                fadeRatio = CalculateLineFade(au, av, w, h, GetFadeAngle());
            }
            else if (origin == bva.epy.nY())
            {
                // Fades with the distance from a rotated sine curve.
                fadeRatio = CalculateCurveFade(au, av, w, h, GetFadeAngle());
            }
            else
            {
                // A radial fade from the centre, reaching 0 at the corners; any unmatched origin
                // key lands here.
                double centerX = w / 2.0;
                double centerY = h / 2.0;
                fadeRatio = 1.0 - (Math.Sqrt((au - centerX) * (au - centerX) + (av - centerY) * (av - centerY)) / Math.Sqrt(centerX * centerX + centerY * centerY));
            }
            // Clamping comes before the reversal, so a reversed fade also stays within 0–1.
            fadeRatio = Math.Max(0.0, Math.Min(1.0, fadeRatio));
            if (_fadingReverse) fadeRatio = 1.0 - fadeRatio;
            double fadeIntensity = _fadingIntensity;
            double openingDiameterMultiplier = ratio * (0.1 + (0.9 * fadeRatio * fadeIntensity));
            return Math.Max(0.05, Math.Min(0.9, openingDiameterMultiplier));
        }
        /// <summary>
        /// Scatters seeded points over the face's UV box and builds Voronoi cells directly in UV;
        /// the cell count is held within 5–120, so a 12 × 12 fallback grid gives 120. The full cell
        /// is the solid piece, or the outer edge of a frame whose hole is the cell shrunk by the
        /// opening ratio. Cells rejected by the IsInside test on the inner ring are not counted as
        /// skipped.
        /// </summary>
        private void AddSurfaceVoronoiPattern(List<GeometryObject> geometry, Face face, double uMin, double uMax, double vMin, double vMax, int cols, int rows, double surfaceThickness, double holeRatio, ElementId materialId, bool isSolidMode, bool randomizeThickness, double randomizationStrength, Random random)
        {
            const int minimumCellCount = 5;
            const int maximumCellCount = 120;
            int cellCount = Math.Max(minimumCellCount, Math.Min(maximumCellCount, _straightVoronoiCellCount ?? (cols * rows)));
            int seed = Math.Max(1, _straightVoronoiSeed ?? DefaultVoronoiSeed);
            List<VoronoiGenerator.VoronoiCell> cells = VoronoiGenerator.GenerateVoronoi(VoronoiGenerator.GenerateRandomSeeds(cellCount, uMin, uMax, vMin, vMax, seed), uMin, uMax, vMin, vMax).Cells;
            foreach (VoronoiGenerator.VoronoiCell cell in cells)
            {
                List<UV> outerPoints = RemoveDuplicateUvPoints(cell.Vertices, 0.000001);
                if (outerPoints == null || outerPoints.Count < 3) continue;
                if (!WithinTrim(face, outerPoints)) continue;
                UV centroid = CalculateUvCenter(outerPoints);
                double cellOpeningRatio = CalculateSurfaceOpeningRatio(holeRatio, uMin, uMax, vMin, vMax, centroid.U, centroid.V);
                // Each vertex moves toward the vertex average; a ratio of 0.8 keeps 80% of its
                // distance, so a larger ratio means a larger hole and a thinner frame.
                List<UV> innerPoints = isSolidMode ? outerPoints : ScaleUvPolygon(outerPoints, centroid, cellOpeningRatio);
                if (innerPoints.Count < 3 || !IsCellInside(face, innerPoints.ToArray())) continue;
                // Thickness and its random factor are applied per cell, in cell order, so the
                // sequence of random draws follows the order of the generator's output.
                double surfacePieceThickness = Math.Max(MinimumPatternThicknessFeet, surfaceThickness);
                if (randomizeThickness)
                {
                    double randomThicknessFactor = 0.5 + (random.NextDouble() * Math.Max(0d, randomizationStrength));
                    surfacePieceThickness *= randomThicknessFactor;
                }
                if (isSolidMode)
                {
                    AddSurfacePolygonPiece(geometry, face, surfacePieceThickness, materialId, innerPoints);
                }
                else
                {
                    TessellatedShapeBuilder pieceBuilder = CreatePieceBuilder();
                    AddSurfaceAnnularPrism(pieceBuilder, face, surfacePieceThickness, materialId, outerPoints, innerPoints);
                    AppendPieceGeometry(geometry, pieceBuilder);
                }
            }
        }
        /// <summary>
        /// Runs Voronoi on a flat rectangle that is the arc length at the face's radius wide and
        /// the face's Z range tall. Each cell's (x, z) is mapped to an angle along the arc and a
        /// height, the cell is trimmed by projecting its vertices back onto the face, and pieces
        /// are offset radially instead of along face normals. Here the UV values are feet in that
        /// rectangle, not face parameters.
        /// </summary>
        private void AddCurvedWallVoronoiPattern(List<GeometryObject> geometry, Face face, Arc wallArc, int cols, int rows, double surfaceThickness, double holeRatio, ElementId materialId, bool isSolidMode, bool randomizeThickness, double randomizationStrength, Random random)
        {
            XYZ arcCenter = wallArc.Center;
            double faceRadius = GetFaceRadiusFromArcCenter(face, arcCenter);
            (double faceZMin, double faceZMax) = GetFaceZRange(face);
            // The arc length over the radius is the swept angle. Example: length 15.7 at radius 10
            // gives 1.57 rad; a face radius of 10.5 then gives a rectangle 16.49 ft wide.
            double sweep = Math.Max(1e-6, wallArc.Length / Math.Max(1e-6, wallArc.Radius));
            double wallWidth = faceRadius * sweep;
            const int minimumCellCount = 5;
            const int maximumCellCount = 120;
            int cellCount = Math.Max(minimumCellCount, Math.Min(maximumCellCount, _straightVoronoiCellCount ?? (cols * rows)));
            int seed = Math.Max(1, _straightVoronoiSeed ?? DefaultVoronoiSeed);
            // Run the Voronoi generator on a flat rectangle with the curved face's
            // physical proportions (arc length × height); each cell vertex is then
            // bent onto the arc through PointOnCurvedWall.
            List<VoronoiGenerator.VoronoiCell> cells = VoronoiGenerator.GenerateVoronoi(
                VoronoiGenerator.GenerateRandomSeeds(cellCount, 0, wallWidth, faceZMin, faceZMax, seed),
                0, wallWidth, faceZMin, faceZMax).Cells;

            double startAngle = Math.Atan2(wallArc.GetEndPoint(0).Y - arcCenter.Y, wallArc.GetEndPoint(0).X - arcCenter.X);
            // The end angle is measured counterclockwise from the start within 0–2π. If it is
            // closer to the sweep than its complement, the walk goes counterclockwise; otherwise
            // it goes clockwise. Example: start 0, end at −π/2 (3π/2), sweep π/2 gives distances
            // of π against 0, so the direction is −1.
            double endAngle = NormalizePositiveAngle(Math.Atan2(wallArc.GetEndPoint(1).Y - arcCenter.Y, wallArc.GetEndPoint(1).X - arcCenter.X) - startAngle);
            double minorDirection = endAngle;
            double majorDirection = (2 * Math.PI) - endAngle;
            double direction = Math.Abs(minorDirection - sweep) <= Math.Abs(majorDirection - sweep) ? 1.0 : -1.0;
            double normalSign = GetCurvedWallNormalSign(face, arcCenter);

            foreach (VoronoiGenerator.VoronoiCell cell in cells)
            {
                List<UV> outerPoints = RemoveDuplicateUvPoints(cell.Vertices, 0.000001);
                if (outerPoints == null || outerPoints.Count < 3) continue;
                UV centroid = CalculateUvCenter(outerPoints);
                // Opening ratio keyed off the curved-surface UV fraction the user
                // expects (u = arc-length fraction, v = height fraction); the
                // rectangle's linear u/v is the same fractions × wallWidth.
                double cellOpeningRatio = CalculateSurfaceOpeningRatio(holeRatio, 0, wallWidth, faceZMin, faceZMax, centroid.U, centroid.V);
                List<UV> innerPoints = isSolidMode ? outerPoints : ScaleUvPolygon(outerPoints, centroid, cellOpeningRatio);
                double surfacePieceThickness = Math.Max(MinimumPatternThicknessFeet, surfaceThickness);
                if (randomizeThickness)
                {
                    double randomThicknessFactor = 0.5 + (random.NextDouble() * Math.Max(0d, randomizationStrength));
                    surfacePieceThickness *= randomThicknessFactor;
                }
                // Heights come straight from the rectangle's V, so Z in world space equals the
                // Voronoi coordinate.
                List<XYZ> outerXyz = outerPoints.Select(p => PointOnCurvedWall(arcCenter, faceRadius, startAngle, direction, sweep, wallWidth, p.U, p.V)).ToList();
                List<XYZ> innerXyz = innerPoints.Select(p => PointOnCurvedWall(arcCenter, faceRadius, startAngle, direction, sweep, wallWidth, p.U, p.V)).ToList();
                // Projection failures yield null UVs, and WithinTrim refuses those polygons and
                // counts them as skipped.
                bool inside = WithinTrim(face, outerXyz.Select(p => face.Project(p)?.UVPoint).ToList());
                if (!inside) continue;
                if (isSolidMode)
                {
                    // The offset follows normalSign radially, so the piece grows to the side the
                    // face's normal points to.
                    AddWallPolygonPiece(geometry, arcCenter, normalSign, surfacePieceThickness, materialId, innerXyz);
                }
                else
                {
                    TessellatedShapeBuilder pieceBuilder = CreatePieceBuilder();
                    AddWallVoronoiFrameCell(pieceBuilder, arcCenter, normalSign, surfacePieceThickness, materialId, outerXyz, innerXyz);
                    AppendPieceGeometry(geometry, pieceBuilder);
                }
            }
        }
        /// <summary>
        /// Horizontal distance from the arc centre to the point at the middle of the face's UV box,
        /// kept at 1e-6 or more so that later divisions stay finite.
        /// </summary>
        private static double GetFaceRadiusFromArcCenter(Face face, XYZ arcCenter)
        {
            BoundingBoxUV bbox = face.GetBoundingBox();
            XYZ p = face.Evaluate(new UV((bbox.Min.U + bbox.Max.U) / 2.0, (bbox.Min.V + bbox.Max.V) / 2.0));
            return Math.Max(1e-6, Math.Sqrt(Math.Pow(p.X - arcCenter.X, 2) + Math.Pow(p.Y - arcCenter.Y, 2)));
        }
        /// <summary>
        /// Samples only the four UV box corners, so the range is the lowest and highest Z among
        /// those points.
        /// </summary>
        private static (double zMin, double zMax) GetFaceZRange(Face face)
        {
            BoundingBoxUV bbox = face.GetBoundingBox();
            XYZ[] samples = new[]
            {
                face.Evaluate(new UV(bbox.Min.U, bbox.Min.V)),
                face.Evaluate(new UV(bbox.Max.U, bbox.Min.V)),
                face.Evaluate(new UV(bbox.Max.U, bbox.Max.V)),
                face.Evaluate(new UV(bbox.Min.U, bbox.Max.V))
            };
            return (samples.Min(p => p.Z), samples.Max(p => p.Z));
        }
        /// <summary>
        /// Brings an angle into [0, 2π); each loop pass removes or adds one full turn.
        /// </summary>
        private static double NormalizePositiveAngle(double angle)
        {
            const double fullTurn = 2 * Math.PI;
            while (angle < 0) angle += fullTurn;
            while (angle >= fullTurn) angle -= fullTurn;
            return angle;
        }
        /// <summary>
        /// Maps a rectangle x to an angle and returns the point at that radius and height. Example:
        /// width 16 and x 8 give a fraction of 0.5, the angle start + direction × sweep / 2. An x
        /// outside 0–width is clamped to the arc ends.
        /// </summary>
        private static XYZ PointOnCurvedWall(XYZ center, double radius, double startAngle, double direction, double sweep, double width, double x, double z)
        {
            double uFrac = Math.Max(0.0, Math.Min(1.0, x / Math.Max(1e-6, width)));
            double angle = startAngle + (direction * sweep * uFrac);
            return new XYZ(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle), z);
        }
        /// <summary>
        /// Returns +1 when the face normal at the UV middle points away from the arc centre and −1
        /// when it points toward it. A zero normal or a point on the axis gives +1.
        /// </summary>
        private static double GetCurvedWallNormalSign(Face face, XYZ arcCenter)
        {
            BoundingBoxUV bbox = face.GetBoundingBox();
            UV uv = new UV((bbox.Min.U + bbox.Max.U) / 2.0, (bbox.Min.V + bbox.Max.V) / 2.0);
            XYZ p = face.Evaluate(uv);
            XYZ n = face.ComputeNormal(uv);
            XYZ outward = new XYZ(p.X - arcCenter.X, p.Y - arcCenter.Y, 0);
            return n == null || n.GetLength() < 1e-9 || outward.GetLength() < 1e-9 ? 1.0 : (n.Normalize().DotProduct(outward.Normalize()) < 0 ? -1.0 : 1.0);
        }
        /// <summary>
        /// Builds one closed box per edge between the outer and inner rings, four corners each
        /// offset radially; the boxes meet to form the frame. Rings are paired by index, so both
        /// must come from the same cell's vertex order.
        /// </summary>
        private static void AddWallVoronoiFrameCell(TessellatedShapeBuilder builder, XYZ arcCenter, double normalSign, double thickness, ElementId materialId, IList<XYZ> outerPoints, IList<XYZ> innerPoints)
        {
            int count = Math.Min(outerPoints.Count, innerPoints.Count);
            if (count < 3) return;
            for (int edgeIndex = 0; edgeIndex < count; edgeIndex++)
            {
                int nextEdgeIndex = (edgeIndex + 1) % count;
                AddWallQuad(builder, arcCenter, normalSign, thickness, materialId, outerPoints[edgeIndex], outerPoints[nextEdgeIndex], innerPoints[nextEdgeIndex], innerPoints[edgeIndex]);
            }
        }
        /// <summary>
        /// Base face, reversed offset face and one side quad per edge close the solid.
        /// </summary>
        private static void AddWallPolygonSolid(TessellatedShapeBuilder builder, XYZ arcCenter, double normalSign, double thickness, ElementId materialId, IList<XYZ> polygon)
        {
            if (polygon.Count < 3) return;
            List<XYZ> offsets = polygon.Select(p => OffsetWallPoint(p, arcCenter, normalSign, thickness)).ToList();
            AddPolygonFace(builder, polygon, materialId);
            AddPolygonFace(builder, offsets.AsEnumerable().Reverse().ToList(), materialId);
            for (int i = 0; i < polygon.Count; i++)
            {
                int next = (i + 1) % polygon.Count;
                AddQuad(builder, polygon[i], offsets[i], offsets[next], polygon[next], materialId);
            }
        }
        /// <summary>
        /// Six faces close a box: the base quad, the offset quad in reverse order and four side
        /// walls.
        /// </summary>
        private static void AddWallQuad(TessellatedShapeBuilder builder, XYZ arcCenter, double normalSign, double thickness, ElementId materialId, XYZ p1, XYZ p2, XYZ p3, XYZ p4)
        {
            XYZ o1 = OffsetWallPoint(p1, arcCenter, normalSign, thickness);
            XYZ o2 = OffsetWallPoint(p2, arcCenter, normalSign, thickness);
            XYZ o3 = OffsetWallPoint(p3, arcCenter, normalSign, thickness);
            XYZ o4 = OffsetWallPoint(p4, arcCenter, normalSign, thickness);
            AddQuad(builder, p1, p2, p3, p4, materialId);
            AddQuad(builder, o4, o3, o2, o1, materialId);
            AddQuad(builder, p1, o1, o2, p2, materialId);
            AddQuad(builder, p2, o2, o3, p3, materialId);
            AddQuad(builder, p3, o3, o4, p4, materialId);
            AddQuad(builder, p4, o4, o1, p1, materialId);
        }
        /// <summary>
        /// Moves a point horizontally along the line from the arc axis, keeping its Z; a point on
        /// the axis is returned unmoved.
        /// </summary>
        private static XYZ OffsetWallPoint(XYZ point, XYZ arcCenter, double normalSign, double thickness)
        {
            XYZ radial = new XYZ(point.X - arcCenter.X, point.Y - arcCenter.Y, 0);
            return radial.GetLength() < 1e-9 ? point : point + (radial.Normalize() * normalSign * thickness);
        }
        /// <summary>
        /// Drops points within the tolerance of the previous kept point, then drops the last point
        /// if it closes back onto the first. Example: (0,0), (0,0), (1,0), (1,1), (0,0) gives
        /// (0,0), (1,0), (1,1). Null input gives an empty list.
        /// </summary>
        private static List<UV> RemoveDuplicateUvPoints(IList<UV> polygon, double tolerance)
        {
            if (polygon == null) return new List<UV>();
            List<UV> result = new List<UV>();
            foreach (UV uv in polygon)
            {
                if (result.Count == 0 || UvDistance(result[result.Count - 1], uv) > tolerance) result.Add(uv);
            }
            if (result.Count > 1 && UvDistance(result[0], result[result.Count - 1]) <= tolerance) result.RemoveAt(result.Count - 1);
            return result;
        }
        private static double UvDistance(UV first, UV second) { double du = first.U - second.U; double dv = first.V - second.V; return Math.Sqrt((du * du) + (dv * dv)); }
        /// <summary>
        /// Average of the vertices, not the area centroid; for a triangle both agree.
        /// </summary>
        private static UV CalculateUvCenter(IList<UV> polygon) { double u = 0.0; double v = 0.0; foreach (UV p in polygon) { u += p.U; v += p.V; } return new UV(u / polygon.Count, v / polygon.Count); }
        /// <summary>
        /// A scale of 1 returns a copy of the points in place, and 0 collapses them onto the
        /// centre.
        /// </summary>
        private static List<UV> ScaleUvPolygon(IList<UV> polygon, UV center, double scale) { var result = new List<UV>(); foreach (UV p in polygon) result.Add(new UV(center.U + ((p.U - center.U) * scale), center.V + ((p.V - center.V) * scale))); return result; }
        private static bool IsCellInside(Face face, params UV[] points) { return points.All(face.IsInside); }
        /// <summary>
        /// Builds a closed ring between matching outer and inner polygons: per edge a bottom quad,
        /// a reversed top quad, an outer wall and an inner wall. Both lists must list their
        /// vertices in the same order and count, as ScaleUvPolygon output does.
        /// </summary>
        private static void AddSurfaceAnnularPrism(TessellatedShapeBuilder builder, Face face, double thickness, ElementId materialId, IList<UV> outerUvs, IList<UV> innerUvs)
        {
            int count = Math.Min(outerUvs.Count, innerUvs.Count);
            if (count < 3) return;
            List<XYZ> outerBase = new List<XYZ>(count);
            List<XYZ> innerBase = new List<XYZ>(count);
            List<XYZ> outerTop = new List<XYZ>(count);
            List<XYZ> innerTop = new List<XYZ>(count);
            for (int i = 0; i < count; i++) { outerBase.Add(EvaluateOnFaceWithMicroOffset(face, outerUvs[i])); innerBase.Add(EvaluateOnFaceWithMicroOffset(face, innerUvs[i])); outerTop.Add(OffsetPoint(face, outerUvs[i], null, thickness)); innerTop.Add(OffsetPoint(face, innerUvs[i], null, thickness)); }
            for (int edgeIndex = 0; edgeIndex < count; edgeIndex++)
            {
                int next = (edgeIndex + 1) % count;
                AddQuad(builder, outerBase[edgeIndex], outerBase[next], innerBase[next], innerBase[edgeIndex], materialId);
                AddQuad(builder, outerTop[next], outerTop[edgeIndex], innerTop[edgeIndex], innerTop[next], materialId);
                AddQuad(builder, outerBase[edgeIndex], outerTop[edgeIndex], outerTop[next], outerBase[next], materialId);
                AddQuad(builder, innerBase[next], innerTop[next], innerTop[edgeIndex], innerBase[edgeIndex], materialId);
            }
        }
        /// <summary>
        /// Walks the rectangle perimeter from start to end in the order u0v0 → u1v0 → u1v1 → u0v1
        /// and inserts the corners strictly between them. Example on the unit square: from (0.5,0)
        /// at 0.5 to (0,0.5) at 3.5 it adds (1,0), (1,1) and (0,1). If the end's position is not
        /// greater it gains a full lap, and the second-lap corners cover the wrap.
        /// </summary>
        private static List<UV> BuildSquareBoundaryChain(UV start, UV end, double u0, double u1, double v0, double v1)
        {
            List<UV> result = new List<UV> { start };
            double du = u1 - u0;
            double dv = v1 - v0;
            double perimeter = 2 * (du + dv);
            double startParam = GetSquareBoundaryParameter(start, u0, u1, v0, v1);
            double endParam = GetSquareBoundaryParameter(end, u0, u1, v0, v1);
            if (endParam <= startParam) endParam += perimeter;
            List<(double Param, UV Uv)> corners = new List<(double, UV)>
            {
                (du, new UV(u1, v0)),
                (du + dv, new UV(u1, v1)),
                (2 * du + dv, new UV(u0, v1)),
                (perimeter, new UV(u0, v0)),
                (perimeter + du, new UV(u1, v0)),
                (perimeter + du + dv, new UV(u1, v1)),
                (perimeter + 2 * du + dv, new UV(u0, v1))
            };
            foreach ((double param, UV uv) in corners)
            {
                if (param > startParam + 1e-9 && param < endParam - 1e-9) result.Add(uv);
            }
            result.Add(end);
            return result;
        }
        /// <summary>
        /// Position along the perimeter, starting at the (u0, v0) corner. The edges are tried in
        /// order v0, u1, v1, and any other point is treated as lying on the u0 edge. Example: (0,
        /// 0.5) on the unit square gives 2 + 1 + 0.5 = 3.5.
        /// </summary>
        private static double GetSquareBoundaryParameter(UV point, double u0, double u1, double v0, double v1)
        {
            double du = u1 - u0;
            double dv = v1 - v0;
            if (Math.Abs(point.V - v0) <= 1e-8) return point.U - u0;
            if (Math.Abs(point.U - u1) <= 1e-8) return du + (point.V - v0);
            if (Math.Abs(point.V - v1) <= 1e-8) return du + dv + (u1 - point.U);
            return (2 * du) + dv + (v1 - point.V);
        }
        private static void AddSurfaceRingSegment(TessellatedShapeBuilder builder, Face face, double thickness, ElementId materialId, IList<UV> outerChain, UV innerA, UV innerB)
        {
            if (outerChain.Count < 2) return;
            // Outer chain, then the inner edge's end and start in reverse, closes a wedge between
            // the cell boundary and one inner edge, which is then extruded.
            List<UV> polygon = new List<UV>(outerChain) { innerB, innerA };
            List<XYZ> baseXyz = polygon.Select(uv => EvaluateOnFaceWithMicroOffset(face, uv)).ToList();
            List<XYZ> topXyz = polygon.Select(uv => OffsetPoint(face, uv, null, thickness)).ToList();
            AddPolygonSurface(builder, baseXyz, materialId, false);
            AddPolygonSurface(builder, topXyz, materialId, true);
            for (int edgeIndex = 0; edgeIndex < baseXyz.Count; edgeIndex++)
            {
                int next = (edgeIndex + 1) % baseXyz.Count;
                AddQuad(builder, baseXyz[edgeIndex], baseXyz[next], topXyz[next], topXyz[edgeIndex], materialId);
            }
        }
        private static void AddPolygonSurface(TessellatedShapeBuilder builder, IList<XYZ> points, ElementId materialId, bool reverse)
        {
            if (points.Count < 3) return;
            AddPolygonFace(builder, reverse ? points.AsEnumerable().Reverse().ToList() : points.ToList(), materialId);
        }
        /// <summary>
        /// Pushes a point out from the centre along its ray until it meets the rectangle. Example:
        /// centre (0,0), half sizes (1,1), point (0.25,0.5) give scales of 4 and 2; the smaller one
        /// gives (0.5,1). A point at the centre is returned as is.
        /// </summary>
        private static UV ProjectToCellBoundary(UV point, double centerU, double centerV, double halfU, double halfV)
        {
            double du = point.U - centerU;
            double dv = point.V - centerV;
            double uScale = Math.Abs(du) < 1e-9 ? double.PositiveInfinity : halfU / Math.Abs(du);
            double vScale = Math.Abs(dv) < 1e-9 ? double.PositiveInfinity : halfV / Math.Abs(dv);
            double scale = Math.Min(uScale, vScale);
            if (double.IsInfinity(scale) || double.IsNaN(scale)) scale = 1.0;
            return new UV(centerU + ((du * scale)), centerV + ((dv * scale)));
        }
        /// <summary>
        /// Walks the four sides in the order top, right, bottom, left. Each side has segments + 1
        /// points bowed to the left of travel by sin(tπ) × 0.3 × cornerRadius, so its ends stay on
        /// the rhombus and its middle bows the most. Shared side ends repeat and are removed later
        /// by RemoveDuplicateUvPoints, which brings 36 points down to 32.
        /// </summary>
        private static List<UV> CreateSurfaceRoundedRhombus(
     double uc, double vc,
     double huHalf, double hvHalf,
     double cornerRadius,
     int segments = 8)
        {
            double topU = uc, topV = vc - hvHalf;
            double rightU = uc + huHalf, rightV = vc;
            double bottomU = uc, bottomV = vc + hvHalf;
            double leftU = uc - huHalf, leftV = vc;
            var pts = new List<UV>();
            void CurvedSide(double aU, double aV, double bU, double bV)
            {
                double dx = bU - aU, dy = bV - aV;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-12) return;
                double nx = -dy / len, ny = dx / len;
                for (int i = 0; i <= segments; i++)
                {
                    double t = (double)i / segments;
                    double px = aU + dx * t;
                    double py = aV + dy * t;
                    double bow = Math.Sin(t * Math.PI) * cornerRadius * 0.3;
                    pts.Add(new UV(px + nx * bow, py + ny * bow));
                }
            }
            CurvedSide(topU, topV, rightU, rightV);
            CurvedSide(rightU, rightV, bottomU, bottomV);
            CurvedSide(bottomU, bottomV, leftU, leftV);
            CurvedSide(leftU, leftV, topU, topV);
            return pts;
        }
        // Builds one pattern shape around (uc, vc). Sizes are in feet, scaled by
        // sizeMul and converted to UV with the local feet-per-unit rates.
        private static List<UV> CreateSurfacePatternUvsPhysical(PatternType patternType, double uc, double vc, double u0, double u1, double v0, double v1, double scaleFt, double feetPerU, double feetPerV, double sizeMul, int col, int row)
        {
            // The shape scale is the cell scale times sizeMul, with floors of 0.1 and 0.05. The
            // feet-per-unit arguments are the local derivative lengths from the caller. Example:
            // scale 2, sizeMul 1 and 4 ft per U unit give a rectangle half-width of 0.8/4 = 0.2
            // UV.
            double scaleF = Math.Max(0.1, scaleFt) * Math.Max(0.05, sizeMul);
            double fpu = Math.Max(1e-9, feetPerU);
            double fpv = Math.Max(1e-9, feetPerV);
            double UoffFt(double ft) => ft / fpu;
            double VoffFt(double ft) => ft / fpv;

            switch (patternType)
            {
                case PatternType.Hexagonal:
                    {
                        // Six vertices at 60° steps with radius 0.6 × scale, starting on the +U
                        // axis.
                        double rFtHex = 0.6 * scaleF;
                        List<UV> points = new List<UV>();
                        for (int ii = 0; ii < 6; ii++)
                        {
                            double aH = Math.PI / 3.0 * ii;
                            points.Add(new UV(uc + UoffFt(rFtHex * Math.Cos(aH)), vc + VoffFt(rFtHex * Math.Sin(aH))));
                        }
                        return points;
                    }
                case PatternType.Circular:
                    {
                        // Sixteen-sided approximation of a circle.
                        const int segmentCount = 16;
                        double radiusFt = 0.4 * scaleF;
                        List<UV> points = new List<UV>();
                        for (int i = 0; i < segmentCount; i++)
                        {
                            double angle = 2.0 * Math.PI * i / segmentCount;
                            points.Add(new UV(
                                uc + UoffFt(radiusFt * Math.Cos(angle)),
                                vc + VoffFt(radiusFt * Math.Sin(angle))));
                        }
                        return points;
                    }
                case PatternType.Triangular:
                    {
                        // The side is 0.85 × scale and the height √3/2 of that; col + row parity
                        // flips the apex, as in the triangular branch of the grid builder.
                        double triScale = 0.85 * scaleF;
                        double heightFt = triScale * (Math.Sqrt(3.0) / 2.0);
                        double uSpanFt = triScale / 2.0;
                        double uStep = UoffFt(uSpanFt);
                        double vStep = VoffFt(heightFt / 2.0);
                        if (((row + col) % 2) != 0)
                        {
                            return new List<UV>
                            {
                                new UV(uc - uStep, vc + vStep),
                                new UV(uc + uStep, vc + vStep),
                                new UV(uc, vc - vStep)
                            };
                        }
                        return new List<UV>
                        {
                            new UV(uc - uStep, vc - vStep),
                            new UV(uc + uStep, vc - vStep),
                            new UV(uc, vc + vStep)
                        };
                    }
                case PatternType.RoundedRhombus:
                    {
                        double halfFt = 0.4 * scaleF;
                        double huHalf = UoffFt(halfFt);
                        double hvHalf = VoffFt(halfFt);
                        double rFt = 0.15 * scaleF;
                        double cornerRadius = Math.Min(UoffFt(rFt), VoffFt(rFt));
                        return CreateSurfaceRoundedRhombus(uc, vc, huHalf, hvHalf, cornerRadius, 8);
                    }
                case PatternType.StarBurst:
                    {
                        // Sixteen vertices alternate between the outer radius and 45% of it,
                        // starting at −90°, which makes an eight-pointed star.
                        double outerFt = 0.4 * scaleF;
                        double innerFt = outerFt * 0.45;
                        List<UV> pts = new List<UV>();
                        for (int k = 0; k < 16; k++)
                        {
                            double r = (k % 2) == 0 ? outerFt : innerFt;
                            double ang = -Math.PI / 2.0 + (2.0 * Math.PI * k / 16.0);
                            pts.Add(new UV(uc + UoffFt(r * Math.Cos(ang)), vc + VoffFt(r * Math.Sin(ang))));
                        }
                        return pts;
                    }
                case PatternType.Parallelogram:
                    {
                        double halfWidthFt = 0.4 * scaleF;
                        double halfHeightFt = 0.3 * scaleF;
                        // The skew is the half-height times tan 30°: the bottom edge moves −skew
                        // and the top +skew. Each of the four edges is sampled as nine points, and
                        // corners repeat until duplicates are removed. Example: scale 1 gives
                        // half-sizes of 0.4 × 0.3 ft and a skew of about 0.173 ft.
                        double skewFt = halfHeightFt * Math.Tan(Math.PI / 6.0);
                        double halfWidthU = UoffFt(halfWidthFt);
                        double halfHeightV = VoffFt(halfHeightFt);
                        double skewU = UoffFt(skewFt);
                        double baseLeft             = uc - halfWidthU - skewU;
                        double baseTop              = vc - halfHeightV;
                        double baseRight            = uc + halfWidthU - skewU;
                        double baseBottom           = vc - halfHeightV;
                        double topRight             = uc + halfWidthU + skewU;
                        double topTop               = vc + halfHeightV;
                        double topLeftU             = uc - halfWidthU + skewU;
                        double topLeftV             = vc + halfHeightV;
                        var points = new List<UV>();
                        const int segments = 8;
                        for (int i = 0; i <= segments; i++) { double t = (double)i / segments; points.Add(new UV(baseLeft + (baseRight - baseLeft) * t, baseTop + (baseBottom - baseTop) * t)); }
                        for (int i = 0; i <= segments; i++) { double t = (double)i / segments; points.Add(new UV(baseRight + (topRight - baseRight) * t, baseBottom + (topTop - baseBottom) * t)); }
                        for (int i = 0; i <= segments; i++) { double t = (double)i / segments; points.Add(new UV(topRight + (topLeftU - topRight) * t, topTop + (topLeftV - topTop) * t)); }
                        for (int i = 0; i <= segments; i++) { double t = (double)i / segments; points.Add(new UV(topLeftU + (baseLeft - topLeftU) * t, topLeftV + (baseTop - topLeftV) * t)); }
                        return points;
                    }
                case PatternType.FilletRectangle:
                    {
                        // The half-size is 0.3 × scale and the corner radius is 20% of it. Four
                        // quarter arcs of five points each give 20 vertices, starting at the
                        // corner with the larger U and smaller V.
                        double halfFt = 0.3 * scaleF;
                        double radiusFt = 0.2 * halfFt;
                        double cu = UoffFt(halfFt);
                        double cv = VoffFt(halfFt);
                        double ru = UoffFt(radiusFt);
                        double rv = VoffFt(radiusFt);
                        List<UV> pts = new List<UV>();
                        // Quarter arc of five points around one corner centre.
                        void Corner(double cuArc, double cvArc, double startDeg)
                        {
                            for (int step = 0; step <= 4; step++)
                            {
                                double angle = (startDeg + 90.0 * step / 4.0) * Math.PI / 180.0;
                                pts.Add(new UV(cuArc + ru * Math.Cos(angle), cvArc + rv * Math.Sin(angle)));
                            }
                        }
                        Corner(uc + cu - ru, vc - cv + rv, -90.0);
                        Corner(uc + cu - ru, vc + cv - rv, 0.0);
                        Corner(uc - cu + ru, vc + cv - rv, 90.0);
                        Corner(uc - cu + ru, vc - cv + rv, 180.0);
                        return pts;
                    }
                case PatternType.Rectangular:
                default:
                    {
                        // A square 0.8 × scale wide in feet, which becomes a rectangle in UV when
                        // the U and V rates differ.
                        double halfFt = 0.4 * scaleF;
                        double halfU = UoffFt(halfFt);
                        double halfV = VoffFt(halfFt);
                        return new List<UV>
                        {
                            new UV(uc - halfU, vc - halfV),
                            new UV(uc + halfU, vc - halfV),
                            new UV(uc + halfU, vc + halfV),
                            new UV(uc - halfU, vc + halfV)
                        };
                    }
            }
        }
        /// <summary>
        /// Each piece gets its own builder with a Solid target and the Salvage fallback. The face
        /// set opened here is closed in AppendPieceGeometry, so one builder holds exactly one
        /// piece.
        /// </summary>
        private static TessellatedShapeBuilder CreatePieceBuilder()
        {
            TessellatedShapeBuilder pb = new TessellatedShapeBuilder()
            {
                Target = TessellatedShapeBuilderTarget.Solid,
                Fallback = TessellatedShapeBuilderFallback.Salvage
            };
            pb.OpenConnectedFaceSet(true);
            return pb;
        }
        private static void AddSurfacePolygonPiece(List<GeometryObject> geometry, Face face, double thickness, ElementId materialId, IList<UV> polygonUvs)
        {
            TessellatedShapeBuilder builder = CreatePieceBuilder();
            AddSurfacePolygonSolid(builder, face, thickness, materialId, polygonUvs);
            AppendPieceGeometry(geometry, builder);
        }
        private static void AddSurfaceFrameCellPiece(List<GeometryObject> geometry, Face face, double thickness, ElementId materialId, double u0, double u1, double v0, double v1, IList<UV> innerUvs)
        {
            TessellatedShapeBuilder builder = CreatePieceBuilder();
            AddSurfaceCellFramePlate(builder, face, thickness, materialId, u0, u1, v0, v1, innerUvs);
            AppendPieceGeometry(geometry, builder);
        }
        private static void AddWallPolygonPiece(List<GeometryObject> geometry, XYZ arcCenter, double normalSign, double thickness, ElementId materialId, IList<XYZ> polygon)
        {
            TessellatedShapeBuilder builder = CreatePieceBuilder();
            AddWallPolygonSolid(builder, arcCenter, normalSign, thickness, materialId, polygon);
            AppendPieceGeometry(geometry, builder);
        }
        // A piece that yields no geometry or fails to build is counted as
        // skipped instead of aborting the run.
        private static void AppendPieceGeometry(List<GeometryObject> geometry, TessellatedShapeBuilder builder)
        {
            try
            {
                builder.CloseConnectedFaceSet();
                builder.Build();
                IList<GeometryObject> built = builder.GetBuildResult().GetGeometricalObjects();
                if (built == null || built.Count == 0)
                {
                    _lastRunSkippedPieces++;
                    return;
                }
                // The start is recorded before the objects are added, so each piece occupies the
                // range from its start up to the next piece's start, which is how the BIM writer
                // slices them.
                _pieceStarts?.Add(geometry.Count);
                foreach (GeometryObject g in built) geometry.Add(g);
            }
            catch (Exception)
            {
                _lastRunSkippedPieces++;
            }
        }
        /// <summary>
        /// Writes every piece as one element and returns 1, or 0 when there is nothing to write. A
        /// failed material assignment is reported through the out flag rather than stopping the
        /// write.
        /// </summary>
        private int CreateFaceDirectShape(IList<GeometryObject> geometry, string directShapeName, ElementId materialId, out bool materialAssignmentFailed, PatternOutput output)
        {
            materialAssignmentFailed = false;
            if (geometry == null || geometry.Count == 0) return 0;
            DirectShape directShape = (DirectShape)output.Write(
                new PatternPiece(geometry, bva.epy.za(), null, materialId, null, null), directShapeName, false);
            materialAssignmentFailed = !TrySetMaterial(directShape, materialId);
            return 1;
        }
        /// <summary>
        /// Splits the shared geometry list by piece starts and writes one DirectShape per piece,
        /// numbered from 1. Example: starts 0, 2, 5 with 7 objects give the slices [0,2), [2,5) and
        /// [5,7). Geometry with no starts raises an exception, because the pieces cannot be told
        /// apart.
        /// </summary>
        private int CreateFaceDirectShapesForBim(IList<GeometryObject> geometry, List<int> pieceStarts, string directShapeName, ElementId materialId, out bool materialAssignmentFailed, PatternBimContext bim, PatternOptions options, double thickness, PatternOutput output)
        {
            materialAssignmentFailed = false;
            if (geometry == null || geometry.Count == 0) return 0;
            if (pieceStarts == null || pieceStarts.Count == 0) throw new InvalidOperationException("Surface pattern did not expose generator pieces.");
            int createdCount = 0;
            for (int pi = 0; pi < pieceStarts.Count; pi++)
            {
                int start = pieceStarts[pi];
                int end = (pi + 1) < pieceStarts.Count ? pieceStarts[pi + 1] : geometry.Count;
                List<GeometryObject> part = new List<GeometryObject>();
                for (int i = start; i < end; i++) part.Add(geometry[i]);
                if (part.Count == 0) continue;
                // TryWrite returns null for a piece that could not be written; it is skipped.
                DirectShape directShape = (DirectShape)output.TryWrite(
                    new PatternPiece(part, _createSolids ? bva.epy.zb() : bva.epy.za(),
                        (pi + 1).ToString(), materialId, thickness, null), directShapeName, false);
                if (directShape == null) continue;
                materialAssignmentFailed |= !TrySetMaterial(directShape, materialId);
                Tortabex.Bim.BimElementSpec spec = bim.Register(directShape, _createSolids ? bva.epy.zb() : bva.epy.za(), (pi + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), options, true);
                // With randomized thickness the pieces differ, so no single thickness is recorded.
                // Hole runs store it as Thickness, solid runs as Depth.
                if (!_randomizeThickness)
                {
                    if (options.CreateHoles) spec.Thickness = thickness; else spec.Depth = thickness;
                }
                spec.TypeName = _createSolids ? bva.epy.zc() : bva.epy.zC();
                createdCount++;
            }
            return createdCount;
        }
        /// <summary>
        /// Returns true when there is nothing to set: an invalid id, a missing parameter or a
        /// read-only one. Otherwise it returns the result of Set, and an exception counts as a
        /// failure.
        /// </summary>
        private static bool TrySetMaterial(DirectShape directShape, ElementId materialId)
        {
            if (materialId == null || materialId == ElementId.InvalidElementId) return true;
            try
            {
                Parameter materialParameter = ((Element)directShape).get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                if (materialParameter == null || ((APIObject)materialParameter).IsReadOnly) return true;
                return materialParameter.Set(materialId);
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Returns the requested id only when it resolves to a Material. A null or invalid request
        /// gives no material without raising the flag, while a lookup miss or error raises it.
        /// </summary>
        private ElementId ResolveMaterialId(ElementId requestedMaterialId, out bool materialUnavailable)
        {
            materialUnavailable = false;
            if (requestedMaterialId == null || requestedMaterialId == ElementId.InvalidElementId) return ElementId.InvalidElementId;
            try { if (_doc.GetElement(requestedMaterialId) is Material) return requestedMaterialId; } catch (Exception) { }
            materialUnavailable = true;
            return ElementId.InvalidElementId;
        }
        private static void AddSurfacePolygonSolid(TessellatedShapeBuilder builder, Face face, double thickness, ElementId materialId, IList<UV> polygonUvs)
        {
            // The polygon is extruded along the face normal: a base face, a
            // reversed top face and one side quad per edge.
            if (polygonUvs.Count < 3) return;
            // Bases are lifted by the micro-offset and tops by that plus the thickness along the
            // local normal, so a curved face gives a curved slab.
            List<XYZ> points = polygonUvs.Select(uv => EvaluateOnFaceWithMicroOffset(face, uv)).ToList();
            List<XYZ> offsets = polygonUvs.Select(uv => OffsetPoint(face, uv, null, thickness)).ToList();
            AddPolygonFace(builder, points, materialId);
            AddPolygonFace(builder, offsets.AsEnumerable().Reverse().ToList(), materialId);
            for (int i = 0; i < points.Count; i++) { int next = (i + 1) % points.Count; AddQuad(builder, points[i], offsets[i], offsets[next], points[next], materialId); }
        }
        // Frame between the cell's square boundary and the inner polygon,
        // built as one ring segment per inner edge.
        private static void AddSurfaceCellFramePlate(TessellatedShapeBuilder builder, Face face, double thickness, ElementId materialId, double u0, double u1, double v0, double v1, IList<UV> innerUvs)
        {
            int n = innerUvs.Count;
            if (n < 3) return;
            double cu = (u0 + u1) / 2, cv = (v0 + v1) / 2;
            double halfU = (u1 - u0) / 2, halfV = (v1 - v0) / 2;
            // Each inner edge's endpoints are projected out to the cell rectangle; the boundary
            // chain between them plus that edge forms one wedge. The n wedges together cover the
            // rectangle minus the inner polygon, and each corner falls in the wedge whose angular
            // range contains it.
            for (int i = 0; i < n; i++)
            {
                int next = (i + 1) % n;
                UV start = innerUvs[i];
                UV end = innerUvs[next];
                UV startBoundary = ProjectToCellBoundary(start, cu, cv, halfU, halfV);
                UV endBoundary = ProjectToCellBoundary(end, cu, cv, halfU, halfV);
                List<UV> outerChain = BuildSquareBoundaryChain(startBoundary, endBoundary, u0, u1, v0, v1);
                AddSurfaceRingSegment(builder, face, thickness, materialId, outerChain, start, end);
            }
        }
        /// <summary>
        /// Falls back to the world Z axis when the face gives no usable normal at that UV.
        /// </summary>
        private static XYZ GetFaceUnitNormal(Face face, UV uv) { XYZ normal = face.ComputeNormal(uv); return normal == null || normal.GetLength() < 1e-9 ? XYZ.BasisZ : normal.Normalize(); }
        private static XYZ EvaluateOnFaceWithMicroOffset(Face face, UV uv) { return face.Evaluate(uv) + (GetFaceUnitNormal(face, uv) * FaceMicroOffsetFeet); }
        private static XYZ OffsetPoint(Face face, UV uv, XYZ _, double thickness) { return EvaluateOnFaceWithMicroOffset(face, uv) + (GetFaceUnitNormal(face, uv) * thickness); }
        private static void AddQuad(TessellatedShapeBuilder builder, XYZ p1, XYZ p2, XYZ p3, XYZ p4, ElementId materialId)
        {
            // The quad is dropped when either of its two triangles has a side shorter than 0.001
            // ft, so collapsed edges add no faces.
            if (IsDegenerate(p1, p2, p3) || IsDegenerate(p1, p3, p4)) return;
            AddPolygonFace(builder, new List<XYZ> { p1, p2, p3, p4 }, materialId);
        }
        private static void AddTriangle(TessellatedShapeBuilder builder, XYZ p1, XYZ p2, XYZ p3, ElementId materialId)
        {
            if (IsDegenerate(p1, p2, p3)) return;
            builder.AddFace(new TessellatedFace(new List<XYZ> { p1, p2, p3 }, materialId));
        }
        // Adds the polygon as one face; if the builder rejects it, falls back to a triangle fan.
        private static void AddPolygonFace(TessellatedShapeBuilder builder, IList<XYZ> points, ElementId materialId)
        {
            // Points closer than 0.001 ft merge, so a quad whose two corners meet becomes a
            // triangle and fewer than three points add nothing.
            List<XYZ> distinct = RemoveDuplicateXyzPoints(points, FaceMicroOffsetFeet);
            if (distinct.Count < 3) return;
            if (distinct.Count == 3) { AddTriangle(builder, distinct[0], distinct[1], distinct[2], materialId); return; }
            try
            {
                builder.AddFace(new TessellatedFace(distinct, materialId));
            }
            catch
            {
                // The fan from the first vertex covers the polygon only when it is convex or
                // star-shaped from that vertex.
                for (int i = 1; i < distinct.Count - 1; i++) AddTriangle(builder, distinct[0], distinct[i], distinct[i + 1], materialId);
            }
        }
        /// <summary>
        /// The XYZ counterpart of RemoveDuplicateUvPoints: only consecutive points are merged, plus
        /// a last point that closes onto the first.
        /// </summary>
        private static List<XYZ> RemoveDuplicateXyzPoints(IList<XYZ> points, double tolerance)
        {
            List<XYZ> result = new List<XYZ>();
            foreach (XYZ p in points) { if (result.Count == 0 || result[result.Count - 1].DistanceTo(p) > tolerance) result.Add(p); }
            if (result.Count > 1 && result[0].DistanceTo(result[result.Count - 1]) <= tolerance) result.RemoveAt(result.Count - 1);
            return result;
        }
        /// <summary>
        /// Only side lengths are checked, so a long, thin triangle with no short side still passes.
        /// </summary>
        private static bool IsDegenerate(XYZ p1, XYZ p2, XYZ p3) { return p1.DistanceTo(p2) < FaceMicroOffsetFeet || p2.DistanceTo(p3) < FaceMicroOffsetFeet || p3.DistanceTo(p1) < FaceMicroOffsetFeet; }
        /// <summary>
        /// An immutable UV rectangle with its grid column and row; the indices only drive
        /// staggering and triangle orientation, not position.
        /// </summary>
        private readonly struct SurfaceGridCell
        {
            private readonly double _u0, _u1, _v0, _v1;
            private readonly int _col, _row;
            public SurfaceGridCell(double u0, double u1, double v0, double v1, int col, int row) { _u0 = u0; _u1 = u1; _v0 = v0; _v1 = v1; _col = col; _row = row; }
            public double U0 { get { return _u0; } }
            public double U1 { get { return _u1; } }
            public double V0 { get { return _v0; } }
            public double V1 { get { return _v1; } }
            public int Col { get { return _col; } }
            public int Row { get { return _row; } }
        }
        private double GetFadeAngle() => _fadingAngle;
        /// <summary>
        /// Measures the distance from the line through the centre at the given angle and divides it
        /// by half the larger side. Example: angle 0 makes the line horizontal, so a point at y =
        /// 75 is 25 away, and 25/50 gives a fade of 0.5.
        /// </summary>
        private static double CalculateLineFade(double x, double y, double width, double height, double angleDegrees)
        {
            double angle = angleDegrees * Math.PI / 180.0;
            double centerX = width / 2.0, centerY = height / 2.0;
            double px = x - centerX, py = y - centerY;
            double cos = Math.Cos(-angle), sin = Math.Sin(-angle);
            // distance to the rotated line through the centre
            double axialDist = Math.Abs(px * sin + py * cos);
            double radius = Math.Max(width, height) / 2.0;
            return 1.0 - Math.Min(1.0, axialDist / radius);
        }
        /// <summary>
        /// Rotates the point by −angle about the centre and maps it to 0–1. The fade is 1 on the
        /// curve 0.5 + 0.35·sin(2π(x − 0.25)) and drops by 2 per unit of distance, and the caller
        /// clamps negative values. Example: at angle 0 and x 0.5 the curve is at 0.85, so y 0.85
        /// gives 1 and y 0.35 gives 0.
        /// </summary>
        private static double CalculateCurveFade(double x, double y, double width, double height, double angleDegrees)
        {
            double angle = angleDegrees * Math.PI / 180.0;
            double cosR = Math.Cos(-angle), sinR = Math.Sin(-angle);
            double px = x - width / 2.0, py = y - height / 2.0;
            double rx = px * cosR - py * sinR;
            double ry = px * sinR + py * cosR;
            double xRatio = rx / width + 0.5;
            double yRatio = ry / height + 0.5;
            // sine-wave target
            double target = 0.5 + 0.35 * Math.Sin((xRatio - 0.25) * Math.PI * 2.0);
            double distance = Math.Abs(yRatio - target);
            double maxDist = 0.5;
            return 1.0 - (distance / maxDist);
        }
        /// <summary>
        /// Several types accept two name keys. A null or unmatched name gives Rectangular, so an
        /// unknown pattern still produces square shapes.
        /// </summary>
        private static PatternType GetPatternTypeFromName(string patternName)
        {
            if (patternName != null)
            {
                if (patternName == bva.epy.NN() || patternName == bva.epy.zD()) return PatternType.Rectangular;
                if (patternName == bva.epy.nf()) return PatternType.Hexagonal;
                if (patternName == bva.epy.zd() || patternName == bva.epy.nG()) return PatternType.Circular;
                if (patternName == bva.epy.ng() || patternName == bva.epy.zE()) return PatternType.Triangular;
                if (patternName == bva.epy.nh()) return PatternType.FilletRectangle;
                if (patternName == bva.epy.nI()) return PatternType.RoundedRhombus;
                if (patternName == bva.epy.ni()) return PatternType.StarBurst;
                if (patternName == bva.epy.nH()) return PatternType.Parallelogram;
                if (patternName == bva.epy.nJ()) return PatternType.Voronoi;
            }
            return PatternType.Rectangular;
        }
    }
}
