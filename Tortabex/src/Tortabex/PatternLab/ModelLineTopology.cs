/*
 * Turns independent polyline curves into joined shapes, and rejects layouts whose lines touch in
 * ways the joining cannot resolve. Analyze merges curve endpoints that lie within Weld of each
 * other into shared corners and links the curves through those corners. It then walks each chain
 * into an open or closed freehand shape. CheckCrossings cuts the shapes into straight segments,
 * builds a bounding-box tree over them with Index, and hands each nearby pair to CheckPair, which
 * throws on any contact it does not tolerate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Tortabex.PatternLab;

/// Reconstructs source-path corners and centerline crossings from Revit's independent Model Line curves.
internal static class ModelLineTopology
{
    /// <summary>
    /// Serves as both the merge distance for endpoints and the contact tolerance for segments. It
    /// is also the grid cell size in NodeFor, so any point within Weld of p lies in p's cell or one
    /// of its eight neighbours.
    /// </summary>
    internal const double Weld = 0.1;
    /// Keeps adversarial CLI input within stack, time, and 32-bit spatial-index limits before O(n²) work.
    internal const int MaxCurves = 10_000, MaxVertices = 50_000, MaxCurveVertices = 5_000;
    internal static System.InvalidOperationException ComplexityLimit() =>
    new("CLI rejected a Model Line pattern with too many source shapes; reduce the number of independent lines.");

    internal static List<CustomShape> Analyze(List<List<V2>> curves, ProfileInterpretation interpretation = ProfileInterpretation.Nested, CancellationToken cancel = default)
    {
        // The vertex total is summed as long so a huge input cannot overflow the count before it
        // is compared.
        if (curves.Count > MaxCurves || curves.Sum(p => (long)p.Count) > MaxVertices) throw ComplexityLimit();
        var nodes = new List<Node>(); var buckets = new Dictionary<(long X, long Y), List<int>>();
        // The first and last points become corners and only the points between them are walked, so
        // each curve needs both ends.
        if (curves.Any(p => p.Count < 2)) throw new InvalidOperationException("CLI Model Line analysis found a source line with fewer than two endpoints.");

        // Welds an endpoint to the single existing corner within tolerance, or adds a new corner.
        int NodeFor(V2 p)
        {
            // Floor maps a point to its grid cell, negatives included: (0.25, -0.05) gives cell
            // (2, -1).
            var x = (long)Math.Floor(p.X / Weld); var y = (long)Math.Floor(p.Y / Weld);
            var found = -1;
            for (var bx = x - 1; bx <= x + 1; bx++)
            {
                for (var by = y - 1; by <= y + 1; by++)
                {
                    if (!buckets.TryGetValue((bx, by), out var bucket)) continue;
                    foreach (var n in bucket)
                    {
                        if ((nodes[n].Point - p).Length > Weld) continue;
                        // Two corners in reach makes the weld ambiguous, so it throws instead of
                        // picking the nearer one.
                        if (found >= 0) throw new InvalidOperationException("CLI found a Model Line endpoint within the weld tolerance of more than one corner.");
                        found = n;
                    }
                }
            }
            if (found >= 0) return found;
            // A new corner is filed only under its own cell; neighbours find it through the 3x3
            // search.
            if (!buckets.TryGetValue((x, y), out var cell)) buckets[(x, y)] = cell = new List<int>();
            cell.Add(nodes.Count);
            nodes.Add(new Node { Point = p });
            return nodes.Count - 1;
        }

        var ids = new Dictionary<(double X, double Y), int>();
        // Sorting makes the stored point of each corner independent of curve order. The
        // exact-coordinate map gives each distinct endpoint a single lookup.
        foreach (var p in curves.SelectMany(path => new[] { path[0], path[^1] }).OrderBy(p => p.X).ThenBy(p => p.Y)) { cancel.ThrowIfCancellationRequested(); if (!ids.ContainsKey((p.X, p.Y))) ids.Add((p.X, p.Y), NodeFor(p)); }
        var edges = new List<(int A, int B, List<V2> Points)>();
        foreach (var path in curves)
        {
            // Each curve becomes one edge between two corner ids; both ends may weld to the same
            // corner.
            var a = ids[(path[0].X, path[0].Y)]; var b = ids[(path[^1].X, path[^1].Y)];
            nodes[a].Edges.Add(edges.Count); nodes[b].Edges.Add(edges.Count);
            edges.Add((a, b, path));
        }
        // With at most two edges per corner, every walk below has no choice of which way to
        // continue.
        if (nodes.Any(n => n.Edges.Count > 2)) throw new InvalidOperationException("CLI found a centerline corner shared by more than two Model Lines; choose one mirror path.");

        var shapes = new List<CustomShape>();
        var used = new bool[edges.Count];
        // Ascending degree puts one-edge corners first, so open chains are walked from an end.
        // Edges still unused after that can only form rings, which start at any of their corners.
        foreach (var start in Enumerable.Range(0, nodes.Count).OrderBy(i => nodes[i].Edges.Count))
        {
            if (nodes[start].Edges.All(e => used[e])) continue;
            var points = new List<V2> { nodes[start].Point };
            var current = start;
            while (true)
            {
                var edge = nodes[current].Edges.FindIndex(e => !used[e]);
                if (edge < 0) break;
                used[nodes[current].Edges[edge]] = true;
                var link = edges[nodes[current].Edges[edge]];
                var forward = link.A == current;
                // The raw first and last points are skipped and the welded corner point is added
                // instead. That way, joined curves share identical coordinates.
                for (var i = 1; i < link.Points.Count - 1; i++)
                {
                    points.Add(link.Points[forward ? i : link.Points.Count - 1 - i]);
                }
                current = forward ? link.B : link.A;
                points.Add(nodes[current].Point);
            }

            var closed = current == start;
            // A ring ends back at its start corner, which is already the first point.
            if (closed) points.RemoveAt(points.Count - 1);
            if (points.Count > MaxCurveVertices || shapes.Count >= 2000) throw new InvalidOperationException("A Revit Model Line exceeds Pixcy's generated-pattern size limit.");
            // For example, a ring of three nearly collinear points whose absolute area is below 1
            // is rejected rather than filled.
            if (closed && (points.Count < 3 || Math.Abs(Geo.SignedArea(points)) < 1))
                throw new InvalidOperationException("A Revit Model Line ring has no area; CLI cannot infer a filled polygon without inventing another side.");
            shapes.Add(new CustomShape { Kind = CustomShapeKind.Freehand, Closed = closed, Points = points.Select(p => new[] { p.X, p.Y }).ToList() });
        }
        CheckCrossings(shapes, interpretation, cancel);
        return shapes;
    }

    private sealed class Node { public V2 Point; public List<int> Edges = new(); }
    private sealed record Segment(int Profile, int Edge, int Count, bool Closed, V2 A, V2 B)
    { public double Left => Math.Min(A.X, B.X); public double Right => Math.Max(A.X, B.X); public double Bottom => Math.Min(A.Y, B.Y); public double Top => Math.Max(A.Y, B.Y); }
    private sealed class SegmentBox { public int Start, End; public double Left, Right, Bottom, Top; public SegmentBox First, Second; }
    /// <summary>
    /// A segment's coordinate sum is twice its midpoint, so this orders segments by midpoint
    /// without dividing.
    /// </summary>
    private static readonly Comparer<Segment> ByX = Comparer<Segment>.Create((s, t) => (s.A.X + s.B.X).CompareTo(t.A.X + t.B.X));
    private static readonly Comparer<Segment> ByY = Comparer<Segment>.Create((s, t) => (s.A.Y + s.B.Y).CompareTo(t.A.Y + t.B.Y));

    /// Sorts one contiguous slice along its wider axis and splits it into two halves.
    private static SegmentBox Index(Segment[] segments, int start, int end, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        // The box bounds cover the full segment extents for pruning. minx through maxy track only
        // the spread of midpoints, which picks the split axis.
        var box = new SegmentBox { Start = start, End = end, Left = double.MaxValue, Right = double.MinValue, Bottom = double.MaxValue, Top = double.MinValue };
        var minx = double.PositiveInfinity; var maxx = double.NegativeInfinity;
        var miny = minx; var maxy = maxx;
        for (var i = start; i < end; i++) { var s = segments[i]; var x = s.A.X + s.B.X; var y = s.A.Y + s.B.Y; minx = Math.Min(minx, x); maxx = Math.Max(maxx, x); miny = Math.Min(miny, y); maxy = Math.Max(maxy, y);
            box.Left = Math.Min(box.Left, s.Left); box.Right = Math.Max(box.Right, s.Right); box.Bottom = Math.Min(box.Bottom, s.Bottom); box.Top = Math.Max(box.Top, s.Top); }
        // Slices of more than 8 segments are sorted in place and halved, so each child owns a
        // contiguous range: 20 splits into 10 and 10, and then 5 and 5. Smaller slices stay as
        // leaves.
        if (end - start > 8) {
            var compare = maxx - minx > maxy - miny ? ByX : ByY;
            Array.Sort(segments, start, end - start, compare);
            var middle = start + ((end - start) / 2);
            box.First = Index(segments, start, middle, cancel);
            box.Second = Index(segments, middle, end, cancel);
        }
        return box;
    }

    private static void CheckCrossings(List<CustomShape> shapes, ProfileInterpretation interpretation, CancellationToken cancel)
    {
        var segments = new List<Segment>();
        for (var p = 0; p < shapes.Count; p++)
        {
            var points = shapes[p].ControlPoints();
            // An open shape of n points has n-1 segments; a closed one adds the wrap segment from
            // the last point back to the first through the modulo.
            var count = shapes[p].Closed ? points.Count : points.Count - 1;
            for (var e = 0; e < count; e++)
            {
                var a = points[e]; var b = points[(e + 1) % points.Count];
                if ((b - a).Length < Weld) throw new InvalidOperationException("Revit welds two endpoints in one Model Line, but Pixcy requires a non-degenerate source path.");
                segments.Add(new(p, e, count, shapes[p].Closed, a, b));
            }
        }
        if (segments.Count == 0) return;
        var indexed = segments.ToArray();
        var root = Index(indexed, 0, indexed.Length, cancel);

        var visits = 0; var candidates = 0; var intersections = 0;
        void Query(int segment, SegmentBox box)
        {
            if (++visits > 8_000_000) throw ComplexityLimit();
            var s = indexed[segment];
            // A box whose range ends at or before this index holds only earlier segments, whose
            // pairs were already checked. All bounds are widened by Weld so near-touches are still
            // found.
            if (box.End <= segment + 1 || s.Left > box.Right + Weld || s.Right < box.Left - Weld ||
                s.Bottom > box.Top + Weld || s.Top < box.Bottom - Weld) return;
            if (box.First is not null) { Query(segment, box.First); Query(segment, box.Second); return; }
            // Only later indices are compared, so each pair reaches CheckPair once.
            for (var other = Math.Max(segment + 1, box.Start); other < box.End; other++)
            {
                var t = indexed[other];
                if (s.Left > t.Right + Weld || s.Right < t.Left - Weld || s.Bottom > t.Top + Weld || s.Top < t.Bottom - Weld) continue;
                if (++candidates > 2_000_000) throw ComplexityLimit();
                CheckPair(s, t, interpretation, ref intersections);
            }
        }
        for (var segment = 0; segment < indexed.Length; segment++) { cancel.ThrowIfCancellationRequested(); Query(segment, root); }
    }

    private static void CheckPair(Segment s, Segment t, ProfileInterpretation interpretation, ref int intersections)
    {
        var gap = Math.Abs(s.Edge - t.Edge);
        // Consecutive edges of one shape, including the wrap pair of a ring, always meet at their
        // corner, so they need a separate test.
        if (s.Profile == t.Profile && (gap == 1 || s.Closed && gap == s.Count - 1))
        {
            // Picks whichever of the two edges comes first along the path; its B is the shared
            // corner.
            var shared = t.Edge + 1 == s.Edge || s.Closed && t.Edge == t.Count - 1 && s.Edge == 0 ? t : s;
            var other = shared == t ? s : t;
            // Two edges leaving the same corner are welded exactly; other positive overlaps would self-cross.
            var dir = shared.A - shared.B;
            // dir points back along the first edge, so a positive dot means the path folds back at
            // an acute angle. Only such a fold whose far ends come within Weld of the other edge
            // reaches the throw.
            if (dir.Dot(other.B - other.A) <= 0 || Math.Min(Geo.DistPointSeg(shared.A, other.A, other.B), Geo.DistPointSeg(other.B, shared.A, shared.B)) > Weld) return;
        }
        else if (Geo.SegSegDist(s.A, s.B, t.A, t.B) > Weld)
        {
            return;
        }
        else if (s.Profile != t.Profile && (!s.Closed || !t.Closed || interpretation != ProfileInterpretation.Nested))
        {
            if (++intersections > MaxVertices) throw ComplexityLimit();
            var a = s.B - s.A;
            var b = t.B - t.A;
            // The shorter segment is projected onto the longer one's line.
            var shared = a.Length < b.Length ? s : t;
            var path = shared == s ? t : s;
            var direction = (path.B - path.A).Normalized();
            var f = (shared.A - path.A).Dot(direction);
            var g = (shared.B - path.A).Dot(direction);
            // This measures overlap along the longer segment. For a path from (0,0) to (10,0) and
            // a shorter one from (9.95,0) to (11,0), the overlap is 10 - 9.95 = 0.05 < Weld, so it
            // counts as end contact.
            var endpointNear = Math.Min(Math.Max(f, g), (path.B - path.A).Length) - Math.Max(0, Math.Min(f, g)) < Weld;
            // An endpoint more than Weld off the longer line means a transverse crossing rather
            // than a collinear overlap.
            var crossesLine = Math.Max(Math.Abs((shared.A - path.A).Cross(direction)), Math.Abs((shared.B - path.A).Cross(direction))) > Weld;
            if (endpointNear || crossesLine) return;
        }
        // Reached by every contact that none of the branches above returned from.
        throw new InvalidOperationException("Revit Model Line " + (s.Profile + 1) + " crosses another centerline at more than its welded shared endpoint (" + Weld + " ft); CLI cannot infer the intended path.");
    }
}
