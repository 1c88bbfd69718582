/*
 * Supplies the shared motion layer for the WPF tool windows: fixed durations and easings, reveal
 * and state-change animations, press and ripple feedback, looping busy indicators, window open and
 * close motion, hover-expanding labels and control-specific effects. Most one-shot helpers route
 * through Run, which checks Reduced and writes the end state directly when motion is off or the
 * animation throws. Completion handlers clear the animation and store the final value locally, so
 * no clock keeps holding the property. The Ensure* helpers reuse or wrap an element's
 * RenderTransform so that effects stack. ApplyToolMotion walks a finished window's visual tree and
 * wires the per-control behaviours.
 */
global using TortabexMotion = Tortabex.PixyMotion;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using PetCompanion.Core;
using Path = System.IO.Path;

namespace Tortabex
{
    /// <summary>
    /// Motion vocabulary for the tools: three durations and two easings,
    /// used everywhere, so the set reads as one designed thing.
    ///
    ///   Fast - 110ms, hover and press
    ///   Base - 170ms, fades and state changes
    ///   Slow - 240ms, entries, glides and window reveal
    ///
    /// All of it is skipped under reduced motion, which is both the system
    /// "animation off" setting AND the in-app toggle below.
    /// </summary>
    public static class PixyMotion
    {
        /// <summary>
        /// These three are shared by most helpers, so changing one retunes many effects at once;
        /// Pulse, Flash, Shake, Twinkle, the spinner, the shimmer, window close and the slider
        /// thumb use their own hard-coded timings instead.
        /// </summary>
        public static readonly Duration
            Fast = new Duration(TimeSpan.FromMilliseconds(110)),
            Base = new Duration(TimeSpan.FromMilliseconds(170)),
            Slow = new Duration(TimeSpan.FromMilliseconds(240));

        // Frozen so every animation shares one instance.
        public static readonly IEasingFunction Ease = Freeze(new CubicEase { EasingMode = EasingMode.EaseOut });
        /// <summary>
        /// EaseInOut is used where an element travels between two resting sizes or positions
        /// (width, height, pill glide, pulse); Ease is used for entries that land and stop.
        /// </summary>
        public static readonly IEasingFunction EaseInOut = Freeze(new CubicEase { EasingMode = EasingMode.EaseInOut });

        /// <summary>
        /// The template part names and the reflected field name are matched by exact string, so a
        /// mismatch makes the lookup return null and the dependent helper skip its effect;
        /// SpinnerArcPath, by contrast, goes to Geometry.Parse outside any try and throws from
        /// CreateSpinner if it is not valid path markup.
        /// </summary>
        private const string SpinnerArcPath = "<spinner-arc-path>";
        private const string DialogFlagField = "<dialog-flag-field>";
        private const string ComboPopupPart = "<combo-popup-part>";
        private const string StatusCheckBoxLabel = "<status-checkbox-label>";
        private const string SliderTrackPart = "<slider-track-part>";
        private const string SwitchThumbPart = "<switch-thumb-part>";
        private const string SwitchTrackPart = "<switch-track-part>";
        /// <summary>
        /// Used in place of a null status Text, so the busy-prefix tests and the length check run
        /// on this value instead.
        /// </summary>
        private const string StatusFallbackText = "<status-fallback>";
        private const string BusyPrefixFirst = "<busy-prefix-1>";
        private const string BusyPrefixSecond = "<busy-prefix-2>";
        private const string BusyPrefixThird = "<busy-prefix-3>";
        /// <summary>
        /// The two ink names are registered as dependency properties on the same owner type, so
        /// they must differ or type initialisation throws.
        /// </summary>
        private const string InkProgressName = "<ink-progress>";
        private const string InkAlphaName = "<ink-alpha>";

        /// <summary>
        /// The setting is the file's presence under the user's roaming AppData; its contents are
        /// never read.
        /// </summary>
        private static readonly string SettingFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PetCompanion", "motion.off");

        /// <summary>
        /// Null means the file has not been checked yet; once read, the result is cached for the
        /// process, so a file created or deleted elsewhere is not seen until restart unless the
        /// setter runs.
        /// </summary>
        private static bool? s_userReduced;

