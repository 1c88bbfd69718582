using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Tortabex;

/// <summary>
/// Theme Generator's Advanced assignment: one row per category, choosing the rule group it is
/// drawn with. Each change is reported at once (for the live preview); OK closes with a true
/// result, Cancel with false.
/// </summary>
public class AdvancedCategoryWindow : Window
{
    readonly Dictionary<string, string> _ruleOf = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> _order = new();

    /// <summary>Raised after every change of a category's rule group.</summary>
    public event Action AssignmentsChanged;

    /// <summary>Per-category line and transparency details, handed back unchanged.</summary>
    internal Dictionary<string, PresentationDetail> Details { get; }

    internal AdvancedCategoryWindow(Dictionary<string, List<string>> assignments, Dictionary<string, PresentationDetail> details)
    {
        Details = new Dictionary<string, PresentationDetail>(details ?? new Dictionary<string, PresentationDetail>());
        foreach (var group in assignments ?? new Dictionary<string, List<string>>())
            foreach (string category in group.Value ?? new List<string>())
                if (_ruleOf.TryAdd(category, group.Key)) _order.Add(category);

        Title = "Advanced assignment";
        Width = 460;
        Height = 560;
        var rows = new StackPanel { Margin = new Thickness(12) };
        foreach (string category in _order)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var combo = new ComboBox { Width = 180, DisplayMemberPath = "Name", SelectedValuePath = "Key" };
            combo.ItemsSource = ThemePresets.CategoryRuleOptions.Select(o => new { o.Key, o.Name }).ToList();
            combo.SelectedValue = _ruleOf[category];
            string name = category;
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedValue is string key) { _ruleOf[name] = key; AssignmentsChanged?.Invoke(); }
            };
            DockPanel.SetDock(combo, Dock.Right);
            row.Children.Add(combo);
            row.Children.Add(new TextBlock { Text = category, VerticalAlignment = VerticalAlignment.Center });
            rows.Children.Add(row);
        }

        var ok = new Button { Content = "OK", Width = 90, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        ok.Click += (_, _) => DialogResult = true;
        var cancel = new Button { Content = "Cancel", Width = 90, IsCancel = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    /// <summary>The current mapping: rule key to its categories, in the order first given.</summary>
    public Dictionary<string, List<string>> GetAssignments()
    {
        var result = new Dictionary<string, List<string>>();
        foreach (string category in _order)
        {
            string key = _ruleOf[category];
            if (!result.TryGetValue(key, out var list)) result[key] = list = new List<string>();
            list.Add(category);
        }
        return result;
    }
}
