namespace PetCompanion.Core.Chat;

/// <summary>What the pet may read about one tool's relevant settings this turn.
/// Values go through the same one-way PetDataSanitizer as every other datum;
/// opaque secrets are never included and can never be proposed. Nothing
/// outside ToolSettingsCatalog can put a type here.</summary>
public sealed record ToolSettingsView(
    string ToolId,
    string ToolName,
    bool Open,
    string Context,
    IReadOnlyList<ToolSettingView> Settings,
    string Notes,
    string? Unavailable = null)
{
    public bool? WindowVisible { get; init; }
    public string? GenerationBlocker { get; init; }
}

public sealed record ToolSettingsProposal(
    /// <summary>Code-committed id; "" when the change was refused (every reason
    /// is in Problems).</summary>
    string ProposalId,
    string ToolId,
    string ToolName,
    bool ToolOpen,
    /// <summary>Human lines of known visible-state changes
    /// ("On screen: Yes to On screen: No"). Empty for a refusal.</summary>
    IReadOnlyList<string> Changes,
    /// <summary>Arguments that did not apply, by reason. Independent of a
    /// committed proposal: an ok change beside a refused one keeps both (see
    /// ChatController.ToolSettingsPropose).</summary>
    IReadOnlyList<string> Problems)
{
    /// <summary>
    /// A refusal carries an empty ProposalId, so Problems alone never count as changes; a committed
    /// id with no change lines does not count either.
    /// </summary>
    public bool HasChanges => ProposalId.Length > 0 && Changes.Count > 0;
}

public sealed record ToolSettingsApplyResult(
    /// <summary>WindowStates.TrySaveAndPublish returned true: disk and
    /// broadcast both succeeded.</summary>
    bool Applied,
    /// <summary>The save verified but its change request could not reach a
    /// pet (IPC down): the stored state is already correct and opening the
    /// window would not apply it. The live app adopts it at its next start.</summary>
    bool Deferred,
    string ToolName,
    IReadOnlyList<string> Changes,
    /// <summary>The saved file no longer matched what was agreed
    /// (another writer moved it); nothing was changed.</summary>
    string Problem);

public static class ToolSettingsIds
{
    public const string Prefix = "tsp-";

    /// <summary>
    /// Accepts exactly "tsp-" plus 12 lowercase hex digits, 16 characters in all; uppercase hex,
    /// null or any other length is not a proposal id.
    /// </summary>
    public static bool IsProposalId(string? value) =>
        value is { Length: 16 } && value.StartsWith(Prefix, StringComparison.Ordinal) &&
        value.Skip(Prefix.Length).All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}

/// <summary>The saved documents around one action, for rolling it back.
/// Before and After are full key-value snapshots of every file and key the
/// action changed (absent = the key or file did not exist). Restore undoes
/// ONLY what this action changed and only where the file is still exactly
/// as After: any difference on those keys — an app saving its geometry, a
/// hand edit — is current work and the whole restore is refused, partial or
/// not.</summary>
public sealed record SettingsCheckpoint(
    IReadOnlyDictionary<string, string> Before,
    IReadOnlyDictionary<string, string> After)
{
    /// <summary>
    /// True when any key was added, removed or changed in value; equal counts with one differing
    /// value still count as a change.
    /// </summary>
    public bool Changed =>
        Before.Count != After.Count ||
        Before.Any(p => !After.TryGetValue(p.Key, out var v) || v != p.Value);

    /// <summary>The snapshot to write for a restore against <paramref name="live"/> states, or null when
    /// nothing this action changed may safely move. On success the result
    /// starts from the live snapshot and moves only the keys this action
    /// changed where they are still exactly as After — every other key
    /// keeps what the rest of the app last saved.</summary>
    public Dictionary<string, string>? RestoreTarget(IReadOnlyDictionary<string, string> live)
    {
        // Starting from a copy of live keeps every key this action never touched.
        var result = new Dictionary<string, string>(live);
        // The union covers keys the action created (absent in Before) and keys it deleted (absent
        // in After).
        foreach (var key in Before.Keys.Union(After.Keys))
        {
            bool existedBefore = Before.TryGetValue(key, out var beforeValue);
            bool existsAfter = After.TryGetValue(key, out var afterValue);
            // A key present in both snapshots with the same value was not moved by this action, so
            // its live value is kept whatever it is now.
            if (existedBefore == existsAfter && beforeValue == afterValue) continue; // untouched by the action
            bool exists = live.TryGetValue(key, out var current);
            // One diverged key refuses the whole restore: the result is discarded rather than
            // partly applied.
            if (exists != existsAfter || current != afterValue) return null; // current work here
            // A key the action created is removed again; a key it deleted or changed gets its
            // Before value back.
            if (existedBefore)
                result[key] = beforeValue!;
            else
                result.Remove(key);
        }
        return result;
    }
}
