using System;
using System.Linq;

namespace PetCompanion.Core.Chat;

/// <summary>One explicit way the app may help on the referenced page.</summary>
public sealed record CompanionAction(
    string Id, string Label, CompanionActionKind Kind, string Target = "");

/// <summary>
/// Maps a model-emitted action id onto a fixed, ready-made action. The model's
/// target is used ONLY to choose between the fixed actions below — it is never
/// turned into a URL or a host operation of its own. Any unknown pair resolves
/// to null, and <see cref="IsValid"/> re-derives the expected action and
/// requires an exact match.
/// </summary>
public static class CompanionActions
{
    /// <summary>A Cloud-retry target is a minted id verbatim — NEVER a question:
    /// "cloud_" followed by 32 lower-case hex digits.</summary>
    private static bool IsCloudRetryId(string target) =>
        target.Length == 38 && target.StartsWith("cloud_", StringComparison.Ordinal)
        && target.Skip(6).All(c => char.IsAsciiHexDigitLower(c));
    /// <summary>
    /// Matches on the exact (id, target) pair; an id with an unexpected target falls through to
    /// null. Tool-targeted actions need a reference and a catalogued tool, so a null reference
    /// yields null for them. Checkout needs a catalogued option id, and a feature idea must be at
    /// most 1,800 characters after trimming, free of detected secrets, and free of control
    /// characters other than tab, newline and carriage return.
    /// </summary>
    public static CompanionAction? Resolve(
        string id, string target = "", CompanionReference? reference = null) => (id, target) switch
        {
            ("account", "") => new(id, "Open Account", CompanionActionKind.Account),
            ("settings", "") => new(id, "Open Settings", CompanionActionKind.Settings),
            ("suggest-feature", var idea)
                when idea.Trim().Length <= 1800 &&
                    !FeatureSuggestion.ContainsSecret(idea) &&
                    !idea.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')) =>
                new(id, "Suggest This to the Tortabex Team",
                    CompanionActionKind.FeatureSuggestion, idea.Trim()),
            ("checkout", var productId) when CheckoutCatalog.Find(productId) is { } option =>
                new(id, "Open Checkout — " + option.Label,
                    CompanionActionKind.PurchasePage, productId),
            ("buy-pixels", "") => new(id, "Buy AI Pixels",
                CompanionActionKind.PurchasePage, "pixels"),
            ("view-plans", "") => new(id, "View AI Plans",
                CompanionActionKind.PurchasePage, "plans"),
            ("available-plans", "") => new(id, "View Available Plans",
                CompanionActionKind.PurchasePage, "plans"),
            ("support", "") => new(id, "Contact Support", CompanionActionKind.Support),
            ("history", "") => new(id, "Open Chat History", CompanionActionKind.History),
            ("inspect-access", "") => new(id, "Retry Diagnosis",
                CompanionActionKind.InspectAccess),
            ("inspect-selection", "") => new(id, "Inspect Selected Element",
                CompanionActionKind.InspectSelection),
            ("element-parameters", "") => new(id, "View Element Parameters",
                CompanionActionKind.InspectSelection, "parameters"),
            ("documentation", var toolId) when reference?.Tools.Find(toolId) is not null =>
                new(id, "View Instructions", CompanionActionKind.Documentation, toolId),
            ("instructions", var toolId) when reference?.Tools.Find(toolId) is not null =>
                new(id, "Show Instructions", CompanionActionKind.Documentation, toolId),
            ("show-ribbon", var toolId) when reference?.Tools.Find(toolId) is { } tool =>
                new(id, "Show on Ribbon", CompanionActionKind.ShowRibbon, tool.Id),
            ("open-tool", var toolId) when reference?.Tools.Find(toolId) is { } tool =>
                new(id, "Open " + tool.Name, CompanionActionKind.OpenTool, tool.Id),
            ("close-tool", var toolId) when reference?.Tools.Find(toolId) is { Windows: { Count: > 0 } } tool =>
                new(id, "Close " + tool.Name, CompanionActionKind.CloseTool, tool.Id),
            ("tour-tool", var toolId) when reference?.Tools.Find(toolId) is { } tool =>
                new(id, "Walk Me Through " + tool.Name,
                    CompanionActionKind.Tour, tool.Id),
            ("explain-hover", "") =>
                new(id, "Explain What I Hover Over", CompanionActionKind.HoverNarration),
            // The Apply button commits a PROPOSAL the app itself assembled — the
            // pet's free text never rides along.
            ("apply-tool-settings", var proposalId)
                when ToolSettingsIds.IsProposalId(proposalId) =>
                new(id, "Apply These Settings",
                    CompanionActionKind.ApplyToolSettings, proposalId),
            // Buttons act only on the two ids the HOST minted, and only on the
            // exact command derived from them.
            ("run-plan", var planId) when ExecutionIds.IsPlanId(planId) =>
                new(id, "Run This Plan", CompanionActionKind.RunPlan, planId),
            ("undo-run", var runId) when ExecutionIds.IsRunId(runId) =>
                new(id, "Undo This Run", CompanionActionKind.RevertRun, runId),
            // The Cloud button re-asks ONE question on another provider. Its
            // target is the host-minted retry id verbatim — never a question.
            ("cloud-retry", var retryId) when IsCloudRetryId(retryId) =>
                new(id, "Answer in the Cloud", CompanionActionKind.CloudRetry, retryId),
            // The button says what an answer costs.
            ("cloud-send", var retryId) when IsCloudRetryId(retryId) =>
                new(id, "Send to the Cloud (1 Pixel)",
                    CompanionActionKind.CloudRetry, retryId),
            // Re-asks the question on the local model.
            ("local-retry", var retryId) when IsCloudRetryId(retryId) =>
                new(id, "Ask the AI on This PC", CompanionActionKind.CloudRetry, retryId),
            _ => null,
        };

    /// <summary>
    /// Rebuilds the action from its id and target and requires record equality with everything but
    /// the label, so a changed kind or target fails. The label is copied from the action, so a
    /// changed label still passes.
    /// </summary>
    public static bool IsValid(CompanionAction action, CompanionReference reference)
    {
        // PurchasePage and InspectSelection actions store a fixed target ("pixels", "plans",
        // "parameters") that Resolve does not accept as input, so those resolve from an empty
        // target. Checkout is the one PurchasePage exception, because its target is the product
        // id.
        string target = action.Id == "checkout" ? action.Target
            : action.Kind is CompanionActionKind.PurchasePage or CompanionActionKind.InspectSelection ? ""
            : action.Target;
        // For example, a checkout action for "studio" passes only while Find("studio") still
        // exists and the kind is still PurchasePage.
        return Resolve(action.Id, target, reference) is { } expected &&
            expected with { Label = action.Label } == action;
    }

    /// <summary>
    /// Only ids listed here have a destination; any other id, including "checkout", returns null
    /// from this overload.
    /// </summary>
    public static string? Destination(string id) => id switch
    {
        "buy-pixels" => CheckoutCatalog.StarterPackUrl,
        // Site terminology: "AI Plans" (the single "available-plans" id is
        // retained). Both offerings live on #tools.
        "view-plans" => "https://plugin-store.example/#tools",
        "available-plans" => "https://plugin-store.example/#tools",
        _ => null,
    };

    /// <summary>Destination for a resolved action: a checkout id names its own
    /// page (<see cref="CheckoutOption.Url"/>); everything else goes through <see cref="Destination(string)"/>.</summary>
    public static string? Destination(CompanionAction action) =>
        action.Id == "checkout" ? CheckoutCatalog.Find(action.Target)?.Url : Destination(action.Id);
}
