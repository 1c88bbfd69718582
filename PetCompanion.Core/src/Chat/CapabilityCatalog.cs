/*
 * Describes capabilities and the results they return. A definition takes its default effect from
 * its kind. A result is classified as failed or not by its status string. It can be serialized as
 * JSON or turned into a chat reply.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PetCompanion.Core.Chat;

public sealed record CapabilityDefinition(
    string Id, string Name, CapabilityKind Kind, JsonObject InputSchema,
    bool ModifiesModel, CapabilityApproval Approval, bool RequiresOpenWindow,
    bool SupportsDirectExecution, string Verification, string Description,
    bool ExposeToModel = true)
{
    /// <summary>
    /// Read maps to Observation, Selection to Selection and ModelOperation to Model, while any
    /// other kind falls back to Navigation; an init value overrides this.
    /// </summary>
    public CapabilityEffect Effect { get; init; } = Kind switch { CapabilityKind.Read => CapabilityEffect.Observation, CapabilityKind.Selection => CapabilityEffect.Selection, CapabilityKind.ModelOperation => CapabilityEffect.Model, _ => CapabilityEffect.Navigation };
    public string? ToolArgument { get; init; }
    public IReadOnlyList<string> Preparations { get; init; } = Array.Empty<string>();
}
public sealed record CapabilityResult(string Status, string Message, bool Verified = false, JsonNode? Evidence = null, IReadOnlyList<CompanionAction>? Buttons = null)
{
    /// <summary>
    /// Only the last result whose status is not "observed" counts. If that status is "suggested" or
    /// "applied" it is returned, so ["applied","observed"] gives "applied"; an empty or
    /// all-observed list gives "completed".
    /// </summary>
    internal static string VerifiedSequenceStatus(IReadOnlyList<CapabilityResult> results) =>
        results.LastOrDefault(r => r.Status != "observed")?.Status is "suggested" or "applied" ? results.Last(r => r.Status != "observed").Status : "completed";
    public bool Failed => Status is "failed" or "unavailable" or "unsupported" or "invalid_arguments" or "cancelled" or "none_open"
        or "stale" or "no_single_match" or "blocked" or "partial" or "rejected";
    public IReadOnlyList<ChatSuggestion> Suggestions { get; init; } = Array.Empty<ChatSuggestion>();
    /// <summary>
    /// Buttons and Suggestions are left out of the JSON.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new { Status, Message, Verified, Evidence });
    /// <summary>
    /// "unverified" also marks the reply failed, though Failed excludes it; null Buttons become an
    /// empty list.
    /// </summary>
    public ChatReply ToReply() => new()
    {
        Text = Message, OperationFailed = Failed || Status == "unverified", ActionButtons = Buttons ?? Array.Empty<CompanionAction>(),
        ActionStatus = Status, ActionVerified = Verified, Suggestions = Suggestions
    };
    public static CapabilityResult Fail(string message) => new("failed", message);
}
public sealed record CapabilityPreparation(JsonObject ExecutionArguments, string Summary);
public sealed class CapabilityBlockedException : Exception { public CapabilityBlockedException(string message) : base(message) { } }
