using System;
using Autodesk.Revit.DB;

namespace Tortabex.Bim;

internal static class PixyOwnership
{
    internal enum Verdict
    {
        Remove,              // verified Pixy-owned, unchanged: safe to replace
        KeepPinned,          // user pinned it
        KeepModified,        // fingerprint mismatch - user edited it
        KeepOtherOwner,      // a different tool owns it
        KeepUnverified,      // no evidence either way - never touched
    }

    /// <summary>
    /// Classifies one existing element against ownership evidence, per the
    /// preserve-before-delete contract: pinned, fingerprint mismatch and tool
    /// mismatch are all checked BEFORE any path is allowed to remove it.
    /// </summary>
    public static Verdict Classify(Element? e, BimTool tool, Func<Element, bool>? legacyCheck,
        out PixyOwnershipRecord? record)
    {
        record = null;
        // A null element has no evidence, so it is kept without a record.
        if (e == null) return Verdict.KeepUnverified;
        // Pin is checked before reading storage, so a pinned element is kept even if its record
        // would allow removal.
        if (e.Pinned) return Verdict.KeepPinned;

        record = ZalnoNiaStorage.Read(e);
        // A record bound to a different element (a copied element whose
        // schema data came along) belongs to another owner and is kept.
        if (record != null
            && !string.Equals(record.ElementUniqueId, e.UniqueId, StringComparison.Ordinal))
        {
            // The record is dropped so the caller never detaches or rewrites data that belongs to
            // the source element.
            record = null;
            return Verdict.KeepOtherOwner;
        }
        if (record != null)
        {
            if (!string.Equals(record.Tool, BimTools.DisplayName(tool), StringComparison.Ordinal))
                return Verdict.KeepOtherOwner;
            // Detached wins over a matching fingerprint.
            if (record.Detached) return Verdict.KeepModified;
            // An empty fingerprint skips the edit check, so such a record proves ownership through
            // the tool match alone.
            if (!string.IsNullOrEmpty(record.Fingerprint)
                && !string.Equals(BimQuantities.CurrentFingerprint(e), record.Fingerprint, StringComparison.Ordinal))
                return Verdict.KeepModified;
            return Verdict.Remove;
        }

        // No ownership data at all: only a caller-supplied provenance check
        // (a strict legacy stamp) can vouch for it.
        bool legacy = false;
        // A throwing legacy check counts as no evidence, and the element is kept.
        try { legacy = legacyCheck != null && legacyCheck(e); } catch { }
        return legacy ? Verdict.Remove : Verdict.KeepUnverified;
    }

    /// <summary>
    /// Source-ownership predicate for DirectShape discovery: does this element
    /// say it was created with one of the given ApplicationIds?
    /// </summary>
    public static bool IsDirectShapeFrom(Element? e, params string[] applicationIds)
    {
        if (e is not DirectShape ds) return false;
        string? id = null;
        // An exception reading ApplicationId is treated the same as having none.
        try { id = ds.ApplicationId; } catch { }
        if (string.IsNullOrEmpty(id)) return false;
        foreach (var a in applicationIds)
            if (string.Equals(id, a, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Marks an element as edited so a later run keeps it.</summary>
    public static void Detach(Element? e, PixyOwnershipRecord? record)
    {
        // Already detached records are not written again.
        if (e == null || record == null || record.Detached) return;
        try
        {
            record.Detached = true;
            ZalnoNiaStorage.Write(e, record);
        }
        catch { /* best effort - the fingerprint still protects a missed detach */ }
    }
}
