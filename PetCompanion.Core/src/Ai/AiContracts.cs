/*
 * Records and a model contract for schema-constrained JSON chat completions: a model receives
 * messages, a JSON schema and a token limit, and returns an AiTurn holding text, tool calls and
 * token counts.
 */
using System.Text.Json.Nodes;

namespace PetCompanion.Core.Ai;

public sealed record AiToolRequest(string Kind, string ToolId, string Capability = "");

public sealed record AiTurn(string Content, IReadOnlyList<AiToolCall> ToolCalls)
{
    public string FinishReason { get; init; }
    public int? InputTokens { get; init; }
    public int? OutputTokens { get; init; }
    /// <summary>
    /// Computed on each read, true only when FinishReason is exactly "length"; null or any other
    /// value gives false.
    /// </summary>
    public bool Truncated => FinishReason == "length";
    public AiToolRequest? Request { get; init; }
    public bool ClaimsExecution { get; init; }
    public string ConversationContext { get; init; }
    public bool InvalidResponse { get; init; }
}

public interface IJsonChatModel
{
    Task<AiTurn> CompleteJsonAsync(IReadOnlyList<AiMessage> messages, JsonObject schema, int maxTokens, CancellationToken cancel);
    /// <summary>
    /// The default body forwards unchanged, so implementers need to override it only when they have
    /// a faster path.
    /// </summary>
    Task<AiTurn> CompleteJsonFastAsync(IReadOnlyList<AiMessage> messages, JsonObject schema, int maxTokens, CancellationToken cancel)
        => CompleteJsonAsync(messages, schema, maxTokens, cancel);
}
