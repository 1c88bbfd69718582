using PetCompanion.Core.Ai;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PetCompanion.Core.Chat;

/// <summary>The local brain wrapped in the assistant's product services: navigation commands,
/// its tool catalog, and its grounding facts.</summary>
public sealed partial class ProductBrain : IPetBrain
{
    private bool _offerCloud;
    private readonly IPetBrain _local;
    private IAccountContextSource? _source;
    private string? _presentedApproval;
    private const double MetresPerFoot = 0.3048;
    private PurchaseIntent.Match? _lastProduct;
    private bool _clarifying;
    private string? _turnQuestion;
    private System.Func<CompanionAction, System.Threading.CancellationToken, System.Threading.Tasks.Task<ChatReply>>? _uiExecutor;
    private System.Func<CompanionAction, bool>? _uiAvailable;
    private bool _hasDocument;
    private bool _interactiveBusy;
    public ProductBrain(IPetBrain local, ProductKnowledge knowledge, PetCompanion.Core.Ai.PetKnowledge? sources = null)
    {
        _local = local;
        _local.Working += Capabilities.ReportProgress;
        // Localize here too: host companion paths report progress without a Reply to localize through.
        Capabilities.Progress += text => Progress?.Invoke(text.Length == 0 ? text : Localize(text));

        if (sources != null)
        {
            Reference = new CompanionReference(sources);
            _index = new ToolIndex(sources.Tools, sources.Features, sources.Guidance);
        }
        RegisterHostCapabilities();
        if (local is SmartPet smart)
        {
            smart.ReplyLanguageObserved = _conversationPreferences.RecordDetectedLanguage;
            smart.ReplyPreferenceObserved = _conversationPreferences.RecordPreference;
            // Approved operations continue through the assistant's own capability runner,
            // the same one that paused at the confirmation card.
            smart.Capabilities = Capabilities;
            Capabilities.ApprovalCompleted = smart.ContinueOperationsAsync;
            smart.RefreshCapabilities = RefreshCapabilitiesAsync;
            smart.HostTool = ReadHostToolAsync;
            // An action is offered only if both the suggestion rule and the host allow it. An
            // unset ActionAvailable blocks every action.
            smart.ActionAvailable = action => SuggestionWelcome(action) && ActionAvailable?.Invoke(action) == true;
        }
    }
    /// <summary>
    /// Changing to a different account source clears the conversation, so one account's state never
    /// carries over to another. Assigning the same instance again keeps it.
    /// </summary>
    public IAccountContextSource? AccountSource { get => _source; set { if (!ReferenceEquals(_source, value)) { _source = value; Forget(); } } }

    public bool IsAvailable => true;

    /// <summary>Whether the AI on this PC can answer.</summary>
    public bool LocalModelAvailable => _local is PetCompanion.Core.Ai.SmartPet s ? s.LocalAvailable : _local.IsAvailable;

    public event System.Action<string>? Working { add => Progress += value; remove => Progress -= value; }

    private bool CloudAnswering => _local is PetCompanion.Core.Ai.SmartPet s && s.CloudInUse;

    /// <summary>True while answers come from the cloud for every question (explicit cloud mode),
    /// so the UI can say where the answer came from.</summary>
    public bool CloudForEveryQuestion => _local is SmartPet s && s.CloudInUse;
    /// <summary>True when a cloud path exists this session.</summary>
    public bool CloudOfferable => _local is SmartPet s && s.CloudOfferable;

    /// <summary>The local PC brain underneath, for UI surfaces that reach it directly
    /// (the debug panel's settings watcher); null if the brain stack is ever rebuilt.</summary>
    public PetCompanion.Core.Ai.SmartPet? Smart => _local as PetCompanion.Core.Ai.SmartPet;

