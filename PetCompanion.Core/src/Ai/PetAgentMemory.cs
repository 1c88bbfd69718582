using System.Text.Json.Nodes;
using PetCompanion.Core.Chat;

namespace PetCompanion.Core.Ai;

/// <summary>
/// What one conversation remembers between questions: the exchanges, the user's own words, the
/// last tool and task, lookups already made and the results of host actions. Shared by the
/// agent and the smart pet so a new agent can continue the same conversation.
/// </summary>
public sealed class PetAgentMemory
{
    /// <summary>How many host results ride along with the next request.</summary>
    public const int KeptActionResults = 4;

    /// <summary>The remembered exchanges, oldest first, at most <see cref="PetAgent.RememberedExchanges"/> of them.</summary>
    public List<AiMessage> History { get; } = new();

    /// <summary>The user's own messages this conversation, oldest first.</summary>
    public List<string> UserNotes { get; } = new();

    /// <summary>Things the pet has already said this conversation.</summary>
    public HashSet<string> Said { get; } = new(StringComparer.Ordinal);

    /// <summary>Reference lookups already made, by call and arguments.</summary>
    public Dictionary<string, (string Body, string[] Shown)> Cache { get; } = new(StringComparer.Ordinal);

    /// <summary>Results of host actions, newest last, read by the model as events.</summary>
    public List<string> ActionResults { get; } = new();

    public string? LastTool { get; set; }
    public string? LastAnswer { get; set; }
    public string? Plan { get; set; }
    public string LatestRoute { get; set; } = "";
    public string ConversationContext { get; set; } = "";
    public OperationTask? Operations { get; set; }
    internal ToolTaskState? ToolTask { get; set; }

    /// <summary>A question and its English meaning, as last read.</summary>
    public (string Question, string English)? Meaning { get; set; }

    /// <summary>When the last Revit-model task was asked for.</summary>
    public DateTimeOffset LastRevitTask { get; set; } = DateTimeOffset.MinValue;

    /// <summary>The last "which tool did you mean" question, its candidates and when it was asked.</summary>
    public (string Question, string[] Tools, DateTimeOffset At)? Clarification { get; set; }

    /// <summary>Whether what the user said earlier may be looked up again.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Keeps one exchange, dropping the oldest beyond <see cref="PetAgent.RememberedExchanges"/>.</summary>
    public void Remember(string question, string answer)
    {
        History.Add(AiMessage.User(question));
        History.Add(AiMessage.Assistant(answer));
        var over = History.Count - PetAgent.RememberedExchanges * 2;
        if (over > 0) History.RemoveRange(0, over);
    }

    /// <summary>Keeps the user's own words.</summary>
    public void Note(string query)
    {
        if (!string.IsNullOrWhiteSpace(query)) UserNotes.Add(query.Trim());
    }

    /// <summary>
    /// The user's earlier messages numbered oldest first ("1. …"), the newest kept when they don't
    /// all fit in <paramref name="characters"/>. Empty when there are none.
    /// </summary>
    public string Numbered(string question, int characters)
    {
        var lines = new List<string>();
        var used = 0;
        for (var i = UserNotes.Count - 1; i >= 0; i--)
        {
            if (i == UserNotes.Count - 1 && UserNotes[i] == question.Trim()) continue;
            var line = $"{i + 1}. {UserNotes[i]}";
            if (used + line.Length > characters) break;
            lines.Insert(0, line);
            used += line.Length + 1;
        }
        return string.Join("\n", lines);
    }

    /// <summary>Keeps what a capability the model called reported.</summary>
    public void RecordCapability(string id, JsonObject args, CapabilityResult result) =>
        Keep($"{id}: {result.Status}. {result.Message}");

    /// <summary>Keeps what the host did with a button the user pressed.</summary>
    public void RecordAction(CompanionAction action, CompanionActionOutcome outcome, string result) =>
        Keep($"{action.Label}: {outcome}. {result}");

    private void Keep(string line)
    {
        ActionResults.Add(line);
        if (ActionResults.Count > KeptActionResults) ActionResults.RemoveRange(0, ActionResults.Count - KeptActionResults);
    }

    /// <summary>Forgets the whole conversation.</summary>
    public void Clear()
    {
        History.Clear();
        UserNotes.Clear();
        Said.Clear();
        Cache.Clear();
        ActionResults.Clear();
        LastTool = null;
        LastAnswer = null;
        Plan = null;
        LatestRoute = "";
        ConversationContext = "";
        Operations = null;
        ToolTask = null;
        Meaning = null;
        LastRevitTask = DateTimeOffset.MinValue;
        Clarification = null;
    }
}
