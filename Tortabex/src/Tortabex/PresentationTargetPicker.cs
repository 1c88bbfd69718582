/*
 * Lets the user tick one or more presentation targets from a searchable list and returns them in
 * Chosen. The real selection state is a set of target Ids, seeded from the previously chosen Ids.
 * The search box only narrows what the list shows. Each time the list is refilled, its selection
 * is restored from that set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PetCompanion.Core;

namespace Tortabex;

internal sealed class PresentationTargetPicker : Window
{
    /// <summary>
    /// The buttons set this: the ticked targets in the order of choices on accept, or null on
    /// cancel. It stays null if the window closes any other way.
    /// </summary>
    internal List<PresentationTarget> Chosen { get; private set; }
    internal PresentationTargetPicker(List<PresentationTarget> choices, List<string> previous)
    {
        Width = 460; Height = 510;
        var root = new DockPanel { Margin = new Thickness(12) };
        var commands = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(commands, Dock.Bottom);
        root.Children.Add(commands);
        Button accept = PixyStyles.CreateStyledButton("OpenQuotes", true, 34, 12);
        Button cancel = PixyStyles.CreateStyledButton("Cancel", false, 32, 12);
        commands.Children.Add(accept);
        commands.Children.Add(cancel);
        TextBox search = new() { Margin = new Thickness(0, 0, 0, 6), ToolTip = "Preview.SearchTargets" };
        DockPanel.SetDock(search, Dock.Top); root.Children.Add(search);
        ListBox list = new() { SelectionMode = SelectionMode.Multiple };
        list.Background = PixyStyles.CardBackgroundBrush;
        list.Foreground = PixyStyles.TextPrimaryBrush;
        list.ItemsSource = choices;
        // The set holds Ids rather than items so that ticks survive filtering. A null previous
        // starts it empty, and duplicate Ids collapse into one.
        var selected = new HashSet<string>(previous ?? new List<string>());
        // This flag is raised while fill rebuilds the list. It makes the SelectionChanged handler
        // ignore that churn instead of dropping Ids of targets the filter hides.
        bool filling = false;
        void fill()
        {
            filling = true;
            string text = search.Text.Trim();
            // Matches on ToString, ignoring case; an empty or all-space search shows every choice.
            var visible = choices.Where(v => text.Length == 0 || v.ToString().Contains(text, System.StringComparison.OrdinalIgnoreCase)).ToList();
            list.ItemsSource = visible;
            foreach (PresentationTarget value in visible.Where(v => selected.Contains(v.Id))) list.SelectedItems.Add(value);
            // Accept stays disabled until at least one Id is selected, counting ticked targets the
            // filter currently hides.
            filling = false; accept.IsEnabled = selected.Count > 0;
        }
        fill();
        search.TextChanged += (a, b) => fill();
        list.SelectionChanged += (a, e) => { if (filling) return;
            foreach (PresentationTarget value in e.AddedItems) selected.Add(value.Id);
            foreach (PresentationTarget value in e.RemovedItems) selected.Remove(value.Id);
            accept.IsEnabled = selected.Count > 0;
        };
        // Filters the full choices list, so ticked targets hidden by the current search are still
        // returned.
        accept.Click += (a, b) => { Chosen = choices.Where(v => selected.Contains(v.Id)).ToList(); PixyPageHost.Finish(this, true); };
        cancel.Click += (a, b) => { Chosen = null; PixyPageHost.Finish(this, true); };
        // The list is added last, so the DockPanel gives it whatever space the docked search box
        // and buttons leave.
        root.Children.Add(list);
        Content = root;
    }
}
