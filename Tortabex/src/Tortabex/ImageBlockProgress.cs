using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Tortabex;

/// <summary>
/// Small progress window Image to Blocks shows over its window while it builds blocks on Revit's
/// thread; each update repaints it before the work goes on. Closed on Dispose.
/// </summary>
internal sealed class ImageBlockProgress : IDisposable
{
    private readonly Window _window;
    private readonly TextBlock _text;
    private readonly ProgressBar _bar;

    internal ImageBlockProgress(IntPtr owner)
    {
        _text = new TextBlock { Margin = new Thickness(0, 0, 0, 8) };
        _bar = new ProgressBar { Height = 14, Minimum = 0 };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(_text);
        panel.Children.Add(_bar);
        _window = new Window
        {
            Title = "Image to Blocks",
            Content = panel,
            Width = 360,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner == IntPtr.Zero ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        if (owner != IntPtr.Zero) new WindowInteropHelper(_window).Owner = owner;
        _window.Show();
    }

    internal void Update(string text, int done, int total)
    {
        _text.Text = $"{text} ({done} / {total})";
        _bar.Maximum = Math.Max(1, total);
        _bar.Value = Math.Min(done, total);
        // Lets the window repaint while the caller keeps Revit's thread busy.
        _window.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
    }

    public void Dispose() => _window.Close();
}
