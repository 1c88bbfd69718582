/*
 * Polygon helpers for rings given as vertex lists, with an implicit closing edge from the last
 * vertex back to the first. They cover measures (area, centroid, bounds, distances), tests
 * (containment, crossings, and validating a set of loops around one boundary), vertex clean-up,
 * clipping, and builders for circles, capsules, arc bands and thickened polylines. All clipping
 * goes through ClipHalfPlane, which ClipConvex and InsetConvex apply once per edge. The distance
 * tests rest on DistPointSeg and SegSegDist.
 */
namespace Tortabex.PatternLab;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Pure polygon functions used across pattern families.</summary>
internal static class Geo
{
    /// <summary>Signed area (shoelace). CCW > 0.</summary>
    public static double SignedArea(System.Collections.Generic.IList<V2> p)
    {
        double a = 0;
        // For the square (0,0),(1,0),(1,1),(0,1), the cross terms sum to 0+1+1+0 = 2, giving area
        // 1.
        for (int i = 0, n = p.Count; i < n; i++) a += p[i].Cross(p[(i + 1) % n]);
        return a / 2.0;
    }

    /// <summary>Reverses the ring in place only when it has at least three
    /// vertices and is clockwise, so an already-CCW outline is returned
    /// untouched.</summary>
    public static List<V2> EnsureCcw(List<V2> p)
    {
        // Mutates and returns the caller's list, so callers that need the original order pass a
        // copy, as InsetConvex does.
        if (p.Count >= 3 && SignedArea(p) < 0) p.Reverse();
        return p;
    }

