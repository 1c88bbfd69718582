namespace PetCompanion.Core.Help;

/// <summary>
/// Guided tool-help step model, shared by the panel and the Settings preview. Every guided step
/// has text + choices; a step with <see cref="HelpAction.None"/> is a support branch.
/// </summary>
public sealed record HelpChoice(string Id, string Label);

/// <summary>
/// Choices is stored exactly as passed, and MaxContentChoices is declared here for callers to check
/// against.
/// </summary>
public sealed record HelpPrompt(string Text, IReadOnlyList<HelpChoice> Choices)
{
    /// <summary>Hard rule: at most three content choices per page.</summary>
    public const int MaxContentChoices = 3;

    /// <summary>Whether a free-form question box is shown; false by default.</summary>
    public bool ShowsAskBox { get; init; }

    /// <summary>
    /// Defaults to false unless set in an initializer, the same as ShowsAskBox.
    /// </summary>
    public bool ShowsIcons { get; init; }
}

/// <summary>
/// Action defaults to None and ToolId to null, so a step built from a prompt alone is a support
/// branch that targets no tool. TourTools and TourTitle start empty, not null.
/// </summary>
public sealed record HelpStep(HelpPrompt Prompt, HelpAction Action = HelpAction.None, string? ToolId = null)
{
    /// <summary>
    /// When the step shows the Settings guided tour: the ordered list of tool ids the tour cycles
    /// through. Empty by default.
    /// </summary>
    public IReadOnlyList<string> TourTools { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Display title for the guided tour step. Empty = the step supplies its own title.
    /// </summary>
    public string TourTitle { get; init; } = "";
}
