global using TortabexTheme = Tortabex.PixyTheme;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Tortabex
{
    /// <summary>
    /// The light or dark look of Pixy's pages: the chosen mode (kept per user), the theme brushes,
    /// and the elements that redraw themselves when the mode changes.
    /// </summary>
    public static class PixyTheme
    {
        public enum ThemeMode { System, Dark, Light }

        private const string SettingsKey = "Software\\Pixy";
        private const string ModeValue = "ThemeMode";

        private static readonly List<(WeakReference<FrameworkElement> Element, Action Redraw)> Followers = new();
        private static ThemeMode? _mode;

        public static ThemeMode Mode => _mode ??= ReadMode();

        /// <summary>Dark only when chosen; "Follow Revit" keeps Revit's default light look.</summary>
        public static bool IsDark => Mode == ThemeMode.Dark;

        public static Dispatcher MainDispatcher => Application.Current?.Dispatcher;

        public static Brush Card => IsDark ? DarkCard : LightCard;
        public static Brush Line => IsDark ? DarkLine : LightLine;
        public static Brush Muted => IsDark ? DarkMuted : LightMuted;
        public static Brush Text => IsDark ? DarkText : LightText;
        public static Brush Highlight => IsDark ? DarkHighlight : LightHighlight;

        private static readonly Brush LightCard = Frozen(0xFF, 0xFF, 0xFF), DarkCard = Frozen(0x2B, 0x2D, 0x31);
        private static readonly Brush LightLine = Frozen(0xE1, 0xE4, 0xE8), DarkLine = Frozen(0x40, 0x44, 0x4B);
        private static readonly Brush LightMuted = Frozen(0x6B, 0x72, 0x80), DarkMuted = Frozen(0xA3, 0xA9, 0xB3);
        private static readonly Brush LightText = Frozen(0x1F, 0x29, 0x37), DarkText = Frozen(0xF1, 0xF3, 0xF5);
        private static readonly Brush LightHighlight = Frozen(0xEE, 0xF2, 0xFF), DarkHighlight = Frozen(0x3A, 0x40, 0x4C);

        /// <summary>Marks an element whose own colours follow the theme.</summary>
        public static readonly DependencyProperty ThemeColorsProperty =
            DependencyProperty.RegisterAttached("ThemeColors", typeof(bool), typeof(PixyTheme), new PropertyMetadata(false));

        /// <summary>Marks an element whose colours are set by its owner and left as they are.</summary>
        public static readonly DependencyProperty PreserveColorsProperty =
            DependencyProperty.RegisterAttached("PreserveColors", typeof(bool), typeof(PixyTheme), new PropertyMetadata(false));

        public static void SetThemeColors(DependencyObject element, bool value) => element?.SetValue(ThemeColorsProperty, value);
        public static bool GetThemeColors(DependencyObject element) => element != null && (bool)element.GetValue(ThemeColorsProperty);
        public static void SetPreserveColors(DependencyObject element, bool value) => element?.SetValue(PreserveColorsProperty, value);
        public static bool GetPreserveColors(DependencyObject element) => element != null && (bool)element.GetValue(PreserveColorsProperty);

        public static void SetMode(ThemeMode mode)
        {
            if (_mode == mode) return;
            _mode = mode;
            try
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey, true);
                key?.SetValue(ModeValue, mode.ToString());
            }
            catch (Exception)
            {
            }

            (WeakReference<FrameworkElement> Element, Action Redraw)[] followers;
            lock (Followers)
            {
                Followers.RemoveAll(f => !f.Element.TryGetTarget(out _));
                followers = Followers.ToArray();
            }
            foreach (var (element, redraw) in followers)
            {
                if (!element.TryGetTarget(out FrameworkElement target)) continue;
                try
                {
                    if (target.Dispatcher.CheckAccess()) redraw();
                    else target.Dispatcher.BeginInvoke(redraw);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>Runs the redraw now and again after each change of mode, for as long as the element lives.</summary>
        public static void Follow(FrameworkElement element, Action redraw)
        {
            if (element == null || redraw == null) return;
            redraw();
            lock (Followers) Followers.Add((new WeakReference<FrameworkElement>(element), redraw));
        }

        /// <summary>
        /// In dark mode, puts a drawing on the dark card and lightens its dark ink, so previews
        /// drawn for paper stay readable; in light mode it leaves the drawing as drawn.
        /// </summary>
        public static void DarkenDrawing(Canvas canvas)
        {
            if (canvas == null || !IsDark) return;
            canvas.Background = Card;
            foreach (UIElement child in canvas.Children)
            {
                if (child is Shape shape)
                {
                    if (IsDarkInk(shape.Stroke)) shape.Stroke = Text;
                    if (IsDarkInk(shape.Fill)) shape.Fill = Muted;
                }
                else if (child is TextBlock text && IsDarkInk(text.Foreground))
                {
                    text.Foreground = Text;
                }
            }
        }

        private static bool IsDarkInk(Brush brush)
            => brush is SolidColorBrush solid && solid.Color.A > 0
               && (0.299 * solid.Color.R + 0.587 * solid.Color.G + 0.114 * solid.Color.B) < 96;

        private static ThemeMode ReadMode()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey, false);
                if (Enum.TryParse(key?.GetValue(ModeValue) as string, out ThemeMode stored)) return stored;
            }
            catch (Exception)
            {
            }
            return ThemeMode.System;
        }

        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
