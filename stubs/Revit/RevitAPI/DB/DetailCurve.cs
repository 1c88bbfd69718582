// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A curve drawn in one view.</summary>
public class DetailCurve : CurveElement
{
    internal DetailCurve(Document document, Curve curve, View view) : base(document, curve)
    {
        OwnerViewId = view?.Id ?? ElementId.InvalidElementId;
    }
}
