// Stand-in for the Explore gallery of the page host, which this code base does not hold: no
// gallery is there to take a renderer, so callers fall back to their own Explore window.
global using TortabexToolExplore = Tortabex.PixyToolExplore;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace PixyToolExplore
{
    /// <summary>Renders a tool's design ideas for the Explore gallery: reads the current
    /// options, varies them, draws one still per idea and applies the one picked.</summary>
    public interface IRenderer
    {
        object Read();
        List<(string Label, object Options)> Ideas(object baseOptions, int count, Random rng);
        Task<ImageSource> RenderAsync(object options);
        void Apply(object options);
    }
}

namespace Tortabex
{
    public static class PixyToolExplore
    {
        private static readonly ConditionalWeakTable<FrameworkElement, Action> Previews = new();

        /// <summary>Marks a tool's live preview so the gallery can redraw it (when it draws itself,
        /// <paramref name="redraw"/> is null).</summary>
        public static void MarkPreview(FrameworkElement preview, Action redraw = null)
        {
            if (preview == null) return;
            Previews.AddOrUpdate(preview, redraw ?? (() => preview.InvalidateVisual()));
        }

        /// <summary>Opens the Explore gallery with <paramref name="renderer"/>; false when there
        /// is no gallery to open, so the caller shows its own window.</summary>
        public static bool OpenWithRenderer(Window owner, global::PixyToolExplore.IRenderer renderer) => false;
    }
}
