using System;
using System.Collections.Generic;

namespace PetCompanion.Core.Chat;

/// <summary>One tool's access observation: whether it is enabled, the gate that applied, the
/// time it was applied, and a refresh-pending flag.</summary>
public sealed record ToolAccessObservation(
    string Tool,
    string Panel,
    bool Enabled,
    AppliedGate Gate,
    DateTimeOffset? AppliedAt,
    bool RefreshPending);

/// <summary>The access inspection snapshot: per-tool rows plus whether an active document
/// exists.</summary>
public sealed record AccessInspection(
    DateTimeOffset ObservedAt,
    bool HasDocument,
    IReadOnlyList<ToolAccessObservation> Tools);
