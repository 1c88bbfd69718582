// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A box given by two corners in the coordinates of its transform.</summary>
public class BoundingBoxXYZ : APIObject
{
    public BoundingBoxXYZ() { }

    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
    public bool Enabled { get; set; } = true;

    public bool get_MinEnabled(int dimension) => true;
    public bool get_MaxEnabled(int dimension) => true;
    public XYZ get_Bounds(int bound) => bound == 0 ? Min : Max;
}
