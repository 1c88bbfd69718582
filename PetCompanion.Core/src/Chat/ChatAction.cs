using System;
using System.Collections.Generic;
using System.Linq;
using PetCompanion.Core.Navigation;

namespace PetCompanion.Core.Chat;

public sealed record ChatAction(ChatActionKind Kind, IReadOnlyList<string> ToolIds, string Title = "", RevitGuidePlan Guide = null)
{
    public static ChatAction ShowTool(string toolId) => new(ChatActionKind.ShowTool, new[] { toolId });

    public static ChatAction Tour(IReadOnlyList<string> toolIds, string title) =>
        new(ChatActionKind.TourTools, toolIds, title);

    public static ChatAction GuideRevit(RevitGuidePlan plan) =>
        new(ChatActionKind.GuideRevit, System.Array.Empty<string>(), plan.Title, plan);
}

public sealed class ChatReply
{
    public ChatReplyKind Kind { get; init; }
    // What the user reads (FAQ answer, capabilities list, troubleshooting). SpokenText is what gets said aloud.
    public string Text { get; init; } = "";
    // A step-by-step procedure, shown as a numbered list when non-empty. Keeping the steps separate lets the UI number them
    // instead of embedding "1. 2. 3." in prose.
    public IReadOnlyList<string> Steps { get; init; } = System.Array.Empty<string>();
    public string StepsTitle { get; init; }
    public string Footer { get; init; }
    public IReadOnlyList<ChatToolCard> Tools { get; init; } = System.Array.Empty<ChatToolCard>();
    public IReadOnlyList<ChatSuggestion> Suggestions { get; init; } = System.Array.Empty<ChatSuggestion>();
    public ChatAction Action { get; init; }
    public IReadOnlyList<CompanionAction> ActionButtons { get; init; } = System.Array.Empty<CompanionAction>();

    /// <summary>Buttons the customer can press to accept the model's offer. The plan is attached HERE, at display time,
    /// from the brain's own pending store — the model never produces, echoes, or picks a button or id. Pressing a button
    /// can only run the id this code stored.</summary>
    public ChatReply WithButtons(IReadOnlyList<CompanionAction> buttons) => new()
    { Kind = Kind, Text = Text, StepsTitle = StepsTitle, Steps = Steps,
      Footer = Footer, Tools = Tools, Suggestions = Suggestions, Action = Action, Intent = Intent,
      ActionButtons = buttons, OperationFailed = OperationFailed, ActionStatus = ActionStatus,
      ActionVerified = ActionVerified, Source = Source, CloudPixels = CloudPixels };
    /// <summary>Follow-up prompts attached at display time, the same way offer buttons are. Empty hides the row, so
    /// menu replies (tools, history) never get suggestions that would only repeat their own buttons.</summary>
    public ChatReply WithSuggestions(IReadOnlyList<ChatSuggestion> suggestions) => new()
    { Kind = Kind, Text = Text, StepsTitle = StepsTitle, Steps = Steps,
      Footer = Footer, Tools = Tools, Suggestions = suggestions, Action = Action, Intent = Intent,
      ActionButtons = ActionButtons, OperationFailed = OperationFailed, ActionStatus = ActionStatus,
      ActionVerified = ActionVerified, Source = Source, CloudPixels = CloudPixels };
    /// <summary>The same reply with its readable text replaced.</summary>
    public ChatReply WithText(string text) => new()
    { Kind = Kind, Text = text, StepsTitle = StepsTitle, Steps = Steps,
      Footer = Footer, Tools = Tools, Suggestions = Suggestions, Action = Action, Intent = Intent,
      ActionButtons = ActionButtons, OperationFailed = OperationFailed, ActionStatus = ActionStatus,
      ActionVerified = ActionVerified, Source = Source, CloudPixels = CloudPixels };
    /// <summary>The same reply marked as answered by the cloud service, with the pixels it sent there.</summary>
    public ChatReply FromCloud(int pixels) => new()
    { Kind = Kind, Text = Text, StepsTitle = StepsTitle, Steps = Steps,
      Footer = Footer, Tools = Tools, Suggestions = Suggestions, Action = Action, Intent = Intent,
      ActionButtons = ActionButtons, OperationFailed = OperationFailed, ActionStatus = ActionStatus,
      ActionVerified = ActionVerified, Source = "cloud", CloudPixels = pixels };

    /// <summary>true = a customer could not be served, so the connection indicator goes red. Set by code alone (a cloud
    /// outage, a failed Revit operation) — never because the model's prose sounds unhappy.</summary>
    public bool OperationFailed { get; init; }

