using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PetCompanion.Core.Placement;
using PetCompanion.Wpf.Ui;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// Pointing Pixy at a tool's window control by control.
///
/// It reuses <see cref="HoverNarrator.Describe"/> to decide what each thing *is*, so a control is
/// described in the same words whether the pet is naming it in passing or walking a tour, and drops
/// the window chrome.
///
/// Everything here is in screen space.
/// </summary>
public static class ControlWalkthrough
{
    /// <summary>How many visual-tree nodes one walk visits, at most.</summary>
    const int MaxVisited = 20000;

    /// <summary>
    /// Window chrome and dialog-button captions a tour skips. The "A button." prefix is matched with
    /// StartsWith below rather than as a member of this list.
    /// </summary>
    static readonly string[] Chrome =
    {
        "close", "cancel", "minimise", "minimize", "maximise", "maximize", "restore", "ok", "apply", "✕", "x", "—", "-", "□",
    };


    /// <summary>
    /// Only an exact, case-insensitive match counts as chrome, so a longer caption such as "Close
    /// document" is still kept as a stop.
    /// </summary>
    static bool IsChrome(string text) =>
        Chrome.Any(c => text.Equals(c, StringComparison.OrdinalIgnoreCase))
        || text.StartsWith("A button.", StringComparison.Ordinal);

    /// <summary>
    /// The screen rectangle of the first stop whose description names <paramref name="anchor"/>, or
    /// null when there is none.
    /// </summary>
    public static ScreenRect? FindAnchor(Window? window, string? anchor)
    {
        // Whitespace is rejected because Contains with an empty or blank anchor would match the
        // first stop with any description.
        if (window is null || string.IsNullOrWhiteSpace(anchor)) return null;
        // Collect returns stops already in reading order, so the topmost, leftmost match wins when
        // several descriptions contain the anchor.
        foreach (var stop in Collect(window))
            if (stop.Description.Contains(anchor, StringComparison.OrdinalIgnoreCase))
                return stop.CurrentRect();
        return null;
    }

    /// <summary>
    /// Every control on screen worth pointing at, in a sensible order to walk through.
    ///
    /// Walks the visual tree breadth-first rather than depth-first, so a window is talked through
    /// left-to-right then down a screen at a time — the order a person would read it — instead of
    /// diving into the first panel and not coming out of it. A control that is taken as a stop is not
    /// descended into.
    ///
    /// Duplicate descriptions are dropped: a ribbon can repeat a label and a tour that pauses twice on
    /// "Convert" is worse than one that pauses once.
    /// </summary>
    public static IReadOnlyList<WalkthroughStop> Collect(Window? window)
    {
        var stops = new List<WalkthroughStop>();
        if (window is null || !window.IsVisible) return stops;

        // Case-insensitive, so "Convert" and "CONVERT" count as the same stop and only the first
        // reached is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(window);

        // The cap counts dequeued nodes, not stops, so a very deep or wide tree ends the walk
        // early with whatever was collected so far.
        for (int visited = 0; queue.Count > 0 && visited < MaxVisited; visited++)
        {
            var node = queue.Dequeue();

            if (node is FrameworkElement el && el.IsVisible)
            {
                var text = HoverNarrator.Describe(el);
                // The description has to pass every check before it goes into seen, so a chrome
                // caption or an unmeasurable control never uses up that description for a later,
                // visible control.
                if (text is not null && !IsChrome(text) && ScreenRectOf(el) is not null && seen.Add(text))
                {
                    stops.Add(new WalkthroughStop(el, text));
                    // A taken stop's children are not queued, so text inside a described button
                    // cannot turn up as a second stop.
                    continue;
                }
            }

            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++) queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }

