using Autodesk.Revit.UI;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using DalvaLia.Core;
using System.Windows.Threading;
using System.Threading;
using Point = System.Windows.Point;

namespace Tortabex
{
    /// <summary>
    /// Ribbon icon for "Manage tool licenses"
    /// with update badge when needed.
    /// </summary>
    public static class RibbonLicenseManagerIcon
    {
        private static UIControlledApplication _application;
        private static PushButton _button;
        private static BitmapSource _baseIcon;
        private static BitmapSource _badgedIcon;
        private const string BaseTooltip = "Manage tool licenses";

        private const string UpdateTooltipSuffix =
            "\n\nUpdate available — open to download the latest version.";

        private const string SupportTooltipSuffix =
            "\n\nYou have a new reply from Tortabex support.";

        private static int _startupCheckScheduled;

        private static bool _supportUnread;

        private static DispatcherTimer _supportTimer;

        /// <summary>
        /// Turn support unread badge on or off after a server check.
        /// </summary>
        /// <param name="on">Whether the red dot should be visible.</param>
        public static void SetSupportUnread(bool on)
        {
            _supportUnread = on;
            RibbonSupportIcon.SetUnread(on);
        }

        /// <summary>
        /// Attach after the ribbon button exists. The base icon is loaded once.
        /// </summary>
        /// <param name="application">Autodesk UI application owning the button.</param>
        /// <param name="button">Manage tool licenses ribbon button.</param>
        /// <param name="baseIcon">Original icon art before the badge is applied.</param>
        public static void Attach(
            UIControlledApplication application,
            PushButton button,
            BitmapSource baseIcon)
        {
            _application = application;
            _button = button;
            _baseIcon = baseIcon;
            _badgedIcon = null;
        }

        /// <summary>
        /// Run the hidden update probe in the background once at startup so the
        /// badge can appear without waiting for someone to press refresh.
        /// </summary>
        /// <param name="application">UI application owning the ribbon.</param>
        public static void ScheduleStartupUpdateCheck(UIControlledApplication application)
        {
            if (application == null)
                return;

            // Interlocked.Exchange lets only the first caller start the probe; later calls, even
            // from other threads, return without scheduling a second one.
            if (Interlocked.Exchange(ref _startupCheckScheduled, 1) == 1)
                return;

            _application = application;

            // Runs off the UI thread so startup does not wait on the probe; the discarded task
            // means nothing observes its completion.
            _ = Task.Run(async () =>
            {
                try
                {
                    await A.A.F().ConfigureAwait(false);
                }
                catch
                {
                }

                RefreshBadge();
            });
        }

        /// <summary>
        /// Update button art and tooltip to match whether an update is published.
        /// </summary>
        public static void RefreshBadge()
        {
            // Returns quietly until Attach has supplied the button and icon and an application is
            // set, so early calls are harmless.
            if (_button == null || _baseIcon == null || _application == null)
                return;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Ribbon images and tooltips are set on the WPF dispatcher thread; calls from the
            // background probe are posted there instead of run inline.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.InvokeAsync(ApplyBadgeState);
                return;
            }

            ApplyBadgeState();
        }

        private static void ApplyBadgeState()
        {
            if (_button == null || _baseIcon == null)
                return;

            // The update case takes precedence: when an update is published the badged icon and
            // update tooltip are shown, otherwise the base icon with the support suffix.
            var hasUpdate = A.A.n();
            var image = hasUpdate ? GetOrCreateBadgedIcon() : _baseIcon;

            _button.LargeImage = image;
            _button.ToolTip = hasUpdate
                ? BaseTooltip + UpdateTooltipSuffix
                : BaseTooltip + SupportTooltipSuffix;
        }

        /// <summary>
        /// Start a timer that checks the support inbox every 90 seconds and
        /// updates the unread badge; checks once right away. Safe to call repeatedly.
        /// </summary>
        public static void StartSupportUnreadPolling()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;

            _ = dispatcher.InvokeAsync(() =>
            {
                // The check runs on the dispatcher thread, so repeated calls see the existing
                // timer and never create a second one.
                if (_supportTimer != null)
                    return;

                // Background priority keeps ticks behind input and rendering work on the UI
                // thread.
                _supportTimer = new DispatcherTimer(DispatcherPriority.Background);
                _supportTimer.Interval = TimeSpan.FromSeconds(90);
                _supportTimer.Tick += async (_, __) => await TryApplySupportUnread();
                _supportTimer.Start();

                // Checks once immediately so the badge does not wait the first 90 seconds.
                _ = TryApplySupportUnread();
            });
        }

        private static async Task TryApplySupportUnread()
        {
            // Any failure, including a network error, leaves the previous unread state unchanged
            // until the next tick.
            try
            {
                var n = await TortabexCloudAuth.GetSupportUnreadAsync(Settings.Load())
                    .ConfigureAwait(false);
                SetSupportUnread(n > 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The badged bitmap is composed once and reused; Attach clears it so a new base icon gets
        /// a fresh badge.
        /// </summary>
        private static BitmapSource GetOrCreateBadgedIcon()
        {
            if (_badgedIcon != null)
                return _badgedIcon;

            _badgedIcon = ComposeWithUpdateBadge(_baseIcon);
            return _badgedIcon;
        }

        /// <summary>
        /// Paint a small red dot with a white outline in the top-right corner of the icon.
        /// </summary>
        internal static BitmapSource ComposeWithUpdateBadge(BitmapSource baseImage)
        {
            // Fixed 32x32 target at 96 DPI; the base image is scaled into that square regardless
            // of its own size.
            var target = new RenderTargetBitmap(
                32,
                32,
                96,
                96,
                PixelFormats.Pbgra32);

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawImage(baseImage, new Rect(0, 0, 32, 32));

                var fill = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                fill.Freeze();

                var outline = new Pen(Brushes.White, 1.2);
                outline.Freeze();

                // Centre (26, 6) with radius 5 puts the dot from x 21 to 31 and y 1 to 11, inside
                // the top-right corner of the 32-pixel square.
                context.DrawEllipse(fill, outline, new Point(26, 6), 5, 5);
            }

            target.Render(visual);
            // Freezing the bitmap makes it immutable, so it can be shared across threads and
            // reused on later refreshes.
            target.Freeze();
            return target;
        }
    }
}
