/*
 * Runs a modeless window, one per document, for picking target elements, cutter elements and
 * cutting curves, previewing a Boolean combination of them, and applying it. Execute hands
 * ExecuteInternal to ToolManager.ExecuteTool, and ExecuteInternal wires the window's request
 * callbacks to the static handlers. Each handler queues its model work through
 * ToolManager.RunInRevitContext and passes window updates back through ModelessToolHost.OnUi. The
 * static fields hold state shared by all handlers, and the picking, preview and commit work first
 * checks that its window is still current and that the active document equals _document. Applying
 * goes from ApplyModeless, through an optional deletion prompt, to Commit, which builds the result
 * and its BIM record in one transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Tortabex.Bim;
using Tortabex.Preview;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace Tortabex.Tools.Booleans
{
    /// <summary>Combine / Cut / Intersect solids.</summary>
    [Transaction(TransactionMode.Manual)]
    public class BooleanToolCommand : IExternalCommand
    {
/// <summary>
/// Fails with a message when there is no active document. Any exception raised while starting the
/// tool becomes the failure message, and otherwise the result follows the boolean from
/// ToolManager.ExecuteTool.
/// </summary>
public Result Execute(

            ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                if (uiDoc?.Document == null) { message = "No active document."; return Result.Failed; }
                return ToolManager.ExecuteTool("Booleans", uiDoc, uiDoc.Document,
                    ExecuteInternal) ? Result.Succeeded : Result.Failed;
            }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        /// <summary>
        /// Compared by reference inside queued callbacks, so work queued by a window that has since
        /// closed or been replaced does nothing.
        /// </summary>
        static BooleanToolUI _window; // the modeless instance, if any
        /// <summary>
        /// The document the window was opened on; queued work compares the active document against
        /// it and skips itself on a mismatch.
        /// </summary>
        static Document _document;
        /// <summary>
        /// Raised by one on each preview request. A queued preview whose captured value no longer
        /// matches is dropped: if requests 5 and 6 are both queued, request 5 finds 6 here and
        /// returns, so only the newest one computes.
        /// </summary>
        static long _previewVersion;

        /// <summary>Allows only curve elements in a pick.</summary>
        class CurveOnlyFilter : ISelectionFilter
        {
            /// <summary>
            /// Only CurveElement passes, and AllowReference returns false, so edges, faces and
            /// other sub-element references cannot be picked.
            /// </summary>
            public bool AllowElement(Element elem) => elem is CurveElement;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>
        /// Ids of the picked cutting curves. ReadCurves turns them back into curves at preview and
        /// commit time, and the Closed handler resets the list.
        /// </summary>
        static List<ElementId> _lineIds = new List<ElementId>();

        /// <summary>Pick the cutting lines — any mix of model, detail, reference and
        /// symbolic curves, one or many.</summary>
        static void PickLinesModeless(BooleanToolUI ui)
        {
            // Hidden so the user can pick in the model; the finally block or Resurface shows it
            // again.
            ui.Hide();
            if (!ToolManager.RunInRevitContext(app =>
            {
                List<ElementId> curveIds = new List<ElementId>();
                string problem = null;
                try
                {
                    UIDocument uiDoc = app.ActiveUIDocument;
                    Document activeDoc = uiDoc?.Document;
                    // When the window was replaced or another document is active, no pick happens
                    // and curveIds stays empty, which the finally block then stores.
                    if (_window == ui && activeDoc != null && activeDoc.Equals(_document))
                    {
                        IList<Reference> picked = uiDoc.Selection.PickObjects(
                            ObjectType.Element, new CurveOnlyFilter(),
                            "Pick cutting lines — any mix of model, detail, reference and symbolic curves (Esc keeps the last pick)");
                        foreach (Reference r in picked)
                        {
                            // Elements that are not curves or have no geometric curve are skipped
                            // without a message.
                            if (!(activeDoc.GetElement(r) is CurveElement ce) || ce.GeometryCurve == null) { continue; }
                            curveIds.Add(ce.Id);
                        }
                        // The status text is set on success too: three kept curves give "3 cutting
                        // lines kept.", and none leaves it null.
                        if (curveIds.Count == 1) { problem = "1 cutting line kept."; }
                        else if (curveIds.Count > 1) { problem = curveIds.Count + " cutting lines kept."; }
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { curveIds = _lineIds; }
                catch (Exception ex) { problem = "Could not read a cutting line: " + ex.Message; }
                finally
                {
                    // The list is replaced even when the pick fails. A cancel reached through
                    // Esc keeps the last pick.
                    _lineIds = curveIds;
                    bool any = curveIds.Count > 0;
                    // Runs on the window's thread, because this code runs inside the Revit
                    // request.
                    ModelessToolHost.OnUi(ui, () => { ui.SetLinesPicked(any, problem); if (!ui.IsVisible) { ui.Show(); } ui.Activate(); });
                }
            }))
            {
                // RunInRevitContext returned false, so the request was not taken and the window is
                // restored with a warning.
                Resurface(ui);
            }
        }


        /// <summary>Brings the window back when Revit could not take the request,
        /// and tells the user why.</summary>
        static void Resurface(BooleanToolUI ui)
        {
            // Shown and activated before the message box so the warning appears over a visible
            // window.
            if (!ui.IsVisible) { ui.Show(); }
            ui.Activate();
            ModernMessageBox.Show("The selection can only be used once Revit is free. "
                + "Finish or cancel the warning, then try again.", "Pixy Tools",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>What the current options need.</summary>
        static bool Validate(BooleanToolUI ui, BooleanOptions options, out string problem)
        {
            // Checks run in order and the first failing one supplies the message. Targets are
            // always required, cutters only when NeedsToolElements, and lines only when
            // NeedsLines. Only the count of line ids is checked; ReadCurves finds lines that were
            // deleted.
            problem = null;
            if (ui.Targets.Count == 0) { problem = "Pick the targets first."; return false; }
            if (options.NeedsToolElements && ui.Tools.Count == 0) { problem = "Pick the cutters first."; return false; }
            if (options.NeedsLines && _lineIds.Count == 0) { problem = "Pick a cutting line first."; return false; }
            return true;
        }
        /// <summary>Shows the combination before it is made — read-only, and a preview
        /// only exists while Live preview is on. Stale refreshes are dropped by version.</summary>
        static void RefreshPreviewModeless(BooleanToolUI ui)
        {
            // Incremented before any early return, so turning Live preview off also makes any
            // preview still queued stale.
            long version = ++_previewVersion;
            if (!ui.LivePreviewEnabled)
            {
                // Clearing errors are swallowed, because there is nothing left to display.
                ToolManager.RunInRevitContext(app => { try { ModelPreview.Clear(app, ui); } catch { } });
                return;
            }

            BooleanOptions options = ui.BuildOptions();
            if (!Validate(ui, options, out string problem))
            {
                // The old preview is cleared in Revit, while the status and the count update right
                // away on the calling thread.
                ToolManager.RunInRevitContext(app => ModelPreview.Clear(app, ui));
                ui.SetPreviewStatus(problem);
                ui.SetResultCount(string.Empty);
                return;
            }

            // Copies taken now, so the queued work uses the picks as they were at this request
            // even if the window's lists change before it runs.
            List<Element> targets = new List<Element>(ui.Targets);
            List<Element> tools = new List<Element>(ui.Tools);
            ui.SetPreviewStatus("Computing…");
            if (!ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    // Drops the work when the window was replaced, a newer refresh was requested,
                    // or the active document differs.
                    if (_window != ui || version != _previewVersion
                        || !(app.ActiveUIDocument?.Document is Document doc
                             && doc.Equals(_document)))
                    {
                        return;
                    }

                    // The previous preview is removed before computing, so a failure below leaves
                    // no outdated preview on screen.
                    ModelPreview.Clear(app, ui);

                    // ReadCurves throws when a cutting line can no longer be read; the catch below
                    // reports it as "Preview unavailable:" followed by the reason.
                    List<BooleanOutput> outputs = BooleanEngine.ComputeOutputs(
                        targets, tools, options.NeedsLines ? ReadCurves(_document) : null,
                        options, out string note);

                    IList<GeometryObject> previewObjects =
                        BooleanEngine.ComputePreviewGeometry(outputs);

                    ModelPreview.Show(app, previewObjects, ui);

                    // Counts solids across all outputs. Two outputs with 1 and 3 solids give "4
                    // results"; zero gives the no-overlap status and an empty count.
                    int combined = 0;
                    foreach (BooleanOutput o in outputs) { combined += o.Solids.Count; }
                    string status = combined == 0 ? "No overlap between those elements."
                        : "Preview shown — no model change until Apply.";
                    if (!string.IsNullOrEmpty(note)) { status += "  " + note; }
                    if (ModelPreview.Truncated) { status += ModelPreview.TruncationNotice; }
                    string count = combined == 0 ? string.Empty
                        : combined + (combined == 1 ? " result" : " results");
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        ui.SetPreviewStatus(status);
                        ui.SetResultCount(count);
                    });
                }
                catch (Exception ex)
                {
                    Exception exception = ex;
                    ModelessToolHost.OnUi(ui, () => ui.SetPreviewStatus(
                        "Preview unavailable: " + exception.Message));
                }
            }))
            {
                // The request was not taken, so no preview was computed.
                ui.SetPreviewStatus("Preview unavailable.");
            }
        }

        /// <summary>
        /// Validation runs before the Busy check, so a problem is still reported while an earlier
        /// apply is running.
        /// </summary>
        static void ApplyModeless(BooleanToolUI ui)
        {
            BooleanOptions options = ui.BuildOptions();
            if (!Validate(ui, options, out string problem))
            {
                ModernMessageBox.Show(problem, "Pixy Tools", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            List<Element> targets = new List<Element>(ui.Targets);
            List<Element> tools = new List<Element>(ui.Tools);
            // Blocks a second Apply while one is pending or in progress; each path below clears
            // Busy when it ends.
            if (ui.Busy) { return; }
            ui.SetBusy(true);

            // Deleting the originals is confirmed first, without losing the picks
            // over a declined prompt.
            if (!options.KeepOriginals)
            {
                // The elements that deleting the originals would remove: always the targets, plus
                // the cutters when the options use them.
                List<Element> consumed = new List<Element>(targets);
                if (options.NeedsToolElements) { consumed.AddRange(tools); }
                if (!ToolManager.RunInRevitContext(app =>
                {
                    Document checkDoc = app.ActiveUIDocument?.Document;
                    // Rechecks the window and document, and that every element to be deleted is
                    // still valid and belongs to this document, before describing losses.
                    if (_window != ui || checkDoc?.Equals(_document) != true
                        || consumed.Any(e => e?.IsValidObject != true || !e.Document.Equals(checkDoc)))
                    {
                        ui.SetBusy(false);
                        ui.SetPreviewStatus("The selection changed before applying — re-pick and apply again.");
                        return;
                    }
                    // An empty description means nothing else would be lost, and then no prompt is
                    // shown.
                    string losses = BooleanEngine.DescribeLosses(checkDoc, consumed);
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        // Declining clears Busy and keeps the picks; accepting calls Commit from
                        // the window's thread, which queues a second Revit request.
                        if (!string.IsNullOrEmpty(losses) && ModernMessageBox.Show(
                                "Deleting the originals will also remove "
                                + losses + " These references will be deleted. Continue?",
                                "Pixy Tools",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        {
                            ui.SetBusy(false);
                            return;
                        }
                        Commit(ui, options, targets, tools);
                    });
                }))
                {
                    ui.SetBusy(false);
                    Resurface(ui);
                }
                // Returns so Commit is only reached from the confirmation callback, never twice.
                return;
            }
            Commit(ui, options, targets, tools);
        }
        /// <summary>
        /// Sets Busy again, because this can be reached from the confirmation path after the
        /// prompt.
        /// </summary>
        static void Commit(BooleanToolUI ui, BooleanOptions options,
                           List<Element> targets, List<Element> tools)
        {
            ui.SetBusy(true);
            if (!ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // The window closed or the document changed while queued, so only Busy is
                    // cleared.
                    if (_window != ui || doc?.Equals(_document) != true)
                    {
                        ModelessToolHost.OnUi(ui, () => ui.SetBusy(false));
                        return;
                    }
                    List<BooleanOutput> outputs = BooleanEngine.ComputeOutputs(targets, tools,
                        options.NeedsLines ? ReadCurves(_document) : null, options, out string note);
                    // Nothing to build, so no transaction is opened and the user is told, with the
                    // engine's note when there is one.
                    if (outputs.Count == 0)
                    {
                        ModelessToolHost.OnUi(ui, () =>
                        {
                            ui.SetBusy(false);
                            ModernMessageBox.Show(
                                "No combination of those elements had any solid geometry. Origin corrections and "
                                + "visibility changes were not applied." + (string.IsNullOrEmpty(note) ? "" : "\n\n" + note),
                                "Pixy Tools", MessageBoxButton.OK, MessageBoxImage.Information);
                        });
                        return;
                    }

                    // Timed from here through the apply and the record; "0.#" shows 2.34 s as
                    // "2.3".
                    Stopwatch clock = Stopwatch.StartNew();
                    // Begun before the transaction and passed to Apply, which records what it
                    // creates into it.
                    BimRun artifacts = BimRun.Begin(doc, BimTool.Boolean);
                    BooleanResult result;
                    using (Transaction trans = new Transaction(doc, "Pixy Tools"))
                    {
                        trans.Start();
                        result = BooleanEngine.Apply(doc, outputs, targets, tools, options, artifacts);
                        // Nothing created means nothing to keep, so the transaction is rolled back
                        // and no record is written.
                        if (result.ElementsCreated > 0)
                        {
                            // Write what the run recorded, verify it, and only then
                            // commit — one transaction, so a failed record rolls the
                            // Booleans back too.
                            BimRunReport record = artifacts?.Commit();
                            // Every created element must have a written record: three created but
                            // two written throws, and the catch below shows the message as an
                            // error.
                            if (record != null
                                && (record.Failed != 0 || record.Written != result.Created.Count))
                            {
                                throw new InvalidOperationException(
                                    "BIM metadata could not be completed and verified ("
                                    + (record.Issues.Count > 0 ? record.Issues[0] : "unknown error")
                                    + "); the Boolean result was not committed.");
                            }
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                throw new InvalidOperationException(
                                    "The Boolean result could not be committed.");
                            }
                        }
                        else { trans.RollBack(); }
                    }
                    // Notification happens only after a successful commit.
                    if (result.ElementsCreated > 0) { artifacts?.NotifyIfNeeded(); }

                    // The preview is cleared whatever the outcome; clearing errors are ignored.
                    try { ModelPreview.Clear(app, ui); } catch { }
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        ui.SetBusy(false);
                        if (result.ElementsCreated > 0)
                        {
                            // The status reads, for example, "Combined 2 elements.  3 target(s);
                            // originals kept; 1.2 s." followed by any note, failure count or last
                            // error.
                            List<string> notes = new List<string>();
                            notes.Add(targets.Count + " target(s); "
                                + (options.KeepOriginals ? "originals kept" : "originals deleted")
                                + "; " + clock.Elapsed.TotalSeconds.ToString("0.#") + " s.");
                            List<string> tail = notes;
                            if (!string.IsNullOrEmpty(note)) { tail.Add(note); }
                            if (result.OperationsFailed > 0) { tail.Add(result.OperationsFailed + " element(s) had no valid combined solid."); }
                            if (!string.IsNullOrEmpty(result.LastError)) { tail.Add(result.LastError); }
                            ui.SetPreviewStatus("Combined " + result.ElementsCreated + (result.ElementsCreated == 1 ? " element." : " elements.")
                                + (tail.Count > 0 ? "  " + string.Join("  ", tail) : string.Empty));
                            if (!options.KeepOriginals)
                            {
                                // They are gone; keeping the pick lists would invite Apply
                                // again on deleted ids.
                                ui.ApplyPickedTargets(new List<Element>());
                                ui.ApplyPickedTools(new List<Element>());
                            }
                        }
                        else
                        {
                            // Reached after a rollback; the engine's last error, if any, is added
                            // as the reason.
                            string why = string.IsNullOrEmpty(result.LastError) ? string.Empty
                                : " Reason: " + result.LastError;
                            ModernMessageBox.Show(
                                "No combination of those elements had any solid geometry. Origin corrections "
                                + "and visibility changes were not applied." + why,
                                "Pixy Tools", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Exception exception = ex;
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        ui.SetBusy(false);
                        ModernMessageBox.Show("Could not apply Booleans: " + exception.Message,
                            "Pixy Tools", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
            }))
            {
                // The request was not taken, so Busy is cleared and the window brought back.
                ui.SetBusy(false);
                Resurface(ui);
            }
        }
        /// <summary>Reads the picked cutting lines; one that can no longer be read
        /// stops the operation.</summary>
        static List<Curve> ReadCurves(Document doc)
        {
            // Resolves ids in pick order; the first unreadable one throws, so the whole call fails
            // rather than returning fewer curves. No ids give an empty list.
            return _lineIds.Select(id =>
            {
                Curve curve = (doc.GetElement(id) as CurveElement)?.GeometryCurve;
                if (curve == null)
                {
                    throw new InvalidOperationException(
                        "Cutting line " + id + " could not be read; it may have been deleted.");
                }
                return curve;
            }).ToList();
        }
        /// <summary>
        /// Builds the window, wires its requests to the handlers above, and hands ownership to
        /// Revit through ModelessToolHost.
        /// </summary>
        static void ExecuteInternal(UIDocument uidoc, Document doc)
        {
            // A window already open on this document is brought back; otherwise it
            // is replaced rather than reused.
            if (_document?.IsValidObject == true && _document.Equals(doc) && ModelessToolHost.TryResurface(_window))
            {
                return;
            }
            // Closing the old window runs its Closed handler, which clears _window and _lineIds;
            // _window is set to the new window only after all wiring.
            _window?.Close();
            _document = doc;
            BooleanToolUI ui = new BooleanToolUI();

            // One method serves both lists, and the flag chooses whether the pick fills the
            // targets or the cutters.
            ui.RequestPickTargets = () => PickElementsModeless(ui, true);
            ui.RequestPickTools = () => PickElementsModeless(ui, false);
            ui.RequestPickLines = () => PickLinesModeless(ui);

            ui.RequestPreview = () => RefreshPreviewModeless(ui);
            ui.RequestApply = () => ApplyModeless(ui);
            // Resets shared state and clears the preview, so a later window starts with no cutting
            // lines.
            ui.Closed += (a, _) =>
            {
                _window = null;
                _lineIds = new List<ElementId>();
                ToolManager.RunInRevitContext(app => { try { ModelPreview.Clear(app, ui); } catch { } });
            };
            ModelessToolHost.OwnByRevit(ui, () => doc);
            _window = ui;
            ui.Show();
        }
        /// <summary>Pick target elements OR cutters, one or many in a row. Applied to
        /// the window on its own, so the Boolean panel stays open.</summary>
        static void PickElementsModeless(BooleanToolUI ui, bool asTargets)
        {
            // Hidden so the user can pick in the model; shown again once picking ends.
            ui.Hide();
            if (!ToolManager.RunInRevitContext(app =>
            {
                // Assigned on success only — a cancelled pick, a closed window or a
                // document mismatch must not overwrite an existing pick with an empty list.
                List<Element> picked = null;
                try
                {
                    UIDocument uiDoc = app.ActiveUIDocument;
                    Document activeDoc = uiDoc?.Document;
                    if (_window == ui && activeDoc != null && activeDoc.Equals(_document))
                    {
                        // No filter is used, so any element can be picked; only the prompt differs
                        // between targets and cutters.
                        IList<Reference> refs = uiDoc.Selection.PickObjects(
                            ObjectType.Element, asTargets ? "Pick the targets — the winner for Cut" : "Pick the cutters");
                        // References that do not resolve are dropped. Finishing with nothing
                        // picked gives an empty list, which does replace the current pick.
                        picked = refs.Select(r => activeDoc.GetElement(r)).Where(e => e != null).ToList();
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* keep current pick */ }
                finally
                {
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        // A null value leaves the window's current list untouched; the window is
                        // shown and activated either way.
                        if (picked != null)
                        {
                            if (asTargets) { ui.ApplyPickedTargets(picked); }
                            else { ui.ApplyPickedTools(picked); }
                        }
                        if (!ui.IsVisible) { ui.Show(); }
                        ui.Activate();
                    });
                }
            }))
            {
                // The request was not taken, so no pick happened and the window is brought back
                // with the warning.
                Resurface(ui);
            }
        }

    }
}
