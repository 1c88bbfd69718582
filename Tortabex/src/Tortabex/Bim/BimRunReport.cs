using System.Collections.Generic;
using System.Linq;

namespace Tortabex.Bim;

/// <summary>What one run did, for the result dialog.</summary>
internal sealed class BimRunReport
{
    public int Written { get; set; }
    public int Failed { get; set; }
    public int Removed { get; set; }
    /// <summary>User-edited outputs the run refused to overwrite (fingerprint
    /// mismatch or explicit detach).</summary>
    public int KeptModified { get; set; }
    /// <summary>Copies without any Pixy ownership evidence - never touched.</summary>
    public int KeptUnverified { get; set; }
    /// <summary>Pinned outputs the run refused to delete.</summary>
    public int KeptPinned { get; set; }
    /// <summary>Outputs whose ElementId survived replacement.</summary>
    public int IdentitiesPreserved { get; set; }
    /// <summary>Previous outputs left untouched because a replacement failed.</summary>
    public bool PreviousOutputKept { get; set; }
    public List<string> Issues { get; } = new();

    /// <summary>
    /// Any element that was kept, or any failure or issue, flags the report, even when everything
    /// else was written.
    /// </summary>
    public bool NeedsAttention =>
        Failed > 0 || Issues.Count > 0 || KeptModified > 0 || KeptUnverified > 0 || KeptPinned > 0;

    public string Summary(string tool)
    {
        var parts = new List<string>();
        // The total shown is Written + Failed, for example 7 written and 2 failed gives "2 of 9".
        if (Failed > 0) parts.Add(PixyText.Format(PixyTextKey.Rbimwrittenfailed, Failed, Written + Failed));
        else parts.Add(PixyText.Format(PixyTextKey.Rbimwritten, Written));
        if (PreviousOutputKept) parts.Add(PixyText.Get(PixyTextKey.Rbimpreviouskept));
        if (KeptModified > 0) parts.Add(PixyText.Format(PixyTextKey.Rbimkeptmodified, KeptModified, tool));
        if (KeptPinned > 0) parts.Add(PixyText.Format(PixyTextKey.Rbimkeptpinned, KeptPinned));
        if (KeptUnverified > 0) parts.Add(PixyText.Format(PixyTextKey.Rbimkeptunverified, KeptUnverified));
        // Duplicate issues are shown once, and only the first 8 distinct ones are listed, so a
        // long run cannot flood the dialog.
        foreach (var issue in Issues.Distinct().Take(8)) parts.Add("  · " + issue);
        return string.Join(PixyText.Get(PixyTextKey.Rnewline), parts);
    }
}
