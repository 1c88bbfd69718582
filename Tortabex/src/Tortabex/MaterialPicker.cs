/*
 * Builds and drives material combo boxes for tool windows, backed by a list of (name, id) pairs
 * whose indexes line up with the combo's items. Load produces that list, and CreateCombo fills a
 * combo from it and adds the trailing library entry. SelectedId and IndexOf convert between a
 * combo index and an element id. Choosing the library entry restores the earlier selection and
 * runs the library install through ToolManager in Revit context. It then reloads the list and
 * rebuilds the combo on the window's UI thread, changing the caller's list in place so ids read
 * later still match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;

namespace Tortabex
{
    // The shared material picker: a combo of project materials with a trailing
    // library entry. One implementation so every tool stays consistent and the
    // library entry survives material refreshes anywhere.
    internal static class MaterialPicker
    {
        /// <summary>
        /// Shown as the first item, paired with InvalidElementId, and also used as the default
        /// tooltip.
        /// </summary>
        public const string PlaceholderLabel = "Material";

        // Leading placeholder, then project materials by name.
        public static List<(string Name, ElementId Id)> Load(Document doc)
        {
            // Index 0 is always the placeholder, so combo index i maps to list[i], and index 0
            // means no material.
            var list = new List<(string, ElementId)> { (PlaceholderLabel, ElementId.InvalidElementId) };
            try
            {
                // Materials are sorted by name; any exception from the collector is swallowed and
                // leaves a placeholder-only list.
                list.AddRange(new FilteredElementCollector(doc)
                    .OfClass(typeof(Material)).Cast<Material>()
                    .OrderBy(m => m.Name)
                    .Select(m => (m.Name, m.Id)));
            }
            catch
            {
                // doc without materials leaves placeholder-only
            }

            return list;
        }

        /// <summary>Combo with a leading placeholder plus the library entry.</summary>
        public static ComboBox CreateCombo(List<(string Name, ElementId Id)> materials, ElementId selected,
            string toolTip = PlaceholderLabel)
        {
            // A null predicate means the library entry accepts any active document.
            return CreateCombo(materials, selected, toolTip, null);
        }

        internal static ComboBox CreateCombo(
            List<(string Name, ElementId Id)> materials, ElementId selected,
            string toolTip, Func<Document, bool>? accepts)
        {
            var cb = new ComboBox { Height = 40, FontSize = 12, ToolTip = toolTip };
            PixyStyles.StyleComboBoxModern(cb, 32);
            if (materials != null)
                foreach (var (name, _) in materials) cb.Items.Add(name);

            // Items were added in list order, so the list index is the combo index; an id not in
            // the list selects the placeholder.
            cb.SelectedIndex = IndexOf(materials, selected);
            // Appended after the selection is set, so the entry sits past the last material and
            // the handler starts with the initial selection as its previous one.
            AttachLibraryEntry(cb, materials, accepts);
            return cb;
        }

        // Injects the library entry at the end of the dropdown: choosing
        // it adds the library materials to the project and the combo.
        public static void AttachLibraryEntry(ComboBox cb, List<(string Name, ElementId Id)> materials)
        {
            AttachLibraryEntry(cb, materials, null);
        }

        private static void AttachLibraryEntry(
            ComboBox cb, List<(string Name, ElementId Id)> materials, Func<Document, bool>? accepts)
        {
            // Without both a combo and its list there is nothing to keep in sync, so no entry is
            // added.
            if (cb == null || materials == null) return;
            cb.Items.Add("Add materials from library…");
            // Remembers the last real selection, so picking the library entry can be undone.
            int previous = cb.SelectedIndex;
            // Suppresses the handler while this code sets SelectedIndex itself; otherwise the
            // revert and the rebuild would re-enter it.
            bool busy = false;
            cb.SelectionChanged += (a, _) =>
            {
                if (busy) return;
                // Any selection other than the trailing entry is recorded as previous and
                // otherwise ignored.
                if (cb.SelectedIndex != cb.Items.Count - 1
                    || !Equals(cb.SelectedItem, "Add materials from library…"))
                {
                    previous = cb.SelectedIndex;
                    return;
                }

                busy = true;
                // The entry never stays selected; with previous 3, choosing it puts index 3 back
                // before any work starts.
                cb.SelectedIndex = previous;
                busy = false;
                // Captured now, on the UI thread, because the later callbacks marshal back through
                // this window.
                var owner = Window.GetWindow(cb);
                ToolManager.RunInRevitContext(app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    // With no active document, or one the predicate rejects, nothing runs and the
                    // reverted selection stands.
                    if (doc == null || (accepts != null && !accepts(doc))) return;

                    int added;
                    try
                    {
                        added = PixyMaterialLibrary.Install(doc);
                    }
                    catch (System.Exception ex)
                    {
                        // The message is copied before marshalling to the window's thread.
                        var message = ex.Message;
                        ModelessToolHost.OnUi(owner,
                            () => ModernMessageBox.Show("Material setup failed: " + message,
                                "Pixy", MessageBoxButton.OK, MessageBoxImage.Warning));
                        return;
                    }

                    // The list is reloaded inside the Revit callback; only the combo rebuild moves
                    // to the UI thread.
                    var fresh = Load(doc);
                    // UI plumbing stays on the UI thread.
                    ModelessToolHost.OnUi(owner, () =>
                    {
                        busy = true;
                        // The caller's list is updated in place, so the same reference passed to
                        // SelectedId sees the new materials.
                        materials.Clear();
                        materials.AddRange(fresh);
                        cb.Items.Clear();
                        foreach (var (name, _) in materials) cb.Items.Add(name);
                        cb.Items.Add("Add materials from library…");
                        // Picks the first material whose name starts with "Pixy" (ordinal), or
                        // else previous clamped to 0; for [Material, Brick, Pixy Oak] that is
                        // index 2.
                        int fresh3 = materials.FindIndex(m => m.Name.StartsWith("Pixy", System.StringComparison.Ordinal));
                        cb.SelectedIndex = fresh3 >= 0 ? fresh3 : System.Math.Max(0, previous);
                        // Recorded while busy is still set, so the next revert returns here.
                        previous = cb.SelectedIndex;
                        busy = false;
                        // A zero count is reported as an up-to-date library.
                        cb.ToolTip = added > 0
                            ? $"{added} materials added from the library to this project."
                            : "The material library is already up to date.";
                    });
                });
            };
        }

        public static int IndexOf(List<(string Name, ElementId Id)> materials, ElementId id)
        {
            // A null or invalid id, and an id missing from the list, all map to the placeholder at
            // 0.
            if (materials == null || id == null || id == ElementId.InvalidElementId) return 0;
            int idx = materials.FindIndex(m => m.Id == id);
            return idx >= 0 ? idx : 0;
        }

        // The id behind the combo's current selection (Invalid when none).
        public static ElementId SelectedId(ComboBox cb, List<(string Name, ElementId Id)> materials)
        {
            if (cb == null || materials == null) return ElementId.InvalidElementId;
            int idx = cb.SelectedIndex;
            // Index -1 (no selection) and the library entry, whose index equals materials.Count,
            // both give InvalidElementId.
            return idx >= 0 && idx < materials.Count ? materials[idx].Id : ElementId.InvalidElementId;
        }

        // Grid with the combo filling the row and the action button beside
        // it. The caller wraps this row in a Field like any other control.
        public static Grid RowWithActionButton(ComboBox combo, UIElement actionButton,
            Thickness? margin = null)
        {
            var row = new Grid { Margin = margin ?? new Thickness(0, 4, 0, 0) };
            // The combo takes one star share, then an 8 px gap, then the button two; 308 px wide
            // gives 100 px, 8 px and 200 px.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            Grid.SetColumn(combo, 0);
            row.Children.Add(combo);
            Grid.SetColumn(actionButton, 2);
            row.Children.Add(actionButton);
            return row;
        }
    }
}
