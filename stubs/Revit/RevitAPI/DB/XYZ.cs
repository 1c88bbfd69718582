// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>A point or vector in model space (feet); the arithmetic is computed.</summary>
public class XYZ
{
    public XYZ() { }

    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static XYZ Zero => new XYZ(0, 0, 0);
    public static XYZ BasisX => new XYZ(1, 0, 0);
    public static XYZ BasisY => new XYZ(0, 1, 0);
    public static XYZ BasisZ => new XYZ(0, 0, 1);

    public double this[int index] => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };

    public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
    public XYZ Subtract(XYZ source) => new XYZ(X - source.X, Y - source.Y, Z - source.Z);
    public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
    public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);
    public XYZ Negate() => new XYZ(-X, -Y, -Z);
    public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
    public XYZ CrossProduct(XYZ source) => new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double DistanceTo(XYZ source) => Subtract(source).GetLength();
    public bool IsZeroLength() => GetLength() < 1e-9;

    public XYZ Normalize()
    {
        double length = GetLength();
        return length < 1e-12 ? new XYZ(0, 0, 0) : Divide(length);
    }

    public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
    public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;

    public double AngleTo(XYZ source)
    {
        double lengths = GetLength() * source.GetLength();
        if (lengths < 1e-18) return 0;
        return Math.Acos(Math.Clamp(DotProduct(source) / lengths, -1, 1));
    }

    /// <summary>Angle from this vector to <paramref name="right"/> about <paramref name="normal"/>, in [0, 2π).</summary>
    public double AngleOnPlaneTo(XYZ right, XYZ normal)
    {
        XYZ n = normal.Normalize();
        XYZ a = Subtract(n.Multiply(DotProduct(n)));
        XYZ b = right.Subtract(n.Multiply(right.DotProduct(n)));
        double angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }

    /// <summary>Whether the point lies inside the model's length limits (30 miles from the origin).</summary>
    public static bool IsWithinLengthLimits(XYZ point) =>
        point != null && Math.Abs(point.X) <= 158400 && Math.Abs(point.Y) <= 158400 && Math.Abs(point.Z) <= 158400;

    public static XYZ operator +(XYZ left, XYZ right) => left.Add(right);
    public static XYZ operator -(XYZ left, XYZ right) => left.Subtract(right);
    public static XYZ operator -(XYZ source) => source.Negate();
    public static XYZ operator *(XYZ left, double value) => left.Multiply(value);
    public static XYZ operator *(double value, XYZ right) => right.Multiply(value);
    public static XYZ operator /(XYZ left, double value) => left.Divide(value);

    public override string ToString() => $"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})";
}
