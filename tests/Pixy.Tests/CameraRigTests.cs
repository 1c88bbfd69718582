using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPano.Capture;
using RevitPano.Stitch;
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

    [Fact]
    public void FaceOrientations_ComeInTheOrderTheStitcherReadsTheFacesIn()
    {
        ViewOrientation3D[] faces = CameraRig.FaceOrientations(XYZ.Zero);

        for (int i = 0; i < 6; i++)
        {
            var (forward, up) = CubeFaces.Directions[i];
            Assert.True(faces[i].ForwardDirection.IsAlmostEqualTo(new XYZ(forward.X, forward.Y, forward.Z)));
            Assert.True(faces[i].UpDirection.IsAlmostEqualTo(new XYZ(up.X, up.Y, up.Z)));
        }
    }

    [Fact]
    public void FaceCrop_IsASquareOfTheFaceFieldOfViewThatKeepsTheCropDepth()
    {
        var crop = new BoundingBoxXYZ { Min = new XYZ(-3, -2, -50), Max = new XYZ(3, 2, -1) };

        BoundingBoxXYZ square = CameraRig.FaceCrop(crop, CubemapCapturer.FaceFovDegrees);

        double half = Math.Tan(CubemapCapturer.FaceFovDegrees / 2 * Math.PI / 180);
        Assert.True(square.Min.IsAlmostEqualTo(new XYZ(-half, -half, -50)));
        Assert.True(square.Max.IsAlmostEqualTo(new XYZ(half, half, -1)));
        // Wider than the 90 degrees that would only meet edge to edge: neighbouring faces overlap.
        Assert.True(half > 1.0);
    }

    // A perspective view at the eye looking along forward, and solid boxes of the given categories.
    private static (UIDocument UiDoc, View3D View) Scene(XYZ eye, XYZ forward, params (XYZ Min, XYZ Max, BuiltInCategory Category)[] boxes)
    {
        var doc = new Document { Title = "Pano" };
        View3D view;
        using (var tx = new Transaction(doc, "scene"))
        {
            tx.Start();
            view = View3D.CreatePerspective(doc, new ViewFamilyType(doc, "3D", ViewFamily.ThreeDimensional).Id);
            view.SetOrientation(new ViewOrientation3D(eye, XYZ.BasisZ, forward));
            foreach (var (min, max, category) in boxes)
            {
                var corners = new[] { min, new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z) };
                var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(corners[i], corners[(i + 1) % 4])).ToList());
                var shape = DirectShape.CreateElement(doc, new ElementId(category));
                shape.SetShape(new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, max.Z - min.Z) });
            }
            tx.Commit();
        }
        return (new UIDocument(doc), view);
    }

    [Fact]
    public void ResolveEye_DolliesTowardTheSubjectAheadAndCentresThePanoramaOnIt()
    {
        // A wall 20 ft wide standing 100 ft east of the eye.
        var (uidoc, view) = Scene(new XYZ(0, 0, 5), XYZ.BasisX, (new XYZ(100, -10, 0), new XYZ(101, 10, 10), BuiltInCategory.OST_Walls));

        XYZ eye = AutoDolly.ResolveEye(uidoc, view, out double? azimuth);

        // A quarter of the way in stays 25 ft off the wall.
        Assert.True(eye.IsAlmostEqualTo(new XYZ(75, 0, 5), 1e-6));
        Assert.NotNull(azimuth);
        Assert.Equal(Math.PI / 2, azimuth.Value, 9);
    }

    [Fact]
    public void ResolveEye_TakesTheElementsNearTheFirstHitAsOneSubject()
    {
        // The first hit at 100 ft, a second element 20 ft further in, a third 80 ft beyond that.
        var (uidoc, view) = Scene(new XYZ(0, 0, 5), XYZ.BasisX,
            (new XYZ(100, -10, 0), new XYZ(101, 10, 10), BuiltInCategory.OST_Walls),
            (new XYZ(120, 0, 0), new XYZ(121, 40, 10), BuiltInCategory.OST_Walls),
            (new XYZ(200, -100, 0), new XYZ(201, 100, 10), BuiltInCategory.OST_Walls));

        AutoDolly.ResolveEye(uidoc, view, out double? azimuth);

        // Aimed at the centre of the first two together, (110.5, 15); the far one is not part of it.
        Assert.NotNull(azimuth);
        Assert.Equal(Math.Atan2(110.5, 15), azimuth.Value, 9);
    }

    [Fact]
    public void ResolveEye_KeepsTheEyeWhenNoSubjectCanBeFramedFromCloser()
    {
        var start = new XYZ(0, 0, 5);
        void Kept(XYZ min, XYZ max, BuiltInCategory category)
        {
            var (uidoc, view) = Scene(start, XYZ.BasisX, (min, max, category));
            Assert.True(AutoDolly.ResolveEye(uidoc, view, out double? azimuth).IsAlmostEqualTo(start));
            Assert.Null(azimuth);
        }

        // Behind the eye: nothing ahead.
        Kept(new XYZ(-101, -10, 0), new XYZ(-100, 10, 10), BuiltInCategory.OST_Walls);
        // Within 20 ft already.
        Kept(new XYZ(15, -10, 0), new XYZ(16, 10, 10), BuiltInCategory.OST_Walls);
        // Generic models are never the subject.
        Kept(new XYZ(100, -10, 0), new XYZ(101, 10, 10), BuiltInCategory.OST_GenericModel);
        // So wide that standing back from it would mean moving backwards.
        Kept(new XYZ(100, -150, 0), new XYZ(101, 150, 10), BuiltInCategory.OST_Walls);
    }
}
