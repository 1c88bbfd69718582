/*
 * Defines the pet's behaviour table: one row per state giving its pose, playback mode, duration,
 * return state, message key and clips, plus a lookup over those rows. The constructor keys rows by
 * state, runs Validate, and throws an ArgumentException listing every problem at once if anything
 * fails. Validate checks that each enum value has a row, that every state but Hidden names a pose,
 * and that one-shots have a positive duration and no looping return chain. CreateDefault builds
 * the stock table from literal rows.
 */
namespace PetCompanion.Core.Animation;

/// One row of the state table: what a state looks like and how it ends.
public sealed record StateDefinition
{
    public required PetState State { get; init; }
    public string? PoseKey { get; init; }
    /// <summary>
    /// Hold is the default, so a row only needs Mode when it loops or ends on a timer.
    /// </summary>
    public PlaybackMode Mode { get; init; } = PlaybackMode.Hold;
    /// <summary>
    /// Zero by default, so every OneShot row must set this or validation rejects it.
    /// </summary>
    public TimeSpan Duration { get; init; }
    /// <summary>
    /// Only read when a one-shot completes; Idle by default.
    /// </summary>
    public PetState ReturnTo { get; init; } = PetState.Idle;
    public string? MessageKey { get; init; }
    /// <summary>
    /// When false, the state machine refuses System requests to move to a different state, though
    /// User requests still interrupt.
    /// </summary>
    public bool Interruptible { get; init; } = true;

    /// Which clip plays in this state. Null for a state that does not animate.
    public string? AnimationKey { get; init; }

    /// The clip for the same state when it runs the other way.
    public string? AnimationLeftKey { get; init; }
}

/// The full behaviour table, validated once at construction.
public sealed class StateTable
{
    readonly Dictionary<PetState, StateDefinition> _states;

    public StateTable(IEnumerable<StateDefinition> definitions)
    {
        _states = new Dictionary<PetState, StateDefinition>();
        // A later row for the same state silently replaces an earlier one.
        foreach (var definition in definitions) _states[definition.State] = definition;

        var problems = Validate(_states);
        if (problems.Count > 0) throw new ArgumentException("Invalid state table: " + string.Join("; ", problems));
    }

    /// <summary>
    /// Construction checked that every enum value has a row, so this lookup only throws for values
    /// outside the enum.
    /// </summary>
    public StateDefinition this[PetState state] => _states[state];
    public IReadOnlyCollection<StateDefinition> All => _states.Values;

    public static List<string> Validate(IReadOnlyDictionary<PetState, StateDefinition> states)
    {
        var problems = new List<string>();
        // Walking the enum rather than the dictionary is what catches states with no row at all.
        foreach (var state in Enum.GetValues<PetState>())
        {
            if (!states.TryGetValue(state, out var definition))
            {
                problems.Add($"{state}: no definition");
                continue;
            }

            // Hidden is exempt because it shows no figure.
            if (state != PetState.Hidden && string.IsNullOrWhiteSpace(definition.PoseKey))
                problems.Add($"{state}: pose is required");

            if (definition.Mode == PlaybackMode.OneShot)
            {
                if (definition.Duration <= TimeSpan.Zero)
                    problems.Add($"{state}: one-shot needs a positive duration");
                if (definition.ReturnTo == state)
                    problems.Add($"{state}: one-shot cannot return to itself");
            }
        }

        // ReturnTo chains may only pass through Hold states, otherwise a
        // one-shot could bounce forever between two timers.
        foreach (var definition in states.Values.Where(d => d.Mode == PlaybackMode.OneShot))
        {
            // Seeding the set with the starting state catches chains that return to it. For
            // example, A returns to B and B returns to A: B is added, then adding A fails and the
            // loop is reported.
            var seen = new HashSet<PetState> { definition.State };
            var current = definition;
            // The walk stops at the first non-one-shot row, or at a ReturnTo with no row, which
            // the first pass already reports.
            while (current.Mode == PlaybackMode.OneShot && states.TryGetValue(current.ReturnTo, out var next))
            {
                if (!seen.Add(next.State))
                {
                    problems.Add($"{definition.State}: one-shot return chain loops back to {next.State}");
                    break;
                }

                current = next;
            }
        }

        // An empty list means the table is valid; being static, it can be called without
        // constructing a table.
        return problems;
    }

    /// <summary>
    /// Every one-shot here keeps the default ReturnTo of Idle, a Loop state, so each return chain
    /// ends after one step.
    /// </summary>
    public static StateTable CreateDefault() => new(new[]
    {
        new StateDefinition { State = PetState.Idle, PoseKey = "idle", Mode = PlaybackMode.Loop },
        new StateDefinition { State = PetState.Greeting, PoseKey = "greeting", Mode = PlaybackMode.OneShot,
            Duration = TimeSpan.FromMilliseconds(1800), MessageKey = "greeting", AnimationKey = "greeting" },
        new StateDefinition { State = PetState.Walking, PoseKey = "idle", Mode = PlaybackMode.Loop,
            AnimationKey = "walk_right", AnimationLeftKey = "walk_left" },
        new StateDefinition { State = PetState.PointingLeft, PoseKey = "point_left", Mode = PlaybackMode.Hold,
            MessageKey = "look_here" },
        new StateDefinition { State = PetState.PointingRight, PoseKey = "point_right", Mode = PlaybackMode.Hold,
            MessageKey = "look_here", AnimationKey = "point_right" },
        new StateDefinition { State = PetState.Thinking, PoseKey = "confused", Mode = PlaybackMode.Hold,
            MessageKey = "thinking", AnimationKey = "thinking" },
        new StateDefinition { State = PetState.Listening, PoseKey = "listening", Mode = PlaybackMode.Hold,
            MessageKey = "listening" },
        new StateDefinition { State = PetState.Success, PoseKey = "success", Mode = PlaybackMode.OneShot,
            Duration = TimeSpan.FromMilliseconds(1800), MessageKey = "success", AnimationKey = "success" },
        new StateDefinition { State = PetState.Error, PoseKey = "error", Mode = PlaybackMode.OneShot,
            Duration = TimeSpan.FromMilliseconds(2500), MessageKey = "error" },
        new StateDefinition { State = PetState.Explaining, PoseKey = "explaining", Mode = PlaybackMode.Hold },
        new StateDefinition { State = PetState.Resting, PoseKey = "idle", Mode = PlaybackMode.Hold },
        new StateDefinition { State = PetState.Hidden, PoseKey = null, Mode = PlaybackMode.Hold },
        new StateDefinition { State = PetState.Celebrating, PoseKey = "success", Mode = PlaybackMode.OneShot,
            Duration = TimeSpan.FromMilliseconds(1800), AnimationKey = "success" },
        new StateDefinition { State = PetState.Curious, PoseKey = "confused", Mode = PlaybackMode.Hold },
        new StateDefinition { State = PetState.Happy, PoseKey = "success", Mode = PlaybackMode.OneShot,
            Duration = TimeSpan.FromMilliseconds(1800) },
        new StateDefinition { State = PetState.Sleeping, PoseKey = "idle", Mode = PlaybackMode.Hold },
        new StateDefinition { State = PetState.Speaking, PoseKey = "explaining", Mode = PlaybackMode.Hold },
        new StateDefinition { State = PetState.Talking, PoseKey = "explaining", Mode = PlaybackMode.Hold },
    });
}
