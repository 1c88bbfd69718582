/*
 * Timestamped inventory result for one document; Unavailable is the only optional parameter and
 * defaults to null.
 */
namespace PetCompanion.Core.Chat;

public sealed record ProjectInventory(
    DateTimeOffset ObservedAt,
    string DocumentId,
    string Project,
    string Scope,
    string View,
    int Counted,
    IReadOnlyList<ProjectCategoryCount> Categories,
    bool Truncated,
    string? Unavailable = null);
