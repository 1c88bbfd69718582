/*
 * Holds the small worker objects that carry state into code run with a Revit UIApplication, plus
 * one async entry point that plays a tool animation. Each class keeps the values a job needs in
 * public fields and exposes its job as a method, so callers fill the fields first and then hand
 * the method over. Edits take two steps: BeginEditWork plans an edit and parks it in the shared
 * EditPlans map under EditGate. ApplyEditWork later applies one such plan in a single transaction
 * and registers an undo run. The view and sheet classes supply predicates for filtering and name
 * matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;
using Tortabex.Pet.Execution;
using Tortabex.Pet.ToolSettings;

namespace Tortabex.Pet;

internal sealed partial class PetHostInspection : ICompanionHostInspection, ICompanionProjectAnalysis, ICompanionProjectInventory, ICompanionToolLifecycle, ICompanionToolSettings, ICompanionSettingsHistory, ICompanionActivity, ICompanionExecution, ICompanionSelection, ICompanionExecutionAvailability, ICompanionExecutionProgress, ICompanionScheduleStudio, ICompanionSettingsCatalogue, ICompanionToolInputs, ICompanionToolFaceInputs, ICompanionToolAnimation,
    ICompanionProjectQuery, ICompanionProjectEdit, ICompanionViewImage
{
    private sealed partial class DuplicateValuesScope
    {
        public Document doc;

        /// <summary>The text two elements of one category must not share: a room's number, else the Mark.</summary>
        private static string DuplicateKeyText(Element e)
            => e is Autodesk.Revit.DB.Architecture.Room room ? room.Number : e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();

        /// <summary>The finding written to the pet's log, between its two framing words.</summary>
        private static void LogFinding(string left, string right, string text) => PetLog(left + text + right);

        /// <summary>
        /// Counts groups of model elements that share a key text within one category and lists the
        /// largest ten. Three walls with Mark "A1" make one group of count 3. A door also marked
        /// "A1" falls in a separate Doors group of one, which is dropped. Elements with a null,
        /// empty or whitespace key are skipped.
        /// </summary>
        internal JsonNode CountDuplicateValues()
        {
            // Grouping uses the category's display name and the exact key text, so keys differing
            // only in case or spacing form separate groups.
            List<IGrouping<(string UiCategory, string Value), (Element Element, string Text)>> list = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model)
                .Select(e => (Element: e, Text: DuplicateKeyText(e)))
                .Where(x => !string.IsNullOrWhiteSpace(x.Text))
                .GroupBy(x => (UiCategory: x.Element.Category.Name, Value: x.Text))
                .Where(g => g.Count() > 1)
                .OrderByDescending(g => g.Count())
                .ToList();
            // Only writes to the log when at least one duplicate group exists.
            if (list.Count > 0)
            {
                string left = bva.epy.bSR();
                string right = bva.epy.Mr();
                LogFinding(left, right, $"{list.Count}{bva.epy.bSr()}");
            }

            // The first field holds the total number of groups, while the array is capped at ten,
            // so the two can differ.
            return new JsonObject
            {
                [bva.epy.bSS()] = list.Count,
                [bva.epy.brd()] = new JsonArray(list.Take(10).Select(g => (JsonNode)new JsonObject
                {
                    [bva.epy.HP()] = g.Key.UiCategory,
                    [bva.epy.BQf()] = g.Key.Value,
                    [bva.epy.BpK()] = g.Count()
                }).ToArray())
            };
        }
    }

    private sealed class SheetViewsFilter
    {
        public ViewType[] sheetable;

        public HashSet<ElementId> placed;

        /// <summary>
        /// View templates never count, even when their view type is in the sheetable list.
        /// </summary>
        internal bool IsSheetable(View v)
        {
            return !v.IsTemplate && sheetable.Contains(v.ViewType);
        }

        internal bool IsUnplaced(View v)
        {
            return !placed.Contains(v.Id);
        }
    }

    /// <summary>
    /// Carries one job to a point where it runs with the UIApplication and reports back through a
    /// TaskCompletionSource, which lets the caller await it.
    /// </summary>
    private sealed class RevitThreadWork<T>
    {
        public CancellationToken cancel;

        public TaskCompletionSource<T> result;

        public bool started;

        public Func<UIApplication, T> work;

        internal void Run(UIApplication app)
        {
            // A token cancelled before the job starts cancels the task and skips the work; once
            // started has been set, cancellation no longer stops it.
            if (cancel.IsCancellationRequested)
            {
                result.TrySetCanceled();
                return;
            }
            started = true;
            try
            {
                // Any exception from the work faults the task instead of escaping Run. Because the
                // Try methods are used, a task that is already completed stays as it was.
                result.TrySetResult(work(app));
            }
            catch (Exception exception)
            {
                result.TrySetException(exception);
            }
        }
    }

    private sealed class NavigateWork
    {
        public JsonObject request;

        public CancellationToken cancel;

        /// <summary>
        /// A null request is treated as an empty navigation object.
        /// </summary>
        internal CapabilityResult Run(UIApplication app)
        {
            try
            {
                JsonObject navigation = request;
                if (navigation == null)
                {
                    navigation = new JsonObject();
                }

                return Navigate(app, navigation, cancel);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                PetLog(bva.epy.bSt() + ex);
                return Failed(bva.epy.bSU() + ex.Message);
            }
        }
    }

    private sealed class ReadProjectScope
    {
        public JsonObject r;

        public string measure;

        public Document doc;

        internal string Field(string k)
        {
            return Str(r[k]);
        }

        /// <summary>
        /// Elements with no measured value are paired with 0 rather than dropped.
        /// </summary>
        internal (Element, double) WithMeasure(Element e)
        {
            return (e, Measure(e, measure).GetValueOrDefault());
        }

        internal JsonNode Describe(Element e)
        {
            JsonObject obj = new JsonObject
            {
                [bva.epy.Bpq()] = Id(e)
            };
            // A room is shown as its number, a separator and its name parameter; any other element
            // is shown by its Name.
            obj[bva.epy.Ho()] = e is Autodesk.Revit.DB.Architecture.Room room
                ? room.Number + bva.epy.CY() + room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()
                : e.Name;
            obj[bva.epy.Hq()] = TypeName(e, doc);
            return obj;
        }
    }

    private sealed class ViewNameMatch
    {
        public HashSet<string> typeWords;

        public ViewType? kind;

        public string core;

        public string want;

        internal bool IsNotTypeWord(string w)
        {
            return !typeWords.Contains(w);
        }

        /// <summary>
        /// Returns false whenever no kind was set, even for views whose type is the enum's default
        /// value.
        /// </summary>
        internal bool IsKind(View v)
        {
            ViewType viewType = v.ViewType;
            ViewType? wanted = kind;
            return viewType == wanted.GetValueOrDefault() && wanted.HasValue;
        }

        /// <summary>
        /// Matches on the normalized view name, or for a sheet also on its normalized sheet number.
        /// </summary>
        internal bool IsCore(View v)
        {
            if (!(Norm(v.Name) == core))
            {
                return v is ViewSheet viewSheet && Norm(viewSheet.SheetNumber) == core;
            }

            return true;
        }

        internal bool StartsWithCore(View v)
        {
            if (!Norm(v.Name).StartsWith(core + bva.epy.CY(), StringComparison.Ordinal))
            {
                return Norm(v.Name).StartsWith(core, StringComparison.Ordinal);
            }

            return true;
        }

        internal bool IsCoreSheet(View v)
        {
            if (!(Norm(v.Name) == core))
            {
                return v is ViewSheet viewSheet && Norm(viewSheet.SheetNumber) == core;
            }

            return true;
        }

        internal bool NameEquals(View v)
        {
            return Norm(v.Name) == want;
        }

        internal bool SheetContains(View v)
        {
            if (v is ViewSheet viewSheet)
            {
                return Norm(viewSheet.SheetNumber + bva.epy.CY() + viewSheet.Name).Contains(want);
            }

            return false;
        }

        internal bool NameContains(View v)
        {
            return Norm(v.Name).Contains(want);
        }

        /// <summary>
        /// Splitting on single spaces turns doubled spaces into empty words, and an empty word
        /// matches any view.
        /// </summary>
        internal bool HasAllWords(View v)
        {
            var words = new ViewWords
            {
                v = v
            };
            return want.Split(' ').All(words.HasWord);
        }
    }

    private sealed class ViewWords
    {
        public View v;

        internal bool HasWord(string w)
        {
            // Searches the view type name and the view name together, so a word can match either
            // one.
            return Norm(v.ViewType.ToString() + bva.epy.CY() + v.Name).Contains(w);
        }
    }

    private sealed class BeginEditWork
    {
        public JsonObject request;

        public CancellationToken cancel;

        /// <summary>
        /// Runs the access check and requires an active document before any planning, throwing
        /// CapabilityBlockedException when either is missing.
        /// </summary>
        internal CapabilityPreparation Prepare(UIApplication app)
        {
            if (!PixyTrialGate.HasActiveAccess(true))
            {
                throw new CapabilityBlockedException(bva.epy.bSu());
            }

            UIDocument uiDoc = app.ActiveUIDocument ?? throw new CapabilityBlockedException(bva.epy.BpG());
            JsonObject editRequest = request;
            if (editRequest == null)
            {
                editRequest = new JsonObject();
            }

            (string verdict, EditPlan plan) tuple = PlanEdit(uiDoc, editRequest, cancel);
            string verdict = tuple.verdict;
            EditPlan plan = tuple.plan;
            // Plans at or above MaxCompared get a size note added to the verdict, unless the
            // verdict already contains the marker text checked here.
            if (plan.Size >= MaxCompared && !verdict.Contains(bva.epy.bSV(), StringComparison.Ordinal))
            {
                verdict = verdict + $"{bva.epy.bSv()}{plan.Size}{bva.epy.bSW()}";
            }

            plan.Id = NewId(bva.epy.bSw());
            plan.Doc = uiDoc.Document;
            lock (EditGate)
            {
                // Plans older than 20 minutes are purged on each new plan, under the same lock
                // that guards the map, so an id handed out earlier can expire before it is
                // applied.
                List<string> list = EditPlans.Where(p => DateTime.UtcNow - p.Value.Created > TimeSpan.FromMinutes(20.0)).Select(p => p.Key).ToList();
                foreach (string expired in list)
                {
                    EditPlans.Remove(expired);
                }

                EditPlans[plan.Id] = plan;
            }

            return new CapabilityPreparation(new JsonObject { [bva.epy.BdA()] = plan.Id }, verdict);
        }
    }

    private sealed class ApplyEditWork
    {
        public EditPlan plan;

        /// <summary>
        /// Applies a stored plan only to the document it was planned against, and only when no
        /// transaction is open there and the document is writable.
        /// </summary>
        internal CapabilityResult Apply(UIApplication app)
        {
            var undo = new EditRevert();
            if (!PixyTrialGate.HasActiveAccess(true))
            {
                return Failed(bva.epy.bSX());
            }

            Document doc = app.ActiveUIDocument?.Document;
            if (doc is null || !doc.Equals(plan.Doc))
            {
                return Failed(bva.epy.bSx());
            }

            if (doc.IsReadOnly || doc.IsModifiable)
            {
                return Failed(bva.epy.bSY());
            }

            undo.log = new UndoLog();
            string text;
            using (Transaction transaction = new Transaction(doc, bva.epy.Buf() + plan.Title))
            {
                // Excel-style write: keep the successful cells, skip only the refused ones.
                FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
                // Failures raised during commit go to WarningSwallower, which records them in the
                // undo log, so refused cells are listed as warnings rather than aborting the whole
                // write.
                failureHandlingOptions.SetFailuresPreprocessor(new WarningSwallower(undo.log));
                transaction.SetFailureHandlingOptions(failureHandlingOptions);
                transaction.Start();
                try
                {
                    text = plan.Apply(doc, undo.log);
                }
                catch (Exception ex)
                {
                    transaction.RollBack();
                    return Failed(bva.epy.bSy() + ex.Message + bva.epy.bSZ());
                }

                // A plan that changed nothing is rolled back and reported as failed, together with
                // the plan's own text.
                if (undo.log.Changed == 0)
                {
                    transaction.RollBack();
                    return Failed(text + bva.epy.bSz());
                }

                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    return Failed(bva.epy.bsA());
                }
            }

            undo.title = plan.Title;
            // The run is registered with the document, the ids of created elements and the undo
            // log's revert, so the Undo action returned below can later reverse exactly this edit.
            string runId = Tortabex.Pet.Execution.PixyExecution.RegisterEditRun(undo.title, doc, undo.Revert, undo.log.Created);
            TortabexActivity.Record(bva.epy.BWP(), bva.epy.bsa() + undo.title + bva.epy.hS() + undo.log.Changed + bva.epy.bsB());
            string reply = text;
            if (undo.log.Warnings.Count > 0)
            {
                // The reply reports the full warning count but quotes at most three distinct
                // warnings.
                reply = reply + $"{bva.epy.bsb()}{undo.log.Warnings.Count}{bva.epy.bsC()}" + string.Join(bva.epy.Dr(), undo.log.Warnings.Distinct().Take(3)) + bva.epy.aD();
            }

            JsonObject structuredContent = new JsonObject
            {
                [bva.epy.bsc()] = undo.log.Changed,
                [bva.epy.bsD()] = undo.log.Created.Count,
                [bva.epy.bsd()] = runId,
                [bva.epy.BQJ()] = undo.log.Warnings.Count
            };
            return Done(reply + bva.epy.bsE(), structuredContent, new[] {
                new CompanionAction(bva.epy.bse(), bva.epy.bsF(), CompanionActionKind.Undo, runId)
            });
        }
    }

    private sealed class EditRevert
    {
        public UndoLog log;

        public string title;

        internal RevertReport Revert(Document d)
        {
            return log.Revert(d, title);
        }
    }

    /// <summary>
    /// Returns a failed result for tools that cannot animate. It then opens the tool twice: first
    /// to read its runner's blocker text, then to start playback.
    /// </summary>
    public async Task<CapabilityResult?> TryPlayToolAnimationAsync(string toolId, CancellationToken cancel)
    {
        if (!AnimatableTools.Contains(toolId))
            return CapabilityResult.Fail(bva.epy.azm());
        string blocker = await PixyToolSettings.OnOpenTool(toolId, (binder, _) => binder.Runner?.Blocker?.Invoke() ?? bva.epy.cD());
        // A face pick that failed or could not be verified stops the call before playback and is
        // reported with the blocker text.
        var faceResult = await PickSelectedWallsIfMissingAsync(toolId, cancel);
        if (faceResult is not null && (faceResult.Failed || !faceResult.Verified)) return new CapabilityResult(bva.epy.bsf(), blocker + bva.epy.bsG() + faceResult.Message + bva.epy.GL(), false);
        Task<string>? played = null;
        string? opened = await PixyToolSettings.OnOpenTool(toolId, (binder, _) =>
        {
            played = binder.Runner?.PlayAsync();
            // The returned token tells the caller whether a play task was captured, and the code
            // below only reads played when that token is seen.
            return played is null ? bva.epy.bsg() : bva.epy.brp();
        });
        if (opened is null) return CapabilityResult.Fail(bva.epy.bsg());
        if (opened != bva.epy.brp()) return new CapabilityResult(bva.epy.bsf(), opened, false);
        // Wait out the streaming before we leave, so the REPLY can honestly say the animation has
        // finished.
        var done = await Task.WhenAny(played!, Task.Delay(TimeSpan.FromSeconds(45), cancel));
        if (!ReferenceEquals(done, played)) return new CapabilityResult(bva.epy.BPG(), bva.epy.bsH(), false);
        string? outcome = await played!;
        // An outcome with the first prefix is a verified refusal, and its reason is the text after
        // the first nine characters. An outcome with the second prefix gives its text after eight
        // characters as the failure message. Any other outcome gets a fixed message.
        if (outcome != null && outcome.StartsWith(bva.epy.bMb(), StringComparison.Ordinal))
            return new CapabilityResult(bva.epy.Qg(), bva.epy.bsh() + outcome.Substring(9) + bva.epy.bsI(), true, JsonSerializer.SerializeToNode(new { toolId, reason = outcome.Substring(9), verified = false }));
        return CapabilityResult.Fail(
            outcome?.StartsWith(bva.epy.azM(), StringComparison.Ordinal) == true ? outcome.Substring(8) : bva.epy.bsi());
    }
}