    /// <summary>Outcome reported by the OS tool broker (`completed`/`applied`/`unverified`/`cancelled`/`failed`/
    /// `rejected`). `completed` on the `result` event means a real full pass, never a timeout masked as success.</summary>
    public string ActionStatus { get; init; }

    /// <summary>true only when the broker independently confirmed the requested state. A bounded timeout returns a
    /// partial, unverified result instead of inventing success.</summary>
    public bool ActionVerified { get; init; }

    /// <summary>What answered this turn: empty = the local BIM corpus, "cloud" = the production service (chat or RAG).
    /// The panel shows it only while cloud AI is enabled.</summary>
    public string Source { get; init; } = "";
    public int CloudPixels { get; init; }

    /// <summary>The reply's own testable version, for the chat diagnostics to record — the model's intents exist
    /// only inside this one process.</summary>
    public ChatIntent Intent { get; init; }

    /// <summary>What the assistant should say aloud: the text, followed by the steps title and steps when there are any.</summary>
    public string SpokenText => ResponseStyle.ForSpeech(
        Steps.Count == 0 ? Text : $"{Text} {StepsTitle} {string.Join(" ", Steps)}");
}

public sealed record ChatEntry(bool FromUser, string Text, ChatReply Reply, bool IsDivider = false);

public sealed class ChatSession
{
    public const int MaxEntries = 80;
    private readonly List<ChatEntry> _entries = new();
    private System.Guid _conversationId = System.Guid.NewGuid();
    // Messages whose conversation has not yet been opened on disk. For a new prompt that file must not be
    // created until the turn calls back successfully; otherwise upstream failure leaves an empty history shell.
    private readonly List<(System.Guid Id, SavedChatMessage Message)> _pendingSaves = new();
    private readonly System.Collections.Generic.HashSet<System.Guid> _started = new();
    public PetCompanion.Core.Diagnostics.ChatDiagnostics Diagnostics { get; } = new();

    public ChatSession(ChatEngine engine, ChatHistoryStore history = null)
    {
        Engine = engine;
        History = history;
    }

    public ChatHistoryStore History { get; }
    public string HistoryError { get; private set; }

    /// <summary>Raised on the UI thread whenever the save status changes, so the panel can warn (and recover) the
    /// moment saving drops, not only when a file happens to open.</summary>
    public event System.Action HistoryStatusChanged;
    public System.Guid ConversationId => _conversationId;

    public void SavePendingHistory()
    {
        if (History is null) return;
        try
        {
            // Each pass drains one contiguous run of messages that share a conversation id, so a
            // turn's records are appended to one file in order and removed only after Append
            // returns. If Append throws, the run stays queued and the next save retries it.
            while (_pendingSaves.Count > 0)
            {
                var id = _pendingSaves[0].Id;
                var block = _pendingSaves.TakeWhile(p => p.Id == id).Select(p => p.Message).ToArray();
                // A conversation counts as started only once a user message has been added to it
                // or it was resumed from history. Until then none of its messages are written, so
                // a prompt that never gets answered leaves no history file behind.
                if (!_started.Contains(id))
                {
                    // Everything queued after this run also stays queued, so the order of later
                    // conversations is kept.
                    if (id == _conversationId) break; // First record of the current turn is still in flight.
                    _pendingSaves.RemoveRange(0, block.Length); // Defensive recovery for final messages never opened.
                    continue;
                }
                History.Append(id, block);
                _pendingSaves.RemoveRange(0, block.Length);
            }
            // The error clears only when the whole queue drained or stopped at the unstarted
            // current conversation.
            HistoryError = null;
        }
        catch { HistoryError = "Could not save chat locally. Unsaved messages may be lost when Revit closes."; }
        // Raised on success and on failure alike, so the panel also learns when saving has
        // recovered.
        HistoryStatusChanged?.Invoke();
    }

    public ChatEngine Engine { get; }
    public IPetBrain Brain { get; set; }
    public IReadOnlyList<ChatEntry> Entries => _entries;
    /// <summary>Raised after each entry. The UI subscribes to paint the entry without re-rendering everything.</summary>
    public event Action<ChatEntry> EntryAdded;

    /// <summary>Raised when the transcript is cleared or a conversation is replaced, so views rebuild from Entries.</summary>
    public event Action TranscriptReset;

    /// <summary>Prime an empty conversation with its opening actions after the view has had a chance to subscribe.
    /// Creating the session shows nothing; the panel calls this on reveal instead.</summary>
    public void EnsureWelcome()
    {
        if (_entries.Count == 0) Add(new ChatEntry(false, "", Welcome()));
    }

    /// <summary>
    /// With no ProductBrain wired, the engine's welcome gets null as its source.
    /// </summary>
    ChatReply Welcome() => Engine.Welcome(((Brain as ProductBrain))?.WhereAnswersComeFrom);

