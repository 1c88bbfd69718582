using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Tortabex.Animation;
using Tortabex.Preview;

namespace Tortabex.Tools
{
    /// <summary>The Animate entry shared by the Array, Filler and Face Editor tools.</summary>
    internal static class ToolAnimationHost
    {
        /// <summary>Clears the tool's live preview and opens the shared player on <paramref name="source"/>, in the Revit context.</summary>
        public static void Open(Window ui, IAnimationSource source)
        {
            bool ran = ToolManager.RunInRevitContext(app =>
            {
                ModelPreview.Clear(app, ui);
                AnimationFramework.Open(app, source);
            });
            // A false result means the callback never ran in a Revit context.
            if (!ran)
                ModernMessageBox.Show("An open Revit document is required before the animation can play.",
                    source.DisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The apply button in a row with the Animate (and Fabricate) button and the design-variants
        /// button after it. The caller registers its tool for animation first.
        /// </summary>
        public static Grid WithAnimate(Button apply, string tip, double height, Action onAnimate, Action onVariants)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(apply);
            Button animate = AnimateButton.Create(AnimationRegistry.All.Select(r => r.ToolId).FirstOrDefault(), height, onAnimate);
            if (animate != null && !string.IsNullOrEmpty(tip)) animate.ToolTip = tip;
            AnimateButton.AddToRow(row, animate);
            DesignVariants.AddButton(row, height, onVariants);
            return row;
        }
    }
}