    /// <summary>The answer's cloud promise, set at its one existence point: the local PC brain,
    /// which resolves cloud mode to the cloud before it ever starts the local model. Null in
    /// quiet chats (the quiet line lives in the footnote row). Answers that used the cloud
    /// (including a declined offer that answered from the PC instead) are relabeled from the
    /// transaction journal's ground truth.</summary>
    public string? WhereAnswersComeFrom => _local is PetCompanion.Core.Ai.SmartPet s && s.CloudModeChosen
        ? "In cloud mode I answer through your Pixy account, 1 AI Pixel per question."
        : null;

    /// <summary>The model's address to a personal account record it requested: refused
    /// outright in cloud mode, too, because the account's identity and settings aren't
    /// project data to share: the model is told to offer the Open Account button instead.</summary>
    private string? CloudWithheld(string name) => _local is PetCompanion.Core.Ai.SmartPet s && s.CloudInUse
        ? name == "license_inventory"
            ? JsonSerializer.Serialize(new { status = "unavailable", detail = "Account records stay on this PC and are not sent to the cloud. Offer the Open Account button instead." })
            : ProjectReads.Contains(name)
                ? (!s.CloudProjectToolsAllowed
                    ? (_projectWithheld = true, JsonSerializer.Serialize(new { status = "unavailable", detail = "Project data stays on this PC: the user has not allowed cloud answers to read the Revit project. Say so plainly and answer from general knowledge. " + (s.LocalAvailable
                    ? "Buttons under the reply let the user ask the AI on this PC, which can read the project, or allow project data in Settings."
                    : "The AI on this PC is not set up, so do not suggest it. A button under the reply opens Settings, where the user can allow cloud answers to read the project.") })).Item2
                    : null)
                : null
        : null;
    /// <summary>True once this turn met a question that reads the project: the reply gets
    /// buttons (ask on this PC, or the Privacy settings) instead of a silent deflection.</summary>
    private bool _projectWithheld;

    /// <summary>One chat turn in cloud mode: the cloud question-answering path with its
    /// friendly problem mapping, plus, when this PC is capable, a route back to it in the
    /// reply's own buttons.</summary>
    private async System.Threading.Tasks.Task<ChatReply?> CloudAwareTurnAsync(string question, bool chip, System.Threading.CancellationToken cancel)
    {
        var smart = _local as PetCompanion.Core.Ai.SmartPet;
        // The per-turn flags are reset before answering. Otherwise a cloud offer or
        // project-withheld state from the previous turn would add buttons to this reply.
        smart?.BeginCloudQuestion(); _offerCloud = false; _projectWithheld = false;
        ChatReply? reply;
        try { reply = await AnswerTurnAsync(question, chip, cancel).ConfigureAwait(false); }
        catch (PetCompanion.Core.Ai.PetCloudException e) when (smart != null)
        {
            reply = Localize(smart.CloudProblemReply(e));
        }
        if (smart == null || reply == null) return reply;
        // The ground truth is the transaction journal, not intent: the model may decline an
        // offered cloud question and answer from the PC, and that answer says local.
        if (smart.TurnUsedCloud)
        {
            // Project-option buttons only apply when the cloud actually answered. A local answer
            // could read the project.
            if (_projectWithheld) reply = WithProjectOptions(smart, reply, question);
            return reply.Source.Length == 0 ? reply.FromCloud(smart.TurnPixels) : reply;
        }

        // A cloud offer is added only when this turn was not answered by the cloud and a cloud
        // path exists. Either the turn asked for the offer, or the operation failed on this PC.
        if ((_offerCloud || (reply.OperationFailed && smart.LastTurnFailedLocally)) && smart.CloudOfferable)
            return WithCloudOffer(smart, reply, question);
        return reply;
    }

    private ChatReply WithCloudOffer(PetCompanion.Core.Ai.SmartPet smart, ChatReply reply, string question)
    {
        var route = CompanionActions.Resolve("cloud-retry", smart.RegisterCloudRetry(question), Reference);
        if (route is null || ActionAvailable?.Invoke(route) != true) return reply;
        // The cloud route goes first, and the row is capped at three buttons, so the reply's own
        // last buttons may drop off.
        var buttons = new[] { route with { Label = Localize(route.Label) } }.Concat(reply.ActionButtons).Take(3).ToArray();
        return reply.WithButtons(buttons);
    }

