/*
 * A modal WPF picker that lists the materials of a Revit document, sorted by name, with a leading
 * "(None)" entry, and narrows the list as the user types in a search box. A selection is confirmed
 * by double-clicking or pressing OK, which stores the chosen id and name in public properties
 * before closing. An optional library button appears when some library names are absent from the
 * document; it closes the dialog with a flag set so the caller can continue. The Paged mode
 * replaces DialogResult with PageResult, so the same code serves both a window shown with
 * ShowDialog and a non-modal caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;

namespace Tortabex
{
    public class MaterialSelectionDialog : Window
    {
        /// <summary>
        /// Stays InvalidElementId with the name "(None)" on Cancel, on closing the window, and when
        /// the user confirms the "(None)" entry.
        /// </summary>
        public ElementId SelectedMaterialId { get; private set; } = ElementId.InvalidElementId;
        public string SelectedMaterialName { get; private set; } = "(None)";

        // "Add from library..." option. Offered when the library holds materials
        // that don't already exist in the document; the dialog closes and the
        // caller reads this flag to continue with the library.
        public bool AddLibraryRequested { get; private set; } = false;

        // When Paged is true the dialog closes after a selection without
        // dialog-result semantics.  PageResult tracks whether a selection
        // was confirmed (true) or not (false).
        internal bool Paged = false;
        internal bool PageResult = false;

        /// <summary>
        /// The full unfiltered list, built once in the constructor; the list box only ever holds a
        /// filtered subset of these tuples.
        /// </summary>
        private List<Tuple<string, ElementId>> _allMaterials;
        private ListBox _lstMaterials;
        private TextBox _txtSearch;

        public MaterialSelectionDialog(Document doc, ElementId initialId = null, bool offerLibrary = false)
        {
            _allMaterials = GetDocumentMaterials(doc);

            Title = "Select Material";
            Width = 400;
            Height = 500;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = PixyStyles.BackgroundBrush;
            Topmost = true;

            // Root Grid has 5 rows.
            // Row 2 (list) uses proportional star height so it fills remaining space;
            // all other rows are Auto.
            var root = new Grid { Margin = new Thickness(15) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 0: title
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 1: search
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 2: list
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 3: library btn
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 4: OK/Cancel

            // The header is added without Grid.SetRow, so it takes the default row 0.
            root.Children.Add(PixyStyles.CreateCardHeader("MATERIAL BROWSER", 18));

            var searchPanel = new StackPanel { Margin = new Thickness(0, 5, 0, 10) };
            searchPanel.Children.Add(PixyStyles.CreateLabel("Search:"));
            _txtSearch = new TextBox();
            PixyStyles.StyleTextBoxRounded(_txtSearch);
            _txtSearch.TextChanged += (s, e) => FilterMaterials();
            searchPanel.Children.Add(_txtSearch);
            Grid.SetRow(searchPanel, 1);
            root.Children.Add(searchPanel);

            _lstMaterials = new ListBox
            {
                Margin = new Thickness(0, 0, 0, 15),
                BorderThickness = new Thickness(1),
                BorderBrush = PixyStyles.CardBorderBrush,
                Background = System.Windows.Media.Brushes.White
            };
            PixyStyles.ApplyPixyScrollStyle(_lstMaterials);
            _lstMaterials.MouseDoubleClick += (s, e) => ConfirmSelection();
            Grid.SetRow(_lstMaterials, 2);
            root.Children.Add(_lstMaterials);

            var btnPanel = new Grid();
            btnPanel.ColumnDefinitions.Add(new ColumnDefinition());
            btnPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            btnPanel.ColumnDefinitions.Add(new ColumnDefinition());

            var btnOk = PixyStyles.CreateStyledButton("OK");
            btnOk.Click += (s, e) => ConfirmSelection();
            Grid.SetColumn(btnOk, 0);
            btnPanel.Children.Add(btnOk);

            var btnCancel = PixyStyles.CreateStyledButton("Cancel", isAccent: false);
            btnCancel.Click += (s, e) => Close();
            Grid.SetColumn(btnCancel, 2);
            btnPanel.Children.Add(btnCancel);

            Grid.SetRow(btnPanel, 4);
            root.Children.Add(btnPanel);

            // Counts library names with no document material of the same name, ignoring case; for
            // example, library names A, B and C against document materials "a" and "C" give 1, so
            // the button reads "(1)".
            int missing = offerLibrary
                ? PixyMaterialLibrary.Names.Count(n => !_allMaterials.Any(m => string.Equals(m.Item1, n, StringComparison.OrdinalIgnoreCase)))
                : 0;
            if (missing > 0)
            {
                var btnLibrary = PixyStyles.CreateSecondaryButton("Add from library... (" + missing.ToString() + ")");
                btnLibrary.Height = 30;
                btnLibrary.Margin = new Thickness(0, 0, 0, 10);
                btnLibrary.ToolTip = "Pick a material from the USA (Sugar NJ) library to add it to this project and use it as the replacement";
                btnLibrary.Click += (s, e) =>
                {
                    AddLibraryRequested = true;
                    // DialogResult can only be set on a window opened with ShowDialog, so paged
                    // mode skips it and relies on the flag alone.
                    if (!Paged)
                    {
                        DialogResult = false;
                    }
                    Close();
                };
                Grid.SetRow(btnLibrary, 3);
                root.Children.Add(btnLibrary);
            }

            Content = root;

            // Fills the list before the initial selection is searched for, because the list box
            // starts empty and the empty search text shows every material.
            FilterMaterials();

            // A null or invalid id leaves nothing selected; an id that is not among the document
            // materials also leaves nothing selected.
            if (initialId != null && initialId != ElementId.InvalidElementId)
            {
                foreach (var item in _lstMaterials.Items)
                {
                    if (item is Tuple<string, ElementId> t && t.Item2 == initialId)
                    {
                        _lstMaterials.SelectedItem = item;
                        _lstMaterials.ScrollIntoView(item);
                        break;
                    }
                }
            }
        }

        private void FilterMaterials()
        {
            // Lowercases both sides so matching is case-insensitive substring search; an empty box
            // restores the whole list, including "(None)".
            string filter = _txtSearch.Text.ToLower();
            // Clearing drops the current selection, so typing after choosing an item requires
            // choosing again.
            _lstMaterials.Items.Clear();

            foreach (var item in _allMaterials)
            {
                if (string.IsNullOrEmpty(filter) || item.Item1.ToLower().Contains(filter))
                    _lstMaterials.Items.Add(item);
            }
        }

        private void ConfirmSelection()
        {
            // With nothing selected this does nothing and the dialog stays open.
            if (_lstMaterials.SelectedItem is Tuple<string, ElementId> t)
            {
                SelectedMaterialId = t.Item2;
                SelectedMaterialName = t.Item1;
                if (Paged)
                {
                    PageResult = true;
                }
                else
                {
                    DialogResult = true;
                }
                // Cancel closes without reaching this point, so PageResult stays false and the
                // selected properties keep their defaults.
                Close();
            }
        }

        private List<Tuple<string, ElementId>> GetDocumentMaterials(Document doc)
        {
            var results = new List<Tuple<string, ElementId>>();
            // Added before sorting, so its position depends on how OrderBy compares "(None)" with
            // the material names.
            results.Add(Tuple.Create("(None)", ElementId.InvalidElementId));

            var matCol = new FilteredElementCollector(doc).OfClass(typeof(Material));
            foreach (Element e in matCol)
            {
                // Materials with an empty name are left out so every listed entry has a visible,
                // searchable label.
                if (e is Material m && !string.IsNullOrEmpty(m.Name))
                {
                    results.Add(Tuple.Create(m.Name, m.Id));
                }
            }

            return results.OrderBy(x => x.Item1).ToList();
        }
    }
}
