using System;
using System.Windows.Threading;
using PetCompanion.Core.Animation;
using PetCompanion.Core.Placement;
using NativeApi = PetCompanion.Wpf.NativeMethods;
using PetCompanion.Core.Motion;
using PetCompanion.Wpf.Audio;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// The pet's off-duty behaviour: idle fidgets on a relaxed timer and watching the cursor with
/// the eyes. Driven by a timer on the window's dispatcher and held back whenever the view does
/// not allow it.
/// </summary>
public sealed class PetLife : IDisposable
{
    /// <summary>How often the life loop looks at what to do.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);

    /// <summary>How close a held cursor may come before the pet steps aside, in device pixels.</summary>
    public const double PersonalSpace = 26;

    /// <summary>How far clear it steps, in device pixels.</summary>
    public const double StepAside = 90;

    /// <summary>
    /// How close the cursor must be before the pet's eyes follow, in device pixels.
    /// </summary>
    public const double LookRange = 420;

    private readonly PetCompanionWindow _window;
    private readonly Func<bool> _allowed;
    private readonly Action? _always;
    private readonly DispatcherTimer _timer;
    private readonly IdleMind _mind = new();
    private readonly Random _random = new();

    /// <summary>Chance an idle moment becomes real activity rather than a single gesture.</summary>
    private const double ActivityChance = 0.4;

    /// <summary>Whether the pet has curled up for a nap.</summary>
    private bool _resting;

    /// <param name="always">Runs every tick, before the permission check, for work that has to
    /// keep pace regardless.</param>
    public PetLife(PetCompanionWindow window, Func<bool> allowed, Action? always = null)
    {
        _window = window;
        _allowed = allowed;
        _always = always;
        // Background priority keeps the life loop behind input and rendering on the window's
        // dispatcher; the timer starts at once, so the pet is live as soon as it is constructed.
        _timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = Interval };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    /// <summary>Something used the computer: restart the wait for the next idle moment.</summary>
    public void NoteActivity()
    {
        _mind.NoteActivity();
        _window.ViewModel.FinishActivity();
        // Any real use also cuts short a running activity, so the pet never keeps walking or
        // reading while the user works.
        if (_resting)
        {
            _resting = false;
            _window.ViewModel.Engine.Request(PetState.Idle, RequestSource.User);
            _window.ViewModel.PlayGesture(Gestures.WakeUp);
            _window.Session.Audio.Play(SoundCue.Wake);
        }
    }

    /// <summary>
    /// Curls up for a nap, if the pet is allowed to, idle and not showing help.
    /// </summary>
    public void FallAsleep()
    {
        // Guard against a second nap: without it, re-entering would cancel activity and replay the
        // doze gesture and sound.
        if (_resting || !_allowed()) return;
        var vm = _window.ViewModel;
        // Help must not be covered by sleep, and a pet mid-reaction stays in that state.
        if (vm.Engine.Machine.Current != PetState.Idle || vm.Help != null) return;
        _resting = true;
        vm.CancelActivity();
        // The eyes are closed while napping, so any cursor-following direction is dropped.
        vm.Gaze = null;
        vm.Engine.Request(PetState.Sleeping, RequestSource.Life);
        vm.PlayGesture(Gestures.DozeOff);
        _window.Session.Audio.Play(SoundCue.Sleepy);
    }

    /// <summary>Whether the pet is currently napping.</summary>
    public bool IsResting => _resting;

    private void OnTick(object? sender, EventArgs e)
    {
        try
        {
            // A failing tick is logged and swallowed so the timer keeps running; an exception
            // escaping a dispatcher timer tick would reach the dispatcher's unhandled-exception
            // path.
            Tick();
        }
        catch (Exception ex)
        {
            _window.Session.Log.Error("Pet life tick", ex);
        }
    }

