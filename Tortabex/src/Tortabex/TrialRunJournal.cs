using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Tortabex;

/// <summary>
/// Durable journal for trial tool runs — one record per logical run, kept
/// until the run reaches a terminal outcome or is removed.
///
/// <para>The file is JSON sealed to the signed-in Windows user with Windows
/// DPAPI (current user scope). A file that cannot be opened is treated as an
/// empty journal.</para>
/// </summary>
internal static class TrialRunJournal
{
    internal const string Reserving = "reserving";
    internal const string Authorized = "authorized";
    internal const string Succeeded = "succeeded";
    internal const string Failed = "failed";

    /// <summary>Hard size cap — the newest entries are kept.</summary>
    private const int MaxEntries = 64;

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Pixy", "pixyhttpslide.obj");
    private static readonly object _lock = new();

    internal sealed class Entry
    {
        public string Key { get; set; }
        public string LicenseKey { get; set; }
        public string Tool { get; set; }
        public string RequestId { get; set; }
        public string ReservationId { get; set; }
        public string State { get; set; }
        public string Session { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime TouchedUtc { get; set; }
    }

    /// <summary>
    /// Normalises a licence key to uppercase letters and digits only, so "ab-12 cd" and "AB12CD"
    /// give the same key "AB12CD"; null or blank gives an empty key.
    /// </summary>
    internal static string KeyOf(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return string.Empty;
        StringBuilder normalized = new(licenseKey.Length);
        foreach (char c in licenseKey)
        {
            if (char.IsLetterOrDigit(c)) normalized.Append(char.ToUpperInvariant(c));
        }
        return normalized.ToString();
    }

    // ---- file io ------------------------------------------------------------

    private static List<Entry> Load()
    {
        try
        {
            // No file is an empty journal, the same as an unreadable one.
            if (!File.Exists(FilePath)) return new List<Entry>();
            // Only the same Windows user can decrypt; another user's or a corrupt file falls to
            // the catch below and reads as empty.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<List<Entry>>(Encoding.UTF8.GetString(plain))
                   ?? new List<Entry>();
        }
        catch { return new List<Entry>(); }
    }

    private static void Save(List<Entry> entries)
    {
        try
        {
            string dir = Path.GetDirectoryName(FilePath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // An empty journal deletes the file instead of writing an empty sealed list.
            if (entries.Count == 0)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
                return;
            }
            if (entries.Count > MaxEntries)
            {
                // Over the cap, the oldest by creation time are dropped, e.g. 70 entries keep the
                // 64 newest.
                entries = entries.OrderByDescending(e => e.CreatedUtc).Take(MaxEntries).ToList();
            }
            byte[] plain = Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(entries));
            // Atomic publish: write a temp file, then an overwrite-move. A reader that
            // sees a torn/partial file fails to decrypt it and treats the journal as
            // empty for that pass — fail-open, like an absent journal.
            string tmp = FilePath + ".pending";
            // Written to a side file first so the live file is only ever replaced whole by the
            // move.
            File.WriteAllBytes(tmp, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception)
        {
            // Unjournaled recovery is the graceful failure mode.
        }
    }

    private static void Mutate(Action<List<Entry>> change)
    {
        // Load, change and save run under one lock so two in-process writers cannot lose each
        // other's changes; this does not guard against another process.
        lock (_lock)
        {
            List<Entry> entries = Load();
            change(entries);
            Save(entries);
        }
    }

    internal static List<Entry> All()
    {
        lock (_lock) return Load();
    }

    internal static List<Entry> Entries(string key)
    {
        lock (_lock) return Load().Where(e => e.Key == key).ToList();
    }

    internal static Entry? Get(string requestId)
    {
        lock (_lock) return Load().FirstOrDefault(e => e.RequestId == requestId);
    }

    /// <summary>
    /// Does not check for an existing entry with the same request id, so callers must not add a run
    /// twice.
    /// </summary>
    internal static void Add(Entry e) => Mutate(list => list.Add(e));
    internal static void Remove(string requestId) => Mutate(list => list.RemoveAll(e => e.RequestId == requestId));

    internal static void Touch(string requestId)
        => Mutate(list => { foreach (var e in list.Where(e => e.RequestId == requestId)) e.TouchedUtc = DateTime.UtcNow; });

    internal static void SetState(string requestId, string state)
        => Mutate(list => { foreach (var e in list.Where(e => e.RequestId == requestId)) { e.State = state; e.TouchedUtc = DateTime.UtcNow; } });

    internal static void Authorize(string requestId, string reservationId)
        => Mutate(list => { foreach (var e in list.Where(e => e.RequestId == requestId)) { e.ReservationId = reservationId; e.State = Authorized; e.TouchedUtc = DateTime.UtcNow; } });
}
