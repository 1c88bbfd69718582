// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>
/// A parametric curve between two raw parameters; evaluation, length, projection and
/// tessellation are computed from the subclass's point function.
/// </summary>
public abstract class Curve : GeometryObject
{
    protected double Start;
    protected double End;

    public bool IsBound { get; protected set; } = true;
    public virtual bool IsCyclic => false;
    public virtual double Period => 0;
    public Reference Reference { get; internal set; }

    /// <summary>The point at raw parameter <paramref name="t"/>.</summary>
    protected abstract XYZ PointAt(double t);

    protected abstract Curve Copy();

    public abstract Curve CreateTransformed(Transform transform);

    public virtual double Length => IsBound ? Integrate(Start, End) : double.PositiveInfinity;

    public double GetEndParameter(int index)
    {
        if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
        return index == 0 ? Start : End;
    }

    public XYZ GetEndPoint(int index)
    {
        if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
        return PointAt(index == 0 ? Start : End);
    }

    public double ComputeRawParameter(double normalizedParameter) => Start + normalizedParameter * (End - Start);

    public double ComputeNormalizedParameter(double rawParameter) => End == Start ? 0 : (rawParameter - Start) / (End - Start);

    public XYZ Evaluate(double parameter, bool normalized) => PointAt(normalized ? ComputeRawParameter(parameter) : parameter);

    /// <summary>Origin at the point, BasisX the first and BasisY the second derivative, BasisZ their cross product.</summary>
    public Transform ComputeDerivatives(double parameter, bool normalized)
    {
        double t = normalized ? ComputeRawParameter(parameter) : parameter;
        double h = Math.Max(1e-6, Math.Abs(End - Start) * 1e-6);
        XYZ p = PointAt(t), a = PointAt(t - h), b = PointAt(t + h);
        XYZ first = (b - a) / (2 * h);
        XYZ second = (b - p * 2 + a) / (h * h);
        if (normalized)
        {
            first = first * (End - Start);
            second = second * ((End - Start) * (End - Start));
        }
        var frame = Transform.Identity;
        frame.Origin = p;
        frame.BasisX = first;
        frame.BasisY = second;
        frame.BasisZ = first.CrossProduct(second);
        return frame;
    }

    public void MakeBound(double startParameter, double endParameter)
    {
        if (endParameter <= startParameter) throw new Autodesk.Revit.Exceptions.ArgumentException("The end parameter must be greater than the start.");
        Start = startParameter;
        End = endParameter;
        IsBound = true;
    }

    public Curve Clone() => Copy();

    public virtual Curve CreateReversed()
    {
        var points = Tessellate();
        points = new List<XYZ>(points);
        ((List<XYZ>)points).Reverse();
        return HermiteSpline.Create(points, false);
    }

    /// <summary>Sample points along the bound curve; a straight curve gives its two ends.</summary>
    public virtual IList<XYZ> Tessellate()
    {
        const int segments = 32;
        var points = new List<XYZ>(segments + 1);
        for (int i = 0; i <= segments; i++) points.Add(PointAt(Start + (End - Start) * i / segments));
        return points;
    }

    /// <summary>The closest point of the curve to <paramref name="point"/>, found by sampling and refinement.</summary>
    public IntersectionResult Project(XYZ point)
    {
        const int samples = 64;
        double best = Start, bestDistance = double.MaxValue;
        for (int i = 0; i <= samples; i++)
        {
            double t = Start + (End - Start) * i / samples;
            double d = PointAt(t).DistanceTo(point);
            if (d < bestDistance) { bestDistance = d; best = t; }
        }
        // Newton steps along the tangent settle the parameter where the offset is perpendicular to the curve.
        double h = Math.Max(1e-9, Math.Abs(End - Start) * 1e-7);
        for (int iteration = 0; iteration < 30; iteration++)
        {
            XYZ tangent = (PointAt(best + h) - PointAt(best - h)) / (2 * h);
            double length2 = tangent.DotProduct(tangent);
            if (length2 < 1e-24) break;
            double next = Math.Clamp(best + (point - PointAt(best)).DotProduct(tangent) / length2, Start, End);
            if (Math.Abs(next - best) < 1e-15) break;
            best = next;
        }
        bestDistance = PointAt(best).DistanceTo(point);
        return new IntersectionResult(PointAt(best), null, best, bestDistance);
    }

    public double Distance(XYZ point) => Project(point).Distance;

    private double Integrate(double from, double to)
    {
        const int segments = 256;
        double length = 0;
        XYZ previous = PointAt(from);
        for (int i = 1; i <= segments; i++)
        {
            XYZ next = PointAt(from + (to - from) * i / segments);
            length += previous.DistanceTo(next);
            previous = next;
        }
        return length;
    }

    internal void CopyBoundsTo(Curve other)
    {
        other.Start = Start;
        other.End = End;
        other.IsBound = IsBound;
    }
}
