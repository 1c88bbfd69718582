using PetCompanion.Core.Catalog;

namespace PetCompanion.Core.Chat;

/// <summary>
/// One tool, with the score it earned for a question and why it earned it.
/// </summary>
public sealed record ToolMatch(ToolEntry Tool, double Score, string Why);
