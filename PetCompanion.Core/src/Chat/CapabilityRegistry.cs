using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Chat;

public sealed class CapabilityRegistry : IProgress<string>
{
    public const string WorkflowId = "workflow";
    private string _lastProgress = "";
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly SemaphoreSlim _execution = new(1, 1);

    public event Action<string>? Progress;
    public Func<string, CapabilityResult, CancellationToken, Task<CapabilityResult>>? ApprovalCompleted { get; set; }
    /// <summary>Counter-only diagnostics (`capability_diagnostic:*`). Cleaned,
    /// stable codes never carrying customer text, paths, or payloads.</summary>
    public event Action<string>? Diagnostic;
    private void ReportDiagnostic(string code)
    {
        ChatDiagnostics.Current?.Record("capability_diagnostic", new { code });
        try { Diagnostic?.Invoke(code); } catch {/* observer fault */}
    }

    void IProgress<string>.Report(string message) => ReportProgress(message);
    public void ReportProgress(string message)
    {
        lock (_gate)
        {
            // Repeated identical messages are dropped so observers do not flicker. Only the
            // comparison is done under the lock; observers are invoked outside it.
            if (message == _lastProgress) return;
            _lastProgress = message;
        }
        ChatDiagnostics.Current?.Record("progress_emitted", new { message });
        try { Progress?.Invoke(message); } catch {/* observer must not abort execution */}
    }

    /// <summary>Concise in-flight label, derived from structured state only (command +
    /// phase) - never from model text or prompt content. Observation vs. modification
    /// come from the capability's declared effect (engineering.md invariant 4).</summary>
    public string Activity(string id, JsonObject arguments, bool preparing = false)
        => (id switch
        {
            "search_product" or "tool_details" or "pixy_guide" => "Reading references",
            "search_tools" => "Finding tool",
            "revit_context" or "project_query" or "project_inventory" => "Reading project",
            "model_health" => "Checking the model",
            "revit_navigate" => "Finding it in Revit",
            "revit_edit" => preparing ? "Planning the change" : "Changing the model",
            "revit_export" => "Exporting",
            "standards_check" => "Checking standards",
            "inspect_access" or "license_inventory" or "checkout_options" => "Reading account", // sign-in check, not a drafting workflow
            "compare_parameter" or "selection_quantities" => "Reading quantities",
            "inspect_selection" => "Reading selection",
            "selection_set" => "Selecting elements",
            "tool_pick_faces" => "Selecting tool inputs",
            "tool_animate" => preparing ? "Checking tool" : "Starting the animation",
            "tool_lifecycle" or "open_tool_state" => "Checking tool",
            "tool_settings" => "Reading settings",
            "settings_suggest" => "Preparing settings",
            "settings_apply" => preparing ? "Checking settings" : "Applying settings",
            "model_run_tool" => preparing ? "Preparing generation" : "Generating",
            "schedule_state" => "Reading schedule",
            "schedule_make" => preparing ? "Preparing schedule" : "Creating schedule",
            "ui_open_tool" => preparing ? "Checking tool" : "Opening tool",
            "ui_close_tool" => preparing ? "Checking tool" : "Closing tool",
            WorkflowId => "Checking request",
            _ => Find(id)?.Effect == CapabilityEffect.Observation ? "Reading data" : "Processing request"
        }) + "…";

    public void Register(CapabilityDefinition definition, Func<JsonObject, CancellationToken, Task<CapabilityResult>> execute, Func<bool>? available = null, Func<JsonObject, CancellationToken, Task<CapabilityPreparation>>? prepare = null)
    {
        // Both checks run at registration, so a capability that modifies the model can never be
        // registered in a way that skips exact-plan approval.
        if (definition.ModifiesModel && definition.Approval != CapabilityApproval.Explicit)
            throw new ArgumentException("Model operations must require exact approval.");
        if (definition.ModifiesModel && definition.Effect != CapabilityEffect.Model)
            throw new ArgumentException("Model operations must declare their model effect.");
        // Registering an id that already exists replaces its entry and does not throw.
        lock (_gate) _entries[definition.Id] = new Entry(definition, available ?? (() => true), execute, prepare);
    }

    /// <summary>Update only a capability's schema (e.g. widen a schedule's categories as
    /// new providers register). The execute delegate, availability and prepare logic are
    /// untouched. No-op if the id isn't registered.</summary>
    public void UpdateSchema(string id, JsonObject schema)
    {
        lock (_gate)
            if (_entries.TryGetValue(id, out var e))
                _entries[id] = e with { Definition = e.Definition with { InputSchema = (JsonObject)schema.DeepClone() } };
    }

