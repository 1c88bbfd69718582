namespace Tortabex.PatternLab;

/// <summary>
/// A shape submitted as a control-point polygon (or an exact ellipse).
///
/// Stored in millimetres: +X right, +Y up.
/// </summary>
public sealed class CustomShape
{
    public CustomShapeKind Kind { get; set; }
    public CustomRole Role { get; set; }
    public List<double[]> Points { get; set; } = new();
    public bool Closed { get; set; }
    public List<double> CornerRadii { get; set; } = new();
    public List<bool> SharpPoints { get; set; } = new();

    // Spline shape only: how taut the curve is. 1 passes exactly through every point as a
    // polyline; lower values give the curve rounder tangents.
    public double Tension { get; set; }

    // Stroke shapes only: the centre line's width across, in mm. Unused for closed shapes.
    public double StrokeMm { get; set; } = 20;

    // Exact ellipse parameters for a circle or an arc.
    public double Cx { get; set; }
    public double Cy { get; set; }
    public double Rx { get; set; }
    public double Ry { get; set; }
    public double RotationDeg { get; set; }
    public double StartDeg { get; set; }
    public double SweepDeg { get; set; } = 360;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsClosed => Kind switch
    {
        CustomShapeKind.Line => false,
        // An arc is a centre line by construction; never a plate.
        CustomShapeKind.Arc => false,
        CustomShapeKind.Freehand => Closed,
        CustomShapeKind.Spline => Closed,
        _ => true,
    };

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEllipse => Kind == CustomShapeKind.Circle || Kind == CustomShapeKind.Arc;

    public CustomShape Clone()
    {
        var copy = (CustomShape)MemberwiseClone();
        // Points are deep-copied so that Apply on the clone, which writes into the arrays, leaves
        // the original alone. Each point must have at least two values.
        copy.Points = Points.Select(p => new[] { p[0], p[1] }).ToList();
        copy.CornerRadii = CornerRadii?.ToList() ?? new();
        copy.SharpPoints = SharpPoints?.ToList() ?? new();
        return copy;
    }

    /// <summary>
    /// Control points as pairs, skipping anything malformed rather than failing.
    /// </summary>
    public List<V2> ControlPoints()
        => Points.Where(p => p != null && p.Length >= 2).Select(p => new V2(p[0], p[1])).ToList();

    public double CornerRadius(int i) => CornerRadii is null || i < 0 || i >= CornerRadii.Count ? 0 : Math.Max(0, CornerRadii[i]);
    public bool IsSharp(int i) => SharpPoints is not null && i >= 0 && i < SharpPoints.Count && SharpPoints[i];

    /// <summary>
    /// Makes the per-point lists exactly as long as the points, and clears a list in which
    /// nothing is set.
    /// </summary>
    public void NormalizePointLists()
    {
        CornerRadii ??= new List<double>();
        SharpPoints ??= new List<bool>();
        while (CornerRadii.Count < Points.Count) CornerRadii.Add(0);
        while (SharpPoints.Count < Points.Count) SharpPoints.Add(false);
        if (CornerRadii.Count > Points.Count) CornerRadii.RemoveRange(Points.Count, CornerRadii.Count - Points.Count);
        if (SharpPoints.Count > Points.Count) SharpPoints.RemoveRange(Points.Count, SharpPoints.Count - Points.Count);
        // Empty lists mean "none set"; CornerRadius and IsSharp give 0 and false for indices past
        // the end, so they read the same.
        if (CornerRadii.All(r => r <= 0)) CornerRadii.Clear();   // keep the common case payload-free
        if (SharpPoints.All(b => !b)) SharpPoints.Clear();
    }

