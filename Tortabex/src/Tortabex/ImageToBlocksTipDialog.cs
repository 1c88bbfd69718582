/*
 * Shows a modal tip window before Image To Blocks unless a per-user registry flag says it was
 * turned off. ShowIfNeeded reads the SuppressImageTip value, and any failure during that read
 * simply leads to the tip being shown. TipWindow builds its whole WPF layout in code: a round
 * badge, a heading, body text, a toggle with its label, and a button. Pressing the button writes
 * the flag only when the toggle is on, then closes the window. Closing the window any other way
 * saves nothing, so the tip returns next time.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Tortabex;

// One-time tip shown before Image To Blocks.
// The "don't show again" choice is stored under HKCU.

internal static class ImageToBlocksTipDialog
{
    /// <summary>
    /// The path is relative to HKEY_CURRENT_USER, so the choice applies per Windows user.
    /// </summary>
    private const string RegistryPath = "Software\\Tortabex\\ImageToBlocks";
    private const string SuppressKey = "SuppressImageTip";

    public static void ShowIfNeeded()
    {
        // Exceptions are swallowed so that a registry problem shows the tip instead of stopping
        // the command.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // Only an int value of exactly 1 suppresses the tip. A missing key, a missing value, a
            // string or any other number lets it show.
            if (key != null && key.GetValue(SuppressKey) is int flag && flag == 1)
                return;
        }
        catch { }

        var win = new TipWindow();
        // ShowDialog blocks until the window closes, so the caller continues only after the tip is
        // dismissed.
        win.ShowDialog();
    }

    // Custom tip window using Tortabex styling

    private sealed class TipWindow : Window
    {
        
        /// <summary>
        /// This is a field so the button's Click lambda can read its checked state when pressed.
        /// </summary>
        private CheckBox _dontShowToggle;

        internal TipWindow()
        {
            Title = bva.epy.Tw();
            Width = 400;
            // The height follows the content, so longer text grows the window downward while the
            // width stays 400.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            Background = PixyStyles.BackgroundBrush;

            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

            // Badge
            var iconRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
            };
            // A 48×48 border with a corner radius of half its size renders as a circle.
            iconRow.Children.Add(new Border
            {
                Width = 48, Height = 48,
                CornerRadius = new CornerRadius(24),
                Background = PixyStyles.PrimaryBlueBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = bva.epy.bjA(), FontSize = 24,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                }
            });
            panel.Children.Add(iconRow);

            // Heading
            panel.Children.Add(new TextBlock
            {
                Text = bva.epy.bja(), FontSize = 17, FontWeight = FontWeights.Bold,
                Foreground = PixyStyles.TextPrimaryBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });

            panel.Children.Add(new TextBlock
            {
                Text = bva.epy.bjB(),
                FontSize = 13, Foreground = PixyStyles.TextSecondaryBrush,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 18)
            });

            // Don't show again
            var showHideRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 18)
            };
            // This is a plain CheckBox handed to StyleToggleSwitch. The click handler reads only
            // IsChecked, so the styling does not affect the save logic.
            _dontShowToggle = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            PixyStyles.StyleToggleSwitch(_dontShowToggle);
            showHideRow.Children.Add(_dontShowToggle);
            showHideRow.Children.Add(new TextBlock
            {
                Text = bva.epy.bjb(),
                FontSize = 12, Foreground = PixyStyles.TextSecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(showHideRow);

            // Got it button
            var gotItBtn = PixyStyles.CreateStyledButton(bva.epy.Lf(), false, 38, 13);
            gotItBtn.Width = 140;
            gotItBtn.HorizontalAlignment = HorizontalAlignment.Center;
            gotItBtn.Click += (s, e) =>
            {
                // IsChecked is a bool?. Comparing it to true treats null (indeterminate) the same
                // as unchecked.
                if (_dontShowToggle.IsChecked == true)
                    SaveSuppressed();
                // Close runs whether or not anything was saved, so leaving the toggle off keeps
                // the tip for the next run.
                Close();
            };
            panel.Children.Add(gotItBtn);

            Content = panel;
        }

        private static void SaveSuppressed()
        {
            try
            {
                // CreateSubKey opens the path if it exists or creates it, and the true argument
                // makes it writable.
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, true);
                // The value is stored as a DWORD of 1, which comes back as the int that
                // ShowIfNeeded checks. Write failures are ignored, so the tip just appears again.
                key?.SetValue(SuppressKey, 1, RegistryValueKind.DWord);
            }
            catch { }
        }
    }
}
