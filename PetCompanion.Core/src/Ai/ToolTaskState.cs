/*
 * Immutable snapshot of one tool task that System.Text.Json can serialise, with the approval token
 * left out of the JSON.
 */
using System;
using System.Collections.Generic;
using PetCompanion.Core.Catalog;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PetCompanion.Core.Ai
{
    /// <summary>
    /// Only the first five values are required; the rest default to null or false.
    /// </summary>
    internal sealed record ToolTaskState(
        string Tool, string Goal, string Request, string Phase,
        DateTimeOffset At, string? Result = null, string? Status = null,
        bool SettingsIntent = false, IReadOnlyDictionary<string, string>? RequestedValues = null,
        [property: JsonIgnore] string? ApprovalToken = null);
}
