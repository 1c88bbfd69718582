/*
 * Shows the signed-in account's pixel balance as a clickable chip, coloured by how much of the
 * allowance is left. When the chip loads, it subscribes to a static usage-changed event and to its
 * owner window's Activated event. Clicks, Enter or Space, and both events all lead to Load, which
 * bumps a generation counter and cancels the previous request before awaiting the balance. A
 * returned balance is used only if its token is uncancelled, its generation is still current, and
 * the saved settings still name the same account and publish token. Unloading unsubscribes and
 * cancels any pending request.
 */
using DalvaLia.Core;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DalvaLia.UI;

public sealed class PixelBalanceChip : UserControl
{
    private static readonly Brush Accent = Frozen("#E63B8B");
    private static readonly Brush Navy = Frozen("#16223F");
    private static readonly Brush Muted = Frozen("#6F7991");
    private static readonly Brush Surface = Frozen("#FBFAFD");
    private static readonly Brush Line = Frozen("#E5E2EF");
    private static readonly Brush GaugeGreen = Frozen("#2F8F4E");
    private static readonly Brush GaugeAmber = Frozen("#C48A1C");

    /// <summary>
    /// Static, so every loaded chip in every window subscribes, and one NotifyUsageChanged call
    /// refreshes them all.
    /// </summary>
    private static event Action? UsageChanged;

    public static void NotifyUsageChanged()
    {
        // Calls each subscriber in turn rather than making one multicast call, because a multicast
        // call would stop at the first handler that throws.
        Action? handlers = UsageChanged;
        if (handlers is null)
        {
            return;
        }
        foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
        {
            try
            {
                handler();
            }
            catch
            {
                // Other chips must still hear the update.
            }
        }
    }

    private readonly TextBlock _value;
    private readonly Border _chrome;
    private Window? _owner;
    private CancellationTokenSource? _request;
    /// <summary>
    /// Incremented by every Load and by Unloaded; a fetch that has resumed compares its captured
    /// value with this one to learn whether a newer request or an unload has replaced it.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set when each Load starts; OnActivated reads it to skip a reload within five seconds for the
    /// same signed-in account.
    /// </summary>
    private DateTime _lastRefresh = DateTime.MinValue;
    private string? _accountEmail;
    private Func<string?>? _costHint;

    /// <summary>
    /// Switches to the compact look for a window title bar (11pt text, narrower padding). The cost
    /// hint is called again each time the tooltip is rebuilt, so it always reflects the current
    /// value.
    /// </summary>
    public void AttachToTitleBar(Window window, Func<string?>? costHint = null)
    {
        _costHint = costHint;
        _value.FontSize = 11;
        _chrome.Padding = new Thickness(9, 2, 9, 2);
        Margin = new Thickness(0, 0, 8, 0);
        VerticalAlignment = VerticalAlignment.Center;
        Tortabex.PixyWindowChrome.AddTitleAccessory(window, this);
    }

    private string _balanceHint = "Your PIXY balance - click to refresh.";