    private static bool Available(Entry entry)
    {
        try { return entry.Available(); }
        // Availability is read for every currently published capability on customer
        // send. One provider faulting must not abort the send outside BeginCompletion.
        // Unavailable is the safe answer on a fault - never execute a faulted provider.
        catch { return false; }
    }
    public bool Contains(string id) { lock (_gate) return _entries.ContainsKey(id); }
    public CapabilityDefinition? Find(string id)
    {
        lock (_gate) return _entries.TryGetValue(id, out var e) ? e.Definition : null;
    }

    /// <summary>Inventory for the model to match natural phrasing to the correct capability.</summary>
    public string InventorySummary()
    {
        lock (_gate) return string.Join("\n", _entries.Values.Select(e =>
            e.Definition.Id + ": " + e.Definition.Effect + ", " +
            (!e.Definition.ExposeToModel ? "button only; " + (Available(e) ? "host bound" : "currently unavailable") : Available(e) ? "available" : "currently unavailable")));
    }

    /// <summary>Structured inventory of exactly the capabilities the current host binds - not a prompt-only
    /// list and not documentation truth. `available` is host-evaluated at request time; `choices` are the
    /// complete server-validated values of a selecting capability's subject argument (null when none).</summary>
    public JsonArray Inventory()
    {
        lock (_gate) return new JsonArray(_entries.Values.Select(e => System.Text.Json.JsonSerializer.SerializeToNode(new
        {
            id = e.Definition.Id, name = e.Definition.Name, effect = e.Definition.Effect.ToString(),
            state = !e.Definition.ExposeToModel ? "button_only" : Available(e) ? "available" : "currently_unavailable",
            available = Available(e), approval = e.Definition.Approval.ToString(), verification = e.Definition.Verification,
            subject_from = e.Definition.ToolArgument,
            choices = e.Definition.ToolArgument is { } subj && e.Definition.InputSchema["properties"]?[subj]?["enum"] is { } choicesNode ? choicesNode : null,
            preparations = e.Definition.Preparations
        })!).ToArray());
    }

    /// <summary>
    /// A workflow counts as having an effect if any of its steps does. Ids that are not registered
    /// count as having no effect, because Find returns null.
    /// </summary>
    public bool HasEffect(string id, JsonObject args) => id == WorkflowId
        ? args["steps"] is JsonArray steps && steps.OfType<JsonObject>().Any(s => HasEffect(s["capability"]?.ToString() ?? "", s["arguments"] as JsonObject ?? new JsonObject()))
        : Find(id) is { Effect: not CapabilityEffect.Observation };

    /// <summary>True only while the session is on and the current host binds this
    /// capability. Unbind/extinguish clears and invalidates both session state and the
    /// Available provider, so a revoked family refuses here - the imperative path the
    /// model's exposure and the handle re-entry guard rely on (checklist 352-362).</summary>
    public bool IsAvailable(string id)
    { lock (_gate) return _entries.TryGetValue(id, out var e) && Available(e); }

    /// <summary>True while a still-valid (unexpired) approval exists for exactly this
    /// token - i.e. the pending plan a Yes/No presented the user. Distinguishes a fresh
    /// presented choice from a stale or fabricated one, so a presented Yes can approve
    /// through the same exact-plan path as the approval button without an identity gap.
    /// An expired pending never counts as presented.</summary>
    public bool IsPending(string token)
    { lock (_gate) return _pending.TryGetValue(token, out var p) && DateTimeOffset.UtcNow - p.Created < TimeSpan.FromMinutes(10); }

    /// <summary>True when this token is the one and only still-valid pending approval - i.e.
    /// the sole pending Yes/No and not a stale token that merely lowered the count. Gates a
    /// presented confirmation's approval so a presented Yes never authorizes more than one
    /// plan (the bounded recency anchor the single-pending presentation assumes).</summary>
    public bool IsSolePending(string token)
    {
        lock (_gate)
        {
            // Expired entries are ignored here but not removed. A stale token therefore never
            // counts as the sole pending one, but it still takes up space until the next plan is
            // minted.
            var valid = _pending.Where(p => DateTimeOffset.UtcNow - p.Value.Created < TimeSpan.FromMinutes(10)).ToArray();
            return valid.Length == 1 && valid[0].Key == token;
        }
    }

