// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A rectangle in a face's parameter space.</summary>
public class BoundingBoxUV : APIObject
{
    public BoundingBoxUV() { }

    public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
    {
        Min = new UV(minU, minV);
        Max = new UV(maxU, maxV);
    }

    public UV Min { get; set; } = UV.Zero;
    public UV Max { get; set; } = UV.Zero;
    public UV get_Bounds(int bound) => bound == 0 ? Min : Max;
}
