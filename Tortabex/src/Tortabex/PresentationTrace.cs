/*
 * Collects timestamped diagnostic lines for one named operation. On Save it writes them to a
 * per-run log under the local application data folder. Each save also overwrites a latest log for
 * the operation and keeps only the twelve newest history logs for it. Exceptions never leave Save,
 * which returns an error text instead of a path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using PetCompanion.Core;

namespace Tortabex;

internal sealed class PresentationTrace
{
    internal readonly string Operation;
    /// <summary>
    /// Started at construction, so the reported total covers everything up to Save.
    /// </summary>
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private readonly StringBuilder lines = new StringBuilder();
    internal PresentationTrace(string operation)
    {
        Operation = operation;
        Note(DateTimeOffset.Now.ToString("u") + " started " + operation);
    }
    internal void Note(string message) => lines.AppendLine(message);
    internal string Save()
    {
        try
        {
            string diagnostics = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "PixyExport", "Diagnostics");
            Directory.CreateDirectory(diagnostics);
            string latest = Path.Combine(diagnostics, "latest-" + Operation.ToLowerInvariant() + ".log");
            string transferDirectory = Path.Combine(diagnostics, "History");
            Directory.CreateDirectory(transferDirectory);
            // The UTC stamp sorts chronologically as text, and the GUID keeps two saves in the
            // same second from colliding.
            string history = Path.Combine(transferDirectory,
                Operation.ToLowerInvariant() + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")
                + "-" + Guid.NewGuid().ToString("N") + ".log");
            // Appended on every call, so saving twice records two totals and writes two history
            // files.
            Note("total " + elapsed.Elapsed.TotalMilliseconds.ToString("F1") + " ms");
            File.WriteAllText(history, lines.ToString());
            File.Copy(history, latest, true);
            // Sorting names in descending ordinal order puts the newest stamps first, and every
            // file after the twelfth is deleted.
            foreach (string old in Directory.EnumerateFiles(transferDirectory, Operation.ToLowerInvariant() + "-*.log")
                .OrderByDescending(f => f, StringComparer.Ordinal).Skip(12)) File.Delete(old);
            return history;
        }
        catch (Exception ex) { return "diagnostics failed: " + ex.Message; }
    }
}