        /// <summary>
        /// Resolved once; if Window has no non-public instance field by that name this is null and
        /// IsModal falls back to the thread-wide modal check.
        /// </summary>
        private static readonly FieldInfo ShowingAsDialogField =
            typeof(Window).GetField(DialogFlagField, BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Records thumbs already wired so a repeated Loaded does not stack a second set of
        /// handlers; weak keys let a thumb discarded with its template be collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Thumb, object> s_sliderThumbs = new ConditionalWeakTable<Thumb, object>();

        public static bool UserReducedMotion
        {
            get
            {
                // Any IO failure while checking counts as motion allowed, not reduced.
                if (s_userReduced == null)
                {
                    try { s_userReduced = File.Exists(SettingFile); }
                    catch { s_userReduced = false; }
                }
                return s_userReduced.Value;
            }
            set
            {
                // The cache is updated before touching disk, so the in-process behaviour changes
                // even when the write below fails.
                s_userReduced = value;
                try
                {
                    if (value)
                    {
                        // CreateDirectory does nothing when the folder exists; the timestamp
                        // written is informational only, since the getter tests existence alone.
                        Directory.CreateDirectory(Path.GetDirectoryName(SettingFile));
                        File.WriteAllText(SettingFile, DateTime.UtcNow.ToString("o"));
                    }
                    else if (File.Exists(SettingFile))
                    {
                        File.Delete(SettingFile);
                    }
                }
                catch { /* a failed write only means the setting does not stick */ }
            }
        }

        /// <summary>
        /// True when animation should be skipped. Public because a tool that
        /// animates something in a loop (a progress shine, say) should check
        /// this rather than relying on the call not happening - the loop is
        /// the part that would keep running.
        /// </summary>
        public static bool Reduced
        {
            get
            {
                try
                {
                    // RenderCapability.Tier keeps the rendering tier in its high word, so shifting
                    // by 16 and comparing to 0 detects software-only rendering; any exception from
                    // these checks makes the method report reduced.
                    return UserReducedMotion
                        || !SystemParameters.ClientAreaAnimation
                        || RenderCapability.Tier >> 16 == 0;
                }
                catch { return true; }
            }
        }

        /// <summary>
        /// Every animation goes here. If the storyboard will not run, do the
        /// change instantly instead of throwing. Motion must never be able to
        /// break the tool.
        /// </summary>
        private static void Run(Action animate, Action fallback)
        {
            // Under reduced motion only the fallback runs, and its exceptions are swallowed, so
            // callers get the end state or nothing, never an exception.
            if (Reduced)
            {
                try { fallback?.Invoke(); } catch { }
                return;
            }
            try
            {
                // The animate delegate may fail after starting some of its animations; the
                // fallback then still writes the final values on top.
                animate();
            }
            catch
            {
                // The change itself must still happen.
                try { fallback?.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// With no From value the animation starts at the property's current animated value, so a
        /// hover interrupted by a leave continues smoothly. FillBehavior.Stop releases the property
        /// at the end, so callers whose end value must stick clear the animation and write the
        /// property in Completed, as Fade does.
        /// </summary>
        private static DoubleAnimation To(double to, Duration d, IEasingFunction ease = null)
        {
            return new DoubleAnimation(to, d)
            {
                EasingFunction = ease ?? Ease,
                FillBehavior = FillBehavior.Stop
            };
        }

        /// <summary>
        /// Freezing makes the easing immutable so one instance can be shared by any number of
        /// animations; the frozen object is returned typed as the interface.
        /// </summary>
        private static IEasingFunction Freeze(EasingFunctionBase e) { e.Freeze(); return e; }

        // ---- reveal -------------------------------------------------------

        public static void Fade(UIElement e, double to, Action done = null)
        {
            // A null element is a no-op; the done callback runs after Opacity holds its final
            // value on both paths, and synchronously when motion is reduced.
            if (e == null) return;
            Run(delegate
            {
                var anim = To(to, Base);
                anim.Completed += delegate
                {
                    // Clearing the animation and then writing the local value leaves Opacity at to
                    // once the Stop fill releases it; without the write it would snap back to its
                    // value before the fade.
                    e.BeginAnimation(UIElement.OpacityProperty, null);
                    e.Opacity = to;
                    if (done != null) done();
                };
                e.BeginAnimation(UIElement.OpacityProperty, anim);
            }, delegate
            {
                // Clearing first also removes any fade still running from an earlier call, which
                // would otherwise override the new local value.
                e.BeginAnimation(UIElement.OpacityProperty, null);
                e.Opacity = to;
                if (done != null) done();
            });
        }

        /// <summary>Fades the element in while it slides <paramref name="rise"/>
        /// pixels into place.</summary>
        public static void FadeIn(UIElement e, double rise = 4)
        {
            // A positive rise starts the element that many pixels lower and lifts it into place;
            // RevealDropDown passes -6 so the drop-down slides down from above.
            if (e == null) return;
            Run(delegate
            {
                var t = EnsureTranslate(e);
                // Opacity is set to 0 before the fade starts so no frame shows the element at full
                // opacity.
                e.Opacity = 0;
                var anim = To(1, Base);
                anim.Completed += delegate { e.BeginAnimation(UIElement.OpacityProperty, null); e.Opacity = 1; };
                e.BeginAnimation(UIElement.OpacityProperty, anim);
                // The slide has an explicit From, so every call restarts at the rise offset even
                // if an earlier slide is half done.
                var slide = new DoubleAnimation(rise, 0, Base) { EasingFunction = Ease };
                slide.Completed += delegate { t.BeginAnimation(TranslateTransform.YProperty, null); t.Y = 0; };
                t.BeginAnimation(TranslateTransform.YProperty, slide);
            }, delegate { e.BeginAnimation(UIElement.OpacityProperty, null); e.Opacity = 1; });
        }

        public static void PopIn(UIElement e, int delayMs, double from = 0.9)
        {
            // delayMs staggers several elements; both clocks share the same BeginTime, and from is
            // the starting scale, 0.9 by default.
            if (e == null) return;
            Run(delegate
            {
                var s = EnsureScale(e);
                e.Opacity = 0;
                var delay = TimeSpan.FromMilliseconds(delayMs);
                // Until the delay elapses both clocks are inactive, so the element stays at the
                // Opacity 0 written above, which hides that its scale has not yet dropped to from.
                var show = new DoubleAnimation(0, 1, Base) { BeginTime = delay, EasingFunction = Ease };
                show.Completed += delegate { e.BeginAnimation(UIElement.OpacityProperty, null); e.Opacity = 1; };
                // The BackEase with amplitude 0.35 overshoots slightly past 1 before settling, so
                // a 0.9 start grows just beyond full size and eases back.
                var grow = new DoubleAnimation(from, 1, Slow)
                {
                    BeginTime = delay,
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 }
                };
                grow.Completed += delegate
                {
                    s.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    s.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    s.ScaleX = s.ScaleY = 1;
                };
                e.BeginAnimation(UIElement.OpacityProperty, show);
                s.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                s.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            }, delegate { e.BeginAnimation(UIElement.OpacityProperty, null); e.Opacity = 1; });
        }

        public static void SlideIn(UIElement e, double fromX)
        {
            // fromX is the starting horizontal offset in pixels, negative to enter from the left;
            // fade and slide both take the Slow duration.
            if (e == null) return;
            Run(delegate
            {
                var t = EnsureTranslateX(e);
                e.Opacity = 0;
                var show = new DoubleAnimation(0, 1, Slow) { EasingFunction = Ease };
                show.Completed += delegate { e.BeginAnimation(UIElement.OpacityProperty, null); e.Opacity = 1; };
                var slide = new DoubleAnimation(fromX, 0, Slow) { EasingFunction = Ease };
                slide.Completed += delegate { t.BeginAnimation(TranslateTransform.XProperty, null); t.X = 0; };
                e.BeginAnimation(UIElement.OpacityProperty, show);
                t.BeginAnimation(TranslateTransform.XProperty, slide);
            }, delegate { e.BeginAnimation(UIElement.OpacityProperty, null); e.Opacity = 1; });
        }

        // ---- state transitions -------------------------------------------

        public static void AnimateWidth(FrameworkElement e, double to, Action done = null)
        {
            // The animated Width ends as a fixed value, so an auto-sized element stops following
            // its content after this call.
            if (e == null) return;
            Run(delegate
            {
                // An auto Width is NaN, so the start falls back to ActualWidth; a 120px-wide auto
                // button animated to 40 therefore runs from 120 to 40 rather than from NaN.
                var a = new DoubleAnimation(double.IsNaN(e.Width) ? e.ActualWidth : e.Width, to, Base)
                {
                    EasingFunction = EaseInOut
                };
                a.Completed += delegate
                {
                    e.BeginAnimation(FrameworkElement.WidthProperty, null);
                    e.Width = to;
                    if (done != null) done();
                };
                e.BeginAnimation(FrameworkElement.WidthProperty, a);
            }, delegate
            {
                e.BeginAnimation(FrameworkElement.WidthProperty, null);
                e.Width = to; if (done != null) done();
            });
        }

        /// <summary>
        /// The caller supplies both heights, typically measured before and after a content change;
        /// changes under 1px are skipped because they would not be visible.
        /// </summary>
        public static void GlideHeight(FrameworkElement e, double from, double to)
        {
            if (e == null || Math.Abs(from - to) < 1) return;
            Run(delegate
            {
                var a = new DoubleAnimation(from, to, Slow) { EasingFunction = EaseInOut };
                a.Completed += delegate
                {
                    e.BeginAnimation(FrameworkElement.HeightProperty, null);
                    // Height returns to NaN (auto) when done so the element follows its content
                    // again; if to differs from the natural height the element jumps at the end.
                    e.Height = double.NaN;
                };
                e.BeginAnimation(FrameworkElement.HeightProperty, a);
            }, delegate
            {
                e.BeginAnimation(FrameworkElement.HeightProperty, null);
                e.Height = double.NaN;
            });
        }

        /// <summary>
        /// Moves a Canvas-positioned element to a new Left and Width together; when either is unset
        /// the start equals the target, so the first call places the pill without visible motion.
        /// </summary>
        public static void GlideTo(FrameworkElement pill, double left, double width)
        {
            if (pill == null) return;
            Run(delegate
            {
                double fromLeft = Canvas.GetLeft(pill);
                if (double.IsNaN(fromLeft)) fromLeft = left;
                double fromWidth = double.IsNaN(pill.Width) ? width : pill.Width;
                var move = new DoubleAnimation(fromLeft, left, Slow) { EasingFunction = EaseInOut };
                move.Completed += delegate
                {
                    pill.BeginAnimation(Canvas.LeftProperty, null);
                    Canvas.SetLeft(pill, left);
                };
                var size = new DoubleAnimation(fromWidth, width, Slow) { EasingFunction = EaseInOut };
                size.Completed += delegate
                {
                    pill.BeginAnimation(FrameworkElement.WidthProperty, null);
                    pill.Width = width;
                };
                pill.BeginAnimation(Canvas.LeftProperty, move);
                pill.BeginAnimation(FrameworkElement.WidthProperty, size);
            }, delegate
            {
                pill.BeginAnimation(Canvas.LeftProperty, null);
                pill.BeginAnimation(FrameworkElement.WidthProperty, null);
                Canvas.SetLeft(pill, left);
                pill.Width = width;
            });
        }

        /// <summary>
        /// The border gets a fresh unfrozen SolidColorBrush because a brush from a style or
        /// resource can be frozen, which blocks animation, or shared, which would recolour other
        /// elements too.
        /// </summary>
        public static void BorderTo(Border b, Color to)
        {
            if (b == null) return;
            var current = b.BorderBrush as SolidColorBrush;
            // A non-solid current brush has no single colour to start from, so the animation runs
            // from to to to and the change is instant.
            var from = current != null ? current.Color : to;
            var brush = new SolidColorBrush(from);
            b.BorderBrush = brush;
            Run(delegate
            {
                // ColorAnimation's default HoldEnd fill keeps the new brush at to; the brush is
                // replaced on the next call.
                brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(from, to, Base) { EasingFunction = Ease });
            }, delegate { b.BorderBrush = new SolidColorBrush(to); });
        }

        /// <summary>Animates a brush property of the target from one colour to another; a non-solid brush snaps to `to`.</summary>
        public static void AnimateBrush(DependencyObject target, DependencyProperty property, Brush from, Brush to)
        {
            if (target == null) return;
            // Gradient or null brushes cannot be interpolated here, so the target takes to
            // directly, without going through Run.
            if (!(from is SolidColorBrush f) || !(to is SolidColorBrush t)) { target.SetValue(property, to); return; }
            var brush = new SolidColorBrush(f.Color);
            target.SetValue(property, brush);
            Run(delegate
            {
                brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(f.Color, t.Color, Base) { EasingFunction = Ease });
            }, delegate { target.SetValue(property, new SolidColorBrush(t.Color)); });
        }

        /// <summary>A 100%->45% opacity pulse, for a button whose tool is waiting
        /// on a long task. Stops on its own when the element unloads.</summary>
        public static void Pulse(UIElement e, bool on)
        {
            // Turning the pulse off or running under reduced motion clears the opacity animation,
            // so the element shows its base Opacity again.
            if (e == null) return;
            try
            {
                if (!on || Reduced)
                {
                    e.BeginAnimation(UIElement.OpacityProperty, null);
                    return;
                }
                // Each leg lasts 650ms and AutoReverse doubles it, giving a 1.3s cycle from 1 down
                // to 0.45 and back that repeats until cleared.
                var a = new DoubleAnimation(1, 0.45, new Duration(TimeSpan.FromMilliseconds(650)))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = EaseInOut
                };
                e.BeginAnimation(UIElement.OpacityProperty, a);
                // StopOnUnload is a static method so the same delegate can be unsubscribed when it
                // fires.
                FrameworkElement fe = e as FrameworkElement;
                if (fe != null)
                    fe.Unloaded += StopOnUnload;
            }
            catch { }
        }

