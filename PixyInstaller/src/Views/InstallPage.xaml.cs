/*
 * Runs the installation and shows its log and progress bar. BeginInstall clears the log, awaits
 * InstallerEngine.InstallAsync and reports the result to MainWindow. Meanwhile, engine Progress
 * events are moved to the UI thread, where they append log lines and resize the fill bar.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PixyInstaller.Core;

namespace PixyInstaller.Views
{
    public partial class InstallPage : UserControl
    {
        private readonly MainWindow       _main;
        private readonly InstallerEngine  _engine = new InstallerEngine();
        /// <summary>
        /// Width of the bar's track, taken from the fill's parent Border on Loaded (500 if that
        /// parent is not a Border) and re-read in SetProgress while it is zero or less.
        /// </summary>
        private double _trackWidth;

        public InstallPage(MainWindow main)
        {
            _main   = main;
            InitializeComponent();
            _engine.Progress += OnProgress;
            Loaded += (_, _) => _trackWidth = (ProgressFill.Parent as Border)?.ActualWidth ?? 500;
        }

        /// <summary>Called by MainWindow when the user clicks Install.</summary>
        public async void BeginInstall(System.Collections.Generic.List<PixyInstaller.Core.RevitInstallation> targets)
        {
            LogText.Text = "";
            AppendLog("▶  Starting installation…");

            bool ok = await _engine.InstallAsync(targets);
            _main.OnInstallFinished(ok);
        }

        private void OnProgress(object sender, InstallProgressEventArgs e)
        {
            // Invoke runs the update on the UI thread, whichever thread raises Progress.
            Dispatcher.Invoke(() =>
            {
                AppendLog(e.IsError ? "✕  " + e.Message : "   " + e.Message);

                // The bar moves only on a positive percent or a message containing "complete", so
                // a 0% update without that word leaves it unchanged.
                if (e.Percent > 0 || e.Message.Contains("complete"))
                    SetProgress(e.Percent);

                if (e.IsError)
                    LogText.Foreground = (Brush)Application.Current.Resources["ErrorBrush"];
            });
        }

        private void AppendLog(string line)
        {
            LogText.Text += line + "\n";
            LogScroll.ScrollToEnd();
        }

        private void SetProgress(int percent)
        {
            percent = Math.Clamp(percent, 0, 100);
            TxtPercent.Text = percent + "%";

            if (_trackWidth <= 0)
                _trackWidth = ((Border)ProgressFill.Parent).ActualWidth;

            // E.g. a 400-wide track at 25% gives a fill width of 100.
            ProgressFill.Width = _trackWidth * percent / 100.0;

            if (percent == 100)
                ProgressFill.Background = (Brush)Application.Current.Resources["SuccessBrush"];
        }
    }
}
