// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A smooth curve through points (cubic Hermite with Catmull-Rom tangents); parameter = chord length.</summary>
public class HermiteSpline : Curve
{
    private readonly List<XYZ> _points;
    private readonly List<double> _parameters;

    private HermiteSpline(IList<XYZ> points, bool periodic)
    {
        _points = points.ToList();
        if (periodic && _points.Count > 1 && !_points[0].IsAlmostEqualTo(_points[_points.Count - 1])) _points.Add(_points[0]);
        _parameters = new List<double> { 0 };
        for (int i = 1; i < _points.Count; i++) _parameters.Add(_parameters[i - 1] + Math.Max(1e-9, _points[i].DistanceTo(_points[i - 1])));
        Start = 0;
        End = _parameters[_parameters.Count - 1];
        IsPeriodic = periodic;
    }

    public bool IsPeriodic { get; }
    public IList<XYZ> ControlPoints => new List<XYZ>(_points);
    public DoubleArray Parameters => new DoubleArray(_parameters);

    public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic)
    {
        if (controlPoints == null || controlPoints.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("At least two points are needed.");
        return new HermiteSpline(controlPoints, periodic);
    }

    protected override XYZ PointAt(double t)
    {
        t = Math.Clamp(t, _parameters[0], _parameters[_parameters.Count - 1]);
        int i = 0;
        while (i < _parameters.Count - 2 && t > _parameters[i + 1]) i++;
        double h = _parameters[i + 1] - _parameters[i];
        double s = (t - _parameters[i]) / h;
        XYZ p0 = _points[i], p1 = _points[i + 1];
        XYZ m0 = Tangent(i) * h, m1 = Tangent(i + 1) * h;
        double s2 = s * s, s3 = s2 * s;
        return p0 * (2 * s3 - 3 * s2 + 1) + m0 * (s3 - 2 * s2 + s) + p1 * (-2 * s3 + 3 * s2) + m1 * (s3 - s2);
    }

    private XYZ Tangent(int i)
    {
        int last = _points.Count - 1;
        if (i == 0) return (_points[1] - _points[0]) / (_parameters[1] - _parameters[0]);
        if (i == last) return (_points[last] - _points[last - 1]) / (_parameters[last] - _parameters[last - 1]);
        return (_points[i + 1] - _points[i - 1]) / (_parameters[i + 1] - _parameters[i - 1]);
    }

    protected override Curve Copy() => new HermiteSpline(_points, IsPeriodic);

    public override Curve CreateTransformed(Transform transform) => new HermiteSpline(_points.Select(transform.OfPoint).ToList(), IsPeriodic);
}