    public ChatReply Send(string text)
    {
        using var trace = Diagnostics.BeginTurn("message_local");
        // The local path reports no failure here, and the user's message is recorded before the
        // engine is asked, so it appears first in the transcript and the pending saves.
        Add(new ChatEntry(true, text.Trim(), null));
        var reply = Engine.Ask(text);
        Add(new ChatEntry(false, "", reply));
        return reply;
    }

    /// <summary>Ask the wired brain (cloud) — the full model + knowledge pack. Falls back to the local engine when none is
    /// wired or it is unavailable.</summary>
    public async System.Threading.Tasks.Task<ChatReply> SendAsync(string text, System.Threading.CancellationToken cancel)
    {
        var brain = Brain;
        // An unwired or unavailable brain falls back to the synchronous local engine. That path
        // takes no cancellation.
        if (brain is not { IsAvailable: true }) return Send(text);
        using var trace = Diagnostics.BeginTurn("message");
        Add(new ChatEntry(true, text.Trim(), null));
        ChatReply reply;
        try { reply = await brain.AskAsync(text, cancel); }
        catch (Exception throwEx)
        {
            // The error is recorded and rethrown. The user's message stays in the transcript and
            // the pending saves, with no reply added.
            Diagnostics.Record("turn_error", new { throwEx.GetType().FullName, Cancelled = cancel.IsCancellationRequested });
            throw;
        }
        // A reply that reports a broker outcome is kept even when cancellation was requested, so a
        // completed or failed operation is still shown. A null reply or any other status throws
        // instead when cancel is set.
        if (reply?.ActionStatus is not "completed" and not "applied" and not "unverified" and not "cancelled" and not "failed")
            cancel.ThrowIfCancellationRequested();
        // A null reply that was not cancelled becomes a generic notice, so the UI never gets a
        // null reply.
        reply ??= new ChatReply { Text = "The AI did not complete this request. Check its status in Settings and retry." };
        // Add sanitizes again. This earlier pass makes sure the caller's return value matches what
        // was shown.
        reply = CustomerReply.Sanitize(reply);
        Add(new ChatEntry(false, "", reply));
        return reply;
    }

    /// <summary>Rewrite from a customer's own earlier message. The edit becomes a new conversation, not a mutation of
    /// history, so the saved copies can keep their append-only guarantees while prompt experiments stay
    /// comparable by message identity. Tool offers in the older branch are made inactive in this process: replaying a
    /// destructive button across a changed plan is not something a customer should retain as capability.</summary>
    public void ForkBefore(ChatEntry edited)
    {
        // The match is by reference, so an equal record copy does not count. Only an entry still
        // held in the trimmed transcript can be edited.
        var i = _entries.FindIndex(e => ReferenceEquals(e, edited));
        if (i < 0 || !edited.FromUser)
            throw new InvalidOperationException("This message is no longer available to edit.");
        Diagnostics.Record("message_edit", new { Text = edited.Text });
        // Pending messages are flushed under the old conversation id before it is replaced.
        // Otherwise they would sit behind the new id and never be written.
        SavePendingHistory();

        // Entries before the edited message carry over. Their replies lose their offer buttons, so
        // an old offer cannot be pressed in the new branch.
        var retained = _entries.Take(i).Select(e => e.Reply is null
            ? e
            : e with { Reply = e.Reply.WithButtons(System.Array.Empty<CompanionAction>()) }).ToArray();
        if (Brain is ProductBrain product) product.RestoreRevisionContext(retained, null);
        else Brain?.Forget();
        Engine.NewTopic();
        _conversationId = System.Guid.NewGuid();
        _entries.Clear();
        TranscriptReset?.Invoke();
        // The retained entries pass through Add, so they are saved again under the new id. That
        // file opens as soon as a retained user message is added.
        foreach (var entry in retained) Add(entry);
    }

    string LastReplyText() => _entries.LastOrDefault(e => !e.FromUser && !e.IsDivider && e.Reply is not null)?.Reply.Text;
    /// <summary>
    /// Empty text never counts as recently shown. Only the last four replies are compared, and text
    /// must match exactly.
    /// </summary>
    bool RecentlyShown(string text) => text.Length > 0 &&
        _entries.Where(e => !e.FromUser && !e.IsDivider && e.Reply is not null).TakeLast(4).Any(e => e.Reply.Text == text);

    public ChatReply NewTopic()
    {
        // The flush runs before the id changes, for the same reason as in ForkBefore.
        SavePendingHistory();
        Brain?.Forget();
        Engine.NewTopic();
        _conversationId = System.Guid.NewGuid();
        _entries.Clear();
        TranscriptReset?.Invoke();
        var welcome = Welcome();
        // The welcome is queued under the new id but not written until a user message starts the
        // conversation.
        Add(new ChatEntry(false, "", welcome));
        return welcome;
    }

