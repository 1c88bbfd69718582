using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PetCompanion.Wpf.Ui;

/// <summary>
/// Says what the control under a resting mouse is, in one of a tool window's own words: its
/// caption and its tooltip. The pointer has to rest for <see cref="Dwell"/> before anything is
/// said, and the same control is not described twice in a row.
/// </summary>
public sealed class HoverNarrator : IDisposable
{
    /// <summary>How long the pointer rests on a control before it is described.</summary>
    public static readonly TimeSpan Dwell = TimeSpan.FromMilliseconds(700);

    private readonly Window _window;
    private readonly Action<string, string> _narrate;
    private readonly DispatcherTimer _timer;
    private FrameworkElement? _pending;
    private string? _lastSaid;
    private bool _disposed;

    /// <param name="narrate">Called with a <c>hover:</c> key and the description.</param>
    public HoverNarrator(Window window, Action<string, string> narrate)
    {
        _window = window;
        _narrate = narrate;
        _timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = Dwell };
        _timer.Tick += OnDwell;
        _window.PreviewMouseMove += OnMouseMove;
        _window.MouseLeave += OnMouseLeave;
    }

    /// <summary>Off stops narration; the window stays watched so it can be turned back on.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// What an element is, in words: its caption, then its tooltip. An uncaptioned button is
    /// "A button." followed by its tooltip. Null for anything that is not a control a person
    /// would ask about.
    /// </summary>
    public static string? Describe(FrameworkElement element)
    {
        var tip = TextOf(element.ToolTip);
        var name = System.Windows.Automation.AutomationProperties.GetName(element);
        string? caption = element switch
        {
            ButtonBase button => TextOf(button.Content),
            HeaderedContentControl headered => TextOf(headered.Header),
            HeaderedItemsControl headered => TextOf(headered.Header),
            _ => null,
        };
        if (string.IsNullOrWhiteSpace(caption)) caption = string.IsNullOrWhiteSpace(name) ? null : name.Trim();

        if (element is ButtonBase)
        {
            if (caption is null) return tip is null ? "A button." : "A button. " + tip;
            return Join(caption, tip);
        }

        if (element is Control control && IsInput(control))
        {
            return caption is null && tip is null ? null : Join(caption ?? KindOf(control), tip);
        }

        // Any other element speaks only when its author gave it a tooltip.
        return tip is null ? null : Join(caption, tip);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnDwell;
        _window.PreviewMouseMove -= OnMouseMove;
        _window.MouseLeave -= OnMouseLeave;
        _pending = null;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_disposed || !Enabled) return;
        var target = Describable(e.OriginalSource as DependencyObject);
        if (ReferenceEquals(target, _pending)) return;
        // A new control restarts the rest, so a pointer crossing several says nothing.
        _pending = target;
        _timer.Stop();
        if (target is not null) _timer.Start();
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        _timer.Stop();
        _pending = null;
    }

    private void OnDwell(object? sender, EventArgs e)
    {
        _timer.Stop();
        if (_disposed || !Enabled || _pending is not { IsMouseOver: true } element) return;
        var text = Describe(element);
        if (text is null || text == _lastSaid) return;
        _lastSaid = text;
        _narrate("hover:" + text, text);
    }

    /// <summary>The nearest element at or above <paramref name="node"/> that has something to say.</summary>
    private FrameworkElement? Describable(DependencyObject? node)
    {
        while (node is not null && !ReferenceEquals(node, _window))
        {
            if (node is FrameworkElement element && element.IsVisible && Describe(element) is not null) return element;
            node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }

    private static bool IsInput(Control control) =>
        control is TextBox or PasswordBox or ComboBox or Slider or ListBox or RangeBase;

    private static string KindOf(Control control) => control switch
    {
        TextBox or PasswordBox => "A text box",
        ComboBox => "A drop-down list",
        Slider => "A slider",
        ListBox => "A list",
        _ => "A control",
    };

    private static string Join(string? caption, string? tip)
    {
        if (caption is null) return tip!;
        if (tip is null || string.Equals(caption, tip, StringComparison.OrdinalIgnoreCase)) return caption;
        return caption.TrimEnd('.', ':') + ". " + tip;
    }

    /// <summary>Text shown by a caption or tooltip: a plain string, a text block, or a tooltip holding either.</summary>
    private static string? TextOf(object? content)
    {
        var text = content switch
        {
            string s => s,
            TextBlock block => block.Text,
            AccessText access => access.Text,
            ToolTip tip => TextOf(tip.Content),
            ContentControl control => TextOf(control.Content),
            _ => null,
        };
        // Access-key underscores are markup, not words.
        text = text?.Replace("_", "").Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
