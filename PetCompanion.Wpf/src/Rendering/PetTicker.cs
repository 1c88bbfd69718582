/*
 * Turns a DispatcherTimer running at Render priority into a Tick event that carries the time since
 * the previous tick. That time is measured by a Stopwatch rather than taken from the interval.
 * Start resets the clock so the first delta counts from the start, and each delta is capped at
 * MaxDelta.
 */
using System.Diagnostics;
using System.Windows.Threading;

namespace PetCompanion.Wpf.Rendering;

public sealed class PetTicker : IDisposable
{
    /// if the UI thread stalled, the animation must not jump in one frame
    public static readonly TimeSpan MaxDelta = TimeSpan.FromMilliseconds(250);

    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _stopwatch = new();
    private TimeSpan _last;
    private bool _disposed;

    public PetTicker(Dispatcher dispatcher, TimeSpan interval)
    {
        _timer = new DispatcherTimer(DispatcherPriority.Render, dispatcher) { Interval = interval };
        _timer.Tick += OnTimerTick;
    }

    public event Action<TimeSpan>? Tick;

    public bool IsRunning => _timer.IsEnabled;

    public void Start()
    {
        // Calling Start while the timer is running is ignored, so the clock is not reset mid-run.
        if (_disposed || _timer.IsEnabled)
        {
            return;
        }

        _stopwatch.Restart();
        _last = TimeSpan.Zero;
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
        _stopwatch.Stop();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Stop();
        _timer.Tick -= OnTimerTick;
        // Dropping all subscribers means handlers are not kept alive by a disposed ticker.
        Tick = null;
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        var elapsed = _stopwatch.Elapsed;
        var delta = elapsed - _last;
        _last = elapsed;
        // Example: a 900 ms stall gives a 250 ms delta, and the lost time is dropped rather than
        // carried over.
        if (delta > MaxDelta)
        {
            delta = MaxDelta;
        }

        Tick?.Invoke(delta);
    }
}
