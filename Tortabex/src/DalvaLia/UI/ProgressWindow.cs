/*
 * Runs a caller-supplied asynchronous job while the window is open, shows its progress, and turns
 * the job's end state into the dialog result. The job starts from the Loaded handler with a
 * progress sink and the token of a shared cancellation source. A one-second dispatcher timer shows
 * elapsed seconds until the job ends. The Cancel button and the window's close button both go
 * through the same cancel path. The _finished flag blocks closing until the job has returned, so
 * the cancellation source is disposed only after the job no longer uses it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DalvaLia;
using DalvaLia.Services;

namespace DalvaLia.UI
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Job to run; it receives the progress sink built in OnLoaded and the shared cancellation
        /// token.
        /// </summary>
        private readonly Func<IProgress<ProgressReport>, CancellationToken, Task> _work;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly DispatcherTimer _tick;
        private readonly Stopwatch _timer = Stopwatch.StartNew();
        private readonly bool _chargesPixels;
        private bool _finished;

        public Exception Error { get; private set; }
        public bool WasCancelled { get; private set; }

        public ProgressWindow(
            Func<IProgress<ProgressReport>, CancellationToken, Task> work,
            bool chargesPixels = true)
        {
            InitializeComponent();
            Tortabex.PixyWindowChrome.Apply(this, Strings.S.ProgressTitle, false, false, false, true, true);
            new PixelBalanceChip().AttachToTitleBar(this);

            _work = work;
            _chargesPixels = chargesPixels;

            _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Shows whole elapsed seconds, truncated, so 4.9 seconds displays as "4s".
            _tick.Tick += (s, e) => ElapsedText.Text = $"{(int)_timer.Elapsed.TotalSeconds}s";
            _tick.Start();

            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Progress<T> captures the UI synchronization context here, so Apply runs on the
            // dispatcher even when the job reports from another thread.
            var progress = new Progress<ProgressReport>(Apply);
            try
            {
                await _work(progress, _cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                WasCancelled = true;
            }
            catch (Exception ex)
            {
                Error = ex;
            }

            // Set before DialogResult is assigned below, so the close it triggers passes OnClosing
            // instead of being cancelled.
            _finished = true;
            _tick.Stop();
            PixelBalanceChip.NotifyUsageChanged();

            // True only when the job neither was cancelled nor threw. Assigning DialogResult
            // closes a window shown with ShowDialog, and Background priority lets queued progress
            // updates render first.
            await Dispatcher.BeginInvoke(new Action(() => DialogResult = !WasCancelled && Error == null), DispatcherPriority.Background);
        }

        private void Apply(ProgressReport report)
        {
            if (report == null) return;
            StatusText.Text = report.Message ?? string.Empty;
            // Totals of 0 or 1 leave the bar as it was. With Current 2 and Total 5, the heading
            // receives 3 and 5, and the bar sits at 2 of 5.
            if (report.Total > 1)
            {
                Heading.Text = Strings.S.WorkingFormat(report.Current + 1, report.Total);
                Bar.IsIndeterminate = false;
                Bar.Minimum = 0;
                Bar.Maximum = report.Total;
                Bar.Value = report.Current;
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // With _chargesPixels set, nothing is cancelled unless the user confirms in the
            // prompt.
            if (_chargesPixels && !PixelSpendPrompts.ConfirmCancel(this)) return;
            CancelButton.IsEnabled = false;
            StatusText.Text = Strings.S.CancelRequested;
            _cancellation.Cancel();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // While the job runs, closing is always refused and turned into a cancel request; the
            // window closes later through DialogResult.
            if (!_finished)
            {
                e.Cancel = true;
                if (_chargesPixels && !PixelSpendPrompts.ConfirmCancel(this)) return;
                CancelButton.IsEnabled = false;
                StatusText.Text = Strings.S.CancelRequested;
                _cancellation.Cancel();
                return;
            }
            _tick.Stop();
            _cancellation.Dispose();
            base.OnClosing(e);
        }
    }
}
