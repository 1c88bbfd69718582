using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Tortabex.Tools.GeometryBender;

/// <summary>
/// Headless bend computation: chops source triangles along a path and maps
/// each piece onto it.
/// </summary>
public static class BendEngine
{
    /// <summary>All world-space vertices of a batch — use these to pick flexible bounds.</summary>
    public static IEnumerable<Animation.Vec3> Vertices(BendSource p)
        => p.Triangles.SelectMany(t => new[] { t.A, t.B, t.C });

    /// <summary>Chop each source triangle into slices along the source length
    /// and at the path's corners (rigid maps are never chopped), then map
    /// each piece's own vertices onto the path.
    ///
    /// Basis: <paramref name="basis"/> for all sources, unless their
    /// settings chose to <see cref="BendSettings.Independent"/>ly fit each.
    /// A shared basis keeps their spatial arrangement, which per-source
    /// bases discard.</summary>
    public static BendResult Compute(IReadOnlyList<BendSource> sources, BendBasis basis,
        Animation.Vec3[] path, BendSettings settings, bool final, CancellationToken cancel,
        IProgress<int> progress = null, bool wallBase = false, bool pickedEdges = false, bool anchorTop = false)
    {
        if (sources is null || sources.Count == 0)
        {
            throw new InvalidOperationException(Strings.BendNoOpenFile);
        }

        var upAxis = settings.UpAxis == 0 ? Animation.Vec3.UnitX
            : settings.UpAxis == 1 ? Animation.Vec3.UnitY : Animation.Vec3.UnitZ;
        var bendPath = new BendPath(
            settings.ReversePath ? path.AsEnumerable().Reverse() : path, upAxis, pickedEdges);
        // Crossings are checked once, before any source is mapped, so a path that crosses itself
        // fails without doing any partial work.
        bendPath.CheckCrossings(cancel);

        var result = new BendResult();
        int triangleCap = final ? 400_000 : 120_000;
        int cutter = 0;
        int emitted = 0;
        // Segment count is clamped; previews use at most 32.
        int segments = Math.Clamp(settings.Segments, 8, 256);
        if (!final)
        {
            segments = Math.Min(segments, 32);
        }
        foreach (var instance in sources)
        {
            // An independent fit reuses the shared basis X axis, so each source still bends in the
            // same direction.
            var mapBasis = settings.Independent
                ? BendBasis.Automatic(Vertices(instance), basis.X, upAxis)
                : basis;
            if (wallBase && settings.Independent)
            {
                mapBasis = mapBasis.AtWallBase(Vertices(instance),
                    settings.ReverseSource, settings.ReversePath, anchorTop);
            }
            var map = new BendMap(mapBasis, bendPath, settings);
            if (map.Rigid)
            {
                // A rigid source gets a placement transform in addition to its mapped triangles.
                result.NativeTransforms[instance.UniqueId] = map.RigidTransform();
            }

            var part = new BendSource { UniqueId = instance.UniqueId,
                Name = instance.Name, Category = instance.Category };
            // Each slab is an equal share of the source length; a length of 10 with 8 segments
            // gives slabs of 1.25.
            double slab = map.SourceLength / segments;
            // Corners of the *path* pass through exactly only where a chop falls
            // on them. Everywhere else a triangle spanning a corner would keep
            // the straighter of its two edge images, dragging the neighboring
            // chopped face off the path. Exact splits at corners make every
            // slice a straight line on each side, so faces follow the path.
            var corners = new List<double>(bendPath.Corners);
            double cursor = 0;
            for (int index = 1; index < bendPath.Points.Length - 1; index++)
            {
                var into = bendPath.Points[index] - bendPath.Points[index - 1];
                var out_ = bendPath.Points[index + 1] - bendPath.Points[index];
                // The cursor holds the path distance up to the inner point, so each corner is
                // recorded as a station along the path and mapped to the source afterwards.
                cursor += into.Length;
                // A turn counts as a corner once the cosine of the angle between segments drops
                // below 0.999, roughly 2.6 degrees; gentler bends are left to the regular slices.
                if (into.Dot(out_) < 0.999 * into.Length * out_.Length)
                {
                    corners.Add(cursor);
                }
            }
            // Corners once are enough: duplicates become degenerate clips
            // (equal endpoints build zero-length edges).
            var sliceFaces = corners.Distinct().OrderBy(d => d)
                .Select(d => map.SourceStation(d)).ToArray();
            foreach (var face in instance.Triangles)
            {
                // Cancellation is polled once in every 256 triangles to keep the token check off
                // the hot path.
                if ((cutter++ & 255) == 0)
                {
                    cancel.ThrowIfCancellationRequested();
                }

                var triangle = new[] { face.A, face.B, face.C };
                double lo = triangle.Min(map.Coordinate);
                double hi = triangle.Max(map.Coordinate);
                // Slices are indexed from zero at the source start; a triangle spanning
                // coordinates 2.5 to 7.1 with a slab of 2 covers slices 1 through 3.
                int firstSlice = (int)Math.Floor(lo / slab);
                int lastSlice = (int)Math.Floor(hi / slab);
                if (map.Rigid)
                {
                    // Rigid maps are never chopped, so each triangle is handed over whole as a
                    // single slice.
                    lastSlice = firstSlice;
                }
                // More than 1024 slices for a single triangle means the slab is tiny against the
                // triangle, and the run is refused instead of emitting a huge fan.
                if (lastSlice - firstSlice > 1024)
                {
                    throw new InvalidOperationException(Strings.BendTooManySlices);
                }
                for (int slice = firstSlice; slice <= lastSlice; slice++)
                {
                    foreach (var piece in SliceAtCorners(triangle, map,
                        slice * slab, (slice + 1) * slab, sliceFaces))
                    {
                        // Clipped pieces are convex, so a fan from the first vertex covers each of
                        // them; a piece with n vertices gives n - 2 triangles.
                        for (int fan = 1; fan + 1 < piece.Count; fan++)
                        {
                            if ((emitted & 255) == 0)
                            {
                                cancel.ThrowIfCancellationRequested();
                            }

                            var underSource = (piece[0] + piece[fan] + piece[fan + 1]) * (1.0 / 3.0);
                            double under = (piece[fan] - piece[0]).Cross(piece[fan + 1] - piece[0]).Length;
                            // Zero-area pieces are skipped; folds are reported, not hidden.
                            if (under < 1e-10)
                            {
                                continue;
                            }
                            // Only the first fold is recorded; a preview carries on with the
                            // warning, while a final run stops at once.
                            if (result.FoldWarning is null && (map.HasLocalFold(underSource)
                                || map.HasLocalFold(piece[0]) || map.HasLocalFold(piece[fan])
                                || map.HasLocalFold(piece[fan + 1])))
                            {
                                result.FoldWarning = $"folds at {map.Coordinate(underSource) / map.SourceLength:P0} " +
                                    $"of the source length ({instance.Name}) — tighter radius or smaller model";
                                if (final)
                                {
                                    throw new InvalidOperationException(result.FoldWarning);
                                }
                            }

                            var a = map.Apply(piece[0]);
                            var b = map.Apply(piece[fan]);
                            var c = map.Apply(piece[fan + 1]);
                            // The emitted image can collapse by rounding even when
                            // the source piece did not.
                            if ((b - a).Cross(c - a).Length < 1e-10)
                            {
                                if (final)
                                {
                                    throw new InvalidOperationException(instance.Name + ": " + Strings.BendDegenerate);
                                }
                                result.FoldWarning ??= Strings.BendDegenerate;
                                continue;
                            }
                            // The cap counts emitted triangles across all sources, 400,000 for
                            // final runs and 120,000 for previews.
                            if (++emitted > triangleCap)
                            {
                                throw new InvalidOperationException($"bend would emit more than " +
                                    $"{triangleCap:N0} triangles — increase the body lengthwise " +
                                    $"{(final ? "tessellation" : "stride")} or cap");
                            }
                            part.Triangles.Add(new BendTriangle(a, b, c, face.Material));
                        }
                    }
                }
            }
            // Every source triangle lies within its own range, so the slice
            // range above always covers it; this only fires on bad source data.
            if (part.Triangles.Count == 0)
            {
                throw new InvalidOperationException(instance.Name + ": " + Strings.BendNone);
            }
            result.Parts.Add(part);
            // Progress is reported in whole percent of sources finished, so it steps unevenly when
            // there are few sources.
            progress?.Report(result.Parts.Count * 100 / sources.Count);
        }

        result.Notes.Add(Strings.BendNote);
        return result;
    }

