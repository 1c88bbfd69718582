using System;
using System.Windows;
using System.Windows.Controls;

namespace Tortabex
{
    /// <summary>
    /// Asks for a tool's licence key and activates it through the licence client. The callback is
    /// told once, when the window closes, whether a key was activated.
    /// </summary>
    internal sealed class SaveLicenseKeyWindow : Window
    {
        private readonly Action<bool> _closed;
        private bool _activated;

        public SaveLicenseKeyWindow(string toolName, Action<bool> closed)
        {
            _closed = closed;
            Title = "Pixy - " + toolName;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(PixyStyles.CreateLabel(PixyLocalizer.T("Licence key")));
            var key = new TextBox { Margin = new Thickness(0, 6, 0, 0) };
            PixyStyles.StyleTextBox(key);
            stack.Children.Add(key);
            var error = new TextBlock { Foreground = PixyStyles.AccentRedBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            stack.Children.Add(error);
            var save = PixyStyles.CreateStyledButton(PixyLocalizer.T("Activate"), true);
            save.Margin = new Thickness(0, 10, 0, 0);
            save.Click += async (_, __) =>
            {
                save.IsEnabled = false;
                _activated = await A.A.ActivateBundleAsync(toolName, key.Text.Trim());
                save.IsEnabled = true;
                if (_activated) { Close(); return; }
                error.Text = A.A.LastErrorMessage;
            };
            stack.Children.Add(save);
            Content = stack;
            Closed += (_, __) => _closed?.Invoke(_activated);
        }
    }
}
