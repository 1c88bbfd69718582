/*
 * Create builds a titled card around a Canvas that redraws only when a caller-supplied signature
 * string changes. A 350 ms DispatcherTimer polls the signature while the canvas is loaded. Load,
 * size changes, theme changes and the preview hook all force a redraw. Draw callbacks take their
 * colours from Ink, Soft and Pale, which return the light or dark brush for PixyTheme.IsDark at
 * each read. The Line, Dot and Poly helpers add shapes with shared stroke settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Tortabex
{
    /// <summary>A titled light card holding a schematic Canvas diagram that re-syncs with its own settings on a timer.</summary>
    internal static class PixyDiagramCard
    {
        /// <param name="signature">Cheap key of the inputs the diagram depends on; redraw only when it changes.</param>
        /// <param name="draw">Draws the diagram onto the cleared canvas (colors come from PixyDiagramCard.Ink/Soft/Pale).</param>
        public static Border Create(string title, FrameworkElement liveRow, Func<string> signature, Action<Canvas, double, double> draw, double height = 110)
        {
            // This holds the signature of the last pass; null at first, so the first unforced
            // check equal to null is skipped.
            string last = null;
            Canvas canvas = new Canvas { Height = height, Background = Brushes.White, ClipToBounds = true };
            void Redraw(bool force)
            {
                string sig = null;
                // A throwing or absent signature yields null. When signature is null, unforced
                // ticks never redraw after the first pass, and only forced passes do.
                try { sig = signature == null ? null : signature(); } catch { }
                if (!force && sig == last) return;
                // last is stored before the size check, so a too-small pass still counts as seen.
                // A later tick with the same signature won't retry; the forced SizeChanged pass
                // draws instead.
                last = sig;
                double W = canvas.ActualWidth, H = canvas.ActualHeight;
                if (W < 10 || H < 10) return;  // settle geometry first; a later size-change pass draws it
                // The canvas is cleared first because draw only adds shapes, and repeated passes
                // would stack them.
                canvas.Children.Clear();
                try { draw(canvas, W, H); }
                catch { canvas.Children.Clear(); }
            }

            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            timer.Tick += (_, __) => Redraw(false);
            // The timer runs only between Loaded and Unloaded, so a card that is not shown stops
            // polling.
            canvas.Loaded += (_, __) => { Redraw(true); timer.Start(); };
            canvas.Unloaded += (_, __) => timer.Stop();
            canvas.SizeChanged += (_, __) => Redraw(true);
            // A theme switch swaps the background and forces a redraw, so the diagram re-reads
            // Ink, Soft and Pale for the new theme.
            PixyTheme.Follow(canvas, () => { canvas.Background = PixyTheme.Card; Redraw(true); });
            PixyToolExplore.MarkPreview(canvas, () => Redraw(true));

            Border card = PixyStyles.CreateCard(8);
            card.Margin = new Thickness(0, 0, 0, 8);
            card.Padding = new Thickness(8);
            StackPanel stack = new StackPanel();
            card.Child = stack;
            Grid hdrGrid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The auto column fits the title, and the star column takes the remaining width.
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock titleText = PixyStyles.CreateCardHeader(title, 12);
            titleText.Margin = new Thickness(0);
            titleText.VerticalAlignment = VerticalAlignment.Center;
            hdrGrid.Children.Add(titleText);
            stack.Children.Add(hdrGrid);
            // The inner border clips the canvas to its rounded corners.
            stack.Children.Add(new Border
            {
                BorderBrush = PixyStyles.CardBorderBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                ClipToBounds = true, Child = canvas
            });
            // liveRow is optional; when present it is left-aligned under the diagram.
            if (liveRow != null)
            {
                liveRow.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                liveRow.Margin = new Thickness(0, 6, 0, 0);
                stack.Children.Add(liveRow);
            }
            return card;
        }

        /// <summary>
        /// Freezing makes the shared static brushes read-only and usable from any thread.
        /// </summary>
        static Brush FrozenBrush(byte r, byte g, byte b) { SolidColorBrush _b = new SolidColorBrush(Color.FromRgb(r, g, b)); _b.Freeze(); return _b; }

        // Diagram colors (light / dark): "Ink" = the main stroke color; "Soft" = detail;
        // "Pale" = the empty fill.
        static readonly Brush InkLight = FrozenBrush(0x13, 0x26, 0x4B), InkDark = FrozenBrush(0xDC, 0xE3, 0xEE),
            SoftLight = FrozenBrush(0x9D, 0xBB, 0xEA), SoftDark = FrozenBrush(0x5B, 0x7D, 0xB8),
            PaleLight = FrozenBrush(0xE4, 0xEC, 0xF8), PaleDark = FrozenBrush(0x33, 0x3D, 0x4F);

        /// <summary>
        /// This is picked at each read, so brushes captured before a theme change keep the old
        /// colour until the next redraw.
        /// </summary>
        public static Brush Ink { get { return PixyTheme.IsDark ? InkDark : InkLight; } }
        public static Brush Soft { get { return PixyTheme.IsDark ? SoftDark : SoftLight; } }
        public static Brush Pale { get { return PixyTheme.IsDark ? PaleDark : PaleLight; } }

        // Drawing helpers — share them so every diagram has the same weights and caps.
        public static void Line(Canvas c, double x1, double y1, double x2, double y2, Brush b, double t = 1.4)
        {
            // Round caps on both ends keep short strokes and joints looking the same across
            // diagrams.
            c.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = b, StrokeThickness = t,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        }
        public static void Dot(Canvas c, double x, double y, double r, Brush b)
        {
            Ellipse e = new Ellipse { Width = r * 2, Height = r * 2, Fill = b };
            // The ellipse is offset by r, so (x, y) is its centre; for example, x=20 with r=3
            // gives Left=17 and Width=6.
            Canvas.SetLeft(e, x - r); Canvas.SetTop(e, y - r);
            c.Children.Add(e);
        }
        public static void Poly(Canvas c, Brush fill, Brush stroke, params Point[] pts)
        {
            // A null stroke gives zero thickness, so only the fill shows.
            Polygon p = new Polygon { Fill = fill, Stroke = stroke, StrokeThickness = stroke != null ? 1 : 0 };
            foreach (Point pt in pts) p.Points.Add(pt);
            c.Children.Add(p);
        }
    }
}
