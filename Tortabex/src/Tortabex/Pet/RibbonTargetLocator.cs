using System.Windows;
using System.Windows.Media;
using Autodesk.Windows;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Navigation;
using PetCompanion.Core.Placement;

namespace Tortabex.Pet;

/// <summary>
/// Finds a ribbon button by its stable Id and returns its screen rectangle.
/// The button's visuals live in a layout proxy elsewhere in the visual tree
/// (bound via DataContext), so the element is found through that binding and
/// its rectangle converted with PointToScreen. No label text matching; the
/// button is identified by its Id.
/// </summary>
internal sealed class RibbonTargetLocator : IToolTargetLocator
{
    private readonly string _tabTitle;
    private readonly IPetLog _log;

    public RibbonTargetLocator(string tabTitle, IPetLog log)
    {
        _tabTitle = tabTitle;
        _log = log;
    }

    public ToolTarget Locate(string ribbonId)
    {
        if (string.IsNullOrWhiteSpace(ribbonId))
            return ToolTarget.Unavailable("command not found");

        try
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon is null)
                return ToolTarget.Unavailable("ribbon unavailable");

            RibbonTab tab = FindTab(ribbon);
            if (tab is null) return ToolTarget.Unavailable("ribbon unavailable");
            // The tab must be both visible and active, since buttons on a background tab have no
            // laid-out visuals to point at.
            if (!tab.IsVisible || !tab.IsActive)
                return ToolTarget.Unavailable("toggle blocked by context");

            RibbonItem item = FindItem(tab, ribbonId);
            if (item is null) return ToolTarget.Unavailable("command not found");
            if (!item.IsVisible) return ToolTarget.Unavailable("toggle blocked by context");

            // The visual is searched from the whole ribbon by DataContext identity, because the
            // item object itself is not a WPF element.
            FrameworkElement visual = FindVisual(ribbon, item);
            if (visual is null) return ToolTarget.Unavailable("ribbon unavailable");
            if (!visual.IsVisible) return ToolTarget.Unavailable("toggle blocked by context");