    /// <summary>
    /// The outline as points: the sampled spline, the control points (filleted where a
    /// corner has a radius), or the ellipse flattened into a polygon.
    /// </summary>
    public List<V2> Outline(bool lowDetail = false)
    {
        if (Kind == CustomShapeKind.Spline) return SplinePoints(lowDetail);
        if (!IsEllipse)
        {
            var pts = ControlPoints();
            // Filleting needs at least three points; below that, or with no positive radius, the
            // raw control points are returned.
            if (CornerRadii is null || !CornerRadii.Any(r => r > 0) || pts.Count < 3) return pts;
            return CustomShapeOps.Fillet(pts, i => CornerRadius(i), IsClosed, lowDetail);
        }
        double a = Math.Max(Rx, Ry);
        double sweep = Kind == CustomShapeKind.Circle ? 360 : SweepDeg;
        // Segment count follows the arc length at a fixed step, within limits per kind.
        double stepMm = lowDetail ? 16 : 8;
        // Uses the larger radius for the arc length, e.g. a radius of 80, a full turn and an 8 mm
        // step give ceil(502.65/8) = 63 segments.
        int n = (int)Math.Ceiling(2 * Math.PI * a * Math.Abs(sweep) / 360 / stepMm);
        n = Math.Max(Kind == CustomShapeKind.Circle ? 24 : 6, Math.Min(Kind == CustomShapeKind.Circle ? 120 : 90, n));
        var ring = new List<V2>(n + 1);
        double rot = RotationDeg * Math.PI / 180;
        double cr = Math.Cos(rot), sr = Math.Sin(rot);
        // A circle leaves out its closing point, which would repeat the first; an open arc needs
        // both end points, so it has n+1.
        int count = Kind == CustomShapeKind.Circle ? n : n + 1;
        for (int i = 0; i < count; i++)
        {
            double t = (StartDeg + sweep * i / n) * Math.PI / 180;
            double ex = Rx * Math.Cos(t), ey = Ry * Math.Sin(t);
            ring.Add(new V2(Cx + ex * cr - ey * sr, Cy + ex * sr + ey * cr));
        }
        return ring;
    }

    /// <summary>
    /// Cardinal (Catmull-Rom family) spline through the control points, by cubic Hermite
    /// segments. Tangent at a point is (next − prev) scaled by (1 − tension)/2, so tension 1
    /// collapses every tangent to zero and the polyline is exact; tension 0 is the full
    /// Catmull-Rom rule. A sharp control point forces a zero tangent so the curve bends
    /// there instead of through it.
    /// </summary>
    private List<V2> SplinePoints(bool lowDetail)
    {
        var p = ControlPoints();
        int n = p.Count;
        if (n < 3) return p;
        bool closed = Closed;
        // Tension outside 0..1 is clamped, so k always lies between 0 and 0.5.
        double k = (1 - Math.Clamp(Tension, 0, 1)) / 2;
        V2 Tangent(int j)
        {
            if (IsSharp(j)) return new V2(0, 0);
            // At an open end there is no neighbour beyond it, so the one-sided difference is used
            // instead.
            if (!closed && (j == 0 || j == n - 1)) return (j == 0 ? p[1] - p[0] : p[n - 1] - p[n - 2]) * k;
            return (p[(j + 1) % n] - p[(j - 1 + n) % n]) * k;
        }
        var outp = new List<V2>();
        int segs = closed ? n : n - 1;
        double stepMm = lowDetail ? 14 : 6;
        for (int i = 0; i < segs; i++)
        {
            var p0 = p[i]; var p1 = p[(i + 1) % n];
            var m0 = Tangent(i); var m1 = Tangent((i + 1) % n);
            // Each segment gets 2 to 64 samples, e.g. 100 mm at 6 mm per step gives 17 samples.
            int steps = Math.Clamp((int)Math.Ceiling((p1 - p0).Length / stepMm), 2, 64);
            for (int s = 0; s < steps; s++)
            {
                // t never reaches 1, so segment ends are not emitted twice; an open curve adds its
                // last point separately below.
                double t = (double)s / steps, t2 = t * t, t3 = t2 * t;
                double h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
                outp.Add(p0 * h00 + m0 * h10 + p1 * h01 + m1 * h11);
            }
        }
        if (!closed) outp.Add(p[n - 1]);
        return outp;
    }

