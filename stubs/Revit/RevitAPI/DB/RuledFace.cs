// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A face swept by a straight line between two curves: u runs along them (normalized), v across.</summary>
public class RuledFace : Face
{
    private readonly Curve _first, _second;

    public RuledFace(Curve first, Curve second, IEnumerable<CurveLoop> loops) : base(loops)
    {
        _first = first;
        _second = second;
    }

    public Curve get_Curve(int index) => index == 0 ? _first : _second;

    public override XYZ Evaluate(UV params_)
    {
        XYZ a = _first.Evaluate(params_.U, true), b = _second.Evaluate(params_.U, true);
        return a + (b - a) * params_.V;
    }

    internal override UV ParametersOf(XYZ point)
    {
        double u = _first.ComputeNormalizedParameter(_first.Project(point).Parameter);
        XYZ a = _first.Evaluate(u, true), b = _second.Evaluate(u, true);
        XYZ d = b - a;
        double length2 = d.DotProduct(d);
        return new UV(u, length2 < 1e-18 ? 0 : (point - a).DotProduct(d) / length2);
    }

    internal override Face Transformed(Transform transform) =>
        new RuledFace(_first.CreateTransformed(transform), _second.CreateTransformed(transform), TransformedLoops(transform))
        {
            MaterialElementId = MaterialElementId,
        };
}
