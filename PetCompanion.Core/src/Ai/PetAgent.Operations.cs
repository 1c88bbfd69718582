using System.Text.Json.Nodes;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Ai;

/// <summary>
/// Fulfils an accepted task's operations one at a time, in sequence. Each capability callback is a
/// Dispatcher thunk the caller supplies. Every operation checks that the project still matches, opens
/// its window through the one-action layer, performs it, and reports an observed receipt. The tool
/// verifies the write by reading back the value it applied.
///
/// The agent is a small loop over fixed tools, not a model that decides everything itself: routing
/// stays deterministic, and the model only keeps NAVIGATION choices (which tool a view or setting
/// belongs to) that deterministic rules cannot cover broadly.
/// </summary>
public sealed partial class PetAgent
{
    /// <summary>
    /// Operations run in order because a later one can depend on an earlier receipt — an earlier
    /// window must be waited for, a proposal applied before it is read back — and because every
    /// observation is attributable to the one throughput profiler that is sampling now. Running
    /// model-decided capabilities together invites them to step on each other's selected objects,
    /// focus and progress dialogs, all of which the next operation then inspects.
    /// </summary>
    private async Task<CapabilityResult> RunOperationsAsync(OperationTask task, CancellationToken cancel)
    {
        for (int index = 0; index < task.Steps.Count; index++)
        {
            var step = task.Steps[index];
            // Only pending steps run, so calling this again after an approval or an input resumes
            // at the first unfinished step and skips the ones already done.
            if (step.Status != "pending") continue;
            cancel.ThrowIfCancellationRequested();
            var op = step.Operation;
            // A step is held back when the step named by its After index, or an earlier step on
            // the same tool, is not completed. This applies to every model step and to a window
            // close that follows a model step. Any earlier status other than "completed" (failed,
            // blocked, needs_input, awaiting_approval) keeps it waiting. Only steps before this
            // one are checked, so an After index that points forward never blocks.
            bool blocked = task.Steps.Take(index).Where((s, i) => i == op.After
                || (s.Operation.Tool == op.Tool && (op.Domain == "model"
                    || (op.Domain == "window" && op.Verb == "close" && s.Operation.Domain == "model"))))
                .Any(s => s.Status != "completed");
            if (blocked)
            {
                step.Status = "blocked";
                step.Receipt = CapabilityResult.Fail("Runs after the step above is done.");
                continue;
            }
            step.Status = "running";
            ChatDiagnostics.Current?.Record("operation_started", new { task = task.Id, operation = index, op });
            try
            {
                // The user can delete, rename or add a view using their own controls between
                // operations; the capability map is read once per turn, so ask again rather than
                // matching a plan against a model that no longer exists.
                if (RefreshCapabilities != null) await RefreshCapabilities(cancel).ConfigureAwait(false);
                // Before every operation on a tool window: whatever the previous step did may have
                // changed the active project out from under the task. Only a tool window reports the
                // project it addresses — the Pet's own window and the window switcher report the
                // desktop application's active project, which can be empty and would read as "no project".
                // Delete/add too: they target whatever is in the editor, and a deleted or added view
                // changes what every later step must resolve against.
                var selection = op.Domain != "window" && Registry.IsAvailable("inspect_selection")
                    ? await Registry.RequestAsync("inspect_selection", new JsonObject { ["parameters"] = false }, cancel).ConfigureAwait(false)
                    : null;
                // An empty id means no evidence was returned, either because the step is a window
                // step or because inspect_selection is unavailable. In that case the project check
                // below is skipped rather than failed.
                string document = selection?.Evidence?["document_id"]?.ToString() ?? "";
                // The check only applies once the task has recorded a project. An unrecorded task
                // adopts the first id it observes on the next line.
                if (op.Domain != "window" && task.Document.Length > 0 && document != task.Document)
                {
                    step.Receipt = new CapabilityResult("stale", "The active project changed. Prepare a new task for the current project.");
                    step.Status = "stale";
                    // This is a break, not a continue: every later step is left pending, because
                    // all of them were planned against the old project.
                    break;
                }
                if (document.Length > 0) task.Document = document;
                // A capability aborts when its exact window is not already behind the pet, so bringing
                // the tool forward first is the task's responsibility and belongs in its receipt — not a
                // second message for the user to seek out. open_tool presents through the same recovery
                // path guided navigation uses: from a dialog it cycles back to the owner and normalises
                // geometry if the tool is off screen or collapsed, rather than raising the current
                // window — which could be a modal in front of it.
                if (op.Domain != "window")
                {
                    var mapResult = await Registry.RequestAsync("open_tool_state", new JsonObject(), cancel).ConfigureAwait(false);
                    // A missing or malformed tools array, or a missing window_visible flag, counts
                    // as not visible, so the tool is opened again.
                    bool visible = mapResult.Evidence?["tools"] is JsonArray map && map.OfType<JsonObject>()
                        .Any(t => t["tool_id"]?.ToString() == op.Tool && (t["window_visible"]?.GetValue<bool>() ?? false));
                    if (!visible)
                    {
                        var opened = await Registry.RequestAsync("ui_open_tool", new JsonObject { ["target"] = op.Tool }, cancel).ConfigureAwait(false);
                        step.Preparations.Add(opened);
                        // The window is up but SHOWN to the USER rather than asked
                        // for data: it still needs input there first, so the step stops
                        // with the tool's own status rather than continuing.
                        if (opened.Failed || !opened.Verified || opened.Status == "interactive_started")
                        {
                            step.Receipt = opened;
                            step.Status = opened.Status;
                            break;
                        }
                        // Opening a tool can register new capabilities, so the map is read again
                        // before CapabilityFor's result is used below.
                        if (RefreshCapabilities != null) await RefreshCapabilities(cancel).ConfigureAwait(false);
                    }
                }
                string capability = CapabilityFor(op);
                // An explicit model change is an exact authored property procedure rather than a
                // settings assignment. It must never fall through to planning and diagnostics
                // capabilities that have different failure and verification contracts.
                if (op.Domain == "settings" && op.Verb == "apply"
                    && op.Field.Length == 0 && !op.ChooseValue && op.Value == null)
                {
                    step.Receipt = await Registry.RequestAsync("settings_apply", new JsonObject { ["tool_id"] = op.Tool, ["values"] = new JsonObject() }, cancel).ConfigureAwait(false);
                }
                // Settings are not this app's job. Read THIS tool's real controls off its
                // window and only change a named setting, so Revit's own dialogs stay Revit's.
                else if (op.Domain == "settings" && op.Verb != "read")
                {
                    var fieldsResult = await Registry.RequestAsync("tool_settings", new JsonObject { ["tool_id"] = op.Tool }, cancel).ConfigureAwait(false);
                    // Both a disallowed settings read and an unreadable settings list end with the
                    // same failure receipt.
                    if (!ToolSettingsAllowed || fieldsResult.Evidence?["settings"] is not JsonArray fields)
                    {
                        step.Receipt = CapabilityResult.Fail("The tool's supported settings could not be read.");
                    }
                    else
                    {
                        // What the tool's panel already says, so the model proposes real edits instead
                        // of echoing the current values or inventing ones the tool won't resolve.
                        string observations = Bounded(AiMessage.Readable(selection?.ToJson() ?? ""), 1200);
                        if (Registry.IsAvailable("tool_inputs"))
                        {
                            // The tool's current input report is appended to the selection text.
                            // Each part is bounded separately, so the combined text is at most
                            // about 1200 + 1 + 1800 characters.
                            string beforeInputs = observations;
                            var inputs = await Registry.RequestAsync("tool_inputs", new JsonObject { ["tool_id"] = op.Tool }, cancel);
                            observations = beforeInputs + "\n" + Bounded(AiMessage.Readable(inputs.ToJson()), 1800);
                        }
                        var requested = fields.OfType<JsonObject>().FirstOrDefault(f => f["key"]?.ToString() == op.Field);
                        if (op.Field.Length > 0 && requested == null)
                        {
                            step.Receipt = new CapabilityResult("unsupported", "This setting is unavailable in the current tool.");
                            step.Status = "failed";
                            // This uses continue rather than break, so later steps that do not
                            // depend on this one still run.
                            continue;
                        }
                        bool booleanToggle = requested?["kind"]?.ToString() == "toggle" &&
                            op.Verb is "open" or "close";
                        JsonNode? explicitValue = booleanToggle
                            ? JsonValue.Create(op.Verb == "open")
                            : op.Value;
                        // A named choice setting with no value and no permission to choose asks
                        // the user instead. Up to six non-empty options become clickable replies.
                        if (op.Field.Length > 0 && explicitValue == null && !op.ChooseValue
                            && requested?["choices"] is JsonArray choices && choices.Count > 0)
                        {
                            string[] options = (requested?["choices"] as JsonArray)?.Select(o => o.ToString()).Where(o => o.Length > 0).Take(6).ToArray() ?? [];
                            string label = requested?["label"]?.ToString() ?? op.Field;
                            step.Receipt = new CapabilityResult("needs_input", "Choose a value for " + label + (options.Length > 0 ? ":" : ".")) { Suggestions = options.Select(o => new ChatSuggestion(o, "set " + label + " to " + o)).ToArray() };
                            step.Status = "needs_input";
                            continue;
                        }
                        JsonObject? plan;
                        if (op.Field.Length > 0 && explicitValue != null)
                        {
                            plan = new JsonObject { [op.Field] = explicitValue.DeepClone() };
                        }
                        else
                        {
                            // A family-settings proposal can change several independent controls, which
                            // is hard for a small local model. Offer exactly one requested factor in
                            // that case; the separate figure controls may be read and changed separately.
                            var offeredFields = op.Field.Length == 0 ? fields : new JsonArray(requested!.DeepClone());
                            plan = await PlanTaskSettingsAsync((IJsonChatModel)_model, op.Instruction, op.Verb == "suggest" ? "suggest" : "apply",
                                op.Tool, offeredFields, observations, Bounded(fieldsResult.Evidence?["notes"]?.ToString(), 1200), cancel).ConfigureAwait(false);
                            // When every proposed key equals what the window already shows, the
                            // proposal changes nothing. A second attempt is made, but only when
                            // the step allows the model to choose values.
                            if (plan != null && plan.Count > 0 && plan.All(p => SameAsWindow(fields, p.Key, p.Value))
                                && op.ChooseValue)
                            {
                                plan = await PlanTaskSettingsAsync((IJsonChatModel)_model, op.Instruction, "apply",
                                    op.Tool, offeredFields, observations,
                                    "The previous proposal only echoed current values. Choose supported changes for the requested alternative, or return empty if no change can be justified.",
                                    cancel).ConfigureAwait(false);
                            }
                        }
                        // Values stated literally in the instruction override the model's values
                        // for the same keys.
                        var explicitValues = ExplicitAssignments(op.Instruction, fields);
                        if (plan != null)
                        {
                            foreach (var value in explicitValues.Where(p => p.Value != null))
                                plan[value.Key] = value.Value?.DeepClone();
                        }
                        if (plan != null)
                        {
                            foreach (string key in plan.Select(p => p.Key).ToArray())
                            {
                                // Only model-chosen numbers are clamped, never values the user
                                // stated, and only when both min and max are numeric and min <=
                                // max. For example, 250 with min 0 and max 100 is set to 100.
                                if (!explicitValues.Any(p => p.Key == key && p.Value != null)
                                    && fields.OfType<JsonObject>().FirstOrDefault(f => f["key"]?.ToString() == key)
                                    is JsonObject metadata
                                    && Number(plan[key]) is double planned && Number(metadata?["min"]) is double min
                                    && Number(metadata?["max"]) is double max && min <= max
                                    && (planned < min || planned > max))
                                {
                                    plan[key] = Math.Clamp(planned, min, max);
                                    ChatDiagnostics.Current?.Record("planned_value_clamped", new { tool = op.Tool, field = key, requested = planned, min, max });
                                }
                            }
                        }
                        // An explicit named change is a bounded request. If the planner enlarges it
                        // with an unrelated control — for example asking only to flip hand of trim to
                        // up must not also change orientation — the plan is dropped rather than
                        // applied. Do not broaden an explicit request.
                        if (plan != null && op.Field.Length > 0
                            && plan.Any(p => p.Key != op.Field))
                        {
                            plan = null;
                        }
                        // A null plan and an empty plan look the same to the user: both produce
                        // one needs_input receipt.
                        if (plan == null || plan.Count == 0)
                        {
                            step.Receipt = new CapabilityResult("needs_input", "No supported values were prepared. Specify the setting or choose one of its supported options.");
                        }
                        else
                        {
                            // Keys containing "bim" are dropped unless the instruction itself
                            // mentions "bim". The match ignores case on both sides.
                            foreach (string kv in plan.Select(p => p.Key).Where(k => k.Contains("bim", StringComparison.OrdinalIgnoreCase)
                                && !op.Instruction.Contains("bim", StringComparison.OrdinalIgnoreCase)).ToArray()) plan.Remove(kv);
                            // The values are staged through settings_suggest first.
                            // settings_apply, sent with empty values, then commits whatever was
                            // staged. This happens only for a verified, non-failed suggestion on a
                            // step whose verb is not "suggest".
                            var suggestion = await Registry.RequestAsync("settings_suggest", new JsonObject { ["tool_id"] = op.Tool, ["values"] = plan.DeepClone() }, cancel).ConfigureAwait(false);
                            step.Receipt = suggestion.Failed || !suggestion.Verified || op.Verb == "suggest" ? suggestion :
                                await Registry.RequestAsync("settings_apply", new JsonObject { ["tool_id"] = op.Tool, ["values"] = new JsonObject() }, cancel).ConfigureAwait(false);
                        }
                    }
                }
                // A placed-object pick is the tool's own interactive picker inside its own window: Revit
                // selects the collection on its canvas and reports back, and Pixy then asks the tool to
                // read what is actually picked and report the figures for the user to place them. No
                // overlay off the tool, never a placement Pixy decided. A pick with no name falls through
                // to the generic path, where the editor pick button opens the same picker.
                // Facade and window choice are automatic when the model identifies them, and the choice
                // is read back from the window. Placed objects still need visual curation inside the
                // owning editor: Pixy can open that editor, but it must not choose the disputed objects.
                else if (op.Domain == "inputs" && op.Verb == "select" && !AutomaticFacePick(op.Tool))
                    step.Receipt = await PickInToolAsync(step, cancel).ConfigureAwait(false);
                else
                {
                    // Some families need the active family editor before their workflow can resolve
                    // geometry. The opener examines the current editor itself, so do not forward a
                    // side or tool-window target that could turn a router error into a second prompt.
                    var request = op.Tool == "schedule-studio" && op.Domain == "model"
                        ? new JsonObject()
                        : op.Domain == "window" ? new JsonObject { ["target"] = op.Tool }
                        : new JsonObject { ["tool_id"] = op.Tool };
                    // Model steps ask the tool to use its current settings with an empty override
                    // set. The animate capability is sent no such fields.
                    if (op.Domain == "model" && capability != "tool_animate") request["values"] = new JsonObject { };
                    if (op.Domain == "model" && capability != "tool_animate") request["current_settings"] = true;
                    // schedule_make always receives an empty request, replacing anything built
                    // above.
                    if (capability == "schedule_make") request = new JsonObject { };
                    if (op.Domain == "inputs" && op.Verb == "select")
                        request["side"] = op.Side is "exterior" or "interior" ? op.Side : "view";
                    step.Receipt = await Registry.RequestAsync(capability, request, cancel).ConfigureAwait(false);
                }

                // Preserve the capability's own private receipt. A hosted prepare operation can only
                // report a facade-index request once the selected command has finished; flattening
                // that to success or ordinary model completion makes a mispromised action look done.
                var receipt = step.Receipt;
                // A receipt's own non-success status is kept rather than collapsed into "failed".
                // Only verified, non-failed receipts count as completed, and that is the status
                // later steps wait on.
                step.Status = receipt.Status == "awaiting_approval" ? "awaiting_approval"
                    : receipt.Verified && !receipt.Failed ? "completed"
                    : receipt.Status is "needs_input" or "blocked" or "unverified" or "cancelled" ? receipt.Status
                    : "failed";
                if (receipt.Status == "awaiting_approval")
                {
                    // A receipt without exactly one button leaves Approval null. SingleOrDefault
                    // throws if there are several, and the catch below then marks the step
                    // unverified.
                    task.Approval = receipt.Buttons?.SingleOrDefault()?.Target;
                    task.Awaiting = index;
                    // The loop stops at the approval. Awaiting records which step to resume once
                    // the approval is given.
                    break;
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                step.Status = "cancelled";
                step.Receipt = new CapabilityResult("cancelled", "This operation was stopped; its final outcome needs inspection.");
                throw;
            }
            catch (Exception ex)
            {
                ChatDiagnostics.Current?.RecordFailure("operation_execute", ex);
                // An unexpected exception does not stop the loop. The step is marked unverified,
                // and later steps are still checked against it.
                step.Status = "unverified";
                step.Receipt = new CapabilityResult("unverified", "The operation stopped before its outcome could be confirmed.");
            }
            finally
            {
                // This runs on every exit path, including a cancellation that is being rethrown.
                ChatDiagnostics.Current?.Record("operation_finished", new { task = task.Id, operation = index, step.Status, step.Receipt });
            }
        }
        return OperationOutcome(task);
    }

    private bool AutomaticFacePick(string tool)
    {
        // Best-effort filter for the automatic multi-face collection path. The capability result,
        // not this filter, is still the source of truth when Revit cannot run a command.
        var items = Registry.Find("tool_pick_faces")?.InputSchema["properties"]?["tool_id"]?["enum"] as JsonArray;
        // A tool counts as automatic only when tool_pick_faces is registered and lists that tool's
        // id in its tool_id enum.
        return items != null && items.Any(n => n?.ToString() == tool);
    }

    // Open the tool in its OWN window and let that tool's picker run exactly where Revit puts it —
    // in the Revit view, because the element pick is Revit's and places nothing in this one. Pixy no
    // longer closes itself and overlays the tool afterwards: Revit's FloorPlacementEditor appears at
    // its remembered on-screen position, far from the overlaid pet, so several modeless pick sessions
    // stacked up out of reach and they could only be ended all at once. Re-opening the tool is an
    // idempotent no-op while its window is visible, so we first ask the tool whether the picks are
    // already there and only proceed when they are not. The follow-up message carries the values
    // the TOOL reported (`picks`), so the single writes afterwards restate real transforms for the
    // user to place, and a decline is a clean stop with nothing moved.
    private async Task<CapabilityResult> PickInToolAsync(OperationStep step, CancellationToken cancel)
    {
        var op = step.Operation;
        string toolName = _knowledge.Tools.Find(op.Tool)?.Name ?? op.Tool;
        bool already = Registry.IsAvailable("tool_inputs");
        CapabilityResult? before = already ? await Registry.RequestAsync("tool_inputs", new JsonObject { ["tool_id"] = op.Tool }, cancel).ConfigureAwait(false) : null;
        // Picks count as already present when tool_inputs returned a verified, non-failed receipt.
        // Its evidence is passed on unchanged.
        already = before is { Verified: true, Failed: false };
        if (already)
        {
            // Already holding picks — carry them to the next operation rather than re-prompting.
            return new CapabilityResult("completed", before!.Message, true, before.Evidence);
        }
        // A step asks the user at most once. On the next run it completes whether or not anything
        // was picked.
        if (step.AskedToPick)
        {
            // Still nothing picked after the user was asked, but the tool honoured its own
            // flag so they may simply have declined — move on.
            return new CapabilityResult("completed",
                "Continuing with what you picked in " + toolName + ".", true);
        }
        step.AskedToPick = true;
        string face = op.Side is "exterior" or "interior" ? "the " + op.Side + " face" : "the face";
        // The "blocked" status makes the outer loop mark later same-tool steps blocked. Running
        // the task again reaches the AskedToPick branch above.
        return new CapabilityResult("blocked",
            $"Pick {face} in the {toolName} window with its own pick button. Pixy can't pick faces for this tool automatically yet.");
    }
}
