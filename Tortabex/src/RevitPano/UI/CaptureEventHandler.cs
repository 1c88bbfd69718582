/*
 * Revit calls Execute on its main thread after the external event is raised, using the Window and
 * Kind set beforehand. Execute checks the active view, runs a pano or still capture through
 * PanoWorkflow, and then gathers model facts and material names. It posts either the result or the
 * exception message to the window's dispatcher.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPano.Capture;

namespace RevitPano.UI
{
    /// <summary>
    /// Runs on Revit's main thread; produces the cubemap pano or a flat still shot.
    /// </summary>
    public class CaptureEventHandler : IExternalEventHandler
    {
        public PanoWindow Window { get; set; }
        /// <summary>Produce a 360 pano or a flat still shot.</summary>
        public CaptureKind Kind { get; set; }

        public void Execute(UIApplication app)
        {
            // The window is read once, so both callbacks target the same instance even if the
            // property is reassigned during the run.
            var window = Window;
            try
            {
                UIDocument uidoc = app.ActiveUIDocument
                    ?? throw new InvalidOperationException(bva.epy.ae());

                string path;
                if (Kind == CaptureKind.Pano)
                {
                    // A pano needs a perspective 3D view, while a still accepts any 3D view.
                    if (!(uidoc.Document.ActiveView is View3D view3D) || !view3D.IsPerspective)
                        throw new InvalidOperationException(bva.epy.aF());

                    var eye = AutoDolly.ResolveEye(uidoc, view3D, out double? resolvedAz);
                    // Centre the output on the resolved azimuth, else on the view direction.
                    XYZ fwd = view3D.GetOrientation().ForwardDirection;
                    // Atan2(X, Y) measures the angle from +Y toward +X. A forward direction of
                    // (1,0,0) gives π/2, and (0,1,0) gives 0.
                    double centerAz = resolvedAz ?? Math.Atan2(fwd.X, fwd.Y);
                    path = PanoWorkflow.CaptureAndStitch(uidoc, eye, view3D.Name, centerAz);
                }
                else
                {
                    if (!(uidoc.Document.ActiveView is View3D))
                        throw new InvalidOperationException(bva.epy.af());
                    path = PanoWorkflow.CaptureStillShot(uidoc);
                }
                // Collected here, on the Revit thread.
                string facts = BimContext.Collect(uidoc.Document,
                    uidoc.Document.ActiveView.Name);
                var materials = BimContext.MaterialNames(uidoc.Document, 24);
                // BeginInvoke queues the callback on the UI thread without waiting for it. If no
                // window is set, nothing is reported.
                window?.Dispatcher.BeginInvoke(new Action(() =>
                    window.OnCaptureCompleted(path, facts, materials)));
            }
            catch (Exception ex)
            {
                // This also catches errors from BimContext, so a finished image can still be
                // reported as a failure.
                window?.Dispatcher.BeginInvoke(new Action(() =>
                    window.OnCaptureFailed(ex.Message)));
            }
        }

        public string GetName() => bva.epy.aG();
    }
}
