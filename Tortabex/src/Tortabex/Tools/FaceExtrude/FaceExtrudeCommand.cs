/*
 * Runs a modeless Revit tool in which the user picks faces, previews the solids or curves built
 * from them, and applies them to the model while the window stays open. Execute passes
 * ExecuteInternal to ToolManager, which either brings back the existing window for the same
 * document or opens a new one and wires up its pick, preview, apply and animate requests. Pick,
 * preview and apply do their model work inside ToolManager.RunInRevitContext and send UI updates
 * back through ModelessToolHost.OnUi. The static window, owner document and face list are shared
 * by every request: pick replaces the faces, preview, apply and animate read them, and closing the
 * window resets them. The model-reading jobs first check that the active document is still the
 * owner and that the window is still the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Tortabex.Animation;
using Tortabex.Bim;
using Tortabex.Preview;
namespace Tortabex.Tools.FaceExtrude;

/// <summary>
/// Face Extrude tool. Modeless: Apply keeps the window open.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class FaceExtrudeCommand : IExternalCommand
{
    /// <summary>
    /// The current tool window; the Closed handler sets it back to null.
    /// </summary>
    private static FaceExtrudeUI _window;
    /// <summary>
    /// The document the current window was opened for; jobs compare the active document with it so
    /// that requests from another document are ignored.
    /// </summary>
    private static Document _owner;

    // Faces picked in the current session; read and written from Revit external events.
    private static List<Reference> _faces = new List<Reference>();

    /// <summary>
    /// A missing active document fails at once; otherwise the result follows
    /// ToolManager.ExecuteTool's boolean, and any exception becomes the message with Failed.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc?.Document == null)
            {
                message = pcaC("˯Ⴎᙪʞ䷘ﰓᒡɠ佃增怘䑢࿾噏箏ᗁ");
                return Result.Failed;
            }
            return ToolManager.ExecuteTool(
                pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績Ó"),
                uidoc,
                uidoc.Document,
                ExecuteInternal) ? Result.Succeeded : Result.Failed;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }

    private static void ExecuteInternal(UIDocument uidoc, Document doc)
    {
        // For the same document, an existing window that can be resurfaced is reused; otherwise
        // any old window is closed, and its Closed handler resets the shared state before the new
        // owner is set.
        if (doc.Equals(_owner) && ModelessToolHost.TryResurface(_window))
            return;
        _window?.Close();
        _owner = doc;

        FaceExtrudeUI ui = new FaceExtrudeUI();
        ui.SetDocument(doc);
        // The handlers capture this exact window, so a request from an older window fails the
        // ReferenceEquals check against _window inside the jobs.
        ui.RequestPickFaces = () => PickFacesModeless(ui);
        ui.RequestPreview = () => RefreshPreviewModeless(ui);
        ui.RequestApply = () => ApplyModeless(ui);
        ui.RequestAnimate = () =>
        {
            // The animation receives the list object current at that moment; a later pick assigns
            // a new list rather than changing this one.
            FaceExtrudeAnimation.Open(ui, ui.BuildOptions(), _faces);
        };
        // On close, the window reference and the faces are reset and the preview is removed in the
        // Revit context; a failure while clearing is ignored.
        ui.Closed += (_, __) =>
        {
            _window = null;
            _faces = new List<Reference>();
            ToolManager.RunInRevitContext(app =>
            {
                try { ModelPreview.Clear(app, ui); } catch { }
            });
        };
        ModelessToolHost.OwnByRevit(ui, () => doc);
        _window = ui;
        ui.Show();
    }

    // Modeless pick: Revit's PickObjects needs the API thread, the window keeps the UI thread.
    private static void PickFacesModeless(FaceExtrudeUI ui)
    {
        // Hidden so the user can pick in the model; the finally block, or Resurface if the job
        // cannot be queued, shows it again.
        ui.Hide();
        if (!ToolManager.RunInRevitContext(app =>
            {
                List<Reference> picked = new List<Reference>();
                string message = null;
                try
                {
                    UIDocument uidoc = app.ActiveUIDocument;
                    Document doc = uidoc?.Document;
                    // Only a pick for this session's document and window is taken.
                    if (doc?.Equals(_owner) == true && ReferenceEquals(ui, _window))
                    {
                        IList<Reference> picks = uidoc.Selection.PickObjects(
                            ObjectType.Face,
                            pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績࿾怘㏴৞㷌ჹ褶㙐"));
                        // Picks that resolve to no face are dropped from both the list and the
                        // count; faces that are kept but are not planar are tallied so the message
                        // can note them.
                        int nonPlanar = 0;
                        foreach (Reference reference in picks)
                        {
                            Face face = doc.GetElement(reference)?.GetGeometryObjectFromReference(reference)
                                as Face;
                            if (face == null) continue;
                            picked.Add(reference);
                            if (!(face is PlanarFace)) nonPlanar++;
                        }
                        // Exactly one kept face selects the first text and any higher count the
                        // second; for example, three faces with one curved give the plural text
                        // plus a note with 1.
                        if (picked.Count > 0)
                        {
                            message = picked.Count + (picked.Count == 1
                                ? pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績࿾怘"
        )
                                : pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績࿾怘㜡᲌૿⺝뿰憍蹿㭛"));
                            if (nonPlanar > 0)
                                message += pcaC("JI") + nonPlanar + pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績࿾怘毵__͓禂㪌");
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Exception ex) { message = pcaC("樣﯉䉔捏孖⯪凚椉䰂瘄األﯭ䠥梭㓽㲋斻沀ᩆⷑ둽") + ex.Message; }
                finally
                {
                    // Runs even on a cancelled pick, so the window always comes back.
                    _faces = picked;
                    // A cancelled pick, or a pick for another document or window, leaves picked
                    // empty, so the previous faces are replaced by none and the window shows 0.
                    int count = picked.Count;
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        ui.SetFaceCount(count, message);
                        if (!ui.IsVisible) ui.Show();
                        ui.Activate();
                    });
                }
            }))
        {
            Resurface(ui);   // the API host is gone; bring the window back rather than leave it hidden
        }
    }

    /// <summary>
    /// Used when a Revit job cannot be queued: it shows and focuses the window, then warns the
    /// user.
    /// </summary>
    private static void Resurface(FaceExtrudeUI ui)
    {
        if (!ui.IsVisible) ui.Show();
        ui.Activate();
        ModernMessageBox.Show(pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績߾Ӆ憣鿊篺॒䞗䳜"), pcaC("ᙌˤᲐ㸺㶌Ꙍ罋"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static void RefreshPreviewModeless(FaceExtrudeUI ui)
    {
        // With live preview off, any shown preview is removed and nothing is computed.
        if (!ui.LivePreviewEnabled)
        {
            ToolManager.RunInRevitContext(app =>
            {
                try { ModelPreview.Clear(app, ui); } catch { }
            });
            return;
        }
        // With no faces, the status is set directly on the UI thread and no Revit job is queued.
        if (_faces.Count == 0)
        {
            ui.SetPreviewStatus(pcaC("BlK"));
            ui.SetResultCount(string.Empty);
            return;
        }
        // Options are read on the UI thread before queueing, so the job uses the values as they
        // were at request time.
        FaceExtrudeOptions options = ui.BuildOptions();
        ui.SetPreviewStatus(pcaC("NW"));

        if (!ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // For another document or window, the job returns without touching the status
                    // that was set before queueing.
                    if (doc?.Equals(_owner) != true || !ReferenceEquals(ui, _window)) return;

                    IList<FaceExtrudeOutput> outputs = FaceExtrudeEngine.ComputeOutputs(doc, _faces, options, out string preNote);
                    string status, count;
                    if (options.ExtrudeEnabled)
                    {
                        // Extrude mode previews solids and the other mode previews lines; count
                        // stays empty when nothing was produced, and that empty value selects the
                        // other status text at 187.
                        ModelPreview.Show(app, FaceExtrudeEngine.ComputePreviewGeometry(outputs), ui);
                        int solids = outputs.Sum(o => o.Solids.Count);
                        count = solids == 0 ? string.Empty : solids + (solids == 1 ? pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績߿ګ" )
                            : pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績߿ګ谳᱁݀潮毧"));
                    }
                    else
                    {
                        ModelPreview.ShowLines(app, FaceExtrudeEngine.ComputePreviewCurves(outputs), ui);
                        int curves = outputs.Sum(o => o.Curves.Count);
                        count = curves == 0 ? string.Empty : curves + (curves == 1 ? pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績߾ԑ諁⒥" )
                            : pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績߾ԑ諁⒥ྒྷ"));
                    }
                    status = count == string.Empty ? pcaC("boN") : pcaC("bOp");
                    if (!string.IsNullOrEmpty(preNote)) status += pcaC("CY") + preNote;
                    // Trimmed segments are summed over all outputs; for example, outputs with 2
                    // and 1 trimmed add a note with 3.
                    int trimmed = outputs.Sum(o => o.SegmentsTrimmed);
                    if (trimmed > 0)
                        status += pcaC("CY") + trimmed + pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績߾ԑ諁⒥྅当ᶲ啾ݪ⑃䆂眅鄲是釺憺朵厫碷党醻麸挦轱冁" );
                    // Truncated is read right after Show or ShowLines, so it reflects this
                    // preview.
                    if (ModelPreview.Truncated) status += pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績߾ԑ諁⒥ྒ嵩脺嘧暉䝣瘞⇉쀅ᮔ" );
                    ModelessToolHost.OnUi(ui, () => { ui.SetPreviewStatus(status); ui.SetResultCount(count); });
                }
                catch (Exception ex)
                {
                    // Any failure in computing or showing the preview is reported in the status
                    // line.
                    ModelessToolHost.OnUi(ui, () => ui.SetPreviewStatus(pcaC("᫶賲ጳྜ䟵辕䳿䘑䀖枕抙挝݋⢵೬଀縿醬") + ex.Message));
                }
            }))
        {
            // The job could not be queued; say so instead of leaving the updating status.
            ui.SetPreviewStatus(pcaC("Nw"));
        }
    }

    private static void ApplyModeless(FaceExtrudeUI ui)
    {
        // Without faces, Apply warns and stops before any Revit job is queued.
        if (_faces.Count == 0)
        {
            ModernMessageBox.Show(pcaC("BlK"), pcaC("ᙌˤᲐ㸺㶌Ꙍ罋"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        FaceExtrudeOptions options = ui.BuildOptions();
        // Busy is set before queueing; every path through the job, and the failed-queue branch,
        // clears it again.
        ui.SetBusy(true);

        if (!ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // Only a request for this session's document and window may apply.
                    if (doc?.Equals(_owner) != true || !ReferenceEquals(ui, _window))
                    {
                        ModelessToolHost.OnUi(ui, () => ui.SetBusy(false));
                        return;
                    }
                    IList<FaceExtrudeOutput> outputs = FaceExtrudeEngine.ComputeOutputs(doc, _faces, options, out string note);

                    // No outputs means no transaction is opened; the user sees the engine's note,
                    // if there is one.
                    if (outputs.Count == 0)
                    {
                        ModelessToolHost.OnUi(ui, () =>
                        {
                            ui.SetBusy(false);
                            ModernMessageBox.Show(pcaC("boN") + (string.IsNullOrEmpty(note) ? string.Empty : pcaC("DO") + note),
                                pcaC("ᙌˤᲐ㸺㶌Ꙍ罋"), MessageBoxButton.OK, MessageBoxImage.Information);
                        });
                        return;
                    }

                    // Only extrude mode keeps BIM records; in curve mode run is null, so Commit
                    // and NotifyIfNeeded are skipped.
                    BimRun run = options.ExtrudeEnabled ? BimRun.Begin(doc, BimTool.FaceEditor) : null;
                    FaceExtrudeResult result;
                    using (Transaction tx = new Transaction(doc, pcaC("ᙌˤᲐ㸺㶌Ꙍ罋")))
                    {
                        tx.Start();
                        result = options.ExtrudeEnabled
                            ? FaceExtrudeEngine.Apply(doc, outputs, run, options)
                            : FaceExtrudeEngine.ApplyCurves(doc, outputs);
                        // If nothing was created, the started transaction is rolled back instead
                        // of committed.
                        if (result.ElementsCreated > 0)
                        {
                            // A partial apply (failed segments, or created elements that no longer exist)
                            // must not commit a half-edited model: throwing rolls the entire edit back.
                            bool recovered = result.Created.Any(id => doc.GetElement(id) == null);
                            if (result.SegmentsFailed != 0 || recovered)
                                throw new InvalidOperationException(result.LastError ?? pcaC("boO"));

                            // BIM bookkeeping rides in this same transaction; a mismatch rolls it all back.
                            BimRunReport report = run?.Commit();
                            // For example, 4 elements created but only 3 written makes the check
                            // throw, so nothing is kept.
                            if (report != null && (report.Failed != 0 || report.Written != result.ElementsCreated))
                                throw new InvalidOperationException(pcaC("bOS")
                                    + (report.Issues.Count > 0 ? pcaC("di") + report.Issues[0] : pcaC("aD"))
                                    + pcaC("boo"));

                            // A commit that does not end as Committed also throws, which sends it
                            // to the error message in the catch.
                            if (tx.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException(pcaC("boP"));
                        }
                        else
                        {
                            tx.RollBack();
                        }
                    }
                    // This is reached with created elements only after a successful commit,
                    // because every other outcome threw.
                    if (result.ElementsCreated > 0) run?.NotifyIfNeeded();

                    string made = options.ExtrudeEnabled ? pcaC("gw") : pcaC("bop");
                    // The preview is cleared after any apply that finished, and errors while
                    // clearing are ignored.
                    try { ModelPreview.Clear(app, ui); } catch { }
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        // The window stays open for the next round.
                        ui.SetBusy(false);
                        // With elements created, the status shows the count, the kind made, a
                        // singular or plural suffix chosen by count == 1, and any note or error
                        // joined after it.
                        if (result.ElementsCreated > 0)
                        {
                            List<string> parts = new List<string>();
                            if (!string.IsNullOrEmpty(note)) parts.Add(note);
                            if (result.SegmentsFailed > 0) parts.Add(result.SegmentsFailed + pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績ݪ􏈱킣⭴ʩ澜讙䫻뛂"));
                            if (!string.IsNullOrEmpty(result.LastError)) parts.Add(result.LastError);
                            ui.SetPreviewStatus(pcaC("amj")
                                + result.ElementsCreated + pcaC("CY") + made
                                + (result.ElementsCreated == 1 ? pcaC("aD") : pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績۝㜡԰"))
                                + (parts.Count > 0 ? pcaC("CY") + string.Join(pcaC("CY"), parts) : string.Empty));
                        }
                        else
                        {
                            // When nothing was created, the warning adds LastError only if it has
                            // text.
                            string detail = string.IsNullOrEmpty(result.LastError) ? string.Empty : pcaC("DO") + result.LastError;
                            ModernMessageBox.Show(pcaC("ᙌˤᲐ㸺㶌Ꙍ罋䀸⬈莸堔䔬忬᫦啴졅遗Ⴙ䉄䗠㜭謪䞎㚱㣯౨⏼績ܽ骐毻敲㮒涯㧌錯䜽슰⸗⏻磽捰ॡ侤澘❈༘ß") + detail,
                                pcaC("ᙌˤᲐ㸺㶌Ꙍ罋"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Exceptions, including the deliberate rollback throws above, clear the busy
                    // state and are shown as an error.
                    ModelessToolHost.OnUi(ui, () =>
                    {
                        ui.SetBusy(false);
                        ModernMessageBox.Show(pcaC("abI") + ex.Message, pcaC("ᙌˤᲐ㸺㶌Ꙍ罋"), MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
            }))
        {
            // The API host is gone; don't strand the Apply button busy.
            ui.SetBusy(false);
            Resurface(ui);
        }
    }

    // The hidden string table's lookup: its text is not in the repo, so a key stands for itself.
    private static string pcaC(string key) => key;
}
