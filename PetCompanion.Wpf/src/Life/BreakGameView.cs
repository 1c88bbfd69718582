/*
 * Runs a TowerGame round inside a WPF control. StartGame hooks OnFrame to
 * CompositionTarget.Rendering, which steps the game by elapsed wall time and turns its events into
 * sounds and pop-up text. Draw then places recycled platform and label elements on the stage. The
 * order is Begin (start overlay), then StartGame, then frames until GameOver (result overlay) or
 * Leave. A new personal best is written to session preferences and saved at once. Every handler
 * runs through Guard, so an exception is logged and stops the loop instead of escaping to WPF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PetCompanion.Core.Life;

namespace PetCompanion.Wpf.Life;

/// <summary>
/// Pixy's Jump: a small climbing game hosted as a break screen.
///
/// Pixy bounces up by itself, from platform to platform. The mouse or the
/// arrow keys steer it sideways, and springs send it up with a "boing".
/// The stage is a fixed 300x600 canvas that scales as one picture.
/// </summary>
public sealed class BreakGameView : UserControl
{
    // Red is reserved for the spring: it has to be the one warm thing in the
    // sky.
    private static readonly Color Navy = Color.FromRgb(0x13, 0x26, 0x4B);
    private static readonly Color Glow = Color.FromRgb(0xDE, 0xFB, 0xFC);
    private static readonly Color Red = Color.FromRgb(0xEB, 0x1E, 0x28);
    /// <summary>
    /// Frozen brushes cannot change, so one static instance is shared by every platform of every
    /// view.
    /// </summary>
    private static readonly Brush FloorBrush = Frozen(Glow);
    private static readonly Brush SpringBrush = Frozen(Red);

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private readonly PetSession _session;
    private readonly Canvas _stage;
    private readonly Image _pet;
    /// <summary>
    /// Both pools only grow; entries beyond those used in a frame are collapsed rather than
    /// removed.
    /// </summary>
    private readonly List<Border> _floorPool = new();
    private readonly List<TextBlock> _labelPool = new();
    private readonly TextBlock _score;
    private readonly TextBlock _pop;
    private readonly Border _overlay;

    private TowerGame? _game;
    private double _steer;          // mouse-driven target, canvas coordinates
    /// <summary>
    /// Zero means no frame has been timed yet since StartGame.
    /// </summary>
    private TimeSpan _lastFrame;
    /// <summary>
    /// Rendering time until which the pop text shows; it also gates the "love" pose.
    /// </summary>
    private TimeSpan _popUntil;
    private bool _left;
    private bool _right;
    /// <summary>
    /// Preference best taken at Begin and raised on a new record; it is the baseline for the
    /// personal-best check.
    /// </summary>
    private int _startBest;

    public BreakGameView(PetSession session)
    {
        _session = session;
        Background = new SolidColorBrush(Navy);
        FontFamily = new FontFamily("Segoe UI");
        Focusable = true;
        FocusVisualStyle = null;
        // 150 is the horizontal centre of the 300-wide stage.
        _steer = 150;

        _stage = new Canvas { Width = 300, Height = 600, ClipToBounds = true };
        _stage.Background = new LinearGradientBrush(
            Color.FromRgb(0x1C, 0x3A, 0x70), Navy, 90); // 90 = downward
        // Positions are read relative to the stage, so they stay in 300x600 units however much the
        // Viewbox scales it.
        _stage.MouseMove += (_, e) => _steer = e.GetPosition(_stage).X;

        _pet = new Image { Width = 64, Height = 68, IsHitTestVisible = false };
        _score = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(10, 8, 0, 0),
        };
        _pop = new TextBlock
        {
            Foreground = new SolidColorBrush(Glow),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            IsHitTestVisible = false
        };

        // Added last to the grid, so it draws over the stage and score.
        _overlay = new Border();

        // Platforms and labels are later inserted at index 0, which keeps these two on top.
        _stage.Children.Add(_pet);
        _stage.Children.Add(_pop);

        var holder = new Grid
        {
            Width = 300,
            Height = 600
        };
        holder.Children.Add(_stage);
        holder.Children.Add(_score);
        holder.Children.Add(_overlay);

        // Everything above is laid out on a fixed 300x600 canvas. Width and height always go
        // together here, so the box keeps its 1:2 shape and the whole stage resizes as one
        // picture, like maximizing a game window.
        var fit = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Child = holder,
            VerticalAlignment = VerticalAlignment.Top
        };

        Content = fit;

        // Preview events tunnel, so this control sees keys before the focused overlay button does.
        PreviewKeyDown += OnKey;
        PreviewKeyUp += (_, e) => { if (e.Key == Key.Left) _left = false; if (e.Key == Key.Right) _right = false; };
        // Hiding the view ends the session; Leave returns early if no session is open.
        IsVisibleChanged += (_, e) => Guard("visibility", () => { if ((bool)e.NewValue == false) Leave(); });
    }

    public bool InSession { get; private set; }

    /// <summary>Best floor reached in the current session (for the host's log line).</summary>
    public int BestThisTime { get; private set; }

    /// <summary>Back-to-work request.</summary>
    public event EventHandler? Left;

    // ---------------------------------------------------------------- session

    /// <summary>Opens the start screen.</summary>
    public void Begin()
    {
        // Stops any loop from an earlier round and drops its game, so Leave cannot count a stale
        // floor.
        StopLoop();
        _game = null;
        _left = _right = false;
        _startBest = _session.Preferences.BreakGameBest;
        BestThisTime = 0;
        InSession = true;
        _score.Text = $"Best {_startBest}";
        ShowStart();
    }

    public void Leave()
    {
        if (!InSession)
        {
            return;
        }

        InSession = false;
        StopLoop();
        // A finished game was already counted by ShowGameOver; only an unfinished one adds its
        // floor here.
        if (_game is { IsOver: false })
        {
            BestThisTime = Math.Max(BestThisTime, _game.Floor);
        }

        _game = null;
        Left?.Invoke(this, EventArgs.Empty);
    }

    // ----------------------------------------------------------------- screens

    private void ShowStart() => ShowOverlay(
        "Take a Break",
        "Pixy bounces by itself. Move the mouse (or use the arrow keys) to steer it, and climb as high as you can before the screen catches up!",
        ("Start", StartGame),
        ("Back to work", Leave));

    private void ShowGameOver(int floor)
    {
        // Strictly greater: with a best of 12, floor 12 is not a record and floor 13 is saved.
        var personalBest = floor > _startBest;
        if (personalBest)
        {
            _startBest = floor;
            _session.Preferences.BreakGameBest = floor;
            _session.SaveSettings();
            _session.Audio.Play(Audio.SoundCue.Complete);
        }

        BestThisTime = Math.Max(BestThisTime, floor);

        ShowOverlay(
            personalBest ? $"New best: floor {floor}!" : $"Floor {floor}",
            personalBest
                ? "That's your highest climb yet."
                : $"Your best is floor {_startBest}. One more go?",
            ("Play again", StartGame),
            ("Back to work", Leave));
    }

    /// <summary>
    /// A new panel is built on every call, replacing the previous one.
    /// </summary>
    private void ShowOverlay(string title, string text, params (string Label, Action Click)[] buttons)
    {
        var panel = new StackPanel { Margin = new Thickness(22), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Glow),
            FontSize = 14,
            Margin = new Thickness(0, 12, 0, 18),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        foreach (var (label, click) in buttons)
        {
            var button = new Button { Content = label, Height = 36, Margin = new Thickness(28, 0, 28, 8), FontSize = 14, Cursor = Cursors.Hand };
            // The button label doubles as the Guard log name.
            button.Click += (_, _) => Guard(label, click);
            panel.Children.Add(button);
        }

        // Navy at alpha 0xD8 (about 85%), so the stage stays faintly visible behind it.
        _overlay.Background = new SolidColorBrush(Color.FromArgb(0xD8, Navy.R, Navy.G, Navy.B));
        _overlay.Child = panel;
        _overlay.Visibility = Visibility.Visible;
        var first = panel.Children.OfType<Button>().FirstOrDefault();
        // Focus is queued on the dispatcher, so it runs after this call returns and the new panel
        // is in place.
        first?.Dispatcher.InvokeAsync(() => first.Focus());
    }

    // --------------------------------------------------------------- the loop

    private void StartGame()
    {
        _game = new TowerGame();
        _steer = 150;
        _overlay.Visibility = Visibility.Collapsed;
        // Makes the first frame only record the time, as OnFrame expects.
        _lastFrame = TimeSpan.Zero;
        StopLoop(); // CompositionTarget.Rendering happily stacks handlers; never allow two.
        CompositionTarget.Rendering += OnFrame;
        // Keyboard focus on the view so arrow keys and Escape reach OnKey.
        Focus();
        _session.Log.Info("Break game: started");
    }

    private void StopLoop() => CompositionTarget.Rendering -= OnFrame;

    private void OnFrame(object? sender, EventArgs e) => Guard("frame", () =>
    {
        if (_game is null || e is not RenderingEventArgs args)
        {
            return;
        }

        // Wall-time stepping; the first frame only records the time.
        var dt = _lastFrame == TimeSpan.Zero ? 0 : (args.RenderingTime - _lastFrame).TotalSeconds;
        _lastFrame = args.RenderingTime;
        if (dt <= 0)
        {
            return;
        }

        // Held arrow keys override the mouse with a target 80 units to that side each frame; with
        // X at 100, Left aims at 20. Right wins when both are held because it is applied last.
        if (_left)
        {
            _steer = _game.X - 80;
        }
        if (_right)
        {
            _steer = _game.X + 80;
        }

        foreach (var ev in _game.Step(dt, _steer))
        {
            switch (ev)
            {
                case TowerEvent.Landed:
                    _session.Audio.Play(Audio.SoundCue.Land);
                    break;
                case TowerEvent.Boinged:
                    _session.Audio.Play(Audio.SoundCue.Surprised);
                    Pop("Boing!", args.RenderingTime);
                    break;
                case TowerEvent.Combo:
                    _session.Audio.Play(Audio.SoundCue.Happy);
                    Pop($"Combo x{_game.LastCombo}!", args.RenderingTime);
                    break;
                // Returning here skips Draw, so the overlay appears over the last drawn frame.
                case TowerEvent.GameOver:
                    StopLoop();
                    _session.Audio.Play(Audio.SoundCue.Sad);
                    _session.Log.Info($"Break game: floor {_game.Floor}");
                    ShowGameOver(_game.Floor);
                    return;
            }
        }

        Draw(args.RenderingTime);
    });

    private void Pop(string text, TimeSpan now)
    {
        _pop.Text = text;
        _popUntil = now + TimeSpan.FromSeconds(1.1);
    }

    private void Draw(TimeSpan now)
    {
        // Only called from OnFrame after the null check.
        var game = _game!;

        // Platform pool: recycled Borders.
        var used = 0;
        var labels = 0;
        foreach (var floor in game.Floors)
        {
            var screenY = game.ScreenY(floor.Y);
            // Keeps platforms within 20 units above or below the 600-tall stage, so they slide in
            // rather than pop in.
            if (screenY < -20 || screenY > 600 + 20)
            {
                continue;
            }

            var border = used < _floorPool.Count ? _floorPool[used] : AddFloor();
            used++;
            border.Width = floor.Width;
            border.Background = floor.Spring ? SpringBrush : FloorBrush;
            // Floor X is a centre, so the left edge is half the width to its left.
            Canvas.SetLeft(border, floor.X - floor.Width / 2);
            Canvas.SetTop(border, screenY);
            border.Visibility = Visibility.Visible;

            // Every tenth floor gets a number label; floor 0 gets none.
            if (floor.Number > 0 && floor.Number % 10 == 0)
            {
                var label = labels < _labelPool.Count ? _labelPool[labels] : AddLabel();
                labels++;
                label.Text = floor.Number.ToString();
                Canvas.SetLeft(label, floor.X - 10);
                Canvas.SetTop(label, screenY + 14);
                label.Visibility = Visibility.Visible;
            }
        }
        for (; used < _floorPool.Count; used++)
        {
            _floorPool[used].Visibility = Visibility.Collapsed;
        }
        for (; labels < _labelPool.Count; labels++)
        {
            _labelPool[labels].Visibility = Visibility.Collapsed;
        }

        // Pixy shows what it is doing: friendly on the way up, love right
        // after a combo, surprised on the way down.
        var pose = game.IsRising
            ? (game.LastCombo >= 3 && now < _popUntil ? "love" : "greeting")
            : "surprised";
        _pet.Source = _session.Poses.Get(pose).Image;
        Canvas.SetLeft(_pet, game.X - _pet.Width / 2);
        Canvas.SetTop(_pet, game.ScreenY(game.Y) - _pet.Height + 6); // feet on the platform

        _pop.Visibility = now < _popUntil ? Visibility.Visible : Visibility.Collapsed;
        Canvas.SetLeft(_pop, 16);
        Canvas.SetTop(_pop, 60);

        // The shown best includes the current climb: best 12 at floor 15 shows "Best 15".
        _score.Text = $"Floor {game.Floor}    Best {Math.Max(_startBest, game.Floor)}";
    }

    private Border AddFloor()
    {
        var border = new Border
        {
            Height = 14,
            CornerRadius = new CornerRadius(7),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x76, 0xE4)),
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false
        };
        _floorPool.Add(border);
        // Each new element goes to the front of the child list, so it is drawn beneath everything
        // already there.
        _stage.Children.Insert(0, border); // under Pixy and the pop text
        return border;
    }

    private TextBlock AddLabel()
    {
        var label = new TextBlock
        {
            Foreground = new SolidColorBrush(Glow),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            IsHitTestVisible = false
        };
        _labelPool.Add(label);
        _stage.Children.Insert(0, label);
        return label;
    }

    /// <summary>
    /// Escape always leaves. The arrows are marked handled only during a live game, so on an
    /// overlay they still reach the buttons.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e) => Guard("key", () =>
    {
        switch (e.Key)
        {
            case Key.Escape:
                Leave();
                e.Handled = true;
                break;
            case Key.Left:
                _left = true;
                e.Handled = _game is { IsOver: false };
                break;
            case Key.Right:
                _right = true;
                e.Handled = _game is { IsOver: false };
                break;
        }
    });

    /// <summary>
    /// Logs under the given name and stops the loop, leaving the view frozen but open instead of
    /// throwing into the dispatcher.
    /// </summary>
    private void Guard(string what, Action body)
    {
        try { body(); }
        catch (Exception ex)
        {
            _session.Log.Error("Break game: " + what, ex);
            StopLoop();
        }
    }
}
