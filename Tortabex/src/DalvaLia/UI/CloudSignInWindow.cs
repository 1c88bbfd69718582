using System;
using System.Windows;
using System.Windows.Controls;
using DalvaLia.Core;

namespace DalvaLia.UI
{
    /// <summary>
    /// Signs in to the Pixy account with the e-mail and the emailed sign-in code. The dialog
    /// result is true only once the service has given a session token, which SignInAsync saves
    /// into the settings (and the settings file).
    /// </summary>
    public sealed class CloudSignInWindow : Window
    {
        private readonly Settings _settings;
        private readonly TextBox _email;
        private readonly PasswordBox _code;
        private readonly TextBlock _status;
        private readonly Button _signIn;

        /// <param name="prompt">The line above the fields; null shows the plain sign-in prompt.</param>
        /// <param name="topmost">Keep the dialog above other windows.</param>
        public CloudSignInWindow(Settings settings, string prompt = null, bool topmost = true)
        {
            _settings = settings ?? Settings.Load();
            Title = "Sign in to Pixy";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Topmost = topmost;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(prompt) ? "Enter your e-mail and the sign-in code we sent you." : prompt,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            root.Children.Add(new TextBlock { Text = "E-mail" });
            _email = new TextBox { Text = _settings.CloudEmail ?? string.Empty, Margin = new Thickness(0, 2, 0, 8) };
            root.Children.Add(_email);
            root.Children.Add(new TextBlock { Text = "Sign-in code" });
            _code = new PasswordBox { Margin = new Thickness(0, 2, 0, 8) };
            root.Children.Add(_code);
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            root.Children.Add(_status);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            _signIn = new Button { Content = "Sign in", MinWidth = 80, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            _signIn.Click += OnSignIn;
            buttons.Children.Add(_signIn);
            buttons.Children.Add(new Button { Content = "Cancel", MinWidth = 80, IsCancel = true });
            root.Children.Add(buttons);
            Content = root;
        }

        private async void OnSignIn(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_email.Text) || string.IsNullOrWhiteSpace(_code.Password))
            {
                _status.Text = "Enter your e-mail and the sign-in code.";
                return;
            }
            _signIn.IsEnabled = false;
            _status.Text = "Signing in...";
            try
            {
                await PixyCloudAuth.SignInAsync(_email.Text, _code.Password, _settings, true);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // NeedsCodeSignInException and the service's refusals carry a user-facing message.
                _status.Text = ex.Message;
                _signIn.IsEnabled = true;
            }
        }
    }
}