            return ToolTarget.From(ScreenRectOf(visual));
        }
        catch (Exception ex)
        {
            // Any ribbon failure is logged and turned into "ribbon unavailable", so lookup never
            // throws to the assistant.
            _log.Warn($"ribbon lookup failed for {ribbonId}: {ex.Message}");
            return ToolTarget.Unavailable("ribbon unavailable");
        }
    }

    /// <summary>
    /// The ribbon item under the cursor, by <see cref="RibbonItem.Id"/>,
    /// found by walking up from the hit visual to the first element whose
    /// DataContext is a ribbon item.
    /// </summary>
    public string IdentifyAt(ScreenPoint cursor)
    {
        try
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon is null || !ribbon.IsVisible) return null;

            Point clientPoint = ribbon.PointFromScreen(new Point(cursor.X, cursor.Y));
            // PointFromScreen works in device-independent units; points outside the ribbon bounds
            // are rejected before hit testing.
            if (clientPoint.X < 0 || clientPoint.Y < 0
                || clientPoint.X > ribbon.ActualWidth || clientPoint.Y > ribbon.ActualHeight)
                return null;

            HitTestResult hit = VisualTreeHelper.HitTest(ribbon, clientPoint);
            if (hit is null) return null;

            DependencyObject node = hit.VisualHit;
            // The upward walk is capped at 24 parents, so a hit deep inside an unrelated element
            // returns null instead of climbing to the window.
            for (int depth = 0; node is not null && depth < 24; depth++,
                node = VisualTreeHelper.GetParent(node))
            {
                // The first ancestor bound to an item with a non-empty Id wins, so inside a row
                // panel the innermost button is reported.
                if (node is FrameworkElement element
                    && element.DataContext is RibbonItem item
                    && !string.IsNullOrEmpty(item.Id))
                    return item.Id;
            }
            return null;
        }
        catch (Exception ex)
        {
            _log.Warn($"ribbon identification failed: {ex.Message}");
            return null;
        }
    }

    private RibbonTab FindTab(RibbonControl ribbon)
    {
        foreach (RibbonTab candidate in ribbon.Tabs)
            if (string.Equals(candidate.Title, _tabTitle, StringComparison.Ordinal))
                return candidate;
        return null;
    }

    /// <summary>
    /// Locate a command by its ribbon Id anywhere in the named tab.
    /// </summary>
    public static RibbonItem FindCommandItem(string tabTitle, string ribbonId)
    {
        RibbonControl ribbon = ComponentManager.Ribbon;
        if (ribbon is null || string.IsNullOrWhiteSpace(ribbonId)) return null;
        foreach (RibbonTab tab in ribbon.Tabs)
        {
            if (!string.Equals(tab.Title, tabTitle, StringComparison.Ordinal)) continue;
            foreach (RibbonPanel panel in tab.Panels)
            {
                if (panel.Source is null) continue;
                RibbonItem hit = SearchExact(panel.Source.Items, ribbonId);
                if (hit is not null) return hit;
            }
        }
        return null;
    }

    /// <summary>Id match, descending into row panels and list buttons.</summary>
    private static RibbonItem SearchExact(IEnumerable<RibbonItem> items, string ribbonId)
    {
        if (items is null) return null;
        foreach (RibbonItem item in items)
        {
            if (item is null) continue;
            if (IdMatches(item.Id, ribbonId)) return item;
            RibbonItem nested = (item as RibbonRowPanel) is { } row
                ? SearchExact(row.Items, ribbonId)
                : (item as RibbonListButton) is { } list
                    ? SearchExact(list.Items, ribbonId) : null;
            if (nested is not null) return nested;
        }
        return null;
    }

    /// <summary>
    /// Finds the button by Id, walking nested RibbonRowPanels (vertical column
    /// stacks) and RibbonListButtons (dropdown splits). A sub-item found inside
    /// a dropdown split reports the outermost enclosing RibbonListButton as its
    /// target, since the sub-item's own visual is not laid out until the
    /// dropdown is open and PointToScreen would otherwise report (0,0).
    /// </summary>
    private static RibbonItem FindItem(RibbonTab tab, string ribbonId)
    {
        foreach (RibbonPanel panel in tab.Panels)
        {
            // Hidden panels are skipped, so a button there reports "command not found" rather than
            // an off-screen rectangle.
            if (!panel.IsVisible || panel.Source is null) continue;
            RibbonItem hit = Search(panel.Source.Items, ribbonId, null);
            if (hit is not null) return hit;
        }
        return null;
    }

    private static RibbonItem Search(IEnumerable<RibbonItem> items, string ribbonId, RibbonItem pointAt)
    {
        if (items is null) return null;
        foreach (RibbonItem item in items)
        {
            if (item is null) continue;
            // Inside a dropdown the match is replaced by the outermost list button; pointAt is set
            // only once, so nested dropdowns keep the top one.
            if (IdMatches(item.Id, ribbonId)) return pointAt ?? item;

            if (item is RibbonRowPanel rowPanel)
            {
                RibbonItem nested = Search(rowPanel.Items, ribbonId, pointAt);
                if (nested is not null) return nested;
                // Row panels pass pointAt through unchanged, because their children are laid out
                // and can be pointed at directly.
                continue;
            }

            if (item is RibbonListButton listButton)
            {
                RibbonItem nested = Search(listButton.Items, ribbonId, pointAt ?? item);
                if (nested is not null) return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Tree-wide Id match with sub-item tolerance: ids are usually exact
    /// (Id_NewNote), but split buttons key sub-items as Item%Id_NewNote —
    /// a bare sub-item id matches the suffix.
    /// </summary>
    private static bool IdMatches(string itemId, string ribbonId)
    {
        if (string.IsNullOrEmpty(itemId)) return false;
        if (string.Equals(itemId, ribbonId, StringComparison.Ordinal)) return true;
        int sep = itemId.LastIndexOf('%');
        // Only the text after the last '%' is compared, so "Item%Id_NewNote" matches "Id_NewNote",
        // but a partial suffix does not.
        return sep >= 0 && string.Equals(itemId[(sep + 1)..], ribbonId, StringComparison.Ordinal);
    }

    /// <summary>
    /// The ribbon element bound to this item. The link is the DataContext
    /// binding: a bounded breadth-first walk of the ribbon's own visuals for
    /// the element whose DataContext is the item.
    /// </summary>
    private static FrameworkElement FindVisual(DependencyObject root, RibbonItem item)
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        const int maxNodes = 20000;
        // The 20000-node cap bounds the walk on a large ribbon; past it the item is treated as
        // having no visual.
        for (int visited = 0; queue.Count > 0 && visited < maxNodes; visited++)
        {
            DependencyObject node = queue.Dequeue();
            if (node is FrameworkElement element && ReferenceEquals(element.DataContext, item))
                return element;

            int childCount = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < childCount; i++)
                queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
        return null;
    }

    private static ScreenRect ScreenRectOf(FrameworkElement element)
    {
        // Converting both corners separately keeps the rectangle correct under scaling, where
        // width in device pixels differs from ActualWidth.
        Point topLeft = element.PointToScreen(new Point(0, 0));
        Point bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        return new ScreenRect(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
    }
}