    /// <summary>Question answered from general knowledge because the cloud was not allowed to
    /// read the project: offer the real routes out, the PC's AI and Settings' privacy choice.
    /// A message that already carries buttons (a saved approval form, a reconnect, a status
    /// note) is never overwritten.</summary>
    private ChatReply WithProjectOptions(PetCompanion.Core.Ai.SmartPet smart, ChatReply reply, string question)
    {
        // A reply that already carries buttons, suggestions or an action status is returned
        // unchanged, so its own controls are never replaced.
        if (reply.ActionButtons.Count > 0 || reply.Suggestions.Count > 0 || reply.ActionStatus != null) return reply;
        var buttons = new List<CompanionAction>();
        // The retry goes to this PC explicitly: once the user asks, the assistant has
        // nothing to shield, and it shares the pending-record expiry with the cloud retry.
        if (smart.LocalAvailable)
        {
            // The local retry is registered through the same pending-question store as the cloud
            // retry, so both expire together.
            var local = CompanionActions.Resolve("local-retry", smart.RegisterCloudRetry(question), Reference);
            if (local != null && ActionAvailable?.Invoke(local) == true) buttons.Add(local with { Label = Localize(local.Label) });
        }
        var settings = CompanionActions.Resolve("settings", "", Reference);
        if (settings != null && ActionAvailable?.Invoke(settings) == true) buttons.Add(settings with { Label = Localize(settings.Label) });
        return buttons.Count == 0 ? reply : reply.WithButtons(buttons.ToArray());
    }

    /// <summary>Whether an offered cloud path can still be acted on: the pending question exists
    /// in the backing brain (cloud mode chose it, or it was offered this session). The button
    /// rows hide this route once it is false.</summary>
    public bool CloudRetryAvailable(string id) => _local is PetCompanion.Core.Ai.SmartPet s && s.Cloud != null && s.CloudRetryPending(id);

    /// <summary>The assistant's one cloud route's own button, tapped: the route's single
    /// consent line (never the generic offer), then the question answered through the cloud
    /// (cloud mode's standing consent) or through this PC the contract asked for.</summary>
    private async System.Threading.Tasks.Task<ChatReply> CloudRetryAsync(CompanionAction action, System.Threading.CancellationToken cancel)
    {
        // The pending question is looked up without being consumed (false). Showing the consent
        // card must leave it available for the "cloud-send" tap that follows.
        if (_local is not PetCompanion.Core.Ai.SmartPet smart || smart.CloudRetryQuestion(action.Target, false) is not string question)
            return Localize(new ChatReply { Text = "That question can't be sent to the cloud any more. Ask it again.", OperationFailed = true });
        if (action.Id == "local-retry") return await LocalRetryAsync(smart, action, question, cancel).ConfigureAwait(false);
        // Before consent is given, a cloud retry only shows the consent card. The "cloud-send"
        // button carries the same target back into this method.
        if (action.Id == "cloud-retry" && !smart.CloudConsentGiven)
        {
            var send = CompanionActions.Resolve("cloud-send", action.Target, Reference);   // back into this question
            return Localize(new ChatReply
            {
                Kind = ChatReplyKind.Answer,
                Text = "Before I send this question to the cloud:\n\n• " + string.Join("\n• ", [
                    "Your question and the recent messages of this chat go to Pixy's server, which asks an AI model for the answer.",
                    "It costs 1 AI Pixel from your Pixy account. If the answer fails, the Pixel is refunded.",
                    smart.CloudProjectContextAllowed || smart.CloudProjectToolsAllowed
                        ? "Your Pixy settings allow cloud answers to read the open Revit project, so the details it needs are sent too."
                        : "Nothing from your Revit project is sent: no selection, no element data, no view.",
                    "Pixy keeps only counts (questions, Pixels), not what you wrote, and asks the AI provider not to keep it either."]),
                ActionButtons = send == null ? [] : [send]
            });
        }
        // Consent is recorded only when the user presses the button under the consent card.
        // Pressing "cloud-retry" never grants it.
        if (action.Id == "cloud-send") smart.GiveCloudConsent();
        // The pending question is consumed here (true), once the question is actually going to be
        // answered.
        smart.CloudRetryQuestion(action.Target, true);
        smart.BeginCloudQuestion(); _offerCloud = false;
        ChatReply? reply;
        // The cloud override is disposed when the block ends, even when an exception is thrown, so
        // later questions return to the normal routing.
        using (smart.CloudForThisQuestion())
        {
            try { reply = await AnswerTurnAsync(question, false, cancel).ConfigureAwait(false); }
            catch (PetCompanion.Core.Ai.PetCloudException e) { return Localize(smart.CloudProblemReply(e)); }
        }
        reply ??= new ChatReply { Text = "The cloud didn't return an answer. Try asking again.", OperationFailed = true };
        // The suggestions remembered for the next turn are taken from this reply.
        _offeredUtterances = reply.Suggestions.Select(s => s.Utterance).ToArray();
        return smart.TurnUsedCloud && reply.Source.Length == 0 ? reply.FromCloud(smart.TurnPixels) : reply;
    }

