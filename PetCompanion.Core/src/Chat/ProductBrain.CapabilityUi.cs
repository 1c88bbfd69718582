/*
 * Turns host JSON observations into readable text and registers each host UI action as a "ui_"
 * capability that calls delegates supplied by the host. It also runs button presses through the
 * capability registry's request and approval steps, and builds JSON schema fragments for element
 * filters. BindCapabilityUi must run before the registered UI capabilities can do anything: it
 * stores the availability check and the executor that their handlers and probes read.
 * UnbindCapabilityUi clears both delegates, so those capabilities then report themselves
 * unavailable. Button replies go through Localize, and then through the local SmartPet's
 * conversation-language pass when there is one. Speech install and transcription also depend on
 * that SmartPet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Chat
{
    public sealed partial class ProductBrain : IPetBrain
    {
        /// <summary>
        /// Chooses a formatter by capability id. Any status other than "observed" returns the
        /// data's non-empty detail when present. Otherwise it returns a fixed message: "No elements
        /// are selected." for status "empty", or the read-failure text for anything else.
        /// </summary>
        private static string ObservationText(string id, JsonNode data)
        {
            if (data?["status"]?.ToString() != "observed")
                return data?["detail"]?.ToString() is { Length: > 0 } detail ? detail
                    : data?["status"]?.ToString() == "empty" ? "No elements are selected."
                    : "The requested data could not be read.";
            // Lists one bullet per returned row with its units. If 50 rows come back while
            // "selected" is 120, it adds a note that only part of the selection is shown.
            if (id == "selection_quantities" && data["elements"] is JsonArray qRows)
                return $"Selected: {data["selected"]}. Showing {qRows.Count} " +
                       $"elements from offset {data["page_offset"]}:\n" +
                       string.Join("\n", qRows.Select(e =>
                           $"• {e?["category"]} — {e?["type"]} (ID {e?["id"]}): area " +
                           $"{WithUnit(e?["area_m2"], "m²")}; length {WithUnit(e?["length_m"], "m")}; " +
                           $"volume {WithUnit(e?["volume_m3"], "m³")}.")) +
                       (qRows.Count < (data["selected"]?.GetValue<int>() ?? 0)
                           ? "\nOnly part of the selection is shown." : "");
            // Adds up to two caveats: one when the scan is flagged incomplete, and one when fewer
            // categories came back than "category_count". The closing sentence says which kinds of
            // content the count leaves out.
            if (id == "project_inventory" && data["categories"] is JsonArray inv)
                return $"{data["project"]} ({data["scope"]}): {data["counted"]} model " +
                       $"instances counted.\n" +
                       string.Join("\n", inv.Select(c =>
                           $"• {c?["Category"]}: {c?["Count"]}")) +
                       (data["incomplete"]?.GetValue<bool>() == true
                           ? "\nThe scan is incomplete; these are partial counts." : "") +
                       (inv.Count < (data["category_count"]?.GetValue<int>() ?? 0)
                           ? $"\nShowing {inv.Count} categories from offset " +
                             $"{data["page_offset"]}; other categories are on separate pages."
                           : "") +
                       "\nElement types, view-specific annotations and linked-document " +
                       "contents are excluded.";
            if (id == "project_query")
            {
                // The level is omitted when absent. For example, category Walls, level L1 and
                // matched 12 give "Walls on L1: 12 matching", and a total is appended only when
                // the data has one.
                var what = $"{data["category"]}{(data["level"] is null ? "" : " on " + data["level"])}" +
                           $": {data["matched"]} matching";
                if (data["total"] is { } tot)
                    what += $", total {data["measure"]} {tot} {data["unit"]}";
                what += ".";
                // All groups, with no cap.
                if (data["groups"] is JsonArray by) what += "\n" + string.Join("\n",
                    by.Select(g =>
                    {
                        // A group's own total is shown in the query's overall unit, because groups
                        // carry no unit of their own.
                        var line = $"• {g?["value"]}: {g?["count"]}";
                        if (g?["total"] is { } t)
                            line += $" ({t} {data["unit"]})";
                        return line;
                    }));
                if (data["incomplete"]?.GetValue<bool>() == true)
                    what += "\nThe scan stopped early; these are lower bounds.";
                return what;
            }
            // An empty findings array gets an explicit all-clear line rather than an empty string.
            if (id == "model_health" && data["findings"] is JsonArray findings)
                return findings.Count == 0 ? "No health issues found by the checks."
                    : string.Join("\n", findings.Select(f =>
                          $"• [{f?["severity"]}] {f?["finding"]}"));
            if (id == "inspect_selection" && data["elements"] is JsonArray elements)
                return $"Selected: {data["count"]}.\n" + string.Join("\n", elements.Select(e =>
                    $"• {e?["Category"]} — {e?["Type"]} (ID {e?["Id"]})"));
            // Reached for any unrecognised id, or when a known id lacks the array its formatter
            // needs.
            return "Read the current host state.";
        }

        /// <summary>
        /// Expects args["values"] to be a JSON object. More than 40 entries, or any entry that is
        /// not a scalar JsonValue, raises ArgumentException. Otherwise each value becomes its
        /// string form under its original key.
        /// </summary>
        private static IReadOnlyDictionary<string, string> Values(JsonObject args)
        {
            var values = (JsonObject)args["values"];
            if (values.Count > 40 || values.Any(p => p.Value is not JsonValue))
                throw new ArgumentException("Use up to 40 scalar setting values.");
            return values.ToDictionary(p => p.Key, p => p.Value!.ToString());
        }

        public void BindCapabilityUi(
            Func<CompanionAction, bool> available,
            Func<CompanionAction, CancellationToken, Task<ChatReply>> execute)
        {
            // Both delegates are read later by each capability's handler and availability probe,
            // so rebinding takes effect without registering again.
            _uiAvailable = available;
            _uiExecutor = execute;
            // Each id below is registered as its own capability: the id becomes "ui_" plus the id
            // with underscores, and its display name is the id with spaces.
            foreach (var id in new[] { "account","settings","support","history","instructions","documentation","show-ribbon","open-tool","close-tool","tour-tool","explain-hover","checkout","suggest-feature","inspect-access","inspect-selection","element-parameters","apply-tool-settings",
                                        "run-plan", "undo-run", "buy-pixels",
                                        "view-plans", "available-plans" })
            {
                // Only run-plan and undo-run count as mutating. They register as ModelOperation
                // with explicit approval, while every other id is Navigation with no approval.
                bool mutating = id is "run-plan" or "undo-run";
                bool navigation = id is "account" or "support" or "settings" or "checkout" or "instructions" or "show-ribbon" or "open-tool" or "tour-tool" or "close-tool" or "explain-hover" or "suggest-feature";
                var schema = CapabilityRegistry.ObjectSchema(("target", "string"));
                // Tool-targeting actions get an enum of reference tools that have a ribbon command
                // or a ribbon path; checkout gets the catalogue product ids. With no Reference loaded the tool list is null and the next branch
                // applies.
                IEnumerable<string> all = id is "instructions" or "documentation" or "show-ribbon" or "open-tool" or "close-tool" or "tour-tool" ? Reference?.Tools.Tools.Where(t => t.RibbonId.Length > 0 || t.RibbonPath.Length > 0).Select(t => t.Id)
                    : id == "checkout" ? CheckoutCatalog.Options.Select(p => p.Id)
                    : null;
                // Tool and checkout actions get an enum of real targets. Most other actions get an
                // enum holding only the empty string, so the model cannot invent a target.
                // suggest-feature, apply-tool-settings, run-plan and undo-run keep a free string
                // target.
                if (all is not null)
                    schema["properties"]!["target"]!["enum"] =
                        new JsonArray(all.Select(t => (JsonNode)t).ToArray());
                else if (id is not ("suggest-feature" or "apply-tool-settings" or "run-plan" or "undo-run"))
                    schema["properties"]!["target"]!["enum"] =
                        new JsonArray(new JsonNode[] { "" });
                // At run time the handler resolves the action from the id, the target and
                // Reference. It fails with a fixed message when nothing resolves or no executor is
                // bound; otherwise it maps the host's reply through UiResult.
                Capabilities.Register(new CapabilityDefinition(UiId(id), id.Replace('-', ' '),
                    mutating ? CapabilityKind.ModelOperation : CapabilityKind.Navigation,
                    schema, mutating, mutating ? CapabilityApproval.Explicit : CapabilityApproval.None, false, !mutating,
                    "Host callback reports verified launch, interactive handoff or an unverified request",
                    "Use the registered application action. Opening checkout never confirms a purchase. Tool opening posts its licensed command and verifies its window, or a reviewed interactive command reaching its user-owned selection step. An interactive handoff ends automation: the user picks and presses Finish or Esc; no model completion is claimed. Closing applies only to registered windows, using their normal close handler. Never infer completion from prose.",
                    navigation)
                    {
                        ToolArgument = id is "open-tool" or "close-tool" or "instructions" or "documentation" or "show-ribbon" or "tour-tool" ? "target" : null,
                    },
                    async (args, ct) => CompanionActions.Resolve(id, args["target"]?.ToString() ?? "", Reference) is { } action && _uiExecutor is { } run
                        ? UiResult(await run(action, ct))
                        : CapabilityResult.Fail("That action isn't available here."),
                    // An action that takes a target can't be asked without one: a bound UI is enough
                    // here, and the view checks the real target when it runs the action.
                    () => _uiAvailable is { } offer && (CompanionActions.Resolve(id, "", Reference) is not { } probe || offer(probe)));
            }
        }

        /// <summary>
        /// Clearing the executor makes every registered UI handler fail, and clearing the
        /// availability delegate makes every probe return false. Approvals held by the registry are
        /// forgotten as well.
        /// </summary>
        public void UnbindCapabilityUi()
        {
            _uiExecutor = null;
            _uiAvailable = null;
            Capabilities.ForgetApprovals();
        }

        /// <summary>
        /// For example, "open-tool" becomes "ui_open_tool"; ExecuteButtonAsync uses the same
        /// mapping to find what BindCapabilityUi registered.
        /// </summary>
        private static string UiId(string id) => "ui_" + id.Replace('-', '_');

        /// <summary>What the host's UI did, as a capability result: the reply's own status and verification where it gives them; else a failed reply fails, anything else is unverified.</summary>
        private static CapabilityResult UiResult(ChatReply reply) =>
            new(reply.ActionStatus ?? (reply.OperationFailed ? "failed" : "unverified"), reply.Text, reply.ActionVerified, null, reply.ActionButtons);

        /// <summary>
        /// CloudRetry buttons return directly and skip the language pass below.
        /// </summary>
        public async Task<ChatReply> ExecuteCapabilityButtonAsync(CompanionAction action, CancellationToken cancel)
        {
            if (action.Kind == CompanionActionKind.CloudRetry)
                return await CloudRetryAsync(action, cancel);
            // Everything the pet says exits through one call, so the conversation language
            // holds regardless of how the answer was produced.
            var reply = await ExecuteButtonAsync(action, cancel);
            // Without a local SmartPet the reply is returned exactly as ExecuteButtonAsync
            // produced it.
            if (_local is not SmartPet sp)
                return reply;
            try
            {
                return await sp.InConversationLanguageAsync(reply, cancel);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // Cancellation propagates only when the caller's own token asked for it; a
                // cancellation from anywhere else falls to the general handler.
                throw;
            }
            catch (Exception e)
            {
                // A failed language pass is recorded and the untranslated reply is still returned,
                // so the button never goes unanswered.
                ChatDiagnostics.Current?.RecordFailure("button_reply_language", e);
                return reply;
            }
        }

        private async Task<ChatReply> ExecuteButtonAsync(CompanionAction action, CancellationToken cancel)
        {
            // Capabilities are refreshed first so that availability and registration reflect the
            // current host state before anything is approved or requested.
            await RefreshCapabilitiesAsync(cancel);
            if (action.Kind == CompanionActionKind.Capability)
            {
                // A Capability-kind button carries an approval token as its target. When the
                // result is waiting on exactly one further button that is the sole pending
                // approval, that token is remembered as the one presented to the user.
                var result = await Capabilities.ApproveAsync(action.Target, cancel);
                if (result.Status == "awaiting_approval" &&
                    result.Buttons is [{ } next] &&
                    Capabilities.IsSolePending(next.Target)) _presentedApproval = next.Target;
                return Localize(result.ToReply());
            }
            // Buttons that no longer pass validation against the current Reference are rejected
            // before any capability is requested.
            if (!CompanionActions.IsValid(action, Reference))
                return Localize(CapabilityResult.Fail("This button is no longer valid.").ToReply());
            // The button string is host/model-facing; host-owned buttons ignore its
            // contents. PurchasePage "checkout" keeps the catalogue product id (model
            // contract); other purchase actions are validated by the same bundled catalogue.
            string target = action.Kind == CompanionActionKind.InspectSelection ||
                (action.Kind == CompanionActionKind.PurchasePage && action.Id != "checkout")
                ? "" : action.Target;
            // The press goes through the same "ui_" capability the model would use. If the result
            // waits on a single confirmation button, that button is approved straight away within
            // this same call.
            var result2 = await Capabilities.RequestAsync(UiId(action.Id),
                new JsonObject { ["target"] = target }, cancel);
            if (result2.Status == "awaiting_approval" &&
                result2.Buttons is [{ } confirmation])
                result2 = await Capabilities.ApproveAsync(confirmation.Target, cancel);
            return Localize(result2.ToReply());
        }

        private static JsonObject Field(string description, string type = "string", params string[] choices)
        {
            // A null type leaves out the "type" key, so the schema accepts any JSON type for that
            // field. Passing choices adds them as an enum.
            var f = new JsonObject { ["description"] = description };
            if (type is not null) f["type"] = type;
            if (choices.Length != 0) f["enum"] = new JsonArray(choices.Select(c => (JsonNode)c).ToArray());
            return f;
        }

        /// <summary>
        /// Builds an object schema that names its required keys but still accepts properties beyond
        /// those listed.
        /// </summary>
        private static JsonObject Lenient(JsonObject properties, params string[] required) => new()
        {
            ["type"] = "object",
            ["additionalProperties"] = true,
            ["properties"] = properties,
            ["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray())
        };

        // One filter vocabulary for both paths; only the parameter/op/value key names
        // differ from the model's argument style and the host's saved key names.
        private static JsonObject TargetFields(bool edit = false)
        {
            // With edit set, the three filter keys become where_parameter, where_op and
            // where_value, so they cannot clash with the setting keys of an edit. Otherwise they
            // are parameter, op and value; the descriptions are the same either way.
            var p = new JsonObject();
            p["category"] = Field("Revit category of the elements, e.g. Walls, Doors, Rooms, Windows, Floors");
            p["level"] = Field("Optional: one level name, whole as the user wrote it, e.g. 'L1 - Block 43' or 'Level 2'; never split it into a level and a room or number");
            p["selection"] = Field("true to use the elements selected in Revit instead of a category", null);
            p["name_contains"] = Field("Optional words the element's name, type, mark, number or comments contain. For a meaning, list what it could be called, separated by |, e.g. lobby|foyer|entrance or wc|toilet|restroom");
            p["near"] = Field("Optional: only elements near something named like this (a room name or number, or an element's name), e.g. core or 101 for 'near the core'; Revit measures the distance");
            p["within"] = Field("With near: how close, e.g. 3 m (default 5 m)", null);
            var pk = edit ? "where_parameter" : "parameter"; p[pk] = Field("Optional filter parameter, e.g. Fire Rating, Height, Comments");
            var ok = edit ? "where_op" : "op"; p[ok] = Field("How the filter compares", "string", "equals", "not_equals", "contains", "missing", "present", "greater", "less");
            var vk = edit ? "where_value" : "value"; p[vk] = Field("Filter value; numbers may carry units like 4 m", null);
            return p;
        }

        /// <summary>
        /// True only when the local companion is a SmartPet whose store reports speech as
        /// installed.
        /// </summary>
        public bool SpeechReady => _local is SmartPet smart && smart.Store.SpeechInstalled;

        /// <summary>
        /// Asks to install speech-to-text through the ordinary approval path.
        /// </summary>
        public async Task<ChatReply> OfferSpeechInstallAsync(CancellationToken cancel)
        {
            // The request goes through the registry with empty arguments. A single pending
            // approval button is tracked exactly as in ExecuteButtonAsync, so a later approval
            // press can match it.
            var result = await Capabilities.RequestAsync("speech_install", new JsonObject(), cancel);
            if (result.Status == "awaiting_approval" &&
                result.Buttons is [{ } awaiting] && Capabilities.IsSolePending(awaiting.Target))
                _presentedApproval = awaiting.Target;
            return result.ToReply();
        }

        /// <summary>
        /// Transcribes a recorded utterance through the installed pack. Without the
        /// local companion an empty transcript is returned.
        /// </summary>
        public Task<string> TranscribeAsync(string wavPath, CancellationToken cancel)
        {
            // Each call builds a fresh SpeechToText over the SmartPet's store. Without a SmartPet,
            // the result is an already-completed empty string.
            return _local is SmartPet sp
                ? new SpeechToText(sp.Store).TranscribeAsync(wavPath, cancel)
                : Task.FromResult("");
        }
    }
}
