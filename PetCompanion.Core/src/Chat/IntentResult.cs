namespace PetCompanion.Core.Chat;

/// <summary>A classification and how far we trust it.</summary>
public sealed record IntentResult(ChatIntent Intent, double Confidence, ProblemKind Problem = ProblemKind.General);
