/*
 * Keeps a bounded, in-memory, time-stamped log of Revit and Pixy-window events, and turns it into
 * a one-line scene summary. Start hooks Revit application events and a class-wide WPF Loaded
 * handler once. Those handlers, and callers such as ViewChanged, SelectionChanged and Message, all
 * reach Record, which cleans the text, merges quick repeats and trims the log to 250 entries.
 * Scene combines a view description, the tracked open windows and the latest 14 entries. One lock
 * guards both the log and the window map, and event callbacks run inside Safe, which drops
 * exceptions.
 */
global using TortabexActivity = Tortabex.Pet.PixyActivity;
using System.Collections.Concurrent;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Tortabex.Pet;

/// <summary>Compact same-session memory of what Pixy saw and did.</summary>
internal static class PixyActivity
{
    /// <summary>
    /// Once a new entry pushes the count past this, the oldest entries are removed until it is back
    /// to 250.
    /// </summary>
    private const int Capacity = 250;
    /// <summary>
    /// Cleaned text longer than this is cut to 420 characters plus an ellipsis, so a stored text is
    /// at most 421 characters.
    /// </summary>
    private const int MaxText = 420;
    /// <summary>Kinds of record the relation bridges write: a relation touched by a change, and its regeneration.</summary>
    internal const string RelationTouched = "Relation";
    internal const string RelationRegen = "Regenerated";
    /// <summary>
    /// Guards Entries, OpenWindows and the fields of stored Entry objects, since Revit and WPF
    /// callbacks can arrive from different call paths.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly LinkedList<Entry> Entries = new();
    private static bool _started;
    /// <summary>
    /// Maps each tracked window to its display title and the time it was first loaded; a window is
    /// removed from the map when it closes.
    /// </summary>
    private static readonly Dictionary<Window, (string Title, DateTime Opened)> OpenWindows = new();
    private const int MaxElementsInspected = 300;

    /// <summary>
    /// Mutable record that Record, Update and SelectionChanged change in place under Gate; Recent
    /// hands out copies instead.
    /// </summary>
    internal sealed class Entry
    {
        public DateTime At;
        public string Kind = "";
        public string Text = "";
    }

    /// <summary>
    /// Returns null for blank text. For example, "View: Level 1" recorded at 10:00:00 and again at
    /// 10:00:03 yields one entry stamped 10:00:03; a repeat at 10:00:09 adds a new one.
    /// </summary>
    internal static Entry? Record(string kind, string text)
    {
        text = Clean(text);
        if (text.Length == 0) return null;
        lock (Gate)
        {
            Entry? last = Entries.Last?.Value;
            DateTime now = DateTime.Now;

            if (last != null && last.Kind == kind && last.Text == text)
            {
                // Only the newest entry is compared, so an identical record separated by any other
                // record is always appended.
                if ((now - last.At).TotalSeconds < 5)
                {
                    last.At = now;
                    return last;
                }
            }

            Entry entry = new()
            {
                At = now,
                Kind = kind,
                Text = text
            };
            Entries.AddLast(entry);
            while (Entries.Count > Capacity) Entries.RemoveFirst();
            return entry;
        }
    }

    /// <summary>
    /// Lets a caller refine an entry it got from Record; blank text keeps the old text but still
    /// refreshes the time and moves the entry to the end.
    /// </summary>
    internal static void Update(Entry? entry, string text)
    {
        if (entry == null) return;
        text = Clean(text);
        lock (Gate)
        {
            entry.Text = text.Length > 0 ? text : entry.Text;
            entry.At = DateTime.Now;
            // An entry already evicted by the capacity trim is not found, so it is changed but not
            // put back into the log.
            LinkedListNode<Entry>? node = Entries.Find(entry);
            if (node != null && !ReferenceEquals(node, Entries.Last))
            {
                Entries.Remove(node);
                Entries.AddLast(node);
            }
        }
    }

    /// <summary>
    /// Returns up to max of the newest entries, oldest first, as copies so callers can read them
    /// without holding Gate.
    /// </summary>
    internal static IReadOnlyList<Entry> Recent(int max)
    {
        lock (Gate)
            return Entries.Skip(Math.Max(0, Entries.Count - max))
                .Select(e => new Entry
                {
                    At = e.At,
                    Kind = e.Kind,
                    Text = e.Text
                })
                .ToList();
    }

