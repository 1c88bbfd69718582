using System.Windows;
using System.Windows.Controls;
using DalvaLia.Core;

namespace Tortabex
{
    /// <summary>
    /// The live support chat pop-up the support center and the licence manager hand off to: the
    /// user writes a message and it goes to Pixy support through PixyCloudAuth.SubmitSupportMessageAsync.
    /// </summary>
    internal static class SupportChatDialog
    {
        internal static void Show(Window owner, string email, string context)
        {
            var window = new Window
            {
                Title = Constants.SUPPORT_CENTER_CHAT_BUTTON,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            try { window.Owner = owner; } catch { }

            var panel = new StackPanel { Margin = new Thickness(20) };
            var emailBox = new TextBox { Text = email ?? string.Empty, Margin = new Thickness(0, 2, 0, 10) };
            var messageBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 120, Margin = new Thickness(0, 2, 0, 0) };
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = PixyStyles.TextSecondaryBrush };
            var send = PixyStyles.CreateStyledButton(PixyLocalizer.T("Send"));
            send.Margin = new Thickness(0, 12, 0, 0);
            send.Click += async (_, __) =>
            {
                if (string.IsNullOrWhiteSpace(messageBox.Text)) return;
                send.IsEnabled = false;
                var (ok, error) = await PixyCloudAuth.SubmitSupportMessageAsync(null, emailBox.Text, messageBox.Text, context, Settings.Load());
                status.Text = ok ? PixyLocalizer.T("Sent. We will answer by email.") : (error ?? PixyLocalizer.T("Could not send. Please try again."));
                send.IsEnabled = !ok;
            };

            panel.Children.Add(new TextBlock { Text = PixyLocalizer.T("Your email"), Foreground = PixyStyles.TextPrimaryBrush });
            panel.Children.Add(emailBox);
            panel.Children.Add(new TextBlock { Text = PixyLocalizer.T("Message"), Foreground = PixyStyles.TextPrimaryBrush });
            panel.Children.Add(messageBox);
            panel.Children.Add(send);
            panel.Children.Add(status);
            window.Content = panel;

            PixyWindowChrome.Apply(window, window.Title, false, true, false, true, true);
            window.Show();
        }
    }
}