    private void Tick()
    {
        if (_disposed || !_window.IsVisible) return;
        // The always hook runs before the permission and size checks, and its failures are
        // swallowed, so it cannot stop the rest of the tick.
        try { _always?.Invoke(); } catch { }
        var character = _window.CharacterRect;
        // A zero-width character means the layout is not measured yet; cursor maths would divide
        // space around nothing.
        if (character.Width <= 0) return;

        var allowed = _allowed();
        // Idle moments advance even when not allowed, so the idle mind's clock keeps time; with
        // allowed false it can still blink but never fidget.
        LiveIdleMoment(allowed);
        if (!allowed)
        {
            _window.ViewModel.Gaze = null;
            // Whatever holds the pet back from its own life also wakes it.
            if (_resting) NoteActivity();
            return;
        }
        // A napping pet neither watches the cursor nor steps aside, although StepOutOfTheWay
        // itself accepts Sleeping.
        if (_resting) return;
        FollowCursor(character);
        StepOutOfTheWay(character);
    }

    /// <summary>
    /// An idle pet blinks on its own, now and then twice, and when it is free it fidgets or
    /// takes up a little activity.
    /// </summary>
    private void LiveIdleMoment(bool allowed)
    {
        var vm = _window.ViewModel;
        // Still means idle with no glide or gesture running; only then may a blink play, so a
        // gesture is never cut short by a blink.
        var still = vm.Engine.Machine.Current == PetState.Idle && !vm.IsGliding && !vm.IsGesturing;
        var free = allowed && still && vm.Help == null && !vm.Activity.HasValue;
        switch (_mind.Advance(Interval, free))
        {
            case IdleImpulse.Blink:
                if (still) vm.PlayGesture(Gestures.BlinkOnce);
                break;
            case IdleImpulse.BlinkTwice:
                if (still) vm.PlayGesture(Gestures.BlinkTwice);
                break;
            case IdleImpulse.Fidget:
                // 40% of fidget impulses try an activity; if the roll fails or the activity will
                // not start, an ordinary fidget plays instead.
                if (!(_random.NextDouble() < ActivityChance && StartActivity(vm)))
                {
                    var fidget = _mind.PickFidget();
                    vm.PlayGesture(fidget);
                    if (FidgetSound(fidget) is { } voice) _window.Session.Audio.Play(voice);
                }
                break;
        }
    }

    /// <summary>
    /// Picks an activity and starts it: how long depends on the activity, and most of them
    /// make a sound as they begin.
    /// </summary>
    private bool StartActivity(CompanionViewModel vm)
    {
        var roll = _random.NextDouble();
        ActivityKind kind;
        double seconds;
        // Roll bands: 30% walking for 20–40 s, 25% coding for 25–45 s, 20% tower for 6–9 s, 25%
        // reading for 8–14 s.
        if (roll < 0.30) { kind = ActivityKind.Walking; seconds = 20 + 20 * _random.NextDouble(); }
        else if (roll < 0.55) { kind = ActivityKind.Coding; seconds = 25 + 20 * _random.NextDouble(); }
        else if (roll < 0.75) { kind = ActivityKind.Tower; seconds = 6 + 3 * _random.NextDouble(); }
        else { kind = ActivityKind.Reading; seconds = 8 + 6 * _random.NextDouble(); }

        // The view model may refuse; returning false lets the caller fall back to a fidget with no
        // sound played.
        if (!vm.StartActivity(kind, seconds)) return false;
        // Reading starts silently; tower plays the thinking cue, the others the look cue.
        if (kind != ActivityKind.Reading)
        {
            _window.Session.Audio.Play(kind == ActivityKind.Tower ? SoundCue.Thinking : SoundCue.Look);
        }
        return true;
    }

    /// <summary>The little voice an idle fidget makes — the ones that do something.</summary>
    private static SoundCue? FidgetSound(Gesture fidget)
    {
        // Fidgets not listed here play without a sound.
        if (fidget == Gestures.Sneeze) return SoundCue.Sneeze;
        if (fidget == Gestures.Hop) return SoundCue.Hop;
        if (fidget == Gestures.WinkHop) return SoundCue.Wink;
        if (fidget == Gestures.Stretch) return SoundCue.Stretch;
        if (fidget == Gestures.LookAround || fidget == Gestures.Ponder) return SoundCue.Look;
        return null;
    }