    /// <summary>A cloud-offered question, run on this PC: the assistant's route explicitly
    /// waives the cloud for this one question (SmartPet.LocalForThisQuestion). A brain with
    /// no local capability yet answers with a note pointing to Settings instead.</summary>
    private async System.Threading.Tasks.Task<ChatReply> LocalRetryAsync(PetCompanion.Core.Ai.SmartPet smart, CompanionAction action, string question, System.Threading.CancellationToken cancel)
    {
        if (!smart.LocalAvailable)
            return Localize(new ChatReply
            {
                Text = "The AI on this PC isn't available right now. Turn it on or finish its download in Settings, then ask again.",
                OperationFailed = true,
            });
        // Consumed before answering, so the same button cannot run the question twice.
        smart.CloudRetryQuestion(action.Target, true);
        smart.BeginCloudQuestion(); _offerCloud = false; _projectWithheld = false;
        ChatReply? reply;
        // Unlike the cloud path, no PetCloudException is caught here, because the question is
        // forced onto this PC.
        using (smart.LocalForThisQuestion())
        {
            reply = await AnswerTurnAsync(question, false, cancel).ConfigureAwait(false);
        }
        reply ??= new ChatReply { Text = "The AI on this PC didn't return an answer. Try asking again.", OperationFailed = true };
        _offeredUtterances = reply.Suggestions.Select(s => s.Utterance).ToArray();
        return reply;
    }

    private string _inspectionScope = "all";

    /// <summary>Translates a text into the conversation's language (language code, text);
    /// a null result keeps the text as it is.</summary>
    public System.Func<string, string, string>? TranslateReply { get; set; }
    private event System.Action<string>? Progress;
    private string? _lastTool;
    private readonly ConversationPreferences _conversationPreferences = new();
    private string Localize(string text)
    {
        // An empty code means no conversation language has been detected yet, so the text is shown
        // as written.
        if (_conversationPreferences.Code.Length != 0)
        {
            var translated = TranslateReply?.Invoke(_conversationPreferences.Code, text);
            // A null translation keeps the original text, so a failing translator still shows a
            // readable reply.
            if (translated == null) return text;
            text = translated;
        }
        return text;
    }
    /// <summary>Public form of Localize for surfaces that observe events, like the Revit add-in's
    /// debug plane: the user is always shown the localized sentence, never the catalog identifier.</summary>
    public string ConversationText(string text) => Localize(text);
    /// <summary>
    /// The reply text, button labels and suggestion labels are all translated. Targets and
    /// utterances stay unchanged, because other code matches on them.
    /// </summary>
    private ChatReply Localize(ChatReply reply) => reply.WithText(Localize(reply.Text))
        .WithButtons(reply.ActionButtons.Select(a => a with { Label = Localize(a.Label) }).ToArray())
        .WithSuggestions(reply.Suggestions.Select(s => s with { Label = Localize(s.Label) }).ToArray());
    private string? _pendingChange;
    public void RecordActionResult(CompanionAction action, CompanionActionOutcome outcome, string result)
    { if (_local is PetCompanion.Core.Ai.SmartPet local) local.RecordActionResult(action, outcome, CustomerReply.Text(result)); }
    public CompanionReference Reference { get; }
    /// <summary>A normal profile's federated Revit bridge. Null leaves inspection tools unavailable.</summary>
    public ICompanionHostInspection? HostInspection { get; set; }
    public System.Func<CompanionAction, bool>? ActionAvailable { get; set; }
    private readonly ToolIndex _index;
    private IReadOnlyList<string> _openTools = Array.Empty<string>();
    private IReadOnlyList<string> _runnableTools = Array.Empty<string>();
    private readonly Dictionary<string, SettingsDraft> _suggestedSettings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CapabilityResult> _lastToolRuns = new(StringComparer.Ordinal);

