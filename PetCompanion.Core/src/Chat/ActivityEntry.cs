namespace PetCompanion.Core.Chat;

/// <summary>
/// Kind is a free string; nothing here limits its values. Changes lists what an entry changed,
/// when the host recorded that.
/// </summary>
public sealed record ActivityEntry(DateTimeOffset At, string Kind, string Text, string? Changes = null);

/// <summary>How the activity record reads to a person.</summary>
public static class ActivityLog
{
    /// <summary>The entry's local time and how long ago that was, e.g. "14:02:10 (3 min ago)".</summary>
    public static string WhenText(DateTimeOffset at, DateTimeOffset now)
    {
        var ago = now - at;
        var relative = ago < TimeSpan.FromMinutes(1) ? "just now"
            : ago < TimeSpan.FromHours(1) ? $"{(int)ago.TotalMinutes} min ago"
            : $"{(int)ago.TotalHours} h ago";
        return at.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " (" + relative + ")";
    }
}
