using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPano.Capture;
using RevitPano.UI;
using System.IO;
using System.Windows.Interop;

namespace RevitPano.Commands;

/// <summary>
/// Opens the non-modal WPF panorama panel. Only one panel exists at a time; invoking the
/// command again brings the open panel to the front.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ShowPanoWindowCommand : IExternalCommand
{
    private static PanoWindow? _window;
    private static CaptureEventHandler? _handler;
    private static ExternalEvent? _captureEvent;
    private static LivePreviewController? _livePreview;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // Only one Tortabex 360 window at a time — re-invoking shows the existing one.
            if (_window is { IsLoaded: true })
            {
                if (_window.WindowState == System.Windows.WindowState.Minimized)
                    _window.WindowState = System.Windows.WindowState.Normal;
                _window.Activate();
                return Result.Succeeded;
            }

            // Gate before any of the window's model work: stops here when no valid sign-in
            // token can be obtained.
            if (DalvaLia.Core.PixyCloudAuth.EnsureToken(
                    DalvaLia.Core.Settings.Load(), commandData.Application.MainWindowHandle) == null)
                return Result.Cancelled;

            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;
            // Resolve the output folder now.
            string outDir = PanoWorkflow.ResolveOutputDir(doc);

            // The ExternalEvent is created here, inside the command, because capture work must run
            // in a Revit API context rather than from the WPF window's callbacks.
            _handler = new CaptureEventHandler();
            _captureEvent = ExternalEvent.Create(_handler);

            // BIM context for the AI prompt: project, site, view, key materials.
            string bim = BimContext.Collect(doc, doc.ActiveView?.Name ?? "");
            var materials = BimContext.MaterialNames(doc);

            // One count per window opened.
            DalvaLia.Core.PixyActivity.Track(DalvaLia.Core.PixyActivity.CommandId,
                                             DalvaLia.Core.PixyActivity.CommandName);
            // The preview reads the window through a lambda, because _window is only assigned on
            // the next statement.
            _livePreview = new LivePreviewController(commandData.Application, () => _window);
            _window = new PanoWindow(
                onCaptureRequested: kind =>
                {
                    // The kind is set on the shared handler before Raise, and the handler reads it
                    // when Revit later runs the event.
                    _handler.Kind = kind;
                    _captureEvent.Raise();
                },
                onResetVisualForPanoRequested: () => _livePreview?.ResetBaseline(),
                outputDir: outDir, bimContext: bim, materialNames: materials);

            // Stash reference back so the event handler can update the dialog.
            _handler.Window = _window;
            // Clearing every static field lets the next invocation build a fresh panel, handler
            // and event instead of reusing disposed ones.
            _window.Closed += (_, _) =>
            {
                try
                {
                    _window = null;
                    _livePreview?.Detach();
                    _livePreview = null;
                    _captureEvent?.Dispose();
                    _captureEvent = null;
                    _handler = null;
                }
                catch (Exception) { } // best-effort: the panel is already gone
            };

            // Owner = Revit so the panel floats above Revit and closing Revit cascades
            // the close to us.
            var helper = new WindowInteropHelper(_window);
            // The owner is set before Show so the panel is owned from its first appearance.
            helper.Owner = commandData.Application.MainWindowHandle;
            _window.Show();

            return Result.Succeeded;
        }
        catch (Exception exc)
        {
            // Revit shows message to the user when Failed is returned, and the dialog reports the
            // same text.
            message = exc.Message;
            DalvaLia.UI.TortabexDialog.Show("Tortabex 360", "Failed to open panel:\n" + exc.Message);
            return Result.Failed;
        }
    }
}
