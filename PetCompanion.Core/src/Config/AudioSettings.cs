/*
 * Init-only audio options for sound effects, speech rate and pitch, and how much text is spoken.
 */
namespace PetCompanion.Core.Config;

public sealed record AudioSettings
{
    /// <summary>
    /// The default map matches effect names ignoring case; a map supplied through init keeps its
    /// own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Effects { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public int SpeechRate { get; init; } = 2;
    public int SpeechPitch { get; init; } = 2;
    public int MaxSpokenCharacters { get; init; } = 220;
}