    /// <summary>
    /// Builds "view | Open: windows. | Recent (now HH:mm): …", with "None" when no window is
    /// tracked.
    /// </summary>
    internal static string? Scene()
    {
        StringBuilder sb = new();
        string currentView = RevitContextWatcher.Describe();
        if (!string.IsNullOrEmpty(currentView)) sb.Append(currentView);

        string[] windows;
        lock (Gate)
            windows = OpenWindows.Values.OrderBy(w => w.Opened)
                .Select(w => w.Title + (w.Opened > DateTime.MinValue ? " (" + w.Opened.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + ")" : ""))
                .ToArray();
        sb.Append(sb.Length > 0 ? " | " : "")
            .Append(windows.Length == 0 ? "None" : "Open: " + string.Join(", ", windows) + ".");

        // Each of these 14 entries is cut to 200 characters to keep the summary short.
        IReadOnlyList<Entry> rows = Recent(14);
        if (rows.Count > 0)
        {
            sb.Append(" | Recent (now ").Append(DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)).Append("):");
            foreach (Entry e in rows)
            {
                string text = e.Text.Length <= 200 ? e.Text : e.Text[..200] + "…";
                sb.Append(" ").Append(e.At.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                    .Append(e.Kind).Append(": ").Append(text);
            }
        }
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// Collapses every whitespace run, including newlines, into one space so each entry stays on a
    /// single line.
    /// </summary>
    private static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        string one = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
        return one.Length <= MaxText ? one : one[..MaxText] + "…";
    }

    internal static void Start(UIControlledApplication application)
    {
        // After the first call, later calls do nothing, so handlers are never attached twice.
        if (_started) return;
        _started = true;
        Autodesk.Revit.ApplicationServices.ControlledApplication app = application.ControlledApplication;
        app.DocumentChanged += OnDocumentChanged;
        app.FailuresProcessing += OnFailuresProcessing;
        app.DocumentOpened += (_, e) => Safe(() => Record("Revit", "Opened " + DocumentName(e.Document)));
        app.DocumentCreated += (_, e) => Safe(() => Record("Revit", "Created " + DocumentName(e.Document)));
        app.DocumentSaved += (_, e) => Safe(() => Record("Revit", "Saved " + DocumentName(e.Document)));
        app.DocumentSavedAs += (_, e) => Safe(() => Record("Revit", "Saved As " + DocumentName(e.Document)));
        app.DocumentClosing += (_, e) => Safe(() => Record("Revit", "Closing " + DocumentName(e.Document)));
        WatchPixyWindows();
    }

    private static string DocumentName(Document? doc)
    {
        if (doc == null) return "Unknown Revit file";
        return (doc.IsFamilyDocument ? "family \"" : "project \"") + doc.Title + "\"";
    }

    internal static void ViewChanged(string view) => Record("View", view);
    internal static void SelectionChanged(string selection)
    {
        selection = Clean(selection);
        if (selection.Length == 0) return;
        lock (Gate)
        {
            Entry? last = Entries.Last?.Value;
            // Selections within 8 seconds of the previous selection entry overwrite it, so
            // sweeping through elements leaves one entry.
            if (last != null && last.Kind == "Selection" && (DateTime.Now - last.At).TotalSeconds < 8)
            {
                last.Text = selection;
                last.At = DateTime.Now;
                return;
            }
        }
        Record("Selection", selection);
    }

    internal static event Action<DocumentChangedEventArgs>? ModelChanged;