    public PixelBalanceChip()
    {
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        Visibility = Visibility.Visible;

        _value = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Navy,
            VerticalAlignment = VerticalAlignment.Center,
            Text = "Refreshing..."
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(BuildIcon());
        row.Children.Add(_value);
        _chrome = new Border
        {
            Background = Surface,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 5, 12, 5),
            Child = row
        };
        Content = _chrome;
        Cursor = System.Windows.Input.Cursors.Hand;
        AutomationProperties.SetName(this, "Refresh pixel balance");
        Focusable = true;
        // Handling both the press and the release keeps the click from reaching the title bar
        // underneath; the refresh runs on release.
        MouseLeftButtonDown += (_, e) => { Focus(); e.Handled = true; };
        MouseLeftButtonUp += (_, e) => { e.Handled = true; RefreshFromAccount(); };
        KeyDown += (_, e) =>
        {
            if (e.Key is not (System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space))
            {
                return;
            }
            e.Handled = true;
            RefreshFromAccount();
        };
        // Rebuilding the tooltip as it opens picks up the latest cost hint.
        ToolTipOpening += (_, __) => UpdateTooltip();
        Loaded += (_, __) =>
        {
            // Removing the handler before adding it leaves exactly one subscription if Loaded
            // fires twice without Unloaded in between.
            UsageChanged -= OnUsageChanged;
            UsageChanged += OnUsageChanged;
            _owner = Window.GetWindow(this);
            if (_owner is not null)
            {
                _owner.Activated += OnActivated;
            }
            RefreshFromAccount();
        };
        Unloaded += (_, __) =>
        {
            UsageChanged -= OnUsageChanged;
            if (_owner is not null)
            {
                _owner.Activated -= OnActivated;
            }
            _owner = null;
            // Bumping the generation makes any fetch still in flight drop its result when it
            // resumes.
            _generation++;
            _request?.Cancel();
            _request?.Dispose();
            _request = null;
        };
    }

    /// <summary>
    /// Example: activating the window 3 seconds after a refresh for the same email does nothing.
    /// After 6 seconds, with a different email, or when signed out, it reloads.
    /// </summary>
    private void OnActivated(object? sender, EventArgs args)
    {
        try
        {
            Settings settings = Settings.Load();
            if (PixyCloudAuth.IsSignedIn(settings)
                && string.Equals(settings.CloudEmail, _accountEmail, StringComparison.OrdinalIgnoreCase)
                && DateTime.UtcNow - _lastRefresh <= TimeSpan.FromSeconds(5))
            {
                return;
            }
            Load(settings);
        }
        catch
        {
            ShowUnavailable();
        }
    }

    private void OnUsageChanged()
    {
        // BeginInvoke queues the refresh on this chip's dispatcher, so the notifier does not need
        // to be on the UI thread. The IsLoaded check drops refreshes for a chip that was unloaded
        // in the meantime.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsLoaded)
            {
                RefreshFromAccount();
            }
        }));
    }

    private void RefreshFromAccount()
    {
        try
        {
            Load(Settings.Load());
        }
        catch
        {
            ShowUnavailable();
        }
    }

    private static UIElement BuildIcon()
    {
        // A 10x10 accent square with a 4x4 surface-coloured square centred on top.
        var square = new System.Windows.Shapes.Rectangle
        {
            Width = 10,
            Height = 10,
            Fill = Accent,
            RadiusX = 2,
            RadiusY = 2,
            SnapsToDevicePixels = true
        };
        var mark = new System.Windows.Shapes.Rectangle
        {
            Width = 4,
            Height = 4,
            Fill = Surface,
            RadiusX = 1,
            RadiusY = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        };
        var layers = new Grid { Width = 10, Height = 10, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
        layers.Children.Add(square);
        layers.Children.Add(mark);
        return layers;
    }

    /// <summary>
    /// Because the method is async void, no exception can reach the caller, so this catch is the
    /// only handler. It shows the unavailable state only if no newer Load has started since.
    /// </summary>
    public async void Load(Settings settings)
    {
        int generation = ++_generation;
        _request?.Cancel();
        _request?.Dispose();
        _request = new CancellationTokenSource();
        _lastRefresh = DateTime.UtcNow;
        // Recorded even when signed out, because OnActivated compares the current email with it.
        _accountEmail = settings?.CloudEmail;
        try
        {
            if (settings is null || !PixyCloudAuth.IsSignedIn(settings))
            {
                _value.Text = "Not signed in";
                _value.Foreground = Muted;
                _balanceHint = "Sign in in Settings to see your PIXY balance.";
                UpdateTooltip();
                return;
            }
            _value.Text = "Refreshing...";
            _balanceHint = "Refreshing your balance...";
            UpdateTooltip();
            await ShowBalanceAsync(settings, generation, _request.Token);
        }
        catch
        {
            if (generation == _generation)
            {
                ShowUnavailable();
            }
        }
    }

    private async Task ShowBalanceAsync(Settings settings, int generation, CancellationToken cancel)
    {
        PixyCloudAuth.PixelBalance? balance = await PixyCloudAuth.GetPixelsAsync(settings, cancel);
        // A logout or account switch can start while the old signed-in request is waiting.
        // The request token is the primary guard; the generation is a second guard after the
        // continuation resumes on the Revit UI thread.
        if (cancel.IsCancellationRequested || generation != _generation)
        {
            return;
        }
        Settings current = Settings.Load();
        // Reject a token switch or logout even if another chip starts refreshing first.
        if (!PixyCloudAuth.IsSignedIn(current)
            || !string.Equals(current.CloudEmail, settings.CloudEmail, StringComparison.OrdinalIgnoreCase)
            || current.EffectivePublishToken != settings.EffectivePublishToken)
        {
            ShowUnavailable();
            return;
        }
        // The deletion notice is checked before the balance is shown; a null balance yields no
        // date and is skipped.
        if (balance?.DataDeleteAt is DateTime deletion)
        {
            CloudDataNoticeWindow.MaybeShow(deletion, settings);
        }
        if (balance is null)
        {
            ShowUnavailable();
            return;
        }
        _value.Text = $"{balance.Balance:N0} pixels";
        // Example: with an allowance of 1000, the threshold is max(50, 100) = 100, so a balance of
        // 100 counts as low. With an allowance of 200, the threshold is 50. An allowance of 0 is
        // never low.
        bool low = balance.Allowance > 0 && balance.Balance <= Math.Max(50, balance.Allowance / 10);
        // Clamped to 0..1; an allowance of zero or less gives 0, which selects the accent colour.
        double balanceFraction = balance.Allowance <= 0
            ? 0
            : Math.Max(0, Math.Min(1, (double)balance.Balance / balance.Allowance));
        // The bounds are strict: 450/1000 = 0.45 gives green, 0.25 gives amber, and exactly 0.1
        // gives accent.
        Brush fill = balanceFraction > 0.6 ? Navy
            : balanceFraction > 0.3 ? GaugeGreen
            : balanceFraction > 0.1 ? GaugeAmber : Accent;
        _value.Foreground = fill;
        _chrome.BorderBrush = low ? Accent : Line;
        // The renewal date is converted to local time and printed as a short date.
        string renewal = balance.RenewsAt is { } renews
            ? $" Renews: {renews.ToLocalTime():d}"
            : string.Empty;
        _balanceHint = $"{balance.Balance:N0} remaining. Used: {balance.Used:N0}." + renewal
            + (balance.Topup > 0 ? $" Top-up balance: {balance.Topup:N0}." : string.Empty)
            + (low ? " Running low - consider topping up." : string.Empty);
        UpdateTooltip();
        Visibility = Visibility.Visible;
    }

    private void ShowUnavailable()
    {
        _value.Text = "Signed in (balance unavailable)";
        _value.Foreground = Muted;
        _chrome.BorderBrush = Line;
        _balanceHint = "Could not reach the PIXY server. Click to retry.";
        UpdateTooltip();
        Visibility = Visibility.Visible;
    }

    private void UpdateTooltip()
    {
        string? cost = null;
        try { cost = _costHint?.Invoke(); } catch { /* hint is advisory; never block the tooltip */ }
        // The cost line appears only when the hint returns non-blank text.
        ToolTip = _balanceHint + (string.IsNullOrWhiteSpace(cost) ? string.Empty : $"\nThis upload: {cost}") + "\nOpen Settings for the priced explanation.";
    }

    private static Brush Frozen(string hex)
    {
        // A frozen brush cannot be changed and can be shared by all chips, which suits these
        // static fields.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
