namespace PetCompanion.Core.Chat;

/// <summary>A guided walkthrough the user is currently inside.</summary>
public sealed record GuidePosition(GuideKind Kind, string Id, int Index);

/// <summary>
/// One conversation, with memory of what was suggested and where you are in a guide. A
/// typed yes or no is enough, because there is only one conversation to say it about.
/// </summary>
public sealed class ConversationContext
{
    /// <summary>How long a stretch of silence before we start over.</summary>
    public static readonly TimeSpan Expiry = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The clock is injectable so expiry can be driven by a fixed or stepped time source instead of
    /// the wall clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private DateTimeOffset _lastActivity;

    public ConversationContext(Func<DateTimeOffset>? clock = null)
    {
        _clock = clock ?? (() => DateTimeOffset.Now);
        // Construction counts as activity, so the first BeginTurn never finds a stale state unless
        // the clock has moved past Expiry.
        _lastActivity = _clock();
    }

    /// <summary>The tool the user is currently working with, if the guide has named one.</summary>
    public string? ToolId { get; set; }

    /// <summary>The tools Petty last suggested, best first.</summary>
    public List<string> Suggestions { get; private set; } = new();

    /// <summary>Which guide we are in, and where, or null.</summary>
    public GuidePosition? Guide { get; set; }

    /// <summary>The reply Petty just gave, for "again".</summary>
    public ChatReply? LastReply { get; set; }

    /// <summary>What Petty just talked about, for "and for floors?".</summary>
    public ChatIntent LastIntent { get; set; }

    /// <summary>The question still waiting for the user's answer.</summary>
    public PendingQuestion Pending { get; set; }

    /// <summary>How many turns this conversation has had.</summary>
    public int Turns { get; private set; }

    /// <summary>Note the start of a turn, and take the state away if it has gone stale.</summary>
    public void BeginTurn()
    {
        var now = _clock();
        // Strictly greater: a gap of exactly fifteen minutes keeps the state. Only the gap since
        // the previous turn counts, not the conversation's total age.
        if (now - _lastActivity > Expiry)
        {
            Reset();
        }
        // Updated after the check, so each turn measures the silence before it; Reset leaves Turns
        // and the activity time untouched.
        _lastActivity = now;
        Turns++;
    }

    /// <summary>The tools Petty last suggested, best first, at most five.</summary>
    public void SetSuggestions(IEnumerable<string> toolIds) => Suggestions = toolIds.Take(5).ToList();

    /// <summary>Forget everything.</summary>
    public void Reset()
    {
        // Every remembered field goes back to its start value, so an expired guide, pending
        // question or suggestion list cannot be answered by a later yes or no.
        ToolId = null;
        Suggestions = new();
        Guide = null;
        LastReply = null;
        LastIntent = ChatIntent.Unknown;
        Pending = PendingQuestion.None;
    }
}
