using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Tortabex.Bim;
using Tortabex.Preview;

namespace Tortabex
{
    /// <summary>
    /// Manual mode: this command opens its own Transaction in RunGeneration.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class FinGeneratorCommand : IExternalCommand
    {
        /// <summary>
        /// One tool window at a time across all documents; the Closed handler resets this field.
        /// </summary>
        private static FinGeneratorUI _window;
        private static bool _watchingEdits;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc?.Document == null)
                {
                    message = "No active Revit document is open.";
                    return Result.Failed;
                }
                // Execute only opens the window. Fins are written later, from Generate.
                return ToolManager.ExecuteTool("Fin Exchanger", uidoc, uidoc.Document, ExecuteInternal)
                    ? Result.Succeeded : Result.Failed;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        // Revit-context entry point: SHOW the MODELESS fin window. Parameters are taken off the painted
        // surfaces; the 3D preview appears on demand and regenerates from the current surfaces.
        private static void ExecuteInternal(UIDocument uidoc, Document doc)
        {
            // If our tool is already open, just surface it instead of opening a duplicate.
            if (_window != null)
            {
                // The existing window is reused only if it accepts this document and could be
                // brought forward. Otherwise it is closed and a fresh one is opened.
                if (_window.Accepts(doc) && ModelessToolHost.TryResurface(_window)) return;
                _window.Close();
            }
            // Start from the user's last-used settings. The window still opens unbound (no surfaces picked yet).
            FinGeneratorUI win = new FinGeneratorUI(uidoc, doc, FinGeneratorSettingsStore.Load());
            // The window asks to pick painted surfaces, generate, refresh the 3D preview or animate.
            win.RequestSelectFaces = () => SelectFacesModeless(win);
            win.RequestGenerate = () => GenerateModeless(win);
            win.RequestPreview = () => RefreshPreviewModeless(win);
            win.RequestAnimate = () => FinAnimation.Open(win, win.BuildOptions);
            win.Closed += (_, __) =>
            {
                // Errors are swallowed so _window is always reset, even if saving or clearing the
                // preview fails.
                try { FinGeneratorSettingsStore.Save(win.BuildOptions()); } catch { }
                try { ToolManager.RunInRevitContext(app => ModelPreview.Clear(app, win)); } catch { }
                _window = null;
            };
            // Own it to Revit's main window so it only stacks with Revit.
            ModelessToolHost.OwnByRevit(win, () => doc);
            // Model edits feed the fin tool's preview-staleness check.
            if (!_watchingEdits)
            {
                // Subscribed once for the session. The handler reads the static _window, so it
                // follows whichever window is current and does nothing while none is open.
                doc.Application.DocumentChanged += (_, args) => _window?.InvalidateMeasurements(args.GetDocument());
                _watchingEdits = true;
            }
            _window = win;
            win.Show();
        }

