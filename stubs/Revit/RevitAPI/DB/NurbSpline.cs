// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A NURBS curve, evaluated with de Boor's algorithm.</summary>
public class NurbSpline : Curve
{
    private readonly List<XYZ> _controlPoints;
    private readonly List<double> _weights;
    private readonly List<double> _knots;

    private NurbSpline(IList<XYZ> controlPoints, IList<double> weights, IList<double> knots, int degree)
    {
        _controlPoints = controlPoints.ToList();
        _weights = weights.ToList();
        _knots = knots.ToList();
        Degree = degree;
        Start = _knots[degree];
        End = _knots[_knots.Count - degree - 1];
    }

    public int Degree { get; }
    public DoubleArray Knots => new DoubleArray(_knots);

    public static NurbSpline CreateCurve(int degree, IList<double> knots, IList<XYZ> controlPoints, IList<double> weights) =>
        new NurbSpline(controlPoints, weights, knots, degree);

    public static NurbSpline CreateCurve(int degree, IList<double> knots, IList<XYZ> controlPoints) =>
        new NurbSpline(controlPoints, controlPoints.Select(_ => 1.0).ToList(), knots, degree);

    protected override XYZ PointAt(double t)
    {
        t = Math.Clamp(t, Start, End);
        int k = Degree;
        while (k < _knots.Count - Degree - 2 && t >= _knots[k + 1]) k++;
        var d = new (XYZ P, double W)[Degree + 1];
        for (int j = 0; j <= Degree; j++)
        {
            var cp = _controlPoints[j + k - Degree];
            double w = _weights[j + k - Degree];
            d[j] = (cp * w, w);
        }
        for (int r = 1; r <= Degree; r++)
            for (int j = Degree; j >= r; j--)
            {
                int i = j + k - Degree;
                double denominator = _knots[i + Degree - r + 1] - _knots[i];
                double alpha = denominator == 0 ? 0 : (t - _knots[i]) / denominator;
                d[j] = (d[j - 1].P * (1 - alpha) + d[j].P * alpha, d[j - 1].W * (1 - alpha) + d[j].W * alpha);
            }
        return d[Degree].P / d[Degree].W;
    }

    protected override Curve Copy()
    {
        var copy = new NurbSpline(_controlPoints, _weights, _knots, Degree);
        CopyBoundsTo(copy);
        return copy;
    }

    public override Curve CreateTransformed(Transform transform) =>
        new NurbSpline(_controlPoints.Select(transform.OfPoint).ToList(), _weights, _knots, Degree);
}