    public ConversationState State { get; } = new();
    private string _lastQuestion = "";
    public System.Func<string?> RevitContext { get; set; } = () => null;
    public CapabilityRegistry Capabilities { get; } = new();

    private int _suggestionOffers;

    private string[] _offeredUtterances = Array.Empty<string>();

    /// <summary>Starts the conversation over: approvals, suggested settings, remembered tools
    /// and the preferences picked up so far are dropped, here and in the brain underneath.</summary>
    public void Forget()
    {
        (HostInspection as ICompanionSettingsHistory)?.ClearSettingsHistory();
        _presentedApproval = null;
        _conversationPreferences.Clear();
        _suggestedSettings.Clear();
        _lastToolRuns.Clear();
        Capabilities.ForgetApprovals();
        State.Reset();
        _inspectionScope = "all";
        _lastProduct = null;
        _lastTool = null;
        _clarifying = false;
        _suggestionOffers = 0;
        _lastQuestion = "";
        _local.Forget();
    }

    /// <summary>Starts over for an edited message: the user's last earlier requests are handed
    /// back to the brain as historical context.</summary>
    public void RestoreRevisionContext(IEnumerable<ChatEntry> prefix, string? note = null)
    {
        // Forget runs first, so the earlier requests go into an empty history as context and are
        // not mixed with old state.
        Forget();
        // Only the last eight user messages are kept. Replies from the assistant are left out.
        var earlier = string.Join("\n", prefix.Where(e => e.FromUser).TakeLast(8).Select(e => e.Text));
        if (earlier.Length > 0 && _local is IFactPhraser phraser)
            phraser.RememberExchange("Earlier user requests in this conversation (historical context):\n" + earlier,
                note ?? "The user is editing a later message. Previous model changes remain. Inspect current Revit state before acting.");
    }

