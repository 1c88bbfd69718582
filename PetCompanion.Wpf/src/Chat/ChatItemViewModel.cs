/*
 * Turns one core chat entry into the state a WPF chat bubble binds to, and renders reply statuses
 * as label, icon and colours. The private constructor copies the entry's reply fields once, so
 * nearly every property is fixed after creation. Only CanEdit and IsLatest change later, and each
 * raises PropertyChanged so bindings refresh. Items are built through From, which can take a
 * predicate that decides which reply actions may appear as buttons.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PetCompanion.Core.Chat;

namespace PetCompanion.Wpf.Chat;

public sealed class ChatItemViewModel : INotifyPropertyChanged
{
    private bool _isLatest;
    private bool _canEdit;

    /// <summary>
    /// Entries without a reply keep their own Text and the empty defaults. When a reply exists, its
    /// Text wins unless it is null.
    /// </summary>
    private ChatItemViewModel(ChatEntry entry, global::System.Func<CompanionAction, bool>? available = null)
    {
        Source = entry;
        IsUser = entry.FromUser;
        _canEdit = entry.FromUser;
        IsDivider = entry.IsDivider;
        var r = entry.Reply;
        Text = r?.Text ?? entry.Text;
        if (r != null)
        {
            Status = r.ActionStatus ?? "";
            Verified = r.ActionVerified;
            Kind = r.Kind;
            StepsTitle = r.StepsTitle;
            Footer = r.Footer;
            IsCloud = r.Source == "cloud";
            CloudPixels = r.CloudPixels;
            Tools = r.Tools;
            Suggestions = r.Suggestions;
            // With no predicate, `available?.Invoke(a) == true` is false for every action, so no
            // buttons appear. Otherwise at most the first three allowed actions are kept.
            ActionButtons = r.ActionButtons.Where(a => available?.Invoke(a) == true).Take(3).ToArray();
            // This parses as (Kind is GuidedSteps or VisualGuide) && (Intent is GuidedSetup or
            // RiskyMacro). For three steps it yields markers "1", "2", "3"; in every other case
            // each step gets "•".
            var numbered = r.Kind is ChatReplyKind.GuidedSteps or ChatReplyKind.VisualGuide &&
                r.Intent is ChatIntent.GuidedSetup or ChatIntent.RiskyMacro;
            Steps = r.Steps.Select((s, i) => new ChatStepItem(numbered ? (i + 1).ToString() : "•", s)).ToList();
        }
    }

    public static ChatItemViewModel From(ChatEntry entry, global::System.Func<CompanionAction, bool>? available = null) => new(entry, available);
    public bool CanEdit { get => _canEdit; set { if (_canEdit == value) return; _canEdit = value; PropertyChanged?.Invoke(this, new(nameof(CanEdit))); } }
    public ChatEntry Source { get; }
    public bool IsUser { get; }
    public bool IsDivider { get; }
    public bool IsReply => !IsUser && !IsDivider;
    public ChatReplyKind Kind { get; }
    public bool IsGuideStep => Kind == ChatReplyKind.VisualGuide;
    public bool Verified { get; }
    public string Status { get; } = "";
    public bool HasStatus => Status.Length > 0;
    /// <summary>
    /// "applied" and "completed" get their specific labels only when Verified. An unverified
    /// "applied" falls through to "Update".
    /// </summary>
    public string StatusLabel => Status switch
    {
        "suggested" => "Suggested",
        "applied" when Verified => "Settings applied",
        "approved" => "Approved",
        "running" => "Running",
        "awaiting_approval" => "Approval required",
        "completed" when Verified => "Verified",
        "partial" => "Partially completed",
        "needs_input" => "Input needed",
        "blocked" => "Blocked",
        "unverified" => "Needs verification",
        "cancelled" => "Stopped",
        "invalid_arguments" or "unsupported" or "failed" or "stale" => "Could not complete",
        _ => "Update"
    };
    /// <summary>
    /// The `is ... or ...` pattern binds before `&amp;&amp;`, so all three statuses need Verified
    /// for the check mark. An unverified "completed" shows "!".
    /// </summary>
    public string StatusIcon => Status is "applied" or "suggested" or "completed" && Verified
        ? "✓" : Status == "awaiting_approval" ? "▶" : "!";
    public string StatusColor => Status is "applied" or "suggested" or "completed" && Verified
        ? "#13264B" : Status is "failed" or "stale" or "invalid_arguments" ? "#B42318" : "#9A6700";
    public string StatusBackground => Status is "applied" or "suggested" or "completed" && Verified
        ? "#E8EFFF" : Status is "failed" or "stale" or "invalid_arguments" ? "#FEF0EF" : "#FFF8E6";
    public string Text { get; }
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
    public string StepsTitle { get; }
    public bool HasStepsTitle => !string.IsNullOrWhiteSpace(StepsTitle);
    public IReadOnlyList<ChatStepItem> Steps { get; } = global::System.Array.Empty<ChatStepItem>();
    public bool HasSteps => Steps.Count > 0;
    public string Footer { get; }
    public bool IsCloud { get; }
    public int CloudPixels { get; }
    /// <summary>
    /// For example, 1 gives "1 Pixel" and 2 gives "2 Pixels". Zero or negative values omit the
    /// count.
    /// </summary>
    public string CloudLabel => CloudPixels > 0 ? $"☁ Cloud answer · {CloudPixels} Pixel{(CloudPixels == 1 ? "" : "s")}" : "☁ Cloud answer";
    public bool HasFooter => !string.IsNullOrWhiteSpace(Footer);
    public IReadOnlyList<ChatToolCard> Tools { get; } = global::System.Array.Empty<ChatToolCard>();
    public bool HasTools => Tools.Count > 0;
    public IReadOnlyList<ChatSuggestion> Suggestions { get; } = global::System.Array.Empty<ChatSuggestion>();
    public IReadOnlyList<CompanionAction> ActionButtons { get; } = global::System.Array.Empty<CompanionAction>();
    public bool ShowActions => IsLatest && ActionButtons.Count > 0;

    /// <summary>
    /// ShowSuggestions and ShowActions are derived from this flag and have no notification of their
    /// own. They must be raised here or the UI would keep showing them on older messages.
    /// </summary>
    public bool IsLatest
    {
        get => _isLatest;
        set
        {
            if (_isLatest == value) return;
            _isLatest = value;
            PropertyChanged?.Invoke(this, new(nameof(IsLatest)));
            PropertyChanged?.Invoke(this, new(nameof(ShowSuggestions)));
            PropertyChanged?.Invoke(this, new(nameof(ShowActions)));
        }
    }

    public bool ShowSuggestions => IsLatest && Suggestions.Count > 0;
    public event PropertyChangedEventHandler? PropertyChanged;
}
