using System;

namespace Tortabex.Animation;

/// <summary>
/// A 3-D affine transform: p' = M p + T, with M given row by row (M00 M01 M02 / M10 ... ); the
/// columns of M are the images of the X, Y and Z axes.
/// </summary>
public readonly struct Affine3
{
    public readonly double M00, M01, M02, M10, M11, M12, M20, M21, M22, Tx, Ty, Tz;

    public Affine3(double m00, double m01, double m02, double m10, double m11, double m12,
        double m20, double m21, double m22, double tx, double ty, double tz)
    {
        M00 = m00; M01 = m01; M02 = m02; M10 = m10; M11 = m11; M12 = m12;
        M20 = m20; M21 = m21; M22 = m22; Tx = tx; Ty = ty; Tz = tz;
    }

    public static Affine3 Identity => new(1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0);

    /// <summary>True when the transform leaves every point where it is.</summary>
    public bool IsIdentity =>
        M00 == 1 && M01 == 0 && M02 == 0 && M10 == 0 && M11 == 1 && M12 == 0
        && M20 == 0 && M21 == 0 && M22 == 1 && Tx == 0 && Ty == 0 && Tz == 0;

    public static Affine3 Translation(Vec3 d) => new(1, 0, 0, 0, 1, 0, 0, 0, 1, d.X, d.Y, d.Z);

    /// <summary>Uniform scale that keeps <paramref name="pivot"/> fixed.</summary>
    public static Affine3 ScaleAbout(Vec3 pivot, double s) =>
        new(s, 0, 0, 0, s, 0, 0, 0, s, pivot.X * (1 - s), pivot.Y * (1 - s), pivot.Z * (1 - s));

    /// <summary>Right-handed rotation by <paramref name="radians"/> about the axis through <paramref name="pivot"/>.</summary>
    public static Affine3 RotationAbout(Vec3 pivot, Vec3 axis, double radians)
    {
        var k = axis.Normalized(Vec3.UnitZ);
        double c = Math.Cos(radians), s = Math.Sin(radians), t = 1 - c;
        double m00 = t * k.X * k.X + c, m01 = t * k.X * k.Y - s * k.Z, m02 = t * k.X * k.Z + s * k.Y;
        double m10 = t * k.X * k.Y + s * k.Z, m11 = t * k.Y * k.Y + c, m12 = t * k.Y * k.Z - s * k.X;
        double m20 = t * k.X * k.Z - s * k.Y, m21 = t * k.Y * k.Z + s * k.X, m22 = t * k.Z * k.Z + c;
        return new(m00, m01, m02, m10, m11, m12, m20, m21, m22,
            pivot.X - (m00 * pivot.X + m01 * pivot.Y + m02 * pivot.Z),
            pivot.Y - (m10 * pivot.X + m11 * pivot.Y + m12 * pivot.Z),
            pivot.Z - (m20 * pivot.X + m21 * pivot.Y + m22 * pivot.Z));
    }

    /// <summary>The transform that applies <paramref name="first"/>, then <paramref name="second"/>.</summary>
    public static Affine3 Then(Affine3 first, Affine3 second)
    {
        var a = second; var b = first;
        return new(
            a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20, a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21, a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22,
            a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20, a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21, a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22,
            a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20, a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21, a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22,
            a.M00 * b.Tx + a.M01 * b.Ty + a.M02 * b.Tz + a.Tx,
            a.M10 * b.Tx + a.M11 * b.Ty + a.M12 * b.Tz + a.Ty,
            a.M20 * b.Tx + a.M21 * b.Ty + a.M22 * b.Tz + a.Tz);
    }

    public Vec3 Apply(Vec3 p) => new(
        M00 * p.X + M01 * p.Y + M02 * p.Z + Tx,
        M10 * p.X + M11 * p.Y + M12 * p.Z + Ty,
        M20 * p.X + M21 * p.Y + M22 * p.Z + Tz);

    /// <summary>Transforms (x, y, z) into dest[offset..offset+2].</summary>
    public void Apply(double x, double y, double z, float[] dest, int offset)
    {
        dest[offset] = (float)(M00 * x + M01 * y + M02 * z + Tx);
        dest[offset + 1] = (float)(M10 * x + M11 * y + M12 * z + Ty);
        dest[offset + 2] = (float)(M20 * x + M21 * y + M22 * z + Tz);
    }
}
