namespace PetCompanion.Core.Chat;

/// <summary>
/// What the local model read from one message before answering it: the need with "it" and
/// "that" resolved, one of <see cref="Intents"/>, a catalogue tool id or empty, and the product
/// asked about or empty.
/// </summary>
public sealed record Understanding(string Need, string Intent, string ToolId, string Product)
{
    /// <summary>The intents the model may name; anything else is read as "other".</summary>
    public static IReadOnlyList<string> Intents { get; } =
    [
        "my_account", "my_pixels", "buy", "cancel", "open_tool", "selection", "tool_help", "tool_settings",
        "find_tool", "troubleshoot", "product_info", "history", "support", "suggest_feature", "greeting", "other",
    ];
}