        // Keeps the 3D preview in step with the CURRENT surfaces (modelless): resolve them on Revit, build
        // the finned panel solids, and show their triangle soups in the model preview. A generation counter
        // (win.PreviewRevision) lets overlapping refreshes discard stale work.
        //
        // One surface is processed per ToolManager.RunInRevitContext call; the next chunk is re-queued
        // through the window's DISPATCHER, never from inside the running callback. Every chunk re-checks
        // revision, window-loaded and active-document; a triangle budget stops the pass early.
        private static void RefreshPreviewModeless(FinGeneratorUI ui)
        {
            // Snapshot of the preview generation. Every chunk compares against it, so a newer
            // refresh (which bumps PreviewRevision) makes this pass drop out without showing
            // anything.
            int revision = ui.PreviewRevision;
            FinGeneratorOptions options;
            bool wanted;
            try { options = ui.BuildOptions(); wanted = ui.LivePreviewEnabled; }
            catch { return; }
            var layout = new FinGeneratorGenerationResult();
            var soups = new List<float[]>();
            int nextFace = 0, fins = 0, triangleCount = 0;
            string key = null;
            // Local function so all chunks share one closure: layout, soups, nextFace, fins,
            // triangleCount and key build up across separate Revit callbacks for this pass.
            void RunChunk()
            {
                // Checked on the UI thread so a closed window or superseded pass never queues
                // Revit work.
                if (!ui.IsLoaded || revision != ui.PreviewRevision) return;
                if (!ToolManager.RunInRevitContext(app =>
                {
                    // Checked again inside the callback, because Revit may run it after the window
                    // closed or a newer revision started.
                    if (!ui.IsLoaded || revision != ui.PreviewRevision) return;
                    try
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        if (!ui.Accepts(doc))
                        {
                            ModelPreview.Clear(app, ui);
                            ui.SetPreviewStatus("Preview unavailable for the active document.");
                            return;
                        }
                        // This call only discovers measurements; the preview itself is built from
                        // the options captured when the pass started.
                        ui.RefreshMeasurements(doc);     // discovery only
                        if (!wanted || options.Faces.Count == 0)
                        {
                            ModelPreview.Clear(app, ui);
                            ui.SetPreviewStatus(wanted ? "Pick painted surfaces to preview the fin study."
                                                        : "Live preview off - use Generate, or turn Live preview back on.");
                            return;
                        }
                        // nextFace is 0 only on the first chunk of a pass, so validation, the key
                        // and the sun site are computed once per revision.
                        if (nextFace == 0)
                        {
                            // Fresh pass (first chunk for THIS revision): validate the options, key the
                            // exact 3D result, and keep the current preview when nothing changed.
                            if (!options.TryValidate(out string reason)) throw new InvalidOperationException(reason);
                            // The key covers the settings, the material, the active view and the
                            // ordered surface references, joined with a control character.
                            // Changing any of these forces a rebuild.
                            key = System.Text.Json.JsonSerializer.Serialize(FinGeneratorSettingsStore.ToDto(options))
                                + "\x1f" + options.MaterialId?.Value.ToString()
                                + "\x1f" + doc.ActiveView.Id.Value
                                + "\x1f" + string.Join("|", System.Linq.Enumerable.Select(options.Faces, f => f.StableFaceReference));
                            // Leaves the current preview on screen. No soups are built and
                            // PreviewKey stays unchanged.
                            if (key == ui.PreviewKey && ModelPreview.IsShowing(ui)) return;   // nothing changed
                            // Sun studies take the project's site.
                            if (options.Sun?.Enabled == true) options.Sun.Site = FinSun.ProjectSite(doc);
                        }
                        // Advances before resolving, so an unresolved surface still moves the pass
                        // forward instead of retrying forever.
                        FinGeneratorFaceSelection face = options.Faces[nextFace++];
                        Face faceObject = FinGeneratorEngine.TryResolveFace(doc, face);
                        if (faceObject == null)
                        {
                            layout.UnresolvedFaces++;
                        }
                        else
                        {
                            layout.ResolvedFaces++;
                            // Build this surface's solids, then convert them to triangle meshes.
                            double d = doc.Application.ShortCurveTolerance;
                            List<Solid> solids = FinGeneratorEngine.ComputePanelSolidsForFace(faceObject, options, 2 * d, d,
                                out _, out int solidFailures, out string solidNote, null, layout);
                            layout.SolidFailures += solidFailures;
                            if (solidNote != null) layout.Note(face.StableFaceReference, 0, solidNote);
                            try
                            {
                                foreach (Solid solid in solids)
                                {
                                    var mesh = Tortabex.Animation.RevitGeometryReader.FromGeometry(new[] { solid }, null, 0.3);
                                    // A solid that produced no triangles counts as a solid
                                    // failure, not as a fin.
                                    if (mesh.TriangleCount == 0) { layout.SolidFailures++; continue; }
                                    soups.Add(mesh.Positions);
                                    triangleCount += mesh.TriangleCount;
                                    fins++;
                                    // Budget: on large jobs stop building and show what we have.
                                    if (triangleCount >= 900000) break;
                                }
                            }
                            finally { foreach (Solid s in solids) s.Dispose(); }
                        }

                        // Stops either when every surface is done or when the triangle budget was
                        // hit. In both cases it falls through to show what was collected.
                        if (nextFace < options.Faces.Count && triangleCount < 900000)
                        {
                            // Continue on the UI thread once this Revit callback has returned: a fresh
                            // RunInRevitContext call processes the next surface.
                            ui.SetPreviewStatus($"Preparing fin preview: {nextFace} of {options.Faces.Count} walls…");
                            // Queued on the dispatcher rather than called directly, so the next
                            // RunInRevitContext starts only after this callback has returned.
                            ui.Dispatcher.BeginInvoke((Action)RunChunk);
                            return;
                        }

                        // Pass complete: prepare the collected soups and show them.
                        ModelPreview.PreparedPreview prepared = ModelPreview.Prepare(soups);
                        ModelPreview.ShowPrepared(app, prepared, ui);
                        // Stored only after a successful show, so a failed or abandoned pass never
                        // marks the preview as current.
                        ui.PreviewKey = key;
                        ui.SetPreviewStatus(fins == 0
                            ? "No fins could be built for these surfaces." + layout.Summary
                            : $"{fins} fin(s) - {prepared.Triangles:N0} GPU triangles (viewport adds ~24 markers)" + (triangleCount >= 900000 ? "; " : "") + (layout.UnresolvedFaces + layout.SolidFailures > 0 ? "switch to the right view to finish" : ""));
                    }
                    catch (Exception ex)
                    {
                        // Clearing the key makes the next refresh rebuild instead of matching a
                        // preview that is no longer shown.
                        ModelPreview.Clear(app, ui);
                        ui.PreviewKey = null;
                        ui.SetPreviewStatus("Could not build the fin preview: " + ex.Message);
                    }
                }))
                {
                    // RunInRevitContext returned false: nothing was queued and this pass ends
                    // here.
                    ui.SetPreviewStatus("Revit is busy - the fin preview will refresh shortly.");
                }
            }
            RunChunk();
        }

        // Pick the painted surfaces with Revit's native tracking selection, on Revit's thread,
        // while the tool window stays open. The window hides only for the duration of the pick so it
        // never masks the 3D view; the picked surfaces then fill the window's inputs.
        private static void SelectFacesModeless(FinGeneratorUI ui)
        {
            // The window is shown again by the OnUi callback below, or by the busy branch if the
            // pick never ran.
            ui.Hide();   // PickObjects shows Revit's tracking prompt in the corner; the window shouldn't cover it
            if (!ToolManager.RunInRevitContext(app =>
            {
                List<FinGeneratorFaceSelection> picked = null;
                try
                {
                    UIDocument uidoc = app.ActiveUIDocument;
                    Document doc = uidoc?.Document;
                    if (ui.IsLoaded && ui.Accepts(doc))
                        picked = PickFaces(uidoc, doc);
                    else
                        ui.SetPreviewStatus("Active document changed - reopen the fin tool to pick surfaces.");
                }
                finally
                {
                    // Marshal the result back to the dispatcher; if the window closed meanwhile, just drop the picks.
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        if (!ui.IsLoaded) return;
                        // An empty or cancelled pick leaves the window's existing surfaces
                        // untouched.
                        if (picked != null && picked.Count > 0) ui.ApplyPickedFaces(picked);
                        if (!ui.IsVisible) ui.Show();
                        ui.Activate();
                    });
                }
            }))
            {
                if (!ui.IsVisible) ui.Show();
                ui.Activate();
                ModernMessageBox.Show("Revit is busy right now - try selecting the surfaces again in a moment.", "Fin Exchanger", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Generate from the window: writes the fins; the window stays open and shows the result.
        private static void GenerateModeless(FinGeneratorUI ui)
        {
            FinGeneratorOptions options;
            try { options = ui.BuildOptions(); }
            catch (Exception ex)
            {
                ModernMessageBox.Show("Fin Exchanger:\n\n" + ex.Message, "Fin Exchanger", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Every path below must undo this: the finally block on Revit's thread, or the busy
            // branch.
            ui.SetBusy(true);   // guard against duplicate clicks while generating
            // If the surfaces change before Revit runs the callback, the revision moves on and
            // this Generate is refused.
            int version = ui.PreviewRevision;
            if (!ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (!ui.IsLoaded || !ui.Accepts(doc))
                    {
                        ui.SetPreviewStatus("Active document changed — reopen the fin tool to generate.");
                        return;
                    }
                    // Prevents writing fins for options that no longer match what the window
                    // shows.
                    if (version != ui.PreviewRevision)
                    {
                        ui.SetPreviewStatus("Surfaces changed while generating — preview refreshed; click Generate again.");
                        return;   // finally block re-enables the button
                    }
                    if (!RunGeneration(doc, options, out string status))
                    {
                        ui.SetPreviewStatus(status);   // an explanation was shown; window stays open
                        return;
                    }

                    FinGeneratorSettingsStore.Save(options);   // remember these settings for next time
                    ModelPreview.Clear(app, ui);   // the real fins are in the model now; drop the preview
                    // RunGeneration ran on Revit's thread; the status update is marshalled back to
                    // the window.
                    ModelessToolHost.OnUi(ui, () => ui.SetPreviewStatus(status));   // stay open, show the result
                }
                catch (Exception ex)
                {
                    ui.SetPreviewStatus("Generate failed: " + ex.Message);
                    ModelessToolHost.OnUi(ui, () => ModernMessageBox.Show("Fin Exchanger:\n\n" + ex.Message, "Fin Exchanger", MessageBoxButton.OK, MessageBoxImage.Error));
                }
                finally
                {
                    // Marshalled to the UI thread so the button is re-enabled after any status set
                    // above.
                    ModelessToolHost.OnUi(ui, () => ui.SetBusy(false));
                }
            }))
            {
                // Revit's busy — nothing is running, so release the guard and say so.
                ui.SetBusy(false);
                ModernMessageBox.Show("Revit is busy right now - try selecting the surfaces again in a moment.", "Fin Exchanger", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Runs on Revit's thread. Picks faces via operator selection until the user finishes or escapes.
        private static List<FinGeneratorFaceSelection> PickFaces(UIDocument uidoc, Document doc)
        {
            var outBox = new List<FinGeneratorFaceSelection>();
            try
            {
                // PickObjects throws OperationCanceledException when the user escapes or finishes.
                // The catch below keeps the surfaces collected so far.
                foreach (Reference reference in uidoc.Selection.PickObjects(ObjectType.Face, "Pick painted surfaces for fins"))
                {
                    Element element = doc.GetElement(reference);
                    GeometryObject geometry = element?.GetGeometryObjectFromReference(reference);
                    // Skips references that don't resolve to a face, and faces with zero area.
                    if (!(geometry is Face face) || face.Area <= 0)
                        continue;

                    string stableRef = reference.ConvertToStableRepresentation(doc);
                    // A surface picked twice is kept once, matched by its stable reference.
                    if (outBox.Exists(s => s.StableFaceReference == stableRef))
                        continue;

                    // A margin of 0 measures the full face span. The second set measures the same
                    // face along the Run direction.
                    var finOptions = new FinGeneratorOptions { EdgeMarginCm = 0 };
                    var runOptions = new FinGeneratorOptions
                    {
                        EdgeMarginCm = 0,
                        Direction = FinDir.Run
                    };
                    outBox.Add(new FinGeneratorFaceSelection
                    {
                        DocumentKey = FinGeneratorFaceSelection.Key(doc),
                        VerticalHeightCm = FinGeneratorEngine.GetFaceSpanCm(face, finOptions),
                        VerticalRunCm = FinGeneratorEngine.GetFaceSpanCm(face, runOptions),
                        StableFaceReference = stableRef,
                        FaceArea = face.Area
                    });
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // The user finished or escaped the selection — keep whatever was picked.
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Fin Exchanger", "Face selection was interrupted:\n\n" + ex.Message);
            }
            return outBox;
        }

        // The Generate path, shared by the window: validate, build, and write the fins inside one
        // transaction. Sets `status` (a printable result/problem) and returns true only when fins were
        // written. On a recoverable problem an explanation is ALREADY on screen.
        private static bool RunGeneration(Document doc, FinGeneratorOptions options, out string status)
        {
            status = "No fins were generated.";
            // Refuses when the gate blocks this tool; TryEnter can also refuse. No dialog is shown
            // here, so status keeps its default text.
            if (A.A.x("Fin Exchanger"))
                return false;
            if (!A.A.w("Fin Exchanger"))
                return false;
            using (IDisposable run = A.A.aH("Fin Exchanger"))
            {
                if (options.Faces == null || options.Faces.Count == 0)
                {
                    TaskDialog.Show("Fin Exchanger", "Pick painted surfaces first — use “Or pick surfaces in the model…” in the window.");
                    return false;
                }

                // Sun studies take the project's site.
                if (options.Sun != null && options.Sun.Enabled)
                    options.Sun.Site = FinSun.ProjectSite(doc);

                if (!options.TryValidate(out string validationMessage))
                {
                    TaskDialog.Show("Fin Exchanger", validationMessage);
                    return false;
                }

                // One journal line per run.
                doc.Application.WriteJournalComment(
                    $"FinGeneratorCommand: generating fins for {options.Faces.Count} face(s)", true);

                FinGeneratorGenerationResult result = null;
                Stopwatch runTimer = Stopwatch.StartNew();
                BimRun bake = BimRun.Begin(doc, BimTool.Fin);
                // All fins and the bake go into this one transaction, so a failure leaves the
                // model untouched.
                using (var tx = new Transaction(doc, "Generate Fins"))
                {
                    // Returning here ends the using block, which disposes the transaction without
                    // anything written.
                    if (tx.Start() != TransactionStatus.Started)
                        return false;

                    try
                    {
                        result = FinGeneratorEngine.GenerateOnFacesWithDiagnostics(doc, options, bake);

                        foreach (string line in result.Diagnostics)
                        {
                            doc.Application.WriteJournalComment(line, false);
                        }

                        if (result.PanelCount > 0)
                        {
                            BimRunReport report = bake?.Commit();
                            // Checked before Commit: throwing here lands in the catch below and
                            // rolls back, so fins are never committed when the bake count
                            // disagrees.
                            if (report != null && (report.Failed != 0 || report.Written != result.PanelCount))
                                throw new InvalidOperationException(
                                    "GLB is missing even after bake — fix surfaces/model or report a bug.");
                            if (tx.Commit() != TransactionStatus.Committed)
                            {
                                status = "The fin transaction did not commit.";
                                return false;
                            }

                            result.Duration = runTimer.Elapsed;
                            status = result.Summary + (report != null
                                ? $" GLB bake: {report.Written} panel(s)."
                                : "");
                        }
                        else
                        {
                            // No panels were built, so nothing is written. The summary dialog
                            // follows after the using block.
                            tx.RollBack();
                        }
                    }
                    catch (Exception txEx)
                    {
                        // Rolls back only a still-open transaction; one that already committed or
                        // failed to commit is left as is.
                        if (tx.GetStatus() == TransactionStatus.Started)
                            tx.RollBack();

                        status = "Generation failed: " + txEx.Message;
                        TaskDialog.Show("Fin Exchanger", "Generation failed:\n\n" + txEx.Message);
                        return false;
                    }
                }

                // Reached when the engine returned null without throwing.
                if (result == null)
                {
                    TaskDialog.Show("Fin Exchanger", "No generation result was returned.");
                    return false;
                }

                if (result.PanelCount > 0)
                {
                    // Repaint the active view so the new fins show at once.
                    try { new UIDocument(doc).RefreshActiveView(); } catch { }

                    // Recorded only after the transaction committed with at least one panel.
                    A.A.Y("Fin Exchanger");
                    try
                    {
                        doc.Application.WriteJournalComment(
                            $"FinGeneratorCommand: {status}", true);
                        bake?.NotifyIfNeeded();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceWarning(
                            $"FinGeneratorCommand could not write diagnostics to the Revit journal: {ex.Message}");
                        // The fins are already committed; only the diagnostics failed, so the run
                        // still returns true.
                        status += " (Please share the Pixy diagnostics log folder for support.)";
                    }

                    if (!string.IsNullOrEmpty(result.Message))
                    {
                        try { doc.Application.WriteJournalComment(
                            $"FinGeneratorCommand: {result.Message}", true); } catch { }
                    }

                    return true;
                }

                status = result.Summary;
                TaskDialog.Show("Fin Exchanger", status);
                return false;
            }
        }
    }
}
