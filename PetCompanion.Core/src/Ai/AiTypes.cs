using System.Text.Json.Nodes;

namespace PetCompanion.Core.Ai;

public sealed record AiMessage(
    string Role,
    string Content = null!,
    IReadOnlyList<AiToolCall>? ToolCalls = null,
    string? ToolCallId = null)
{
    public string? ImageDataUrl { get; init; }
    public string? SecondImageDataUrl { get; init; }

    public static AiMessage System(string text) => new("system", text);
    public static AiMessage User(string text) => new("user", text);

    /// <summary>State for the model, sent under its own "context" role.</summary>
    public static AiMessage Context(string text) => new("context", text);
    public static AiMessage Assistant(string text) => new("assistant", text);

    /// <summary>
    /// The result text is made readable before it is stored, and the call id ties it back to the
    /// request.
    /// </summary>
    public static AiMessage ToolResult(string callId, string json)
        => new("tool", Readable(json), null, callId);

    /// <summary>Tool results are JSON, which must stay valid, but \uXXXX
    /// escapes copied into a reply read as gibberish ("\u2728" in place of ✨).
    /// Decode every escape that denotes a real character back into text;
    /// escaped quotes, backslashes and control characters are left as they were.</summary>
    internal static string Readable(string json) => global::System.Text.RegularExpressions.Regex.Replace(
        json,
        // \u0022 (quote) and \u005C (backslash) must stay escaped elsewhere in
        // the JSON. A \u preceded by an odd number of backslashes is not an
        // escape (its backslash is itself escaped); the lookbehind requires an
        // even run of backslashes before the one that starts the escape.
        @"(?<=(?:^|[^\\])(?:\\\\)*)\\u([0-9A-Fa-f]{4})",
        m =>
        {
            int code = global::System.Convert.ToInt32(m.Groups[1].Value, 16);
            // Control characters below 32, the quote (34) and the backslash (92) keep their escape
            // so the JSON stays valid; every other code becomes its literal character.
            return code >= 32 && code != 34 && code != 92
                ? ((char)code).ToString()
                : m.Value;
        });
}
/// <summary>
/// ArgumentsJson holds the arguments as a raw JSON string, not parsed.
/// </summary>
public sealed record AiToolCall(string Id, string Name, string ArgumentsJson);

public sealed record AiTool(string Name, string Description, JsonObject Parameters)
{
    /// <summary>Reads the open Revit model itself: its contents, counts, quantities and health.</summary>
    public bool IsModelQuery => Name is "project_inventory" or "project_query" or "model_health"
        or "selection_quantities" or "inspect_selection" or "compare_parameter" or "standards_check";

    /// <summary>Reads Pixy's own record of what happened earlier this session.</summary>
    public bool IsMemoryQuery => Name is "recent_activity";
}
