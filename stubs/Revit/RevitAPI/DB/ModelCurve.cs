// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A curve in the model, on a sketch plane.</summary>
public class ModelCurve : CurveElement
{
    internal ModelCurve(Document document, Curve curve, SketchPlane sketchPlane) : base(document, curve)
    {
        SketchPlane = sketchPlane;
    }
}
