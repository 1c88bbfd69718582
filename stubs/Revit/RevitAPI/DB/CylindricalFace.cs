// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A face on a cylinder: u is the angle about the axis, v the height along it.</summary>
public class CylindricalFace : Face
{
    public CylindricalFace(XYZ origin, XYZ axis, XYZ radiusX, XYZ radiusY, IEnumerable<CurveLoop> loops) : base(loops)
    {
        Origin = origin;
        Axis = axis.Normalize();
        RadiusX = radiusX;
        RadiusY = radiusY;
    }

    public XYZ Origin { get; }
    public XYZ Axis { get; }
    private XYZ RadiusX { get; }
    private XYZ RadiusY { get; }

    public XYZ get_Radius(int index) => index == 0 ? RadiusX : RadiusY;

    public override XYZ Evaluate(UV params_) => Origin + RadiusX * Math.Cos(params_.U) + RadiusY * Math.Sin(params_.U) + Axis * params_.V;

    internal override UV ParametersOf(XYZ point)
    {
        XYZ d = point - Origin;
        double angle = Math.Atan2(d.DotProduct(RadiusY.Normalize()), d.DotProduct(RadiusX.Normalize()));
        return new UV(angle < 0 ? angle + 2 * Math.PI : angle, d.DotProduct(Axis));
    }

    internal override Face Transformed(Transform transform) =>
        new CylindricalFace(transform.OfPoint(Origin), transform.OfVector(Axis), transform.OfVector(RadiusX), transform.OfVector(RadiusY), TransformedLoops(transform))
        {
            MaterialElementId = MaterialElementId,
        };
}
