using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitPano.UI
{
    /// <summary>Live-preview watcher. When the active Revit view changes (orbit,
    /// pan, zoom, dolly stop, or a view switch to another 3D camera), quietly
    /// re-renders a low-resolution preview and pushes it to the window.
    ///
    /// Runs on Idling behind two gates that keep the cost from compounding:
    /// throttle (700 ms since the last export) and change detection (rendering
    /// only when the view signature differs from the previous one). A render that
    /// takes longer than the throttle simply delays the next preview instead of
    /// stacking them up.
    /// </summary>
    public sealed class LivePreviewController
    {
        /// <summary>
        /// The throttle is measured from when the last export started, not when it finished, so a
        /// slow export does not add extra wait time afterwards.
        /// </summary>
        private static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(700);

        private readonly UIApplication _app;
        private readonly Func<PanoWindow> _getWindow;
        private string _lastSignature;
        /// <summary>
        /// Stops a second preview from starting while one is still in flight. It is cleared in the
        /// finally block, so a failed export never leaves it stuck on.
        /// </summary>
        private bool _exporting;
        /// <summary>
        /// Volatile because Detach may set this on a different thread from the Idling handler that
        /// reads it.
        /// </summary>
        private volatile bool _detachRequested;
        private DateTime _lastExportAt = DateTime.MinValue;

        public LivePreviewController(UIApplication app, Func<PanoWindow> getWindow)
        {
            _app = app;
            _getWindow = getWindow;
            _app.Idling += OnIdling;
        }

        /// <summary>Stops watching. The Idling handler unsubscribes itself on its
        /// next call.</summary>
        public void Detach()
        {
            _detachRequested = true;
        }

        /// <summary>Marks the current camera as the render baseline so only the
        /// next change of the view triggers a refresh.</summary>
        public void ResetBaseline()
        {
            UIDocument uidoc = _app.ActiveUIDocument;
            if (uidoc == null) return;
            if (uidoc.Document.ActiveView is View3D view && view.IsPerspective)
                _lastSignature = ViewSignature(view);
        }

        private void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            // Unsubscribing here means the handler is removed by the handler itself, during an
            // Idling call.
            if (_detachRequested)
            {
                _app.Idling -= OnIdling;
                return;
            }
            if (_exporting) return;

            PanoWindow window = _getWindow();
            if (window == null || !window.IsLoaded || !window.IsVisible ||
                window.IsBusy) return;

            // _lastExportAt starts at DateTime.MinValue, so the first eligible Idling call always
            // passes this check.
            if (DateTime.UtcNow - _lastExportAt < MinInterval) return;

            UIDocument uidoc = _app.ActiveUIDocument;
            if (uidoc == null) return;

            _exporting = true;
            try
            {
                if (!(uidoc.Document.ActiveView is View3D view) || !view.IsPerspective)
                    return;
                string signature = ViewSignature(view);
                if (signature == _lastSignature) return;
                // The signature is recorded before exporting. If the export throws, the same pose
                // is not retried; only a new camera change triggers another attempt.
                _lastSignature = signature;
                _lastExportAt = DateTime.UtcNow;

                window.OnLivePreviewUpdated(QuickExportActiveView(uidoc.Document));
            }
            catch
            {
                // Idling must not throw: a failed preview is skipped and tried
                // again on the next view change.
            }
            finally
            {
                _exporting = false;
            }
        }

        /// <summary>The camera pose rounded so the tiny changes an orbit produces
        /// register as different views but resting noise does not.</summary>
        private static string ViewSignature(View3D view)
        {
            ViewOrientation3D o = view.GetOrientation();
            XYZ eye = o.EyePosition;
            XYZ fwd = o.ForwardDirection;
            // The view id is included, so switching to another camera with the same pose still
            // counts as a change. The eye is rounded to 0.1 and the direction to 0.001. For
            // example, an eye X of 12.34 and 12.31 both give "12.3".
            return $"{view.Id.Value}:{eye.X:0.0},{eye.Y:0.0},{eye.Z:0.0}:{fwd.X:0.000},{fwd.Y:0.000},{fwd.Z:0.000}";
        }

        /// <summary>Quick export of the current view at 480 px. Deletes any stale
        /// preview PNG first because Revit appends a "(1)" suffix instead of
        /// overwriting, and the newest file is the one we want.</summary>
        private static string QuickExportActiveView(Document doc)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "RevitPano");
            Directory.CreateDirectory(tempDir);
            string basePath = Path.Combine(tempDir, "_live_preview.png");
            // A file that cannot be deleted is left in place. That is why the lookup below picks
            // the newest match rather than assuming the base name.
            foreach (string old in Directory.GetFiles(tempDir, "_live_preview*.png"))
            {
                try { File.Delete(old); }
                catch (IOException) { }
            }

            var options = new ImageExportOptions
            {
                FilePath = basePath,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = 480,
                FitDirection = FitDirectionType.Horizontal,
                ImageResolution = ImageResolution.DPI_72,
                ExportRange = ExportRange.VisibleRegionOfCurrentView,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
            };
            doc.ExportImage(options);

            string[] written = Directory.GetFiles(tempDir, "_live_preview*.png");
            if (written.Length == 0)
                throw new InvalidOperationException("Live preview export produced no file.");
            if (written.Length == 1) return written[0];
            // Several matches mean a leftover file survived deletion, so the most recently written
            // one is taken as this export.
            return written.OrderByDescending(File.GetLastWriteTimeUtc).First();
        }
    }
}
