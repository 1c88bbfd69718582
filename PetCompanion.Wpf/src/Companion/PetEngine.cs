using System;
using PetCompanion.Core.Animation;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Messages;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// The pet's behaviour without a window: the state machine, the speech it shows, the clip that
/// plays for the current state and the idle float. The view-model feeds it clock deltas and user
/// actions and redraws on <see cref="Changed"/>.
/// </summary>
public sealed class PetEngine
{
    private readonly PetConfig _config;
    private readonly MessageCatalog _catalog;
    private readonly GreetingPolicy _greeting;
    private readonly IPetLog _log;
    private readonly AnimationLibrary _animations;
    private readonly AnimationPlayer _player = new();
    private bool _animationEnabled = true;
    private int _direction = 1;
    private TimeSpan _floatClock;

    public PetEngine(PetConfig config, MessageCatalog messages, GreetingPolicy greeting, IPetLog log,
        AnimationLibrary animations, TimeSpan speechDuration)
    {
        _config = config;
        _catalog = messages;
        _greeting = greeting;
        _log = log;
        _animations = animations;
        Machine = new PetStateMachine(StateTable.CreateDefault());
        Messages = new MessagePresenter(speechDuration, config.Messages.RepeatCooldown);
        Machine.StateChanged += OnStateChanged;
        Messages.Changed += RaiseChanged;
        StartClip();
    }

    /// <summary>Raised when what the pet shows has changed: its state, its clip frame or its speech.</summary>
    public event Action? Changed;

    public PetStateMachine Machine { get; }

    public MessagePresenter Messages { get; }

    /// <summary>Off, clips stop and the pet holds its static poses without floating.</summary>
    public bool AnimationEnabled
    {
        get => _animationEnabled;
        set
        {
            if (_animationEnabled == value) return;
            _animationEnabled = value;
            StartClip();
            RaiseChanged();
        }
    }

    /// <summary>Whether a resting pet floats gently.</summary>
    public bool IdleMotionEnabled { get; set; } = true;

    /// <summary>Whether opening the panel may greet.</summary>
    public bool GreetingAllowed { get; set; } = true;

    public bool IsHidden => Machine.Current == PetState.Hidden;

    /// <summary>The clip playing for the current state; null with animation off or no clip for it.</summary>
    public AnimationClip? CurrentClip => _animationEnabled ? _player.Clip : null;

    public AnimationFrame? CurrentFrame => CurrentClip is { } clip ? clip.Frames[_player.FrameIndex] : null;

    /// <summary>The static pose of the current state; null while hidden.</summary>
    public string? CurrentPoseKey => Machine.CurrentDefinition.PoseKey;

    /// <summary>
    /// The resting float in DIPs, 0 at the bottom of a breath and up to the configured amplitude
    /// above it (negative is up).
    /// </summary>
    public double IdleOffset
    {
        get
        {
            var motion = _config.IdleMotion;
            if (!FloatActive || motion.Period <= TimeSpan.Zero) return 0;
            var phase = 2 * Math.PI * _floatClock.TotalSeconds / motion.Period.TotalSeconds;
            return -motion.Amplitude * (1 - Math.Cos(phase)) / 2;
        }
    }

    /// <summary>True while a one-shot state, a playing clip or a shown message needs the clock.</summary>
    public bool RequiresTicks =>
        Machine.RequiresTicks || (CurrentClip is not null && _player.NeedsTicks) || Messages.IsShowing;

    public void Tick(TimeSpan delta)
    {
        if (delta <= TimeSpan.Zero) return;
        var changed = false;
        if (FloatActive)
        {
            _floatClock += delta;
            changed = true;
        }
        if (_animationEnabled && _player.Advance(delta)) changed = true;
        // The machine and the presenter raise their own changes through their events.
        Machine.Tick(delta);
        Messages.Tick(delta);
        if (changed) RaiseChanged();
    }

    public bool Request(PetState state, RequestSource source = RequestSource.User) => Machine.Request(state, source);

    /// <summary>Shows the catalogued line for <paramref name="key"/>; false when there is none or it was held back.</summary>
    public bool Say(string key, RequestSource source = RequestSource.User)
    {
        var text = _catalog.Get(key);
        if (string.IsNullOrWhiteSpace(text))
        {
            _log.Warn($"Pet: no message for '{key}'");
            return false;
        }
        return Messages.Show(key, text, source);
    }

    /// <summary>Shows <paramref name="text"/> as it stands, under <paramref name="key"/> for repeat control.</summary>
    public bool SayLiteral(string key, string text, RequestSource source = RequestSource.User) =>
        Messages.Show(key, text, source);

    /// <summary>Starts walking, facing <paramref name="direction"/> (negative is left).</summary>
    public void BeginMove(int direction)
    {
        _direction = direction < 0 ? -1 : 1;
        if (Machine.Current == PetState.Walking) StartClip();
        else Machine.Request(PetState.Walking, RequestSource.User);
    }

    public void EndMove()
    {
        if (Machine.Current == PetState.Walking) Machine.Request(PetState.Idle, RequestSource.User);
    }

    /// <summary>Back to idle, unpaused, whatever the pet was doing.</summary>
    public void ResetToHome() => Machine.Reset();

    /// <summary>The panel was shown: greet, when greeting is allowed and the last one was long enough ago.</summary>
    public void OnPanelOpened(DateTimeOffset now)
    {
        if (!GreetingAllowed || !_greeting.ShouldGreet(now)) return;
        _greeting.MarkGreeted(now);
        Machine.Request(PetState.Greeting, RequestSource.System);
    }

    public void ReactToClick() => Machine.Request(_config.Companion.ClickReaction, RequestSource.User);

    private bool FloatActive => _animationEnabled && IdleMotionEnabled && Machine.Current == PetState.Resting;

    private void OnStateChanged(StateTransition transition)
    {
        StartClip();
        // Only a requested state says its line; returning from a one-shot is silent.
        if (transition.Reason == TransitionReason.Requested && Machine.CurrentDefinition.MessageKey is { } key)
            Say(key, RequestSource.System);
        RaiseChanged();
    }

    /// <summary>Starts the current state's clip, the left-facing one when walking left.</summary>
    private void StartClip()
    {
        var definition = Machine.CurrentDefinition;
        var key = _direction < 0 && definition.AnimationLeftKey is { } left ? left : definition.AnimationKey;
        _player.Start(_animationEnabled ? _animations.Get(key) : null);
    }

    private void RaiseChanged() => Changed?.Invoke();
}
