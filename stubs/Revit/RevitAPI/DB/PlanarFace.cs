// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A flat face: origin, two in-plane unit axes and its normal.</summary>
public class PlanarFace : Face
{
    public PlanarFace(XYZ origin, XYZ xVector, XYZ yVector, IEnumerable<CurveLoop> loops) : base(loops)
    {
        Origin = origin;
        XVector = xVector.Normalize();
        YVector = yVector.Normalize();
        FaceNormal = XVector.CrossProduct(YVector).Normalize();
    }

    public XYZ Origin { get; }
    public XYZ XVector { get; }
    public XYZ YVector { get; }
    public XYZ FaceNormal { get; }

    public override XYZ Evaluate(UV params_) => Origin + XVector * params_.U + YVector * params_.V;

    public override XYZ ComputeNormal(UV point) => FaceNormal;

    internal override UV ParametersOf(XYZ point)
    {
        XYZ d = point - Origin;
        return new UV(d.DotProduct(XVector), d.DotProduct(YVector));
    }

    internal override Face Transformed(Transform transform) =>
        new PlanarFace(transform.OfPoint(Origin), transform.OfVector(XVector), transform.OfVector(YVector), TransformedLoops(transform))
        {
            MaterialElementId = MaterialElementId,
        };
}
