/*
 * Checks whether a capability chosen by the model fits the user's classified request before it
 * runs. Check returns null to allow the call, or a result that explains the refusal. Goal maps the
 * request kind to the one capability that is expected, and Check allows effectful calls only for
 * that goal or its declared preparations. Workflows are checked step by step. MissingAction builds
 * the reply used when no action was reported at all.
 */
using System.Text.Json.Nodes;
using PetCompanion.Core.Ai;

namespace PetCompanion.Core.Chat;

/// <summary>User-oriented plausibility checks for model-selected capabilities.</summary>
public static class CapabilityRequestPolicy
{
    internal const string CantDoHere = "I can't do that from the chat, so nothing was changed. You can do it yourself in Revit (for example, views open from the Project Browser) or in the Tortabex tool's own window.";
    internal const string NeedsButton = "I can't do that step from the chat, so nothing was changed. If a button is shown under my reply, use it; otherwise do it in Revit or in the tool's window.";
    /// <summary>
    /// Switch arms are tried in order, so a schedule-studio generate maps to schedule_make before
    /// the general generate arm. Unknown kinds give an empty id.
    /// </summary>
    public static string Goal(AiToolRequest request) => request.Kind switch
    {
        "recommend_settings" => "settings_suggest",
        "apply_recommended" => "settings_apply",
        "open_tool" => "ui_open_tool",
        "close_tool" => "ui_close_tool",
        "generate" when request.ToolId == "schedule-studio" => "schedule_make",
        "generate" or "generate_recommended" or "configure_and_generate" => "model_run_tool",
        "action" => request.Capability,
        _ => ""
    };

    /// <summary>
    /// The checks run in order: known, exposed, valid arguments, available. Observation
    /// capabilities pass at that point whatever was asked. Calls with an effect must also match the
    /// request's goal.
    /// </summary>
    public static CapabilityResult? Check(CapabilityRegistry registry, AiToolRequest? request, string id, JsonObject args)
    {
        if (id == "workflow")
        {
            // Entries that are not objects are skipped, and a step without arguments is validated
            // against an empty object.
            if (args["steps"] is not JsonArray steps)
                return CapabilityResult.Fail("The workflow has no valid steps.");
            foreach (var step in steps.OfType<JsonObject>())
            {
                if (step["capability"]?.ToString() == "workflow")
                    return CapabilityResult.Fail("Nested workflows are not supported.");
                // The first step that fails decides the outcome, and later steps are not checked.
                if (Check(registry, request, step["capability"]?.ToString() ?? "", step["arguments"] as JsonObject ?? []) is { } result)
                    return result;
            }
            return null;
        }
        var definition = registry.Find(id);
        if (definition is null)
            return new CapabilityResult("unsupported", CantDoHere);
        if (!definition.ExposeToModel)
            return new CapabilityResult("unsupported", NeedsButton);
        try { CapabilityRegistry.Validate(definition.InputSchema, args, "arguments"); }
        catch (ArgumentException) { return new CapabilityResult("invalid_arguments", "I couldn't use those inputs. Check the tool's required settings before trying this step again."); }
        if (!registry.IsAvailable(id))
            return new CapabilityResult("unavailable", "I can't use that action in the current session. Check that its tool and required project are open, then try again.");
        if (definition.Effect == CapabilityEffect.Observation)
            return null;
        // With no request, or a request that is only conversation, every effectful step is
        // refused.
        if (request is null || request.Kind is "answer" or "design_advice" or "unsupported")
            return CapabilityResult.Fail("You're asking for an explanation or review. I'll keep this step to reading and discussing the available information.");
        var goal = Goal(request);
        var requested = registry.Find(goal);
        // A goal of "workflow" only arises from an "action" request naming it, and it skips the
        // goal and preparation matching. For any other goal, requested is non-null past this
        // check.
        if (goal != "workflow" && (requested is null || !requested.ExposeToModel))
            return new CapabilityResult("unsupported", CantDoHere);
        if (goal != "workflow" && id != goal &&
            !requested!.Preparations.Contains(id, StringComparer.Ordinal))
            return CapabilityResult.Fail(
                "I didn't run that step, because it didn't fit what you asked. Tell me again what you'd like, for example the tool and the values.");
        // While only recommending, a settings, model or workflow effect is blocked, and a chip is
        // offered so the user can ask for the apply.
        if (request!.Kind == "recommend_settings" && definition.Effect is CapabilityEffect.Settings or CapabilityEffect.Model or CapabilityEffect.Workflow)
            return CapabilityResult.Fail("I only suggested values here and didn't fill anything in.") with
            {
                Suggestions = [new ChatSuggestion("Apply them", "apply them")]
            };
        if (request.Kind == "apply_recommended" && definition.Effect is CapabilityEffect.Model or CapabilityEffect.Workflow)
            return CapabilityResult.Fail("I only fill in the fields here; nothing is generated until you ask me to run the tool and approve the plan.");
        // ToolArgument names the argument that holds the tool id. The comparison is loose, so
        // "schedule-studio" and "Schedule Studio" both reduce to "schedulestudio" and match.
        if (request.ToolId.Length > 0 &&
            definition.ToolArgument is { } sameToolArgument && !SameTool(args[sameToolArgument]?.ToString(), request.ToolId))
            return CapabilityResult.Fail(
                $"You asked about {ToolName(request.ToolId)}, but that step was for {ToolName(args[sameToolArgument]?.ToString())}, so I didn't do it. " +
                "Nothing was changed. Tell me which tool you mean and I'll continue with that one.");
        return null;
    }

    public static bool IsConversation(AiToolRequest? request) =>
        request?.Kind is "answer" or "design_advice";
    /// <summary>
    /// Used when no action was reported. It tells apart a goal that needs a button, one that is
    /// unavailable now, and one whose result couldn't be confirmed.
    /// </summary>
    public static CapabilityResult MissingAction(CapabilityRegistry registry, AiToolRequest? request)
    {
        var id = request is null ? "" : Goal(request);
        var definition = registry.Find(id);
        if (definition is not null && !definition.ExposeToModel)
            return new CapabilityResult("unsupported", NeedsButton);
        if (id == "workflow" || (definition?.ExposeToModel == true))
        {
            // Availability isn't checked for workflows, which aren't looked up in the registry
            // here.
            if (id != "workflow" && !registry.IsAvailable(id))
                return new CapabilityResult("unavailable", "I can't use that action in the current session. Check that its tool and required project are open, then try again.");
            return CapabilityResult.Fail(
                "I couldn't confirm that this action finished. Check the current model or tool window before trying it again.");
        }
        return new CapabilityResult("unsupported", CantDoHere);
    }

    internal static bool SameTool(string? a, string? b) =>
        Key(a) == Key(b);

    /// <summary>
    /// Drops every character that isn't a letter or digit and lowercases the rest.
    /// </summary>
    private static string Key(string? id) =>
        new string((id ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    internal static string ToolName(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "another tool";
        if (id.Contains(' ')) return id.Trim();
        // Splits on hyphens and underscores and capitalises each word, so "schedule-studio"
        // becomes "Schedule Studio". Ids that already contain a space are only trimmed.
        return string.Join(" ", id.Split(['-', '_'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }
}
