/*
 * Shows a 3x3 grid of still renders, made from a baseline design and eight generated variations,
 * and lets the user pick one to pass to the apply callback. Run builds the variant list and resets
 * the tiles, then CaptureNext captures one tile at a time inside the Revit context. Each capture
 * is posted back to the dispatcher, which starts the render on a worker thread and queues the next
 * capture, so captures run in order while renders can overlap. Show places each finished image or
 * error into its tile. A shared generation counter is raised by every new batch and by closing the
 * window, and any callback from an older batch is dropped. VariantRenderer does the same capture
 * and render for a single options value per call and returns it as a task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PetCompanion.Wpf;
using PixyToolExplore;

namespace Tortabex.Animation
{
    /// <summary>A tool's options editor: a window of nine still renders. The first tile is
    /// the baseline design; the rest are seeded variations. Click a tile to select it, use it
    /// or push another 8 from it as a baseline; the back button restores the design the
    /// window opened with. Nothing is written until a design is used.</summary>
    internal sealed class VariantsWindow<T> : Window
    {
        /// <summary>
        /// Count is the number of tiles in the 3x3 grid and Thumb is the pixel edge of both the
        /// displayed image and the rendered bitmap, so one render is 216x216.
        /// </summary>
        private const int Count = 9, Thumb = 216;
        private readonly string _title;
        /// <summary>
        /// Called with the baseline options, the shared Random and the tile index (1 to 8); it may
        /// return null, and the label it returns is used to reject duplicates.
        /// </summary>
        private readonly Func<T, Random, int, DesignVariant<T>> _vary;
        private readonly Func<T, IAnimationSource> _source;
        private readonly Action<T> _apply;
        private readonly T _original;
        /// <summary>
        /// Holds one entry per tile once Run has finished, with index 0 being the baseline; it is
        /// empty until the first Run, so tile clicks do nothing before Loaded fires.
        /// </summary>
        private readonly List<DesignVariant<T>> _variants = new();
        private readonly Border[] _tiles = new Border[Count];
        private readonly System.Windows.Controls.Image[] _images = new System.Windows.Controls.Image[Count];
        private readonly TextBlock[] _labels = new TextBlock[Count];
        private readonly TextBlock[] _states = new TextBlock[Count];
        private TextBlock _status;
        private Button _use, _more;
        /// <summary>
        /// _token is the batch generation: every callback captures it and quits if it no longer
        /// matches, so stale renders cannot land in the tiles of a newer batch.
        /// </summary>
        private int _selected = -1, _token;
        /// <summary>
        /// Only Show increments it and only Run resets it, so it reaches Count after all nine tiles
        /// report an image or an error.
        /// </summary>
        private int _done; // tiles finished in the current batch
        /// <summary>
        /// Used when the active view is not a usable 3D view; otherwise overwritten on the first
        /// capture.
        /// </summary>
        private Vec3 _forward = new(-1, 1, -1), _up = Vec3.UnitZ; // the Revit view it opened on
        /// <summary>
        /// Makes the camera read happen once per window, so later batches reuse the same view
        /// direction even if the user changes views.
        /// </summary>
        private bool _cameraRead;
        private readonly Random _rng = new();

        public VariantsWindow(string title, T current, Func<T, Random, int, DesignVariant<T>> vary,
            Func<T, IAnimationSource> source, Action<T> apply)
        {
            _title = title; _original = current; _vary = vary; _source = source; _apply = apply;
            Title = "Pixy variations"; SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen; ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize; Background = PixyStyles.BackgroundBrush;
            BuildUi();
            // Raising the token on close makes every pending capture or render callback return
            // without touching the closed window.
            Closed += (_, _) => _token++;
            // The first batch starts only after the window has loaded, so the tiles exist before
            // any capture is queued.
            Loaded += (_, _) => Run(_original, "Current design");
        }

        private void BuildUi()
        {
            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(new TextBlock
            {
                Text = "Pixy variations", FontSize = 18, FontWeight = FontWeights.Bold,
                Foreground = PixyStyles.PrimaryBlueBrush, HorizontalAlignment = HorizontalAlignment.Center
            });
            root.Children.Add(new TextBlock
            {
                Text = _title + ": click one, then Regenerate for new ones.", FontSize = 11,
                Foreground = PixyStyles.TextSecondaryBrush, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });

            var grid = new UniformGrid { Rows = 3, Columns = 3 };
            for (var i = 0; i < Count; i++)
            {
                // Copies the loop variable so each click handler keeps its own tile index.
                var index = i;
                _images[i] = new System.Windows.Controls.Image
                {
                    Width = Thumb, Height = Thumb, Stretch = Stretch.Uniform
                };
                RenderOptions.SetBitmapScalingMode(_images[i], BitmapScalingMode.HighQuality);
                _states[i] = new TextBlock
                {
                    Text = "Waiting...", FontSize = 11, Foreground = PixyStyles.TextSecondaryBrush,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(12)
                };
                var pane = new Grid { Width = Thumb, Height = Thumb, Background = Brushes.White };
                pane.Children.Add(_images[i]);
                pane.Children.Add(_states[i]);
                var stack = new StackPanel();
                stack.Children.Add(pane);
                _labels[i] = new TextBlock
                {
                    FontSize = 11, Foreground = PixyStyles.TextPrimaryBrush, TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(4, 4, 4, 2), Width = Thumb - 8
                };
                stack.Children.Add(_labels[i]);
                var tile = new Border
                {
                    Child = stack, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.Transparent, Background = PixyStyles.CardBackgroundBrush,
                    Margin = new Thickness(4), Padding = new Thickness(4), Cursor = Cursors.Hand
                };
                // A plain click only selects the tile; the double-click case below also applies
                // the design.
                tile.MouseLeftButtonUp += (_, _) => Select(index);
                // On the second press of a double-click the tile is selected and used at once,
                // which closes the window if the apply succeeds.
                tile.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) { Select(index); UseSelected(); } };
                _tiles[i] = tile; grid.Children.Add(tile);
            }
            root.Children.Add(grid);

            _status = new TextBlock
            {
                FontSize = 11, Foreground = PixyStyles.TextSecondaryBrush, Margin = new Thickness(4, 8, 4, 8),
                TextWrapping = TextWrapping.Wrap
            };
            root.Children.Add(_status);

            var row = new Grid();
            // Five columns: two equal buttons and a wider main button in a 1 : 1 : 1.3 star ratio,
            // separated by 8-pixel gaps.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            var original = PixyStyles.CreateSecondaryButton("Back to design", false); original.Height = 34;
            original.ToolTip = "Reset the selection back to the design this window opened with, and show the 8 seeded variations again.";
            original.Click += (_, _) => Run(_original, "Current design");
            row.Children.Add(original);
            _more = PixyStyles.CreateSecondaryButton("Push another 8", false); _more.Height = 34; _more.IsEnabled = false;
            _more.ToolTip = "Use your selected design as the baseline for 8 new variations.";
            // The selected variant becomes the new baseline, so its options fill tile 0 and the
            // eight new variations are derived from it.
            _more.Click += (_, _) => { if (_selected >= 0 && _selected < _variants.Count) Run(_variants[_selected].Options, "From " + _variants[_selected].Label); };
            Grid.SetColumn(_more, 2); row.Children.Add(_more);
            _use = PixyStyles.CreateStyledButton("Use this design", true, 34, 13); _use.IsEnabled = false;
            _use.ToolTip = "Save the selected design and close.";
            _use.Click += (_, _) => UseSelected();
            Grid.SetColumn(_use, 4); row.Children.Add(_use);
            root.Children.Add(row);

            Content = new Border { Child = root, Background = PixyStyles.BackgroundBrush };
        }

        private void Select(int i)
        {
            // Out-of-range indices are ignored, and selecting enables both buttons, which Run
            // disables again for each new batch.
            if (i < 0 || i >= _variants.Count)
                return;
            _selected = i;
            for (var k = 0; k < Count; k++)
                _tiles[k].BorderBrush = k == i ? PixyStyles.PrimaryBlueBrush : Brushes.Transparent;
            _use.IsEnabled = true; _more.IsEnabled = true;
        }

        private void UseSelected()
        {
            if (_selected < 0 || _selected >= _variants.Count)
                return;
            // If the apply callback throws, the window stays open and the message is shown in the
            // status line instead.
            try { _apply(_variants[_selected].Options); Close(); }
            catch (Exception ex) { _status.Text = "Could not use that design: " + ex.Message; }
        }

        private void Run(T baseOptions, string firstLabel)
        {
            // Bumping the token first invalidates every capture and render still running from the
            // previous batch.
            var token = ++_token;
            _variants.Clear();
            _variants.Add(new DesignVariant<T>(firstLabel, baseOptions));
            // Seeding the set with the baseline label keeps generated variants from sharing the
            // first tile's label.
            var seen = new HashSet<string> { firstLabel };
            for (var i = 1; i < Count; i++)
            {
                DesignVariant<T> made = null;
                // Up to six tries per tile to get a non-null variant with a new label; the loop
                // stops at the first one that passes.
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    made = _vary(baseOptions, _rng, i);
                    if (made != null && seen.Add(made.Label))
                        break;
                }
                // If all six tries fail, the last result is kept even when its label repeats; only
                // a null result falls back to a copy of the baseline.
                _variants.Add(made ?? new DesignVariant<T>(firstLabel, baseOptions));
            }

            // Clears the selection and progress so the buttons stay disabled until the user picks
            // from the new batch.
            _selected = -1; _done = 0; _use.IsEnabled = false; _more.IsEnabled = false;
            for (var i = 0; i < Count; i++)
            {
                _tiles[i].BorderBrush = Brushes.Transparent; _tiles[i].Opacity = 1.0;
                _images[i].Source = null; _states[i].Text = "Waiting..."; _labels[i].Text = _variants[i].Label;
                _labels[i].ToolTip = _variants[i].Label;
            }
            _status.Text = "Rendering the nine looks from the same Revit view...";
            CaptureNext(0, token);
        }

        /// <summary>Captures the tiles one at a time on the Revit thread; each tile then
        /// renders on a worker thread and appears as it finishes.</summary>
        private void CaptureNext(int i, int token)
        {
            // Stops the chain when a newer batch has started or all nine tiles have been queued.
            if (token != _token || i >= Count)
                return;
            _states[i].Text = "Rendering...";
            var queued = ToolManager.RunInRevitContext(application =>
            {
                Func<AnimationCaptureResult> build = null;
                string error = null;
                try
                {
                    var document = application.ActiveUIDocument?.Document
                        ?? throw new InvalidOperationException("Open a project to capture tiles from.");
                    // The flag is set before the view is read, so even if reading the orientation
                    // throws, it is not tried again.
                    if (!_cameraRead)
                    {
                        _cameraRead = true;
                        if (document.ActiveView is Autodesk.Revit.DB.View3D active && !active.IsTemplate)
                        {
                            var orientation = active.GetOrientation();
                            _forward = new Vec3(orientation.ForwardDirection.X, orientation.ForwardDirection.Y, orientation.ForwardDirection.Z);
                            _up = new Vec3(orientation.UpDirection.X, orientation.UpDirection.Y, orientation.UpDirection.Z);
                        }
                    }
                    var limits = new AnimationCaptureLimits { TriangleBudget = 600000, AnimatedTriangleBudget = 600000 };
                    var source = _source(_variants[i].Options);
                    // A staged source returns a builder from its snapshot that is called later on
                    // the worker thread; any other source is fully captured here and wrapped in a
                    // function that returns the result.
                    if (source is IStagedAnimationSource staged)
                    {
                        build = staged.Snapshot(document, limits);
                    }
                    else
                    {
                        var now = source.Capture(document, limits);
                        build = () => now;
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                // The camera vectors are read into locals so the render uses the values in place
                // at this capture.
                var f3 = _forward;
                var up3 = _up;
                // The Revit callback posts back to the window's dispatcher, because the tiles and
                // the next capture must be handled on the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (token != _token)
                        return;
                    if (error != null)
                    {
                        Show(i, token, null, error);
                    }
                    else
                    {
                        // The tile renders on a worker thread from the captured scene.
                        Task.Run(() => Render(build, f3, up3))
                            .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                                Show(i, token, t.IsFaulted ? null : t.Result,
                                    t.IsFaulted ? t.Exception?.GetBaseException().Message : null))));
                    }
                    // The next capture is queued only after this one has been handed off, which
                    // keeps the Revit-side work strictly in tile order.
                    CaptureNext(i + 1, token);
                }));
            });
            // When the request cannot be queued the tile shows an error, and no later tile is
            // queued from this call.
            if (!queued)
                Show(i, token, null, "Revit is busy - cannot capture now.");
        }

        private static byte[] Render(
            Func<AnimationCaptureResult> build, Vec3 forward, Vec3 up)
        {
            // Runs the captured builder on the worker thread; for a staged source the heavy work
            // happens here rather than in Revit.
            var captured = build();
            var scene = captured?.Scene ?? throw new InvalidOperationException(
                "The tile captured to nothing - pick a valid tile.");
            // Lays out the scene with default playback settings so that frame 0 can be evaluated
            // as a still.
            var layout = scene.SetDefinition(
                new AnimationDefinition(new PlaybackSettings(), null));
            // A scene with no static part or with empty bounds cannot be framed, so it throws, and
            // the tile shows the message.
            if (layout.Static == null || !layout.Static.HasBounds)
                throw new InvalidOperationException(
                    "The tile captured to nothing - pick a valid tile.");
            using var renderer = new SoftwareFrameRenderer(
                DesignVariants.Fit(layout.Static, forward, up, Thumb), Thumb, Thumb, 2, true);
            renderer.Attach(scene, layout);
            var buffer = AnimationScene.CreateFrameBuffer(layout);
            AnimationScene.EvaluateFrame(scene, layout, 0, buffer);
            renderer.Present(buffer);
            // The pixels are copied out before the using block disposes the renderer.
            return (byte[])renderer.Image.Clone();
        }

        private void Show(int i, int token, byte[] image, string error)
        {
            // Results from an older batch are discarded here, so they also do not count toward
            // _done.
            if (token != _token)
                return;
            if (image != null)
            {
                // The bytes are read as 32-bit BGR rows of Thumb * 4 = 864 bytes, so 216 rows need
                // 186,624 bytes; freezing lets the bitmap be shared across threads.
                var bitmap = BitmapSource.Create(Thumb, Thumb, 96, 96, PixelFormats.Bgr32, null, image, Thumb * 4);
                bitmap.Freeze(); _images[i].Source = bitmap; _states[i].Text = "";
            }
            else
            {
                // A failed tile is dimmed and shows the error; Run later sets its opacity back to
                // full.
                _states[i].Text = error ?? "Unavailable for these options."; _tiles[i].Opacity = 0.75;
            }
            _done++;
            // Example: after the fourth tile reports, the status reads "Rendering... 4 of 9";
            // after the ninth it asks the user to pick.
            _status.Text = _done >= Count ? "Pick a look, then Use this design." : $"Rendering... {_done} of {Count}";
        }
    }

    /// <summary>Renders design variants for the PixyToolExplore gallery, one still per
    /// card from the active 3D view's camera.</summary>
    internal sealed class VariantRenderer<T> : IRenderer
    {
        private const int Size = 216;
        private readonly T _current;
        private readonly Func<T, Random, int, DesignVariant<T>> _vary;
        private readonly Func<T, IAnimationSource> _source;
        private readonly Action<T> _apply;
        private readonly Func<T> _read;

        public VariantRenderer(T current, Func<T, Random, int, DesignVariant<T>> vary,
            Func<T, IAnimationSource> source, Action<T> apply, Func<T> read)
        {
            _current = current; _vary = vary; _source = source; _apply = apply; _read = read;
        }

        public object Read()
        {
            // Without a reader the constructor's options are returned; a reader that throws yields
            // null.
            if (_read == null)
                return _current;
            try { return _read(); }
            catch { return null; }
        }

        public List<(string Label, object Options)> Ideas(object baseOptions, int count, Random rng)
        {
            // Options of another type fall back to the constructor's options as the baseline.
            var b = baseOptions is T t ? t : _current;
            var list = new List<(string, object)>();
            // Unlike Run, the set starts empty and a slot whose six tries all fail is skipped, so
            // the list can hold fewer than count entries.
            var seen = new HashSet<string>();
            for (var i = 1; i <= count; i++)
            {
                DesignVariant<T> made = null;
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    var try_ = _vary(b, rng, i);
                    if (try_ != null && seen.Add(try_.Label))
                    {
                        made = try_;
                        break;
                    }
                }
                if (made != null)
                    list.Add((made.Label, made.Options));
            }
            return list;
        }

        public Task<ImageSource> RenderAsync(object options)
        {
            var done = new TaskCompletionSource<ImageSource>();
            // Options of the wrong type complete at once with a null image rather than a fault.
            if (!(options is T o))
            {
                done.SetResult(null);
                return done.Task;
            }
            // Takes the calling thread's dispatcher, so the result is posted back to the thread
            // that called this method.
            var ui = Dispatcher.CurrentDispatcher;
            var queued = ToolManager.RunInRevitContext(application =>
            {
                Func<AnimationCaptureResult> build = null;
                // Fallback camera used unless the active view is a non-template 3D view.
                var f = new Vec3(-1, 1, -1);
                var up = Vec3.UnitZ;
                try
                {
                    var document = application.ActiveUIDocument?.Document;
                    if (document != null)
                    {
                        if (document.ActiveView is Autodesk.Revit.DB.View3D active && !active.IsTemplate)
                        {
                            var orientation = active.GetOrientation();
                            f = new Vec3(orientation.ForwardDirection.X, orientation.ForwardDirection.Y, orientation.ForwardDirection.Z);
                            up = new Vec3(orientation.UpDirection.X, orientation.UpDirection.Y, orientation.UpDirection.Z);
                        }
                        var limits = new AnimationCaptureLimits { TriangleBudget = 600000, AnimatedTriangleBudget = 600000 };
                        var source = _source(o);
                        if (source is IStagedAnimationSource staged)
                        {
                            build = staged.Snapshot(document, limits);
                        }
                        else
                        {
                            var now = source.Capture(document, limits);
                            build = () => now;
                        }
                    }
                }
                catch
                {
                    // Any capture failure is turned into a null builder, which completes the task
                    // with null.
                    build = null;
                }
                ui.BeginInvoke(new Action(() =>
                {
                    if (build == null)
                    {
                        done.TrySetResult(null);
                        return;
                    }
                    // Renders on a worker thread; a faulted render also completes with null, so
                    // callers see null rather than an exception.
                    Task.Run(() => DesignVariants.RenderImage(build, f, up, Size))
                        .ContinueWith(t => ui.BeginInvoke(new Action(() =>
                            done.TrySetResult(t.IsFaulted ? null : t.Result))));
                }));
            });
            // If Revit cannot take the request, the task completes with null at once.
            if (!queued)
                done.TrySetResult(null);
            return done.Task;
        }

        public void Apply(object options)
        {
            // Options of any other type are ignored silently.
            if (options is T o)
                _apply(o);
        }
    }
}
