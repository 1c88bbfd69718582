/*
 * Builds one borderless, topmost, input-transparent window whose canvas holds the ring and arrow
 * images. ShowOver converts a device-pixel target into logical units, lays out both images, shows
 * the window at full opacity and restarts the linger timer. The timer's single tick fades the
 * window over 400 ms and then hides it. Hide takes it down at once, and after Dispose the closed
 * window is never touched again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NativeApi = PetCompanion.Wpf.NativeMethods;
using PetCompanion.Core.Animation;
using PetCompanion.Core.Placement;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// The ring and the arrow that show which window the pet means: a click-through window
/// above the target, the ring around it and the arrow centred on top.
/// </summary>
public sealed class TargetHighlight : IDisposable
{
    /// <summary>How long the ring stays up before it fades.</summary>
    public static readonly TimeSpan Linger = TimeSpan.FromSeconds(4);

    /// <summary>Gap between the target and the ring, in logical pixels.</summary>
    private const double Padding = 8;

    /// <summary>Size of the arrow above the ring, in logical pixels.</summary>
    private const double ArrowHeight = 26;

    private readonly System.Windows.Window _window;
    private readonly System.Windows.Controls.Image _ring;
    private readonly System.Windows.Controls.Image _arrow;
    private readonly DispatcherTimer _timer;
    private bool _disposed;

    public TargetHighlight(System.Windows.Media.ImageSource ring, System.Windows.Media.ImageSource arrow, System.Windows.Threading.Dispatcher dispatcher)
    {
        _ring = new System.Windows.Controls.Image { Source = ring, Stretch = System.Windows.Media.Stretch.Fill, Opacity = 0.9 };
        _arrow = new System.Windows.Controls.Image { Source = arrow, Stretch = System.Windows.Media.Stretch.Uniform, Opacity = 0.95 };
        var canvas = new System.Windows.Controls.Canvas { Background = null };
        canvas.Children.Add(_ring);
        canvas.Children.Add(_arrow);
        _window = new System.Windows.Window
        {
            WindowStyle = System.Windows.WindowStyle.None,
            AllowsTransparency = true,
            Background = null,
            ShowInTaskbar = false,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            Topmost = true,
            Focusable = false,
            IsHitTestVisible = false,
            Content = canvas
        };
        // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT
        _window.SourceInitialized += (_, _) => NativeApi.AddExStyle(new WindowInteropHelper(_window).Handle,
            NativeApi.WS_EX_NOACTIVATE | NativeApi.WS_EX_TOOLWINDOW | 0x20L);
        // Created stopped: ShowOver starts it, and FadeOut stops it, so it fires once per showing.
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = Linger };
        _timer.Tick += (_, _) => FadeOut();
    }

    /// <summary>Frames <paramref name="target"/> with the ring and the arrow above it.</summary>
    public void ShowOver(ScreenRect target, double deviceScale)
    {
        if (_disposed || target.Width <= 0 || deviceScale <= 0) return;
        // Example: target (100,200) 300×150 at scale 1.5 gives pad 12 and header 39, so the box is
        // left 88, top 149, 324×213 device pixels, which becomes 58.67, 99.33 and 216×142 logical.
        var pad = Padding * deviceScale;
        var header = ArrowHeight * deviceScale;
        var left = target.X - pad;
        var top = target.Y - pad - header;
        var width = target.Width + pad * 2;
        var height = target.Height + pad * 2 + header;
        _window.Left = left / deviceScale;
        _window.Top = top / deviceScale;
        _window.Width = width / deviceScale;
        _window.Height = height / deviceScale;
        // Despite its name, this is the arrow height in logical units (26 in the example), so the
        // ring starts just below the arrow: 26 + 116 = 142.
        var padLogical = header / deviceScale;
        Canvas.SetLeft(_ring, 0); Canvas.SetTop(_ring, padLogical);
        _ring.Width = width / deviceScale; _ring.Height = (target.Height + pad * 2) / deviceScale;
        _arrow.Width = header / deviceScale; _arrow.Height = header / deviceScale;
        // Centres the arrow: (216 − 26) / 2 = 95 in the example.
        Canvas.SetLeft(_arrow, (width / deviceScale - _arrow.Width) / 2);
        Canvas.SetTop(_arrow, 0);
        // Clearing a running fade is needed, since an animated opacity would override the local
        // value of 1 and keep the re-shown ring fading.
        _window.BeginAnimation(UIElement.OpacityProperty, null);
        _window.Opacity = 1;
        _window.Show();
        // Stopping first restarts the full Linger wait when the ring is moved while already up.
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>Takes it down at once.</summary>
    public void Hide()
    {
        _timer.Stop();
        // After Dispose only the timer is stopped, because the closed window cannot be hidden.
        if (!_disposed) _window.Hide();
    }

    private void FadeOut()
    {
        _timer.Stop();
        if (_disposed) return;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
        // The window hides at opacity 0, and that held value is cleared by the next ShowOver.
        fade.Completed += (_, _) => { if (!_disposed) _window.Hide(); };
        _window.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        // A closed window cannot be shown again, which is why the other methods check _disposed.
        _window.Close();
    }
}
