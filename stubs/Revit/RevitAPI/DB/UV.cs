// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>A 2D point or vector in a face's parameter space; the arithmetic is computed.</summary>
public class UV
{
    public UV() { }

    public UV(double u, double v)
    {
        U = u;
        V = v;
    }

    public double U { get; }
    public double V { get; }

    public static UV Zero => new UV(0, 0);

    public UV Add(UV source) => new UV(U + source.U, V + source.V);
    public UV Subtract(UV source) => new UV(U - source.U, V - source.V);
    public UV Multiply(double value) => new UV(U * value, V * value);
    public UV Divide(double value) => new UV(U / value, V / value);
    public UV Negate() => new UV(-U, -V);
    public double DotProduct(UV source) => U * source.U + V * source.V;
    public double CrossProduct(UV source) => U * source.V - V * source.U;
    public double GetLength() => Math.Sqrt(U * U + V * V);
    public double DistanceTo(UV source) => Subtract(source).GetLength();
    public bool IsZeroLength() => GetLength() < 1e-9;
    public bool IsAlmostEqualTo(UV source) => DistanceTo(source) <= 1e-9;
    public bool IsAlmostEqualTo(UV source, double tolerance) => DistanceTo(source) <= tolerance;

    public UV Normalize()
    {
        double length = GetLength();
        return length < 1e-12 ? new UV(0, 0) : Divide(length);
    }

    public static UV operator +(UV left, UV right) => left.Add(right);
    public static UV operator -(UV left, UV right) => left.Subtract(right);
    public static UV operator -(UV source) => source.Negate();
    public static UV operator *(UV left, double value) => left.Multiply(value);
    public static UV operator *(double value, UV right) => right.Multiply(value);
    public static UV operator /(UV left, double value) => left.Divide(value);

    public override string ToString() => $"({U:0.000000000}, {V:0.000000000})";
}
