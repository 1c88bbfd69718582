using Autodesk.Revit.DB;
using RevitPano.Stitch;

namespace RevitPano.Capture;

/// <summary>
/// Camera rig helpers for the capture.
/// </summary>
public static class CameraRig
{
    /// <summary>Convert model Vec3 to Autodesk XYZ. Revit's world frame is Z-up,
    /// no axis flip needed.</summary>
    private static XYZ ToXyz(in Vec3 v) => new XYZ(v.X, v.Y, v.Z);
}