    /// <summary>Reopen a saved conversation and keep going in it: the model is re-primed with the saved exchanges so it can
    /// answer followups, and new messages continue the saved file.</summary>
    public void ResumeChat(SavedChat chat)
    {
        SavePendingHistory();
        var loaded = chat.Messages.Select<SavedChatMessage, ChatEntry>(m => m.Role switch
        {
            "user" => new ChatEntry(true, m.Text, null),
            "divider" => new ChatEntry(false, m.Text, null, IsDivider: true),
            _ => new ChatEntry(false, "", new ChatReply { Text = m.Text })
        }).TakeLast(MaxEntries - 1).ToList();

        Engine.NewTopic();
        // Reinstate the last operation proposal as a full revision context (plan + offer flag + the topic-change
        // sentinel), so "do it" right after returning still verifies the right plan and "how does your memory work?"
        // still starts a fresh question. The prose alone never could, and a user-level preamble was too weak a marker.
        if (Brain is ProductBrain product)
            product.RestoreRevisionContext(loaded,
                "The user reopened this saved conversation from Chat History to continue it. Earlier model changes may "
                + "have changed since; inspect current Revit state before acting.");
        else Brain?.Forget();
        // New messages continue the saved file. Marking it started lets them append at once,
        // without waiting for a user message.
        _conversationId = chat.Id;
        _started.Add(chat.Id);
        _entries.Clear();
        TranscriptReset?.Invoke();
        Diagnostics.Record("chat_resumed", new { ChatId = chat.Id, Turns = chat.Messages.Count });
        // Show bypasses Add, so loaded entries are neither re-saved nor sanitized, and no
        // chat_entry diagnostics are recorded for them.
        foreach (var entry in loaded) Show(entry);
        // The divider goes only to the view. The next Add appends new messages straight after the
        // saved ones.
        Show(new ChatEntry(false, "Continued from history", null, IsDivider: true));
    }

    /// <summary>Paint an already-stored entry (resume, help) without re-saving it or appending to the conversation file.</summary>
    void Show(ChatEntry entry)
    {
        _entries.Add(entry);
        // This keeps the same 80-entry cap as Add. With 85 entries, the oldest 5 are removed.
        if (_entries.Count > MaxEntries) _entries.RemoveRange(0, _entries.Count - MaxEntries);
        EntryAdded?.Invoke(entry);
    }

    /// <summary>The conversation's one writer for agent outcomes. The transcript inside the brain records what the AI was
    /// TOLD about a result; this turn is what the customer SAW. Without it, resuming a chat after a create rebuilt the
    /// question asking to confirm deleting what had just been created — found live, so it is an incident, not a gap. The
    /// entry carries the same plan identity as the approval it followed, so that when the customer approves from HERE,
    /// the persisted transcript still tells the model exactly what it just achieved.</summary>
    public void ReportAction(ChatReply reply) => Add(new ChatEntry(false, "", CustomerReply.Sanitize(reply)));

    void Add(ChatEntry entry)
    {
        // One rule for every path that puts a reply in front of a customer: a command echo never becomes an
        // incident — not a live send, not the tier rung's, not a reply a resumed conversation carries.
        if (entry.Reply is { } replied) entry = entry with { Reply = CustomerReply.Sanitize(replied) };
        Diagnostics.Record("chat_entry", new
        {
            ConversationId = _conversationId, entry.FromUser, Text = entry.Text,
            ReplyText = entry.Reply?.Text, Steps = entry.Reply?.Steps, Footer = entry.Reply?.Footer,
            ActionStatus = entry.Reply?.ActionStatus, ActionVerified = entry.Reply?.ActionVerified,
            OperationFailed = entry.Reply?.OperationFailed,
            ActionButtons = entry.Reply?.ActionButtons.Select(b => new { b.Label, b.Kind }),
            Divider = entry.IsDivider
        });
        // The start mark is set before the message is queued, so a user message's own record is
        // written in this same call.
        if (entry.FromUser) _started.Add(_conversationId);
        if (History is not null)
        {
            // The record is queued even when it cannot be written yet. SavePendingHistory decides
            // whether it goes to disk now.
            _pendingSaves.Add((_conversationId, ChatHistoryStore.DisplayMessage(entry)));
            SavePendingHistory();
        }
        _entries.Add(entry);
        // Only the in-memory transcript is capped. Saved history is not trimmed.
        if (_entries.Count > MaxEntries) _entries.RemoveRange(0, _entries.Count - MaxEntries);
        EntryAdded?.Invoke(entry);
    }
}