    /// <summary>Clears all pending exact-plan approvals for this host. Lifecycle teardown
    /// must call this on standby/stop so an approval token minted against one lifecycle can
    /// never authorize execution after the host is stopped and started again.</summary>
    public void ForgetApprovals() { lock (_gate) _pending.Clear(); }
    /// <summary>
    /// Button-only and currently unavailable capabilities are left out, so the model cannot see or
    /// name them.
    /// </summary>
    public IReadOnlyList<CapabilityDefinition> Definitions() { lock (_gate) return _entries.Values.Where(e => e.Definition.ExposeToModel && Available(e)).Select(e => e.Definition).ToArray(); }

    public AiTool[] ModelTools()
    {
        var definitions = Definitions();
        var specific = definitions.Select(d => new AiTool(d.Id, $"{d.Description} Effect: {d.Effect}. Approval: {d.Approval}. Open window: {d.RequiresOpenWindow}. Verification: {d.Verification}.",
            (JsonObject)d.InputSchema.DeepClone())).ToList();
        // The step enum is built from the same availability snapshot as the specific tools. If no
        // capability is available, the enum is empty and no workflow step can pass validation.
        specific.Add(new AiTool(WorkflowId, "Perform an ordered workflow of registered capabilities. Every step is validated before any execution. Model operations require one approval of the exact plan. Stops at the first failure; completed steps are not automatically rolled back.",
            new JsonObject { ["type"] = "object", ["additionalProperties"] = false, ["required"] = new JsonArray("steps"),
                ["properties"] = new JsonObject { ["steps"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 12, ["items"] = new JsonObject { ["type"] = "object", ["additionalProperties"] = false,
                    ["required"] = new JsonArray("capability", "arguments"),
                    ["properties"] = new JsonObject { ["capability"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(definitions.Select(d => JsonValue.Create(d.Id)).ToArray()) }, ["arguments"] = new JsonObject { ["type"] = "object" } } } } } }));
        return specific.ToArray();
    }

    public async Task<CapabilityResult> RequestAsync(string id, JsonObject arguments, CancellationToken cancel)
    {
        // Span around the whole routed operation - preparation, plan, approval, or execution.
        var clock = Stopwatch.StartNew();
        var operation = Guid.NewGuid().ToString("N");
        ChatDiagnostics.Current?.Record("capability_requested", new { operation, id, arguments });
        try
        {
            var result = await RequestCoreAsync(id, arguments, cancel);
            ChatDiagnostics.Current?.Record("capability_result", new { operation, id, elapsedMs = clock.Elapsed.TotalMilliseconds,
                result.Status, result.Verified, result.Message, result.Evidence });
            return result;
        }
        finally { ReportProgress(string.Empty); }
    }

    private async Task<CapabilityResult> RequestCoreAsync(string id, JsonObject arguments, CancellationToken cancel)
    {
        try
        {
        cancel.ThrowIfCancellationRequested();
        var steps = new List<Prepared>();
        if (id == WorkflowId)
        {
            // The workflow envelope is checked against the same schema sent to the model. Its step
            // enum therefore lists only ids that are currently exposed and available, and it
            // limits a workflow to 1 to 12 steps before any step is prepared.
            Validate(ModelTools().Single(t => t.Name == WorkflowId).Parameters, arguments);
            foreach (var step in (JsonArray)arguments["steps"]!)
                steps.Add(await PrepareAsync(step!["capability"]!.GetValue<string>(), (JsonObject)step["arguments"]!, cancel));
        }
        else steps.Add(await PrepareAsync(id, arguments, cancel));

        // If any one step needs explicit approval, the whole workflow waits, including observation
        // steps placed before it. Nothing runs until the token is approved.
        if (steps.Any(s => s.Entry.Definition.Approval == CapabilityApproval.Explicit))
        {
            var token = "cap-" + Guid.NewGuid().ToString("N");
            lock (_gate)
            {
                // Expired plans are swept only here, when a new approval is minted. If 24 or more
                // plans are still live after the sweep, all of them are dropped, including fresh
                // ones, so that at most 24 pending plans are ever kept.
                foreach (var stale in _pending.Where(p => DateTimeOffset.UtcNow - p.Value.Created > TimeSpan.FromMinutes(10)).Select(p => p.Key).ToArray())
                    _pending.Remove(stale);
                // Bound retained plans against inconsistent clocks or unbounded prompts while not evicting a very fresh plan.
                if (_pending.Count >= 24) _pending.Clear();
                // The stored steps are the ones already validated and prepared. Approval runs
                // exactly this plan and never prepares again, so the approved summary and the
                // executed arguments come from the same Preparation.
                _pending[token] = new Pending(DateTimeOffset.UtcNow, steps);
            }
            var plan = steps.Count == 1 ? steps[0].Preparation.Summary :
                string.Join("\n\n", steps.Select((s, i) => $"**Step {i + 1} · {s.Entry.Definition.Name}**\n\n{s.Preparation.Summary}"));
            return new CapabilityResult("awaiting_approval", "**Review this plan**\n\n" + plan + "\n\nApprove to run these exact steps.",
                false, null, [new CompanionAction("capability", "Approve and Run", CompanionActionKind.Capability, token)]);
        }
        return await ExecuteAsync(steps, cancel);
        }
        catch (OperationCanceledException) { return new CapabilityResult("cancelled", "Cancelled before execution completed."); }
        // Recoverable model mistakes are reported as blocked, not failed (engineering.md
        // invariant 29): the model is expected to retry these, and must not apologize to
        // the customer for a mistake it silently recovers from. Unexpected faults keep
        // the customer-safe Fail path below.
        catch (CapabilityBlockedException blocked) { return new CapabilityResult("blocked", CustomerReply.Text(blocked.Message)); }
        catch (Exception ex)
        { ChatDiagnostics.Current?.RecordFailure("capability_prepare:" + id, ex);
          // Code name only - the customer never sees it, but this is what made a maintainer's
          // bug report with only the apology easy to diagnose.
          ReportDiagnostic("prepare:" + id + ":" + ex.GetType().Name);
          // Any fault during preparation produces this reply, which says nothing about the fault
          // itself. No step has executed on this path.
          return CapabilityResult.Fail("I couldn't prepare this action. Check the tool's current inputs and try again; I haven't run this plan."); }
    }

