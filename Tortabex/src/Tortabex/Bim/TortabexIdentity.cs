using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;

namespace Tortabex.Bim {
/// <summary>
/// Stable identity helpers. Element.Id changes across sessions and transactions, so every
/// TORTABEX object is addressed by a string key derived from content plus its Stable UniqueId.
/// </summary>
internal static class PixyIdentity {
    public static string NewPixyElementId() => "TORTABEX-" + Guid.NewGuid().ToString("N").ToUpperInvariant();

    /// <summary>
    /// Example: "20240101T120000Z-1A2B3C"; the UTC time prefix makes ids sort by start time, and
    /// six hex digits keep same-second runs apart.
    /// </summary>
    public static string NewRunId() => DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();

    public static string PixyVersion {
        get {
            // A three-part version such as "4.1.0"; "4.1" is used when the version cannot be read.
            try { return typeof(PixyIdentity).Assembly.GetName().Version?.ToString(3) ?? "4.1"; } catch { return "4.1"; }
        }
    }

    /// <summary>Join parts into a logical key: parts are already normalised by callers.</summary>
    public static string LogicalKey(params object[] parts) {
        if (parts == null || parts.Length == 0) return null;
        // Null parts become "-" and '|' inside a part becomes '/', so the part count stays fixed;
        // empty or null input gives null.
        return string.Join("|", parts.Select(p => p == null ? "-" : Convert.ToString(p, CultureInfo.InvariantCulture).Replace('|', '/')));
    }

    /// <summary>Short, stable digest of the settings used by a sample so dependents can detect drift.</summary>
    public static string SettingsDigest(params object[] settings) {
        // Null settings and empty strings both join as empty text, so they give the same digest.
        var joined = string.Join(",", (settings ?? new object[0]).Select(s => s == null ? "" : Convert.ToString(s, CultureInfo.InvariantCulture)));
        using (var sha = SHA256.Create()) {
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(joined));
            // The first 6 of the 32 hash bytes give 12 uppercase hex characters.
            return BitConverter.ToString(bytes, 0, 6).Replace("-", "");
        }
    }

    /// <summary>Stable string reference for a face. Survives regeneration, unlike Element.Id.</summary>
    public static string FaceKey(Document doc, Reference faceRef) {
        if (doc == null || faceRef == null) return null;
        try { return faceRef.ConvertToStableRepresentation(doc); } catch { return null; }
    }

    public static string FaceKey(Document doc, Face face) {
        // A face with no reference, or a null face, gives null.
        try { return FaceKey(doc, face?.Reference); } catch { return null; }
    }

    public static string UniqueIdOf(Document doc, ElementId id) {
        if (doc == null || id == null || id == ElementId.InvalidElementId) return null;
        try { return doc.GetElement(id)?.UniqueId; } catch { return null; }
    }

    /// <summary>Comma-separated UniqueIds, unique, for SourceUniqueIds fields.</summary>
    public static string JoinUniqueIds(Document doc, IEnumerable<ElementId> ids) {
        if (ids == null) return null;
        // Missing elements are skipped and duplicates removed; first-seen order is kept.
        var list = ids.Select(i => UniqueIdOf(doc, i)).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
        // Null rather than an empty string when nothing resolves.
        return list.Count == 0 ? null : string.Join(",", list);
    }
}
}
