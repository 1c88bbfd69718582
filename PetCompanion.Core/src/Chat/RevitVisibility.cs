using System;
using System.Collections.Generic;

namespace PetCompanion.Core.Chat;

/// <summary>One selected element with its category, name, family, type, and its instance and
/// type parameter blocks.</summary>
public sealed record SelectedElement(
    string Id,
    string Category,
    string Name,
    string Family,
    string Type,
    IReadOnlyList<ElementParameter> InstanceParameters,
    IReadOnlyList<ElementParameter> TypeParameters,
    bool Truncated);

/// <summary>One inspection of the current selection, taken at <see cref="ObservedAt"/>.</summary>
public sealed record SelectionInspection(
    DateTimeOffset ObservedAt,
    int Count,
    IReadOnlyList<SelectedElement> Elements,
    bool ParametersIncluded,
    string? Unavailable = null)
{
    /// <summary>
    /// Defaults to an empty string, so a record built without setting DocumentId never holds null,
    /// and the positional constructor and equality stay unchanged by this init-only property.
    /// </summary>
    public string DocumentId { get; init; } = "";
}
