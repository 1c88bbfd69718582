namespace PetCompanion.Core.Life;

/// <summary>Something Pixy did or said, for the shell to animate and bubble.</summary>
public sealed record Moment(MomentKind Kind, string? Text);

/// <summary>State of the saved model, as far as the shell can observe it.</summary>
public sealed record SaveStatus(DateTimeOffset LastSaved, bool Unsaved);

/// <summary>Everything Moments needs to know about right now.</summary>
public sealed record MomentInputs(
    DateTimeOffset Now,
    TimeSpan SinceLastInput,
    SaveStatus? Save,
    bool MayTalk,
    PersonalityLevel Personality,
    bool BreakReminders = true,
    bool SaveReminders = true);

/// <summary>
/// The "alive" layer over Mood: Pixy naps, catches EXACTLY ONE Revit
/// failure mode (you work happily but never save), reminds you to stretch, and
/// reacts to saving. State only — the shell fires the animations and bubbles.
/// Deterministic with an injected random, like Mood.
/// </summary>
public sealed class Moments
{
    /// <summary>Minimum gap between two in-app conversation bubbles.</summary>
    public static readonly TimeSpan TalkGap = TimeSpan.FromMinutes(10);

    /// <summary>An input lull shorter than this counts as a continuous work stretch.</summary>
    public static readonly TimeSpan PauseCounts = TimeSpan.FromMinutes(5);

    /// <summary>How long a "remind me again in a bit" on a save nudge lasts.</summary>
    public static readonly TimeSpan SaveNudgeRepeat = TimeSpan.FromMinutes(20);

    /// <summary>A break snooze pushes the next reminder this much past "now".</summary>
    public static readonly TimeSpan BreakSnooze = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Drowsiness comes after five minutes without input at every personality level; the parameter
    /// keeps the signature parallel to the other thresholds.
    /// </summary>
    public static TimeSpan DrowsyAfter(PersonalityLevel p) => TimeSpan.FromMinutes(5);

    /// <summary>
    /// Measured from the last input, not from the yawn, so a Playful pet sleeps five minutes after
    /// yawning and the others seven.
    /// </summary>
    public static TimeSpan AsleepAfter(PersonalityLevel p) =>
        TimeSpan.FromMinutes(p == PersonalityLevel.Playful ? 10 : 12);

    public static TimeSpan BreakEvery(PersonalityLevel p) => p switch
    {
        PersonalityLevel.Calm => TimeSpan.FromMinutes(120),
        PersonalityLevel.Playful => TimeSpan.FromMinutes(60),
        _ => TimeSpan.FromMinutes(90),
    };

    public static TimeSpan SaveNudgeAfter(PersonalityLevel p) => p switch
    {
        PersonalityLevel.Calm => TimeSpan.FromMinutes(60),
        PersonalityLevel.Playful => TimeSpan.FromMinutes(30),
        _ => TimeSpan.FromMinutes(45),
    };

    // Playful Revit flavour — never sarcastic, never shaming.
    internal static readonly string[] SleepLines =
    [
        "Zzz… dreaming of perfectly aligned walls…",
        "Zzz… five more minutes… then I'll render…",
        "Zzz… so many patterns… so little time…",
        "Zzz… nobody move the gridlines…",
        "Zzz… counting families instead of sheep…",
    ];

    internal static readonly string[] WakeLines =
    [
        "I wasn't sleeping! I was… optimizing.",
        "Oh! You're back! I kept everything exactly where you left it.",
        "Huh? What? I'm awake. Totally awake.",
        "Welcome back! I may have dozed off a tiny bit.",
    ];

    internal static readonly string[] BreakLines =
    [
        "You've been at it for {0}. How about a quick stretch?",
        "{0} of focus! Your eyes deserve a little break.",
        "Psst… {0} straight. Water, stretch, or a quick game?",
    ];

    internal static readonly string[] SaveLines =
    [
        "Your last save was {0} minutes ago… I'm getting a little nervous.",
        "{0} minutes without saving! Ctrl+S would make me very happy.",
        "Friendly reminder: nothing's been saved for {0} minutes.",
    ];

