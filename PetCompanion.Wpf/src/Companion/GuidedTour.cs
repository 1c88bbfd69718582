using PetCompanion.Core.Catalog;
using PetCompanion.Core.Help;
using PetCompanion.Core.Placement;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// Which part of the tour Pixy is on right now, and therefore what it is pointing at and what it is
/// asking.
/// </summary>
public enum TourPhase
{
    /// <summary>Pointing at the tool's tab or group, waiting for it to be built.</summary>
    AtRibbon,

    /// <summary>The window is open and Pixy is talking through its named controls one at a time.</summary>
    InTool,

    /// <summary>A tool with nothing catalogued behind it, or Pixy asking the user to close it.</summary>
    AtClose,

    /// <summary>Tour over.</summary>
    Finished,
}

/// <summary>
/// The Show me round as a state machine, rather than as a tangle of flags on the pet.
///
/// Pure C#: no timers, no dispatcher, no WPF. Every transition takes only ids and rectangles, which
/// lets the whole machine be walked end to end in plain unit tests without standing up a window.
///
/// <see cref="Prompt"/> is idempotent and decides what the speaker should be saying; the Advance,
/// skip and window open/close methods are what move things along.
/// </summary>
public sealed class GuidedTour
{
    // Stable ids, so tests and callers do not have to trust the visible wording.
    public const string IdNext = "tour:next";
    /// <summary>
    /// Callers compare a chosen choice id with these constants, so they have to stay unique across
    /// the tour.
    /// </summary>
    public const string IdSkipTool = "tour:skiptool";
    public const string IdPause = "tour:pause";
    public const string IdStop = "tour:stop";

    readonly IReadOnlyList<ToolEntry> _tools;
    ToolGuide? _guide;
    int _toolIndex;
    int _stopIndex;

    public GuidedTour(IReadOnlyList<ToolEntry> tools, string title)
    {
        _tools = tools;
        Title = title;
        // An empty tool list starts the tour already Finished, so Prompt goes straight to the
        // closing line and CurrentTool is null.
        Phase = tools.Count == 0 ? TourPhase.Finished : TourPhase.AtRibbon;
    }

    public string Title { get; }
    public TourPhase Phase { get; private set; }

    /// <summary>True while Pixy is paused mid-tour, waiting for "Carry on".</summary>
    public bool IsPaused { get; private set; }

    /// <summary>The tool parked at right now, or null once the tour has finished.</summary>
    public ToolEntry? CurrentTool => _toolIndex < _tools.Count ? _tools[_toolIndex] : null;

    /// <summary>1-based, for the framing line. Clamped, so the last tool does not read "4 of 3".</summary>
    public int ToolNumber => Math.Min(_toolIndex + 1, _tools.Count);

    public int ToolCount => _tools.Count;

    /// <summary>
    /// Called when a tool with a window family has its window built. Returns false when the tour is not
    /// waiting on that tool, so the caller can leave any other open-detection alone.
    /// </summary>
    public bool OnToolWindowOpened(string toolId, ToolGuide? guide)
    {
        // Only a tour parked at the ribbon accepts an open, so a second open event for the same
        // tool while InTool or AtClose is ignored and returns false.
        if (Phase != TourPhase.AtRibbon || CurrentTool is not { } tool) return false;
        // Case-insensitive, so an id reported in a different case still matches the catalogue
        // entry.
        if (!string.Equals(toolId, tool.Id, StringComparison.OrdinalIgnoreCase)) return false;

        _guide = guide;
        _stopIndex = 0;
        // A guide with nothing in it is the same as none at all.
        Phase = guide?.Features is { Count: > 0 } ? TourPhase.InTool : TourPhase.AtClose;
        return true;
    }

    /// <summary>The stop Pixy is on while talking through a tool, or null when it is not.</summary>
    public ToolFeature? CurrentFeature =>
        Phase == TourPhase.InTool && _guide is { } guide && _stopIndex < guide.Features.Count
            ? guide.Features[_stopIndex]
            : null;

    public string? Intro => _guide?.Intro;

    /// <summary>
    /// Called when the tool's window closes. Moves on to the next tool when the tour was inside it or
    /// asking for it to be closed.
    /// </summary>
    public void OnToolWindowClosed()
    {
        // A close in any other phase is ignored, so a window closing while the tour waits at the
        // ribbon does not skip that tool.
        if (Phase is TourPhase.InTool or TourPhase.AtClose) NextTool();
    }

    /// <summary>
    /// "Next", depending on where the user is. It keeps its meaning while Pixy is paused: it moves Pixy
    /// to the next thing without resuming.
    /// </summary>
    public void Advance()
    {
        switch (Phase)
        {
            case TourPhase.InTool:
                // The last feature moves to AtClose rather than to the next tool; the user still
                // has to close the window or press Next again.
                if (_guide is { } guide && _stopIndex + 1 < guide.Features.Count) _stopIndex++;
                else Phase = TourPhase.AtClose;
                break;
            case TourPhase.AtRibbon:
            case TourPhase.AtClose:
                NextTool();
                break;
            default:
                break;
        }
    }

