/*
 * Speeds up Revit startup by giving ribbon buttons cached grey placeholder bitmaps first and
 * swapping in real images later. Callers queue one factory per button and image slot into a shared
 * static list. ScheduleIconLoad then subscribes a one-shot Idling handler. The handler drains the
 * list, assigns each bitmap, runs its callback and finally runs the continuation. Entries must be
 * queued before that first Idling fires, because scheduling happens only once per process.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Tortabex;

/// <summary>
/// Ускоряет старт Revit: панель вкладки создаётся с плейсхолдерами иконок сразу,
/// реальная загрузка PNG откладывается на <see cref="UIControlledApplication.Idling"/>.
/// </summary>
public static class RibbonDeferredStartup
{
    /// <summary>
    /// One deferred image swap: the target button, which image slot to set, the bitmap factory and
    /// an optional callback.
    /// </summary>
    private sealed class PendingIcon
    {
        public PushButton Button { get; init; } = null!;
        public bool Large { get; init; }
        public Func<BitmapSource> Factory { get; init; } = null!;
        public Action<BitmapSource>? OnLoaded { get; init; }
    }

    private static readonly List<PendingIcon> _pending = new();
    private static BitmapSource? _placeholderLarge;
    private static BitmapSource? _placeholderSmall;
    /// <summary>
    /// Set once and never cleared, so every call after the first does nothing.
    /// </summary>
    private static bool _scheduled;

    /// <summary>
    /// Built on first call and then reused: a solid opaque 32×32 square with RGB 210 in each
    /// channel.
    /// </summary>
    public static BitmapSource PlaceholderLarge() =>
        _placeholderLarge ??= CreateGdiPlaceholder(32, 210, 210, 210);

    public static BitmapSource PlaceholderSmall() =>
        _placeholderSmall ??= CreateGdiPlaceholder(16, 210, 210, 210);

    public static void QueueLarge(PushButton button, Func<BitmapSource> factory, Action<BitmapSource>? onLoaded = null)
    {
        // Entries with a null button or factory are silently dropped.
        if (button == null || factory == null)
            return;

        _pending.Add(new PendingIcon { Button = button, Large = true, Factory = factory, OnLoaded = onLoaded });
    }

    public static void QueueSmall(PushButton button, Func<BitmapSource> factory, Action<BitmapSource>? onLoaded = null)
    {
        if (button == null || factory == null)
            return;

        _pending.Add(new PendingIcon { Button = button, Large = false, Factory = factory, OnLoaded = onLoaded });
    }

    /// <summary>Одноразовый Idling: подставить PNG и вызвать продолжение.</summary>
    public static void ScheduleIconLoad(UIControlledApplication application, System.Action? afterIconsLoaded = null)
    {
        if (application == null || _scheduled)
            return;

        _scheduled = true;
        // Declared as null first so the lambda can refer to itself when unsubscribing.
        EventHandler<IdlingEventArgs>? handler = null;
        handler = (_, _) =>
        {
            try
            {
                // Unsubscribing first keeps the handler to a single run even if later work throws.
                application.Idling -= handler;
            }
            catch
            {
                // ignored
            }

            // Iterates over a copy, so a callback that queues more entries does not change the
            // list being enumerated.
            var batch = _pending.ToArray();
            _pending.Clear();
            foreach (var item in batch)
            {
                // The per-item catch keeps one failing factory from stopping the rest.
                try
                {
                    var bmp = item.Factory?.Invoke();
                    // On a null bitmap the button keeps its placeholder and OnLoaded is skipped.
                    if (bmp == null || item.Button == null)
                        continue;

                    if (item.Large)
                        item.Button.LargeImage = bmp;
                    else
                        item.Button.Image = bmp;

                    item.OnLoaded?.Invoke(bmp);
                }
                catch
                {
                    // ignored
                }
            }

            try
            {
                // Runs only after every queued icon has been attempted.
                afterIconsLoaded?.Invoke();
            }
            catch
            {
                // ignored
            }
        };

        application.Idling += handler;
    }

    private static BitmapSource CreateGdiPlaceholder(int size, byte r, byte g, byte b)
    {
        // Stride is 4 bytes per Bgra32 pixel; for example size 32 gives 128 bytes per row and 4096
        // bytes in all.
        int s = size * 4;
        var pixels = new byte[s * size];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Bytes go in blue, green, red, alpha order to match Bgra32, and alpha 255 makes the
            // pixel opaque.
            pixels[i] = b;
            pixels[i + 1] = g;
            pixels[i + 2] = r;
            pixels[i + 3] = 255;
        }

        var bmp = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, s);
        // Freezing makes the bitmap read-only, so the cached instance can be shared by many
        // buttons.
        bmp.Freeze();
        return bmp;
    }
}
