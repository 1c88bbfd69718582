/*
 * Performs geometric edits on custom shapes: converting them to point lists, boolean combination,
 * offsetting, and polyline filleting, smoothing, simplification and skew. Combine and Offset turn
 * each shape into a filled WPF region with Region, where open shapes are widened by their stroke
 * width. They run WPF geometry operations on those regions, then hand the result to Outlines.
 * Outlines flattens it into polygons, keeps outer boundaries and counts holes without returning
 * them, and FromPoints rebuilds closed polygons that take their role and stroke from a template
 * shape. Tol is the shared curve-flattening tolerance in point units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
namespace Tortabex.PatternLab;
public static class CustomShapeOps
{
    const double Tol = 0.05;
    /// <summary>
    /// Rectangle is treated as point-editable, so ToPoints clones it unchanged.
    /// </summary>
    public static bool HasEditablePoints(CustomShape s) => s.Kind == CustomShapeKind.Line || s.Kind == CustomShapeKind.Polygon || s.Kind == CustomShapeKind.Freehand || s.Kind == CustomShapeKind.Spline || s.Kind == CustomShapeKind.Rectangle;

    public static CustomShape ToPoints(CustomShape s)
    {
        if (HasEditablePoints(s)) return s.Clone();
        // Any other kind is sampled through its outline and becomes a polygon if closed, or
        // freehand if open.
        var pts = s.Outline(false).Select(v => new[] { v.X, v.Y }).ToList();
        return new CustomShape { Kind = s.IsClosed ? CustomShapeKind.Polygon : CustomShapeKind.Freehand, Closed = s.IsClosed, Role = s.Role, StrokeMm = s.StrokeMm, Points = pts };
    }
    /// <summary>
    /// Closed lists become Polygon, and open lists become Line with exactly 2 points or Freehand
    /// otherwise; without a template, Role defaults to Opening and StrokeMm to 20.
    /// </summary>
    public static CustomShape FromPoints(List<V2> pts, bool closed, CustomShape like) => new()
    {
        Kind = closed ? CustomShapeKind.Polygon : pts.Count == 2 ? CustomShapeKind.Line : CustomShapeKind.Freehand,
        Closed = closed, Role = like?.Role ?? CustomRole.Opening, StrokeMm = like?.StrokeMm ?? 20, Points = pts.Select(v => new[] { v.X, v.Y }).ToList()
    };

    /// <summary>
    /// Closed shapes become filled figures; an open path is widened by its stroke (at least 0.5)
    /// with round caps and joins, so a 2-point line with StrokeMm 20 becomes a 20-wide rounded
    /// band; under 2 outline points gives empty geometry.
    /// </summary>
    static Geometry Region(CustomShape s)
    {
        var sg = new StreamGeometry { FillRule = FillRule.Nonzero };
        var o = s.Outline(false);
        if (o.Count < 2) return sg;
        using (var c = sg.Open())
        {
            c.BeginFigure(new Point(o[0].X, o[0].Y), s.IsClosed, s.IsClosed);
            c.PolyLineTo(o.Skip(1).Select(v => new Point(v.X, v.Y)).ToList(), true, false);
        }
        sg.Freeze();
        if (s.IsClosed) return sg;
        var pen = new Pen(Brushes.Black, Math.Max(0.5, s.StrokeMm)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        return sg.GetWidenedPathGeometry(pen, Tol, ToleranceType.Absolute);
    }

    static List<List<V2>> Outlines(Geometry g, out int holes)
    {
        holes = 0;
        var all = new List<List<V2>>();
        if (g == null || g.IsEmpty()) return all;
        var fg = g.GetFlattenedPathGeometry(Tol, ToleranceType.Absolute);
        foreach (var fig in fg.Figures)
        {
            var poly = new List<V2> { new(fig.StartPoint.X, fig.StartPoint.Y) };
            var p = poly;
            foreach (var seg in fig.Segments)
            {
                if (seg is LineSegment ls) p.Add(new V2(ls.Point.X, ls.Point.Y));
                else if (seg is PolyLineSegment ps) foreach (var pt in ps.Points) p.Add(new V2(pt.X, pt.Y));
            }
            // Drops a closing vertex that repeats the first point within 1e-6.
            if (p.Count > 1 && (p[0] - p[^1]).Length < 1e-6) p.RemoveAt(p.Count - 1);
            // Loops under 3 points or under 0.5 square units of area are discarded as slivers.
            if (p.Count >= 3 && Math.Abs(Geo.SignedArea(p)) >= 0.5) all.Add(p);
        }
        // Sorting by absolute area puts every enclosing loop before the loops inside it, so depth
        // counts how many larger loops contain this loop's first vertex.
        var sorted = all.OrderByDescending(l => Math.Abs(Geo.SignedArea(l))).ToList();
        var outs = new List<List<V2>>();
        for (int i = 0; i < sorted.Count; i++)
        {
            int depth = 0;
            for (int j = 0; j < i; j++) if (Geo.PointInPolygon(sorted[i][0], sorted[j])) depth++;
            // Even depth means a boundary (made counter-clockwise and cleaned at 0.2) and odd
            // depth a hole: in a ring with an island, outer is 0, the hole is 1 and the island is
            // 2, a separate shape.
            if (depth % 2 == 0) outs.Add(Geo.Clean(Geo.EnsureCcw(sorted[i]), 0.2));
            else holes++;
        }
        // Cleaning can leave fewer than 3 points, which are removed here.
        outs.RemoveAll(o => o.Count < 3);
        return outs;
    }

    public static List<CustomShape> Combine(IList<CustomShape> shapes, CustomBoolean op, out int holes)
    {
        holes = 0;
        // With fewer than 2 shapes, unchanged clones are returned and holes stays 0.
        if (shapes.Count < 2) return shapes.Select(s => s.Clone()).ToList();
        Geometry acc = Region(shapes[0]);
        var mode = op switch
        {
            CustomBoolean.Union => GeometryCombineMode.Union,
            CustomBoolean.Subtract => GeometryCombineMode.Exclude,
            CustomBoolean.Intersect => GeometryCombineMode.Intersect,
            _ => GeometryCombineMode.Xor,
        };
        // Folds left as ((s0 op s1) op s2) and so on, so Subtract removes every later shape from
        // the first.
        for (int i = 1; i < shapes.Count; i++)
            acc = Geometry.Combine(acc, Region(shapes[i]), mode, null, Tol, ToleranceType.Absolute);
        // Every result takes Role and StrokeMm from the first shape.
        return Outlines(acc, out holes).Select(o => FromPoints(o, true, shapes[0])).ToList();
    }

    /// <summary>
    /// Positive mm grows the region and negative mm shrinks it; when |mm| is at most 1e-6, the
    /// region is only re-outlined.
    /// </summary>
    public static List<CustomShape> Offset(CustomShape s, double mm, out int holes)
    {
        holes = 0;
        var region = Region(s);
        if (Math.Abs(mm) > 1e-6)
        {
            // A pen of width 2|mm| makes a band |mm| wide on each side of the outline; union adds
            // its outer half and exclude removes its inner half, with round joins rounding grown
            // corners.
            var pen = new Pen(Brushes.Black, 2 * Math.Abs(mm)) { LineJoin = PenLineJoin.Round };
            var band = region.GetWidenedPathGeometry(pen, Tol, ToleranceType.Absolute);
            region = Geometry.Combine(region, band, mm > 0 ? GeometryCombineMode.Union : GeometryCombineMode.Exclude, null, Tol, ToleranceType.Absolute);
        }
        var like = s.Clone();
        return Outlines(region, out holes).Select(o => FromPoints(o, true, like)).ToList();
    }

    /// <summary>Rounds polyline corners with circular arcs. radius(i) in mm.</summary>
    public static List<V2> Fillet(List<V2> pts, Func<int, double> radius, bool closed, bool lowDetail = false)
    {
        int n = pts.Count;
        if (n < 3) return pts.ToList();
        var o = new List<V2>();
        for (int i = 0; i < n; i++)
        {
            // The endpoints of open polylines are kept sharp.
            bool end = !closed && (i == 0 || i == n - 1);
            var p = pts[i];
            double rad = radius(i);
            if (end || rad <= 0) { o.Add(p); continue; }
            var a = pts[(i - 1 + n) % n]; var b = pts[(i + 1) % n];
            var va = a - p; var vb = b - p;
            double la = va.Length, lb = vb.Length;
            if (la < 1e-9 || lb < 1e-9) { o.Add(p); continue; }
            va *= 1 / la; vb *= 1 / lb;
            double ang = Math.Acos(Math.Clamp(va.Dot(vb), -1, 1));
            // Edges that are nearly folded back (angle near 0) or nearly straight (near π) are
            // left unrounded.
            if (ang < 1e-3 || Math.PI - ang < 1e-3) { o.Add(p); continue; }
            // The tangent distance from the corner is r/tan(θ/2): at 90° with r=10, d=10.
            double d = rad / Math.Tan(ang / 2);
            double dmax = Math.Min(la, lb) * 0.5;
            double r = rad;
            // d is capped at half the shorter edge so neighbouring fillets cannot overlap, and the
            // radius shrinks to match: at 90° with edges of 12 and 30 and r=10, d=6 and r=6.
            if (d > dmax) { d = dmax; r = d * Math.Tan(ang / 2); }
            var t1 = p + va * d; var t2 = p + vb * d;
            var bis = (va + vb).Normalized();
            // The centre lies on the bisector at r/sin(θ/2), which is about 14.14 for 90° and
            // r=10.
            var center = p + bis * (r / Math.Sin(ang / 2));
            double a1 = Math.Atan2(t1.Y - center.Y, t1.X - center.X);
            double a2 = Math.Atan2(t2.Y - center.Y, t2.X - center.X);
            // Normalising the sweep to between -π and π makes the arc take the short way between
            // the tangent points.
            double sweep = a2 - a1;
            while (sweep > Math.PI) sweep -= 2 * Math.PI;
            while (sweep < -Math.PI) sweep += 2 * Math.PI;
            // One segment per 5 units of arc length (12 at low detail), clamped to 2 to 48: r=10
            // over π/2 gives an arc of 15.7 and 4 segments.
            int sgs = Math.Clamp((int)Math.Ceiling(Math.Abs(sweep) * r / (lowDetail ? 12.0 : 5.0)), 2, 48);
            // Both tangent points are included, so each rounded corner adds sgs+1 points.
            for (int s = 0; s <= sgs; s++)
            {
                double th = a1 + sweep * s / sgs;
                o.Add(new V2(center.X + r * Math.Cos(th), center.Y + r * Math.Sin(th)));
            }
        }
        return o;
    }

    /// <summary>Chaikin corner cutting. passes small; closed rings stay closed.</summary>
    public static List<V2> Smooth(List<V2> pts, bool closed, int passes = 2)
    {
        var v = pts.ToList();
        for (int pass = 0; pass < passes; pass++)
        {
            // Each pass roughly doubles the point count, so smoothing stops early once 4000 points
            // are reached or when under 3 remain.
            if (v.Count < 3 || v.Count >= 4000) break;
            var o = new List<V2>(v.Count * 2);
            int n = v.Count;
            int segs = closed ? n : n - 1;
            if (!closed) o.Add(v[0]);
            for (int i = 0; i < segs; i++)
            {
                var a = v[i]; var b = v[(i + 1) % n];
                // Each edge is replaced by its quarter and three-quarter points; an open polyline
                // also keeps both ends, so 3 points become 6.
                o.Add(a * 0.75 + b * 0.25);
                o.Add(a * 0.25 + b * 0.75);
            }
            if (!closed) o.Add(v[n - 1]);
            v = o;
        }
        return v;
    }

    /// <summary>Ramer-Douglas-Peucker in mm.</summary>
    public static List<V2> Simplify(List<V2> pts, double tol, bool closed)
    {
        // Closed rings under 4 points and open lines under 3 are returned as copies.
        if (pts.Count < (closed ? 4 : 3)) return pts.ToList();
        // Repeating the first point makes a ring's closing edge take part; the duplicate is
        // removed afterwards.
        var src = closed ? pts.Concat(new[] { pts[0] }).ToList() : pts.ToList();
        var keep = new bool[src.Count];
        keep[0] = keep[^1] = true;
        var stack = new Stack<(int, int)>();
        stack.Push((0, src.Count - 1));
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            double worst = 0; int wi = -1;
            for (int i = a + 1; i < b; i++)
            {
                double d = Geo.DistPointSeg(src[i], src[a], src[b]);
                if (d > worst) { worst = d; wi = i; }
            }
            // Splits at the farthest point only when it lies beyond tol; an explicit stack
            // replaces recursion.
            if (wi >= 0 && worst > tol) { keep[wi] = true; stack.Push((a, wi)); stack.Push((wi, b)); }
        }
        var o = src.Where((v, k) => keep[k]).ToList();
        if (closed) o.RemoveAt(o.Count - 1);
        // Falls back to the input when too few points would remain.
        return o.Count >= (closed ? 3 : 2) ? o : pts.ToList();
    }

    public static Affine2 Skew(V2 c, double xDeg, double yDeg)
    {
        // Angles are clamped to ±80°, where tan is about 5.67, keeping the shear finite.
        double kx = Math.Tan(Math.Clamp(xDeg, -80, 80) * Math.PI / 180);
        double ky = Math.Tan(Math.Clamp(yDeg, -80, 80) * Math.PI / 180);
        // The offsets -kx·c.Y and -ky·c.X cancel the shear at c, so c stays fixed.
        return new Affine2(1, kx, ky, 1, -kx * c.Y, -ky * c.X);
    }
}
