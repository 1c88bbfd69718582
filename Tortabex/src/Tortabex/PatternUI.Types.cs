/*
 * Nested helper types for the PatternUI window: lab-mode column text, two WPF layout containers, a
 * swatch shape description, a Revit pick filter and a drawing snapshot record. GrowBox scales a
 * single child up to fill its slot without shrinking it, while SpreadPanel stacks children
 * vertically and shares the leftover height out as equal gaps between them. The types hold no
 * shared state and call nothing in one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Visibility = System.Windows.Visibility;

namespace Tortabex
{
    public partial class PatternUI : Window
    {
        #region Lab mode column state, Soft Joint and Custom

        private sealed partial class LabUiState
        {
            private string _softJoint, _custom, _customId;
            public string SoftJoint { get => _softJoint; set => _softJoint = value; }
            public string Custom { get => _custom; set => _custom = value; }
            public string CustomId { get => _customId; set => _customId = value; }

            private int _version = 1;
        }

        #endregion

        /// Centres its child and enlarges it to fill the available room, never shrinking it
        /// below its natural size and never growing it past MaxScale.
        private sealed class GrowBox : Decorator
        {
            /// <summary>
            /// Upper bound on the scale factor, so a child is drawn at most twice its natural size.
            /// </summary>
            private const double MaxScale = 2;

            protected override Size MeasureOverride(Size constraint)
            {
                if (Child == null) return default;
                // Measuring with unlimited room yields the natural size, and the reported size is
                // then clipped to what the parent offered.
                Child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Size natural = Child.DesiredSize;
                return new Size(Math.Min(natural.Width, constraint.Width),
                                Math.Min(natural.Height, constraint.Height));
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                if (Child == null) return finalSize;
                Size natural = Child.DesiredSize;
                // A zero natural dimension would divide by zero in the scale below, so the child
                // simply fills the slot unscaled.
                if (natural.Width <= 0 || natural.Height <= 0)
                {
                    Child.Arrange(new Rect(finalSize));
                    return finalSize;
                }

                // Example: natural 100x50 in 300x120 gives ratios 3 and 2.4, so 2.4, capped to 2;
                // in 80x40 the ratio 0.8 is raised to 1, so the child overflows, centred with
                // offsets of -10 and -5.
                double scale = Math.Max(1, Math.Min(MaxScale,
                    Math.Min(finalSize.Width / natural.Width, finalSize.Height / natural.Height)));
                double scaledWidth = natural.Width * scale;
                double scaledHeight = natural.Height * scale;
                // The render transform leaves layout at natural size and scales about the child's
                // top-left corner, which is why the arrange offset uses the scaled size to centre
                // it.
                Child.RenderTransform = new ScaleTransform(scale, scale);
                Child.Arrange(new Rect((finalSize.Width - scaledWidth) / 2, (finalSize.Height - scaledHeight) / 2,
                                       natural.Width, natural.Height));
                return finalSize;
            }
        }

        private sealed class SpreadPanel : Panel
        {
            protected override Size MeasureOverride(Size available)
            {
                double widest = 0, height = 0;
                foreach (UIElement child in InternalChildren)
                {
                    // Children get the panel's width but unlimited height, and their heights are
                    // summed into the panel's desired height.
                    child.Measure(new Size(available.Width, double.PositiveInfinity));
                    widest = Math.Max(widest, child.DesiredSize.Width);
                    height += child.DesiredSize.Height;   // Collapsed reserves zero
                }
                // With unbounded width the panel reports its widest child instead of infinity.
                return new Size(double.IsInfinity(available.Width) ? widest : available.Width,
                                height);
            }

            protected override Size ArrangeOverride(Size final)
            {
                // Spread the slack across the card's height instead of piling all of it below
                // the last child: active children share the extra height equally in the gaps
                // between them - first at the top, last at the bottom, so the card reads filled
                // edge to edge. A Collapsed child flows at zero height, unchanged.
                var shown = InternalChildren.Cast<UIElement>()
                    .Where(c => c.Visibility != Visibility.Collapsed && c.DesiredSize.Height > 0.5)
                    .ToList();
                double used = shown.Sum(c => c.DesiredSize.Height);
                // Example: height 300 and three shown children using 210 give a gap of 45; a
                // single child gets no gap, and overflow clamps the gap to 0.
                double gap = shown.Count > 1 ? Math.Max(0, final.Height - used) / (shown.Count - 1) : 0;
                double y = 0;
                foreach (UIElement child in InternalChildren)
                {
                    double h = child.Visibility == Visibility.Collapsed ? 0 : child.DesiredSize.Height;
                    child.Arrange(new Rect(0, y, final.Width, h));
                    // Children of half a pixel or less leave y unchanged and take no gap, matching
                    // the filter that built the shown list.
                    if (h > 0.5) y += h + gap;
                }

                return final;
            }
        }

        internal sealed class SwatchShape
        {
            /// <summary>
            /// Each inner list holds one figure's points; Opacity defaults to fully opaque.
            /// </summary>
            public List<List<Point>> Figures = new();
            public List<bool> Closed = new();           // figure is closed if true
            public Brush Fill;
            public Brush Stroke;
            public double StrokeThickness;
            public DoubleCollection Dash;
            public double Opacity = 1;
        }

        private sealed class ModelLineFilter : ISelectionFilter
        {
            /// <summary>
            /// Only ModelCurve elements can be picked, and sub-element references are refused, so
            /// picks return whole model curves.
            /// </summary>
            public bool AllowElement(Element e) => e is ModelCurve;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// As a positional record its equality compares members, and its List members compare by
        /// reference, not by contents.
        /// </summary>
        private sealed record DrawingSnapshot(
            string                         Stamp,
            PatternGenerator.LabFrame      Frame,
            List<List<PatternLab.V2>>      Sources,
            List<List<PatternLab.V2>>      Boundary);
    }
}
