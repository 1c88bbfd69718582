namespace PetCompanion.Core.Ai;

/// <summary>
/// A model the pet can offer, tied to the resources it needs.
/// </summary>
public sealed record AiModel(
    string Id,
    string Title,
    AiDownload File,
    string Description)
{
    /// <summary>Context window in tokens, prompt and reply together.</summary>
    public int ContextTokens { get; init; } = 16_384;
    /// <summary>Largest serialized request body in characters.</summary>
    public int ContextCharacters { get; init; } = 40_000;
    /// <summary>Largest stored tool result in characters.</summary>
    public int ToolResultCharacters { get; init; } = 14_000;
    /// <summary>Longest reply the pet is willing to wait for.</summary>
    public int ReplyTokens { get; init; } = 450;
    /// <summary>The vision projector that lets this brain read a picture. Optional: left out, the model runs without pictures.</summary>
    public AiDownload? Vision { get; init; }
}