    /// <summary>Skip the tool Pixy is on and move to the next, wherever it has got to.</summary>
    public void SkipTool() => NextTool();

    /// <summary>
    /// Pausing only flips this flag and changes the label; Advance and the window events still move
    /// the tour while paused.
    /// </summary>
    public void TogglePause() => IsPaused = !IsPaused;

    /// <summary>End the tour where it stands. Nothing more is pointed at.</summary>
    public void Stop() => Phase = TourPhase.Finished;

    void NextTool()
    {
        _guide = null;
        _stopIndex = 0;
        // _toolIndex can reach _tools.Count here, which is why CurrentTool checks bounds and
        // ToolNumber is clamped.
        _toolIndex++;
        Phase = _toolIndex < _tools.Count ? TourPhase.AtRibbon : TourPhase.Finished;
    }

    // -- what Pixy says and offers --------------------------------------------

    /// <summary>
    /// The prompt for wherever the tour currently stands. While paused, the Pause choice reads
    /// "Carry on".
    /// </summary>
    /// <param name="canPoint">
    /// True when Pixy can point at the tool's ribbon entry; otherwise the wording says where the tool
    /// lives and asks the user to open it.
    /// </param>
    public HelpPrompt Prompt(bool canPoint)
    {
        var tool = CurrentTool;
        // With three tools, finishing gives _toolIndex 3 and this reads "(3 of 3)" rather than "(4
        // of 3)".
        string at = $"({ToolNumber} of {ToolCount})";

        switch (Phase)
        {
            case TourPhase.AtRibbon when tool is not null:
            {
                // tool.Name already reads as part of a sentence, so no "the" goes before it.
                string body = canPoint
                    ? $"{at} This is {tool.Name}. {ToolEntry.Sentence(tool.Summary)} Open it and I'll go through it with you."
                    : $"{at} {tool.Name} is at {tool.RibbonPath}. {ToolEntry.Sentence(tool.Summary)} "
                      + "Switch to the Pixy tab and open it, and I'll go through it with you.";
                var choices = new HelpChoice[]
                {
                    new(IdSkipTool, "Skip this one"),
                    new(IdStop, "Stop the tour"),
                };
                // TrimStart is there for when the body begins with whitespace.
                return new HelpPrompt(body.TrimStart(), choices);
            }

            // A feature index past the end yields no CurrentFeature, and this falls through to the
            // closing default prompt.
            case TourPhase.InTool when CurrentFeature is { } feature:
            {
                string body =
                    (_stopIndex == 0 && !string.IsNullOrWhiteSpace(Intro) ? Intro + " " : "")
                    + feature.Name + ": " + feature.Says;
                bool more = _guide is { } g && _stopIndex + 1 < g.Features.Count;
                var choices = new HelpChoice[]
                {
                    new(IdNext, more ? "Next" : "Done here"),
                    new(IdPause, IsPaused ? "Carry on" : "Pause"),
                    new(IdStop, "Stop the tour"),
                };
                return new HelpPrompt(body, choices);
            }

            case TourPhase.AtClose when tool is not null:
            {
                // A tool with no guide: Pixy has nothing to point at and is simply asking the user to
                // close it and move on.
                string closing = _guide is null
                    ? "I haven't been taught the inside of " + tool.Name + " yet, so I'll leave you to it. Close it when you're ready and we'll move on."
                    : "That's " + tool.Name + ". Close it when you're ready and we'll move on.";
                var choices = new HelpChoice[]
                {
                    new(IdNext, _toolIndex + 1 < _tools.Count ? "Next tool" : "Finish"),
                    new(IdStop, "Stop the tour"),
                };
                return new HelpPrompt(closing, choices);
            }

            // Also reached when a phase guard fails, for example AtRibbon with no current tool, so
            // every state gets a prompt.
            default:
                return new HelpPrompt(
                    $"That's the lot — {ToolCount} tool(s). Ask me any time.",
                    new[] { new HelpChoice(IdStop, "Thanks") });
        }
    }

    /// <summary>
    /// Pin the bubble to the thing Pixy is talking about right now: the tab or group while it waits for
    /// a window, a feature's control while it is in one, and the window's own close corner once it asks
    /// the user to close it. Null when there is nothing to anchor to, in which case the renderer falls
    /// back to the pet's own placement.
    /// </summary>
    public ScreenRect? CurrentTargetRect(Func<ToolEntry, ScreenRect?> ribbonTarget,
                                         Func<string?, ScreenRect?> anchorTarget,
                                         ScreenRect? closeTarget)
    {
        return Phase switch
        {
            TourPhase.AtRibbon when CurrentTool is { } tool => ribbonTarget(tool),
            TourPhase.InTool when CurrentFeature is { } feature
                => anchorTarget(feature.Anchor) ?? anchorTarget(feature.Name),
            TourPhase.AtClose => closeTarget,
            _ => null,
        };
    }
}
