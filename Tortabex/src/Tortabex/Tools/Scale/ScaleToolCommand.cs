/*
 * Revit command that opens one modeless scale window and wires its select, preview and apply
 * requests to work run in Revit's API context through ToolManager.RunInRevitContext. Results go
 * back to the window through ModelessToolHost.OnUi. The static window field keeps a single
 * instance across calls of the command, and closing the window clears that field and the model
 * preview. When RunInRevitContext returns false, each handler restores the window state and
 * reports it with the DaldaVelBusy warning or the DaldaVelPreviewDefer status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Tortabex.Preview;

namespace Tortabex.Tools.Scale
{
    [Transaction(TransactionMode.Manual)]
    public class ScaleToolCommand : IExternalCommand
    {
        /// <summary>
        /// Holds the open window, if any. ExecuteInternal resurfaces it instead of building a
        /// second one, and the Closed handler sets it back to null.
        /// </summary>
        private static ScaleToolUI? _window;

        /// <summary>
        /// Fails with a message when there is no active document. Otherwise it passes
        /// ExecuteInternal to ToolManager.ExecuteTool under the name Scale and maps the returned
        /// bool to Succeeded or Failed; any exception becomes the failure message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                var doc = uidoc?.Document;
                if (doc == null) { message = "No active Revit document."; return Result.Failed; }
                return ToolManager.ExecuteTool("Scale", uidoc, doc, ExecuteInternal) ? Result.Succeeded : Result.Failed;
            }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        private static void ExecuteInternal(UIDocument uidoc, Document doc)
        {
            if (ModelessToolHost.TryResurface(_window)) return;

            var ui = new ScaleToolUI();
            ui.RequestSelect = () => SelectModeless(ui);
            ui.RequestPreview = () => RefreshPreviewModeless(ui);
            ui.RequestApply = () => ApplyModeless(ui);
            // The field is cleared first so that the next command run opens a fresh window. The
            // preview tied to this window is then cleared in Revit context, and any error is
            // ignored.
            ui.Closed += (_, __) =>
            {
                _window = null;
                ToolManager.RunInRevitContext(app =>
                {
                    try { ModelPreview.Clear(app, ui); } catch { /* best effort */ }
                });
            };

            ModelessToolHost.OwnByRevit(ui);
            _window = ui;
            ui.Show();
        }

        private static void SelectModeless(ScaleToolUI ui)
        {
            // The window is hidden while the user picks in the view. The finally block shows and
            // activates it again whether the pick succeeded, was cancelled or threw.
            ui.Hide();
            if (!ToolManager.RunInRevitContext(app =>
            {
                List<Element>? picked = null;
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    var activeDoc = uidoc?.Document;
                    if (activeDoc != null)
                    {
                        var refs = uidoc.Selection.PickObjects(ObjectType.Element, "Select elements");
                        picked = refs.Select(r => activeDoc.GetElement(r))
                            .Where(e => e != null).ToList();
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user cancelled */ }
                finally
                {
                    var list = picked;
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        // A cancelled pick leaves list null, so the selection already held by the
                        // window is kept rather than emptied.
                        if (list != null) ui.ApplyPickedElements(list);
                        if (!ui.IsVisible) ui.Show();
                        ui.Activate();
                    });
                }
            }))
            {
                if (!ui.IsVisible) ui.Show();
                ui.Activate();
                ModernMessageBox.Show(PixyPipeStrings.Get("DaldaVelBusy"), "Scale", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static void RefreshPreviewModeless(ScaleToolUI ui)
        {
            // With live preview off, any existing preview is cleared. With an empty selection the
            // method returns and the previous preview stays in place.
            if (!ui.LivePreviewEnabled)
            {
                ToolManager.RunInRevitContext(app =>
                {
                    try { ModelPreview.Clear(app, ui); } catch { /* best effort */ }
                });
                return;
            }

            var options = ui.BuildOptions();
            var elements = ui.SelectedElements.ToList();
            if (elements.Count == 0) { return; }
            ui.SetPreviewStatus(PixyPipeStrings.Get("DaldaVelVisualizing"));

            if (!ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    var geoms = ScaleEngine.ComputePreviewGeometry(elements, options, out bool anyApprox);
                    ModelPreview.Show(app, geoms, ui);
                    // Status checks run in order: nothing to show, then a truncated preview, then
                    // an approximate or exact result.
                    string status;
                    if (geoms == null || geoms.Count == 0) status = PixyPipeStrings.Get("DaldaVelVisNothing");
                    else if (ModelPreview.Truncated) status = PixyPipeStrings.Get("DaldaVelVisTruncated");
                    else status = anyApprox ? PixyPipeStrings.Get("DaldaVelVisAfterApprox") : PixyPipeStrings.Get("DaldaVelVisedit");
                    ModelessToolHost.OnUi(ui, () => ui.SetPreviewStatus(status));
                }
                catch (Exception ex) { ModelessToolHost.OnUi(ui, () => ui.SetPreviewStatus(PixyPipeStrings.Get("voxVis1") + ex.Message)); }
            }))
            {
                // The request was not run in Revit context, so only the status text changes.
                ui.SetPreviewStatus(PixyPipeStrings.Get("DaldaVelPreviewDefer"));
            }
        }

        private static void ApplyModeless(ScaleToolUI ui)
        {
            var options = ui.BuildOptions();
            var elements = ui.SelectedElements.ToList();
            if (elements.Count == 0)
            {
                ModernMessageBox.Show(PixyPipeStrings.Get("DaldaVelNoneToScale"), "Scale", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // An identity option set would change nothing, so no transaction is opened.
            if (options.IsIdentity)
            {
                ModernMessageBox.Show(PixyPipeStrings.Get("DaldaVelNoChange"), "Scale", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The window stays busy until the finally block resets it on the UI thread. If
            // RunInRevitContext returns false, it is reset directly below.
            ui.SetBusy(true);
            if (!ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null) return;
                    // The BimRun begins before the transaction and may be null, hence the
                    // null-conditional calls.
                    var run = Bim.BimRun.Begin(doc, Bim.BimTool.Scale);
                    ScaleResult result;
                    using (var tx = new Transaction(doc, PixyPipeStrings.Get("DaldaVelScaleElements")))
                    {
                        tx.Start();
                        result = ScaleEngine.Apply(doc, elements, options, run);
                        // The run and the transaction commit only when at least one element was
                        // scaled. Otherwise the transaction is rolled back, discarding any partial
                        // changes, and NotifyIfNeeded is skipped.
                        if (result.ElementsScaled > 0) { run?.Commit(); tx.Commit(); }
                        else tx.RollBack();
                    }
                    if (result.ElementsScaled > 0) run?.NotifyIfNeeded();
                    // Clear the ghost preview after applying.
                    try { ModelPreview.Clear(app, ui); } catch { /* best effort */ }
                    // LastError, when present, is appended both to the success status and to the
                    // nothing-scaled warning.
                    string detail = string.IsNullOrEmpty(result.LastError) ? string.Empty : PixyPipeStrings.Get("DaldaVelDetail") + result.LastError;
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        if (result.ElementsScaled > 0)
                        {
                            string approxNote = result.AnyApproximated ? PixyPipeStrings.Get("DaldaVelApproxSizesNote") : string.Empty;
                            // The success status joins the scaled count with optional notes, in
                            // this order: converted elements, approximation, then skipped elements
                            // with the detail.
                            string convNote = result.ElementsConverted > 0
                                ? PixyPipeStrings.Get("DaldaVelSkippedN") + result.ElementsConverted + PixyPipeStrings.Get("DaldaVelConvertedNote")
                                  + PixyPipeStrings.Get("DaldaVelConvExactNote")
                                : string.Empty;
                            string skipNote = result.ElementsSkipped > 0
                                ? PixyPipeStrings.Get("DaldaVelSkippedN") + result.ElementsSkipped + PixyPipeStrings.Get("DaldaVelNotScalable") + detail
                                : detail;
                            ui.SetPreviewStatus(PixyPipeStrings.Get("DaldaVelScaledN") + result.ElementsScaled + PixyPipeStrings.Get("DaldaVelElements-20ac-2014Done") + convNote + approxNote + skipNote);
                        }
                        else
                        {
                            ui.SetPreviewStatus(string.Empty);
                            ModernMessageBox.Show(PixyPipeStrings.Get("DaldaVelNothingScaled") + detail, "Scale", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    });
                }
                catch (Exception ex)
                {
                    ModelessToolHost.OnUi(ui, () => ModernMessageBox.Show(PixyPipeStrings.Get("DaldaVelScaleFailedColon") + ex.Message, "Scale", MessageBoxButton.OK, MessageBoxImage.Error));
                }
                finally { ModelessToolHost.OnUi(ui, () => ui.SetBusy(false)); }
            }))
            {
                ui.SetBusy(false);
                ModernMessageBox.Show(PixyPipeStrings.Get("DaldaVelBusy"), "Scale", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