    /// <summary>Clips a polygon at every consecutive corner along its length.</summary>
    private static IEnumerable<List<Animation.Vec3>> SliceAtCorners(Animation.Vec3[] polygon, BendMap map,
        double lo, double hi, double[] corners)
    {
        if (map.Rigid)
        {
            yield return polygon.ToList();
            yield break;
        }
        var slice = Clip(Clip(polygon.ToList(), map, lo, true), map, hi, false);
        if (slice.Count < 3)
        {
            yield break;
        }
        // A negative result is the complement of the insertion point; an exact hit moves past the
        // matching corner, because a corner equal to lo would only yield an empty piece.
        int next = Array.BinarySearch(corners, lo);
        next = next < 0 ? ~next : next + 1;
        for (; next < corners.Length && corners[next] < hi - 1e-9; next++)
        {
            // The corner piece below the cut is emitted now and the remainder above it carries on,
            // so the pieces tile the slice with no gap or overlap.
            double corner = corners[next];
            if (corner <= lo + 1e-9)
            {
                continue; // never before the first cut
            }
            yield return Clip(slice, map, corner, false);
            slice = Clip(slice, map, corner, true);
        }
        yield return slice;
    }

    /// <summary>Keeps the part of a convex polygon on one side of a plane.</summary>
    private static List<Animation.Vec3> Clip(List<Animation.Vec3> input, BendMap map, double plane, bool above)
    {
        var output = new List<Animation.Vec3>();
        if (input.Count == 0)
        {
            return output;
        }
        var previous = input[^1];
        double previousValue = map.Coordinate(previous) - plane;
        // The 1e-10 tolerance counts vertices lying on the plane as inside on both sides, so a
        // vertex exactly on a cut is kept by both neighboring slices instead of being dropped.
        bool previousInside = above ? previousValue >= -1e-10 : previousValue <= 1e-10;
        foreach (var current in input)
        {
            double currentValue = map.Coordinate(current) - plane;
            bool currentInside = above ? currentValue >= -1e-10 : currentValue <= 1e-10;
            // Requiring a value gap above 1e-14 keeps the interpolation from dividing by nearly
            // zero when both ends sit at the plane within tolerance.
            if (previousInside != currentInside && Math.Abs(previousValue - currentValue) > 1e-14)
            {
                // The factor is the fraction of the edge before the crossing; for values 2 and -6
                // it is 2 / 8 = 0.25, a quarter of the way from previous to current.
                output.Add(Animation.Vec3.Lerp(previous, current, previousValue / (previousValue - currentValue)));
            }
            if (currentInside)
            {
                output.Add(current);
            }
            (previous, previousValue, previousInside) = (current, currentValue, currentInside);
        }
        return output;
    }
}
