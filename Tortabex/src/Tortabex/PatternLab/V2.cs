using System;

namespace Tortabex.PatternLab;

/// <summary>A 2-D point or vector in a face's (u, v) plane.</summary>
public readonly struct V2
{
    public readonly double X, Y;
    public V2(double x, double y) { X = x; Y = y; }

    /// <summary>Unit vector at the given angle (radians, counter-clockwise from +X).</summary>
    public static V2 FromAngle(double radians) => new(Math.Cos(radians), Math.Sin(radians));

    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>The vector turned a quarter counter-clockwise: the inward side of a CCW edge.</summary>
    public V2 Perp => new(-Y, X);

    public double Dot(V2 o) => X * o.X + Y * o.Y;
    public double Cross(V2 o) => X * o.Y - Y * o.X;

    public V2 Normalized()
    {
        double len = Length;
        return len < 1e-12 ? new V2(0, 0) : new V2(X / len, Y / len);
    }

    public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);
    public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);
    public static V2 operator -(V2 a) => new(-a.X, -a.Y);
    public static V2 operator *(V2 a, double s) => new(a.X * s, a.Y * s);
    public static V2 operator *(double s, V2 a) => new(a.X * s, a.Y * s);
    public static V2 operator /(V2 a, double s) => new(a.X / s, a.Y / s);
}
