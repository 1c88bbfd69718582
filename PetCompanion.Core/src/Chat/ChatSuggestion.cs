namespace PetCompanion.Core.Chat;

/// <summary>A follow-up prompt shown as a button under a reply so beginners don't have to guess what to type.</summary>
public sealed record ChatSuggestion(string Label, string Utterance);
