using Tortabex.Animation;

namespace Tortabex.Tools.GeometryBender;

/// <summary>
/// A polyline used as a bending guide, with a minimal-twist moving frame
/// sampled by arc length.
/// </summary>
public sealed class BendPath
{
    /// <summary>
    /// Throws when two segments of the path that do not share a vertex touch
    /// or cross each other.
    /// </summary>
    internal void CheckCrossings(System.Threading.CancellationToken cancel)
    {
        // Segments are swept along the coordinate axis on which the whole
        // centerline has the greatest extent; an exact tie goes to X, then Y.
        var extents = new Vec3(
            Points.Max(p => p.X) - Points.Min(p => p.X),
            Points.Max(p => p.Y) - Points.Min(p => p.Y),
            Points.Max(p => p.Z) - Points.Min(p => p.Z));
        var axis = extents.X >= extents.Y && extents.X >= extents.Z ? 0
            : extents.Y >= extents.Z ? 1 : 2;
        double Coord(Vec3 p) => axis switch
        {
            0 => p.X,
            1 => p.Y,
            _ => p.Z
        };

        // Sort segments by their lowest swept coordinate so the inner scan can
        // end at the first segment that starts beyond the current one.
        var order = System.Linq.Enumerable.Range(0, Points.Length - 1)
            .OrderBy(i => Math.Min(Coord(Points[i]), Coord(Points[i + 1]))).ToArray();
        // A closed loop meets itself at its own closure point, which is not a
        // crossing.
        var closed = (Points[0] - Points[^1]).Length < 1e-6;
        var checks = 0;
        for (var a = 0; a < order.Length; a++)
        {
            for (var b = a + 1; b < order.Length; b++)
            {
                // Cancellation is polled once per 1024 pair tests, because the scan can be
                // quadratic in the segment count.
                if ((++checks & 1023) == 0)
                {
                    cancel.ThrowIfCancellationRequested();
                }
                var at = order[a];
                var bt = order[b];
                var p1 = Points[at];
                var p2 = Points[at + 1];
                var p3 = Points[bt];
                var p4 = Points[bt + 1];

                // Every later segment starts beyond this one along the sweep
                // axis, so none of them can touch it.
                if (Math.Min(Coord(p3), Coord(p4)) > Math.Max(Coord(p1), Coord(p2)) + 1e-7)
                {
                    break;
                }
                // Segments next to each other in the path share a vertex and always touch. On a
                // closed loop the first and last segments also share the closure point.
                if (Math.Abs(at - bt) <= 1
                    || (closed && Math.Abs(at - bt) == Points.Length - 2))
                {
                    continue;
                }
                // Bounding boxes that are more than 1e-7 apart on any axis cannot touch, so the
                // closest-point test is skipped for them.
                if (Math.Max(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X))
                    > Math.Min(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X)) + 1e-7
                    || Math.Max(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y))
                    > Math.Min(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y)) + 1e-7
                    || Math.Max(Math.Min(p1.Z, p2.Z), Math.Min(p3.Z, p4.Z))
                    > Math.Min(Math.Max(p1.Z, p2.Z), Math.Max(p3.Z, p4.Z)) + 1e-7) continue;

                var u = p2 - p1;
                var v = p4 - p3;
                var w = p1 - p3;
                var aa = u.Dot(u);
                var b2 = u.Dot(v);
                var cc = v.Dot(v);
                var d = u.Dot(w);
                var e2 = v.Dot(w);
                var denom = aa * cc - b2 * b2;
                // Closest points between two segments: sc on this one, tc on the other. When the
                // directions are parallel (denom near zero) sc starts at 0 and only tc is solved.
                var sc = denom > 1e-20 ? Math.Clamp((b2 * e2 - cc * d) / denom, 0, 1) : 0.0;
                var tc = (b2 * sc + e2) / cc;
                // If tc left [0, 1] it is clamped to an end of the other segment and sc is solved
                // again against that end point.
                if (tc < 0) { tc = 0; sc = Math.Clamp(-d / aa, 0, 1); }
                else if (tc > 1) { tc = 1; sc = Math.Clamp((b2 - d) / aa, 0, 1); }
                if ((w + u * sc - v * tc).Length < 1e-7)
                {
                    throw new InvalidOperationException(Tr.BenderPathSelfIntersects);
                }
            }
        }
    }

    private readonly double[] _distance;
    private readonly Vec3[] _tangent;
    private readonly Vec3[]? _joinY;
    private readonly Vec3[]? _joinZ;
    /// <summary>Arc-length positions of interior vertices where the centerline
    /// turns more than a nominal corner (edge bends only).</summary>
    internal List<double> Corners { get; } = [];
    private readonly Vec3[] _y;

    public BendPath(IEnumerable<Vec3> vertices, Vec3 up, bool edgeJoins = false)
    {
        var pts = new List<Vec3>();
        foreach (var v in vertices)
        {
            if (!Finite(v))
            {
                throw new InvalidOperationException(Tr.BenderPointNotFinite);
            }
            // Consecutive points within 1e-8 of each other would give a zero-length edge with no
            // direction, so they are merged.
            if (pts.Count > 0 && (v - pts[^1]).Length <= 1e-8)
            {
                continue;
            }
            // With edge joins, a vertex that lies on the straight line from
            // its predecessor to the next vertex adds no bend and is dropped.
            if (edgeJoins && pts.Count >= 2)
            {
                var dir1 = pts[^1] - pts[^2];
                var dir2 = v - pts[^1];
                // The dot-product test keeps a collinear reversal, so it reaches the foldback
                // check and is rejected there.
                if (dir1.Dot(dir2) > 0 && dir1.Cross(dir2) is { } cross
                    && cross.Length <= 1e-10 * dir1.Length * dir2.Length)
                {
                    pts.RemoveAt(pts.Count - 1);
                }
            }
            pts.Add(v);
        }
        if (pts.Count < 2)
        {
            throw new InvalidOperationException(Tr.BenderPathNeedsTwoPoints);
        }
        Points = [.. pts];

        _distance = new double[Points.Length];
        _tangent = new Vec3[Points.Length];
        _y = new Vec3[Points.Length];
        var edges = new Vec3[Points.Length - 1];
        for (var i = 0; i < edges.Length; i++)
        {
            var edge = Points[i + 1] - Points[i];
            _distance[i + 1] = _distance[i] + edge.Length;
            edges[i] = edge.Normalized(Vec3.UnitX);
        }
        for (var i = 0; i < Points.Length; i++)
        {
            // Edges that turn back by more than about 162 degrees (cosine below -0.95) would give
            // an averaged tangent near zero, so they are rejected.
            if (i > 0 && i < edges.Length && edges[i - 1].Dot(edges[i]) < -0.95)
            {
                throw new InvalidOperationException(Tr.BenderPathFoldback);
            }
            // Interior tangents bisect the two meeting edges. End tangents take their single edge.
            _tangent[i] = i == 0 ? edges[0] : i == edges.Length ? edges[^1] : (edges[i - 1] + edges[i]).Normalized(edges[i]);
        }
        // When both ends coincide the loop meets itself, so their tangents
        // blend into one continuous frame instead of inheriting a phantom end.
        if ((Points[0] - Points[^1]).Length < 1e-6)
        {
            if (edges[0].Dot(edges[^1]) < -0.95)
            {
                throw new InvalidOperationException(Tr.BenderPathFoldback);
            }
            _tangent[0] = _tangent[^1] = (edges[0] + edges[^1]).Normalized(edges[0]);
        }

        // The first frame axis is perpendicular to both the start tangent and the up vector, so
        // the path's Y axis starts out horizontal to up.
        _y[0] = BendBasis.SafeUp(_tangent[0], up).Cross(_tangent[0]).Normalized(Vec3.UnitY);
        for (var i = 1; i < Points.Length; i++)
        {
            // Parallel transport: Y is turned by the same minimal rotation that carries one
            // tangent to the next, so no twist builds up about the tangent.
            var axis = _tangent[i - 1].Cross(_tangent[i]);
            _y[i] = axis.Length < 1e-10
                ? _y[i - 1]
                : Rotate(_y[i - 1], axis.Normalized(Vec3.UnitZ),
                    Math.Atan2(axis.Length, _tangent[i - 1].Dot(_tangent[i])));
            // Projecting back onto the plane normal to the tangent removes drift from rounding, so
            // Y stays perpendicular to the tangent.
            var projected = _y[i] - _tangent[i] * _y[i].Dot(_tangent[i]);
            _y[i] = projected.Normalized(_y[i - 1]);
        }
        // A parallel-transport frame does not in general return to its start
        // around a closed loop. The remaining rotation about the tangent at
        // the closure point is distributed over the loop in proportion to arc
        // length, so the frame meets itself at the seam.
        if ((Points[0] - Points[^1]).Length < 1e-6 && _tangent[0].Dot(_tangent[^1]) > 0.99)
        {
            // Signed angle about the seam tangent from the transported end frame to the start
            // frame.
            var correction = Math.Atan2(_tangent[0].Dot(_y[^1].Cross(_y[0])), _y[^1].Dot(_y[0]));
            for (var i = 1; i < Points.Length; i++)
            {
                _y[i] = Rotate(_y[i], _tangent[i], correction * _distance[i] / Length);
            }
        }
        // Edge bends: at each vertex the frame is stretched along the bend
        // direction by the inverse cosine of the half turn angle, so the
        // cross-sections of the two meeting edges agree across the join.
        if (edgeJoins)
        {
            _joinY = new Vec3[Points.Length];
            _joinZ = new Vec3[Points.Length];
            var closed = (Points[0] - Points[^1]).Length < 1e-6;
            for (var i = 0; i < Points.Length; i++)
            {
                var before = i > 0 ? edges[i - 1] : closed ? edges[^1] : edges[0];
                var after = i < edges.Length ? edges[i] : closed ? edges[0] : edges[^1];
                var t = _tangent[i];
                var edgeDiff = after - before;
                // On a straight vertex edgeDiff is zero, crossBend becomes zero, and Rot leaves
                // the axis unchanged.
                var crossBend = edgeDiff.Normalized(Vec3.Zero);
                // For a half turn angle θ this is 1/cos θ − 1. A 90-degree corner gives θ = 45°,
                // so the factor is about 0.414 and the axis is stretched to about 1.414 along the
                // bend.
                var factor = 1.0 / before.Dot(t) - 1;
                Vec3 Rot(Vec3 axis) => axis + crossBend * (axis.Dot(crossBend) * factor);
                _joinY[i] = Rot(_y[i]);
                _joinZ[i] = Rot(t.Cross(_y[i]));
                // Only turns sharper than about 2.6 degrees (cosine below 0.999) count as corners,
                // and only at interior vertices.
                if (i > 0 && i < edges.Length && before.Dot(after) < 0.999)
                {
                    Corners.Add(_distance[i]);
                }
            }
        }

        // The path is straight only if every edge keeps the first edge's direction and every point
        // stays within 1e-7 of that line.
        IsStraight = edges.All(t => t.Dot(edges[0]) > 0.999999999999) && pts.All(p => (p - Points[0]).Cross(edges[0]).Length < 1e-7);
    }

    public Vec3[] Points { get; }
    public double Length => _distance[^1];
    public bool IsStraight { get; }

    /// <summary>
    /// Position, tangent, frame and binormal at a distance in [0, Length],
    /// interpolated between vertices. When <paramref name="joined"/> is true and
    /// edge bends are precomputed, the frame returned is the join-adjusted one
    /// (the two meeting edges share their cross-section at every vertex).
    /// </summary>
    public (Vec3 P, Vec3 T, Vec3 Y, Vec3 Z) At(double distance, bool joined = false)
    {
        // Distances up to 1e-5 outside [0, Length] are accepted and clamped, which absorbs
        // rounding in callers that add offsets.
        if (distance < -1e-5 || distance > Length + 1e-5)
        {
            throw new InvalidOperationException(Tr.BenderDistanceOutOfRange);
        }
        distance = Math.Clamp(distance, 0, Length);
        var i = Array.BinarySearch(_distance, distance);
        if (i < 0)
        {
            // When no exact match is found, this gives the index of the vertex just before the
            // distance, which is the start of its segment.
            i = ~i - 1;
        }
        // A distance equal to Length lands on the last vertex. The clamp maps it to the final
        // segment with u = 1.
        i = Math.Clamp(i, 0, Points.Length - 2);
        var u = (distance - _distance[i]) / (_distance[i + 1] - _distance[i]);
        var tangent = Vec3.Lerp(_tangent[i], _tangent[i + 1], u).Normalized(_tangent[i]);
        if (joined && _joinY is not null)
        {
            // The joined frame is lerped without being renormalized, so the stretch from the join
            // is kept.
            return (
                Vec3.Lerp(Points[i], Points[i + 1], u),
                tangent,
                Vec3.Lerp(_joinY[i], _joinY[i + 1], u),
                Vec3.Lerp(_joinZ![i], _joinZ[i + 1], u));
        }
        var y = Vec3.Lerp(_y[i], _y[i + 1], u);
        y = (y - tangent * y.Dot(tangent)).Normalized(_y[i]);
        return (
            Vec3.Lerp(Points[i], Points[i + 1], u),
            tangent,
            y,
            tangent.Cross(y).Normalized(Vec3.UnitZ));
    }

    internal static Vec3 Rotate(Vec3 p, Vec3 axis, double angle) =>
        p * Math.Cos(angle) + axis.Cross(p) * Math.Sin(angle) + axis * (axis.Dot(p) * (1 - Math.Cos(angle)));

    internal static bool Finite(Vec3 p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
}
