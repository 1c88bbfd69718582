namespace PetCompanion.Core.Chat;

/// <summary>
/// Kind is a free string; nothing here limits its values.
/// </summary>
public sealed record ActivityEntry(DateTimeOffset At, string Kind, string Text);