    public (double MinX, double MinY, double MaxX, double MaxY) Bounds()
    {
        var o = Outline(lowDetail: true);
        if (o.Count == 0) return (0, 0, 0, 0);
        var (minX, minY, maxX, maxY) = Geo.Bounds(o);
        if (!IsClosed)
        {
            // A stroke extends past its own centre line by half its width on every side.
            double half = StrokeMm / 2;
            return (minX - half, minY - half, maxX + half, maxY + half);
        }
        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Applies a linear map to every control point. An exact ellipse stays an ellipse: its
    /// centre, radii, rotation and start angle are re-derived from the mapped axes.
    /// </summary>
    public void Apply(Affine2 m)
    {
        if (!IsEllipse)
        {
            foreach (var p in Points)
            {
                var r = m.Map(new V2(p[0], p[1]));
                p[0] = r.X; p[1] = r.Y;
            }
            // Stroke width and corner radii scale by the square root of the map's area factor.
            if (!IsClosed) StrokeMm = Math.Max(0.5, StrokeMm * Math.Sqrt(Math.Abs(m.Det)));
            if (CornerRadii is not null)
            {
                double s = Math.Sqrt(Math.Abs(m.Det));
                for (int i = 0; i < CornerRadii.Count; i++) CornerRadii[i] *= s;
            }
            return;
        }
        var c = m.Map(new V2(Cx, Cy));
        Cx = c.X; Cy = c.Y;
        double rot = RotationDeg * Math.PI / 180;
        double co = Math.Cos(rot), si = Math.Sin(rot);
        // The columns are the mapped ellipse axes: the linear part times rotation(rot) times
        // diag(Rx, Ry).
        double m11 = (m.A * co + m.B * si) * Rx, m12 = (-m.A * si + m.B * co) * Ry;
        double m21 = (m.C * co + m.D * si) * Rx, m22 = (-m.C * si + m.D * co) * Ry;
        // SVD2 of [[m11,m12],[m21,m22]].
        double pp = (m11 + m22) / 2, qq = (m11 - m22) / 2;
        double rr = (m21 + m12) / 2, ss = (m21 - m12) / 2;
        double sig1 = Math.Sqrt(pp * pp + ss * ss), sig2 = Math.Sqrt(qq * qq + rr * rr);
        // sig1 ≥ sig2 ≥ 0, so newRy is negative exactly when the map reverses orientation (a
        // negative determinant).
        double newRx = sig1 + sig2, newRy = sig1 - sig2;
        double aU = Math.Atan2(rr, qq), aV = Math.Atan2(ss, pp);
        // dU is the angle the parameter turns between the old axes and the new ones; it is applied
        // to StartDeg below so the arc keeps the same end points.
        double dU = (aV - aU) / 2, uAngle = (aV + aU) / 2;
        RotationDeg = uAngle * 180 / Math.PI;
        Rx = Math.Max(0.01, newRx);
        Ry = Math.Max(0.01, Math.Abs(newRy));
        double sweepSrc = dU * 180 / Math.PI;
        // A reflection (negative second singular value) reverses the direction the arc
        // sweeps, so the start moves to the mirrored end.
        if (newRy >= 0) { StartDeg += sweepSrc; } else { StartDeg = -(StartDeg + SweepDeg + sweepSrc); }
        // Double modulo keeps the result within [0, 360) for negative angles, e.g. -30 becomes
        // 330.
        StartDeg = ((StartDeg % 360) + 360) % 360;
        // As with the control points above: a stroke's width scales with the map.
        if (!IsClosed) StrokeMm = Math.Max(0.5, StrokeMm * Math.Sqrt(Math.Abs(m.Det)));
    }

    /// <summary>
    /// Why the shape cannot be used, or null when it can.
    /// </summary>
    public string? Problem()
    {
        // Spline points are counted raw, before ControlPoints drops malformed entries.
        if (Kind == CustomShapeKind.Spline && Points.Count < (Closed ? 3 : 2))
            return Closed ? ShapeMessages.ClosedTooFewPoints() : ShapeMessages.OpenTooFewPoints();
        if (IsEllipse)
        {
            if (Rx < 0.5 || Ry < 0.5) return ShapeMessages.EllipseTooSmall();
            if (Kind == CustomShapeKind.Arc && Math.Abs(SweepDeg) < 1) return ShapeMessages.ArcTooShort();
            return null;
        }
        // Drop points that sit on top of the previous one.
        var pts = new List<V2>();
        foreach (var p in Outline())
            if (pts.Count == 0 || (p - pts[pts.Count - 1]).Length > 0.05) pts.Add(p);
        if (IsClosed)
        {
            if (pts.Count < 3) return ShapeMessages.ClosedTooFewPoints();
            var (minX, minY, maxX, maxY) = Geo.Bounds(pts);
            if (maxX - minX < 0.5 || maxY - minY < 0.5) return ShapeMessages.TooThin();
            // Farthest distance of any point from the line through the first two.
            var dir = pts[1] - pts[0];
            double len = Math.Max(1e-9, dir.Length);
            double width = 0;
            // If every point lies close to the line through the first two, the closed outline is
            // nearly flat, even when its bounding box is wide on both axes.
            foreach (var p in pts) width = Math.Max(width, Math.Abs(dir.Cross(p - pts[0])) / len);
            if (width < 0.5) return ShapeMessages.TooThin();
        }
        else
        {
            if (pts.Count < 2) return ShapeMessages.OpenTooFewPoints();
            double length = 0;
            for (int i = 1; i < pts.Count; i++) length += (pts[i] - pts[i - 1]).Length;
            if (length < 0.5) return ShapeMessages.LineTooShort();
            if (StrokeMm <= 0.1) return ShapeMessages.StrokeTooThin();
        }
        return null;
    }
}
