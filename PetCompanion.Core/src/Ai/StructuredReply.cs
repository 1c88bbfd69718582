using System.Text.Json;
using System.Text.Json.Nodes;

namespace PetCompanion.Core.Ai;

/// <summary>
/// Reads a schema-constrained model reply: the reply's text must be one JSON object that
/// satisfies the JSON schema the request carried (types, required fields, enums, lengths and no
/// extra fields where the schema forbids them).
/// </summary>
internal static class StructuredReply
{
    /// <summary>False, with the reason, when the turn was cut off, is not JSON or breaks the schema.</summary>
    public static bool TryRead(AiTurn turn, JsonObject schema, string name, out JsonObject? reply, out string reason)
    {
        reply = null;
        if (turn.Truncated)
        {
            reason = name + ": the reply was cut off";
            return false;
        }
        JsonNode? parsed;
        try { parsed = JsonNode.Parse(turn.Content ?? ""); }
        catch (JsonException) { parsed = null; }
        if (parsed is not JsonObject value)
        {
            reason = name + ": the reply is not a JSON object";
            return false;
        }
        var problem = Check(value, schema, name);
        if (problem != null)
        {
            reason = problem;
            return false;
        }
        reply = value;
        reason = "";
        return true;
    }

    /// <summary>Null when <paramref name="value"/> satisfies <paramref name="schema"/>; otherwise what is wrong, at <paramref name="path"/>.</summary>
    internal static string? Check(JsonNode? value, JsonObject schema, string path)
    {
        if (schema["anyOf"] is JsonArray anyOf)
            return anyOf.OfType<JsonObject>().Any(option => Check(value, option, path) == null)
                ? null : path + " matches none of the allowed shapes";
        if (schema["enum"] is JsonArray allowed && !allowed.Any(a => JsonNode.DeepEquals(a, value)))
            return path + " is not one of the allowed values";
        switch (schema["type"]?.ToString())
        {
            case "object":
                if (value is not JsonObject obj) return path + " should be an object";
                var properties = schema["properties"] as JsonObject;
                foreach (var required in (schema["required"] as JsonArray ?? new JsonArray()).Select(r => r!.ToString()))
                    if (!obj.ContainsKey(required)) return path + "." + required + " is missing";
                foreach (var (key, item) in obj)
                {
                    if (properties?[key] is JsonObject itemSchema)
                    {
                        if (Check(item, itemSchema, path + "." + key) is { } inner) return inner;
                    }
                    else if (schema["additionalProperties"]?.GetValue<bool>() == false)
                        return path + "." + key + " is not allowed";
                }
                return null;
            case "array":
                if (value is not JsonArray array) return path + " should be an array";
                if (schema["maxItems"] is JsonValue max && array.Count > max.GetValue<int>()) return path + " has too many items";
                if (schema["minItems"] is JsonValue min && array.Count < min.GetValue<int>()) return path + " has too few items";
                if (schema["items"] is JsonObject items)
                    for (var i = 0; i < array.Count; i++)
                        if (Check(array[i], items, path + "[" + i + "]") is { } inner) return inner;
                return null;
            case "string":
                if (value is not JsonValue text || text.GetValueKind() != JsonValueKind.String) return path + " should be text";
                if (schema["maxLength"] is JsonValue maxLength && text.GetValue<string>().Length > maxLength.GetValue<int>())
                    return path + " is too long";
                return null;
            case "integer":
                return value is JsonValue whole && whole.GetValueKind() == JsonValueKind.Number && whole.TryGetValue<long>(out _)
                    ? null : path + " should be a whole number";
            case "number":
                return value is JsonValue number && number.GetValueKind() == JsonValueKind.Number ? null : path + " should be a number";
            case "boolean":
                return value is JsonValue flag && flag.GetValueKind() is JsonValueKind.True or JsonValueKind.False
                    ? null : path + " should be true or false";
            default:
                return null;
        }
    }
}

public sealed partial class LlamaChatModel
{
    /// <summary>
    /// Turns a reply to <see cref="BuildStructuredRequest"/> into a typed turn: the reply text,
    /// the calls to offered capabilities, the request it describes and whether it claims an
    /// action ran. A reply that is not the constrained object comes back with no calls and
    /// <see cref="AiTurn.InvalidResponse"/> set.
    /// </summary>
    internal static AiTurn ParseStructuredResponse(AiTurn turn, IReadOnlyList<AiTool> tools)
    {
        JsonObject? reply = null;
        try { reply = JsonNode.Parse(turn.Content ?? "") as JsonObject; }
        catch (JsonException) { }
        if (reply == null)
            return turn with { ToolCalls = Array.Empty<AiToolCall>(), InvalidResponse = true };
        var offered = tools.Select(t => t.Name).ToHashSet(StringComparer.Ordinal);
        var calls = new List<AiToolCall>();
        foreach (var call in (reply["calls"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var capability = call["capability"]?.ToString() ?? "";
            // A call to anything that was not offered is dropped, never run.
            if (!offered.Contains(capability)) continue;
            calls.Add(new AiToolCall("call_" + (calls.Count + 1), capability,
                (call["arguments"] as JsonObject)?.ToJsonString() ?? "{}"));
        }
        var request = reply["request"] as JsonObject;
        return turn with
        {
            Content = reply["reply"]?.ToString() ?? "",
            ToolCalls = calls,
            Request = request == null ? null : new AiToolRequest(
                request["kind"]?.ToString() ?? "", request["tool_id"]?.ToString() ?? "", request["capability"]?.ToString() ?? ""),
            ClaimsExecution = reply["reply_kind"]?.ToString() == "execution_result",
            ConversationContext = reply["context"]?.ToString() ?? "",
            InvalidResponse = reply["reply"] is null,
        };
    }
}