        /// <summary>
        /// Removes itself first so each subscription fires at most once, then clears the endless
        /// opacity loop on the unloaded element.
        /// </summary>
        private static void StopOnUnload(object sender, RoutedEventArgs args)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe != null)
            {
                fe.Unloaded -= StopOnUnload;
                try { fe.BeginAnimation(UIElement.OpacityProperty, null); } catch { }
            }
        }

        /// <summary>The border flashes green or red, then eases back to its
        /// resting colour over ~0.9s.</summary>
        public static void Flash(Border b, bool success)
        {
            if (b == null) return;
            // The original brush object is kept, not only its colour, so a gradient border is
            // restored exactly when the flash ends.
            var original = b.BorderBrush;
            var colour = success
                ? Color.FromRgb(46, 160, 90)
                : Color.FromRgb(235, 30, 40);   //failure - red
            Run(delegate
            {
                var resting = original as SolidColorBrush;
                // When the resting brush is not solid, the fade heads to a fixed light grey and
                // the original brush is swapped back in at the end.
                var restColor = resting != null ? resting.Color : Color.FromRgb(227, 230, 236);
                var brush = new SolidColorBrush(colour);
                b.BorderBrush = brush;
                // The colour holds at full strength for 250ms and then fades back over 900ms,
                // about 1.15s in all; under reduced motion the fallback is empty and the border
                // keeps its brush.
                var anim = new ColorAnimation(colour, restColor, new Duration(TimeSpan.FromMilliseconds(900)))
                {
                    BeginTime = TimeSpan.FromMilliseconds(250),
                    EasingFunction = EaseInOut
                };
                anim.Completed += delegate { b.BorderBrush = original; };
                brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
            }, delegate { });
        }

        public static void Shake(UIElement e)
        {
            // Reduced is checked directly because a shake has no end state to apply; the element
            // simply does not move.
            if (e == null || Reduced) return;
            try
            {
                var t = EnsureTranslateX(e);
                var shake = new DoubleAnimationUsingKeyFrames { Duration = new Duration(TimeSpan.FromMilliseconds(380)) };
                // The offsets alternate sides and shrink, -6, 6, -4, 4, -2, 0 pixels, at the
                // listed milliseconds, so the motion dies away within 380ms.
                var steps = new (double offset, int ms)[]
                {
                    (0, 0), (-6, 50), (6, 110), (-4, 170), (4, 230), (-2, 290), (0, 380)
                };
                // Key frames without an easing function interpolate linearly between neighbours.
                foreach (var step in steps)
                    shake.KeyFrames.Add(new EasingDoubleKeyFrame(step.offset, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(step.ms))));
                shake.Completed += delegate { t.BeginAnimation(TranslateTransform.XProperty, null); t.X = 0; };
                t.BeginAnimation(TranslateTransform.XProperty, shake);
            }
            catch { }
        }

        /// <summary>Plays the sparkle glyph's twinkle; the first showing (start) fades it in first.</summary>
        public static void Sparkle(UIElement e, bool start = true)
        {
            if (e == null) return;
            // When start is true the fade-in and the twinkle run at the same time.
            if (start) FadeIn(e);
            Twinkle(e);
        }

        public static void Twinkle(UIElement e, int times = 1)
        {
            // times counts 520ms cycles, so times 2 spins and pops twice over about 1.04s.
            if (e == null || Reduced) return;
            try
            {
                var s = EnsureScale(e);
                // EnsureScale runs first and leaves a TransformGroup, so EnsureRotate appends its
                // rotation to that same group rather than wrapping it again.
                var r = EnsureRotate(e);
                var d = new Duration(TimeSpan.FromMilliseconds(520));
                // Each repetition restarts from 0, turning the glyph half a turn per cycle.
                var spin = new DoubleAnimation(0, 180, d)
                {
                    EasingFunction = EaseInOut,
                    RepeatBehavior = new RepeatBehavior(times)
                };
                spin.Completed += delegate { r.BeginAnimation(RotateTransform.AngleProperty, null); r.Angle = 0; };
                var pop = new DoubleAnimationUsingKeyFrames
                {
                    Duration = d,
                    RepeatBehavior = new RepeatBehavior(times)
                };
                pop.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(0)));
                // Scale peaks at 1.45 at 45% of the cycle and returns to 1 with a BackEase
                // overshoot by the end.
                pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.45, KeyTime.FromPercent(0.45), new CubicEase { EasingMode = EasingMode.EaseOut }));
                pop.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(1), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }));
                pop.Completed += delegate
                {
                    s.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    s.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    s.ScaleX = s.ScaleY = 1;
                };
                // The rotation and both scale axes start together, so the spin and the pop share
                // one clock length.
                r.BeginAnimation(RotateTransform.AngleProperty, spin);
                s.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
                s.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
            }
            catch { }
        }

        // ---- press feel ---------------------------------------------------

        /// <summary>
        /// Attach press feel. The element is tagged "NoPress" on the first
        /// call, so a second call on the same element does nothing.
        /// </summary>
        public static void AttachPress(UIElement e, double hover = 1.02, double press = 0.97)
        {
            // hover and press are scale factors, so 1.02 grows the element 2% under the pointer
            // and 0.97 shrinks it 3% while held.
            if (e == null) return;
            FrameworkElement fe = e as FrameworkElement;
            if (fe != null && Equals(fe.Tag, "NoPress")) return;
            try
            {
                FrameworkElement withTag = e as FrameworkElement;
                // The marker is written only when Tag is empty; a Tag already holding caller data
                // is left as it is.
                if (withTag != null && withTag.Tag == null) withTag.Tag = "NoPress";
                var scale = EnsureScale(e);
                // Under reduced motion each transition snaps the scale back to 1 instead of
                // animating.
                Action<double, Duration> go = delegate(double to, Duration d)
                {
                    if (Reduced) { scale.BeginAnimation(ScaleTransform.ScaleXProperty, null); scale.BeginAnimation(ScaleTransform.ScaleYProperty, null); scale.ScaleX = scale.ScaleY = 1; return; }
                    try { scale.BeginAnimation(ScaleTransform.ScaleXProperty, To(to, d)); scale.BeginAnimation(ScaleTransform.ScaleYProperty, To(to, d)); }
                    catch { }
                };
                // Enter and press only react while the element is enabled, and losing enabled
                // state returns the scale to 1; on button-up the element rests at the hover size
                // if the pointer is still over it, otherwise at 1.
                e.MouseEnter += delegate { if (e.IsEnabled) go(hover, Fast); };
                e.MouseLeave += delegate { go(1, Base); };
                e.PreviewMouseLeftButtonDown += delegate { if (e.IsEnabled) go(press, Fast); };
                e.PreviewMouseLeftButtonUp += delegate { go(e.IsMouseOver ? hover : 1, Base); };
                e.IsEnabledChanged += delegate { if (!e.IsEnabled) go(1, Fast); };
            }
            catch { }
        }

        // ---- ripple -------------------------------------------------------

        private static void RunInk(FrameworkElement target, Point at, Brush brush, bool check, int growMs, int holdMs, int fadeMs)
        {
            // Skipped when the element is not under an adorner layer or is narrower than 2px,
            // which covers elements not yet laid out.
            if (target == null || Reduced) return;
            try
            {
                var layer = AdornerLayer.GetAdornerLayer(target);
                if (layer == null || target.ActualWidth < 2) return;
                // The adorner draws over the target but is not part of its content, so the ripple
                // needs no template changes.
                var ink = new InkAdorner(target, at, brush, check);
                layer.Add(ink);
                var grow = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(growMs))) { EasingFunction = Ease };
                // A ripple fades from 0.32 and a success check from 1; the fade waits holdMs
                // first, so for a ripple (420, 120, 380) the ink is gone after 500ms.
                var fade = new DoubleAnimation(check ? 1 : 0.32, 0, new Duration(TimeSpan.FromMilliseconds(fadeMs)))
                {
                    BeginTime = TimeSpan.FromMilliseconds(holdMs)
                };
                // The adorner is removed only when the fade ends; until then the grown circle
                // stays at full size through the default HoldEnd fill.
                fade.Completed += delegate { try { layer.Remove(ink); } catch { } };
                // Before the fade's BeginTime the property shows its base value, so this local
                // 0.32 keeps the ripple faint during the hold instead of the default 1.
                if (!check) ink.SetValue(InkAdorner.AlphaProperty, 0.32);
                ink.BeginAnimation(InkAdorner.ProgressProperty, grow);
                ink.BeginAnimation(InkAdorner.AlphaProperty, fade);
            }
            catch { }
        }

        public static void AttachRipple(Control control)
        {
            if (control == null) return;
            control.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args)
            {
                // The luma sum 0.3 R + 0.59 G + 0.11 B decides ink colour: a background of (20,
                // 40, 80) gives about 38, below 140, so white ink is used; non-solid backgrounds
                // count as light and get the dark ink.
                if (!control.IsEnabled) return;
                var background = control.Background as SolidColorBrush;
                bool dark = background != null
                    && 0.3 * background.Color.R + 0.59 * background.Color.G + 0.11 * background.Color.B < 140;
                RunInk(control, args.GetPosition(control),
                    dark ? Brushes.White : new SolidColorBrush(Color.FromRgb(19, 38, 75)),
                    false, 420, 120, 380);
            };
        }

        public static void SuccessCheck(FrameworkElement target)
        {
            // In check mode the point and brush are unused; grow 520ms, hold 1300ms and fade 450ms
            // keep the tick visible for about 1.75s.
            RunInk(target, default(Point), null, true, 520, 1300, 450);
        }

        // ---- waiting ------------------------------------------------------

        private static void Cap(Timeline t, int fps = 30)
        {
            // Endless loops are held to at most fps frames a second; a failure leaves the default
            // rate.
            try { Timeline.SetDesiredFrameRate(t, fps); }
            catch { }
        }

        /// <summary>A four-point sparkle glyph; the caller sets its Foreground and places it, and Twinkle animates it.</summary>
        public static TextBlock CreateSparkle(double fontSize) =>
            new TextBlock { Text = "\u2726", FontSize = fontSize };

        /// <summary>
        /// The drawing is built in a 24x24 space and scaled to size by the Viewbox; the rotation
        /// centre (12, 12) is that space's centre, so the arc spins in place around the faint 18px
        /// ring.
        /// </summary>
        public static FrameworkElement CreateSpinner(double size, Brush brush)
        {
            var rotate = new RotateTransform(0, 12, 12);
            var arc = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(SpinnerArcPath),
                Stroke = brush,
                StrokeThickness = 2.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                RenderTransform = rotate
            };
            var canvas = new Canvas { Width = 24, Height = 24 };
            PixyTheme.SetThemeColors(canvas, true);
            canvas.Children.Add(new Ellipse
            {
                Width = 18,
                Height = 18,
                Stroke = brush,
                StrokeThickness = 2.6,
                Opacity = 0.18,
                Margin = new Thickness(3)
            });
            canvas.Children.Add(arc);
            var box = new Viewbox
            {
                Width = size,
                Height = size,
                Child = canvas,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Starts an 800ms endless turn only while the spinner is loaded, visible and motion is
            // allowed, and clears it otherwise; each start begins again from 0 degrees.
            Action sync = delegate
            {
                try
                {
                    if (box.IsVisible && box.IsLoaded && !Reduced)
                    {
                        var spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(800)))
                        {
                            RepeatBehavior = RepeatBehavior.Forever
                        };
                        Cap(spin, 30);
                        rotate.BeginAnimation(RotateTransform.AngleProperty, spin);
                    }
                    else
                    {
                        rotate.BeginAnimation(RotateTransform.AngleProperty, null);
                    }
                }
                catch { }
            };
            // Loaded, Unloaded and visibility changes each rerun or stop the loop, so a collapsed
            // spinner stops consuming frames.
            box.Loaded += delegate { sync(); };
            box.Unloaded += delegate { try { rotate.BeginAnimation(RotateTransform.AngleProperty, null); } catch { } };
            box.IsVisibleChanged += delegate { sync(); };
            return box;
        }

        public static FrameworkElement CreateShimmerBar(double height = 3)
        {
            // The glow band starts at -1 and is moved left of the track as soon as sync runs.
            var move = new TranslateTransform(-1, 0);
            // The three stops run from transparent to full colour and back; angle 0 lays them left
            // to right across the 90px band.
            var stops = new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0, 235, 30, 40), 0),
                new GradientStop(Color.FromArgb(255, 235, 30, 40), 0.5),
                new GradientStop(Color.FromArgb(0, 235, 30, 40), 1)
            };
            var glow = new Border
            {
                Width = 90,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(height / 2),
                RenderTransform = move,
                Background = new LinearGradientBrush(stops, 0)
            };
            var track = new Border
            {
                Height = height,
                CornerRadius = new CornerRadius(height / 2),
                ClipToBounds = true,
                Background = new SolidColorBrush(Color.FromRgb(230, 234, 241)),
                Child = glow
            };
            Action sync = delegate
            {
                try
                {
                    // A track with no width yet cannot be swept, so sync waits for SizeChanged to
                    // supply one.
                    if (track.IsVisible && track.IsLoaded && track.ActualWidth > 0 && !Reduced)
                    {
                        // The band travels from fully left of the track (-90) to just past its
                        // right edge, taking 1.1s per pass.
                        var sweep = new DoubleAnimation(-90, track.ActualWidth, new Duration(TimeSpan.FromMilliseconds(1100)))
                        {
                            RepeatBehavior = RepeatBehavior.Forever,
                            EasingFunction = EaseInOut
                        };
                        Cap(sweep, 30);
                        move.BeginAnimation(TranslateTransform.XProperty, sweep);
                    }
                    else
                    {
                        move.BeginAnimation(TranslateTransform.XProperty, null);
                        // Under reduced motion the band widens to the whole track and sits still
                        // as a static gradient; otherwise it is parked at -90, outside the clip.
                        move.X = Reduced ? 0 : -90;
                        glow.Width = Reduced ? track.ActualWidth : 90;
                    }
                }
                catch { }
            };
            track.Loaded += delegate { sync(); };
            track.Unloaded += delegate { try { move.BeginAnimation(TranslateTransform.XProperty, null); } catch { } };
            track.IsVisibleChanged += delegate { sync(); };
            // A new width needs a new sweep end, so resizing restarts the loop while the track is
            // visible.
            track.SizeChanged += delegate { if (track.IsVisible) sync(); };
            return track;
        }

        public static void AttachStatusSpinner(TextBlock status)
        {
            try
            {
                // The spinner is placed just before the status text in the same panel; a status
                // not inside a Panel gets no spinner.
                var panel = status.Parent as Panel;
                if (panel == null) return;
                int index = panel.Children.IndexOf(status);
                var spinner = CreateSpinner(12, PixyStyles.PrimaryBlueBrush);
                spinner.HorizontalAlignment = HorizontalAlignment.Left;
                spinner.Margin = new Thickness(0, 4, 0, 0);
                spinner.Visibility = Visibility.Collapsed;
                panel.Children.Insert(index, spinner);
                Action sync = delegate
                {
                    string text = status.Text ?? StatusFallbackText;
                    // Busy means the text starts with one of the three prefixes, ignoring case;
                    // only then is the spinner shown.
                    bool busy = text.StartsWith(BusyPrefixFirst, StringComparison.OrdinalIgnoreCase)
                        || text.StartsWith(BusyPrefixSecond, StringComparison.OrdinalIgnoreCase)
                        || text.StartsWith(BusyPrefixThird, StringComparison.OrdinalIgnoreCase);
                    spinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
                    // Non-busy, non-empty text fades in with a 2px lift so each new result is
                    // noticeable.
                    if (!busy && text.Length > 0) FadeIn(status, 2);
                };
                var descriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
                // The descriptor callback fires on every Text change, and the immediate sync call
                // sets the spinner for the text already present.
                if (descriptor != null) descriptor.AddValueChanged(status, delegate { sync(); });
                sync();
            }
            catch { }
        }

        // ---- windows ------------------------------------------------------

        private static bool IsModal(Window w)
        {
            // The reflected flag is used when it reads as a bool; a missing field or a read
            // failure falls to the thread-wide check, which is true while any modal loop runs on
            // this thread.
            try
            {
                if (ShowingAsDialogField != null)
                {
                    object value = ShowingAsDialogField.GetValue(w);
                    return value is bool && (bool)value;
                }
            }
            catch { }
            return ComponentDispatcher.IsThreadModal;
        }

        /// <summary>
        /// Entry fades the window's content in while scaling it from 0.965; the exit cancels the
        /// first close, plays a 140ms fade and shrink, then closes again. exiting and done are per
        /// window and stop a second close request from restarting or re-cancelling the exit.
        /// </summary>
        public static void AttachWindowMotion(Window w)
        {
            if (w == null) return;
            bool exiting = false;
            bool done = false;
            w.Loaded += delegate
            {
                var root = w.Content as FrameworkElement;
                if (root == null) return;
                Run(delegate
                {
                    var s = EnsureScale(root);
                    // Only the root content is animated, not the Window itself, so the window
                    // frame appears at once.
                    root.Opacity = 0;
                    var show = new DoubleAnimation(0, 1, Slow) { EasingFunction = Ease };
                    show.Completed += delegate { root.BeginAnimation(UIElement.OpacityProperty, null); root.Opacity = 1; };
                    var grow = new DoubleAnimation(0.965, 1, Slow) { EasingFunction = Ease };
                    grow.Completed += delegate
                    {
                        s.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                        s.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                        s.ScaleX = s.ScaleY = 1;
                    };
                    root.BeginAnimation(UIElement.OpacityProperty, show);
                    s.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                    s.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
                }, delegate { root.Opacity = 1; });
            };
            w.Closing += delegate(object sender, CancelEventArgs args)
            {
                // A close already cancelled by another handler is left alone, so this handler's
                // position among Closing handlers matters.
                if (done || exiting || args.Cancel || Reduced) return;
                try
                {
                    // Hidden windows and closes during dispatcher or application shutdown go
                    // through without animation.
                    if (!w.IsVisible || w.Dispatcher.HasShutdownStarted
                        || (Application.Current?.Dispatcher?.HasShutdownStarted ?? false))
                        return;
                    var root = w.Content as FrameworkElement;
                    if (root == null) return;
                    // Modal windows close immediately without the exit animation.
                    if (IsModal(w)) return;
                    args.Cancel = true;
                    exiting = true;
                    var s = EnsureScale(root);
                    var hide = new DoubleAnimation(root.Opacity, 0, new Duration(TimeSpan.FromMilliseconds(140))) { EasingFunction = Ease };
                    hide.Completed += delegate
                    {
                        // done is set before the second Close so the next Closing call passes
                        // straight through.
                        done = true;
                        // The close is queued on the dispatcher so it runs after the Completed
                        // callback has returned rather than inside it.
                        w.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            try { w.Close(); } catch { }
                        }));
                    };
                    root.BeginAnimation(UIElement.OpacityProperty, hide);
                    var shrink = new DoubleAnimation(1, 0.975, new Duration(TimeSpan.FromMilliseconds(140))) { EasingFunction = Ease };
                    s.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
                    s.BeginAnimation(ScaleTransform.ScaleYProperty, shrink);
                }
                catch
                {
                    // If anything fails after the close was cancelled, the close is allowed again
                    // and no further exit is attempted.
                    args.Cancel = false;
                    done = true;
                }
            };
        }

        // ---- labels -------------------------------------------------------

        public static FrameworkElement LabelRow(UIElement icon, string name, Brush foreground, out Border clip)
        {
            var label = new TextBlock
            {
                Text = name,
                Foreground = foreground,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 10, 0)
            };
            // The label sits in a zero-width clipping border so it stays hidden until HoverExpand
            // widens the border; the clip is returned so the caller can animate it.
            clip = new Border { Width = 0, ClipToBounds = true, Child = label, VerticalAlignment = VerticalAlignment.Center };
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var iconElement = icon as FrameworkElement;
            if (iconElement != null)
            {
                // An element can have only one parent, so an icon still held by a Decorator is
                // detached before being added to the row.
                var holder = iconElement.Parent as Decorator;
                if (holder != null) holder.Child = null;
            }
            row.Children.Add(icon);
            row.Children.Add(clip);
            return row;
        }

        public static void HoverExpand(UIElement hover, Border clip)
        {
            if (hover == null || clip == null) return;
            // clicked and later are per hover target; a click makes the next leave wait before
            // collapsing.
            bool clicked = false;
            DispatcherTimer later = null;
            Action<bool> open = delegate(bool expand)
            {
                try
                {
                    double target = 0;
                    if (expand)
                    {
                        var content = clip.Child as FrameworkElement;
                        if (content != null)
                        {
                            // Measuring at infinite size gives the label's natural width, rounded
                            // up so text is not clipped by a fraction of a pixel.
                            content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                            target = Math.Ceiling(content.DesiredSize.Width);
                        }
                    }
                    if (Reduced)
                    {
                        clip.BeginAnimation(FrameworkElement.WidthProperty, null);
                        clip.Width = target;
                        return;
                    }
                    // An auto Width is NaN, so the start falls back to the laid-out width.
                    var a = new DoubleAnimation(double.IsNaN(clip.Width) ? clip.ActualWidth : clip.Width, target, Base)
                    {
                        EasingFunction = EaseInOut
                    };
                    a.Completed += delegate
                    {
                        clip.BeginAnimation(FrameworkElement.WidthProperty, null);
                        clip.Width = target;
                    };
                    clip.BeginAnimation(FrameworkElement.WidthProperty, a);
                }
                catch
                {
                    // On failure the clip snaps: NaN lets the border size to its label, 0 hides
                    // it.
                    try { clip.Width = expand ? double.NaN : 0; } catch { }
                }
            };
            hover.MouseEnter += delegate
            {
                if (later != null) later.Stop();
                if (hover.IsEnabled) open(true);
            };
            hover.PreviewMouseLeftButtonUp += delegate { clicked = true; };
            hover.MouseLeave += delegate
            {
                // A leave without a click collapses at once; after a click the label stays open
                // 1400ms and collapses only if the pointer has not come back.
                if (!clicked) { open(false); return; }
                clicked = false;
                if (later != null) later.Stop();
                later = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
                later.Tick += delegate
                {
                    later.Stop();
                    if (!hover.IsMouseOver) open(false);
                };
                later.Start();
            };
            var hoverElement = hover as FrameworkElement;
            if (hoverElement != null)
                hoverElement.Unloaded += delegate { if (later != null) later.Stop(); };
        }

        public static void ExpandLabel(ContentControl button, string name)
        {
            if (button == null) return;
            var icon = button.Content as UIElement;
            if (icon == null) return;
            try
            {
                // Content is cleared first so the icon no longer belongs to the button before
                // LabelRow adds it to the new row.
                button.Content = null;
                Border clip;
                button.Content = LabelRow(icon, name, Brushes.White, out clip);
                if (!double.IsNaN(button.Width))
                {
                    // A fixed Width becomes a MinWidth so the button can grow with the label
                    // without shrinking below its old size: Width 36 with MinWidth 0 becomes
                    // MinWidth 36 and an auto Width.
                    button.MinWidth = Math.Max(button.MinWidth, button.Width);
                    button.Width = double.NaN;
                }
                button.HorizontalContentAlignment = HorizontalAlignment.Center;
                HoverExpand(button, clip);
            }
            catch { }
        }

        // ---- controls -----------------------------------------------------

        public static void AttachSliderMotion(Slider slider)
        {
            // Reduced is checked once here, so a slider set up under reduced motion gets no thumb
            // effects even if motion is turned on later; animations started after setup use 1ms
            // when motion is reduced.
            if (slider == null || Reduced) return;
            Action attach = delegate
            {
                try
                {
                    slider.ApplyTemplate();
                    var track = slider.Template?.FindName(SliderTrackPart, slider) as Track;
                    Thumb thumb = track?.Thumb;
                    object seen;
                    if (thumb == null || s_sliderThumbs.TryGetValue(thumb, out seen)) return;
                    // Recorded before wiring so re-entry through another Loaded returns at the
                    // TryGetValue check above.
                    s_sliderThumbs.Add(thumb, null);
                    thumb.RenderTransformOrigin = new Point(0.5, 0.5);
                    var scale = new ScaleTransform(1, 1);
                    thumb.RenderTransform = scale;
                    var glow = new DropShadowEffect { Color = PixyStyles.PrimaryBlue, BlurRadius = 0, ShadowDepth = 0, Opacity = 0 };
                    thumb.Effect = glow;
                    bool dragging = false;
                    // Each call animates scale, glow blur and glow opacity together from their
                    // current values; these animations keep their end values through the default
                    // HoldEnd fill.
                    Action<double, double, double, int, bool> animate = delegate(double s, double blur, double opacity, int ms, bool bounce)
                    {
                        try
                        {
                            var d = TimeSpan.FromMilliseconds(Reduced ? 1 : ms);
                            IEasingFunction ease = bounce
                                ? (IEasingFunction)new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }
                                : new CubicEase { EasingMode = EasingMode.EaseOut };
                            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(s, d) { EasingFunction = ease });
                            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(s, d) { EasingFunction = ease });
                            glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(blur, d));
                            glow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(opacity, d));
                        }
                        catch { }
                    };
                    // Settling returns to the hover state (1.18 scale, 6 blur, 0.22 opacity) if
                    // the pointer is still over the slider, otherwise to rest (1, 0, 0), with a
                    // bouncy ease.
                    Action<int> settle = delegate(int ms)
                    {
                        if (slider.IsMouseOver) animate(1.18, 6, 0.22, ms, true);
                        else animate(1, 0, 0, ms, true);
                    };
                    slider.MouseEnter += delegate { if (!dragging && slider.IsEnabled) animate(1.18, 6, 0.22, 150, false); };
                    slider.MouseLeave += delegate { if (!dragging) animate(1, 0, 0, 200, false); };
                    thumb.DragStarted += delegate { dragging = true; animate(1.34, 12, 0.42, 120, false); };
                    thumb.DragCompleted += delegate { dragging = false; settle(320); };
                    // A click that is not a drag gives a 90ms press to 1.34 and settles 110ms
                    // later unless a drag has started meanwhile.
                    slider.PreviewMouseLeftButtonUp += delegate
                    {
                        if (dragging) return;
                        animate(1.34, 10, 0.35, 90, false);
                        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(110) };
                        timer.Tick += delegate
                        {
                            timer.Stop();
                            if (!dragging) settle(300);
                        };
                        timer.Start();
                    };
                }
                catch { }
            };
            // Attaches at once when already loaded and again on each later Loaded, as a reloaded
            // template can bring a new thumb.
            if (slider.IsLoaded) attach();
            slider.Loaded += delegate { attach(); };
        }

        public static void AttachSwitchMotion(CheckBox cb)
        {
            if (cb == null) return;
            Action<bool> bounce = delegate(bool on)
            {
                // Unloaded check boxes are skipped so a check state set before first display does
                // not animate.
                if (Reduced || !cb.IsLoaded) return;
                try
                {
                    cb.ApplyTemplate();
                    var knob = cb.Template?.FindName(SwitchThumbPart, cb) as FrameworkElement;
                    if (knob == null) return;
                    var track = cb.Template.FindName(SwitchTrackPart, cb) as UIElement;
                    var t = EnsureTranslate(knob);
                    // The knob is offset 16px back the way it came (-16 when turning on) and eased
                    // to 0 with overshoot, on top of the position the template gives it.
                    var slide = new DoubleAnimation(on ? -16 : 16, 0, Slow)
                    {
                        EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.45 }
                    };
                    slide.Completed += delegate { t.BeginAnimation(TranslateTransform.XProperty, null); t.X = 0; };
                    t.BeginAnimation(TranslateTransform.XProperty, slide);
                    var s = EnsureScale(knob);
                    // The knob is stretched horizontally to 1.35 and eased back to 1, and the
                    // track brightens from 0.55 opacity, both over the Slow duration.
                    var squash = new DoubleAnimation(1.35, 1, Slow) { EasingFunction = Ease };
                    squash.Completed += delegate { s.BeginAnimation(ScaleTransform.ScaleXProperty, null); s.ScaleX = 1; };
                    s.BeginAnimation(ScaleTransform.ScaleXProperty, squash);
                    if (track != null)
                    {
                        var brighten = new DoubleAnimation(0.55, 1, Slow) { EasingFunction = Ease };
                        brighten.Completed += delegate { track.BeginAnimation(UIElement.OpacityProperty, null); track.Opacity = 1; };
                        track.BeginAnimation(UIElement.OpacityProperty, brighten);
                    }
                }
                catch { }
            };
            cb.Checked += delegate { bounce(true); };
            cb.Unchecked += delegate { bounce(false); };
        }

        /// <summary>
        /// Fades and lifts the drop-down content each time it opens; nothing happens when the popup
        /// part is not found.
        /// </summary>
        private static void RevealDropDown(object sender, EventArgs args)
        {
            try
            {
                var combo = sender as ComboBox;
                var popup = combo?.Template?.FindName(ComboPopupPart, combo) as Popup;
                if (popup != null)
                {
                    var child = popup.Child;
                    if (child != null) FadeIn(child, -6);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only elements already in the visual tree are found, and the card test needs ActualWidth,
        /// so this must run after the window has been laid out.
        /// </summary>
        public static void ApplyToolMotion(Window w)
        {
            if (w == null) return;
            try
            {
                foreach (Button button in Descendants<Button>(w))
                {
                    AttachPress(button, 1.02, 0.97);
                    AttachRipple(button);
                }
                foreach (CheckBox checkBox in Descendants<CheckBox>(w))
                    AttachSwitchMotion(checkBox);
                foreach (Slider slider in Descendants<Slider>(w))
                    AttachSliderMotion(slider);
                foreach (ComboBox combo in Descendants<ComboBox>(w))
                    combo.DropDownOpened += RevealDropDown;
                // The list is taken up front because AttachStatusSpinner inserts spinners into
                // panels, which would change the tree during lazy enumeration.
                foreach (CheckBox checkBox in Descendants<CheckBox>(w).ToList())
                {
                    string text = checkBox.Content as string;
                    if (text != null && text == StatusCheckBoxLabel)
                    {
                        var panel = checkBox.Parent as Panel;
                        if (panel != null)
                        {
                            var status = panel.Children.OfType<TextBlock>().FirstOrDefault();
                            if (status != null) AttachStatusSpinner(status);
                        }
                    }
                }
                Color edge = Color.FromRgb(180, 191, 212);
                foreach (Border card in Descendants<Border>(w))
                {
                    // A card is a bordered Border with corner radius at least 8, a Panel child and
                    // wider than 200px; only these get the hover edge.
                    if (card.CornerRadius.TopLeft >= 8
                        && card.BorderThickness.Left >= 1
                        && card.Child is Panel
                        && card.ActualWidth > 200)
                    {
                        Color? rest = null;
                        card.MouseEnter += delegate
                        {
                            var current = card.BorderBrush as SolidColorBrush;
                            // The hover edge applies only while the card shows the theme's card
                            // border colour, so a border recoloured by Flash or other code is left
                            // alone.
                            if (current == null || current.Color != PixyStyles.CardBorderBrush.Color) return;
                            rest = current.Color;
                            BorderTo(card, edge);
                        };
                        card.MouseLeave += delegate
                        {
                            // rest is set only when the hover edge was applied, so leave restores
                            // only colours this handler changed.
                            if (rest.HasValue) BorderTo(card, rest.Value);
                            rest = null;
                        };
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Depth-first, pre-order and lazy; the root itself is not returned, and children that
        /// cannot be counted are treated as having none.
        /// </summary>
        private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) yield break;
            int count = 0;
            try { count = VisualTreeHelper.GetChildrenCount(root); }
            catch { }
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var match = child as T;
                if (match != null) yield return match;
                foreach (var inner in Descendants<T>(child))
                    yield return inner;
            }
        }

        // ---- transforms ---------------------------------------------------

        private static ScaleTransform EnsureScale(UIElement e)
        {
            // An unfrozen ScaleTransform, alone or in an unfrozen group, is reused; otherwise the
            // existing transform is kept as the first child of a new group and a new scale is
            // added after it.
            var existing = e.RenderTransform as ScaleTransform;
            if (existing != null && !existing.IsFrozen) return existing;
            var group = e.RenderTransform as TransformGroup;
            if (group != null && !group.IsFrozen)
            {
                foreach (Transform t in group.Children) { var s = t as ScaleTransform; if (s != null && !s.IsFrozen) return s; }
            }
            var scale = new ScaleTransform(1, 1);
            var g2 = new TransformGroup();
            if (e.RenderTransform != null && e.RenderTransform != Transform.Identity) g2.Children.Add(e.RenderTransform);
            g2.Children.Add(scale);
            e.RenderTransform = g2;
            // Scaling about the centre keeps pops and presses from growing toward the
            // bottom-right.
            e.RenderTransformOrigin = new Point(0.5, 0.5);
            return scale;
        }

        /// <summary>
        /// Same reuse rules as EnsureScale, but the origin is left alone because it does not affect
        /// translation.
        /// </summary>
        private static TranslateTransform EnsureTranslate(UIElement e)
        {
            var existing = e.RenderTransform as TranslateTransform;
            if (existing != null && !existing.IsFrozen) return existing;
            var group = e.RenderTransform as TransformGroup;
            if (group != null && !group.IsFrozen)
            {
                foreach (Transform t in group.Children) { var x = t as TranslateTransform; if (x != null && !x.IsFrozen) return x; }
            }
            var tr = new TranslateTransform();
            var g = new TransformGroup();
            if (e.RenderTransform != null && e.RenderTransform != Transform.Identity) g.Children.Add(e.RenderTransform);
            g.Children.Add(tr);
            e.RenderTransform = g;
            return tr;
        }

        private static TranslateTransform EnsureTranslateX(UIElement e)
        {
            // Delegates to EnsureTranslate, so horizontal and vertical effects share one
            // TranslateTransform.
            return EnsureTranslate(e);
        }

        private static RotateTransform EnsureRotate(UIElement e)
        {
            // Unlike the other Ensure helpers, this appends to an existing unfrozen group in place
            // rather than wrapping it in a new one.
            var group = e.RenderTransform as TransformGroup;
            if (group != null && !group.IsFrozen)
            {
                foreach (Transform t in group.Children) { var r = t as RotateTransform; if (r != null && !r.IsFrozen) return r; }
                var added = new RotateTransform();
                group.Children.Add(added);
                return added;
            }
            var rotate = new RotateTransform();
            var g = new TransformGroup();
            if (e.RenderTransform != null && e.RenderTransform != Transform.Identity) g.Children.Add(e.RenderTransform);
            g.Children.Add(rotate);
            e.RenderTransform = g;
            e.RenderTransformOrigin = new Point(0.5, 0.5);
            return rotate;
        }

        /// <summary>Draws the expanding ripple, or the green tick badge when
        /// used as a success check.</summary>
        private sealed class InkAdorner : Adorner
        {
            /// <summary>
            /// AffectsRender makes every animation tick call OnRender; progress runs from 0 to 1.
            /// </summary>
            public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
                InkProgressName, typeof(double), typeof(InkAdorner),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

            /// <summary>
            /// Defaults to 1; RunInk lowers it for ripples.
            /// </summary>
            public static readonly DependencyProperty AlphaProperty = DependencyProperty.Register(
                InkAlphaName, typeof(double), typeof(InkAdorner),
                new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

            private readonly Point _at;
            private readonly Brush _brush;
            private readonly bool _check;
            /// <summary>
            /// The element's diagonal, captured at construction: a 100x40 element gives about
            /// 107.7, enough for a circle from any point inside to reach every corner.
            /// </summary>
            private readonly double _radius;

            public InkAdorner(UIElement e, Point at, Brush brush, bool check) : base(e)
            {
                _at = at;
                _brush = brush;
                _check = check;
                IsHitTestVisible = false;
                Size size = e.RenderSize;
                _radius = Math.Sqrt(size.Width * size.Width + size.Height * size.Height);
            }

            protected override void OnRender(DrawingContext dc)
            {
                // Both values come from the animated properties on each render.
                double progress = (double)GetValue(ProgressProperty);
                double alpha = (double)GetValue(AlphaProperty);
                Size size = AdornedElement.RenderSize;
                // Ink is clipped to the element's bounds with 7px rounded corners.
                dc.PushClip(new RectangleGeometry(new Rect(size), 7, 7));
                dc.PushOpacity(alpha);
                if (!_check)
                {
                    dc.DrawEllipse(_brush, null, _at, _radius * progress, _radius * progress);
                }
                else
                {
                    // The badge radius is 32% of the height capped at 11, so a 30px-tall element
                    // gets 9.6; the badge sits 10px in from the right edge.
                    double r = Math.Min(size.Height * 0.32, 11);
                    var centre = new Point(size.Width - r - 10, size.Height / 2);
                    // The badge reaches full size at progress 1/2.2, about 0.45, before the tick
                    // draws.
                    double badge = r * Math.Min(1, progress * 2.2);
                    dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(46, 160, 90)), null, centre, badge, badge);
                    var pen = new Pen(Brushes.White, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                    var start = new Point(centre.X - r * 0.45, centre.Y);
                    var corner = new Point(centre.X - r * 0.1, centre.Y + r * 0.38);
                    var end = new Point(centre.X + r * 0.5, centre.Y - r * 0.38);
                    // The tick starts at progress 0.35; its first stroke fills tick 0 to 0.4 and
                    // the second 0.4 to 1, so at progress 0.61 tick is 0.4 and the first stroke is
                    // complete.
                    double tick = Math.Max(0, (progress - 0.35) / 0.65);
                    double first = Math.Min(1, tick / 0.4);
                    double second = Math.Max(0, (tick - 0.4) / 0.6);
                    if (first > 0)
                        dc.DrawLine(pen, start, new Point(start.X + (corner.X - start.X) * first, start.Y + (corner.Y - start.Y) * first));
                    if (second > 0)
                        dc.DrawLine(pen, corner, new Point(corner.X + (end.X - corner.X) * second, corner.Y + (end.Y - corner.Y) * second));
                }
                // The two pops undo the opacity and clip pushes, in reverse order.
                dc.Pop();
                dc.Pop();
            }
        }
    }
}
