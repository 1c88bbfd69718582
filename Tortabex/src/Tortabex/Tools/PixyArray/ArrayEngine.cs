/*
 * Works out where copies of Revit elements go, either on a grid of axis offsets or at stations
 * spaced along a joined chain of curves, and then previews or creates those copies.
 * ComputePathPlacements turns each offset or station into a placement, blending rotation and scale
 * by position along the sequence; the first placement marks the source. Preview and Apply both
 * skip that source placement and turn each other placement into a transform about the element's
 * bounding-box centre. Apply gives each copy its own subtransaction, so a failing copy is undone
 * and counted without stopping the rest. Scaling goes through ScaleEngine, which may replace the
 * copy with a new element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.Tools.Scale;

namespace Tortabex.Tools.PixyArray
{
    public static class ArrayEngine
    {
        /// <summary>
        /// Limits the grid total, the number of path stations and, in Apply, the number of sources
        /// times non-source placements.
        /// </summary>
        public const int MaxCopies = 2000;

        /// <summary>
        /// A null curve becomes a null list, which Stations reports with the note "Pick a path."
        /// instead of throwing.
        /// </summary>
        public static List<ArrayPlacement> ComputePlacements(ArrayOptions options, Curve path, out string note) =>
            ComputePathPlacements(options, path == null ? null : new[] { path }, out note);
        /// <summary>
        /// An empty list with a note set means a refusal the user can correct, while a bad scale
        /// range throws instead.
        /// </summary>
        internal static List<ArrayPlacement> ComputePathPlacements(ArrayOptions options, IReadOnlyList<Curve> path, out string note)
        {
            note = null; var result = new List<ArrayPlacement>();
            if (options == null) return result;
            // Only grid mode is checked here, because path mode checks its own station count
            // inside Stations.
            if (options.Mode == ArrayMode.AlongAxes && options.TotalCopies > MaxCopies)
            { note = $"{options.TotalCopies} copies is more than {MaxCopies}. Reduce a count."; return result; }
            if (options.EnableScale
                && (!double.IsFinite(options.ScaleStart) || !double.IsFinite(options.ScaleEnd)
                    || Math.Min(options.ScaleStart, options.ScaleEnd) < 0.01
                    || Math.Max(options.ScaleStart, options.ScaleEnd) > 100.0))
                throw new ArgumentException("Scale must be finite and within 0.01–100.");
            // Grid offsets get an identity frame, and the rotation value that ComputeAxisOffsets
            // pairs with each offset is dropped.
            var stations = options.Mode == ArrayMode.AlongPath
                ? Stations(options, path, out note)
                : ComputeAxisOffsets(options).Select(o => (o.Offset, Transform.Identity)).ToList();
            for (int i = 0; i < stations.Count; i++)
            {
                // Gives each index a position from 0 to 1 along the sequence, so with 5 stations i
                // = 2 gives 0.5, and a single station gives 0.
                double chain = stations.Count > 1 ? (double)i / (stations.Count - 1) : 0.0;
                // The profile's result t is the blend factor for both rotation and scale, so they
                // follow the same curve.
                double t = VariationProfiles.Run(options.VaryProfile, chain, i, 1);
                result.Add(new ArrayPlacement
                {
                    Offset = stations[i].Offset,
                    RotationRad = (options.EnableRotation ? Lerp(options.RotationStartDeg, options.RotationEndDeg, t) : 0.0) * Math.PI / 180.0,
                    Frame = stations[i].Item2,
                    Scale = options.EnableScale ? Math.Max(0.01, Lerp(options.ScaleStart, options.ScaleEnd, t)) : 1.0,
                    IsSource = i == 0
                });
            }
            return result;
        }

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;

        /// <summary>Cartesian grid offsets relative to the selection (include the origin at 0,0,0).</summary>
        private static List<(XYZ Offset, double Rotation)> ComputeAxisOffsets(ArrayOptions options)
        {
            var list = new List<(XYZ, double)>();

            // Counts on enabled axes are raised to at least 1, and a disabled axis adds a single
            // row with zero spacing, so it multiplies the total by nothing.
            int countX = options.EnableX ? Math.Max(1, options.CountX) : 1;
            int countY = options.EnableY ? Math.Max(1, options.CountY) : 1;
            int countZ = options.EnableZ ? Math.Max(1, options.CountZ) : 1;
            double spacingX = options.EnableX ? options.SpacingXFt : 0.0;
            double spacingY = options.EnableY ? options.SpacingYFt : 0.0;
            double spacingZ = options.EnableZ ? options.SpacingZFt : 0.0;

            // X changes fastest, so the first entry is always (0,0,0), which becomes the source
            // placement. With X enabled, 3 copies at 2 ft and Y and Z off, this gives 0, 2 and 4
            // ft along X.
            for (int iz = 0; iz < countZ; iz++)
                for (int iy = 0; iy < countY; iy++)
                    for (int ix = 0; ix < countX; ix++)
                        list.Add((new XYZ(ix * spacingX, iy * spacingY, iz * spacingZ), 0.0));

            return list;
        }

        /// <summary>
        /// Joins a selection chain into one ordered, consistently directed list of curves. Endpoints match within
        /// the given tolerance; branching chains are refused.
        /// </summary>
        internal static List<Curve> Join(IList<Curve> curves, double tolerance)
        {
            // The tolerance also serves as the minimum length, so a curve no longer than the
            // snapping distance counts as degenerate.
            if (curves.Count == 0 || curves.Count > 1000 || curves.Any(c => !c.IsBound || c.Length <= tolerance))
                throw new ArgumentException("Needs 1–1,000 bound non-degenerate curves.");
            // The chain starts from the first selected curve and grows at either end until every
            // curve is placed.
            var remaining = curves.Skip(1).ToList(); var ordered = new LinkedList<Curve>(); ordered.AddLast(curves[0]);
            while (remaining.Count > 0)
            {
                // The back end is tried before the front end. If neither end takes a curve, the
                // rest is disconnected and the input is rejected.
                if (!Attach(false)) if (!Attach(true)) throw new ArgumentException("Curves must form one simple chain.");
                bool Attach(bool front)
                {
                    var end = front ? ordered.First!.Value.GetEndPoint(0) : ordered.Last!.Value.GetEndPoint(1);
                    // More than one remaining curve touching the open end means a fork, or a loop
                    // closing while other curves are still left.
                    var hits = remaining.Where(c => c.GetEndPoint(0).DistanceTo(end) <= tolerance || c.GetEndPoint(1).DistanceTo(end) <= tolerance).ToList();
                    if (hits.Count > 1) throw new ArgumentException("Curves must not branch or form a loop.");
                    if (hits.Count == 0) return false;
                    var c = hits[0]; remaining.Remove(c);
                    // An appended curve must start at the chain's end, and a prepended one must
                    // end at the chain's start. A curve touching with its other endpoint is
                    // reversed to keep the direction consistent.
                    if (c.GetEndPoint(front ? 1 : 0).DistanceTo(end) > tolerance) c = c.CreateReversed();
                    if (front) ordered.AddFirst(c); else ordered.AddLast(c); return true;
                }
            }
            return ordered.ToList();
        }

        /// <summary>
        /// Returns each station's offset from the path's start point, together with an orientation
        /// frame built up from the turns of the tangent.
        /// </summary>
        private static List<(XYZ Offset, Transform Frame)> Stations(ArrayOptions options, IReadOnlyList<Curve> curves, out string note)
        {
            var stations = new List<(XYZ Offset, Transform Frame)>(); note = null;
            if (curves == null || curves.Count == 0) { note = "Pick a path."; return stations; }
            var lengths = curves.Select(c => c.Length).ToArray();
            double total = lengths.Sum();
            double spacing = options.PathSpacingFt;
            var origin = curves[0].GetEndPoint(0);
            // A path whose last endpoint returns to its start within 1e-7 is treated as closed,
            // which changes how stations are counted and spaced.
            bool closed = origin.DistanceTo(curves[curves.Count - 1].GetEndPoint(1)) < 1e-7;
            bool byCount = options.PathSpacing == ArraySpacingMode.CopyCount;
            if (!byCount && (!double.IsFinite(spacing) || spacing <= 0.0))
                throw new ArgumentException("Path spacing must be finite and greater than zero.");
            // The small epsilon keeps an exact multiple from rounding down. For example, 10 ft at
            // 2.5 ft spacing gives floor(4) + 1 = 5 stations, at 0, 2.5, 5, 7.5 and 10 ft.
            double count = byCount ? options.PathCount : Math.Floor(total / spacing + 1e-10) + 1.0;
            // On a closed loop the last station would fall on the first, so the same 10 ft loop
            // gets 4 stations.
            if (!byCount && closed && Math.Abs((count - 1.0) * spacing - total) < 1e-8) count--;
            // This also catches a copy count of zero or less in count mode.
            if (count < 1.0 || count > MaxCopies)
            { note = $"{count:0} path copies (max {MaxCopies}). Use a larger spacing."; return stations; }
            int n = (int)count;
            int segment = 0;
            double start = 0.0;
            // In count mode an open path puts stations on both ends with n − 1 gaps, while a
            // closed one uses n gaps so the last station does not repeat the start. For 12 ft and
            // n = 4, open gives 0, 4, 8, 12 and closed gives 0, 3, 6, 9.
            double step = byCount ? total / Math.Max(1, closed ? n : n - 1) : spacing;
            XYZ previous = null; Transform frame = Transform.Identity;
            for (int i = 0; i < n; i++)
            {
                // Clamping keeps rounding from carrying the last station past the end of the path.
                double d = Math.Min(total, i * step);
                while (segment < curves.Count - 1 && d >= start + lengths[segment]) start += lengths[segment++];
                var c = curves[segment];
                double local0 = d - start;
                double u = Math.Clamp(local0 / lengths[segment], 0.0, 1.0);
                // Lines and arcs use the length fraction as the normalized parameter directly.
                // Other curves bisect the parameter until the trimmed length matches local0 within
                // 1e-7 ft, or for at most 32 steps. Ends are skipped because they are exact
                // already.
                if (c is not Line and not Arc && u > 1e-9 && u < 0.999999999)
                {
                    double lo = 0.0, hi = 1.0;
                    for (int iter = 0; iter < 32; iter++)
                    {
                        u = (lo + hi) / 2.0;
                        using var trial = c.Clone();
                        trial.MakeBound(c.GetEndParameter(0), c.ComputeRawParameter(u));
                        if (Math.Abs(trial.Length - local0) < 1e-7) break;
                        if (trial.Length < local0) lo = u; else hi = u;
                    }
                }
                // With normalized parameters, BasisX is the first derivative, which is the tangent
                // direction at the station.
                var t = c.ComputeDerivatives(u, true);
                var dir = t.BasisX.Normalize();
                if (dir.IsZeroLength()) throw new InvalidOperationException($"The path cannot be sampled at {d:0.###}.");
                // The frame stays identity unless alignment is on. Each station turns the frame by
                // the angle between the previous and current tangents, about their cross product.
                // A reversed tangent has no unique axis, so it is refused.
                if (options.AlignToPath && previous != null)
                {
                    var axis = previous.CrossProduct(dir);
                    if (!axis.IsZeroLength()) frame = Transform.CreateRotation(axis.Normalize(), previous.AngleTo(dir)).Multiply(frame);
                    else if (previous.DotProduct(dir) < 0.0) throw new InvalidOperationException("Rotate 180 cannot be resolved.");
                }
                // Offsets are measured from the path start, so the first station's offset is zero.
                stations.Add((c.Evaluate(u, true) - origin, frame)); previous = dir;
            }
            note = $"{n} station(s) sampled at {step:0.###} ft.";
            return stations;
        }

        // ---------------------------------------------------------------------
        // PREVIEW GEOMETRY
        // ---------------------------------------------------------------------

        /// <summary>
        /// Camera-independent preview solids for the copies (source excluded). Each source solid is transformed
        /// by the placement's offset, frame, rotation about world Z and scale, all about the element centre.
        /// Solids that cannot be transformed are skipped.
        /// </summary>
        public static IList<GeometryObject> ComputePreviewGeometry(
            IList<Element> sources, IList<ArrayPlacement> placements)
        {
            var solids = new List<GeometryObject>();
            if (sources == null || placements == null) return solids;
            foreach (var source in sources)
            {
                // Solids are read once per source and reused for every placement.
                var srcSolids = GetSolids(source);
                if (srcSolids.Count == 0) continue;
                var centre = GetCentre(source);
                foreach (var placement in placements)
                {
                    if (placement.IsSource) continue; // source shows as-is
                    var bake = BuildTransform(placement, centre);
                    foreach (var s in srcSolids)
                    {
                        try
                        {
                            Solid tSolid = SolidUtils.CreateTransformed(s, bake);
                            if (tSolid != null) solids.Add(tSolid);
                        }
                        catch { /* preview is best-effort */ }
                    }
                }
            }
            return solids;
        }

        /// <summary>Translate(offset) ∘ scale, frame and rotation about world Z, all about the centre.</summary>
        private static Transform BuildTransform(ArrayPlacement placement, XYZ centre)
        {
            // Read right to left, the points move from the centre to the origin and are rotated
            // about Z. They are then turned by the path frame, scaled uniformly, moved back to the
            // centre and shifted by the offset.
            var toOrigin = Transform.CreateTranslation(-centre);
            var frame = placement.Frame.Multiply(Transform.CreateRotation(XYZ.BasisZ, placement.RotationRad));
            var about = Transform.Identity.ScaleBasis(placement.Scale);
            var toCentre = Transform.CreateTranslation(centre);
            return Transform.CreateTranslation(placement.Offset).Multiply(toCentre.Multiply(about.Multiply(frame.Multiply(toOrigin))));
        }

        /// <summary>Bounding-box centre, or the origin when there is none.</summary>
        public static XYZ GetCentre(Element element)
        {
            try
            {
                // With no view given, the box is the model-space bounding box. Without one, the
                // pivot falls back to the world origin.
                var bb = element.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return XYZ.Zero;
        }

        private static List<Solid> GetSolids(Element element)
        {
            var list = new List<Solid>();
            try
            {
                var geom = element.get_Geometry(new Options { ComputeReferences = false });
                if (geom == null) return list;
                Collect(geom, list);
            }
            catch { }
            return list;
        }

        private static void Collect(GeometryElement geom, List<Solid> into)
        {
            foreach (var obj in geom)
            {
                // Solids of zero or tiny volume are left out. Instances are opened recursively, so
                // nested family geometry is included.
                if (obj is Solid s && s.Volume > 1e-9) into.Add(s);
                else if (obj is GeometryInstance gi)
                {
                    try { Collect(gi.GetInstanceGeometry(), into); } catch { }
                }
            }
        }

        // ---------------------------------------------------------------------
        // APPLY — subtransaction per element, copies only
        // ---------------------------------------------------------------------

        public static ArrayResult Apply(Document doc, IList<Element> sources, IList<ArrayPlacement> placements, ArrayOptions options) =>
            Apply(doc, sources, placements, options, null);

        internal static ArrayResult Apply(Document doc, IList<Element> sources, IList<ArrayPlacement> placements, ArrayOptions options, Tortabex.Bim.BimRun bim)
        {
            var res = new ArrayResult();
            if (doc == null || sources == null || placements == null) return res;

            var ids = sources.Where(e => e != null).Select(e => e.Id).ToList();
            if (ids.Count == 0) return res;
            // Multiplying in long avoids overflow. Only non-source placements count, because the
            // source is never copied.
            if ((long)ids.Count * placements.Count(p => !p.IsSource) > MaxCopies)
                throw new InvalidOperationException($"The array exceeds {MaxCopies} copies.");

            // A 1-based index of the non-source placement, used in error messages and in the
            // stamp.
            int placed = 0;
            foreach (var placement in placements)
            {
                if (placement.IsSource) continue;                   // source already exists; never duplicate it
                placed++;
                foreach (var source in sources)
                {
                    // A SubTransaction needs a Transaction that the caller has already started.
                    // Committing or rolling it back affects only this one copy.
                    using var sub = new SubTransaction(doc);
                    sub.Start();
                    ElementId newId = null;
                    bool converted = false;
                    try
                    {
                        var centre = GetCentre(source);
                        // This matches BuildTransform except that scale is left out, since scaling
                        // is applied afterwards through ScaleEngine.
                        var frame = placement.Frame.Multiply(Transform.CreateRotation(XYZ.BasisZ, placement.RotationRad));
                        var bake = Transform.CreateTranslation(centre + placement.Offset)
                                      .Multiply(frame).Multiply(Transform.CreateTranslation(-centre));
                        var copied = ElementTransformUtils.CopyElements(doc, new[] { source.Id }, doc, bake, null);
                        if (copied.Count != 1) throw new InvalidOperationException("Copy did not produce exactly one element.");
                        var created = copied.Single();
                        newId = created;

                        if (Math.Abs(placement.Scale - 1.0) > 1e-9)
                        {
                            // Regenerating makes the new copy's geometry current before
                            // ScaleEngine finds its centre.
                            doc.Regenerate();
                            var cur = doc.GetElement(created)!;
                            var c = ScaleEngine.GetOrigin(cur, ScaleOrigin.Centre);
                            var sr = ScaleEngine.Apply(doc, new[] { cur },
                                new ScaleOptions { FactorX = placement.Scale, FactorY = placement.Scale, FactorZ = placement.Scale, Origin = ScaleOrigin.Centre, ConvertToDirectShape = options.ConvertToDirectShape });
                            if (sr.ElementsScaled != 1) throw new InvalidOperationException(sr.LastError ?? "Scale failed.");
                            // When ScaleEngine swaps in a replacement element, the new id is
                            // tracked from here on, and the original must no longer exist.
                            if (sr.Replacements.TryGetValue(created, out var nid)) { newId = nid; converted = (created != nid); }
                            if (converted && doc.GetElement(created) != null)
                                throw new InvalidOperationException("A DirectShape replacement left the original element behind.");
                            // ScaleEngine scales about the copy's own centre c, but the preview
                            // scales about p = centre + offset. Moving by (c − p)(s − 1) makes the
                            // two agree, so c − p = (1,0,0) with s = 2 moves the copy 1 ft along
                            // X.
                            var scaleShift = (c - centre - placement.Offset) * (placement.Scale - 1.0);
                            if (scaleShift.GetLength() > 1e-9)
                                ElementTransformUtils.MoveElement(doc, newId, scaleShift);
                        }

                        // Both the new element and the source must still exist before the copy is
                        // accepted.
                        if (doc.GetElement(newId) == null || doc.GetElement(source.Id) == null) throw new InvalidOperationException("Copy validation failed.");
                        if (sub.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Could not commit the copy.");
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                    catch (Exception ex)
                    {
                        if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                        res.CopiesFailed++;
                        res.SetError($"Copy {placed}, element {source.Id}: {ex.Message}");
                        // A failed copy is neither registered nor counted as created.
                        continue;
                    }
                    // Registration runs only after a successful commit, so it records only copies
                    // that were kept.
                    if (bim != null)
                    {
                        var stamp = $"Mode={options.Mode}; Copy={placed}; AlignToPath={options.AlignToPath}";
                        Tortabex.Bim.BimCopyRegistrar.Register(bim, doc, source, newId,
                            placement.Scale, placement.RotationRad,
                            placed, stamp);
                    }
                    res.CopiesCreated++;
                    if (converted) res.CopiesConverted++;
                }
            }
            return res;
        }
    }
}