    /// <summary>
    /// The eyes turn toward the cursor when it is within range: left, right, or up. A cursor
    /// out of range, or straight ahead, leaves the gaze cleared.
    /// </summary>
    private void FollowCursor(ScreenRect character)
    {
        var vm = _window.ViewModel;
        ScreenPoint cursor;
        if (NativeApi.GetCursorPosition() is { } reading) cursor = reading;
        else
        {
            vm.Gaze = null;
            return;
        }
        // Range is in device pixels, scaled by the display, so 420 at scale 1.5 is 630 pixels.
        var range = LookRange * _window.DeviceScale;
        var dx = cursor.X - character.Center.X;
        // Vertical offset is measured from 35% down the body, roughly eye height, not from the
        // centre.
        var dy = cursor.Y - (character.Y + character.Height * 0.35);
        if (Math.Abs(dx) > range || Math.Abs(dy) > range)
        {
            vm.Gaze = null;
            return;
        }

        // Left and right win over up: a cursor beyond 45% of the width to either side turns the
        // eyes sideways even when it is also above. Up needs it more than half the height above
        // eye level.
        var side = character.Width * 0.45;
        vm.Gaze = dx < -side ? "look_left"
            : dx > side ? "look_right"
            : dy < -character.Height * 0.5 ? "look_up"
            : null;
    }

    /// <summary>
    /// A held mouse button with the cursor close to the pet, but not on it: the pet steps
    /// aside, away from the cursor, unless the edge of the work area leaves no room.
    /// </summary>
    private bool StepOutOfTheWay(ScreenRect character)
    {
        if (!NativeApi.IsMouseButtonDown()) return false;
        if (_window.ViewModel.IsGliding) return false;
        if (_window.ViewModel.Help != null) return false; // the user is already talking
        // Only an idle or sleeping pet steps aside; any other state keeps its place.
        if (_window.ViewModel.Engine.Machine.Current is not (PetState.Idle or PetState.Sleeping)) return false;

        ScreenPoint cursor;
        if (NativeApi.GetCursorPosition() is { } reading) cursor = reading;
        else return false;

        // Close to the body before it bothers anyone.
        var scale = _window.DeviceScale;
        var space = PersonalSpace * scale;
        // The personal-space box is the body grown by 26 device pixels per side at scale 1; a
        // cursor outside it does not count.
        if (!(cursor.X >= character.X - space && cursor.X <= character.Right + space
            && cursor.Y >= character.Y - space && cursor.Y <= character.Bottom + space)) return false;

        // The cursor is on the pet itself: leave it where it is.
        if (cursor.X >= character.X && cursor.X <= character.Right
            && cursor.Y >= character.Y && cursor.Y <= character.Bottom) return false;

        // Moves to the side opposite the cursor: a cursor left of centre sends the pet right.
        var direction = cursor.X < character.Center.X ? 1 : -1;
        var away = StepAside * scale;
        var target = new ScreenPoint(character.X + direction * away, character.Y);
        // The target is clamped into the work areas, so near a screen edge the landing can fall
        // short of the full 90-pixel step, or stay put.
        var landing = ScreenClamp.Clamp(character.MoveTo(target), NativeApi.GetWorkAreas()).TopLeft;
        // Already as far over as the display allows: a nudge into a wall would just pin against it.
        if (Math.Abs(landing.X - character.X) < 2) return false;

        // Stepping aside counts as activity, which also wakes a napping pet before it moves.
        NoteActivity();
        _window.MoveCharacter(landing, animate: true);
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Dispose is idempotent; the flag also stops a tick already queued from acting.
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
    }

    private bool _disposed;
}
