/*
 * Wrap turns a Material ComboBox into a square swatch. It overlays a brush face that ignores hits
 * on top of the combo, inside a one-cell Grid, so clicks on the face reach the combo beneath it.
 * As the face widens, the combo grows with it. The host's tooltip follows the current selection.
 * BrushFace builds the face that Wrap overlays.
 */
using System;
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tortabex
{
    /// <summary>The Material dropdown's swatch, hover-expanded through PixyMotion.HoverExpand.</summary>
    internal static class MaterialSwatch
    {
        public static FrameworkElement Wrap(ComboBox combo, Document doc, Func<ElementId> selectedId, double size)
        {
            // The combo is squared to the swatch size here, and the SizeChanged handler below may
            // later widen it.
            combo.Width = size;
            combo.MinWidth = size;
            combo.Height = size;
            combo.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            // The cast holds because BrushFace always returns a Border; its IsHitTestVisible is
            // false, so clicks pass through it.
            Border swatch = (Border)BrushFace(size);
            // NaN width lets the face size to its label row, while MinWidth keeps it at least
            // square.
            swatch.Width = double.NaN;
            swatch.MinWidth = size;
            swatch.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Border lab;
            swatch.Child = PixyMotion.LabelRow(swatch.Child, Tortabex.Strings.MaterialBrush, Brushes.White, out lab);
            // This keeps the combo's clickable area at least as wide as the face covering it,
            // never narrower than size.
            swatch.SizeChanged += (_, e) => combo.Width = Math.Max(size, e.NewSize.Width);

            System.Windows.Controls.Grid host = new System.Windows.Controls.Grid { Height = size, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            host.Children.Add(combo);
            // Added after the combo, so the face draws on top of it in the shared cell.
            host.Children.Add(swatch);
            PixyMotion.HoverExpand(host, lab);

            Action sync = () =>
            {
                // The tooltip names the material in effect.
                ElementId id = null;
                // If selectedId throws, the exception is swallowed and id stays null, so the
                // tooltip shows the measured text.
                try { id = selectedId(); } catch { }
                // A non-string or null SelectedItem falls back to the MaterialBrush caption.
                string name = combo.SelectedItem as string ?? Tortabex.Strings.MaterialBrush;
                host.ToolTip = id == null || id == ElementId.InvalidElementId
                    ? Tortabex.Strings.MaterialMeasured
                    : Tortabex.Strings.MaterialPrefix + name;
            };
            combo.SelectionChanged += (_, __) => sync();
            // This first run sets the tooltip before any selection change happens.
            sync();
            return host;
        }

        /// <summary>The lone brush cell seen in the schematic.</summary>
        public static FrameworkElement BrushFace(double size)
        {
            return new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(8),
                IsHitTestVisible = false, Background = PixyStyles.PrimaryBlueBrush,
                Child = PixyIcons.Icon(PixyIcons.Brush, Brushes.White, size * 0.5)
            };
        }
    }
}