    internal static readonly string[] SavedLines =
    [
        "Saved! Phew, I can breathe again.",
        "Safe and sound. Nice!",
        "Saved. You're a pro.",
    ];

    private readonly Random _random;
    private Phase _phase = Phase.Awake;
    private DateTimeOffset? _lastTalk;
    private DateTimeOffset _nextSleepTalk;
    private TimeSpan _activeStretch;
    private DateTimeOffset? _lastTick;
    private DateTimeOffset? _breakSnoozedUntil;
    private DateTimeOffset? _lastSaveNudge;
    private bool _nudgedSinceSave;

    // Save observation: the newest LastSaved this instance has ever seen.
    private DateTimeOffset? _knownLastSave;

    public Moments(Random? random = null) => _random = random ?? new Random();

    public bool IsAsleep => _phase == Phase.Asleep;

    /// <summary>"Remind me again in a bit" — pushes the next break reminder out.</summary>
    public void SnoozeBreak(DateTimeOffset now) => _breakSnoozedUntil = now + BreakSnooze;

    /// <summary>The shell took a break; start the next stretch fresh.</summary>
    public void BreakTaken() => _activeStretch = TimeSpan.Zero;

    /// <summary>
    /// Pure state over inputs; at most one message per call.
    /// Priority: wake → drowsy → fall-squeak → sleep-talk; while awake:
    /// save reminder (reactions first), then break reminder.
    /// </summary>
    public Moment? Tick(MomentInputs input)
    {
        DateTimeOffset now = input.Now;
        // The elapsed time between ticks feeds only the active-work stretch; the first tick
        // contributes nothing.
        TimeSpan dt = _lastTick is { } last ? now - last : TimeSpan.Zero;
        // A backwards clock or a gap over five minutes adds nothing, so waking from hibernate
        // never counts the gap as work time.
        if (dt < TimeSpan.Zero || dt > TimeSpan.FromMinutes(5))
        {
            dt = TimeSpan.Zero; // first tick or a suspend/hibernate gap
        }
        _lastTick = now;

        // Active-work stretch: a long enough lull starts it over.
        if (input.SinceLastInput >= PauseCounts)
        {
            _activeStretch = TimeSpan.Zero;
        }
        else
        {
            _activeStretch += dt;
        }

        // 1. Any input at all wakes Pixy.
        if (input.SinceLastInput < TimeSpan.FromSeconds(3) && _phase != Phase.Awake)
        {
            // Waking from Drowsy is silent; only waking from Asleep produces a WakeUp moment.
            bool wasAsleep = _phase == Phase.Asleep;
            _phase = Phase.Awake;
            // The wake line skips CanTalk, so it can speak even within ten minutes of the last
            // bubble and does not reset that gap.
            return wasAsleep ? new Moment(MomentKind.WakeUp, Joke(input) && input.MayTalk ? Pick(WakeLines) : null) : null;
        }

        // 2. Yawn while still sitting there.
        if (_phase == Phase.Awake && input.SinceLastInput >= DrowsyAfter(input.Personality))
        {
            _phase = Phase.Drowsy;
            return new Moment(MomentKind.Yawn, null);
        }

        // 3. Doze off — the one playful squeak is also the fall-asleep cue.
        if (_phase == Phase.Drowsy && input.SinceLastInput >= AsleepAfter(input.Personality))
        {
            _phase = Phase.Asleep;
            // The first sleep-talk comes 3 to 6 minutes after falling asleep, since Next(4) yields
            // 0 to 3.
            _nextSleepTalk = now + TimeSpan.FromMinutes(3 + _random.Next(4));
            return new Moment(
                MomentKind.FallAsleep,
                Joke(input) && CanTalk(input) ? Talked(now, Pick(SleepLines)) : null);
        }

        // 4. Sleeping: the occasional sleep-talk, if talking is allowed.
        if (_phase == Phase.Asleep)
        {
            if (now >= _nextSleepTalk && Joke(input) && CanTalk(input))
            {
                // Later sleep-talk comes every 8 to 15 minutes; if talking is blocked, the
                // deadline stays past and fires on the first allowed tick.
                _nextSleepTalk = now + TimeSpan.FromMinutes(8 + _random.Next(8));
                return new Moment(MomentKind.SleepTalk, Talked(now, Pick(SleepLines)));
            }
            return null;
        }

        // ---- awake below this line ----

        // 5. Save observation — reactions first (this also runs on first sight,
        //    so an already-saved file never weeps later).
        if (input.Save is { } save)
        {
            // On first sight there is no known save, so this is false and the current LastSaved is
            // only recorded; no Saved reaction fires.
            bool sawNewSave = _knownLastSave is { } known && save.LastSaved > known;
            _knownLastSave = save.LastSaved;

            if (sawNewSave)
            {
                // A save earns a reaction only after a nudge, or always for Playful; either way
                // the nudge state resets so the next nudge waits the full SaveNudgeAfter.
                bool pester = _nudgedSinceSave || input.Personality == PersonalityLevel.Playful;
                _nudgedSinceSave = false;
                _lastSaveNudge = null;
                // The Saved reaction checks MayTalk but not the talk gap, and it does not update
                // _lastTalk.
                if (pester && input.MayTalk)
                {
                    return new Moment(MomentKind.Saved, Pick(SavedLines));
                }
            }
            else if (
                input.SaveReminders
                && save.Unsaved
                && CanTalk(input)
                && now - save.LastSaved >= SaveNudgeAfter(input.Personality)
                && (_lastSaveNudge is not { } lastNudge || now - lastNudge >= SaveNudgeRepeat))
            {
                _lastSaveNudge = now;
                _nudgedSinceSave = true;
                // Truncated minutes, e.g. a save 47.9 minutes old reads as 47.
                int minutes = (int)(now - save.LastSaved).TotalMinutes;
                return new Moment(
                    MomentKind.SaveReminder,
                    Talked(now, string.Format(Pick(SaveLines), minutes)));
            }
        }

        // 6. Movement/stretch reminder — only while awake.
        if (input.BreakReminders
            && _activeStretch >= BreakEvery(input.Personality)
            && CanTalk(input)
            && (_breakSnoozedUntil is not { } snoozedUntil || now >= snoozedUntil))
        {
            // The stretch resets only when the reminder is actually spoken; a snooze keeps it
            // growing, so the reminder fires as soon as the snooze ends.
            _activeStretch = TimeSpan.Zero;
            _breakSnoozedUntil = null;
            // The message quotes the threshold rather than the real stretch, so a late reminder
            // still says e.g. "an hour and a half" for 90.
            int minutes = (int)BreakEvery(input.Personality).TotalMinutes;
            return new Moment(
                MomentKind.BreakReminder,
                Talked(now, string.Format(Pick(BreakLines), Describe(minutes))));
        }

        return null;
    }

    /// <summary>
    /// MayTalk is the shell's permission; the ten-minute gap is measured from the last Talked call.
    /// </summary>
    private bool CanTalk(MomentInputs input) =>
        input.MayTalk
        && (_lastTalk is not { } last || input.Now - last >= TalkGap);

    private static bool Joke(MomentInputs input) => input.Personality != PersonalityLevel.Calm;

    private string Talked(DateTimeOffset now, string line)
    {
        _lastTalk = now;
        return line;
    }

    private string Pick(IReadOnlyList<string> lines) => lines[_random.Next(lines.Count)];

    /// <summary>
    /// Formats the break thresholds: 60 gives "an hour", 120 gives "2 hours", anything under 60
    /// gives minutes; any other value, such as 90, falls through to "an hour and a half".
    /// </summary>
    private static string Describe(int minutes) => minutes switch
    {
        60 => "an hour",
        _ when minutes % 60 == 0 => $"{minutes / 60} hours",
        <= 60 => $"{minutes} minutes",
        _ => "an hour and a half",
    };

    private enum Phase { Awake, Drowsy, Asleep }
}
