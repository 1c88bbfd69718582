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

    /// <summary>Distance in front of the eye of the plane a face's crop square is measured on (feet).</summary>
    private const double CropPlaneFeet = 1.0;

    /// <summary>The six cube-face views of a capture from <paramref name="eye"/>, in
    /// <see cref="CubeFaces.Directions"/> order.</summary>
    public static ViewOrientation3D[] FaceOrientations(XYZ eye)
        => CubeFaces.Directions.Select(face => new ViewOrientation3D(eye, ToXyz(face.Up), ToXyz(face.Forward))).ToArray();

    /// <summary>The view's crop box narrowed to a square of the given field of view (view
    /// coordinates: the camera looks down -Z, so X and Y span the picture).</summary>
    public static BoundingBoxXYZ FaceCrop(BoundingBoxXYZ crop, double fovDegrees)
    {
        double half = System.Math.Tan(fovDegrees * System.Math.PI / 360.0) * CropPlaneFeet;
        crop.Min = new XYZ(-half, -half, crop.Min.Z);
        crop.Max = new XYZ(half, half, crop.Max.Z);
        return crop;
    }
}
