/*
 * Bends model geometry onto a chosen face. Capture resolves a saved face reference, following
 * links and instance transforms, splits the face's parameter outline into counter-clockwise
 * triangles held in a spatial index, and keeps the face map and placement. Map expresses each
 * source triangle in a bend basis as face coordinates and depth, clips it against the overlapping
 * outline triangles, subdivides pieces on curved faces and samples the face map for bent world
 * points. It yields one part per face and source pair, and a shared triangle budget drives a
 * preview retry that halves subdivision detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using Tortabex.Animation;
using Tortabex.PatternLab;
using static Tortabex.PatternGenerator;

namespace Tortabex.Tools.GeometryBender;

internal sealed class BendSurface
{
    /// <summary>
    /// _map turns face coordinates and depth into face-local points, _placement carries those into
    /// host coordinates, _reflected records a mirroring placement, and _regions indexes the outline
    /// triangles by bounding box.
    /// </summary>
    FaceMap _map; Affine3 _placement; bool _reflected; STRtree<V2[]> _regions;
    /// <summary>
    /// World-space polyline of the outer outline at zero depth, closed by repeating its first
    /// point.
    /// </summary>
    internal Vec3[] Guide;

    /// <summary>
    /// Throws InvalidOperationException when the face is gone, its linked model is not loaded, the
    /// reference is not a face, or triangulation yields nothing.
    /// </summary>
    internal static BendSurface Capture(Document doc, BendPathReference saved, int resolution = 48)
    {
        var reference = Reference.ParseFromStableRepresentation(doc, saved.StableFace);

        var owner = doc.GetElement(reference);

        if (owner?.UniqueId != saved.UniqueId)
        {
            throw new InvalidOperationException(
                "The designated path face no longer exists in the document.");
        }

        var transform = Transform.Identity;

        // For a link the reference is rebuilt inside the linked document, and the link's total
        // transform becomes the starting placement.
        if (owner is RevitLinkInstance link)
        {
            doc = link.GetLinkDocument()
                  ?? throw new InvalidOperationException(
                      "The designated linked model could not be loaded.");
            reference = reference.CreateReferenceInLink();
            owner = doc.GetElement(reference);
            transform = link.GetTotalTransform();
        }

        if (owner?.GetGeometryObjectFromReference(reference) is not Face face)
        {
            throw new InvalidOperationException(
                "The designated path reference is not a model face.");
        }

        // Only references whose stable form carries the instance-geometry marker get the instance
        // transform stacked after the link transform.
        if (owner is Instance instance &&
            reference.ConvertToStableRepresentation(doc).Contains(
                ":GSINSTANCE:",
                StringComparison.Ordinal))
        {
            transform = transform.Multiply(instance.GetTotalTransform());
        }

        var frame = FastPreviewFrame(
            face,
            out var map,
            out bool _,
            out double _,
            resolution);
        var outer = frame.Outer;

        var triangles = Earcut.Triangulate(outer, frame.Openings, out var triPts);

        if (triangles.Count == 0)
        {
            throw new InvalidOperationException(
                "The designated path face could not be triangulated.");
        }

        var regionList = new List<V2[]>();

        for (var i = 0; i < triangles.Count; i += 3)
        {
            var (A, B, C) = (
                triPts[triangles[i]],
                triPts[triangles[i + 1]],
                triPts[triangles[i + 2]]);
            var cross = (B - A).Cross(C - A);

            // Near-zero signed areas are dropped and the rest are reordered to positive area, so
            // every region winds counter-clockwise; Clip relies on this when it keeps the left
            // side of each edge.
            if (Math.Abs(cross) > 1e-12)
            {
                regionList.Add(cross > 0 ? [A, B, C] : [A, C, B]);
            }
        }

        var basis = transform.BasisX;
        var normal = transform.BasisY;
        var translation = transform.BasisZ;
        var origin = transform.Origin;
        var placement = new Affine3(
            basis.X,
            normal.X,
            translation.X,
            basis.Y,
            normal.Y,
            translation.Y,
            basis.Z,
            normal.Z,
            translation.Z,
            origin.X,
            origin.Y,
            origin.Z);
        var index = new STRtree<V2[]>();
        foreach (var region in regionList)
        {
            index.Insert(Envelope(region), region);
        }

        index.Build();

        var result = new BendSurface
        {
            _map = map,
            _regions = index,
            _reflected = transform.HasReflection,
            _placement = placement
        };
        result.Guide = outer.Append(outer[0]).Select(p => result.Sample(p, 0))
            .ToArray();

        return result;
    }

    internal double Width => _map.W;
    internal double Height => _map.H;
    internal bool Planar => _map.Planar;
    /// <summary>
    /// Evaluates the face map, then applies the placement to reach host coordinates.
    /// </summary>
    Vec3 Sample(V2 uv, double depth)
    {
        var (x, y, z) = _map.Position(uv.X, uv.Y, depth);
        return _placement.Apply(new(x, y, z));
    }

    static Envelope Envelope(IEnumerable<V2> vertices)
    {
        var envelope = new Envelope();

        foreach (var vertex in vertices)
        {
            envelope.ExpandToInclude(vertex.X, vertex.Y);
        }

        return envelope;
    }

    /// <summary>
    /// Keeps the part of a polygon left of the directed line from start to end, walking edges from
    /// the last vertex round; applied to a counter-clockwise triangle's three edges it leaves their
    /// intersection.
    /// </summary>
    static List<Vertex> Clip(List<Vertex> poly, V2 start, V2 end)
    {
        var result = new List<Vertex>();

        if (poly.Count == 0)
        {
            return result;
        }

        var d = end - start;
        var pv = poly[^1];
        var pd = d.Cross(pv.UV - start);

        foreach (var v in poly)
        {
            var dv = d.Cross(v.UV - start);

            // A sign change between consecutive vertices inserts the crossing point: with pd = 2
            // and dv = -1 the factor is 2 / 3, two thirds of the way from the previous vertex.
            if (pd < 0 != dv < 0)
            {
                result.Add(pv.Mix(v, pd / (pd - dv)));
            }

            if (dv >= 0)
            {
                result.Add(v);
            }

            pv = v;
            pd = dv;
        }

        return result;
    }

    /// <summary>
    /// Carries the untouched source point with its face coordinate and depth, so clipping and
    /// subdivision interpolate all three together.
    /// </summary>
    readonly record struct Vertex(Vec3 Source, V2 UV, double Depth)
    {
        public Vec3 Source { get; init; } = Source;
        public V2 UV { get; init; } = UV;
        public double Depth { get; init; } = Depth;

        internal Vertex Mix(Vertex b, double t) => new(
            Vec3.Lerp(Source, b.Source, t),
            UV + (b.UV - UV) * t,
            Depth + (b.Depth - Depth) * t);
    }

    internal static BendResult Map(
        IReadOnlyList<BendSurface> faces,
        IReadOnlyList<BendSource> sources,
        BendBasis common,
        BendSettings s,
        bool automatic,
        bool final,
        CancellationToken cancel)
    {
        // Detail is the number of subdivision cells per face span: Segments is clamped to 8..32
        // for previews and 8..256 for final output, so Segments = 100 gives 32 in a preview.
        var detail = Math.Clamp(s.Segments, 8, final ? 256 : 32);
        var adaptive = false;

        while (true)
        {
            try
            {
                var result = Map(
                    faces,
                    sources,
                    common,
                    s,
                    automatic,
                    final,
                    cancel,
                    detail);

                if (adaptive)
                {
                    result.Notes.Add(
                        $"Adaptive subdivision reduced to {detail} cells per triangle.");
                }

                return result;
            }
            catch (TooManyTriangles) when (!final && detail > 1)
            {
                detail = Math.Max(1, detail / 2);
                adaptive = true;
            }
            catch (TooManyTriangles)
            {
                throw new InvalidOperationException(
                    "The selected objects were too complex, even after the " +
                    "minimum safe preview subdivision. Select fewer or " +
                    "lower-detail objects, or bend the full model from its " +
                    "bender family.");
            }
        }
    }

    sealed class TooManyTriangles : Exception;

    static BendResult Map(
        IReadOnlyList<BendSurface> faces,
        IReadOnlyList<BendSource> sources,
        BendBasis common,
        BendSettings s,
        bool automatic,
        bool final,
        CancellationToken cancel,
        int detail)
    {
        if (s.End <= s.Start)
        {
            throw new InvalidOperationException("Choose a positive path length.");
        }

        var result = new BendResult();
        var count = 0;
        // The budget counts triangles across all face and source pairs together, not per part.
        var limit = final ? 400_000 : 120_000;

        foreach (var face in faces)
        {
            foreach (var source in sources)
            {
                cancel.ThrowIfCancellationRequested();

                // With Independent each source gets its own automatic basis and extent vertices;
                // otherwise all share the common basis and the vertices of every source.
                var basis = s.Independent
                    ? BendBasis.Automatic(BendEngine.Vertices(source), common.X, common.Up)
                    : common;
                var vertices = (s.Independent
                        ? BendEngine.Vertices(source)
                        : sources.SelectMany(BendEngine.Vertices))
                    .ToArray();

                if (automatic)
                {
                    Func<Vec3, double> along = axis =>
                        vertices.Max(p => p.Dot(axis))
                        - vertices.Min(p => p.Dot(axis));
                    // When the vertices span less than half as much along Z as along Y, the basis
                    // is rebuilt from its start and end with the old Y axis as up.
                    if (along(basis.Z) < 0.5 * along(basis.Y))
                    {
                        basis = new()
                        {
                            Start = basis.Start,
                            End = basis.End,
                            Up = basis.Y
                        };
                    }

                    basis = basis.AtWallBase(
                        vertices,
                        s.ReverseSource,
                        s.ReversePath,
                        false);
                }

                if (s.ReverseSource)
                {
                    basis = basis.Reversed();
                }

                // With FitToPath the source is stretched onto the chosen path portion: End - Start
                // = 0.5, face width 20 and basis length 5 give 0.5 * 20 / 5 = 2, then times
                // LengthScale.
                var stretch = s.LengthScale
                    * (s.FitToPath
                        ? (s.End - s.Start) * face.Width / basis.Length
                        : 1);
                var part = new BendSource
                {
                    UniqueId = source.UniqueId,
                    Category = source.Category,
                    Name = source.Name
                };

                foreach (var t in source.Triangles)
                {
                    cancel.ThrowIfCancellationRequested();

                    // Distance along X becomes u; side and height are scaled by the ScaleStart to
                    // ScaleEnd ramp, offset, then rotated by rotation plus twist growing with the
                    // clamped fraction along the source.
                    Vertex V(Vec3 point)
                    {
                        var delta = point - basis.Start;
                        var along = delta.Dot(basis.X);
                        var fraction = Math.Clamp(
                            along / basis.Length,
                            0,
                            1);
                        // CompensateStretch divides the cross-section scale by the square root of
                        // the stretch, so a stretch of 4 halves it.
                        var scale = (s.ScaleStart
                            + (s.ScaleEnd - s.ScaleStart) * fraction)
                            / (s.CompensateStretch
                                ? Math.Sqrt(stretch)
                                : 1);
                        var side = delta.Dot(basis.Y) * scale + s.Horizontal;
                        var height = delta.Dot(basis.Z) * scale + s.Vertical;
                        var angle = (s.RotationDegrees + s.TwistDegrees * fraction)
                            * Math.PI / 180;
                        var rotatedSide = side * Math.Cos(angle)
                            - height * Math.Sin(angle);
                        var u = s.Start * face.Width + along * stretch + s.Along;

                        // Unless ReversePath is set, u is measured back from the far end of the
                        // face; rotated height becomes v and rotated side becomes depth, negated
                        // for a reversed path.
                        return new Vertex(
                            point,
                            new V2(
                                s.ReversePath ? u : face.Width - u,
                                side * Math.Sin(angle) + height * Math.Cos(angle)),
                            s.ReversePath ? -rotatedSide : rotatedSide);
                    }

                    // Intensity blends from the original point at 0 to the fully bent point at 1.
                    Vec3 W(Vertex v)
                    {
                        var p = face.Sample(v.UV, v.Depth);
                        return Vec3.Lerp(v.Source, p, s.Intensity);
                    }

                    // Emits one clipped piece, recursively halving its longest edge on curved
                    // faces; level caps recursion at 24 halvings.
                    void Add(Vertex a, Vertex b, Vertex c, long material, int level)
                    {
                        cancel.ThrowIfCancellationRequested();

                        double Steps(Vertex p, Vertex q) => Math.Max(
                            Math.Abs(p.UV.X - q.UV.X) / face.Width,
                            Math.Abs(p.UV.Y - q.UV.Y) / face.Height);

                        var (sAB, sBC, sCA) = (
                            Steps(a, b),
                            Steps(b, c),
                            Steps(c, a));

                        // Edge length is the larger of its u and v spans as fractions of the face
                        // size; with detail 32 any edge over 1/32 is split after rotating vertices
                        // so the longest edge is AB.
                        if (!face.Planar && level < 24
                            && Math.Max(sAB, Math.Max(sBC, sCA)) > 1.0 / detail)
                        {
                            if (sBC > sAB && sBC >= sCA)
                            {
                                (a, b, c) = (b, c, a);
                            }
                            else if (sCA > sAB && sCA > sBC)
                            {
                                (a, b, c) = (c, a, b);
                            }
                            var m = a.Mix(b, 0.5);
                            Add(a, m, c, material, level + 1);
                            Add(m, b, c, material, level + 1);
                            return;
                        }

                        // While no warning is recorded and at full intensity, finite-difference
                        // normals at the piece centroid are compared at zero depth and at the
                        // piece's depth; a turn of 90 degrees or more means a fold.
                        if (!face.Planar && result.FoldWarning is null && s.Intensity == 1)
                        {
                            var uv = (a.UV + b.UV + c.UV) * (1.0 / 3);
                            var depth = (a.Depth + b.Depth + c.Depth) / 3;
                            // Difference steps point toward the face centre so the sampled
                            // coordinates stay inside the face.
                            var du = new V2(
                                uv.X > face.Width / 2
                                    ? -face.Width * 1e-6
                                    : face.Width * 1e-6,
                                0);
                            var dv = new V2(
                                0,
                                uv.Y > face.Height / 2
                                    ? -face.Height * 1e-6
                                    : face.Height * 1e-6);

                            Vec3 Normal(double h)
                            {
                                var x = face.Sample(uv, h);
                                return (face.Sample(uv + du, h) - x)
                                    .Cross(face.Sample(uv + dv, h) - x);
                            }

                            var before = Normal(0);
                            if (before.Length > 0)
                            {
                                var after = Normal(depth);
                                if (after.Dot(before) <= 0)
                                {
                                    result.FoldWarning =
                                        "The path folds or loops within its length. " +
                                        "Use a longer, gentler or wall-following path.";
                                    if (final)
                                    {
                                        throw new InvalidOperationException(
                                            result.FoldWarning);
                                    }
                                }
                            }
                        }

                        var (p0, p1, p2) = (W(a), W(b), W(c));
                        if (!BendPath.Finite(p0)
                            || !BendPath.Finite(p1)
                            || !BendPath.Finite(p2))
                        {
                            throw new InvalidOperationException(
                                "The bending field produced a non-finite vertex.");
                        }

                        // Pieces whose bent area is below the tolerance abort final output but are
                        // skipped with a warning in previews.
                        var cross = (p1 - p0).Cross(p2 - p0);
                        if (cross.Length < 1e-10)
                        {
                            if (final)
                            {
                                throw new InvalidOperationException(
                                    source.Name
                                    + " collapses along the bending path.");
                            }

                            result.FoldWarning ??=
                                "Some geometry folds onto itself. Use a longer, "
                                + "gentler or wall-following path.";
                            return;
                        }

                        if (++count > limit)
                        {
                            throw new TooManyTriangles();
                        }

                        // A mirroring placement reverses winding, so at full intensity two
                        // vertices are swapped to restore it.
                        if (face._reflected && s.Intensity == 1)
                        {
                            (p1, p2) = (p2, p1);
                        }

                        part.Triangles.Add(new(p0, p1, p2, material));
                    }

                    var tri = new List<Vertex> { V(t.A), V(t.B), V(t.C) };
                    var seen =
                        new HashSet<
                            (Vec3 P0, Vec3 P1, Vec3 P2)>();

                    // The source triangle is clipped against each overlapping region's three
                    // edges; the surviving convex polygon is fanned from its first vertex, and
                    // fans degenerate in source space are dropped.
                    foreach (var region in face._regions.Query(
                        Envelope(tri.Select(p => p.UV)))
                    )
                    {
                        var cell = tri;

                        for (var i = 0; i < 3 && cell.Count > 0; i++)
                        {
                            cell = Clip(cell, region[i], region[(i + 1) % 3]);
                        }

                        for (var i = 1; i + 1 < cell.Count; i++)
                        {
                            if ((cell[i].Source - cell[0].Source)
                                .Cross(cell[i + 1].Source - cell[0].Source)
                                .Length < 1e-10)
                            {
                                continue;
                            }

                            // Pieces with the same three source points in the same order, reached
                            // through different regions, are emitted once per source triangle.
                            if (!seen.Add((
                                cell[0].Source,
                                cell[i].Source,
                                cell[i + 1].Source)))
                            {
                                continue;
                            }

                            Add(cell[0], cell[i], cell[i + 1], t.Material, 0);
                        }
                    }
                }

                // An empty part fails the whole run, previews included.
                if (part.Triangles.Count == 0)
                {
                    throw new InvalidOperationException(
                        "The final preview contained no bendable triangles.");
                }

                result.Parts.Add(part);
            }
        }

        return result;
    }
}
