namespace Tortabex.PatternLab;

/// <summary>
/// A 2-D affine transform.
///
/// Matrix layout:
///   | a  b  tx |
///   | c  d  ty |
///   | 0  0  1  |
/// </summary>
public readonly struct Affine2
{
    public readonly double A, B, C, D, Tx, Ty;
    public Affine2(double a, double b, double c, double d, double tx, double ty)
    { A = a; B = b; C = c; D = d; Tx = tx; Ty = ty; }

    public static Affine2 Identity => new(1, 0, 0, 1, 0, 0);
    public static Affine2 Translate(double x, double y) => new(1, 0, 0, 1, x, y);
    public static Affine2 ScaleAbout(V2 c, double sx, double sy)
        => new(sx, 0, 0, sy, c.X - sx * c.X, c.Y - sy * c.Y);
    public static Affine2 RotateAbout(V2 c, double deg)
    {
        double r = deg * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r);
        // A positive angle turns counter-clockwise with +Y up; the offset keeps the point c fixed.
        return new(cos, -sin, sin, cos, c.X - cos * c.X + sin * c.Y, c.Y - sin * c.X - cos * c.Y);
    }

    public double Det => A * D - B * C;

    public V2 Map(V2 p) => new(A * p.X + B * p.Y + Tx, C * p.X + D * p.Y + Ty);

    /// <summary>Composes so that applying the result is the same as applying `first`, then this.</summary>
    public Affine2 After(Affine2 first) => new(
        A * first.A + B * first.C, A * first.B + B * first.D,
        C * first.A + D * first.C, C * first.B + D * first.D,
        A * first.Tx + B * first.Ty + Tx, C * first.Tx + D * first.Ty + Ty);

    public Affine2 Inverse()
    {
        double det = Det;
        // A singular transform returns the identity instead of throwing, so callers cannot tell it
        // apart from a real inverse.
        if (Math.Abs(det) < 1e-15) return Identity; // degenerate (collapsed axis)
        double ia = D / det, ib = -B / det, ic = -C / det, id = A / det;
        return new(ia, ib, ic, id, -(ia * Tx + ib * Ty), -(ic * Tx + id * Ty));
    }
}
