using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Tortabex;

namespace DalvaLia.UI;

/// <summary>Cycles a ribbon button's large (and optional small) image through the PNG frames of a
/// folder, sorted by file name. <see cref="Stop"/> stops the timer and resets to frame 0.</summary>
public sealed class AnimatedRibbonButton : IDisposable
{
    private readonly PushButton _button;
    private readonly BitmapSource[] _large;
    private readonly BitmapSource[] _small;
    private readonly DispatcherTimer _timer;
    private int _i;

    /// <param name="largeFramesFolder">PNG folder for the 48x48 large image (required; must contain frames).</param>
    /// <param name="smallFramesFolder">PNG folder for the 16x16 image (optional).</param>
    /// <param name="fps">Playback rate (default 12).</param>
    public AnimatedRibbonButton(PushButton button, string largeFramesFolder, string? smallFramesFolder = null, int fps = 12)
    {
        // The large frames are required. Throwing here means ApplyFrame never indexes an empty
        // array.
        _button = button ?? throw new ArgumentNullException(nameof(button));
        _large = LoadFolder(largeFramesFolder);
        if (_large.Length == 0)
        {
            throw new InvalidOperationException("No frame PNGs found in " + largeFramesFolder);
        }
        _small = string.IsNullOrEmpty(smallFramesFolder) ? null! : LoadFolder(smallFramesFolder);
        // The rate is clamped to at least 1 fps. At 12 fps each frame lasts about 83.3 ms, and 0
        // or a negative value gives one frame per 1000 ms.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = System.TimeSpan.FromMilliseconds(1000.0 / System.Math.Max(1, fps)) };
        _timer.Tick += OnTick;
        // Frame 0 shows before Start, so an idle button still has an image.
        ApplyFrame(0);
    }

    public bool IsRunning => _timer.IsEnabled;

    public void Start()
    {
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
    }

    public void Stop()
    {
        _timer.Stop();
        // The index is reset so the next Start advances from frame 0 to frame 1 and never resumes
        // mid-cycle.
        _i = 0;
        ApplyFrame(0);
    }

    public void Toggle()
    {
        if (IsRunning)
        {
            Stop();
        }
        else
        {
            Start();
        }
    }

    private void OnTick(object? sender, EventArgs e)
    {
        _i = (_i + 1) % _large.Length;
        ApplyFrame(_i);
    }

    private void ApplyFrame(int i)
    {
        _button.LargeImage = _large[i];
        if (_small is not null && _small.Length > 0)
        {
            // The small frames wrap on their own length, so the two folders can hold different
            // counts. With 24 large and 8 small frames, the small cycle plays three times per
            // large cycle.
            _button.Image = _small[i % _small.Length];
        }
    }

    private static BitmapSource[] LoadFolder(string folder)
    {
        if (string.IsNullOrEmpty(folder))
        {
            return System.Array.Empty<BitmapSource>();
        }
        // The ordinal sort puts "f10" before "f2", so frame names need equal-width numbers to play
        // in order.
        string[] files = PixyAssets.PngFiles(folder).OrderBy(f => f, System.StringComparer.OrdinalIgnoreCase).ToArray();
        var list = new List<BitmapSource>(files.Length);
        foreach (string file in files)
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad; // decode now, no file lock held open
            img.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            using (var src = PixyAssets.OpenRead(file))
            {
                img.StreamSource = src;
                img.EndInit();
                img.Freeze();
                list.Add(img);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// This only stops and unhooks the timer. The button keeps whatever frame it last showed.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