    /// <summary>The idea in a suggestion-style question, its lead-in wording stripped; empty
    /// when the wording only talks about having an idea.</summary>
    internal static string IdeaIn(string question)
    {
        // Strips any run of greeting words, then one lead-in phrase such as "my idea is" or
        // "feature request:", leaving the idea itself. For example, "ok, so my idea is: add a door
        // tag" becomes "add a door tag".
        var idea = System.Text.RegularExpressions.Regex.Replace(question.Trim(), "^(?:(?:ok|so|well|hey|hi|please)[,!. ]+)*(?:(?:my|the|an?) idea (?:is|would be)|idea\\s*:|i (?:suggest|propose|wish|would like|want)(?: (?:that|to suggest|to propose))?|suggestion\\s*:|feature request\\s*:|it would be (?:great|nice|good|cool) if)\\s*[:,-]?\\s*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim('.', '!', ' ');
        // Meta without wording cues ("i have an idea", "can you suggest a feature"): the
        // pet answers and offers a form rather than sending an empty record. A longer
        // sentence carries an idea of its own.
        if (System.Text.RegularExpressions.Regex.IsMatch(idea, "^(?:i (?:have|got)|here'?s|can i|can you|could you|i want to|i'd like to|let me|how (?:do|can) i)?\\b.{0,40}\\b(idea|suggestion|feature|request)s?\\b.{0,60}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            && !System.Text.RegularExpressions.Regex.IsMatch(idea, "\\b(make|add|implement|allow|support|let|create|automatic\\w*|should|could|would)\\b.*\\b(you|pixy|it|tool|model|revit)\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            && idea.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Length <= 16) return "";
        // Fewer than 8 characters counts as no idea. Anything longer than 1800 characters is cut
        // to 1800.
        return idea.Length < 8 ? "" : idea.Length > 1800 ? idea[..1800] : idea;
    }

    /// <summary>A suggestion form's starting draft: the wording as the text, and as the subject
    /// the tool the wording mentions or, failing that, the one tool it clearly matches; anything
    /// less stays empty: a wrong subject is worse than none.</summary>
    public FeatureSuggestionDraft DraftFor(CompanionAction action)
    {
        var text = action.Target.Trim();
        var subject = _index?.Mentioned(text).FirstOrDefault()?.Name
            ?? (_index?.Search(text, 1) is { Count: 1 } s1 && s1[0].Score >= 8 ? s1[0].Tool.Name : "");
        return new FeatureSuggestionDraft(text, subject);
    }

    /// <summary>True for questions from the personal account surface: answered through the
    /// user's own account connection, never audited as catalog misses, and this brain never
    /// acts on them. A thin public face over the interpreter, which owns the decision.</summary>
    public static bool IsAccountQuestion(string question) => new ConversationState().Begin(question).IsPrivate;

    private static bool Has(string q, string pattern) => ConversationState.Has(q, pattern);
    private static ChatReply Answer(string text) => new() { Kind = ChatReplyKind.Answer, Text = text };
    /// <summary>The card's narrow welcome rule: actions other than suggestion offers always pass;
    /// SUGGESTING questions may pass freely (the user just asked about suggesting), and
    /// two suggestion offers in a session is enough for anyone.</summary>
    private bool SuggestionWelcome(CompanionAction action)
    {
        if (action.Kind != CompanionActionKind.FeatureSuggestion) return true;
        // "Wanting ideas" is judged from the last question asked, not from the action.
        var wantsIdeas = Has(_lastQuestion, @"\b(suggest\w*|request\w*|idea|send|submit|propose|feature)\b");
        // After two offers, more suggestion buttons appear only when the question itself is about
        // suggesting. Every offer that is allowed adds to the count, including these.
        if (_suggestionOffers >= 2 && !wantsIdeas) return false;
        _suggestionOffers++;
        return true;
    }

    /// <summary>Tool argument values as plain text: booleans as true/false, numbers in the
    /// invariant culture; over-long names or values are left out.</summary>
    private static Dictionary<string, string> PlainValues(JsonObject values)
    {
        var plain = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, node) in values)
        {
            // Booleans are checked before numbers. Numbers use the round-trip format in the
            // invariant culture, so the output doesn't depend on the locale's decimal separator.
            var text = node is JsonValue flagValue && flagValue.TryGetValue<bool>(out var flag) ? (flag ? "true" : "false")
                : node is JsonValue numberValue && numberValue.TryGetValue<double>(out var number) ? number.ToString("R", CultureInfo.InvariantCulture)
                : node?.ToString() ?? "";
            // Entries with an empty key, a key over 60 characters or a value over 200 characters
            // are left out. Keys are compared ignoring case, so a later key that differs only in
            // case replaces the earlier one.
            if (key.Length > 0 && key.Length <= 60 && text.Length <= 200) plain[key.Trim()] = text.Trim();
        }
        return plain;
    }

