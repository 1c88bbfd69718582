/*
 * Shows the result of a publish: QR image, short link, size statistics and any warning. It also
 * lets the user copy the link, open it in a browser, or save the QR PNG. Every action reads the
 * same PublishOutcome. Saving stores the chosen folder in Settings, and later saves open there.
 * Failures while copying, opening or saving are caught and shown in the window or in a message
 * box, so the window stays open.
 */
using System;
using DalvaLia;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DalvaLia.Core;
using DalvaLia.Publishing;

namespace DalvaLia.UI
{
    public partial class PublishResultWindow : Window
    {
        private readonly PublishOutcome _outcome;
        private readonly Settings _settings;

        public PublishResultWindow(PublishOutcome outcome, Settings settings)
        {
            InitializeComponent();
            Tortabex.PixyWindowChrome.Apply(this, Strings.S.ResultTitle, false, false, false, true, true);
            new PixelBalanceChip().AttachToTitleBar(this);
            _outcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
            // A null settings argument falls back to loading settings, so _settings is never null
            // in the handlers below.
            _settings = settings ?? Settings.Load();

            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Heading.Text = Strings.S.ResultFor + _outcome.DisplayName + "'dir";
            QrImage.Source = QrRenderer.ToBitmap(_outcome.QrPng);
            LinkBox.Text = _outcome.Model?.ShortUrl ?? string.Empty;
            StatsText.Text = BuildStats();

            // The warning panel is only shown for a non-blank warning; otherwise it keeps its
            // initial visibility.
            if (!string.IsNullOrWhiteSpace(_outcome.Warning))
            {
                WarningPanel.Visibility = Visibility.Visible;
                WarningText.Text = _outcome.Warning;
            }
        }

        private string BuildStats()
        {
            var r = _outcome.Optimization;
            if (r == null) return string.Empty;

            string line = Strings.S.SizeLabel + FormatMb(r.OptimizedBytes);
            // The reduction part is added only when the size actually shrank and Ratio is
            // positive, which also keeps the division below from dividing by zero. For example,
            // with Ratio 0.4, the template receives 2.5.
            if (r.OptimizedBytes < r.OriginalBytes && r.Ratio > 0.0)
            {
                line += Strings.S.SizeReducedTemplate(
                    FormatMb(r.OriginalBytes),
                    1.0 / r.Ratio);
            }
            if (!string.IsNullOrWhiteSpace(r.Summary))
                line += " — " + r.Summary;
            return line;
        }

        private void OnCopyLink(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw when another process holds the clipboard; the button
                // text then reports the failure instead.
                Clipboard.SetText(LinkBox.Text ?? string.Empty);
                CopyButton.Content = Strings.S.CopiedOk;
            }
            catch (Exception)
            {
                CopyButton.Content = Strings.S.CopyFailed;
            }
        }

        private void OnOpenInBrowser(object sender, RoutedEventArgs e)
        {
            string url = _outcome.Model?.ViewerUrl;
            // Prefers the viewer URL and falls back to the short URL; if both are blank, nothing
            // happens.
            if (string.IsNullOrWhiteSpace(url)) url = _outcome.Model?.ShortUrl;
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it with the default
                // browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Tortabex.ModernMessageBox.Show(Strings.S.BrowserOpenFailed + ex.Message, Strings.S.ResultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnSaveQr(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = Strings.S.SaveQrTitle,
                Filter = Strings.S.SaveQrFilter,
                FileName = QrRenderer.SuggestFileName(_outcome.DisplayName),
                AddExtension = true,
                DefaultExt = ".png"
            };
            // Uses the last save folder only if it still exists; otherwise the dialog starts in
            // PixyPaths.Root.
            if (!string.IsNullOrWhiteSpace(_settings.LastQrFolder)
                && Directory.Exists(_settings.LastQrFolder))
                dialog.InitialDirectory = _settings.LastQrFolder;
            else
                dialog.InitialDirectory = PixyPaths.Root;

            if (dialog.ShowDialog(this) != true) return;
            try
            {
                File.WriteAllBytes(dialog.FileName, _outcome.QrPng);
                // Stored only after the write succeeds, so a failed save does not change the
                // remembered folder.
                _settings.LastQrFolder = Path.GetDirectoryName(dialog.FileName);
                _settings.Save();
                SaveButton.Content = Strings.S.SavedOk;
            }
            catch (Exception ex)
            {
                Tortabex.ModernMessageBox.Show(Strings.S.QrSaveFailed + ex.Message, Strings.S.ResultTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Divides by 1024 twice, so 5,242,880 bytes formats as "5.00 MB", with the current
        /// culture's decimal separator.
        /// </summary>
        private static string FormatMb(long bytes) => $"{bytes / 1024.0 / 1024.0:0.00} MB";
    }
}