    /// <summary>The boundary is the loop with the largest |shoelace area|. Every
    /// other loop must lie strictly inside it (first vertex inside AND no proper
    /// crossing with it), and no two such loops may touch or overlap; otherwise an
    /// <see cref="InvalidOperationException"/> is thrown. Empty or degenerate loop
    /// sets throw as well. On a tie of |area| the lowest index is the boundary.</summary>
    internal static int OuterContour(System.Collections.Generic.IList<System.Collections.Generic.List<V2>> loops)
    {
        // Loops with fewer than three vertices or near-zero area are rejected before any
        // containment test.
        if (loops.Count == 0 || loops.Any(p => p.Count < 3 || Math.Abs(SignedArea(p)) < 1e-12))
            throw new InvalidOperationException(bva.epy.BIL());
        // OrderByDescending is a stable sort, so among equal |areas| the lowest index comes first.
        int boundary = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Range(0, loops.Count), i => Math.Abs(SignedArea(loops[i]))));
        var bounds = loops.Select(Bounds).ToList(); // bounding-box reject pre-test for pairs
        for (int i = 0; i < loops.Count; i++)
        {
            if (i == boundary) continue;
            var p = loops[i];
            // Only the first vertex is tested for containment; the crossing test then catches
            // loops that start inside but leave the boundary. Touching at a vertex is not a proper
            // crossing.
            if (!PointInPolygon(p[0], loops[boundary]) || CrossesContour(p, loops[boundary])) throw new InvalidOperationException(bva.epy.BIl());
            // k < i visits each pair of inner loops once.
            for (int k = 0; k < i; k++)
            {
                if (k == boundary) continue;
                var a = bounds[i]; var b = bounds[k];
                // Disjoint bounding boxes cannot touch, so the costly gap test is skipped.
                if (a.Item3 < b.Item1 || b.Item3 < a.Item1 || a.Item4 < b.Item2 || b.Item4 < a.Item2) continue;
                // PolygonGap returns 0 for nested loops as well as for touching or crossing ones,
                // so nesting among inner loops also throws.
                if (PolygonGap(p, loops[k]) <= 1e-9) throw new InvalidOperationException(bva.epy.BIM());
            }
        }
        return boundary;
    }

    /// <summary>Proper segment crossing of two rings: strictly opposite turn signs on both sides.</summary>
    internal static bool CrossesContour(IList<V2> polygon, IList<V2> contour)
    {
        for (int a = 0; a < polygon.Count; a++)
            for (int b = 0; b < contour.Count; b++)
            {
                var A = polygon[a]; var B = polygon[(a + 1) % polygon.Count];
                var C = contour[b]; var D = contour[(b + 1) % contour.Count];
                // Strict < 0 means a shared endpoint or a collinear overlap, where one product is
                // zero, never counts as a crossing.
                if (!((B - A).Cross(C - A) * (B - A).Cross(D - A) < 0)) continue;
                if ((D - C).Cross(A - C) * (D - C).Cross(B - C) < 0) return true;
            }
        return false;
    }

    /// <summary>Even-odd point-in-polygon.</summary>
    public static bool PointInPolygon(V2 p, System.Collections.Generic.IList<V2> poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var a = poly[i]; var b = poly[j];
            // Casts a ray towards +X and toggles on each edge it crosses. The straddle test runs
            // first, so the division happens only when a.Y differs from b.Y. Points exactly on an
            // edge may land either way.
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    public static double DistToPolygonEdges(V2 p, System.Collections.Generic.IList<V2> poly)
    {
        double m = double.MaxValue;
        // An empty polygon yields double.MaxValue.
        for (int i = 0, n = poly.Count; i < n; i++) m = Math.Min(m, DistPointSeg(p, poly[i], poly[(i + 1) % n]));
        return m;
    }

    public static double PolygonGap(System.Collections.Generic.IList<V2> a, System.Collections.Generic.IList<V2> b)
    {
        // If either ring holds the other's first vertex, this counts as overlap and returns 0.
        // Otherwise the gap is the smallest edge-to-edge distance, stopping early at 0.
        if (PointInPolygon(a[0], b) || PointInPolygon(b[0], a)) return 0.0;
        double best = double.MaxValue;
        for (int i = 0, n = a.Count; i < n; i++)
        {
            V2 p = a[i], q = a[(i + 1) % n];
            for (int j = 0, m = b.Count; j < m; j++)
            {
                double d = SegSegDist(p, q, b[j], b[(j + 1) % m]);
                if (d < best) { best = d; if (best <= 0) return 0.0; }
            }
        }
        return best;
    }

    /// <summary>Remove consecutive duplicate vertices (closing seam included)
    /// and drop collinear ones. Requires at least 3 surviving vertices.</summary>
    public static System.Collections.Generic.List<V2> Clean(System.Collections.Generic.List<V2> p, double minEdge)
    {
        if (p == null || p.Count < 3) return new List<V2>();
        var c = new List<V2>(p.Count);
        foreach (var v in p)
            if (c.Count == 0 || (v - c[c.Count - 1]).Length >= minEdge) c.Add(v);
        while (c.Count >= 3 && (c[0] - c[c.Count - 1]).Length < minEdge) c.RemoveAt(c.Count - 1);
        bool changed = true;
        while (changed && c.Count > 3)
        {
            changed = false;
            for (int i = 0; i < c.Count && c.Count > 3; i++)
            {
                var prev = c[(i - 1 + c.Count) % c.Count]; var cur = c[i]; var next = c[(i + 1) % c.Count];
                // |cross| is twice the triangle area at cur, so with minEdge=1 a vertex is removed
                // once that area falls below 0.01. After each removal the scan restarts, and it
                // never goes below three vertices.
                double cross = Math.Abs((cur - prev).Cross(next - cur));
                if (cross < minEdge * minEdge * 0.02) { c.RemoveAt(i); changed = true; break; }
            }
        }
        return c.Count < 3 ? new List<V2>() : c;
    }

    /// <summary>Axis-aligned bounding box as (minX, minY, maxX, maxY).</summary>
    public static (double minX, double minY, double maxX, double maxY) Bounds(System.Collections.Generic.IList<V2> p)
    {
        // An empty list returns (MaxValue, MaxValue, MinValue, MinValue), an inverted box.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var v in p)
        {
            if (v.X < minX) minX = v.X;
            if (v.Y < minY) minY = v.Y;
            if (v.X > maxX) maxX = v.X;
            if (v.Y > maxY) maxY = v.Y;
        }
        return (minX, minY, maxX, maxY);
    }

    /// <summary>Clip polygon (any winding) by the half-plane {p: n·p >= c}.</summary>
    public static List<V2> ClipHalfPlane(List<V2> poly, V2 n, double c)
    {
        var o = new List<V2>(poly.Count + 2);
        int m = poly.Count;
        if (m == 0) return o;
        for (int i = 0; i < m; i++)
        {
            var A = poly[i]; var B = poly[(i + 1) % m];
            double dA = n.Dot(A) - c, dB = n.Dot(B) - c;
            // Vertices exactly on the line (dA = 0) count as inside and are kept.
            if (dA >= 0) o.Add(A);
            if ((dA >= 0) != (dB >= 0))
            {
                // The signs differ, so dA - dB is non-zero. With dA=2 and dB=-2, t=0.5 and the new
                // vertex is the edge midpoint.
                double t = dA / (dA - dB);
                o.Add(A + (B - A) * t);
            }
        }
        return o;
    }

    /// <summary>Clip polygon by convex CCW clip polygon.</summary>
    public static List<V2> ClipConvex(List<V2> poly, System.Collections.Generic.IList<V2> clip)
    {
        var cur = poly;
        int k = clip.Count;
        for (int i = 0; i < k && cur.Count > 0; i++)
        {
            var A = clip[i]; var B = clip[(i + 1) % k];
            // Keeps points p with edge·p >= edge·A, the side of AB that Perp points to; for a CCW
            // clip ring, this is taken as the inside.
            var edge = (B - A).Perp;
            cur = ClipHalfPlane(cur, edge, edge.Dot(A));
        }
        return cur;
    }

    public static List<V2> Rect(double x0, double y0, double x1, double y1) =>
        new() { new V2(x0, y0), new V2(x1, y0), new V2(x1, y1), new V2(x0, y1) };

    /// <summary>Uniform inward offset of a convex polygon by d.</summary>
    public static List<V2> InsetConvex(List<V2> poly, double d)
    {
        if (poly.Count < 3) return new List<V2>();
        // The list is copied before EnsureCcw so the caller's list is not reversed.
        var ccw = EnsureCcw(new List<V2>(poly));
        var cur = ccw;
        int k = ccw.Count;
        for (int i = 0; i < k && cur.Count > 0; i++)
        {
            var A = ccw[i]; var B = ccw[(i + 1) % k];
            var e = B - A;
            double len = e.Length;
            // Zero-length edges have no direction and are skipped.
            if (len < 1e-9) continue;
            var inward = e.Perp * (1.0 / len);
            // Shifts the edge's line by d along its unit inward normal. The half-planes come from
            // the original edges, and intersecting them in any order gives the same region.
            double c = inward.Dot(A) + d;
            cur = ClipHalfPlane(cur, inward, c);
        }
        return cur.Count >= 3 ? cur : new List<V2>();
    }

    /// <summary>Approx inradius via distance from centroid to nearest edge.</summary>
    public static double InRadius(List<V2> poly)
    {
        if (poly.Count < 3) return 0.0;
        // For a non-convex ring the centroid can lie outside, and the result is then its distance
        // to the nearest edge.
        var c = Centroid(poly);
        double best = double.MaxValue;
        for (int i = 0, n = poly.Count; i < n; i++)
            best = Math.Min(best, DistPointSeg(c, poly[i], poly[(i + 1) % n]));
        return best == double.MaxValue ? 0.0 : best;
    }

    /// <summary>Area centroid of a ring; degenerate rings fall back to the vertex mean.</summary>
    public static V2 Centroid(System.Collections.Generic.IList<V2> p)
    {
        double a = 0, cx = 0, cy = 0;
        for (int i = 0, n = p.Count; i < n; i++)
        {
            var p0 = p[i]; var p1 = p[(i + 1) % n];
            double cr = p0.Cross(p1);
            // a accumulates twice the signed area, which is why the divisor below is 3*a.
            a += cr;
            cx += (p0.X + p1.X) * cr;
            cy += (p0.Y + p1.Y) * cr;
        }
        // Collinear or empty rings use the vertex mean; Max(1, Count) makes an empty list return
        // (0,0).
        if (Math.Abs(a) < 1e-12)
        {
            double sx = 0, sy = 0;
            foreach (var q in p) { sx += q.X; sy += q.Y; }
            return new V2(sx / Math.Max(1, p.Count), sy / Math.Max(1, p.Count));
        }
        return new V2(cx / (3 * a), cy / (3 * a));
    }

    public static List<V2> Scale(List<V2> p, V2 c, double s)
    {
        var o = new List<V2>(p.Count);
        foreach (var v in p) o.Add(c + (v - c) * s);
        return o;
    }

    public static List<V2> Rotate(List<V2> p, V2 c, double ang)
    {
        double ca = Math.Cos(ang), sa = Math.Sin(ang);
        var o = new List<V2>(p.Count);
        foreach (var v in p)
        {
            var d = v - c;
            // Standard rotation about c; a positive ang turns counter-clockwise in a y-up frame.
            o.Add(new V2(c.X + d.X * ca - d.Y * sa, c.Y + d.X * sa + d.Y * ca));
        }
        return o;
    }

    public static List<V2> Circle(V2 c, double r, int seg)
    {
        // Returns seg vertices starting at angle 0 and running counter-clockwise, without
        // repeating the first vertex.
        var o = new List<V2>(seg);
        for (int i = 0; i < seg; i++)
        {
            double a = 2 * Math.PI * i / seg;
            o.Add(new V2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
        }
        return o;
    }

    public static List<V2> RegularPolygon(V2 c, double r, int n, double startAngle)
    {
        var o = new List<V2>(n);
        for (int i = 0; i < n; i++)
        {
            double a = startAngle + 2 * Math.PI * i / n;
            o.Add(new V2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
        }
        return o;
    }

    /// <summary>Capsule/stadium outline around segment A→B with width w, as a ring.</summary>
    public static List<V2> Capsule(V2 a, V2 b, double w, int arc = 6)
    {
        var d = b - a;
        double len = d.Length;
        // Coincident endpoints fall back to the +X direction so the caps still form.
        var dir = len > 1e-9 ? d * (1 / len) : new V2(1, 0);
        double rad = w / 2;
        double baseAng = Math.Atan2(dir.Y, dir.X);
        var o = new List<V2>(2 * arc + 2);
        // arc+1 points sweep the cap at b from -90° to +90° relative to the axis, then the cap at
        // a sweeps the other half, giving 2*arc+2 vertices in all.
        for (int i = 0; i <= arc; i++)
        {
            double ang = baseAng - Math.PI / 2 + Math.PI * i / arc;
            o.Add(b + V2.FromAngle(ang) * rad);
        }
        for (int i = 0; i <= arc; i++)
        {
            double ang = baseAng + Math.PI / 2 + Math.PI * i / arc;
            o.Add(a + V2.FromAngle(ang) * rad);
        }
        return o;
    }

    public static List<V2> ArcBand(V2 c, double r0, double r1, double a0, double a1, int seg)
    {
        var o = new List<V2>(2 * seg + 2);
        for (int i = 0; i <= seg; i++)
        {
            double a = a0 + (a1 - a0) * i / seg;
            o.Add(c + V2.FromAngle(a) * r1);
        }
        // The inner arc runs backwards so the outer and inner arcs join into one ring.
        for (int i = seg; i >= 0; i--)
        {
            double a = a0 + (a1 - a0) * i / seg;
            o.Add(c + V2.FromAngle(a) * r0);
        }
        return o;
    }

    /// <summary>Thicken a polyline into a band ring of width w, with mitered corners.</summary>
    public static List<V2> Thicken(List<V2> line, double w)
    {
        int n = line.Count;
        if (n < 2) return new List<V2>();
        var left = new List<V2>(n);
        var right = new List<V2>(n);
        double h = w / 2;
        for (int i = 0; i < n; i++)
        {
            V2 tan, prevN;
            if (i == 0) { tan = (line[1] - line[0]).Normalized(); prevN = tan.Perp; }
            else if (i == n - 1) { tan = (line[n - 1] - line[n - 2]).Normalized(); prevN = tan.Perp; }
            else
            {
                var t1 = (line[i] - line[i - 1]).Normalized();
                var t2 = (line[i + 1] - line[i]).Normalized();
                // The interior tangent bisects the two segment directions; a full U-turn sums to
                // zero and falls back to t2.
                var t = (t1 + t2).Normalized();
                if (t.Length < 1e-9) t = t2;
                tan = t;
                prevN = tan.Perp;
            }
            double miter = 1.0;
            if (i > 0 && i < n - 1)
            {
                var t1 = (line[i] - line[i - 1]).Normalized();
                // The dot product is the cosine of the angle between the bisector and the incoming
                // segment, and 1/cos keeps the band width at h along each segment. For a 90° turn,
                // cos is 0.707 and miter is 1.414. The 0.5 floor caps miter at 2 for turns sharper
                // than 120°.
                double cosh = Math.Max(0.5, prevN.Dot(t1.Perp));
                miter = 1.0 / cosh;
            }
            left.Add(line[i] + prevN * (h * miter));
            right.Add(line[i] - prevN * (h * miter));
        }
        // Running the left side forward and then the right side backward gives a single ring of 2n
        // vertices.
        right.Reverse();
        left.AddRange(right);
        return left;
    }

    // ---------- segment geometry ----------

    public static double DistPointSeg(V2 p, V2 a, V2 b)
    {
        var ab = b - a;
        double denom = ab.Dot(ab);
        // Projects p onto AB and clamps to the segment; a degenerate segment gives t=0, which is
        // the distance to a.
        double t = denom < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(ab) / denom));
        var cloArg = a + ab * t;
        return (p - cloArg).Length;
    }

    public static bool SegmentsIntersect(V2 a, V2 b, V2 c, V2 d)
    {
        double d1 = (b - a).Cross(c - a);
        double d2 = (b - a).Cross(d - a);
        double d3 = (d - c).Cross(a - c);
        double d4 = (d - c).Cross(b - c);
        // Only proper crossings count. A touch with a zero turn may not count here, but SegSegDist
        // still measures 0 through its endpoint distances.
        return ((d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0));
    }

    public static double SegSegDist(V2 a, V2 b, V2 c, V2 d)
    {
        if (SegmentsIntersect(a, b, c, d)) return 0;
        // Non-crossing segments in the plane are closest at an endpoint of one of them, so four
        // point-to-segment distances are enough.
        return Math.Min(Math.Min(DistPointSeg(a, c, d), DistPointSeg(b, c, d)),
                        Math.Min(DistPointSeg(c, a, b), DistPointSeg(d, a, b)));
    }
}
