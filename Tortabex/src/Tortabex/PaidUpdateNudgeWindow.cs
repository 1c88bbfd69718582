/*
 * Builds and shows a modal WPF window with three choices, "Update later", "Proceed anyway" and
 * "Update", and returns which one was taken. Each button's Click handler sets a shared local flag
 * and closes the window. ShowDialog blocks until the window closes, and the flag is then returned.
 * The Update button also hands the download address to the shell before closing. If showing the
 * dialog throws, the method returns true, so the caller carries on.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Tortabex;

/// <summary>
/// Optional update prompt for paid users. The user can update now, update
/// later, or carry on with their current licence.
/// </summary>
internal static class PaidUpdateNudgeWindow
{
    private const string DownloadUrl = "https://store.example/download";

    /// <summary>Shows the nudge modally. Returns <c>true</c> when the user
    /// chose "Proceed anyway" (carry on with their current licence).</summary>
    public static bool Show(string latestVersion, string message)
    {
        // The three Click lambdas capture this flag. Closing the window by any path other than
        // "Proceed anyway" leaves it false.
        bool proceed = false;
        var window = new Window
        {
            Title = PixyLocalizer.T("PIXY"),
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = PixyStyles.BackgroundBrush
        };

        var outer = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };

        outer.Children.Add(new TextBlock
        {
            Text = PixyLocalizer.T("An update is available"),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = PixyStyles.TextPrimaryBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // A null, empty or whitespace message falls back to the localized default text.
        string body = !string.IsNullOrWhiteSpace(message)
            ? message
            : PixyLocalizer.T("A newer Pixy build is available. Install it when you're ready.");
        // The version is appended to whichever text was chosen above. For example, version "2.1"
        // adds " Version 2.1" after the sentence; a blank version adds nothing.
        if (!string.IsNullOrWhiteSpace(latestVersion))
        {
            body += " " + PixyLocalizer.T("Version") + " " + latestVersion;
        }

        outer.Children.Add(new TextBlock
        {
            Text = body,
            FontSize = 13,
            Foreground = PixyStyles.TextSecondaryBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        });

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var updateLater = PixyStyles.CreateSecondaryButton(PixyLocalizer.T("Update later"), false);
        updateLater.MinWidth = 90;
        updateLater.Margin = new Thickness(0, 0, 8, 0);
        updateLater.Click += (_, __) => { proceed = false; window.Close(); };

        var proceedBtn = PixyStyles.CreateSecondaryButton(PixyLocalizer.T("Proceed anyway"), false);
        proceedBtn.MinWidth = 120;
        proceedBtn.Margin = new Thickness(0, 0, 8, 0);
        proceedBtn.Click += (_, __) => { proceed = true; window.Close(); };

        var update = PixyStyles.CreateStyledButton(PixyLocalizer.T("Update"), isAccent: true);
        // Padded rather than fixed-height: the padding sets the button's size.
        update.Height = double.NaN;
        update.Padding = new Thickness(34, 13, 34, 13);
        update.MinWidth = 140;
        update.Click += (_, __) =>
        {
            // UseShellExecute lets the shell open the address with its registered handler. A
            // launch failure is swallowed, and the window still closes with false.
            try { Process.Start(new ProcessStartInfo { FileName = DownloadUrl, UseShellExecute = true }); } catch { }
            proceed = false;
            window.Close();
        };

        actions.Children.Add(updateLater);
        actions.Children.Add(proceedBtn);
        actions.Children.Add(update);
        outer.Children.Add(actions);

        window.Content = outer;
        // A failure here is swallowed, so the dialog is still shown.
        try { PixyWindowChrome.Apply(window, PixyLocalizer.T("PIXY"), false, false, false, true, true); } catch { }
        try { window.ShowDialog(); }
        catch { return true; } // never block the user from carrying on
        // This is reached only after ShowDialog has returned, once the window has closed.
        return proceed;
    }
}
