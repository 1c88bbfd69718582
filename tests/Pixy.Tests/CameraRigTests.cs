using Autodesk.Revit.DB;
using RevitPano.Capture;
using Xunit;

namespace Pixy.Tests;

public class CameraRigTests
{
    [Fact]
    public void FaceOrientations_LookFromTheEyeAlongTheSixAxesWithUpAtRightAngles()
    {
        var eye = new XYZ(10, 20, 5);

        ViewOrientation3D[] faces = CameraRig.FaceOrientations(eye);

        Assert.Equal(6, faces.Length);
        Assert.All(faces, face =>
        {
            Assert.True(face.EyePosition.IsAlmostEqualTo(eye));
            Assert.Equal(0.0, face.ForwardDirection.DotProduct(face.UpDirection), 9);
        });
        var forwards = faces.Select(f => f.ForwardDirection).ToList();
        foreach (var axis in new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ })
        {
            Assert.Single(forwards, f => f.IsAlmostEqualTo(axis));
            Assert.Single(forwards, f => f.IsAlmostEqualTo(axis.Negate()));
        }
        // The horizon ring keeps the picture upright.
        Assert.All(faces.Take(4), face => Assert.True(face.UpDirection.IsAlmostEqualTo(XYZ.BasisZ)));
    }
}
