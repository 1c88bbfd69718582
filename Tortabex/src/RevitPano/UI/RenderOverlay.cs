/*
 * Builds a WPF Grid overlay that starts collapsed and, once shown, covers the area it sits in with
 * a translucent scrim holding an animated logo, a phase caption, an elapsed-time line, a looping
 * shimmer bar and an optional cancel button. The constructor assembles this stack once. Show,
 * SetPhase, MarkCancelling and Hide then only swap text, visibility and the one-second timer. The
 * logo is drawn from the Logo path table, where each entry's index decides whether it tilts,
 * breathes with the wordmark or twinkles. All motion runs on WPF animation clocks that repeat
 * forever, independent of the timer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Geo = System.Windows.Media.Geometry;
using Brush = System.Windows.Media.Brush;
using FontFamily = System.Windows.Media.FontFamily;

namespace RevitPano.UI
{
    /// <summary>In-window loading state for the create-and-render pipeline. Covers
    /// the window while it exports, polls, and stages, with the animated logo
    /// over a tinted scrim, an elapsed readout, and a slim shimmer bar. Elapsed
    /// time uses the wall clock, not animation timelines.
    ///
    /// The logo's head tilts between 11 degrees left and 11 degrees right, the
    /// wordmark paths breathe together as one unit, and each sparkle pops,
    /// fades and turns on its own loop and offset so nothing repeats in phase.</summary>
    internal sealed class RenderOverlay : Grid
    {
        /// <summary>
        /// The art's box in the path data's own coordinates. The paths start at (164, 109), so
        /// BuildLogo shifts them by (-ArtX, -ArtY) and sizes a 560 by 395 canvas around the result.
        /// </summary>
        private const double ArtX = 164, ArtY = 109, ArtW = 560, ArtH = 395;

        /// <summary>
        /// Each entry pairs a fill colour with WPF path markup parsed by Geometry.Parse. Order
        /// matters: index HeadIndex gets the tilt, other indices below SparkleStart join the
        /// breathing wordmark, and every index from SparkleStart on takes one slot in Periods and
        /// Offsets. With 13 entries and SparkleStart at 7, that means exactly six of each.
        /// </summary>
        private static readonly (string fill, string data)[] Logo =
        {
            ("#E9ECC4",
             "M492 351 H452 A8 8 0 0 1 444 343 V281 H267 V343 A8 8 0 0 1 259 351 H219 A8 8 0 0 1 211 343 V223 A12 12 0 0 1 223 211 H489 A12 12 0 0 1 501 223 V343 A8 8 0 0 1 493 351 Z"),
            ("#E9ECC4",
             "M455 177 H445 A12 12 0 0 1 434 161 V175 H278 V161 A12 12 0 0 1 266 173 V161 A12 12 0 0 1 254 149 A12 12 0 0 1 266 137 H409 A12 12 0 0 1 421 129 V121 A12 12 0 0 1 436 117.1 V117 A168 168 0 0 1 445.1 109 H455 A4 4 0 0 1 459 113 V173 A4 4 0 0 1 455 177 Z M445 125 A8 8 0 0 0 437.4 135.5 A8 8 0 0 1 446 157 H455 V125 Z"),
            ("#E9ECC4",
             "M389 283 H409 V349 H389 V341 A8 8 0 0 0 373 341 V349 H354 A8 8 0 0 1 346 341 V283 A4 4 0 0 0 342 279 H320 A4 4 0 0 0 316 283 V341 A8 8 0 0 1 300 341 V349 H281 V283 Z"),
            ("#E9ECC4",
             "M267 281 L249 343 A8 8 0 0 1 234 342 L216 285 V343 A8 8 0 0 1 200 343 V223 A12 12 0 0 1 212 211 H228 A12 12 0 0 1 238 218 L258 271 L278 217 A12 12 0 0 1 300 211 H311 A12 12 0 0 1 323 223 L343 272 L363 218 A12 12 0 0 1 385 211 H401 A12 12 0 0 1 409 223 V281 Z"),
            ("#E9ECC4",
             "M444 281 H266 C251 281 244 264 254.8 253.7 C265.5 243.3 283 250.7 283 266 H425 C440 266 447 283 436.2 293.3 C425.5 303.7 408 296.3 408 281 Z"),
            ("#30439b",
             "M527 351 V259 A20 20 0 0 1 547 238 H569 A8 8 0 0 1 577 246 V262 A8 8 0 0 0 589 269 A8 8 0 0 1 597 261 A20 20 0 0 1 617 241 H641 V260 H626 A7 7 0 0 0 619 267 V310 A7 7 0 0 0 626 317 H641 V351 H610 A20 20 0 0 1 590 331 A8 8 0 0 0 577 338 V351 Z"),
            ("#E9ECC4",
             "M656 241 H688 A8 8 0 0 1 696 249 V263 A7 7 0 0 0 703 270 C718 270 730 258 730 243 C730 235 725 230 717 230 C709 230 704 235 703 242 C702 249 696 234 688 234 C679 234 671 243 671 255 C671 268 679 273 688 274 A8 8 0 0 1 696 282 L697 304 C697 315 688 322 677 322 C657 322 644 311 638 295 L637 288 H656 C669 288 680 277 680 264 C680 251 669 241 656 241 Z"),
            ("#E9ECC4",
             "M747 241 H779 A8 8 0 0 1 787 249 V323 A8 8 0 0 1 779 331 H747 V313 H770 C783 313 793 303 793 290 C793 278 783 269 770 269 H747 Z M748 294 A10 10 0 1 1 728 294 A10 10 0 1 1 748 294 Z"),
            ("#c8d855",
             "M801 226 H814 A8 8 0 0 1 822 234 V247 H831 V265 H822 V313 C822 316 824 318 828 318 H833 L834 328 C838 329 847 330 856 330 C857 330 858 330 859 330 H879 C887 330 893 337 886 347 L857 351 C819 351 801 341 801 314 V265 H791 V247 H801 Z"),
            ("#E9ECC4", ""),
            ("#30439b", ""),
            ("#30439b", ""),
            ("#E9ECC4", "")
        };

        // Logo index 1 is the head. It tilts between 11 degrees left and
        // 11 degrees right around its own center, with a slight swell.
        private const int SparkleStart = 7;
        private const int HeadIndex = 1;
        /// <summary>
        /// Pivot for both the head's rotation and its swell. It is fixed in art coordinates, not
        /// taken from the geometry bounds as the sparkles' pivots are.
        /// </summary>
        private const double HeadCx = 455.5, HeadCy = 204.5;

        /// <summary>
        /// Per-sparkle loop length and start delay in seconds, indexed by i - SparkleStart. The
        /// differing values keep the sparkles from lining up, and a Logo entry beyond the sixth
        /// sparkle would index past the end of these arrays.
        /// </summary>
        private static readonly double[] Periods = { 1.3, 1.7, 2.3, 1.9, 2.9, 2.1 };
        private static readonly double[] Offsets = { 0.0, 0.55, 1.1, 1.65, 0.3, 0.85 };

        /// <summary>
        /// Shared frozen brushes. The scrim's first byte is alpha, E5, so it is about 90 percent
        /// opaque.
        /// </summary>
        private static readonly Brush Scrim = Frozen("#E5000338");
        private static readonly Brush Fg = Frozen("#E9ECC4");
        private static readonly Brush FgDim = Frozen("#8FA3C7");

        /// <summary>
        /// Default caption. Show and SetPhase overwrite it, and MarkCancelling replaces it until
        /// the next Show.
        /// </summary>
        private readonly TextBlock _phase = new TextBlock
        {
            Text = "Creating the panorama",
            Foreground = Fg,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 22, 0, 0),
            TextAlignment = TextAlignment.Center,
        };

        /// <summary>
        /// Filled by UpdateElapsed and left empty until the first Show.
        /// </summary>
        private readonly TextBlock _elapsed = new TextBlock
        {
            Foreground = FgDim,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };

        /// <summary>
        /// Runs only between Show and Hide and only refreshes _elapsed; all motion lives in
        /// animation clocks, not here.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private DateTime _startedAt;
        /// <summary>
        /// Replaced on every Show, null included, so a handler from an earlier run never fires for
        /// a later one.
        /// </summary>
        public Action OnCancel { get; set; }

        private readonly Button _cancel;

        public RenderOverlay()
        {
            Visibility = Visibility.Collapsed;
            Background = Scrim;

            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24),
            };
            stack.Children.Add(BuildLogo());
            stack.Children.Add(_phase);
            stack.Children.Add(_elapsed);
            stack.Children.Add(BuildSweep(240, 4));
            _cancel = new Button
            {
                Content = "Cancel",
                Width = 110,
                Height = 30,
                Margin = new Thickness(0, 18, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            // Reads OnCancel at click time, so whatever was set last is what runs; with null, the
            // click does nothing.
            _cancel.Click += (_, _) => OnCancel?.Invoke();
            stack.Children.Add(_cancel);

            Children.Add(stack);

            // Created here but not started; only Show starts it.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, _) => UpdateElapsed();
        }

        private UIElement BuildLogo()
        {
            // Wrap in a Canvas offset to the art's own origin and defer scaling to
            // the Viewbox, so the path data stays in its original pixel coordinates.
            var artCanvas = new Canvas { RenderTransform = new TranslateTransform(-ArtX, -ArtY) };
            // Collects every path below SparkleStart except the head, so they can be scaled about
            // one shared centre after the loop.
            var wordmark = new List<Path>();
            for (int i = 0; i < Logo.Length; i++)
            {
                var shape = new Path { Data = Geo.Parse(Logo[i].data), Fill = Frozen(Logo[i].fill) };
                if (i == HeadIndex)
                {
                    TiltHead(shape);
                }
                else if (i < SparkleStart)
                {
                    wordmark.Add(shape);
                }
                else
                {
                    // Sparkles pivot on the centre of their own geometry bounds, so each pops and
                    // spins in place. Scale comes before rotate in the group, so the path is
                    // scaled first and then turned about the same point.
                    var rect = shape.Data.Bounds;
                    double cx = rect.X + rect.Width / 2, cy = rect.Y + rect.Height / 2;
                    var scale = new ScaleTransform(1, 1, cx, cy);
                    var rotate = new RotateTransform(0, cx, cy);
                    shape.RenderTransform = new TransformGroup { Children = { scale, rotate } };
                    // s runs from 0 to 5 for indices 7 to 12, picking that sparkle's period and
                    // offset.
                    int s = i - SparkleStart;
                    Twinkle(shape, scale, rotate, Periods[s], Offsets[s]);
                }
                artCanvas.Children.Add(shape);
            }
            // Called after the loop so the union covers every wordmark path.
            BreatheWordmark(wordmark);

            // The outer canvas gives the Viewbox a fixed 560 by 395 desired size. A Canvas with no
            // Width or Height measures as zero, and the inner canvas's RenderTransform does not
            // count toward layout, so without this size the Viewbox would have nothing to scale.
            var canvas = new Canvas { Width = ArtW, Height = ArtH };
            canvas.Children.Add(artCanvas);

            // Uniform stretch keeps the aspect ratio. At the 380 px cap the art scales by 380 /
            // 560, about 0.68, which makes it about 268 px tall.
            return new Viewbox
            {
                Child = canvas,
                Stretch = Stretch.Uniform,
                MaxWidth = 380,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
        }

        /// <summary>The head turns between 11 degrees left and 11 degrees right
        /// around its own center, a slow sine ease-in-out at 2.6 s per leg with a
        /// subtle companion swell on the same sine.</summary>
        private static void TiltHead(Path head)
        {
            // Both transforms use the fixed head pivot, and because scale is listed first, the
            // swell is applied before the turn.
            var rotate = new RotateTransform(0, HeadCx, HeadCy);
            var scale = new ScaleTransform(1, 1, HeadCx, HeadCy);
            head.RenderTransform = new TransformGroup { Children = { scale, rotate } };
            var sine = new SineEase { EasingMode = EasingMode.EaseInOut };
            // From -11 to 11 over 2.6 s, then auto-reversed back, gives a full left-right-left
            // swing every 5.2 s.
            rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
            {
                From = -11,
                To = 11,
                Duration = new Duration(TimeSpan.FromSeconds(2.6)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = sine,
            });
            // At 1.9 s per leg the swell repeats every 3.8 s, so it drifts against the 5.2 s tilt
            // instead of locking to it.
            var swell = new DoubleAnimation
            {
                From = 1.0,
                To = 1.06,
                Duration = new Duration(TimeSpan.FromSeconds(1.9)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = sine,
            };
            // The same animation drives both axes so the head grows without stretching.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, swell);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, swell);
        }

        /// <summary>Each sparkle pops on its own 1.3-2.9 s loop from scale 0.32,
        /// back-eased out to 1.35 at 22% of the cycle, then settles back with a
        /// cubic ease-out. Opacity follows the same cycle from 0.28 to 1.0, and
        /// rotation runs continuously underneath on the same period. Each loop
        /// starts at its own offset.</summary>
        private static void Twinkle(UIElement element, ScaleTransform scale, RotateTransform rotate,
            double periodSeconds, double offsetSeconds)
        {
            var duration = new Duration(TimeSpan.FromSeconds(periodSeconds));
            var begin = TimeSpan.FromSeconds(offsetSeconds);

            // Local factory, so each property gets its own keyframe animation sharing this
            // sparkle's period and start delay.
            DoubleAnimationUsingKeyFrames Pop(double low, double high)
            {
                var pop = new DoubleAnimationUsingKeyFrames
                {
                    Duration = duration,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = begin,
                };
                pop.KeyFrames.Add(new LinearDoubleKeyFrame(low, KeyTime.FromPercent(0)));
                // The peak lands at 22% of the period; with a 1.3 s period that is 0.22 x 1.3 =
                // 0.286 s. BackEase EaseOut with amplitude 0.6 overshoots slightly past the high
                // value before reaching it.
                pop.KeyFrames.Add(new EasingDoubleKeyFrame(high,
                    KeyTime.FromPercent(0.22),
                    new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }));
                // The last frame returns to the first frame's value, so each repeat starts where
                // the previous one ended, with no jump.
                pop.KeyFrames.Add(new EasingDoubleKeyFrame(low,
                    KeyTime.FromPercent(1),
                    new CubicEase { EasingMode = EasingMode.EaseOut }));
                return pop;
            }

            // Scale and opacity use separate Pop instances with identical timing, so they rise and
            // fall together.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, Pop(0.32, 1.35));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, Pop(0.32, 1.35));
            element.BeginAnimation(UIElement.OpacityProperty, Pop(0.28, 1.0));
            // Rotation runs linearly from 0 to 360, and since those look the same the repeat is
            // seamless. Everything shares BeginTime, so until the offset passes, the sparkle sits
            // unrotated at its base scale and opacity.
            rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = begin,
            });
        }

        /// <summary>The wordmark paths breathe in one 4.3 s sine ease-in-out loop,
        /// auto-reversed, scaled as one unit about the union bounds of the
        /// wordmark paths so the letters keep their own spacing.</summary>
        private static void BreatheWordmark(List<Path> wordmark)
        {
            // Guard for an empty list, since wordmark[0] seeds the union.
            if (wordmark.Count == 0) return;
            var union = wordmark[0].Data.Bounds;
            // Rect is a struct, so Union grows this local copy to cover each path in turn.
            foreach (var shape in wordmark) union.Union(shape.Data.Bounds);
            double cx = union.X + union.Width / 2, cy = union.Y + union.Height / 2;

            const double cycle = 4.3;
            var breathe = new DoubleAnimation
            {
                From = 1.0,
                To = 1.022,
                Duration = new Duration(TimeSpan.FromSeconds(cycle)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            // Each path gets its own ScaleTransform, but all share the same centre and animation
            // and are started in one loop. At any moment they share one factor, so the set behaves
            // like a single scaled group.
            foreach (var shape in wordmark)
            {
                var scale = new ScaleTransform(1, 1, cx, cy);
                shape.RenderTransform = scale;
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, breathe);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, breathe);
            }
        }

        /// <summary>
        /// Resets the start time and writes the elapsed line at once, as 0m 00s, instead of waiting
        /// up to a second for the first tick. Calling it again while visible restarts the clock and
        /// re-enables the button that MarkCancelling disabled.
        /// </summary>
        public void Show(string phase, Action onCancel = null)
        {
            OnCancel = onCancel;
            _cancel.Visibility = onCancel == null ? Visibility.Collapsed : Visibility.Visible;
            _cancel.IsEnabled = true;
            _phase.Text = phase;
            _startedAt = DateTime.UtcNow;
            UpdateElapsed();
            Visibility = Visibility.Visible;
            _timer.Start();
        }

        /// <summary>
        /// Changes only the caption; the elapsed count keeps running from the last Show.
        /// </summary>
        public void SetPhase(string phase) => _phase.Text = phase;

        /// <summary>Disables the cancel button and shows that cancellation is in
        /// progress until the overlay is hidden.</summary>
        public void MarkCancelling()
        {
            _cancel.IsEnabled = false;
            _phase.Text = "Cancelling";
        }

        /// <summary>
        /// Stops only the tick. The logo and sweep animations and the OnCancel handler are left as
        /// they are.
        /// </summary>
        public void Hide()
        {
            _timer.Stop();
            Visibility = Visibility.Collapsed;
        }

        private void UpdateElapsed()
        {
            TimeSpan elapsed = DateTime.UtcNow - _startedAt;
            // Minutes are TotalMinutes truncated and seconds are the 0-59 component. After 125 s
            // this reads "2m 05s elapsed"; after 3725 s it reads "62m 05s elapsed", since hours
            // are never split out.
            _elapsed.Text = $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds:00}s elapsed";
        }

        /// <summary>
        /// A bar wider than the track slides left beneath it. With width 240: bandWidth is 108 and
        /// total is 348. Putting EndPoint at 108 / 348 of the bar makes one clear-band-clear period
        /// exactly 108 px wide, and Repeat tiles it across the bar.
        /// </summary>
        private static FrameworkElement BuildSweep(double width, double height)
        {
            double bandWidth = width * 0.45;
            var band = (Color)ColorConverter.ConvertFromString("#9BB2D0");
            var edge = Color.FromArgb(0, band.R, band.G, band.B);
            double total = width + bandWidth;
            double bandFraction = bandWidth / total;
            var sweep = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(bandFraction, 0),
                SpreadMethod = GradientSpreadMethod.Repeat,
            };
            sweep.GradientStops.Add(new GradientStop(edge, 0));
            sweep.GradientStops.Add(new GradientStop(band, 0.5));
            sweep.GradientStops.Add(new GradientStop(edge, 1));
            sweep.Freeze();

            var shift = new TranslateTransform(0, 0);
            var bar = new Border
            {
                Width = total,
                Height = height,
                Background = sweep,
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = shift,
            };
            // ClipToBounds hides whatever part of the wider, shifted bar falls outside the track's
            // 240 px.
            var track = new Border
            {
                Width = width,
                Height = height,
                CornerRadius = new CornerRadius(height / 2),
                Background = Frozen("#30439b"),
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                ClipToBounds = true,
                Child = bar,
            };
            // Sliding left by exactly one gradient period makes the last frame match the first, so
            // the endless loop shows no jump. The 348 px bar shifted by 108 still spans the 240 px
            // track.
            shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation
            {
                From = 0,
                To = -bandWidth,
                Duration = new Duration(TimeSpan.FromSeconds(1.15)),
                RepeatBehavior = RepeatBehavior.Forever,
            });
            return track;
        }

        /// <summary>
        /// Freezing makes the brush immutable, which lets the static brushes be shared by every
        /// overlay instance and across threads.
        /// </summary>
        private static Brush Frozen(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
