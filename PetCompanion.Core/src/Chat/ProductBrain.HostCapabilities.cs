/*
 * Registers the chat brain's host-facing capabilities with the Capabilities registry. Each
 * registration pairs a descriptor (schema, kind, approval, guidance text) with an async handler
 * and, usually, an availability predicate. Most predicates check that HostInspection implements a
 * specific host interface and that no interactive command is busy. Handlers cast HostInspection to
 * that interface, so they rely on the predicate having held. Model-changing operations
 * (schedule_make, model_run_tool) use a prepare step that builds a plan id, and their handler then
 * executes that plan from args["plan"].
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using PetCompanion.Core.Ai;

namespace PetCompanion.Core.Chat;

public sealed partial class ProductBrain : IPetBrain
{
    /// <summary>
    /// Must run after HostInspection is set, because several schemas read the host's tool lists
    /// once here. Those enums are snapshots and are not rebuilt if the host's lists change later.
    /// </summary>
    private void RegisterHostCapabilities()
    {
        // The handler builds two views of the same snapshot. The text lists only states for the
        // current document, while the JSON "tools" array and "blocks_host_reads" cover every
        // observed state, including those from other documents.
        Capabilities.Register(
            new("tool_lifecycle", "Read tool progress", CapabilityKind.Read,
                CapabilityRegistry.ObjectSchema(), false, CapabilityApproval.None, false, true,
                "Event observations tied to one command and document; available while Revit waits for picks",
                "Read interactive tool state before retrying a launch or explaining what to select. Distinguishes opening, awaiting_selection, running, completed, failed, cancelled and unknown. Unknown never means closed. A result from another document is not this project's result. For windowed tools also use open_tool_state.",
                true),
            (_, ct) =>
            {
                // Checks cancellation once before the synchronous read; the read itself takes no
                // token.
                ct.ThrowIfCancellationRequested();
                var states = ((ICompanionToolLifecycle)HostInspection!).ReadToolLifecycles();
                // Each line reads "<friendly tool name>: <message>". If no state belongs to the
                // current document, the join yields an empty string and the fixed "No command
                // state" sentence is returned instead.
                var text = string.Join("\n", states.Where(static s => s.CurrentDocument)
                    .Select(static s => $"{CapabilityRequestPolicy.ToolName(s.ToolId)}: {s.Message}"));
                return Task.FromResult(new CapabilityResult(
                    "observed",
                    text.Length > 0 ? text : "No command state has been observed for this project in this session.",
                    true,
                    new JsonObject
                    {
                        ["blocks_host_reads"] = states.Any(static s => s.BlocksLaunch),
                        ["tools"] = JsonSerializer.SerializeToNode(states.Select(static s => new
                        {
                            s.ToolId,
                            s.OperationId,
                            s.DocumentId,
                            s.State,
                            s.ObservedAt,
                            s.Message,
                            s.BlocksLaunch,
                            s.CurrentDocument,
                            s.ResultVerified
                        })),
                        ["scope"] = "Instrumented interactive commands in this session. Completed means the recorded transaction/result was checked, not that the model is unchanged since. No entry is no observation, not proof a ribbon feature is absent."
                    }));
            },
            available: () => (HostInspection as ICompanionToolLifecycle) is not null);

        // No availability predicate is given, so this inventory is always offered. Its JSON
        // reports the registry's own entries next to the host's settings catalogue and the open
        // and runnable tool lists.
        Capabilities.Register(
            new("capability_inventory", "Read chat capabilities", CapabilityKind.Read,
                CapabilityRegistry.ObjectSchema(), false, CapabilityApproval.None, false, true,
                "Live registry entries and explicit host coverage, not inferred from tool documentation",
                "Check what chat can actually call. Distinguishes available, currently unavailable and button-only actions. A tool's UI features are not automatically chat operations.",
                true),
            async (_, ct) =>
            {
                // Refreshes host capabilities first, so the inventory and tool lists are read
                // after the refresh rather than from earlier state.
                await RefreshHostCapabilitiesAsync(ct);
                // A host without a settings catalogue yields an empty array, not null, in
                // "settings_catalogue".
                var inspection = HostInspection as ICompanionSettingsCatalogue;
                return new CapabilityResult(
                    "observed", "Read the registered chat capabilities.", true,
                    new JsonObject
                    {
                        ["capabilities"] = Capabilities.Inventory(),
                        ["settings_catalogue"] = JsonSerializer.SerializeToNode(
                            inspection?.SettingsTools ?? Array.Empty<string>()),
                        ["open_settings_tools"] = JsonSerializer.SerializeToNode(_openTools),
                        ["ready_model_tools"] = JsonSerializer.SerializeToNode(_runnableTools),
                        ["limits"] = "Only registered capabilities and described fields are callable. Settings schema presence is not proof of a model runner. Tool-owned face picking, arbitrary UI buttons and file dialogs are not exposed by a generic click capability. Readiness is checked again by the host."
                    });
            });

        // Read-only and needs no approval, but it is hidden while _interactiveBusy is set, like
        // most host reads here.
        Capabilities.Register(
            new("schedule_state", "Read Schedule Studio", CapabilityKind.Read,
                CapabilityRegistry.ObjectSchema(), false, CapabilityApproval.None, true, true,
                "Current generated-element scope, chosen schedules, columns and readiness",
                "Read the already-open Schedule Studio. Its rows come from generated BIM output; selecting those elements in Revit is not required.",
                true),
            (_, ct) => ((ICompanionScheduleStudio)HostInspection!).ReadScheduleStateAsync(ct),
            available: () => HostInspection is ICompanionScheduleStudio && !_interactiveBusy);

        // Needs explicit approval. The prepare callback asks the Schedule Studio for a
        // preparation, and the handler then receives the approved plan id as args["plan"]. The
        // handler's "!" assumes prepare supplied that plan.
        Capabilities.Register(
            new("schedule_make", "Make Schedule", CapabilityKind.ModelOperation,
                CapabilityRegistry.ObjectSchema(), true, CapabilityApproval.Explicit, true, false,
                "Native schedule writer commits and verifies exact eligible element membership",
                "Press the open Schedule Studio's existing Make Schedule action for its current scope and layout. Use when asked to make a schedule after generation. Do not ask the user to select generated elements or explain a nonexistent New Schedule tool. Requires exact plan approval.",
                true),
            (args, ct) => ((ICompanionScheduleStudio)HostInspection!).MakeScheduleAsync(
                args["plan"]!.GetValue<string>(), ct),
            available: () => HostInspection is ICompanionScheduleStudio && !_interactiveBusy,
            prepare: (_, ct) => ((ICompanionScheduleStudio)HostInspection!).PrepareScheduleAsync(ct)!);

        // Wraps ten named agent tools as read capabilities, reusing their parameter schemas and
        // descriptions. Any tool name outside this list is not registered by this loop.
        foreach (var tool in PetAgent.Tools.Where(static t => t.Name is "inspect_access" or "inspect_selection"
            or "project_inventory" or "license_inventory" or "compare_parameter" or "selection_quantities"
            or "tool_settings" or "project_query" or "recent_activity" or "model_health"))
        {
            // Copies the name into a local so that each handler and availability closure keeps its
            // own tool name.
            string name = tool.Name;
            // Availability depends on the name. license_inventory needs only AccountSource and
            // ignores _interactiveBusy. Five names map to specific host interfaces. The remaining
            // names (inspect_access, inspect_selection, model_health's sibling list aside) fall
            // back to any non-null HostInspection while not busy.
            Capabilities.Register(
                new(name, name.Replace('_', ' '), CapabilityKind.Read, tool.Parameters, false,
                    CapabilityApproval.None, false, true,
                    "Host observation with timestamp and explicit unavailable state",
                    tool.Description + " This is an internal chat observation, not a named ribbon tool. Explain its findings in ordinary language; never tell the user to find a command with this identifier.",
                    true),
                async (args, ct) =>
                {
                    // JsonNode.Parse throws on malformed JSON. A literal JSON null parses to null
                    // and falls through to the "unavailable" status on the next line.
                    var result = JsonNode.Parse(await ReadHostToolAsync(name, args, ct));
                    // Success is signalled only when status is exactly "observed". A missing
                    // status counts as "unavailable", and any other status is passed through but
                    // marked unsuccessful.
                    var status = result?["status"]?.ToString() ?? "unavailable";
                    return new CapabilityResult(status, ObservationText(name, result), status == "observed",
                        result);
                },
                available: () => name switch
                {
                    "license_inventory" => AccountSource is not null,
                    "tool_settings" => HostInspection is ICompanionToolSettings && !_interactiveBusy,
                    "recent_activity" => HostInspection is ICompanionActivity && !_interactiveBusy,
                    "compare_parameter" or "selection_quantities" => HostInspection is ICompanionProjectAnalysis
                        && !_interactiveBusy,
                    "project_inventory" => HostInspection is ICompanionProjectInventory && !_interactiveBusy,
                    "project_query" or "model_health" => HostInspection is ICompanionProjectQuery
                        && !_interactiveBusy,
                    _ => HostInspection is not null && !_interactiveBusy
                });
        }
        RegisterRevitWork();

        // The tool_id enum comes from the host's FaceInputTools at registration. If the host lacks
        // ICompanionToolFaceInputs, the enum is an empty array.
        var faceSchema = CapabilityRegistry.ObjectSchema(("tool_id", "string"), ("side", "string"));
        faceSchema["properties"]!["tool_id"]!["enum"] = new JsonArray(((HostInspection as ICompanionToolFaceInputs)?
            .FaceInputTools ?? Array.Empty<string>()).Select(t => (JsonNode)JsonValue.Create(t)!).ToArray());
        // "view" means the wall side facing the current view, and the description makes it the
        // default when the user names no side.
        faceSchema["properties"]!["side"]!["enum"] = new JsonArray("exterior", "interior", "view");
        // ToolArgument names the argument holding the tool id. Preparations lists ui_open_tool so
        // the tool can be opened before faces are picked.
        Capabilities.Register(
            new("tool_pick_faces", "Select wall side faces in tool", CapabilityKind.Selection, faceSchema,
                false, CapabilityApproval.None, true, true,
                "Read back tool-owned stable face references",
                "Use current selected host walls and their actual Revit exterior/interior side references as this tool's inputs. side view = the side of each wall that faces the current view; use it whenever the user names no side. Does not select whole elements, change geometry or generate.",
                true) { ToolArgument = "tool_id", Preparations = new[] { "ui_open_tool" } },
            (args, ct) => ((ICompanionToolFaceInputs)HostInspection!).SelectWallFacesAsync(
                args["tool_id"]!.GetValue<string>(), args["side"]!.GetValue<string>(), ct),
            available: () => HostInspection is ICompanionToolFaceInputs && !_interactiveBusy);

        // Same snapshot pattern as the face schema: the enum is fixed to the host's
        // AnimatableTools at registration, or empty without ICompanionToolAnimation.
        var animationSchema = CapabilityRegistry.ObjectSchema(("tool_id", "string"));
        animationSchema["properties"]!["tool_id"]!["enum"] = new JsonArray(((HostInspection as ICompanionToolAnimation)?
            .AnimatableTools ?? Array.Empty<string>()).Select(t => (JsonNode)JsonValue.Create(t)!).ToArray());
        Capabilities.Register(
            new("tool_animate", "Animate tool result", CapabilityKind.Navigation, animationSchema,
                false, CapabilityApproval.None, true, true,
                "The animation panel opened and its default motion started playing",
                "Play the tool's current result as an animation in the 3D view with the tool's default motion, using its current settings and picked inputs. Visual only: nothing is generated or written to the model, so it needs no approval. Never ask which motion to use; play the default. Use for any request to animate, play, preview in motion or show the result moving.",
                true) { ToolArgument = "tool_id", Preparations = new[] { "ui_open_tool" } },
            (args, ct) => ((ICompanionToolAnimation)HostInspection!).AnimateAsync(
                args["tool_id"]!.GetValue<string>(), ct),
            available: () => HostInspection is ICompanionToolAnimation && !_interactiveBusy);

        // Reads the picked source elements through the tool rather than Revit's selection, so it
        // works when the current selection is empty.
        Capabilities.Register(
            new("tool_inputs", "Read tool-picked source elements", CapabilityKind.Read,
                CapabilityRegistry.ObjectSchema(("tool_id", "string")), false, CapabilityApproval.None,
                true, true,
                "Source elements picked in the tool and checked against the active document",
                "Read the source elements behind a tool's picked faces/surfaces even when Revit's current selection is empty. Missing tool picks do not prevent inspect_selection from reading selected elements.",
                true),
            (args, ct) => ((ICompanionToolInputs)HostInspection!).ReadToolInputsAsync(
                args["tool_id"]!.GetValue<string>(), ct),
            available: () => HostInspection is ICompanionToolInputs && !_interactiveBusy);

        // The predicate checks ICompanionToolSettings, not a separate interface, so this read
        // appears and disappears together with the settings capabilities.
        Capabilities.Register(
            new("open_tool_state", "Read picked inputs and readiness", CapabilityKind.Read,
                CapabilityRegistry.ObjectSchema(), false, CapabilityApproval.None, false, true,
                "Live picked-input context and runnable status from open tool windows",
                "Read every open tool's picked faces and readiness, plus remembered recommended values. Whole-element Revit selection is different from tool-picked faces.",
                true),
            (_, ct) => OpenToolStateAsync(ct),
            available: () => HostInspection is ICompanionToolSettings && !_interactiveBusy);

        // One schema with tool_id and a free-form values object is shared in spirit by the
        // suggest, apply and run capabilities.
        var settingsSchema = CapabilityRegistry.ObjectSchema(("tool_id", "string"), ("values", "object"));
        // Receives a deep clone, so this descriptor and settings_apply do not share one mutable
        // JsonObject. Both are offered only when SettingsTools() is non-empty.
        Capabilities.Register(
            new("settings_suggest", "Remember recommended settings", CapabilityKind.Read,
                (JsonObject)settingsSchema.DeepClone(), false, CapabilityApproval.None, true, true,
                "Validate exact setting keys and values and retain a conversation-scoped recommendation",
                "Before describing recommended settings, validate and remember them here. This changes no fields or model geometry. If the user already asked to apply, use settings_apply directly.",
                true) { Effect = CapabilityEffect.Recommendation, ToolArgument = "tool_id", Preparations = new[] { "ui_open_tool" } },
            SuggestSettingsAsync,
            available: () => HostInspection is ICompanionToolSettings && !_interactiveBusy && SettingsTools().Count > 0);
        // Preparations run settings_suggest then ui_open_tool, so explicit values are validated
        // and remembered before filling. The handler can also open the tool itself if it is still
        // closed.
        Capabilities.Register(
            new("settings_apply", "Fill tool settings", CapabilityKind.Navigation, settingsSchema, false,
                CapabilityApproval.None, true, true,
                "Read back validated fields in the open tool",
                "Fill a tool's fields without generating. Read tool_settings first. Empty values use the remembered recommendation when one exists; never silently fall back to defaults.",
                true) { Effect = CapabilityEffect.Settings, ToolArgument = "tool_id", Preparations = new[] { "settings_suggest", "ui_open_tool" } },
            async (args, ct) =>
            {
                // The handler works in stages, and any failing stage returns without touching the
                // tool: bind the live tool name, make sure the tool is open, resolve values,
                // propose, then apply.
                var host = (ICompanionToolSettings)HostInspection!;
                var tool = args["tool_id"]!.GetValue<string>();
                // The catalogue may name the tool differently from its panel; bind the
                // call to the live name before validating, reading or applying.
                var openNow = await host.OpenToolsAsync(ct);
                // SameTool matches catalogue and panel names. Writing the alias back into args
                // makes ResolveSettingsAsync and the remembered settings use the live name too.
                var alias = openNow.FirstOrDefault(t => CapabilityRequestPolicy.SameTool(t, tool));
                if (alias is not null && alias != tool)
                {
                    tool = alias;
                    args["tool_id"] = alias;
                }
                // If the tool is closed, open it through ui_open_tool and wait for it
                // before filling anything in.
                var opened = false;
                // Opening is attempted only when ui_open_tool is currently available. Otherwise a
                // closed tool fails at the check after this block.
                if (!openNow.Contains(tool) && Capabilities.IsAvailable("ui_open_tool"))
                {
                    var open = await Capabilities.RequestAsync(
                        "ui_open_tool", new JsonObject { ["target"] = tool }, ct);
                    // Polls up to 20 times at 150 ms, so it waits about 3 seconds for the panel to
                    // appear. The delay observes ct and throws if the request is cancelled.
                    if (!open.Failed)
                        for (var i = 0; i < 20 && !openNow.Contains(tool); i++)
                        {
                            await Task.Delay(150, ct);
                            openNow = await host.OpenToolsAsync(ct);
                        }
                    opened = openNow.Contains(tool);
                    // _openTools is refreshed only when this call actually opened the tool.
                    if (opened)
                        _openTools = openNow;
                }
                // A tool that is still not open returns a failure with a "Try again" suggestion,
                // before any value is resolved or proposed.
                if (!openNow.Contains(tool))
                    return CapabilityResult.Fail($"{CapabilityRequestPolicy.ToolName(tool)} didn't open, so I didn't fill anything in.") with
                    {
                        Suggestions = new[] { new ChatSuggestion("Try again", "apply them") }
                    };
                // Empty values after resolution means neither explicit nor remembered settings
                // exist. The handler fails rather than filling defaults.
                var values = await ResolveSettingsAsync(args, ct);
                if (values.Count == 0)
                    return CapabilityResult.Fail(
                        "There is no remembered recommendation to apply. Read the settings and supply explicit recommended values; do not substitute defaults.");
                var proposal = await host.ProposeAsync(tool, values, ct);
                // The host's "already set" notice is dropped, so an unchanged proposal is not
                // treated as invalid and reaches the HasChanges branch instead.
                var problems = proposal.Problems.Where(p => p != "Those values are already set.").ToArray();
                if (problems.Length > 0)
                    return new CapabilityResult("invalid_arguments",
                        string.Join(" ", problems) + " Nothing was changed.", false);
                // With nothing to change, the values are still remembered as applied, and the
                // result reports success without calling ApplyAsync.
                if (!proposal.HasChanges)
                {
                    await RememberAppliedSettingsAsync(tool, values, ct);
                    return new CapabilityResult("applied", "Those values are already set. Nothing was generated.", true);
                }
                // ApplyAsync takes only the proposal id, so the applied values are exactly those
                // ProposeAsync validated.
                var result = await host.ApplyAsync(proposal.ProposalId, ct);
                // This is a partial success: applied, not deferred, with changes, but carrying a
                // problem message. It counts as "applied", lists the changes and appends the
                // problem as a note.
                if (result.Applied && !result.Deferred && result.Changes.Count > 0
                    && !string.IsNullOrEmpty(result.Problem))
                {
                    await RememberAppliedSettingsAsync(tool, values, ct);
                    return new CapabilityResult("applied",
                        (opened ? $"Opened {result.ToolName}. " : "")
                        + $"Filled in {result.ToolName}:\n• " + string.Join("\n• ", result.Changes)
                        + $"\nNote: {result.Problem}" + "\nNothing was generated.", true, JsonSerializer.SerializeToNode(result));
                }
                // Settings are remembered only on a clean apply (applied, not deferred, no
                // problem). A deferred apply or one with a problem and no changes is not
                // remembered.
                if (result.Applied && !result.Deferred && string.IsNullOrEmpty(result.Problem))
                    await RememberAppliedSettingsAsync(tool, values, ct);
                // The same clean-apply condition picks the status, text and success flag. On
                // failure the problem text is followed by any verified changes, so a maintainer
                // changing one condition must change all three.
                return new CapabilityResult(
                    result.Applied && !result.Deferred && string.IsNullOrEmpty(result.Problem) ? "applied" : "failed",
                    result.Applied && !result.Deferred && string.IsNullOrEmpty(result.Problem)
                        ? (opened ? $"Opened {result.ToolName}. " : "") + $"Filled in {result.ToolName}:\n• " + string.Join("\n• ", result.Changes) + "\nNothing was generated."
                        : (result.Problem ?? "The fields could not be filled in.")
                            + (result.Changes.Count > 0 ? "\nVerified field changes:\n• " + string.Join("\n• ", result.Changes) : "")
                            + "\nNothing was generated.",
                    result.Applied && !result.Deferred && string.IsNullOrEmpty(result.Problem),
                    JsonSerializer.SerializeToNode(result));
            },
            available: () => HostInspection is ICompanionToolSettings && !_interactiveBusy && SettingsTools().Count > 0);

        // Cloned again so that adding current_settings affects only model_run_tool's schema.
        var execSchema = (JsonObject)settingsSchema.DeepClone();
        execSchema["properties"]!["current_settings"] = new JsonObject { ["type"] = "boolean" };
        // Offered only with a document and at least one open tool. Unlike most entries it does not
        // check _interactiveBusy. Preparations suggest and apply settings and open the tool before
        // the prepare callback plans the run.
        Capabilities.Register(
            new("model_run_tool", "Run tool", CapabilityKind.ModelOperation, execSchema, true,
                CapabilityApproval.Explicit, true, false, "Inspect actual document changes and new element geometry",
                "Prepare and run an open tool through its existing command. Read tool_settings first. Requires the user's approval of the exact settings and current picks.",
                true) { ToolArgument = "tool_id", Preparations = new[] { "settings_suggest", "settings_apply", "ui_open_tool" } },
            async (args, ct) =>
            {
                // Prefers the progress-reporting runner when the host implements it, passing the
                // registry so it can report progress. Otherwise it falls back to plain RunAsync
                // with the same plan id.
                var report = HostInspection is ICompanionExecutionProgress incremental
                    ? await incremental.RunWithProgressAsync(args["plan"]!.GetValue<string>(), Capabilities, ct)
                    : await ((ICompanionExecution)HostInspection!).RunAsync(args["plan"]!.GetValue<string>(), ct);
                var tool = args["tool_id"]!.GetValue<string>();
                // A confirmed generation discards the remembered suggestion for this tool. An
                // unconfirmed run that reported settings, and was not cancelled, re-remembers the
                // suggested values as applied.
                if (report.ConfirmedGeneration) _suggestedSettings.Remove(tool);
                else if (report.Settings.Count > 0 && !ct.IsCancellationRequested && _suggestedSettings.TryGetValue(tool, out var applied))
                    await RememberAppliedSettingsAsync(tool, applied.Values, ct);
                // For example, Added 0, Modified 0 and Removed 0 give noChanges. A run that ran
                // then reports "no model changes were observed" instead of a count.
                var noChanges = report.Added + report.Modified + report.Removed == 0;
                // The text is picked in order: cancelled, not ran, no changes, confirmed,
                // otherwise a partial observation. The confirmed text names at most the first four
                // created elements.
                var text = report.Cancelled
                    ? "Generation cancelled. " + string.Join(" ", report.Problems)
                    : !report.Ran ? "Nothing was generated. " + string.Join(" ", report.Problems)
                    : noChanges
                        ? report.ToolName + ": the Generate command ran, but no model changes were observed. Generation was not confirmed. " + string.Join(" ", report.Problems)
                        : report.ConfirmedGeneration
                            ? $"{report.ToolName}: verified {report.Added} new elements" + (report.Created.Count > 0 ? $" ({string.Join("; ", report.Created.Take(4))})." : ".")
                        : $"{report.ToolName}: observed {report.Added} added, {report.Modified} modified and {report.Removed} removed. Verification incomplete. " + string.Join(" ", report.Problems);
                // An undo action is attached only when the report says the run can be reverted and
                // an "undo-run" action resolves for this run id.
                var actions = report.CanRevert && CompanionActions.Resolve("undo-run", report.RunId, Reference) is { } undo
                    ? new[] { undo }
                    : Array.Empty<CompanionAction>();
                if (!string.IsNullOrWhiteSpace(report.Outcome))
                    text += $"\nTool status: {report.Outcome}";
                var result = new CapabilityResult(report.GenerationStatus, text, report.ConfirmedGeneration,
                    JsonSerializer.SerializeToNode(new
                    {
                        report.Ran, report.Verified, report.Added,
                        report.Modified, report.Removed, report.Created, report.Problems, report.Outcome
                    }), actions);
                // The latest result is kept per tool id, and a later run of the same tool
                // overwrites it.
                _lastToolRuns[tool] = result;
                return result;
            },
            available: () => HostInspection is ICompanionExecution && _hasDocument && _openTools.Count > 0,
            prepare: async (args, ct) =>
            {
                // When explicit values are passed, they are validated and remembered through
                // SuggestSettingsAsync first. An invalid suggestion blocks preparation with its
                // message.
                if (Values(args).Count > 0)
                {
                    var suggestion = await SuggestSettingsAsync(args, ct);
                    if (suggestion.Failed) throw new CapabilityBlockedException(suggestion.Message);
                }
                var execution = (ICompanionExecution)HostInspection!;
                var tool = args["tool_id"]!.GetValue<string>();
                // current_settings true skips resolution and passes an empty dictionary to the
                // planner, instead of supplied or remembered values.
                var values = args["current_settings"]?.GetValue<bool>() == true
                    ? new Dictionary<string, string>()
                    : await ResolveSettingsAsync(args, ct);
                var plan = await execution.PlanAsync(tool, values, ct);
                // Any reported problem blocks the run even when the plan is marked runnable. The
                // message prefers the single Blocker and otherwise joins all problems.
                if (!plan.Runnable || plan.Problems.Count > 0)
                    throw new CapabilityBlockedException(plan.Blocker ?? string.Join(" ", plan.Problems));
                // Replaces the arguments with just the plan id and tool id, and uses the plan
                // steps, separated by blank lines, as the text shown for approval.
                return new CapabilityPreparation(
                    new JsonObject { ["plan"] = plan.PlanId, ["tool_id"] = args["tool_id"]!.DeepClone() },
                    string.Join("\n\n", plan.Steps));
            });

        // Element ids are strings, capped at 500 items by the schema, together with the document
        // they belong to.
        var selectionSchema = CapabilityRegistry.ObjectSchema(("document_id", "string"), ("element_ids", "array"));
        selectionSchema["properties"]!["element_ids"]!["items"] = new JsonObject { ["type"] = "string" };
        selectionSchema["properties"]!["element_ids"]!["maxItems"] = 500;
        Capabilities.Register(
            new("selection_set", "Select elements", CapabilityKind.Selection, selectionSchema, false,
                CapabilityApproval.None, false, true,
                "Read back the active selection and compare exact element IDs",
                "Select existing elements using document_id and element IDs obtained from inspect_selection. An empty list clears selection; no model data is changed.",
                true),
            async (args, ct) =>
            {
                // Each array item is read as a string, so a non-string item throws. An empty array
                // clears the selection.
                var change = await ((ICompanionSelection)HostInspection!).SetSelectionAsync(
                    args["document_id"]!.GetValue<string>(),
                    ((JsonArray)args["element_ids"]!).Select(n => n!.GetValue<string>()).ToArray(), ct);
                // Success depends only on the host's Verified flag, and the host's message is
                // passed through unchanged.
                return new CapabilityResult(change.Verified ? "completed" : "failed", change.Message, change.Verified,
                    JsonSerializer.SerializeToNode(change));
            },
            available: () => HostInspection is ICompanionSelection && _hasDocument && !_interactiveBusy);
    }
}
