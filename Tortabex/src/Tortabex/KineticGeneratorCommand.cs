/*
 * Runs a single modeless window that lets the user pick planar faces, preview, animate and
 * generate a pivoting panel field on them. The command opens or resurfaces the window; each button
 * callback builds options on the window's thread, then queues its Revit API work through
 * ToolManager.RunInRevitContext and posts results back with ModelessToolHost.OnUi. The static
 * window and last-session options are shared across invocations. Generation refreshes every face
 * reference, validates, and creates panels inside one transaction whose ledger must commit first;
 * a result with no panels is rolled back and reported instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Tortabex.Animation;
using Tortabex.Bim;
using Tortabex.Preview;

namespace Tortabex
{
    /// <summary>
    /// Generates a pivoting panel field on selected planar faces directly in Revit.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class KineticGeneratorCommand : IExternalCommand
    {
        /// <summary>
        /// The one open window, or null; set before Show and cleared when the window closes.
        /// </summary>
        private static KineticGeneratorUI _window;
        /// <summary>
        /// Options saved when the window last closed; used ahead of the settings store so a
        /// reopened window keeps the values from this session.
        /// </summary>
        private static KineticGeneratorOptions _lastSession;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc?.Document == null) { message = "Open a model."; return Result.Failed; }
                // Any exception, including one from ExecuteInternal, becomes a Failed result
                // carrying its message.
                bool completed = ToolManager.ExecuteTool(bva.epy.TY(), uidoc, uidoc.Document, ExecuteInternal);
                return completed ? Result.Succeeded : Result.Failed;
            }
            catch (System.Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        private static void ExecuteInternal(UIDocument uidoc, Document doc)
        {
            // An existing window is rebound to the current document first; if it cannot be
            // resurfaced, a new window replaces it in _window.
            if (_window != null)
            {
                _window.Rebind(uidoc, doc);
                if (ModelessToolHost.TryResurface(_window))
                {
                    return;
                }
            }
            var ui = new KineticGeneratorUI(uidoc, doc,
                _lastSession ?? KineticGeneratorSettingsStore.Load() ?? new KineticGeneratorOptions());
            ui.RequestSelectFaces = () => SelectFacesModeless(ui);
            ui.RequestGenerate = () => GenerateModeless(ui);
            ui.RequestPreview = () => RefreshPreviewModeless(ui);
            ui.RequestAnimate = () => AnimateModeless(ui);

            UIApplication application = uidoc.Application;
            // Switching views clears the preview and invalidates it, so the next refresh starts
            // afresh.
            EventHandler<ViewActivatedEventArgs> onViewActivated = (_, __) =>
            {
                ui.InvalidatePreview();
                ModelPreview.Clear(application, ui);
            };
            application.ViewActivated += onViewActivated;
            // Options are saved even if saving fails, so closing never throws. The cleanup runs
            // later on the Revit context, so _window is checked again there: if a new window
            // opened in between, its animation is left open.
            ui.Closed += (_, __) =>
            {
                try
                {
                    _lastSession = ui.BuildOptions();
                    KineticGeneratorSettingsStore.Save(_lastSession);
                }
                catch { }
                _window = null;
                ToolManager.RunInRevitContext(app =>
                {
                    application.ViewActivated -= onViewActivated;
                    if (_window == null && AnimationFramework.IsOpenFor(bva.epy.ud()))
                    {
                        AnimationFramework.CloseCurrent();
                    }
                    try
                    {
                        ModelPreview.Clear(app, ui);
                    }
                    catch { }
                });
            };
            // Ownership and _window are set before Show, so a second command run finds this window
            // instead of opening another.
            ModelessToolHost.OwnByRevit(ui, () => ui.BoundDocument);
            _window = ui;
            ui.Show();
        }

        private static void SelectFacesModeless(KineticGeneratorUI ui)
        {
            // The window is hidden so the user can pick in the model; the finally block brings it
            // back even when picking throws.
            ui.Hide();
            if (!ToolManager.RunInRevitContext(app =>
            {
                List<KineticGeneratorFaceSelection> picked = null;
                try
                {
                    UIDocument uidoc = app.ActiveUIDocument;
                    Document doc = uidoc?.Document;
                    if (doc != null)
                    {
                        ui.Rebind(uidoc, doc);
                        var (selection, cancelled) = PickFaces(uidoc, doc);
                        // A cancelled pick leaves picked null, so the window keeps its earlier
                        // face list.
                        if (!cancelled) picked = selection;
                    }
                }
                finally
                {
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        if (picked != null) ui.ApplyPickedFaces(picked);
                        if (!ui.IsVisible) ui.Show();
                        ui.Activate();
                    });
                }
            }))
            {
                if (!ui.IsVisible) ui.Show();
                ui.Activate();
                ModernMessageBox.Show(bva.epy.QF(), bva.epy.TY(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static void GenerateModeless(KineticGeneratorUI ui)
        {
            KineticGeneratorOptions options;
            // Options are built before anything is queued, so bad input shows a message without
            // touching the model.
            try { options = ui.BuildOptions(); }
            catch (System.Exception ex)
            {
                ModernMessageBox.Show("Invalid parameters: " + ex.Message, bva.epy.TY(), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            ui.SetBusy(true);
            if (!ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null) return;
                    // The window may have closed or been bound to another document while the
                    // request waited; in either case generation is skipped silently.
                    if (!ui.IsVisible || !doc.Equals(ui.BoundDocument)) return;
                    string summary;
                    if (RunGeneration(doc, options, out summary))
                    {
                        // After panels are created, the preview is cleared and the status shows
                        // the generation summary instead.
                        ui.InvalidatePreview();
                        try { ModelPreview.Clear(app, ui); } catch { }
                        ModelessToolHost.OnUi(ui, () => ui.SetPreviewStatus(summary));
                    }
                }
                catch (System.Exception ex)
                {
                    ModelessToolHost.OnUi(ui, () => ModernMessageBox.Show(
                        "Invalid parameters: " + ex.Message, bva.epy.TY(), MessageBoxButton.OK, MessageBoxImage.Error));
                }
                finally
                {
                    // Busy is cleared on every path that ran, including validation failures and
                    // exceptions.
                    ModelessToolHost.OnUi(ui, () => ui.SetBusy(false));
                }
            }))
            {
                // The request never ran, so the finally block above cannot clear busy; it is done
                // here.
                ui.SetBusy(false);
                ModernMessageBox.Show(bva.epy.QF(), bva.epy.TY(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static void RefreshPreviewModeless(KineticGeneratorUI ui)
        {
            if (!ui.LivePreviewEnabled)
            {
                ToolManager.RunInRevitContext(app => { try { ModelPreview.Clear(app, ui); } catch { } });
                return;
            }
            KineticGeneratorOptions options;
            // Options that fail to build, such as a field still being typed, just skip this
            // preview.
            try { options = ui.BuildOptions(); }
            catch { return; }
            // Captured before queueing so the check inside can detect any change made while the
            // request waited.
            int revision = ui.PreviewRevision;
            if (options?.Faces == null || options.Faces.Count == 0) return;
            ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null) return;
                    // A transaction, selection or settings change may have landed while
                    // the request waited; rendering it would show stale geometry.
                    if (revision != ui.PreviewRevision || !ui.IsVisible || !ui.LivePreviewEnabled
                        || !doc.Equals(ui.BoundDocument))
                    {
                        return;
                    }
                    foreach (var face in options.Faces)
                    {
                        // A face that fails to refresh is skipped so the others can still be
                        // previewed.
                        try { KineticGeneratorEngine.RefreshFaceSelection(doc, face); } catch { }
                    }
                    // Resolve Project Location here, on the API context, so the solar path the
                    // overlay draws is computed from the real site.
                    if (options.Sun != null && options.Sun.Enabled)
                    {
                        options.Sun.Site = FinSun.ResolveSite(doc);
                    }
                    IList<GeometryObject> geo = KineticGeneratorEngine.ComputePreviewGeometry(doc, options);
                    ModelPreview.ShowWithEdges(app, geo, ui);
                    // The status reports one of three cases: no geometry, geometry truncated by
                    // ModelPreview, or a full preview.
                    string status = geo == null || geo.Count == 0 ? bva.epy.bKo()
                        : ModelPreview.Truncated ? bva.epy.bKP() : bva.epy.bKp();
                    ModelessToolHost.OnUi(ui, () => ui.SetPreviewStatus(status));
                }
                catch (System.Exception ex)
                {
                    // Preview errors go to the status line rather than a dialog.
                    ModelessToolHost.OnUi(ui, () => ui.SetPreviewStatus(bva.epy.Qd() + ex.Message));
                }
            });
        }

        private static void AnimateModeless(KineticGeneratorUI ui)
        {
            KineticGeneratorOptions options;
            try { options = ui.BuildOptions(); }
            catch { return; }
            // Without faces nothing is queued at all.
            if (options?.Faces == null || options.Faces.Count == 0) return;
            if (!ToolManager.RunInRevitContext(app =>
            {
                try { ModelPreview.Clear(app, ui); } catch { }
                ModelessToolHost.OnUi(ui, () => ui.SetPreviewStatus(bva.epy.cD()));
                if (ui.IsVisible)
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // Animation opens only for a visible window bound to the active document and
                    // options that validate; invalid options do nothing, since the validation
                    // message is discarded.
                    if (doc != null && ui.BoundDocument.Equals(doc) && options.TryValidate(out _))
                    {
                        AnimationFramework.Open(app, new KineticAnimationSource(options));
                    }
                }
            }))
            {
                ModernMessageBox.Show(bva.epy.QF(), bva.epy.TY(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static (List<KineticGeneratorFaceSelection> Faces, bool Cancelled) PickFaces(UIDocument uidoc, Document doc)
        {
            var selected = new List<KineticGeneratorFaceSelection>();
            try
            {
                // PickObjects returns every picked reference at once; the loop then converts them
                // in order.
                foreach (Reference reference in uidoc.Selection.PickObjects(ObjectType.Face, bva.epy.aMy()))
                {
                    Element element = doc.GetElement(reference);
                    Face face = element?.GetGeometryObjectFromReference(reference) as Face;
                    if (!(face is PlanarFace))
                    {
                        // The throw is caught below, so the faces already added are returned with
                        // Cancelled false. Picking a flat face, a curved face and another flat
                        // face applies only the first.
                        throw new InvalidOperationException(bva.epy.aMZ());
                    }
                    // Zero-area faces are skipped without a message.
                    if (face.Area > 0)
                    {
                        selected.Add(new KineticGeneratorFaceSelection
                        {
                            FaceReference = reference,
                            HostElementId = element.Id,
                            StableFaceReference = reference.ConvertToStableRepresentation(doc),
                            FaceArea = face.Area,
                            PreviewBoundary = KineticGeneratorEngine.CaptureFacePreviewBoundary(face, doc, captureSun: false)
                        });
                    }
                }
                return (selected, false);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancellation discards the selection, since the caller applies faces only when
                // Cancelled is false.
                return (selected, true);
            }
            catch (System.Exception ex)
            {
                TaskDialog.Show(bva.epy.TY(), bva.epy.aiA() + ex.Message);
                return (selected, false);
            }
        }

        private static bool RunGeneration(Document doc, KineticGeneratorOptions options, out string summary)
        {
            // Callers show this summary only when the method returns true.
            summary = bva.epy.cD();
            if (A.A.x(bva.epy.TY())) return false;
            if (!A.A.w(bva.epy.TY())) return false;
            using (A.A.aH(bva.epy.TY()))
            {
            string validationError;
            if (!options.TryValidate(out validationError))
            {
                TaskDialog.Show("Kinetic Facade Generator", validationError);
                return false;
            }
            KineticGeneratorResult result = null;
            // References are refreshed outside the transaction, before the ledger and transaction
            // begin.
            foreach (KineticGeneratorFaceSelection face in options.Faces)
            {
                KineticGeneratorEngine.RefreshFaceSelection(doc, face);
            }
            BimRun ledger = BimRun.Begin(doc, BimTool.Kinetic);
            using (Transaction t = new Transaction(doc, bva.epy.aMz()))
            {
                t.Start();
                try
                {
                    result = KineticGeneratorEngine.Generate(doc, options, ledger);
                    if (result != null && result.CreatedPanels > 0)
                    {
                        // The ledger commits before the transaction; any failed entry throws, and
                        // the catch rolls the transaction back.
                        if (ledger?.Commit().Failed > 0)
                        {
                            throw new InvalidOperationException(bva.epy.amA());
                        }
                        if (t.Commit() != TransactionStatus.Committed)
                        {
                            throw new InvalidOperationException(bva.epy.ama());
                        }
                    }
                    else
                    {
                        // No panels means nothing is kept; result still reaches the failure
                        // message below, unless it is null.
                        t.RollBack();
                    }
                }
                catch (System.Exception ex)
                {
                    // If Commit itself threw or returned another status, the transaction is no
                    // longer Started, so no second rollback is tried.
                    if (t.GetStatus() == TransactionStatus.Started)
                    {
                        t.RollBack();
                    }
                    TaskDialog.Show(bva.epy.TY(), bva.epy.aiE() + ex.Message);
                    return false;
                }
            }
            // Reached only when Generate returned null and the transaction was rolled back.
            if (result == null)
            {
                TaskDialog.Show(bva.epy.TY(), bva.epy.aie());
                return false;
            }
            summary = result.Summary;
            // The journal line records the summary and every counter; failing to write it only
            // traces a warning.
            try
            {
                doc.Application.WriteJournalComment(
                    $"{bva.epy.amB()}{result.Summary}{bva.epy.amb()}{result.RequestedModules}{bva.epy.amC()}{result.PlannedPanels}{bva.epy.Gk()}{bva.epy.amc()}{result.InvalidPolygons}{bva.epy.amD()}{result.OpeningIntersections}{bva.epy.amd()}{result.OmittedTrimFragments}{bva.epy.Gk()}{bva.epy.amE()}{result.CreatedFamilies}{bva.epy.ame()}{result.FamilyInstances}{bva.epy.amF()}{result.DirectShapes}{bva.epy.Gk()}{bva.epy.amf()}{result.BatchRetries}{bva.epy.amG()}{result.MaterialFailures}{bva.epy.amg()}{result.FamilyFallbacks}{bva.epy.Gk()}{bva.epy.amH()}{result.EdgeFallbacks}{bva.epy.hS()}{result.FirstEdgeFallback ?? bva.epy.IB()}{bva.epy.HA()}{bva.epy.amh()}{result.DurationMs}{bva.epy.amI()}{string.Join(bva.epy.RN(), result.Warnings)}",
                    true);
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning(bva.epy.ami() + ex.Message);
            }
            // True is returned only when panels were created, which is what tells the caller to
            // clear the preview and show the summary.
            if (result.CreatedPanels > 0)
            {
                try { new UIDocument(doc).RefreshActiveView(); } catch { }
                ledger?.NotifyIfNeeded();
                A.A.Y(bva.epy.TY());
                if (result.PanelsCapped)
                {
                    ModernMessageBox.Show(bva.epy.amJ(), bva.epy.TY(),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Some faces got no panels; the dialog gives the created count, the number of
                // empty faces and the last error when there is one.
                if (result.FacesWithoutPanels > 0)
                {
                    string error = string.IsNullOrEmpty(result.LastError) ? string.Empty : bva.epy.DO() + result.LastError;
                    TaskDialog.Show(bva.epy.TY(), $"{bva.epy.amj()}{result.CreatedPanels}{bva.epy.amK()}{result.FacesWithoutPanels}{bva.epy.amk()}{error}");
                }
                return true;
            }
            // Zero panels: the result builds its own failure message and false is returned.
            TaskDialog.Show(bva.epy.TY(), result.BuildFailureMessage());
            return false;
            }
        }
    }
}
