/*
 * Builds the Animate button and its Fabricate companion, both drawn with icons on a 24-by-24
 * canvas that a Viewbox scales to half the button height. Create returns a square button only for
 * supported tool ids. Its click first requests an animation and then runs the caller's action. The
 * action is also stored in the button's Tag. AddToRow adds the button to a grid row, and reads
 * that Tag to decide whether a Fabricate button should follow. The Fabricate button runs the same
 * action after requesting fabrication.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Tortabex.Animation
{
    /// <summary>The Animate button, created through this shared class so the look never
    /// drifts between tools.</summary>
    public static class AnimateButton
    {
        /// <summary>Hover text every tool uses for this button.</summary>
        public const string Tooltip =
            "Animate\nPlay the result in 3D and export a video. Nothing is added to the model.";

        /// <summary>
        /// Returns null for an unsupported tool id, so callers must allow for null; AddToRow does
        /// nothing when given null.
        /// </summary>
        public static Button Create(string toolId, double height, System.Action onClick)
        {
            if (!AnimationRegistry.IsSupported(toolId)) return null;
            var button = TortabexStyles.CreateStyledButton(AnimationRegistry.AnimateColor, false, height);
            // Width and MinWidth equal the height, so the button is square: a height of 32 gives a
            // 32 by 32 button with a 16 pixel icon.
            button.Width = height;
            button.MinWidth = height;
            button.Padding = new Thickness(0);
            button.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            button.Content = Icon(height * 0.5);
            TortabexMotion.ExpandLabel(button, AnimationPlayer.AnimateHeading);
            button.ToolTip = Tooltip;
            AutomationProperties.SetName(button, AnimationPlayer.AnimateHeading);
            // The request is made before the caller's action runs, and onClick may be null.
            button.Click += (_, _) => { AnimationFramework.RequestAnimation(); onClick?.Invoke(); };
            // AddToRow reads this Tag to find the action for the Fabricate button; if the Tag is
            // replaced with something other than an Action, no Fabricate button is added.
            button.Tag = onClick;
            return button;
        }

        /// <summary>Play triangle with a trail of motion lines, drawn white.</summary>
        public static FrameworkElement Icon(double size)
        {
            // Hit testing is off on the returned Viewbox, so clicks on the icon reach the button.
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse("M 10 7 L 19 12 L 10 17 Z"),
                Fill = Brushes.White,
                StrokeLineJoin = PenLineJoin.Round,
                Stroke = Brushes.White,
                StrokeThickness = 1.2,
            });
            // Two short horizontal strokes at y 12, left of the triangle, form the motion trail.
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse("M 6 12 H 9 M 4 12 H 5"),
                Stroke = Brushes.White,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = 0.85,
            });
            return new Viewbox { Width = size, Height = size, Child = canvas, IsHitTestVisible = false };
        }

        /// <summary>Adds the Animate button to a row after a small gap. When the button was
        /// wired and tagged by Create, a Fabricate button of the same size and style follows
        /// it in the next column and shares its action.</summary>
        public static void AddToRow(Grid row, Button animate, double gap = 8)
        {
            if (row == null || animate == null) return;
            // The gap column and the button's Auto column are appended after any existing columns;
            // for a row with two columns the button lands in column 3.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(animate, row.ColumnDefinitions.Count - 1);
            Grid.SetRow(animate, 0);
            row.Children.Add(animate);
            if (!(animate.Tag is System.Action onAnimate)) return;
            var fab = TortabexStyles.CreateStyledButton(AnimationRegistry.AnimateColor, false, animate.Height);
            // Width is NaN when it was never set, and MinWidth is the fallback then; for buttons
            // from Create both equal the height.
            var width = double.IsNaN(animate.Width) ? animate.MinWidth : animate.Width;
            fab.Width = width;
            fab.MinWidth = width;
            fab.Padding = new Thickness(0);
            // The left margin is three quarters of the gap but no less than 4: a gap of 8 gives 6,
            // and a gap of 4 gives 4.
            fab.Margin = new Thickness(
                System.Math.Max(4, gap * 0.75), animate.Margin.Top, animate.Margin.Right, animate.Margin.Bottom);
            fab.Content = FabricationIcon(animate.Height * 0.5);
            TortabexMotion.ExpandLabel(fab, AnimationPlayer.FabricateHeading);
            fab.ToolTip = AnimationPlayer.FabricateTooltip;
            AutomationProperties.SetName(fab, AnimationPlayer.FabricateHeading);
            // Fabrication is requested first, then the same action the Animate button runs.
            fab.Click += (_, _) => { AnimationFramework.RequestFabrication(); onAnimate(); };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(fab, row.ColumnDefinitions.Count - 1);
            Grid.SetRow(fab, 0);
            row.Children.Add(fab);
        }

        /// <summary>The fabrication icon, drawn white in a Viewbox so it stays legible at
        /// any toolbar size.</summary>
        public static FrameworkElement FabricationIcon(double size)
        {
            // A box outline and a small filled arc shape share the Animate icon's 24 by 24 grid
            // and the same Viewbox scaling.
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse("M 5 14 L 11 9 L 19 9 L 13 14 Z M 5 14 L 5 18 L 13 18 L 13 14"),
                Stroke = Brushes.White,
                StrokeThickness = 1.8,
                StrokeLineJoin = PenLineJoin.Round,
            });
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse("M 15 16 A 3 3 0 0 0 15 8 L 15 12 A 3 3 0 0 1 15 16 Z"),
                Fill = Brushes.White,
            });
            return new Viewbox { Width = size, Height = size, Child = canvas, IsHitTestVisible = false };
        }
    }
}
