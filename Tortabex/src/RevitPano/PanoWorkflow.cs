/*
 * Captures the active Revit view either as six cube faces stitched into an equirectangular JPEG or
 * as one exported image converted to JPEG. Each capture works in its own folder under the system
 * temp directory and removes it in a finally block, so the folder is cleaned up whether the
 * capture succeeds or throws. The only exception is that pano faces are kept when KeepFaces is
 * set. BuildOutputPath names the result from the document, the base name and a suffix, and adds a
 * counter so an existing file is never overwritten.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPano.Capture;
using RevitPano.Imaging;
using RevitPano.Stitch;

namespace RevitPano
{
    /// <summary>
    /// Runs on Revit's main thread. Pano = 6-face cubemap stitch; Still = one flat shot.
    /// </summary>
    public static class PanoWorkflow
    {
        public static string CaptureAndStitch(UIDocument uidoc, XYZ eye, string baseName,
            double centerAzimuthRad = 0.0)
        {
            var doc = uidoc.Document;
            var sw = Stopwatch.StartNew();

            // The first eight characters of a new GUID's text give each capture its own temp
            // folder, so repeated captures do not share files.
            string tempDir = Path.Combine(Path.GetTempPath(), bva.epy.aA(),
                System.Guid.NewGuid().ToString(bva.epy.aa()).Substring(0, 8));
            try
            {
                // The loop below reads six entries from the returned array, one per cube face.
                string[] facePngs = CubemapCapturer.Capture(uidoc, eye,
                    PanoConfig.FaceSizePx, tempDir);

                var faces = new FaceImage[6];
                for (int i = 0; i < 6; i++)
                    faces[i] = ImageIO.LoadPngAsSquareFace(facePngs[i]);

                // The output is PanoWidthPx wide and half as high, 6144 by 3072 pixels. The same
                // width and height are passed to SaveJpeg.
                byte[] equirect = EquirectStitcher.Stitch(faces, PanoConfig.PanoWidthPx,
                    98.0, centerAzimuthRad);

                string path = BuildOutputPath(doc, baseName, bva.epy.aB());
                ImageIO.SaveJpeg(equirect, PanoConfig.PanoWidthPx,
                    PanoConfig.PanoWidthPx / 2, path, PanoConfig.JpegQuality);

                sw.Stop();
                // Records the saved pano path on PanoCapturer.Explorer before returning it.
                PanoCapturer.Explorer.LatestPano = path;
                return path;
            }
            finally
            {
                // Delete failures are swallowed so cleanup can neither replace a thrown capture
                // error nor fail a finished capture.
                if (!PanoConfig.KeepFaces)
                {
                    try { Directory.Delete(tempDir, recursive: true); }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Regular 2D output of the current view: one native Revit shot
        /// (no stitching) saved as a flat image.
        /// </summary>
        public static string CaptureStillShot(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var view = doc.ActiveView;

            string tempDir = Path.Combine(Path.GetTempPath(), bva.epy.aA(),
                System.Guid.NewGuid().ToString(bva.epy.aa()).Substring(0, 8));
            // ExportImage writes into this folder, so it must exist before the export runs.
            Directory.CreateDirectory(tempDir);
            try
            {
                // Export as PNG and convert ourselves.
                string stem = Path.Combine(tempDir, bva.epy.ab());
                // With FitDirection set to Horizontal, PixelSize sets the image width. Both file
                // types are set to PNG so that one search pattern finds the result whatever the
                // view's style.
                var ieo = new ImageExportOptions
                {
                    FilePath = stem,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = PanoConfig.StillWidthPx,
                    FitDirection = FitDirectionType.Horizontal,
                    ImageResolution = ImageResolution.DPI_150,
                    ExportRange = ExportRange.CurrentView,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                };
                doc.ExportImage(ieo);

                string[] produced = Directory.GetFiles(tempDir, bva.epy.aC());
                // Exactly one exported file is expected. With zero or several files the method
                // throws, and the message includes the count.
                if (produced.Length != 1)
                    throw new InvalidOperationException(bva.epy.ac() + produced.Length + bva.epy.aD());

                // A still is named after the active view instead of a caller-supplied base name.
                string path = BuildOutputPath(doc, view.Name, bva.epy.ab());
                ImageIO.ConvertToJpeg(produced[0], path, PanoConfig.JpegQuality);
                return path;
            }
            finally
            {
                try { Directory.Delete(tempDir, recursive: true); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The null-conditional operators pass null for both the path and the title when doc is
        /// null.
        /// </summary>
        public static string ResolveOutputDir(Document doc)
            => DalvaLia.Core.PixyPaths.RendersFor(DalvaLia.Core.PixyPaths.FromDocumentPath(doc?.PathName, doc?.Title));

        private static string BuildOutputPath(Document doc, string baseName, string suffix)
        {
            string dir = ResolveOutputDir(doc);
            // An unsaved document has an empty PathName, so its Title supplies the file stem
            // instead.
            string file = Sanitize(string.IsNullOrEmpty(doc.PathName)
                ? doc.Title : Path.GetFileNameWithoutExtension(doc.PathName));
            string path = Path.Combine(dir,
                $"{file}{bva.epy.ad()}{Sanitize(baseName)}{bva.epy.ad()}{suffix}{bva.epy.aE()}");
            // Because ++i runs before formatting, the first retry ends in 2, then 3, and so on. No
            // name ever ends in 1.
            int i = 1;
            while (File.Exists(path))
                path = Path.Combine(dir,
                    $"{file}{bva.epy.ad()}{Sanitize(baseName)}{bva.epy.ad()}{suffix}{bva.epy.ad()}{++i}{bva.epy.aE()}");
            return path;
        }

        public static string Sanitize(string name)
        {
            // For example, "Level 1: Lobby" becomes "Level 1_ Lobby" after ':' is replaced on
            // Windows, and then "Level_1__Lobby" once the spaces are replaced.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim().Replace(' ', '_');
        }
    }
}
