/*
 * Shows a caller-supplied list of Revit views in a multi-select list box and hands back the chosen
 * ones through SelectedViews. The constructor builds the controls first and then fills them:
 * entries are sorted by view type name and then by view name, and a summary line counts the items
 * per type. The Check All and Check None buttons change the list box selection. Apply copies the
 * selected entries' views into SelectedViews and refuses to close while nothing is selected.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Grid = System.Windows.Controls.Grid;

namespace Tortabex
{
    /// <summary>
    /// Generic selection window for views, sheets, or schedules
    /// </summary>
    public class ViewSelectionWindow : Window
    {
        /// <summary>
        /// This is the same list reference the caller passed in; it is read for sorting and
        /// counting but never changed.
        /// </summary>
        private List<View> _views;
        private ListBox lstItems;
        private TextBlock lblCount;

        /// <summary>
        /// Starts as an empty list and is replaced only in Apply_Click, so after Cancel it is still
        /// empty.
        /// </summary>
        public List<View> SelectedViews { get; private set; }

        /// <summary>
        /// itemType only feeds the header text, for example "Select Sheets to Apply Theme".
        /// </summary>
        public ViewSelectionWindow(List<View> views, string itemType)
        {
            this.Title = $"Select Items to Apply Theme";
            this.Width = 650;
            this.Height = 550;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.ResizeMode = ResizeMode.NoResize;
            this.Background = PixyStyles.BackgroundBrush;

            _views = views;
            SelectedViews = new List<View>();

            // Order matters here: InitializeUI creates lstItems and lblCount, which PopulateList
            // then writes to, so calling them the other way round would dereference null fields.
            InitializeUI(itemType);
            PopulateList();
        }

        private void InitializeUI(string itemType)
        {
            var mainBorder = PixyStyles.CreateCard();
            mainBorder.Margin = new Thickness(20);

            var mainPanel = new StackPanel();

            // Header
            mainPanel.Children.Add(PixyStyles.CreateCardHeader($"Select {itemType} to Apply Theme"));

            lblCount = new TextBlock
            {
                FontSize = 11,
                Foreground = PixyStyles.TextSecondaryBrush,
                Margin = new Thickness(0, 5, 0, 12)
            };
            mainPanel.Children.Add(lblCount);

            // List box for views
            lstItems = new ListBox
            {
                Height = 340,
                SelectionMode = SelectionMode.Extended,
                BorderBrush = PixyStyles.CardBorderBrush,
                BorderThickness = new Thickness(1),
                Background = System.Windows.Media.Brushes.White
            };
            // Extended mode lets the user pick several entries with Ctrl and Shift, and the two
            // "Check" buttons below act on that selection; the list has no checkboxes.
            mainPanel.Children.Add(lstItems);

            // Selection buttons
            var selectionPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var btnSelectAll = PixyStyles.CreateStyledButton("Check All", false, 28, 11);
            btnSelectAll.Width = 100;
            btnSelectAll.Click += (s, e) => lstItems.SelectAll();
            selectionPanel.Children.Add(btnSelectAll);

            var btnSelectNone = PixyStyles.CreateStyledButton("Check None", false, 28, 11);
            btnSelectNone.Width = 100;
            btnSelectNone.Margin = new Thickness(10, 0, 0, 0);
            btnSelectNone.Click += (s, e) => lstItems.UnselectAll();
            selectionPanel.Children.Add(btnSelectNone);
            mainPanel.Children.Add(selectionPanel);

            // Apply/Cancel buttons
            var buttonGrid = new Grid { Margin = new Thickness(0, 15, 0, 0) };
            // The star-sized first column takes the spare width, which pushes Cancel and Apply to
            // the right with a 15-pixel gap between them.
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) });
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var btnCancel = PixyStyles.CreateStyledButton("Cancel", false, 35, 12);
            btnCancel.Width = 100;
            btnCancel.Click += (s, e) => { DialogResult = false; Close(); };
            Grid.SetColumn(btnCancel, 1);
            buttonGrid.Children.Add(btnCancel);

            var btnApply = PixyStyles.CreateStyledButton("✓ Apply to Selected", true, 35, 12);
            btnApply.Width = 150;
            btnApply.FontWeight = FontWeights.Bold;
            btnApply.Click += Apply_Click;
            Grid.SetColumn(btnApply, 3);
            buttonGrid.Children.Add(btnApply);
            mainPanel.Children.Add(buttonGrid);

            mainBorder.Child = mainPanel;
            this.Content = mainBorder;
        }

        /// <summary>
        /// Sorting compares the ViewType enum by its text, so, for example, all FloorPlan entries
        /// come before all Section entries, and each group is ordered by Name.
        /// </summary>
        private void PopulateList()
        {
            // Sort by view type, then by name
            var sortedViews = _views
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name)
                .ToList();

            // Count by type
            var typeCount = _views.GroupBy(v => v.ViewType).ToDictionary(g => g.Key, g => g.Count());
            // With two floor plans and one section, the label reads "Found 3 items (FloorPlan: 2,
            // Section: 1)". The breakdown in parentheses appears only when more than one type is
            // present, and an empty list gives just "Found 0 items".
            string summary = $"Found {_views.Count} items";
            if (typeCount.Count > 1)
            {
                summary += $" ({string.Join(", ", typeCount.Select(kvp => $"{kvp.Key}: {kvp.Value}"))})";
            }
            lblCount.Text = summary;

            foreach (var view in sortedViews)
            {
                // Create display name with type indicator
                string displayName = $"{view.ViewType} - {view.Name}";
                
                lstItems.Items.Add(new ViewItem
                {
                    DisplayName = displayName,
                    View = view
                });
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            SelectedViews = lstItems.SelectedItems
                .Cast<ViewItem>()
                .Select(vi => vi.View)
                .ToList();

            // With nothing selected, the warning shows and the window stays open with DialogResult
            // unset. An empty input list can therefore only be left through Cancel or the title
            // bar.
            if (SelectedViews.Count == 0)
            {
                ModernMessageBox.Show("Please select at least one item.", "No Selection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}
