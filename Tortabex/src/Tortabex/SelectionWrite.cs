namespace Tortabex;

/// <summary>
/// Selection writes, verified. A mutation whose post-read is empty or holds
/// ids that were not requested is not "applied": it is rolled back to the
/// just-read snapshot (restored, not removed) and reported — the same
/// contract the other mutating handlers have.
/// </summary>
internal static class SelectionWrite
{
    /// <summary>
    /// Replaces the selection with <paramref name="ids"/> and verifies the
    /// result. A read-back that is empty or not a subset of the ids is a
    /// refusal and is rolled back rather than left as it is; a shorter
    /// read-back is reported with how many of <paramref name="requested"/>
    /// were selected. On refusal the snapshot is restored, so a failed command
    /// never removes the user's existing selection.
    /// </summary>
    internal static string Apply<T>(
        List<T> ids, int requested, Func<ICollection<T>> read, Action<ICollection<T>> write)
    {
        // Nothing is written or snapshotted when there is nothing to select.
        if (ids.Count == 0) return "No fully-matching elements to select.";
        // Snapshot taken before any write; it is what a refusal restores.
        var before = read().ToHashSet();
        try
        {
            write(ids);
            var after = read().ToHashSet();
            // An empty read-back cannot be told apart from a rejected write, so it counts as
            // failure.
            if (after.Count == 0) throw new InvalidOperationException("the host result could not be verified");
            // Any id outside the request means the host altered the selection on its own, which is
            // also rolled back.
            if (!after.IsSubsetOf(ids)) throw new InvalidOperationException("the host changed ids he did not give it");
            // A partial read-back is kept and reported with the count, not rolled back.
            return after.Count != requested
                ? $"{after.Count}/{requested} selected ({requested - ids.Count} cannot be selected: worksets, links, underlays, hosted families, group members). Nothing was selected instead."
                : $"{after.Count} selected";
        }
        catch (Exception ex)
        {
            // Restore rather than remove: the failure may have happened after
            // an earlier write, and what was there belonged to the caller.
            try
            {
                // Written back only when the selection actually differs from the snapshot, then
                // read again to confirm.
                if (!before.SetEquals(read())) write(before);
                if (!before.SetEquals(read()))
                    throw new InvalidOperationException("the restore did not complete");
            }
            catch (Exception restore)
            {
                // Both messages are kept so the caller sees why the write failed and why the
                // restore failed.
                throw new InvalidOperationException("The selection cannot be changed and must be reselected: "
                    + ex.Message + " Restore: " + restore.Message, ex);
            }
            throw new InvalidOperationException(
                "Selection failed and the previous selection was restored: " + ex.Message, ex);
        }
    }
}
