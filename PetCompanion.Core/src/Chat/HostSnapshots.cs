using System;
using System.Collections.Generic;

namespace PetCompanion.Core.Chat;

/// <summary>
/// Quantities measured for one model element (length, area, volume, thickness).
/// </summary>
public sealed record ElementQuantity(
    string Id,
    string Category,
    string Family,
    string Type,
    double? LengthFeet,
    double? AreaSquareFeet,
    double? VolumeCubicFeet,
    double? ThicknessFeet = null);

/// <summary>
/// Quantity inspection of a selection, with the per-element quantities.
/// </summary>
public sealed record QuantityInspection(
    DateTimeOffset ObservedAt,
    int Count,
    IReadOnlyList<ElementQuantity> Elements,
    bool Truncated,
    string? Unavailable = null);

/// <summary>
/// One parameter value read off a model element.
/// </summary>
public sealed record ParameterReading(
    string Id,
    string Category,
    string Type,
    string Scope,
    string Value);

/// <summary>
/// Cross-selection scan for one named parameter, with the per-element readings.
/// </summary>
public sealed record ParameterAcrossSelection(
    DateTimeOffset ObservedAt,
    int Count,
    string Parameter,
    IReadOnlyList<ParameterReading> Values,
    bool Truncated,
    string? Unavailable = null);

/// <summary>
/// Element count for one category of the project.
/// </summary>
public sealed record ProjectCategoryCount(string Category, int Count);