        // The sort asks each stop for its rectangle again, which is slower but follows the window
        // if it moved during the walk.
        return InReadingOrder(stops);
    }

    /// <summary>
    /// The top-right corner of the window, as a rect small enough to allow — the close button that
    /// every tool window has even before a catalogue entry names one.
    ///
    /// Walks the visual tree for a button whose caption says it closes (<c>Close</c>, <c>Cancel</c>,
    /// <c>✕</c>, <c>X</c>) and prefers that. A styled "✕" lives as a content object, not a plain string,
    /// so this reads <c>Content</c> both as a string and as a <see cref="TextBlock"/>. Only when there
    /// is no such button does it fall back to the window's own top-right corner, which on a standard
    /// title bar is where close sits anyway.
    /// </summary>
    public static ScreenRect? CloseTarget(Window? window)
    {
        if (window is null || !window.IsVisible) return null;

        var queue = new Queue<DependencyObject>();
        queue.Enqueue(window);
        for (int visited = 0; queue.Count > 0 && visited < MaxVisited; visited++)
        {
            var node = queue.Dequeue();
            // The first close-looking button in breadth-first order wins, which favours buttons
            // nearer the root of the tree.
            if (node is ButtonBase b && b.IsVisible && IsCloseCaption(Caption(b)) &&
                ScreenRectOf(b) is { } rect)
                return rect;

            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++) queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }

        // No close button found: the square just above the window's top-right corner, 30 logical
        // pixels a side.
        try
        {
            // PointToScreen throws InvalidOperationException when the window has no presentation
            // source, which is why this sits inside the try.
            var corner = window.PointToScreen(new Point(window.ActualWidth, 0));
            double scale = Scale(window);
            // With a 150% display, s = 45 screen pixels, giving a 45×45 square whose bottom-right
            // corner is the window's top-right corner.
            double s = 30 * scale;
            return new ScreenRect(corner.X - s, corner.Y - s, s, s);
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>True when a caption reads as the window's dismiss control.</summary>
    static bool IsCloseCaption(string? caption) =>
        caption is not null &&
        (caption.Equals("Close", StringComparison.OrdinalIgnoreCase)
            || caption.Equals("Cancel", StringComparison.OrdinalIgnoreCase)
            || caption.Equals("\u2715", StringComparison.Ordinal)
            || caption.Equals("X", StringComparison.OrdinalIgnoreCase));

    /// <summary>The caption a button shows, trimmed, whether the content is bare text or a
    /// <see cref="TextBlock"/>. Null when there is no caption to read — a glyph path, for instance.</summary>
    static string? Caption(ButtonBase button) => button.Content switch
    {
        string s => s.Trim(),
        TextBlock { Text: { } t } => t.Trim(),
        _ => null,
    };

    // -- screen geometry ------------------------------------------------------

    /// <summary>
    /// An element's bounds in screen pixels, or null when it has none — collapsed, scrolled out of
    /// view, or not yet measured.
    ///
    /// Both corners are taken with PointToScreen rather than multiplying the size by the display
    /// scale, which holds for 100% and 150% alike.
    /// </summary>
    internal static ScreenRect? ScreenRectOf(FrameworkElement element)
    {
        try
        {
            // The size is checked in logical units first so a collapsed or unmeasured element
            // (ActualWidth 0) returns before any PointToScreen call.
            if (element.ActualWidth < 6 || element.ActualHeight < 6) return null;
            var tl = element.PointToScreen(new Point(0, 0));
            var br = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            double w = br.X - tl.X, h = br.Y - tl.Y;
            // Checked again in screen pixels, because a render transform can shrink an element on
            // screen even when its layout size is large enough.
            if (w < 6 || h < 6) return null;
            return new ScreenRect(tl.X, tl.Y, w, h);
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>The display zoom, for the handful of pixel sizes that are built from the window's own
    /// pixels rather than from points already on screen.</summary>
    static double Scale(Window window)
    {
        var source = PresentationSource.FromVisual(window);
        // M11 is the horizontal device scale, for example 1.5 at 150%; with no source or
        // composition target it falls back to 1.0.
        return source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
    }

    /// <summary>Reading order: rows first, left to right within a row.</summary>
    static List<WalkthroughStop> InReadingOrder(List<WalkthroughStop> stops) =>
        stops
            .OrderBy(s => Math.Round((s.CurrentRect()?.Y ?? 0) / RowTolerance))
            .ThenBy(s => s.CurrentRect()?.X ?? 0)
            .ToList();

    /// <summary>Controls whose tops sit within this many screen pixels count as one row.</summary>
    const double RowTolerance = 14;
}
