// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>An element that is a curve: holds its geometry curve and sketch plane.</summary>
public class CurveElement : Element
{
    internal CurveElement(Document document, Curve curve) : base(document)
    {
        GeometryCurve = curve;
        Location = new LocationCurve(curve);
    }

    public Curve GeometryCurve { get; set; }
    public SketchPlane SketchPlane { get; set; }
}
