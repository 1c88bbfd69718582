/*
 * Works out where copies of a Revit element should go inside a plan region, then creates those
 * copies or builds preview solids for them. Footprint reduces the source geometry to a 2D convex
 * hull measured from the source origin. Layout moves that hull to each candidate from a grid
 * (plain or staggered) or from random scatter, and keeps a candidate only if the margin-shrunk
 * region covers it and, unless overlap is allowed, it stays clear of earlier shapes held in a
 * quadtree. Apply copies the source once per placement, each copy in its own SubTransaction, then
 * rotates it and may scale it through ScaleEngine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using ArgumentException = System.ArgumentException;
using InvalidOperationException = System.InvalidOperationException;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Quadtree;
using Tortabex.Bim;
using Tortabex.Tools.Scale;

namespace Tortabex.Tools.Filler
{
    /// <summary>
    /// Planning and placement core for Filler: computes placements inside a
    /// region and copies the source element to them.
    /// </summary>
    public static class FillerEngine
    {
        /// <summary>
        /// Caps the requested scatter count. The grid pattern throws once its accepted placements
        /// exceed this many, rather than cutting the result short.
        /// </summary>
        public const int MaxCopies = 2000;

        /// <summary>
        /// Overload taking a boundary polygon and a rectangular footprint size.
        /// </summary>
        public static List<FillPlacement> ComputePlacements(IList<XYZ> boundary, double boundaryZ,
            XYZ footprint, FillerOptions options, out string note)
        {
            // The input is copied, and a closing vertex that repeats the first one (within 1e-06)
            // is dropped, so the loop reaches FromLoops without a duplicate end point.
            var loop = boundary.ToList();
            if (loop.Count > 1 && loop[0].DistanceTo(loop[loop.Count - 1]) < 1e-06)
                loop.RemoveAt(loop.Count - 1);
            var region = PlanRegion.FromLoops(new List<List<XYZ>> { loop }, 1e-06);
            // The rectangle is centred on the local origin, so each placement position marks the
            // centre of a footprint-sized rectangle. A footprint of (4, 2, h) gives the envelope X
            // -2..2 and Y -1..1.
            var envelope = new Envelope(-footprint.X / 2, footprint.X / 2,
                -footprint.Y / 2, footprint.Y / 2);
            return Layout(region, new GeometryFactory().ToGeometry(envelope), options, out note);
        }

        /// <summary>
        /// Uses the real convex-hull footprint of the source, measured from its origin, rather than
        /// a rectangle.
        /// </summary>
        internal static List<FillPlacement> ComputePlacements(PlanRegion region, Element source,
            FillerOptions options, out string note)
            => Layout(region, Footprint(source), options, out note);

        private static List<FillPlacement> Layout(PlanRegion region, Geometry footprint,
            FillerOptions o, out string note)
        {
            // Rejects NaN or infinite values, negative spacing, margin or minimum distance, and a
            // scale range outside 0.01..100 when random scale is on. Rotation bounds are only
            // checked for being finite.
            if (!new[] { o.SpacingFt, o.EdgeMarginFt, o.MinDistanceFt, o.PositionJitter,
                    o.RotationMinDeg, o.RotationMaxDeg, o.ScaleMin, o.ScaleMax }.All(double.IsFinite) ||
                o.SpacingFt < 0 || o.EdgeMarginFt < 0 || o.MinDistanceFt < 0 ||
                o.RandomScale && (Math.Min(o.ScaleMin, o.ScaleMax) < 0.01 ||
                                   Math.Max(o.ScaleMin, o.ScaleMax) > 100))
                throw new ArgumentException("Filler: numeric values are invalid and the footprint has no area.");

            var result = new List<FillPlacement>();
            // The region's bounding box sets the range for grid and scatter candidates and is the
            // frame for the normalised coordinates passed to the variation profile.
            Envelope bounds = region.Area.EnvelopeInternal;
            Envelope local = footprint.EnvelopeInternal;
            // The pitch is the footprint extent plus the spacing. A hull 2 ft wide with 0.5 ft
            // spacing gives pitchX = 2.5 ft.
            double pitchX = local.Width + o.SpacingFt, pitchY = local.Height + o.SpacingFt;
            // A fixed seed makes the sequence of draws repeat, so the same inputs produce the same
            // layout.
            var random = new Random(o.Seed);
            // Holds each accepted shape under its envelope, so collision checks only test nearby
            // shapes.
            var index = new Quadtree<Geometry>();
            int outside = 0, collisions = 0, attempts = 0;
            bool scatter = o.Pattern == FillPattern.Scatter;
            // Minimum distance applies only to scatter; in grid mode the pitch alone keeps copies
            // apart.
            double clearance = scatter ? o.MinDistanceFt : 0;
            // The margin shrinks the region inward. The tiny outward buffer lets a shape lying
            // exactly on the edge still pass the Covers test despite rounding.
            Geometry usable = o.EdgeMarginFt == 0 ? region.Area : region.Area.Buffer(-o.EdgeMarginFt);
            usable = usable.Buffer(1e-06);

            // Single entry point used by both patterns. Keeps the outside-region /
            // collision counters uniform regardless of how the position was chosen
            // (grid row vs. stochastic scatter).
            bool TryPlace(double x, double y)
            {
                // Each candidate is counted, whether accepted or not, and this count ends the
                // scatter loop.
                attempts++;
                // MakePlacement draws rotation and scale first. Those draws use up random numbers
                // even when the profile below overrides them, which keeps the random sequence the
                // same whether or not a profile applies.
                FillPlacement p = MakePlacement(new XYZ(x, y, region.Height(x, y)), o, random);
                // The candidate is mapped to 0..1 across the bounds. When the profile returns t,
                // rotation and scale follow t linearly between their bounds instead of being
                // random. For example, rotation 0..90° with t = 0.5 gives 45°.
                double? t = VariationProfiles.Area(o.VaryProfile,
                    (x - bounds.MinX) / bounds.Width, (y - bounds.MinY) / bounds.Height);
                if (t.HasValue)
                {
                    if (o.RandomRotation)
                        p.RotationRad = (Math.Min(o.RotationMinDeg, o.RotationMaxDeg) +
                            Math.Abs(o.RotationMaxDeg - o.RotationMinDeg) * t.Value) * Math.PI / 180;
                    if (o.RandomScale)
                        p.Scale = Math.Min(o.ScaleMin, o.ScaleMax) +
                            Math.Abs(o.ScaleMax - o.ScaleMin) * t.Value;
                }
                // The transformation scales first, then rotates about the hull's origin, then
                // moves to (x, y). The result is the shape the copy would occupy in plan.
                Geometry shape = new NetTopologySuite.Geometries.Utilities.AffineTransformation()
                    .Scale(p.Scale, p.Scale).Rotate(p.RotationRad).Translate(x, y).Transform(footprint);
                // The whole shape must lie inside the usable area; touching the buffered edge is
                // allowed.
                if (!usable.Covers(shape)) { outside++; return false; }
                // The search box grows by the clearance so that neighbours within that distance
                // are also returned.
                var query = new Envelope(shape.EnvelopeInternal);
                query.ExpandBy(clearance);
                // A candidate collides if it lies closer than the clearance or its interior
                // overlaps another shape's interior. The pattern T******** tests interior–interior
                // intersection, so shapes that only touch are accepted. With a clearance of 0 only
                // overlap counts. With AllowOverlap the check is skipped, but accepted shapes are
                // still indexed.
                if (!o.AllowOverlap && index.Query(query).Any(other => shape.Distance(other) < clearance
                    || shape.Relate(other, "T********")))
                { collisions++; return false; }
                index.Insert(shape.EnvelopeInternal, shape);
                result.Add(p);
                return true;
            }

            if (scatter)
            {
                // Scatter is capped by the requested count rather than the grid cell count.
                if (o.ScatterCount < 1 || o.ScatterCount > MaxCopies)
                    throw new ArgumentException(
                        $"Filler: stochastic scatter received {o.ScatterCount}; it requires 1..{MaxCopies}.");
                // Bounds the number of tries. For example, 50 copies at 20 attempts per copy
                // allows 1000 candidates, so a crowded region can return fewer copies than
                // requested.
                int maxAttempts = o.ScatterCount * Math.Clamp(o.ScatterAttemptsPerCopy, 1, 100);
                // Points are drawn uniformly over the bounding box, not the region. Points outside
                // the region fail the Covers test and add to the outside count.
                while (result.Count < o.ScatterCount && attempts < maxAttempts)
                    TryPlace(bounds.MinX + random.NextDouble() * bounds.Width,
                             bounds.MinY + random.NextDouble() * bounds.Height);
            }
            else
            {
                // Estimates the number of grid cells before any work is done. A 100 × 100 ft
                // region with a 0.5 ft pitch gives 201 × 201 = 40401 cells, which is allowed. A
                // pitch of zero or less, from a zero-size footprint with no spacing, is also
                // refused here.
                if (pitchX <= 0 || pitchY <= 0 ||
                    (bounds.Width / pitchX + 1.0) * (bounds.Height / pitchY + 1.0) > 200000)
                    throw new ArgumentException("Filler: the layout produces an unsafe number of placement attempts; revise spacing or region size.");
                int row = 0;
                // The first row is placed so the hull's lower edge sits on the region's minimum Y.
                // Rows continue while the position is within the bounds; cells that run past the
                // edge fail the cover test.
                for (double y = bounds.MinY - local.MinY; y <= bounds.MaxY; y += pitchY, row++)
                {
                    // In staggered mode, odd rows shift by half a pitch, like brick courses.
                    double offsetX = o.Pattern == FillPattern.Staggered && row % 2 == 1 ? pitchX / 2 : 0;
                    for (double x = bounds.MinX - local.MinX + offsetX; x <= bounds.MaxX; x += pitchX)
                    {
                        // Jitter is a fraction of the pitch, clamped to 0..1, and the offset lies
                        // within ±jitter/2 of the pitch. Jitter 0.4 with pitch 2.5 gives up to
                        // ±0.5 ft. Two random numbers are drawn even when jitter is 0.
                        double jitter = o.Randomize ? Math.Clamp(o.PositionJitter, 0, 1) : 0;
                        TryPlace(x + (random.NextDouble() - 0.5) * jitter * pitchX,
                                 y + (random.NextDouble() - 0.5) * jitter * pitchY);
                        // Checked after each candidate, so the layout fails as soon as the 2001st
                        // placement is accepted instead of silently returning a truncated grid.
                        if (result.Count > MaxCopies)
                            throw new ArgumentException(
                                $"Filler: the region and spacing produce more than {MaxCopies} requested instances; revise spacing instead of forcing the operation.");
                    }
                }
            }

            // Reports accepted placements together with the outside and collision counts, so a
            // short result can be explained.
            note = result.Count + " valid" +
                   (scatter ? " (scatter of " + o.ScatterCount + " requested)" :
                              " (grid; cannot grow beyond its pitch)") +
                   " instances in " + region.LoopCount + " loop(s), " + outside + " outside, " +
                   collisions + " collision-limited";
            return result;
        }

        /// <summary>Samples a value deterministically (fixed seed). Equal inputs
        /// always yield the same bounds so the geometry remains reproducible.</summary>
        private static FillPlacement MakePlacement(XYZ position, FillerOptions options, Random random)
        {
            // Rotation is uniform between the lower and upper bound in degrees and is stored in
            // radians. It is drawn before scale, and this order is part of the reproducible
            // sequence.
            double rotation = 0;
            if (options.RandomRotation)
            {
                double low = Math.Min(options.RotationMinDeg, options.RotationMaxDeg);
                double high = Math.Max(options.RotationMinDeg, options.RotationMaxDeg);
                rotation = (low + random.NextDouble() * (high - low)) * Math.PI / 180;
            }
            double scale = 1;
            if (options.RandomScale)
            {
                // Both scale bounds are held at 0.01 or more, so a sampled scale is never zero or
                // negative.
                double low = Math.Max(0.01, Math.Min(options.ScaleMin, options.ScaleMax));
                double high = Math.Max(0.01, Math.Max(options.ScaleMin, options.ScaleMax));
                scale = low + random.NextDouble() * (high - low);
            }
            return new FillPlacement { Position = position, RotationRad = rotation, Scale = scale };
        }

        /// <summary>
        /// A point-based check: the candidate must be inside the polygon, at least margin away from
        /// every edge, and at least minDistance from every accepted point. Distances are compared
        /// squared to avoid a square root.
        /// </summary>
        private static bool IsAcceptable(XYZ candidate, IList<XYZ> boundary, double margin,
            List<XYZ> accepted, double minDistance)
        {
            if (!PointInPolygonXY(candidate, boundary)) return false;
            if (margin > 1e-09 && DistanceToPolygonXY(candidate, boundary) < margin)
                return false;
            if (minDistance > 1e-09)
                foreach (XYZ other in accepted)
                {
                    double dx = other.X - candidate.X, dy = other.Y - candidate.Y;
                    if (dx * dx + dy * dy < minDistance * minDistance) return false;
                }
            return true;
        }

        // Ray-casting containment test.
        public static bool PointInPolygonXY(XYZ point, IList<XYZ> polygon)
        {
            bool inside = false;
            int count = polygon.Count;
            // j trails i and starts at the last vertex, so the closing edge is included. An empty
            // polygon returns false.
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                double xi = polygon[i].X, yi = polygon[i].Y;
                double xj = polygon[j].X, yj = polygon[j].Y;
                // Counts edges that cross the horizontal line through the point to its right. The
                // crossing test makes yi and yj differ, so the division is safe. An odd count
                // means the point is inside.
                if ((yi > point.Y) != (yj > point.Y) &&
                    point.X <= (xj - xi) * (point.Y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Takes the smallest distance to any edge, including the closing edge. An empty polygon
        /// returns double.MaxValue.
        /// </summary>
        private static double DistanceToPolygonXY(XYZ point, IList<XYZ> polygon)
        {
            double best = double.MaxValue;
            int count = polygon.Count;
            for (int i = 0, j = count - 1; i < count; j = i++)
                best = Math.Min(best, DistancePointToSegmentXY(point, polygon[j], polygon[i]));
            return best;
        }

        private static double DistancePointToSegmentXY(XYZ p, XYZ a, XYZ b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double denom = dx * dx + dy * dy;
            // A segment of near-zero length is treated as its start point.
            if (denom < 1e-12)
                return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
            // Projects p onto the line and clamps t to the segment. For a = (0,0), b = (10,0) and
            // p = (12,3): t = 1.2 becomes 1, the nearest point is (10,0), and the distance is √13
            // ≈ 3.61.
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / denom;
            t = Math.Max(0, Math.Min(1, t));
            double cx = a.X + t * dx, cy = a.Y + t * dy;
            return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
        }

        /// <summary>
        /// Chains source boundary curves. Exactly one closed loop is accepted;
        /// anything else is rejected with an error message.
        /// </summary>
        public static List<XYZ> BuildBoundary(IList<Curve> curves, out double elevation, out string error)
        {
            // On any failure the caller receives an empty list and the exception message in error,
            // rather than an exception.
            elevation = 0; error = null;
            try
            {
                var loops = PlanRegion.Chain(curves, 1e-06);
                if (loops.Count != 1)
                    throw new InvalidOperationException("Filler: select exactly one closed outer boundary loop.");
                // Called only for its checks; any exception it raises becomes the error.
                PlanRegion.FromLoops(loops, 1e-06);
                // The elevation comes from the first vertex of the loop.
                elevation = loops[0][0].Z;
                return loops[0];
            }
            catch (Exception ex) { error = ex.Message; return new List<XYZ>(); }
        }

        private static Geometry Footprint(Element element)
        {
            // Vertices are stored relative to the source origin in XY, so the hull can be moved
            // directly to each placement.
            XYZ origin = GetOrigin(element);
            var vertices = new List<Coordinate>();
            Options options = new Options { DetailLevel = ViewDetailLevel.Fine };
            GeometryElement geometry = element.get_Geometry(options) ??
                throw new InvalidOperationException("Filler: the source geometry is inaccessible.");
            void Read(GeometryElement g)
            {
                foreach (GeometryObject obj in g)
                {
                    // Nested instances are read recursively. Solids add the vertices of their
                    // triangulated faces, meshes add their own vertices, and other geometry is
                    // ignored.
                    if (obj is GeometryInstance instance) Read(instance.GetInstanceGeometry());
                    else if (obj is Solid solid) foreach (Face face in solid.Faces) Points(face.Triangulate().Vertices);
                    else if (obj is Mesh mesh) Points(mesh.Vertices);
                }
            }
            void Points(IEnumerable<XYZ> xyz)
            {
                foreach (XYZ p in xyz) vertices.Add(new Coordinate(p.X - origin.X, p.Y - origin.Y));
                // Checked after each batch, so very dense geometry stops the read early instead of
                // building a huge hull.
                if (vertices.Count > 500000)
                    throw new InvalidOperationException("Filler: the source geometry has excessive vertex density.");
            }
            Read(geometry);
            // The convex hull of all projected vertices gives a conservative outline, since
            // concave gaps are filled. A hull with zero area, such as flat or empty geometry, is
            // rejected.
            var hull = new GeometryFactory().CreateMultiPointFromCoords(vertices.ToArray()).ConvexHull();
            if (hull.Area <= 0)
                throw new InvalidOperationException("Filler: unable to extract horizontal source footprint.");
            return hull;
        }

        public static XYZ GetFootprint(Element element)
        {
            Envelope env = Footprint(element).EnvelopeInternal;
            // The width and depth come from the hull envelope; the height comes from the element
            // bounding box, or 0 when there is none.
            double height = element.get_BoundingBox(null) is BoundingBoxXYZ b ? b.Max.Z - b.Min.Z : 0;
            return new XYZ(env.Width, env.Height, height);
        }

        /// <summary>
        /// Builds one transformed solid per placement for the canvas preview,
        /// using the same origin and rotation/scale as Apply.
        /// </summary>
        public static IList<GeometryObject> ComputePreviewGeometry(Element source,
            IList<FillPlacement> placements)
        {
            var geometry = new List<GeometryObject>();
            // Missing input, or a source with no solids, gives an empty preview rather than an
            // error.
            if (source == null || placements == null) return geometry;

            List<Solid> sourceSolids = GetSolids(source);
            if (sourceSolids.Count == 0) return geometry;

            XYZ origin = GetOrigin(source);
            foreach (FillPlacement p in placements)
            {
                // One transform per placement is shared by all of its solids. A solid that fails
                // to transform is left out of the preview.
                Transform t = BuildTransform(p, origin);
                foreach (Solid s in sourceSolids)
                {
                    try
                    {
                        Solid solid = SolidUtils.CreateTransformed(s, t);
                        if (solid != null) geometry.Add(solid);
                    }
                    catch { /* skip a solid that refuses transformation */ }
                }
            }
            return geometry;
        }

        /// <summary>Moves the source origin to the world origin, rotates about Z,
        /// scales uniformly, moves back and then on to the placement.</summary>
        private static Transform BuildTransform(FillPlacement placement, XYZ origin)
        {
            Transform toLocal = Transform.CreateTranslation(-origin);
            Transform turn = Transform.CreateRotation(XYZ.BasisZ, placement.RotationRad);
            Transform scale = Transform.Identity.ScaleBasis(placement.Scale);
            Transform toWorld = Transform.CreateTranslation(origin);
            Transform move = Transform.CreateTranslation(placement.Position - origin);

            // Applied right to left. Example: origin (10,0,0), point (11,0,0), 90° rotation, scale
            // 2, placement (20,5,0) gives (1,0,0), then (0,1,0), then (0,2,0), then (10,2,0), then
            // (20,7,0). The origin itself lands exactly on the placement.
            return move.Multiply(toWorld.Multiply(scale.Multiply(turn.Multiply(toLocal))));
        }

        public static XYZ GetOrigin(Element element)
        {
            try
            {
                // A location point is preferred. Otherwise the bounding-box centre in XY and its
                // bottom Z are used. Any exception along the way ends in the same error below.
                if (element?.Location is LocationPoint point) return point.Point;
                if (element?.get_BoundingBox(null) is BoundingBoxXYZ box)
                    return new XYZ((box.Min.X + box.Max.X) * 0.5, (box.Min.Y + box.Max.Y) * 0.5, box.Min.Z);
            }
            catch { }
            throw new InvalidOperationException("Filler: the source element has no usable placement origin.");
        }

        /// <summary>
        /// Collects source solids at ANY depth: an in-place family keeps its solids
        /// directly in the element geometry, whereas a FamilyInstance wraps its
        /// solids inside GeometryInstances.
        /// </summary>
        private static List<Solid> GetSolids(Element element)
        {
            var solids = new List<Solid>();
            try
            {
                // Uses default options, unlike Footprint, which asks for Fine detail. Any failure
                // gives an empty list.
                var geom = element.get_Geometry(new Options { ComputeReferences = false });
                if (geom == null) return solids;
                Collect(geom, solids);
            }
            catch { }
            return solids;
        }

        private static void Collect(GeometryElement geom, List<Solid> into)
        {
            foreach (GeometryObject obj in geom)
            {
                // Solids with negligible volume are skipped. A nested instance that fails is
                // ignored on its own without stopping the rest.
                if (obj is Solid s && s.Volume > 1e-09) into.Add(s);
                else if (obj is GeometryInstance gi)
                    try { Collect(gi.GetInstanceGeometry(), into); } catch { }
            }
        }

        /// <summary>
        /// Copies <paramref name="source"/> to every <paramref name="placements"/>
        /// entry, rotates each copy about +Z through its placement point and applies
        /// a uniform scale. Each copy runs in its own SubTransaction, so a failed copy
        /// is rolled back and counted while the other copies are kept.
        /// </summary>
        public static FillerResult Apply(Document doc, Element source,
            IList<FillPlacement> placements, FillerOptions options)
            => Apply(doc, source, placements, options, null);

        internal static FillerResult Apply(Document doc, Element source,
            IList<FillPlacement> placements, FillerOptions options, BimRun bim)
        {
            var result = new FillerResult();
            // Null input returns an empty result with no copies.
            if (doc == null || source == null || placements == null) return result;

            // The origin is taken once. The copy offset Position − origin moves the copy's origin
            // onto each placement.
            XYZ origin = GetOrigin(source);
            var sourceIds = new List<ElementId> { source.Id };
            int copied = 0;

            foreach (FillPlacement placement in placements)
            {
                // Counted before the attempt, so the number matches the placement's 1-based
                // position even after failures. It labels both errors and registrations.
                copied++;
                // Each copy gets its own SubTransaction so a failure rolls back only that copy.
                using (var sub = new SubTransaction(doc))
                {
                    sub.Start();
                    ElementId id;
                    bool already = false;
                    try
                    {
                        ICollection<ElementId> created =
                            ElementTransformUtils.CopyElements(doc, sourceIds, placement.Position - origin);
                        // A multi-category source would normally yield several copies;
                        // exactly one makes rotation/scale/bookkeeping unambiguous.
                        if (created.Count != 1)
                            throw new InvalidOperationException("Filler: each copy operation requires a source with exactly one top-level element; the copy produced a different count.");
                        ElementId copyId = created.Single();
                        Element copy = doc.GetElement(copyId) ??
                            throw new InvalidOperationException("Filler: the created copy cannot be resolved.");
                        // May be a NEW id: ScaleEngine converts scaled copies to
                        // DirectShape. Track the element that actually remains.
                        id = copyId;
                        // Rotate about +Z through the placement point.
                        if (Math.Abs(placement.RotationRad) > 1e-09)
                            ElementTransformUtils.RotateElement(doc, copyId,
                                Line.CreateBound(placement.Position, placement.Position + XYZ.BasisZ),
                                placement.RotationRad);
                        if (Math.Abs(placement.Scale - 1) > 1e-09)
                        {
                            // Regenerate so the base origin reflects the rotation, capture
                            // it, then scale. ScaleEngine may replace the element id.
                            doc.Regenerate();
                            XYZ targetOrigin = ScaleEngine.GetOrigin(copy, ScaleOrigin.Base);
                            if (targetOrigin == null)
                                throw new InvalidOperationException("Filler: cannot capture the target origin before scaling.");
                            ScaleResult sr = ScaleEngine.Apply(doc, new[] { copy },
                                new ScaleOptions
                                {
                                    FactorX = placement.Scale,
                                    FactorY = placement.Scale,
                                    FactorZ = placement.Scale,
                                    Origin = ScaleOrigin.Base,
                                    ConvertToDirectShape = options.ConvertToDirectShape
                                });
                            // Anything other than exactly one scaled element counts as a failure
                            // for this copy.
                            if (sr.ElementsScaled != 1)
                                throw new InvalidOperationException(sr.LastError ??
                                    "Filler scaling did not create exactly one replacement.");
                            if (sr.Replacements.TryGetValue(copyId, out ElementId replacement))
                            {
                                // A changed id marks the copy as converted. The original copy must
                                // then be gone, so that no stray element is left behind.
                                id = replacement; already = replacement != copyId;
                                if (already && doc.GetElement(copyId) != null)
                                    throw new InvalidOperationException("Filler: scaling reported replacement without removing the original.");
                            }
                            // If scaling is about targetOrigin, the placement point moves by
                            // (s−1)(Position−targetOrigin); this offset cancels that move. Target
                            // (1,0,0), position (0,0,0) and s = 2 give offset (1,0,0), which
                            // brings the point from (−1,0,0) back to (0,0,0).
                            XYZ offset = (targetOrigin - placement.Position) * (placement.Scale - 1);
                            if (offset.GetLength() > 1e-09) ElementTransformUtils.MoveElement(doc, id, offset);
                        }
                        // The final element must be valid and the source must still exist before
                        // the commit.
                        if (doc.GetElement(id)?.IsValidObject != true || doc.GetElement(source.Id) == null)
                            throw new InvalidOperationException("Filler: a post-transform check found missing or invalid elements.");
                        if (sub.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Filler: copy transform was not committed.");
                    }
                    catch (Exception ex) when (!(ex is RegenerationFailedException))
                    {
                        if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                        result.Failed++;
                        result.SetError("Filler: failed on copy " + copied + ": " + ex.Message);
                        continue;
                    }
                    if (already) result.Converted++;
                    if (bim != null)
                    {
                        // Registration happens after the commit and outside the try block, so an
                        // exception here is not counted per copy. A seed is recorded only when
                        // some randomness was on.
                        BimElementSpec spec = BimCopyRegistrar.Register(bim, doc, source, id,
                            placement.Scale, placement.RotationRad, copied,
                            $"Filler scaling {options?.Pattern} copy {copied}");
                        if (spec != null)
                        {
                            spec.Index = copied;
                            if (options != null &&
                                (options.Randomize || options.RandomRotation || options.RandomScale))
                                spec.Seed = options.Seed;
                            spec.With("patternRequested", options?.Pattern.ToString());
                        }
                    }
                    // Only copies that committed and passed every check reach this count.
                    result.Created++;
                }
            }
            return result;
        }
    }
}