    /// <summary>A selection of elements for the knowledge bases: the wording narrows to the one
    /// element group whose category, family and type words it mentions most. Null when nothing
    /// matches or the best matches tie.</summary>
    internal static SelectedElement? PickElement(string text, SelectionInspection snapshot)
    {
        HashSet<string> wanted = Words(text)
            .Where(w => !GenericWords.Contains(w))
            .ToHashSet();
        // If the text holds only generic words, nothing can narrow the selection.
        if (wanted.Count == 0) return null;
        // Grouping by category, family and type means identical elements count once, so selecting
        // many copies of one element never creates a tie. Each group's score is the number of
        // distinct wanted words its own words contain.
        var scored = snapshot.Elements.GroupBy(e => (e.Category, e.Family, e.Type))
            .Select(g => (Element: g.First(), Score: Words(g.Key.Category + " " + g.Key.Family + " " + g.Key.Type).Distinct().Count(wanted.Contains)))
            .Where(s => s.Score > 0).OrderByDescending(s => s.Score).ToArray();
        // A tie among different elements is genuinely ambiguous.
        return scored.Length == 0 || (scored.Length > 1 && scored[1].Score == scored[0].Score) ? null : scored[0].Element;
    }

    /// <summary>
    /// Words need at least three characters, which drops short tokens like "of" and "is" before
    /// stemming.
    /// </summary>
    private static IEnumerable<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), "[a-z][a-z0-9]{2,}").Select(m => Stem(m.Value));

    // Minimal English stemming so singular and plural wordings match one element
    // family ("shelves" == "shelf", "boxes" == "box") without a stemmer dependency.
    private static string Stem(string w)
    {
        // "shelves" ends in "es" after "v", so it stays "shelve" and does not meet "shelf". Only
        // the "ies", sibilant "es" and plain "s" endings are handled.
        if (w.EndsWith("ies")) return w[..^3] + "y";
        if (Regex.IsMatch(w, "(x|s|z|ch|sh)es$")) return w[..^2];
        // "ss" endings such as "glass" are kept whole, so they don't lose a letter and turn into
        // "glas".
        return w.EndsWith('s') && !w.EndsWith("ss") ? w[..^1] : w;
    }

    /// <summary>The BARE project read: selection parameters (what answers "measure the thicknesses
    /// of these" or "tell me what this is") or, when the wording names one of several selected
    /// elements, that element's family/type/parameters.</summary>
    private async Task<ChatReply> SelectionReplyAsync(string question, bool parameters, CancellationToken cancel)
    {
        var snapshot = await ReadSelectionAsync(parameters, cancel);
        // "what is the width of this": a count marked parameters that carries NO type data,
        // next to read paths that DO ("what is this window?" through ReadSelectedElementAsync).
        // When narrowing finds exactly one of those elements the user is pointing at, give
        // that element's answer; several chosen elements always summarize (the count is context).
        if (parameters && snapshot is { Count: > 1, Unavailable: null } && !snapshot.ParametersIncluded
            && HostInspection is ICompanionProjectAnalysis analysis && PickElement(question, snapshot) is { } picked)
        {
            try
            {
                // The single-element read is limited to 15 seconds. A timeout or a failure falls
                // back to the plain selection answer below.
                var one = await analysis.ReadSelectedElementAsync(picked.Id, cancel).WaitAsync(TimeSpan.FromSeconds(15), cancel);
                if (one.Unavailable == null && one.Elements.Count == 1)
                {
                    var reply = SelectionAnswers.Compose(one, true, Offerable, Reference, false);
                    // The opening words are rewritten so the user can see one element was picked
                    // from the selection. For example, with 4 selected, "You've selected one"
                    // becomes "Of the 4 selected elements, here's the".
                    return reply.WithText(System.Text.RegularExpressions.Regex.Replace(reply.Text, "^You've selected one", $"Of the {snapshot.Count} selected elements, here's the"));
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch { /* the plain selection answer below */ }
        }
        return SelectionAnswers.Compose(snapshot, parameters, Offerable, Reference, false);
    }
}
