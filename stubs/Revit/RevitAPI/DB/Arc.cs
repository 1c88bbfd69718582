// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>A circular arc; its parameter is the angle (radians) from its X direction.</summary>
public class Arc : Curve
{
    private Arc(XYZ center, double radius, XYZ xDirection, XYZ yDirection, double startAngle, double endAngle)
    {
        Center = center;
        Radius = radius;
        XDirection = xDirection;
        YDirection = yDirection;
        Start = startAngle;
        End = endAngle;
    }

    public XYZ Center { get; }
    public double Radius { get; }
    public XYZ XDirection { get; }
    public XYZ YDirection { get; }
    public XYZ Normal => XDirection.CrossProduct(YDirection);
    public override bool IsCyclic => true;
    public override double Period => 2 * Math.PI;
    public override double Length => IsBound ? Radius * (End - Start) : 2 * Math.PI * Radius;

    public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
        new Arc(plane.Origin, radius, plane.XVec, plane.YVec, startAngle, endAngle);

    public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
        new Arc(center, radius, xAxis.Normalize(), yAxis.Normalize(), startAngle, endAngle);

    /// <summary>The arc from <paramref name="end0"/> to <paramref name="end1"/> through <paramref name="pointOnArc"/>.</summary>
    public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
    {
        XYZ a = end0, b = pointOnArc, c = end1;
        XYZ ab = b - a, ac = c - a;
        XYZ n = ab.CrossProduct(ac);
        double n2 = n.DotProduct(n);
        if (n2 < 1e-18) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
        XYZ center = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n2);
        double radius = center.DistanceTo(a);
        XYZ x = (a - center).Normalize();
        XYZ normal = n.Normalize();
        XYZ y = normal.CrossProduct(x);
        double Angle(XYZ p)
        {
            XYZ d = p - center;
            double angle = Math.Atan2(d.DotProduct(y), d.DotProduct(x));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
        double end = Angle(c);
        if (end < 1e-12) end = 2 * Math.PI;
        return new Arc(center, radius, x, y, 0, end);
    }

    protected override XYZ PointAt(double t) => Center + XDirection * (Radius * Math.Cos(t)) + YDirection * (Radius * Math.Sin(t));

    protected override Curve Copy()
    {
        var copy = new Arc(Center, Radius, XDirection, YDirection, Start, End);
        copy.IsBound = IsBound;
        return copy;
    }

    public override Curve CreateReversed() => Create(GetEndPoint(1), GetEndPoint(0), Evaluate(0.5, true));

    public override Curve CreateTransformed(Transform transform)
    {
        XYZ x = transform.OfVector(XDirection);
        XYZ y = transform.OfVector(YDirection);
        var arc = new Arc(transform.OfPoint(Center), Radius * x.GetLength(), x.Normalize(), y.Normalize(), Start, End);
        arc.IsBound = IsBound;
        return arc;
    }
}
