/*
 * Dialog telling the user that an update exists. Download opens the given address through the
 * shell and closes with a true result. Dismiss and Close both close with a false result.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace Tortabex
{
    public partial class UpdateNotificationWindow : Window
    {
        private string _downloadUrl;

        public UpdateNotificationWindow(string version, string message, string downloadUrl)
        {
            InitializeComponent();
            // A null address falls back to a fixed store address, so Download always has something
            // to open.
            _downloadUrl = downloadUrl ?? "https://shop.example";
            if (VersionText != null)
            {
                VersionText.Text = "Version " + version + " is available";
            }
            if (MessageText != null)
            {
                MessageText.Text = message ?? "A new version is ready to download.";
            }
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog closes with a true result only if starting the shell does not throw.
                // On failure it stays open and shows the error message instead.
                Process.Start(new ProcessStartInfo { FileName = _downloadUrl, UseShellExecute = true });
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("Could not open the download page: " + ex.Message, "Update",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