    private static void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        // Subscribers run in their own Safe block so a throwing subscriber cannot prevent the
        // summary below from being recorded.
        Safe(() => ModelChanged?.Invoke(e));
        Safe(() =>
        {
        ICollection<ElementId> added = e.GetAddedElementIds();
        ICollection<ElementId> modified = e.GetModifiedElementIds();
        ICollection<ElementId> deleted = e.GetDeletedElementIds();
        if (added.Count + modified.Count + deleted.Count == 0) return;
        string action = string.Join(", ", e.GetTransactionNames().Where(n => !string.IsNullOrWhiteSpace(n)).Take(3));
        // For example, undoing a "Move" transaction that added 2 walls and changed 3 elements
        // could record: Undo "Move": +2 (2 Walls), ~3.
        string undo = e.Operation == UndoOperation.TransactionUndone ? "Undo " : e.Operation == UndoOperation.TransactionRedone ? "Redo " : "";
        List<string> parts = new();
        if (added.Count > 0) parts.Add($"+{added.Count}{Categories(e.GetDocument(), added)}");
        if (modified.Count > 0) parts.Add($"~{modified.Count}");
        if (deleted.Count > 0) parts.Add($"-{deleted.Count}");
        Record("Revit changed", undo + (action.Length == 0 ? "model" : "\"" + action + "\"") + ": " + string.Join(", ", parts));
        });
    }

    /// <summary>
    /// Counts the added elements per category name, falling back to the .NET type name when an
    /// element has no category. It then lists the five largest counts.
    /// </summary>
    private static string Categories(Document? doc, ICollection<ElementId> ids)
    {
        if (doc == null) return "";
        Dictionary<string, int> counts = new(StringComparer.OrdinalIgnoreCase);
        // Cap the inspection so very large change sets stay cheap.
        foreach (ElementId id in ids.Take(MaxElementsInspected))
        {
            Element? element = doc.GetElement(id);
            // Ids that no longer resolve to an element are skipped rather than counted.
            if (element == null) continue;
            string name = element.Category?.Name ?? element.GetType().Name;
            counts[name] = counts.TryGetValue(name, out int n) ? n + 1 : 1;
        }
        if (counts.Count == 0) return "";
        string detail = " (" + string.Join(", ", counts.OrderByDescending(c => c.Value).Take(5).Select(c => c.Value + " " + c.Key)) + (ids.Count > MaxElementsInspected ? ", first " + MaxElementsInspected + " inspected" : "") + ")";
        return detail;
    }

    /// <summary>
    /// Records at most four failure messages, then one line giving how many were left out. Any
    /// severity other than Warning is labelled Error.
    /// </summary>
    private static void OnFailuresProcessing(object? sender, FailuresProcessingEventArgs e)
    {
        Safe(() =>
        {
            FailuresAccessor accessor = e.GetFailuresAccessor();
            IList<FailureMessageAccessor> failures = accessor.GetFailureMessages();
            if (failures.Count == 0) return;
            string tx = accessor.GetTransactionName();
            foreach (FailureMessageAccessor failure in failures.Take(4))
            {
                string severity = failure.GetSeverity() == FailureSeverity.Warning ? "Warning" : "Error";
                int count = failure.GetFailingElementIds()?.Count ?? 0;
                Record("Revit issue", severity + (string.IsNullOrWhiteSpace(tx) ? "" : " during \"" + tx + "\"") + ": " + failure.GetDescriptionText() + (count > 0 ? " (" + count + " element" + (count == 1 ? "" : "s") + ")" : ""));
            }
            if (failures.Count > 4) Record("Revit issue", (failures.Count - 4) + " more Revit warning(s)");
        });
    }

    private static void WatchPixyWindows()
    {
        // A class handler sees Loaded for every WPF window in the process, so the checks below
        // keep only this assembly's windows and skip ModernMessageBox.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => Safe(() =>
        {
            if (sender is not Window window || window.GetType().Assembly != typeof(PixyActivity).Assembly) return;
            if (window is ModernMessageBox) return;
            // Loaded can fire again for the same window, so an already tracked window is not
            // recorded or subscribed twice.
            lock (Gate) if (OpenWindows.ContainsKey(window)) return;
            string title = Title(window);
            DateTime opened = DateTime.Now;
            lock (Gate) OpenWindows[window] = (title, opened);
            Record("Pixy window", "Opened " + title);
            window.IsVisibleChanged += (_, __) => Safe(() =>
            {
                bool tracked;
                lock (Gate) tracked = OpenWindows.ContainsKey(window);
                // Visibility changes after the window has closed are ignored because Closed has
                // already removed it from the map.
                if (tracked) Record("Pixy window", title + (window.IsVisible ? " shown" : " hidden"));
            });
            window.Closed += (_, __) => Safe(() =>
            {
                lock (Gate) OpenWindows.Remove(window);
                double minutes = (DateTime.Now - opened).TotalMinutes;
                // Duration is shown only from one minute up, truncated to whole minutes.
                Record("Pixy window", "Closed " + title + (minutes >= 1 ? " after " + (int)minutes + " min" : ""));
            });
        })));
    }

    /// <summary>
    /// Without a WPF title, the type name is used with a trailing Dialog or Window removed and a
    /// space before each inner capital, so a class named LayerSettingsDialog becomes "Layer
    /// Settings".
    /// </summary>
    private static string Title(Window window)
    {
        string wpfTitle = (window.Title ?? "").Trim();
        if (wpfTitle.Length > 0) return wpfTitle;

        return System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(window.GetType().Name, "(Dialog|Window)$", ""), "(?<!^)(?=[A-Z])", " ");
    }

    /// <summary>
    /// A blank title is recorded as "Pixy".
    /// </summary>
    internal static void Message(string title, string message)
        => Safe(() => Record("Message", (string.IsNullOrWhiteSpace(title) ? "Pixy" : title.Trim()) + ": " + message));

    /// <summary>
    /// Runs a callback and discards any exception, so event handlers never throw back into Revit or
    /// WPF.
    /// </summary>
    private static void Safe(Action action)
    {
        try { action(); }
        catch (Exception) { }
    }
}
