using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Animation;

public sealed record StateTransition(
    PetState From, PetState To, TransitionReason Reason, RequestSource Source);

/// Pure transitions. The machine owns no clock, no threads and no UI --
/// callers feed it deltas and read [CurrentDefinition]. This keeps it
/// deterministic and trivially testable.
public sealed class PetStateMachine
{
    readonly StateTable _table;

    public PetStateMachine(StateTable table)
    {
        _table = table;
        Current = PetState.Idle;
    }

    public PetState Current { get; private set; }
    public StateDefinition CurrentDefinition => _table[Current];
    public TimeSpan TimeInState { get; private set; }
    public bool IsPaused { get; private set; }

    /// True while a one-shot is playing; a hold state needs no ticks.
    public bool RequiresTicks => !IsPaused && CurrentDefinition.Mode == PlaybackMode.OneShot;

    public event Action<StateTransition>? StateChanged;

    /// A user action (or an explicit reset) always interrupts. System
    /// requests respect [Interruptible] and are ignored while hidden.
    public bool Request(PetState target, RequestSource source = RequestSource.User)
    {
        if (source == RequestSource.System)
        {
            if (Current == PetState.Hidden) return false;
            // A non-interruptible state still accepts a system request for itself, which restarts
            // it and resets its timer.
            if (!CurrentDefinition.Interruptible && Current != target) return false;
        }

        // Only user requests clear a pause; system requests change state but leave a paused
        // machine paused.
        if (source == RequestSource.User) IsPaused = false;
        Enter(target, TransitionReason.Requested, source);
        return true;
    }

    public void Reset()
    {
        IsPaused = false;
        Enter(PetState.Idle, TransitionReason.Reset, RequestSource.User);
    }

    public void Pause() => IsPaused = true;
    public void Resume() => IsPaused = false;

    public void Tick(TimeSpan delta)
    {
        // Zero or negative deltas are dropped so time in state never runs backwards.
        if (IsPaused || delta <= TimeSpan.Zero) return;

        TimeInState += delta;
        var definition = CurrentDefinition;
        // Overshoot past the duration is discarded: the next state starts at zero, not at the
        // leftover time.
        if (definition.Mode == PlaybackMode.OneShot && TimeInState >= definition.Duration)
            Enter(definition.ReturnTo, TransitionReason.Completed, RequestSource.System);
    }

    /// <summary>
    /// Always raises StateChanged, even when the target equals the current state.
    /// </summary>
    void Enter(PetState target, TransitionReason reason, RequestSource source)
    {
        var from = Current;
        // State and timer are updated before the event fires, so handlers already see the new
        // state.
        Current = target;
        TimeInState = TimeSpan.Zero;
        StateChanged?.Invoke(new StateTransition(from, target, reason, source));
    }
}
