using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tortabex.Tools
{
    /// <summary>
    /// Regroups a tool window's existing rows into a compact layout: rows are moved, never rebuilt,
    /// so the handlers wired to their controls keep working.
    /// </summary>
    internal static class CompactLayout
    {
        /// <summary>Takes an element out of its parent, whatever kind of parent holds it.</summary>
        public static void Detach(UIElement element)
        {
            switch (element == null ? null : LogicalTreeHelper.GetParent(element) ?? VisualTreeHelper.GetParent(element))
            {
                case Panel panel: panel.Children.Remove(element); break;
                case Decorator decorator when decorator.Child == element: decorator.Child = null; break;
                case ContentControl content when content.Content == element: content.Content = null; break;
            }
        }

        /// <summary>A tab page holding the given cards, one under the other.</summary>
        public static FrameworkElement Page(params UIElement[] cards) => Stack(cards);

        /// <summary>Inserts the items, in order, right after <paramref name="anchor"/> in <paramref name="root"/>.</summary>
        public static void InsertAfter(Panel root, UIElement anchor, params UIElement[] items)
        {
            int at = root.Children.IndexOf(anchor) + 1;
            foreach (UIElement item in items.Where(i => i != null))
            {
                Detach(item);
                root.Children.Insert(at++, item);
            }
        }

        /// <summary>
        /// Removes from <paramref name="stack"/> the row that holds <paramref name="control"/> and
        /// returns it; null when the control is not inside the stack.
        /// </summary>
        public static UIElement TakeRow(Panel stack, DependencyObject control)
        {
            UIElement row = Row(stack, control);
            if (row != null) stack.Children.Remove(row);
            return row;
        }

        /// <summary>The elements side by side in equal columns with a gap between them; nulls are skipped.</summary>
        public static Grid Columns(params UIElement[] columns)
        {
            var grid = new Grid();
            foreach (UIElement column in columns.Where(c => c != null))
            {
                if (grid.ColumnDefinitions.Count > 0)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Detach(column);
                Grid.SetColumn(column, grid.ColumnDefinitions.Count - 1);
                grid.Children.Add(column);
            }
            return grid;
        }

        /// <summary>The elements one under the other; nulls are skipped.</summary>
        public static StackPanel Stack(params UIElement[] rows)
        {
            var stack = new StackPanel();
            foreach (UIElement row in rows.Where(r => r != null))
            {
                Detach(row);
                stack.Children.Add(row);
            }
            return stack;
        }

        /// <summary>
        /// Puts the rows holding <paramref name="left"/> and <paramref name="right"/> side by side
        /// where the left row stood; null (nothing changed) when either is not a row of the body.
        /// </summary>
        public static Grid PairRows(Panel body, DependencyObject left, DependencyObject right, double gap)
        {
            if (body == null || left == null || right == null) return null;
            int at = body.Children.IndexOf(Row(body, left));
            if (at < 0 || body.Children.IndexOf(Row(body, right)) < 0) return null;
            UIElement l = TakeRow(body, left), r = TakeRow(body, right);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(l);
            Grid.SetColumn(r, 2);
            grid.Children.Add(r);
            body.Children.Insert(System.Math.Min(at, body.Children.Count), grid);
            return grid;
        }

        public static double Lerp(double a, double b, double t) => a + (b - a) * t;

        private static UIElement Row(Panel body, DependencyObject control)
        {
            while (control != null)
            {
                DependencyObject parent = LogicalTreeHelper.GetParent(control) ?? (control is Visual ? VisualTreeHelper.GetParent(control) : null);
                if (parent == body) return control as UIElement;
                control = parent;
            }
            return null;
        }
    }
}