    private async Task<Prepared> PrepareAsync(string id, JsonObject args, CancellationToken cancel)
    {
        Entry entry;
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var e)) throw new CapabilityBlockedException("I can't perform that action here. Use the relevant Revit or add-in controls directly.");
            entry = e;
        }
        if (!Available(entry)) throw new CapabilityBlockedException("I can't use that action in the current session. Check that its tool and required project are open, then try again.");
        // The schema is checked against a private copy. Preparation and execution both work from
        // copies, so a caller that later changes its JsonObject cannot alter what was validated.
        var copy = (JsonObject)args.DeepClone();
        Validate(entry.Definition.InputSchema, copy);
        // Only capabilities that truly do work during preparation get progress; cheap
        // passthroughs stay silent rather than flashing a misleading "looking" (spec §11).
        if (entry.Prepare is not null) ReportProgress(Activity(id, copy, preparing: true));
        // With no prepare delegate, the plan summary is just the capability name, and the
        // execution arguments are a second copy of the validated input.
        var preparation = entry.Prepare is null ? new CapabilityPreparation((JsonObject)copy.DeepClone(), entry.Definition.Name)
            : await entry.Prepare(copy, cancel);
        return new Prepared(entry, copy, preparation);
    }

    /// <summary>Model/UI confirmation of the exact pending plan shown in the approval UI.</summary>
    public Task<CapabilityResult> ApproveAsync(string token, CancellationToken cancel) => ApproveCoreAsync(token, cancel, false);

    /// <summary>Confirmation of the plan a presented Yes/No is showing: requires the token be
    /// the SOLE pending approval, so a presented Yes can never run a different or extra plan.</summary>
    internal Task<CapabilityResult> ApprovePresentedAsync(string token, CancellationToken cancel) => ApproveCoreAsync(token, cancel, true);

    private async Task<CapabilityResult> ApproveCoreAsync(string token, CancellationToken cancel, bool requireSolePending)
    {
        Pending pending;
        lock (_gate)
        {
            // IsSolePending takes _gate again; this works because Monitor locks are re-entrant on
            // the same thread. It runs before the Remove below, so a refused presented Yes leaves
            // the pending plan intact for its own button.
            if (requireSolePending && !IsSolePending(token))
                return CapabilityResult.Fail("That approval is no longer the single pending plan. Ask for a fresh plan or use its approval button.");
            // Removing the token before checking its age makes every approval single-use: an
            // expired token is consumed and refused, so a retry after expiry cannot revive the old
            // plan. A token is valid for ten minutes from the moment the plan was presented.
            if (!_pending.Remove(token, out pending!) || DateTimeOffset.UtcNow - pending.Created > TimeSpan.FromMinutes(10))
                return CapabilityResult.Fail("This approval expired or was already used. Ask for a fresh plan.");
        }
        ReportProgress("Approved…");
        CapabilityResult result;
        try { result = await ExecuteAsync(pending.Steps, cancel); }
        finally { ReportProgress(string.Empty); }
        var completion = ApprovalCompleted;
        return completion is null ? result : await completion(token, result, cancel);
    }

    private async Task<CapabilityResult> ExecuteAsync(IReadOnlyList<Prepared> steps, CancellationToken cancel)
    {
        // Only one plan executes at a time across the registry. WaitAsync can throw on
        // cancellation before the try block, so Release is not called for a slot that was never
        // taken.
        await _execution.WaitAsync(cancel);
        var results = new List<CapabilityResult>();
        try
        {
            foreach (var step in steps)
            {
                cancel.ThrowIfCancellationRequested();
                // Availability and schema are checked again just before each step. A host may
                // unbind between approval and execution, and a step that is no longer available
                // stops the sequence without running.
                if (!Available(step.Entry)) { results.Add(CapabilityResult.Fail(step.Entry.Definition.Name + " is no longer available.")); break; }
                Validate(step.Entry.Definition.InputSchema, step.Original);
                // The call starts now (spec §11) - named and legible. Durable runners
                // publish their own job progress, so they skip this start line.
                if (step.Entry.Definition.Id is not ("model_run_tool" or "open_tool_state" or "tool_lifecycle" or "tool_settings" or "capability_inventory"))
                    ReportProgress(Activity(step.Entry.Definition.Id, step.Original));
                var executeWatch = Stopwatch.StartNew();
                ChatDiagnostics.Current?.Record("capability_dispatched", new { id = step.Entry.Definition.Id, arguments = step.Preparation.ExecutionArguments });
                // Each step gets its own deep copy, so an executor that changes its arguments
                // cannot alter the stored plan or the diagnostics record.
                var result = await step.Entry.Execute((JsonObject)step.Preparation.ExecutionArguments.DeepClone(), cancel);
                ChatDiagnostics.Current?.Record("capability_executed", new { id = step.Entry.Definition.Id, elapsedMs = executeWatch.Elapsed.TotalMilliseconds,
                    result.Status, result.Verified, result.Message, result.Evidence });
                // A model-affecting step that reports success without verification is downgraded
                // to "unverified". The break below then stops the workflow, so later steps never
                // build on an unconfirmed change.
                if (step.Entry.Definition.Effect != CapabilityEffect.Observation &&
                    result.Status is "completed" or "applied" or "suggested" && !result.Verified)
                    result = result with { Status = "unverified", Message = "The action was requested, but completion has not been verified." };
                if (step.Entry.Definition.Effect != CapabilityEffect.Observation && result.Status == "requested")
                    result = result with { Verified = false, Message = result.Message + "\nCompletion has not been verified." };
                results.Add(result);
                // The workflow stops at the first failure, at an interactive hand-off, or at any
                // unverified non-observation step. Completed steps are not rolled back.
                if (result.Status == "interactive_started" || result.Failed || (step.Entry.Definition.Effect != CapabilityEffect.Observation && !result.Verified)) break;
            }
        }
        catch (OperationCanceledException) { results.Add(new CapabilityResult("cancelled", "Remaining steps cancelled; earlier completed steps may have taken effect.")); }
        catch (Exception ex)
        { ChatDiagnostics.Current?.RecordFailure("capability_execute", ex);
          // Type name in the voice line; the full order-bearing exception stays
          // counter-only (chat-diagnostics-contract.md catch-taxonomy rule).
          ReportDiagnostic("execute:" + ex.GetType().Name);
          results.Add(CapabilityResult.Fail("I couldn't finish this action. Earlier steps may have taken effect; check the current model and tool before retrying.")); }
        finally { _execution.Release(); }
        // A single step returns its own result unchanged. For a workflow, the status is chosen in
        // this order: cancelled, then failed, then interactive_started, then the verified status
        // (only if every step ran and was verified), otherwise unverified. Only the first 3
        // buttons and 6 distinct suggestions are kept. For example, 2 of 5 steps run gives the
        // note "Remaining 3 steps were not executed."
        if (results.Count == 1 && steps.Count == 1) return results[0];
        var status = results.Any(r => r.Status == "cancelled") ? "cancelled" : results.Any(r => r.Failed) ? "failed" :
            results.Any(r => r.Status == "interactive_started") ? "interactive_started" : results.Count == steps.Count && results.All(r => r.Verified) ? CapabilityResult.VerifiedSequenceStatus(results) : "unverified";
        return new CapabilityResult(status, string.Join("\n", results.Select((r, i) => $"{i + 1}. {r.Message}")) +
            (results.Count < steps.Count ? $"\nRemaining {steps.Count - results.Count} steps were not executed." : ""), results.Count == steps.Count && results.All(r => r.Verified),
            new JsonArray(results.Select(r => JsonNode.Parse(r.ToJson())).ToArray()), results.SelectMany(r => r.Buttons ?? []).Take(3).ToArray())
        { Suggestions = results.SelectMany(r => r.Suggestions).DistinctBy(s => s.Utterance).Take(6).ToArray() };
    }

    /// <summary>Validates the deliberately limited JSON Schema subset exposed by this registry.</summary>
    public static void Validate(JsonObject schema, JsonNode? value, string path = "arguments")
    {
        var type = schema["type"]?.GetValue<string>();
        // A number must be finite. An integer is accepted if its value has no fractional part, so
        // 3.0 passes and 3.5 fails. A schema with no "type" accepts any value, and an unknown type
        // rejects every value.
        bool ok = type switch { "object" => value is JsonObject, "array" => value is JsonArray, "string" => value is JsonValue v && v.TryGetValue<string>(out _),
            "boolean" => value is JsonValue b && b.TryGetValue<bool>(out _), "number" => value is JsonValue n && n.TryGetValue<double>(out var d) && double.IsFinite(d),
            "integer" => value is JsonValue i && i.TryGetValue<double>(out var t) && double.IsFinite(t) && Math.Truncate(t) == t, null => true, _ => false };
        if (!ok) throw new ArgumentException($"Invalid {path}: expected {type}.");
        if (schema["enum"] is JsonArray e && !e.Any(c => JsonNode.DeepEquals(c, value)))
            throw new ArgumentException("Invalid choice for " + path + ".");
        if (value is JsonObject o)
        {
            if (schema["required"] is JsonArray required) foreach (var name in required)
                if (!o.ContainsKey(name!.GetValue<string>())) throw new ArgumentException($"Missing {path}.{name}.");
            var properties = schema["properties"] as JsonObject;
            foreach (var p in o)
            {
                // A property with its own schema is checked recursively. Extra keys are checked
                // against an additionalProperties schema when one is given. Otherwise they are
                // rejected, unless the schema has no properties object at all or
                // additionalProperties is true.
                if (properties?[p.Key] is JsonObject child) Validate(child, p.Value, path + "." + p.Key);
                else if (schema["additionalProperties"] is JsonObject extra) Validate(extra, p.Value, path + "." + p.Key);
                else if (properties is not null && schema["additionalProperties"]?.ToString() != "true") throw new ArgumentException($"Unknown {path}.{p.Key}.");
            }
        }
        if (value is JsonArray a)
        {
            // Arrays default to between 0 and 1000 items when the schema gives no bounds.
            if (a.Count > (schema["maxItems"]?.GetValue<int>() ?? 1000) || a.Count < (schema["minItems"]?.GetValue<int>() ?? 0))
                throw new ArgumentException("Invalid number of items in " + path + ".");
            if (schema["items"] is JsonObject items) foreach (var item in a) Validate(items, item, path + "[]");
        }
        // Every string value is limited to 8000 characters, whatever the schema declares.
        if (value is JsonValue s && s.TryGetValue<string>(out var text) && text.Length > 8000) throw new ArgumentException(path + " is too long.");
    }

    /// <summary>
    /// Every listed field is required and no other key is allowed. For example, ("name","string")
    /// gives {type: object, required: [name], properties: {name: {type: string}}}.
    /// </summary>
    public static JsonObject ObjectSchema(params (string Name, string Type)[] fields) => new()
    {
        ["type"] = "object", ["additionalProperties"] = false,
        ["required"] = new JsonArray(fields.Select(f => (JsonNode)f.Name).ToArray()),
        ["properties"] = new JsonObject(fields.Select(f => new KeyValuePair<string, JsonNode?>(f.Name, new JsonObject { ["type"] = f.Type })))
    };

    private sealed record Entry(CapabilityDefinition Definition, Func<bool> Available, Func<JsonObject, CancellationToken, Task<CapabilityResult>> Execute, Func<JsonObject, CancellationToken, Task<CapabilityPreparation>>? Prepare);
    private sealed record Prepared(Entry Entry, JsonObject Original, CapabilityPreparation Preparation);
    private sealed record Pending(DateTimeOffset Created, IReadOnlyList<Prepared> Steps);
}
