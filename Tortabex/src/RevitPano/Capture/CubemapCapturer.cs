using System.IO;
using Autodesk.Revit.DB;
using UIDocument = Autodesk.Revit.UI.UIDocument;

namespace RevitPano.Capture;

/// <summary>
/// Renders the six cube faces of a panorama from one eye point through a temporary
/// perspective view, one PNG per face in <see cref="Stitch.CubeFaces.Directions"/> order.
/// </summary>
public static class CubemapCapturer
{
    /// <summary>Each face is a little wider than 90° so neighbouring faces overlap at the seams.</summary>
    public const double FaceFovDegrees = 98.0;

    public static string[] Capture(UIDocument uidoc, XYZ eye, int faceSizePx, string tempDir)
    {
        var doc = uidoc.Document;
        Directory.CreateDirectory(tempDir);
        View3D view;
        using (var create = new Transaction(doc, "360 capture view"))
        {
            create.Start();
            var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            view = View3D.CreatePerspective(doc, type.Id);
            if (PanoConfig.FaceDisplayStyleOverride is DisplayStyle style) view.DisplayStyle = style;
            view.CropBoxActive = true;
            create.Commit();
        }

        try
        {
            var orientations = CameraRig.FaceOrientations(eye);
            var paths = new string[orientations.Length];
            for (int i = 0; i < orientations.Length; i++)
            {
                using (var aim = new Transaction(doc, "360 capture face"))
                {
                    aim.Start();
                    view.SetOrientation(orientations[i]);
                    view.CropBox = CameraRig.FaceCrop(view.CropBox, FaceFovDegrees);
                    aim.Commit();
                }

                string prefix = "face" + i + "-";
                using var options = new ImageExportOptions
                {
                    FilePath = Path.Combine(tempDir, prefix),
                    ExportRange = ExportRange.SetOfViews,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = faceSizePx,
                    FitDirection = FitDirectionType.Horizontal,
                };
                options.SetViewsAndSheets([view.Id]);
                doc.ExportImage(options);
                // Revit appends the view name to the prefix, so the file is found by pattern.
                paths[i] = Directory.EnumerateFiles(tempDir, prefix + "*.png").Single();
            }
            return paths;
        }
        finally
        {
            using var remove = new Transaction(doc, "360 capture cleanup");
            remove.Start();
            doc.Delete(view.Id);
            remove.Commit();
        }
    }
}
