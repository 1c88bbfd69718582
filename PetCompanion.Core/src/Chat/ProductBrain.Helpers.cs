/*
 * Helper members of the companion's partial class: remembering recommended tool settings after
 * they are applied, reporting the live state of open tools, and shared word sets, patterns and
 * small formatting helpers. RememberAppliedSettingsAsync and OpenToolStateAsync share the
 * _suggestedSettings map. The first stores one draft per tool id, and the second reads that draft
 * back as a "recommended" entry next to the live picks. Both cast HostInspection to
 * ICompanionToolSettings, so they need it to be set and to implement that interface.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Navigation;

namespace PetCompanion.Core.Chat;

/// <summary>The live deterministic companion after on-device fine-tuning. No network, no model file, no private source.</summary>
public sealed partial class ProductBrain : IPetBrain
{
    /// <summary>
    /// A draft is stored only when the tool reads back as open with no unavailability reason;
    /// otherwise any earlier draft for that tool stays. A new draft replaces the old one and keeps
    /// the applied values under canonical keys, a baseline of every live setting, and the tool's
    /// context.
    /// </summary>
    private async Task RememberAppliedSettingsAsync(string tool, IReadOnlyDictionary<string, string> values, CancellationToken cancel)
    {
        var view = await ((ICompanionToolSettings)HostInspection!).ReadAsync(tool, cancel);
        if (view is { Open: true, Unavailable: null })
            _suggestedSettings[tool] = new SettingsDraft(
                DateTimeOffset.UtcNow,
                new Dictionary<string, string>(CanonicalKeys(view, values)),
                view.Settings.ToDictionary(s => s.Key, s => s.Value),
                view.Context);
    }

    private async Task<CapabilityResult> OpenToolStateAsync(CancellationToken cancel)
    {
        var host = (ICompanionToolSettings)HostInspection!;
        var open = await host.OpenToolsAsync(cancel);
        // When the host reports availability, that list is used. When it can execute but reports
        // no availability, every open tool counts as runnable. Otherwise the list is empty, so no
        // tool can be ready.
        IReadOnlyList<string> runnable = HostInspection is ICompanionExecutionAvailability availability
            ? await availability.RunnableToolsAsync(cancel)
            : HostInspection is ICompanionExecution ? open : Array.Empty<string>();
        var tools = new List<object>();
        // At most eight open tools are read, and views that do not report themselves open are
        // skipped.
        foreach (var id in open.Take(8))
        {
            var view = await host.ReadAsync(id, cancel);
            if (view is not { Open: true }) continue;
            _suggestedSettings.TryGetValue(id, out var draft);
            // Picks keep at most 16 active settings that have a non-empty value and are not of
            // kind "text".
            var picks = view.Settings
                .Where(s => s.Active && s.Value.Length > 0 && s.Kind != "text")
                .Take(16)
                .ToDictionary(s => s.Key, s => s.Value);
            // A null WindowVisible counts as visible. If the visibility is null, both reasons are
            // null and the id is runnable, ready is true; the same case with WindowVisible false
            // gives false.
            tools.Add(new
            {
                id,
                tool = view.ToolName,
                open = view.Open,
                windowVisible = view.WindowVisible,
                context = view.Context,
                picks,
                ready = view.WindowVisible != false && view.Unavailable == null && view.GenerationBlocker == null && runnable.Contains(id),
                unavailable = view.Unavailable,
                generationBlocker = view.GenerationBlocker,
                recommended = draft?.Values,
                recommendationNote = draft == null ? null : "Remembered recommendation, not proof of application. Compare live values; empty values on Apply/Run revalidate and use this recommendation."
            });
        }
        return new CapabilityResult(
            "observed",
            "Live tool picks and readiness. These are separate from Revit's whole-element selection.",
            true,
            JsonSerializer.SerializeToNode(new { observedAt = DateTimeOffset.UtcNow, tools }),
            null);
    }

    /// <summary>
    /// Ordinal comparison, so capability names must match exactly, including case.
    /// </summary>
    private static readonly HashSet<string> ProjectReads = new(["inspect_selection", "project_inventory", "selection_quantities", "compare_parameter", "recent_activity", "project_query", "model_health"], StringComparer.Ordinal);

    /// <summary>
    /// Every entry is passed through Stem, so a word must be stemmed the same way before lookup.
    /// </summary>
    private static readonly HashSet<string> GenericWords = new(new[] { "parameter", "read", "show", "value", "the", "can", "you", "what", "are", "element", "selected", "selection", "type", "instance", "property", "properties", "detail", "all", "for", "please", "list", "give", "tell", "about", "its", "their", "them", "those", "these", "with", "and", "that", "this", "from", "see", "get", "data", "info", "information", "model", "revit", "one" }.Select(Stem));

    private static readonly string CancelFacts = "To cancel an AI plan, open User Account and choose Manage subscription, or use the PixyCloud account dashboard online. The plan stays fully active until the end of the period already paid for. After that the monthly Pixel allowance stops, but one-time Pixels (Starter Pack, trial) stay usable. Published AR models and 360 panoramas are kept for 7 more days after all AI plans end, then deleted from PixyCloud; copies saved on the computer in Documents\\SysaVik stay. Pixy can't cancel anything itself.";

    /// <summary>
    /// Matches English undo phrases on word boundaries, plus the Arabic phrases, ignoring case.
    /// </summary>
    private static readonly Regex UndoAsk = new(@"\b(undo|revert|roll ?back|take (it|that) back|remove what (you|it) (made|created|generated))\b|تراجع|الغاء التوليد|إلغاء التوليد", RegexOptions.IgnoreCase);

    private static readonly Regex LockWords = new(@"\b(lock(ed|s)?|grey(ed)?|gray(ed)?|disabled|unavailable|(can'?t|cannot|won'?t|doesn'?t) (open|start|use|run|click)|not clickable)\b", RegexOptions.IgnoreCase);

    private static readonly Regex HoverWords = new(@"\bhover\w*|\bpoint(ing)? (at|to)\b|\bmov(e|ing|ement)\b|\bwalk (me )?through\b|\bshow me (where|how)\b|\bguide me\b|\brefer(ring)?\b", RegexOptions.IgnoreCase);

    private static readonly Regex Promise = new(@"[^.!?\n]*\b(here is the button|here's the button|here are the buttons|button (below|underneath)|the button to|click the button|use the button|i('ll| will| can) open (it|that|this|the [\w ]{1,30}?) for you( now)?|i('ve| have) opened)\b[^.!?\n]*[.!?:]?", RegexOptions.IgnoreCase);

    /// <summary>
    /// Case-sensitive: in "Export to Cloud button" the name is "Export to Cloud". The lowercase
    /// second branch catches forms such as "search bar".
    /// </summary>
    private static readonly Regex NamedControl = new(@"\b(?<name>[A-Z][\w'&-]*(?:\s+(?:[A-Z][\w'&-]*|to|of|and|on))*)\s+(?:button|tab|bar|menu)s?\b|\b(?<name>search|help)\s+(?:bar|tab|menu|box)\b");

    internal static readonly string[] RevitEditActions = ["set_parameter", "copy_parameter", "text_case", "fill_missing", "renumber", "change_type", "color_by_parameter", "clear_colors", "apply_template", "create_sheets", "sheets_for_views", "create_plans", "tag_untagged", "create_levels", "copy_to_levels", "place_rooms", "compute_parameter", "floors_from_rooms", "ceilings_from_rooms", "import_csv", "create_grids", "room_elevations", "place_along", "repeat_on_levels"];

    internal static readonly string[] RevitWorkCapabilities = ["revit_navigate", "revit_edit", "revit_export", "standards_check"];

    /// <summary>
    /// Returns null when no value is present, including for empty input. Otherwise nulls count as
    /// zero: for [1.5, null, 2] with factor 2 the result is 7.
    /// </summary>
    internal static double? ScaledSum(IEnumerable<double?> values, double factor) =>
        values.Any(v => v.HasValue) ? Math.Round(values.Sum(v => v.GetValueOrDefault()) * factor, 3) : null;

    /// <summary>
    /// Null Buttons give false, and a RevertRun button counts only if Offerable accepts it.
    /// </summary>
    private bool HasOfferableRevert(KeyValuePair<string, CapabilityResult> result) =>
        result.Value.Buttons?.Any(b => b.Kind == CompanionActionKind.RevertRun && Offerable(b)) == true;

    private CompanionAction ResolveAction(string id) => CompanionActions.Resolve(id, "", Reference);

    internal static string WithUnit(JsonNode? value, string unit) =>
        value != null ? value.ToString() + " " + unit : "unavailable";

    /// <summary>
    /// Drops one trailing parenthesised suffix, then keeps letters and digits in lower case, so
    /// "Wall Height (mm)" becomes "wallheight".
    /// </summary>
    internal static string NormalizeLabel(string? text) =>
        new(Regex.Replace(text ?? "", @"\s*\([^)]*\)\s*$", "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private sealed record Direct(ChatReply Reply, string Note, string? Facts = null, bool Private = false);

    /// <summary>
    /// Values holds the applied keys, and Baseline holds every live setting at the moment the draft
    /// was remembered.
    /// </summary>
    private sealed record SettingsDraft(DateTimeOffset Created, IReadOnlyDictionary<string, string> Values, IReadOnlyDictionary<string, string> Baseline, string Context);
}
