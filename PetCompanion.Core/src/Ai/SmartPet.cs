/*
 * Puts a local model server and an optional cloud link behind one chat brain, which the pet uses
 * to route, translate, understand, phrase and answer questions and to run multi-step tool
 * operations. Most entry points take a one-slot semaphore and call EnsureEngineAsync to choose and
 * start the engine (the cloud chat model or a local server). They then hand the work to a PetAgent
 * built over that engine, and in their finally block rearm an idle timer that stops the local
 * server. All agents share one PetAgentMemory holding history, the current operation, the tool
 * task and the last translated meaning, and preferences are read fresh through a delegate on every
 * use. Cloud availability is cached from background probes, and scoped counters pin a single call
 * to the cloud or to this machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Messages;

namespace PetCompanion.Core.Ai
{
    /// <summary>
    /// Callers must dispose an instance to stop the local server, the idle timer and any running
    /// download.
    /// </summary>
    public sealed class SmartPet : IContextualPetBrain, IPetBrain, IFactPhraser, IDisposable
    {
        /// <summary>
        /// Upper bound on remembered cloud retries; registering a seventh drops the oldest, so ids
        /// older than that stop resolving.
        /// </summary>
        private const int RetryMemory = 6;
        /// <summary>
        /// Serializes every use of _chat, _agent and _server so only one question drives the engine
        /// at a time; Sleep tries it with a zero wait so it never stops the engine during an
        /// answer.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _gate = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// One memory shared by every agent this class creates, so dropping and rebuilding _agent
        /// keeps history, operations and tool state.
        /// </summary>
        private readonly PetAgentMemory _memory = new PetAgentMemory();
        /// <summary>
        /// Only cleared by Forget; nothing else in this class reads it.
        /// </summary>
        private readonly ConversationState _routing = new ConversationState();
        private readonly Func<PetPreferences> _preferences;
        private readonly PetKnowledge _knowledge;
        /// <summary>
        /// Built lazily on the first ToolSignalAsync call from the knowledge tools, features and
        /// guidance, then reused.
        /// </summary>
        private ToolIndex _toolIndex;
        private readonly Func<string> _name;
        private readonly IPetLog _log;
        /// <summary>
        /// Disarmed at the start of EnsureEngineAsync and rearmed with EffectiveIdleShutdown in
        /// each gated finally; when it fires, StopIfIdle stops the server.
        /// </summary>
        private readonly Timer _idleTimer;
        private LlamaServer _server;
        private PetAgent _agent;
        /// <summary>
        /// _chat is whichever engine the current call uses, the cloud model or the local one; each
        /// switch between them clears _agent so the next agent matches the engine.
        /// </summary>
        private IPetChatModel _chat; private IPetCloudLink _cloud;
        private CloudChatModel _cloudChat;
        /// <summary>
        /// Last known cloud availability with the UTC time it was set; null means unknown, as after
        /// the Cloud link is replaced.
        /// </summary>
        private (PetCloudAvailability State, DateTime At)? _cloudState;
        /// <summary>
        /// 0 or 1, swapped atomically so at most one availability probe runs at a time.
        /// </summary>
        private int _probing;
        /// <summary>
        /// _cloudOnce and _localOnce count open per-call scopes; _turnCloudCalls and _turnPixels
        /// total the cloud calls and charges of one question and are reset by BeginCloudQuestion.
        /// </summary>
        private int _cloudOnce; private int _localOnce; private int _turnCloudCalls; private int _turnPixels;
        /// <summary>
        /// A cached availability younger than this is reused instead of probing again.
        /// </summary>
        private static readonly TimeSpan ProbeAge = TimeSpan.FromMinutes(30);
        /// <summary>
        /// An Offline result expires much sooner, so a cloud that comes back is noticed within
        /// about three minutes.
        /// </summary>
        private static readonly TimeSpan OfflineProbeAge = TimeSpan.FromMinutes(3);
        private LlamaChatModel _localChat;
        /// <summary>
        /// Non-null exactly while DownloadAsync runs, and serves as the in-progress flag for State,
        /// LocalAvailable, NeedsOffer and a second DownloadAsync call.
        /// </summary>
        private CancellationTokenSource _download;
        /// <summary>
        /// When the caller supplied hardware, it is never re-detected in RecheckHardware or
        /// EnsureEngineAsync.
        /// </summary>
        private readonly bool _hardwareGiven;
        private AiProgress _progress;
        private string _lastError;
        private AiModel _activeModel;
        private CapabilityRegistry _capabilities;
        /// <summary>
        /// Last message with its detected language and English; reused only when the exact same
        /// text arrives again.
        /// </summary>
        private (string Question, string Language, string English)? _meaningCache;
        /// <summary>
        /// Set only during a cloud structured tool call; while set, the cloud model sends it as the
        /// turn id and charges go to LastToolPixels instead of the question counters.
        /// </summary>
        private string _toolTurnId;
        /// <summary>
        /// Remembers which turn id belongs to which tool request id, so repeated calls for one
        /// request share a cloud turn.
        /// </summary>
        private (string RequestId, string TurnId)? _toolTurn;
        /// <summary>
        /// Until this UTC moment CurrentRoute will not pick the local engine for tool calls.
        /// </summary>
        private DateTime _localToolRestUntil = DateTime.MinValue;

        /// <summary>
        /// Decides whether a message can be answered as plain conversation. Returns a null reply
        /// with an empty path when no brain is available or the text exceeds 6000 characters, a
        /// null reply with a routing path when the caller must handle it elsewhere, or a
        /// conversational reply with its path.
        /// </summary>
        internal async Task<(ChatReply Reply, string Path)> TryConversationAsync(string question, CancellationToken cancel)
        {
            if (!IsAvailable || question.Length > 6000)
                return (null, "");
            // The wait sits before the try, so cancellation while waiting throws without the
            // finally releasing a slot this call never took.
            await _gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // Workflow false chooses and starts the engine but builds no agent and skips the
                // tool-signal upgrade; the gate below talks to _chat directly.
                await EnsureEngineAsync(question, cancel, false).ConfigureAwait(false);
                // The meaning is read first because ToolSignalAsync matches on the English
                // translation that ReadMeaningAsync stores in memory.
                var (language, english) = await ReadMeaningAsync(question, cancel).ConfigureAwait(false);
                // Any tool signal ends the conversation path: "named_tool" and "tool_match" become
                // path "tool", and the rest (pending task, recent host task, open tool window)
                // become "request".
                if (await ToolSignalAsync(question, cancel).ConfigureAwait(false) is { } signal)
                {
                    // KeepReplyLanguage lets the caller freeze the reply language; otherwise the
                    // detected language applies to the next reply and listeners are told.
                    if (language.Length > 0 && !KeepReplyLanguage) { ReplyLanguage = language; ReplyLanguageObserved?.Invoke(language); }
                    ChatDiagnostics.Current?.Record("early_route", new { outcome = "tool_signal", signal, language, english });
                    return (null, signal is "named_tool" or "tool_match" ? "tool" : "request");
                }
                Working?.Invoke("Reading request…");
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Whether a task or clarification is still open is passed along so the gate can
                // treat a short reply as part of it.
                var decision = await ConversationGate.ReadAsync(_chat, question, _memory.History, PreferredLanguage, cancel, HasConversationTask()).ConfigureAwait(false);
                ChatDiagnostics.Current?.Record("early_route", new
                {
                    path = decision.Path, language = decision.Language,
                    elapsedMs = watch.Elapsed.TotalMilliseconds, toolWork = false,
                    definitions = false, question = question.Length
                });
                // Every detected language sets this reply's language, but only the
                // "language_preference" path also changes the standing preferred language.
                if (decision.Language.Length > 0 && !KeepReplyLanguage)
                {
                    ReplyLanguage = decision.Language;
                    ReplyLanguageObserved?.Invoke(decision.Language);
                    if (decision.Path == "language_preference")
                    {
                        PreferredLanguage = decision.Language;
                        ReplyPreferenceObserved?.Invoke(decision.Language);
                    }
                }
                // Requests and actions are not answered here; the caller runs them through the
                // agent.
                if (decision.Path is "request" or "action")
                    return (null, decision.Path);
                // An unresolved reading marks the open operation as needing interpretation, which
                // makes HasResumableOperations and CurrentOperationTool ignore it.
                if (decision.Path == "unresolved" && _memory.Operations is { } unresolved) unresolved.InterpretationPending = true;
                _memory.Remember(question, decision.Text);
                _memory.LastAnswer = decision.Text;
                _memory.LatestRoute = "conversation";
                // An unresolved path is flagged as a failed operation so the caller can treat the
                // reply as a non-answer.
                return (new ChatReply { Text = decision.Text, OperationFailed = decision.Path == "unresolved" }, decision.Path);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (PetCloudException) { throw; }
            catch (Exception problem)
            {
                // A failed gate read still gets a plain answer.
                ChatDiagnostics.Current?.RecordFailure("early_route", problem);
                // Same marking as the unresolved path, so a failed read never resumes an operation
                // on a guess.
                if (_memory.Operations is { } operation) operation.InterpretationPending = true;
                var fallback = ConversationGate.Unavailable(question, PreferredLanguage);
                _memory.Remember(question, fallback.Text);
                _memory.LatestRoute = "conversation";
                return (new ChatReply { Text = fallback.Text, OperationFailed = true }, fallback.Path);
            }
            finally { _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan); _gate.Release(); }
        }

        /// <summary>
        /// Returns the first tool signal found, checking in order: a named tool in the text or its
        /// translation, any tool search hit, an open task, a host task within five minutes, then
        /// open tool windows reported by the host; null means none.
        /// </summary>
        internal async Task<string> ToolSignalAsync(string question, CancellationToken cancel)
        {
            _toolIndex ??= new ToolIndex(_knowledge.Tools, _knowledge.Features, _knowledge.Guidance);
            // The stored translation is used only if it belongs to this exact message; a
            // translation of an earlier message is ignored.
            var meaning = _memory.Meaning is (var message, var english) && message == question ? english : null;
            // A specific tool name in either the message or its translation is a
            // tool request.
            if (_toolIndex.ActionTargets(question).Count > 0
                || (meaning != null && _toolIndex.ActionTargets(meaning).Count > 0))
                return "named_tool";
            // A limit of one is enough because only the presence of a match matters.
            if (_toolIndex.Search(question, meaning, 1).Count > 0) return "tool_match";
            if (HasConversationTask()) return "pending_task_or_question";
            // A follow-up within five minutes of the last host task counts as a request even with
            // no tool words.
            if (DateTimeOffset.UtcNow - _memory.LastRevitTask < TimeSpan.FromMinutes(5)) return "revit_followup";
            var registry = Capabilities;
            // The host is only asked when that capability is registered, and the reply is awaited
            // inside the caller's gate.
            if (registry is not null && registry.IsAvailable("open_tool_state"))
            {
                var result = await registry.RequestAsync("open_tool_state", new JsonObject(), cancel).ConfigureAwait(false);
                // Any non-empty "tools" array in the evidence counts as an open tool window.
                if (result.Evidence?["tools"] is JsonArray tools && tools.Count > 0)
                    return "open_tool_window";
            }
            return null;
        }

        /// <summary>
        /// Asks the current chat model for a JSON object with a language code and an English
        /// rendering of the message, limited to 120 tokens. A language that does not fit the
        /// message is blanked, and any other failure returns two empty strings.
        /// </summary>
        private async Task<(string Language, string English)> MessageMeaningAsync(string question, CancellationToken cancel)
        {
            // The romanized hint is appended only when PetLanguage finds something for this
            // message, so the prompt varies per message.
            var fit = "For ONE user message give: language = its conversational language as a "
                + "BCP-47 code (for example en, ar, fr, es, de, tr, ru, zh, hi; any "
                + "language is possible; ignore technical and tool names written in "
                + "English); english = the message itself translated into plain English, "
                + "still in the user's own voice (a question stays a question, a request "
                + "stays a request), at most 30 words, keeping tool names, numbers and "
                + "units unchanged. You are a translator: never answer, refuse or comment "
                + "on the message. Romanized writing is its spoken language: Arabic "
                + "written in Latin letters (Arabizi) is ar, so first recover its words. "
                + PetLanguage.RomanizedHint(question) + "Output only the JSON.";
            // Both fields are required and no others are allowed, so a well-formed reply always
            // has exactly these two strings.
            var schema = new JsonObject
            {
                ["type"] = "object", ["additionalProperties"] = false,
                ["required"] = new JsonArray { "language", "english" },
                ["properties"] = new JsonObject
                {
                    ["language"] = new JsonObject { ["type"] = "string" },
                    ["english"] = new JsonObject { ["type"] = "string" }
                }
            };
            try
            {
                // Long messages are cut to their first 1200 characters; a 5000-character message
                // sends characters 0 to 1199 only.
                var reply = await _chat.CompleteJsonFastAsync(new[]
                    {
                        AiMessage.System(fit),
                        AiMessage.User(question.Length > 1200 ? question.Substring(0, 1200) : question)
                    }, schema, 120, cancel).ConfigureAwait(false);
                // Empty content makes JsonNode.Parse throw, which the general catch turns into
                // ("", "").
                var view = System.Text.Json.Nodes.JsonNode.Parse(reply.Content ?? "");
                // Underscores become hyphens, so "pt_BR" is checked and returned as "pt-BR".
                var hostLanguage = view?["language"]?.ToString().Trim().Replace('_', '-') ?? "";
                var translated = view?["english"]?.ToString().Trim() ?? "";
                // True exactly when a romanized hint was added to the prompt; it is passed to the
                // language check as it stands.
                var hasVision = PetLanguage.RomanizedHint(question).Length > 0;
                // A code that does not fit the message is recorded and dropped, so callers see no
                // language rather than a wrong one.
                if (!ConversationRouting.LanguageFitsMessage(question, hostLanguage, hasVision))
                {
                    ChatDiagnostics.Current?.Record("language_unresolved", new { language = hostLanguage });
                    hostLanguage = "";
                }
                // English of any region returns no translation, so an empty English means nothing
                // needs translating; "en-GB" gives ("en-GB", "").
                if (hostLanguage.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                    translated = "";
                return (hostLanguage, translated);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (PetCloudException) { throw; }
            catch (Exception problem)
            {
                // Routing goes on without a language; only cancellation by the caller and cloud
                // refusals propagate.
                ChatDiagnostics.Current?.RecordFailure("message_language", problem);
                return ("", "");
            }
        }

        /// <summary>
        /// True when a clarification was asked within the last ten minutes, or when an operation
        /// younger than thirty minutes still has a step that is pending, blocked, needs input or
        /// awaits approval.
        /// </summary>
        private bool HasConversationTask()
        {
            if (_memory.Clarification is (_, _, var askedAt)
                && DateTimeOffset.UtcNow - askedAt < TimeSpan.FromMinutes(10)) return true;
            var operation = _memory.Operations;
            if (operation is null || DateTimeOffset.UtcNow - operation.Created >= TimeSpan.FromMinutes(30))
                return false;
            // Completed, failed, cancelled and unverified steps never keep a task open.
            return operation.Steps.Any(s => s.Status is "pending" or "blocked" or "needs_input" or "awaiting_approval");
        }

        /// <summary>
        /// Stricter than HasPendingOperations: the latest route must be operations, the task must
        /// be interpreted and under thirty minutes old, and a step awaiting approval does not
        /// count.
        /// </summary>
        internal bool HasResumableOperations =>
            _memory.LatestRoute == "operations"
            && _memory.Operations is { InterpretationPending: false } operation
            && DateTimeOffset.UtcNow - operation.Created < TimeSpan.FromMinutes(30)
            && operation.Steps.Any(s => s.Status is "blocked" or "needs_input" or "pending");

        /// <summary>
        /// No age or interpretation check, and a step awaiting approval does count.
        /// </summary>
        internal bool HasPendingOperations =>
            _memory.LatestRoute == "operations"
            && _memory.Operations is { } operation
            && operation.Steps.Any(s => s.Status is "pending" or "blocked" or "needs_input" or "awaiting_approval");

        // The tool named by the open task's steps if they agree, else null.
        internal string CurrentOperationTool =>
            _memory.LatestRoute == "operations"
            && _memory.Operations is { InterpretationPending: false } operation
            && DateTimeOffset.UtcNow - operation.Created < TimeSpan.FromMinutes(30)
            ? operation.Steps.Select(s => s.Operation.Tool).Distinct().ToArray() is { Length: 1 } tools
                ? tools[0]
                : null
            : null;

        /// <summary>
        /// Cancels every still-open step with a failed-free, unverified receipt, clears the
        /// approval wait and registry approvals, and returns routing to conversation; finished
        /// steps keep their receipts.
        /// </summary>
        internal void CancelOperations()
        {
            if (_memory.Operations is { } operation)
            {
                foreach (var step in operation.Steps.Where(s => s.Status is "pending" or "blocked" or "needs_input" or "awaiting_approval"))
                {
                    step.Status = "cancelled";
                    step.Receipt = new CapabilityResult("cancelled", "Cancelled before execution.", false);
                }
                operation.Approval = null;
                // -1 means no step awaits approval; ContinueOperationsAsync only records into a
                // step when this is zero or more.
                operation.Awaiting = -1;
            }
            Capabilities?.ForgetApprovals();
            _memory.LatestRoute = "conversation";
        }

        /// <summary>
        /// Returns null at once, without taking the gate, when nothing can be resumed.
        /// </summary>
        internal async Task<ChatReply> ResumeOperationsAsync(string question, CancellationToken cancel)
        {
            if (!HasResumableOperations) return null;
            await _gate.WaitAsync(cancel).ConfigureAwait(false);
            // ExecutionAgent may run over DeferredModel, which starts the engine only when the
            // agent first calls the model.
            try { return await ExecutionAgent().ResumeOperationsAsync(question, cancel).ConfigureAwait(false); }
            finally { _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan); _gate.Release(); }
        }

        /// <summary>
        /// Unlike the question paths, this does not check IsAvailable before taking the gate.
        /// </summary>
        internal async Task<ChatReply> DirectOperationAsync(string question, string verb, string tool, CancellationToken cancel)
        {
            await _gate.WaitAsync(cancel).ConfigureAwait(false);
            try { return await ExecutionAgent().DirectOperationAsync(question, verb, tool, cancel).ConfigureAwait(false); }
            finally { _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan); _gate.Release(); }
        }


        // The user's account link. Changing the link throws away what an
        // earlier link said.
        public IPetCloudLink Cloud
        {
            get => _cloud;
            // A new link drops the cached cloud model and availability, so nothing measured on the
            // old link is reused.
            set { _cloud = value; _cloudChat = null; _cloudState = null; }
        }

        // The host saves the preferences through this hook.
        public Action SavePreferences { get; set; }

        // Whether the user's own computer could be answering right now: brain
        // downloaded, the assistant turned on, and no download in progress.
        public bool LocalAvailable =>
            Supported && _preferences().SmartPetEnabled && _download is null && HasModel;

        /// <summary>
        /// Read on every use, so a mode saved elsewhere applies to the next call.
        /// </summary>
        private PetBrainMode BrainMode => _preferences().BrainMode;

        // Whether a cloud answer can be asked for right now: signed in and, as
        // of the last probe, available.
        private bool CloudReady
        {
            // Reading this may start a background probe and returns the cached state, so right
            // after sign-in it stays false until the first probe reports Available.
            get
            {
                if (_cloud is null || !_cloud.SignedIn) return false;
                RefreshCloud();
                return _cloudState?.State == PetCloudAvailability.Available;
            }
        }

        // Whether this question is being answered by the cloud: the user chose
        // it, or this question was routed to the cloud.
        internal bool CloudInUse => _cloud is not null && _localOnce == 0 && (_cloudOnce > 0 || (BrainMode == PetBrainMode.Cloud && CloudReady));

        /// <summary>
        /// True only with a link present, whether or not the cloud is currently available.
        /// </summary>
        public bool CloudModeChosen => _cloud is not null && BrainMode == PetBrainMode.Cloud;

        /// <summary>
        /// Not offered while a call is already pinned to the cloud, nor in LocalOnly mode.
        /// </summary>
        public bool CloudOfferable =>
            BrainMode != PetBrainMode.LocalOnly && _cloudOnce == 0 && CloudReady;

        public bool CloudConsentGiven => _preferences().CloudConsentGiven;

        public bool HasCloud => _cloud is not null;

        /// <summary>
        /// A signed-out link always reports SignedOut, whatever the cache says; no link or no probe
        /// yet gives null.
        /// </summary>
        public PetCloudAvailability? CloudState =>
            _cloud?.SignedIn == false ? PetCloudAvailability.SignedOut : _cloudState?.State;

        internal bool CloudProjectContextAllowed => _preferences().CloudProjectContext;

        internal bool CloudProjectToolsAllowed => _preferences().CloudProjectTools;

        /// <summary>
        /// True once any cloud answer arrived during the current question.
        /// </summary>
        internal bool TurnUsedCloud => _turnCloudCalls > 0;
        internal int TurnPixels => _turnPixels;

        /// <summary>
        /// Set by AskAsync when a non-cloud answer throws; cleared by BeginCloudQuestion.
        /// </summary>
        internal bool LastTurnFailedLocally { get; private set; }

        /// <summary>
        /// Returns at once; the probe runs on the thread pool and only changes _cloudState and, on
        /// a change, raises Changed.
        /// </summary>
        public void RefreshCloud(bool force = false)
        {
            var link = _cloud;
            if (link is null || !link.SignedIn) return;
            // An Offline state ages out after three minutes, any other after thirty; an Available
            // check four minutes old is reused, an Offline one is not.
            var freshness = _cloudState?.State == PetCloudAvailability.Offline
                ? OfflineProbeAge
                : ProbeAge;
            // Force skips the age check but still yields to a probe already running.
            if (!force && _cloudState is (_, var checkedAt) && DateTime.UtcNow - checkedAt < freshness) return;
            // One probe at a time.
            if (Interlocked.Exchange(ref _probing, 1) == 1) return;
            // Fire-and-forget: every exception is caught inside, so nothing surfaces to the caller
            // or goes unobserved.
            _ = Task.Run(async () =>
            {
                try
                {
                    // A probe still running after twenty seconds is cancelled and counts as a
                    // failure, recording Offline.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    var state = await link.ProbeAsync(timeout.Token).ConfigureAwait(false);
                    // Changed listeners hear only real transitions, not every successful probe.
                    var changed = _cloudState?.State != state;
                    _cloudState = (state, DateTime.UtcNow);
                    _log.Info("Smart Pet: cloud answers " + state.ToString().ToLowerInvariant());
                    if (changed) Raise();
                }
                catch (Exception exception)
                {
                    // A failure is remembered for a little while rather than
                    // asking again for each question.
                    _cloudState = (PetCloudAvailability.Offline, DateTime.UtcNow);
                    _log.Warn("Smart Pet: cloud check failed: " + exception.GetType().Name);
                }
                finally { Interlocked.Exchange(ref _probing, 0); }
            });
        }

        /// <summary>
        /// Call before each cloud question so all its model calls share a fresh turn id and its
        /// call and pixel counts start from zero.
        /// </summary>
        internal void BeginCloudQuestion()
        {
            _cloudTurnId = NewTurnId();
            _turnCloudCalls = 0;
            _turnPixels = 0;
            LastTurnFailedLocally = false;
        }

        /// <summary>
        /// While any of these scopes is open, CloudInUse is true unless a local scope is also open,
        /// because _localOnce is checked first.
        /// </summary>
        internal IDisposable CloudForThisQuestion()
        {
            Interlocked.Increment(ref _cloudOnce);
            return new Scope(() => Interlocked.Decrement(ref _cloudOnce));
        }

        /// <summary>
        /// While open, CloudInUse is false whatever the brain mode, so the engine choice stays
        /// local.
        /// </summary>
        internal IDisposable LocalForThisQuestion()
        {
            Interlocked.Increment(ref _localOnce);
            return new Scope(() => Interlocked.Decrement(ref _localOnce));
        }

        /// <summary>
        /// Reflects only the chosen mode, not whether the cloud can answer.
        /// </summary>
        public bool CloudReplies => BrainMode == PetBrainMode.Cloud;

        /// <summary>
        /// An unknown state counts as selectable; only a confirmed Unavailable blocks it.
        /// </summary>
        public bool CloudSelectable =>
            _cloud is { SignedIn: true } && _cloudState?.State != PetCloudAvailability.Unavailable;

        /// <summary>
        /// Switching to cloud sets Cloud mode; switching to this machine keeps LocalOnly if already
        /// chosen and otherwise sets Local, and also turns the assistant on when the hardware is
        /// supported.
        /// </summary>
        public void SetReplySource(bool cloud)
        {
            var preferences = _preferences();
            var mode = cloud ? PetBrainMode.Cloud
                : preferences.BrainMode == PetBrainMode.LocalOnly ? PetBrainMode.LocalOnly : PetBrainMode.Local;
            var enable = !cloud && Supported && !preferences.SmartPetEnabled;
            // Nothing is saved or raised when the mode already matches and nothing needs enabling.
            if (preferences.BrainMode == mode && !enable) return;
            preferences.BrainMode = mode;
            if (enable) preferences.SmartPetEnabled = true;
            _log.Info("Smart Pet: replies now come from " + (cloud ? "the cloud" : "this PC") + " (chosen in the chat)");
            // A failed save is only logged; the change stays in memory and listeners are still
            // told.
            try { SavePreferences?.Invoke(); }
            catch (Exception problem) { _log.Warn("Smart Pet: saving the reply source failed: " + problem.Message); }
            Raise();
        }

        /// <summary>
        /// Idempotent and raises no Changed event, since no visible state depends on it here.
        /// </summary>
        internal void GiveCloudConsent()
        {
            var preferences = _preferences();
            if (preferences.CloudConsentGiven) return;
            preferences.CloudConsentGiven = true;
            try { SavePreferences?.Invoke(); }
            catch (Exception problem) { _log.Warn("Smart Pet: saving cloud consent failed: " + problem.Message); }
        }

        // One cloud answer may span several model calls; they share one turn id.
        private string _cloudTurnId = NewTurnId();
        /// <summary>
        /// Oldest-first list of at most RetryMemory entries, guarded by locking on the list itself.
        /// </summary>
        private readonly List<(string Id, string Question)> _cloudRetries = new();

        // The host's display version, forwarded to the cloud link.
        public string ClientVersion { get; set; } = "";

        /// <summary>
        /// Returns "cloud_" plus 32 lowercase hex digits from 16 random bytes, and records the
        /// question under it.
        /// </summary>
        internal string RegisterCloudRetry(string question)
        {
            var id = "cloud_" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            lock (_cloudRetries)
            {
                _cloudRetries.Add((id, question));
                // Trims only the oldest entry, since at most one entry is added per call.
                if (_cloudRetries.Count > RetryMemory) _cloudRetries.RemoveAt(0);
            }
            return id;
        }

        internal bool CloudRetryPending(string id)
        {
            lock (_cloudRetries) return _cloudRetries.Any(r => r.Id == id);
        }

        /// <summary>
        /// "pet_" plus 24 lowercase hex digits from 12 random bytes.
        /// </summary>
        private static string NewTurnId() =>
            "pet_" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

        // Reads one recorded retry, and removes it when asked to consume it.
        internal string CloudRetryQuestion(string id, bool consume)
        {
            lock (_cloudRetries)
            {
                // An unknown or already consumed id gives null.
                var index = _cloudRetries.FindIndex(r => r.Id == id);
                if (index < 0) return null;
                var question = _cloudRetries[index].Question;
                if (consume) _cloudRetries.RemoveAt(index);
                return question;
            }
        }

        /// <summary>
        /// Built once per link and cached; the Cloud setter clears the cache. The turn id delegate
        /// prefers a running tool call's id over the question's.
        /// </summary>
        private CloudChatModel CloudModel()
        {
            if (_cloudChat is not null) return _cloudChat;
            // Both delegates read preferences at call time, so toggling project context or tools
            // applies without rebuilding the model.
            var model = new CloudChatModel(_cloud, () => _toolTurnId ?? _cloudTurnId,
                () => (_preferences().CloudProjectContext, _preferences().CloudProjectTools),
                ClientVersion)
                { MaxTokens = AiCatalog.Large.ReplyTokens };
            // Any answer proves the cloud is reachable and marks it Available. Tool-call charges
            // go to LastToolPixels and skip the question counters; other answers add one call and
            // their charge, with negative charges counted as zero.
            model.Answered += result =>
            {
                if (_cloudState?.State != PetCloudAvailability.Available)
                    _cloudState = (PetCloudAvailability.Available, DateTime.UtcNow);
                if (_toolTurnId is not null)
                {
                    LastToolPixels += Math.Max(0, result.PixelsCharged);
                    return;
                }
                Interlocked.Increment(ref _turnCloudCalls);
                Interlocked.Add(ref _turnPixels, Math.Max(0, result.PixelsCharged));
            };
            return _cloudChat = model;
        }

        /// <summary>
        /// Runs its action at most once: Interlocked.Exchange swaps in null, so a second Dispose
        /// does nothing.
        /// </summary>
        private sealed class Scope(Action dispose) : IDisposable
        {
            public void Dispose() => Interlocked.Exchange(ref dispose, null)?.Invoke();
        }

        // The familiar words for a cloud problem.
        internal ChatReply CloudProblemReply(PetCloudException problem)
        {
            // The cached state is updated before the text is chosen, so CloudSelectable and
            // CloudState change right away.
            if (problem.ServiceUnavailable)
            {
                _cloudState = (PetCloudAvailability.Unavailable, DateTime.UtcNow);
                Raise();
            }
            if (problem.NeedsSignIn)
            {
                _cloudState = (PetCloudAvailability.SignedOut, DateTime.UtcNow);
                Raise();
            }
            // The first matching pattern wins, so a sign-in problem beats every other reason, and
            // a problem that needs pixels but also names a rate limit gets the pixels text.
            var (text, actionKind) = problem switch
            {
                { NeedsSignIn: true } => (
                    "Cloud answers need you to be signed in to your Tortabex account. Sign in, then ask again.",
                    "account"),
                { Reason: "no_subscription" } => (
                    "Cloud answers are part of Tortabex AI Suite. With a plan, each question costs 1 AI Pixel.",
                    "view-plans"),
                { NeedsPixels: true } => (
                    "You're out of AI Pixels for cloud answers (each question costs 1). Add Pixels, then ask again.",
                    "buy-pixels"),
                { Reason: "PET_RATE_LIMIT" } => ("That's a lot of cloud questions in one minute. Wait a moment, then ask again.", (string)null),
                { Reason: "PET_DAILY_LIMIT" } => ("You've reached today's limit for cloud answers. It resets tomorrow.", (string)null),
                { Reason: "PET_TURN_EXHAUSTED" } => ("This question needed more cloud steps than one question may use. Try asking for one thing at a time.", (string)null),
                { ServiceUnavailable: true } => (
                    "Cloud answers aren't available right now." + (LocalAvailable ? " The AI on this PC still answers." : ""), (string)null),
                _ => ("The cloud couldn't answer just now. A failed answer is refunded, so you can try again in a moment.", (string)null)
            };
            // A button is offered only when the action kind resolves and the host reports it
            // available; otherwise the reply has none.
            var kind = actionKind is null ? null : CompanionActions.Resolve(actionKind);
            var buttons = kind is not null && ActionAvailable?.Invoke(kind) == true
                ? new[] { kind } : Array.Empty<CompanionAction>();
            _log.Warn("Smart Pet: cloud answer refused: " + problem.Reason + " (" + problem.Status + ")");
            return new ChatReply { Text = text, OperationFailed = true, ActionButtons = buttons, Source = "cloud" };
        }

        /// <summary>
        /// Returns null until the host sets it, so agents get no host context by default.
        /// </summary>
        public Func<string> RevitContext { get; set; } = () => null;
        public string ReplyLanguage { get; set; } = "";
        public string PreferredLanguage { get; set; } = "";

        /// <summary>
        /// Used only when KeepModelWarm is off; keeping the model warm stretches the wait to thirty
        /// minutes.
        /// </summary>
        public TimeSpan IdleShutdown { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The constructor reads preferences through Recommendation for its log line, so the
        /// preferences delegate must already work here.
        /// </summary>
        public SmartPet(Func<PetPreferences> preferences, PetKnowledge knowledge, Func<string> companionName, IPetLog log, AiStore store = null, HardwareInfo hardware = null)
        {
            _preferences = preferences;
            _knowledge = knowledge;
            _name = companionName;
            _log = log;
            Store = store ?? new AiStore(null, null);
            _hardwareGiven = hardware is not null;
            // Detection happens once here when no hardware was given, and again on RecheckHardware
            // and each local engine start.
            Hardware = hardware ?? HardwareInfo.Detect();
            // Created disarmed; EnsureEngineAsync callers arm it after their first use.
            _idleTimer = new Timer(_ => StopIfIdle(), null, Timeout.Infinite, Timeout.Infinite);
            _log.Info("Smart Pet: " + Hardware.Describe() + ". " + Recommendation.Reason);
        }

        public AiStore Store { get; }
        public HardwareInfo Hardware { get; private set; }

        public Func<string> PolicyProvider { get; set; }

        /// <summary>
        /// Supplied hardware stays fixed, but listeners are still told to re-read state.
        /// </summary>
        public void RecheckHardware()
        {
            if (!_hardwareGiven) Hardware = HardwareInfo.Detect();
            Raise();
        }

        public ModelRecommendation Recommendation => AiModelPolicy.Recommend(_preferences(), Hardware);
        /// <summary>
        /// True if any model the policy knows is installed, not necessarily the one the device
        /// would pick.
        /// </summary>
        public bool HasModel => AiModelPolicy.Models.Any(m => Store.Installed(m));

        // The host's bridge into Revit; left unset, tools report unavailable.
        public Func<string, JsonObject, CancellationToken, Task<string>> HostTool { get; set; }
        public Func<CancellationToken, Task> RefreshCapabilities { get; set; }
        /// <summary>
        /// The setter moves the Diagnostic handler from the old registry to the new one, so a
        /// replaced or cleared registry no longer logs here; Dispose clears it.
        /// </summary>
        public CapabilityRegistry Capabilities
        {
            get => _capabilities;
            set
            {
                if (_capabilities is not null)
                    _capabilities.Diagnostic -= LogCapabilityDiagnostic;
                _capabilities = value;
                if (_capabilities is not null)
                    _capabilities.Diagnostic += LogCapabilityDiagnostic;
            }
        }

        private void LogCapabilityDiagnostic(string code)
        {
            _log.Warn("Chat capability: " + code);
        }

        /// <summary>
        /// When true, detected languages no longer change ReplyLanguage in TryConversationAsync.
        /// </summary>
        internal bool KeepReplyLanguage { get; set; }

        public Action<string> ReplyLanguageObserved { get; set; }
        public Action<string> ReplyPreferenceObserved { get; set; }

        public Func<CompanionAction, bool> ActionAvailable { get; set; }

        /// <summary>
        /// Records the outcome in memory, then maps it to a receipt: Completed gives "completed",
        /// Failed gives "failed", and any other outcome gives "unverified".
        /// </summary>
        public void RecordActionResult(CompanionAction action, CompanionActionOutcome outcome, string result)
        {
            _memory.RecordAction(action, outcome, result);
            var receipt = new CapabilityResult(
                outcome == CompanionActionOutcome.Completed ? "completed"
                    : outcome == CompanionActionOutcome.Failed ? "failed" : "unverified",
                result, false);
            // The action target is compared with the tool task's approval token, so only the
            // approved action updates the tool task.
            RememberApprovalResult(action.Target, receipt);
        }
        // ---- Interpretation and structured tool use -------------------------

        internal async Task<ChatReply> RunCurrentToolAsync(string question, string tool, CancellationToken cancel)
        {
            await _gate.WaitAsync(cancel).ConfigureAwait(false);
            try { return await ExecutionAgent().RunCurrentToolAsync(question, tool, cancel).ConfigureAwait(false); }
            finally { _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan); _gate.Release(); }
        }

        /// <summary>
        /// The cache is checked before the gate and before IsAvailable, so a repeat returns at once
        /// even when no brain is available.
        /// </summary>
        internal async Task<(string Language, string English)> MeaningAsync(string question, CancellationToken cancel)
        {
            if (_meaningCache is (var cached, var language, var english) && cached == question)
                return (language, english);
            // Over-long or unanswerable messages get no language and no translation.
            if (!IsAvailable || question.Length > 6000)
                return ("", "");
            await _gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // Workflow false: only the engine is needed, not an agent.
                await EnsureEngineAsync(question, cancel, false).ConfigureAwait(false);
                return await ReadMeaningAsync(question, cancel).ConfigureAwait(false);
            }
            finally { _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan); _gate.Release(); }
        }

        /// <summary>
        /// Null when nothing is cached, the message differs, or the translation is empty, as it is
        /// for English messages.
        /// </summary>
        internal string CachedMeaning(string question) =>
            _meaningCache is (var cached, _, var english) && cached == question && english.Length > 0 ? english : null;

        /// <summary>
        /// Callers hold _gate. Every result is cached, including the empty pair returned after a
        /// failure, so a failed read is not retried for the same text.
        /// </summary>
        private async Task<(string Language, string English)> ReadMeaningAsync(string question, CancellationToken cancel)
        {
            if (_meaningCache is (var cached, var language, var english) && cached == question)
                return (language, english);
            var meaning = await MessageMeaningAsync(question, cancel).ConfigureAwait(false);
            _meaningCache = (question, meaning.Language, meaning.English);
            // Memory keeps the meaning only when a translation exists; an English message clears
            // any earlier one.
            _memory.Meaning = meaning.English.Length > 0 ? (question, meaning.English) : null;
            return meaning;
        }

        /// <summary>
        /// Unavailable brains return the reply unchanged.
        /// </summary>
        internal async Task<ChatReply> InConversationLanguageAsync(ChatReply reply, CancellationToken cancel, string current = null)
        {
            if (!IsAvailable) return reply;
            await _gate.WaitAsync(cancel).ConfigureAwait(false);
            try { return await ExecutionAgent().InConversationLanguageAsync(reply, cancel, current).ConfigureAwait(false); }
            finally { _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan); _gate.Release(); }
        }

        /// <summary>
        /// A token that does not match the current approval returns the result untouched, so stale
        /// approvals never move the task on.
        /// </summary>
        internal async Task<CapabilityResult> ContinueOperationsAsync(string token, CapabilityResult result, CancellationToken cancel)
        {
            if (_memory.Operations?.Approval != token) return result;
            // A call cancelled before it starts still records the approved step's result: verified
            // and not failed gives "completed", failed gives the result's own status, and anything
            // else "unverified".
            if (cancel.IsCancellationRequested && _memory.Operations is { Awaiting: >= 0 } stopped)
            {
                stopped.Steps[stopped.Awaiting].Receipt = result;
                stopped.Steps[stopped.Awaiting].Status = result.Verified && !result.Failed ? "completed" : result.Failed ? result.Status : "unverified";
                stopped.Approval = null;
                stopped.Awaiting = -1;
                return result;
            }
            // Tracks whether the wait succeeded so the finally releases only a slot this call
            // took; an extra release on a one-slot semaphore throws.
            var entered = false;
            try
            {
                await _gate.WaitAsync(cancel).ConfigureAwait(false);
                entered = true;
                return await ExecutionAgent().ContinueAfterApprovalAsync(token, result, cancel).ConfigureAwait(false);
            }
            catch (Exception problem)
            {
                // Any failure, cancellation included, records the approved step the same way, if
                // the approval is still the one awaited.
                if (_memory.Operations is { } operation && operation.Approval == token && operation.Awaiting >= 0)
                {
                    operation.Steps[operation.Awaiting].Receipt = result;
                    operation.Steps[operation.Awaiting].Status = result.Verified && !result.Failed ? "completed" : result.Failed ? result.Status : "unverified";
                    operation.Approval = null;
                    operation.Awaiting = -1;
                    // Routing returns to operations so the rest of the task can still be resumed.
                    _memory.LatestRoute = "operations";
                }
                ChatDiagnostics.Current?.RecordFailure("operation_continuation", problem);
                // The caller gets a partial result that keeps the host's message and buttons and
                // wraps the original result as evidence.
                return new CapabilityResult("partial",
                    result.Message + "\nLater task steps could not be checked. Review the current state before continuing.",
                    false, JsonSerializer.SerializeToNode(new { result }), result.Buttons);
            }
            finally
            {
                if (entered)
                {
                    _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan);
                    _gate.Release();
                }
            }
        }

        internal void RememberApprovalResult(string token, CapabilityResult result)
        {
            // A null approval token never matches, even against a null token.
            if (_memory.ToolTask is { } task && task.ApprovalToken != null && task.ApprovalToken == token)
                RememberToolResult(task.Tool, result);
        }

        internal void RememberToolResult(string tool, CapabilityResult result)
        {
            // Only the tool task for this same tool is updated; results for another tool are
            // ignored.
            if (_memory.ToolTask is { } task && task.Tool == tool)
            {
                // The record is replaced through a with-copy. The message is capped at 2400
                // characters, and a new approval token is kept only when the result awaits
                // approval and carries exactly one button, whose target becomes the token.
                _memory.ToolTask = task with
                {
                    Status = result.Status,
                    Phase = "host_result",
                    At = DateTimeOffset.UtcNow,
                    Result = result.Message.Length > 2400 ? result.Message.Substring(0, 2400) : result.Message,
                    ApprovalToken = result.Status == "awaiting_approval" && result.Buttons is [{ } next] ? next.Target : null
                };
            }
        }

        /// <summary>
        /// Adds the exchange to the shared history that every agent sees.
        /// </summary>
        public void RememberExchange(string question, string summary)
        {
            _memory.Remember(question, summary);
        }

        public void RememberInterruptedRequest(string question)
        {
            // Routing becomes "interrupted" so a later "continue" refers to this request rather
            // than an older operation.
            _memory.LatestRoute = "interrupted";
            _memory.Remember(question, "This response was stopped before it finished. Continue refers to this interrupted request, not an older operation. Preserve recorded host outcomes; do not repeat completed actions or claim completion without evidence.");
            // Cleared because no complete answer was given.
            _memory.LastAnswer = null;
        }

        private TimeSpan EffectiveIdleShutdown =>
            _preferences().KeepModelWarm ? TimeSpan.FromMinutes(30) : IdleShutdown;

        /// <summary>
        /// Chosen from the device alone; EnsureEngineAsync may pick a different installed model per
        /// request.
        /// </summary>
        public AiModel Model => AiCatalog.ForDevice(Hardware);

        /// <summary>
        /// 8053063680 bytes is 7.5 GiB; zero memory means the amount is unknown and counts as
        /// supported.
        /// </summary>
        public bool Supported => Hardware.MemoryBytes == 0 || Hardware.MemoryBytes >= 8053063680L;

        /// <summary>
        /// Checked in order, so an unsupported device reports Unsupported even mid-download, and a
        /// download in progress beats Off.
        /// </summary>
        public SmartPetState State
        {
            get
            {
                if (!Supported) return SmartPetState.Unsupported;
                if (_download is not null) return SmartPetState.Downloading;
                if (!_preferences().SmartPetEnabled) return SmartPetState.Off;
                if (!HasModel) return SmartPetState.NeedsDownload;
                return _server?.IsRunning == true ? SmartPetState.Running : SmartPetState.Ready;
            }
        }

        public AiProgress Progress => _progress;
        public string LastError => _lastError;

        public event Action Changed;
        public event Action<string> Working;

        /// <summary>
        /// The cloud counts only when CloudInUse is true; otherwise the local model must be
        /// available.
        /// </summary>
        public bool IsAvailable => CloudInUse || LocalAvailable;

        /// <summary>
        /// A second call during a download returns at once; _download is set before the first
        /// await, so a call right after this one already sees it.
        /// </summary>
        public async Task DownloadAsync(AiModel model = null)
        {
            if (_download is not null) return;
            model ??= Model;
            _download = new CancellationTokenSource();
            _lastError = null;
            // Passed to DownloadFinished so listeners know whether the install completed.
            var finished = false;
            Raise();
            try
            {
                _log.Info("Smart Pet: downloading " + AiCatalog.Size(Store.BytesNeeded(model)) + " for " + model.Title);
                // Each progress report is stored and raised directly on the reporting thread
                // through SyncProgress.
                await Store.InstallAsync(model, new SyncProgress(p => { _progress = p; Raise(); }), _download.Token).ConfigureAwait(false);
                _log.Info("Smart Pet: download complete and verified");
                finished = true;
            }
            catch (OperationCanceledException)
            {
                _log.Info("Smart Pet: download cancelled (it resumes from where it stopped)");
            }
            catch (Exception problem)
            {
                _lastError = "The download did not finish: " + problem.Message;
                _log.Warn("Smart Pet: download failed: " + problem.Message);
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so state always returns to not
                // downloading before listeners are told.
                _download.Dispose();
                _download = null;
                _progress = null;
                Raise();
                try { DownloadFinished?.Invoke(finished); }
                catch (Exception problem) { _log.Warn("Smart Pet: download listener failed: " + problem.Message); }
            }
        }

        public void CancelDownload()
        {
            _download?.Cancel();
        }

        /// <summary>
        /// True only on supported hardware with the assistant on, no approval or earlier offer, no
        /// download running and no model installed.
        /// </summary>
        public bool NeedsOffer
        {
            get
            {
                var preferences = _preferences();
                return Supported && preferences.SmartPetEnabled && !preferences.SmartPetDownloadApproved
                    && !preferences.SmartPetOffered && _download is null && !HasModel;
            }
        }

        /// <summary>
        /// Starts a download in the background only when it was already approved and nothing is
        /// installed or downloading.
        /// </summary>
        public void ResumeApprovedDownload()
        {
            var preferences = _preferences();
            if (!Supported || !preferences.SmartPetEnabled || !preferences.SmartPetDownloadApproved || _download is not null) return;
            if (HasModel) return;
            _ = DownloadAsync();
        }

        public event Action<bool> DownloadFinished;

        /// <summary>
        /// Cancels any download first, then waits for the gate without a cancel token, so a
        /// question being answered finishes before the engine stops and files are deleted.
        /// </summary>
        public async Task DeleteDownloadsAsync()
        {
            CancelDownload();
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                StopEngine();
                Store.DeleteAll();
                _log.Info("Smart Pet: downloads deleted");
            }
            finally { _gate.Release(); Raise(); }
        }

        /// <summary>
        /// A bare question becomes a turn with an unknown route and empty extras.
        /// </summary>
        public Task<ChatReply> AskAsync(string question, CancellationToken cancel) =>
            AskAsync(new CompanionTurn(CompanionRoute.Unknown, question, null, "", false, false, "", ""), cancel);

        /// <summary>
        /// Main answer path: starts the engine with an agent, answers through it, and for local
        /// answers may prepend a model limitation note and a settings button.
        /// </summary>
        public async Task<ChatReply> AskAsync(CompanionTurn turn, CancellationToken cancel)
        {
            if (!IsAvailable) return null;
            await _gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // Workflow true ensures _agent exists and may upgrade the task to Complex for tool
                // signals.
                var (model, task) = await EnsureEngineAsync(turn.Query, cancel, true).ConfigureAwait(false);
                var started = DateTime.UtcNow;
                _memory.LatestRoute = "request";
                // Captured before answering, so the log and the limitation check use the route the
                // answer started on.
                var cloud = CloudInUse;
                var reply = await _agent.AskAsync(turn, cancel).ConfigureAwait(false);
                _log.Info($"Smart Pet: answered in {(DateTime.UtcNow - started).TotalSeconds:0.0}s" + (cloud ? " (cloud)" : ""));
                _lastError = null;
                if (cloud) return reply;
                // An empty limitation means the model fits the task and the reply is returned
                // unchanged.
                var limitation = AiModelPolicy.Limitation(model, task, false);
                if (limitation.Length == 0) return reply;
                var settings = CompanionActions.Resolve("settings");
                // The settings button is added only when it resolves, the host allows it, the
                // reply has fewer than three buttons and does not already show it.
                IReadOnlyList<CompanionAction> buttons =
                    settings is null || ActionAvailable?.Invoke(settings) != true
                    || reply.ActionButtons.Count >= 3 || reply.ActionButtons.Contains(settings)
                        ? reply.ActionButtons
                        : reply.ActionButtons.Append(settings).ToArray();
                return reply.WithText(limitation + "\n\n" + reply.Text).WithButtons(buttons);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (PetCloudException)
            {
                // History records the refusal so later turns neither assume earlier actions worked
                // nor repeat them.
                _memory.Remember(turn.Query, "This request was not answered: the cloud refused it. Any earlier host actions need their own verification; do not infer success or silently repeat them.");
                throw;
            }
            catch (Exception problem)
            {
                // Only non-cloud failures set this flag.
                LastTurnFailedLocally = !CloudInUse;
                _lastError = "The local AI could not complete this request. Check its status in Settings and retry.";
                _log.Warn("Smart Pet: answer failed: " + problem.GetType().Name);
                ChatDiagnostics.Current?.RecordFailure("assistant_turn", problem);
                _memory.Remember(turn.Query, "This request failed before a complete reply was returned. Any earlier host actions need their own verification; do not infer success or silently repeat them.");
                // The engine is stopped after a failure so the next question starts a fresh server
                // and agent.
                StopEngine();
                Raise();
                return new ChatReply
                {
                    Text = "I couldn't finish the reply. Check the assistant's status in Settings, then try again. If an action had started, check the model before repeating it.",
                    OperationFailed = true
                };
            }
            finally { _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan); _gate.Release(); }
        }

        /// <summary>
        /// Callers hold _gate. Disarms the idle timer, then either switches to the cloud model or
        /// chooses an installed local model and starts or restarts the server for it, and builds an
        /// agent when workflow is true.
        /// </summary>
        private async Task<(AiModel Model, TaskAssessment Task)> EnsureEngineAsync(string question, CancellationToken cancel, bool workflow = true)
        {
            _idleTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (CloudInUse)
            {
                var cloudChat = CloudModel();
                if (_chat != cloudChat)
                {
                    _chat = cloudChat;
                    _agent = null;
                }
                if (workflow && _agent is null)
                    _agent = CreateAgent(cloudChat, AiCatalog.Large, true);
                // Cloud answers always report the Large model and a Simple task, so AskAsync adds
                // no limitation note for them.
                return (AiCatalog.Large, new TaskAssessment(TaskComplexity.Simple, Array.Empty<string>()));
            }
            if (!_hardwareGiven) Hardware = HardwareInfo.Detect();
            // Counts tool names that occur anywhere in the question, ignoring case.
            var named = workflow ? _knowledge.Tools.Tools.Count(t => question.Contains(t.Name, StringComparison.OrdinalIgnoreCase)) : 0;
            var task = workflow ? AiModelPolicy.Assess(question, named) : new TaskAssessment(TaskComplexity.Simple, Array.Empty<string>());
            var choice = task;
            // A tool signal raises a simpler task to Complex, so Select may pick a larger
            // installed model; Simple with a named tool becomes Complex.
            if (workflow && task.Level < TaskComplexity.Complex
                && await ToolSignalAsync(question, cancel).ConfigureAwait(false) != null)
                choice = task with { Level = TaskComplexity.Complex };
            var running = _server?.IsRunning ?? false;
            // Passing the running model lets Select weigh keeping it; with no server it gets null.
            // No allowed installed model throws, which AskAsync turns into a failed reply.
            var model = AiModelPolicy.Select(_preferences(), Hardware, Store.Installed, choice, running ? _activeModel : null)
                ?? throw new InvalidOperationException("No allowed brain is downloaded.");
            // Logged only when the model changes or the server is not running, so repeated
            // questions on one model stay quiet.
            if (model != _activeModel || !running)
                _log.Info($"Smart Pet: {model.Title} for a {choice.Level.ToString().ToLowerInvariant()} request"
                    + (choice != task ? " (a Tortabex tool task)" : "")
                    + (task.Signals.Count > 0 ? " (" + string.Join(", ", task.Signals) + ")" : ""));
            // The vision file is used only when installed for this model.
            var vision = Store.VisionInstalled(model) ? Store.VisionPath(model) : null;
            // The server restarts whenever it is missing, stopped, or running a different model or
            // vision file.
            if (_server is null || !_server.IsRunning || _server.ModelPath != Store.ModelPath(model) || _server.VisionPath != vision)
            {
                Working?.Invoke("Starting assistant…");
                StopEngine();
                _server = new LlamaServer(Store.ServerPath, _log);
                await _server.StartAsync(Store.ModelPath(model), cancel, model.ContextTokens, vision).ConfigureAwait(false);
                // The local chat model is rebuilt with each server, since it targets that server's
                // address and key.
                _localChat = new LlamaChatModel(_server.BaseAddress, _server.ApiKey) { MaxTokens = model.ReplyTokens };
                _activeModel = model;
                Raise();
            }
            // Returning from the cloud to the local engine drops the cloud agent.
            if (_chat != _localChat)
            {
                _chat = _localChat;
                _agent = null;
            }
            if (workflow && _agent is null)
                _agent = CreateAgent(_chat, model, false);
            return (model, task);
        }

        /// <summary>
        /// A fresh agent over DeferredModel is not stored, so each call without an agent builds
        /// one; memory is shared, so no state is lost.
        /// </summary>
        private PetAgent ExecutionAgent() =>
            _agent ?? CreateAgent(new DeferredModel(this), _activeModel ?? Model, false);

        private PetAgent CreateAgent(IChatModel chat, AiModel model, bool cloudAnswers = false)
        {
            // Cloud agents see host context only while the project-context preference is on,
            // checked on each call.
            Func<string> context = cloudAnswers
                ? () => _preferences().CloudProjectContext ? RevitContext() : null
                : () => RevitContext();
            return new PetAgent(chat, _knowledge, _name, context, _preferences, _memory)
            {
                ContextCharacterBudget = model.ContextCharacters,
                ToolResultCharacterBudget = model.ToolResultCharacters,
                ToolSettingsAllowed = model != AiCatalog.Tiny,
                PolicyProvider = PolicyProvider,
                Trace = step =>
                {
                    ChatDiagnostics.Current?.Record("agent_trace", new { step });
                    _log.Info("Smart Pet: " + step);
                },
                Progress = message => Working?.Invoke(message),
                HostTool = (name, args, ct) => HostTool is { } host
                    ? host(name, args, ct)
                    : Task.FromResult("{\"status\":\"unavailable\"}"),
                Registry = Capabilities ?? new CapabilityRegistry(),
                ReplyLanguage = () => ReplyLanguage,
                ReplyLanguageObserved = code => ReplyLanguageObserved?.Invoke(code),
                ReplyPreferenceObserved = code =>
                {
                    PreferredLanguage = code;
                    ReplyPreferenceObserved?.Invoke(code);
                },
                RefreshCapabilities = ct => RefreshCapabilities?.Invoke(ct) ?? Task.CompletedTask,
                ActionAvailable = action => ActionAvailable?.Invoke(action) ?? false,
                VisionState = () => cloudAnswers ? "unsupported" : VisionState()
            };
        }

        /// <summary>
        /// "ready" when the running server has vision or an installed Large or Small brain has its
        /// vision file, "missing" when such a brain lacks it, and "unsupported" when neither brain
        /// is installed with vision support.
        /// </summary>
        internal string VisionState()
        {
            if (_server?.VisionPath != null) return "ready";
            var brains = new[] { AiCatalog.Large, AiCatalog.Small }
                .Where(m => m.Vision != null && Store.ModelInstalled(m)).ToList();
            if (brains.Count == 0) return "unsupported";
            return brains.Any(Store.VisionInstalled) ? "ready" : "missing";
        }

        /// <summary>
        /// Installs vision for each eligible brain in turn; a failure or cancellation propagates
        /// and skips the remaining brains.
        /// </summary>
        public async Task<string> InstallVisionAsync(IProgress<AiProgress> progress, CancellationToken cancel)
        {
            var brains = new[] { AiCatalog.Large, AiCatalog.Small }
                .Where(m => m.Vision != null && Store.ModelInstalled(m)).ToList();
            if (brains.Count == 0)
                return "Tortabex's tiny brain can't see pictures. Choose the Small or Large brain in Tortabex's settings first.";
            foreach (var brain in brains)
                await Store.InstallVisionAsync(brain, progress, cancel).ConfigureAwait(false);
            _log.Info("Smart Pet: vision installed for " + string.Join(", ", brains.Select(b => b.Title)));
            return "Vision installed for " + string.Join(" and ", brains.Select(b => b.Title)) + ". Ask me again to look at the view.";
        }

        /// <summary>
        /// Failures other than cancellation and cloud refusals are logged and return null, so
        /// callers fall back to their own handling.
        /// </summary>
        public async Task<Understanding> UnderstandAsync(string question, CancellationToken cancel)
        {
            if (!IsAvailable) return null;
            await _gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                await EnsureEngineAsync(question, cancel, true).ConfigureAwait(false);
                Working?.Invoke("Reading account…");
                var understanding = await _agent.UnderstandAsync(question, cancel).ConfigureAwait(false);
                if (understanding is not null)
                    _log.Info("Smart Pet: understood as " + understanding.Intent + (understanding.ToolId.Length > 0 ? " / " + understanding.ToolId : ""));
                return understanding;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (PetCloudException) { throw; }
            catch (Exception problem) { _log.Warn("Smart Pet: understanding failed: " + problem.Message); return null; }
            finally { _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan); _gate.Release(); }
        }

        /// <summary>
        /// Cloud refusals and caller cancellation propagate; everything else yields null.
        /// </summary>
        public async Task<string> PlanHostAsync(string request, string capabilities, CancellationToken cancel)
        {
            if (!IsAvailable) return null;
            await _gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                await EnsureEngineAsync(request, cancel, true).ConfigureAwait(false);
                return await _agent.PlanHostAsync(request, capabilities, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (PetCloudException) { throw; }
            catch (Exception problem)
            {
                // A plan that failed must return null rather than guess an action.
                _log.Warn("Host planning failed: " + problem.Message);
                return null;
            }
            finally { _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan); _gate.Release(); }
        }

        /// <summary>
        /// Any other failure is logged and returns null, leaving the caller to phrase the facts
        /// itself.
        /// </summary>
        public async Task<string> PhraseAsync(string question, string facts, CancellationToken cancel)
        {
            if (!IsAvailable) return null;
            await _gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                await EnsureEngineAsync(question, cancel, true).ConfigureAwait(false);
                Working?.Invoke("Preparing reply…");
                return await _agent.PhraseAsync(question, facts, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (PetCloudException) { throw; }
            catch (Exception problem) { _log.Warn("Smart Pet: phrasing failed: " + problem.Message); return null; }
            finally { _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan); _gate.Release(); }
        }

        /// <summary>
        /// Clears memory and routing without taking the gate.
        /// </summary>
        public void Forget()
        {
            _agent?.Forget();
            _memory.Clear();
            _routing.Reset();
        }

        public void Sleep()
        {
            // When the wait fails nothing is stopped and Changed is not raised.
            if (!_gate.Wait(0)) return; // a question is being answered right now
            try { StopEngine(); }
            finally { _gate.Release(); Raise(); }
        }

        /// <summary>
        /// Runs on a timer thread. If an answer holds the gate, Sleep skips the stop, and that
        /// answer's finally rearms the timer anyway.
        /// </summary>
        private void StopIfIdle()
        {
            if (_server is null) return;
            _log.Info("Smart Pet: idle, stopping the engine to free memory");
            Sleep();
        }

        /// <summary>
        /// Drops the agent and chat too, so the next EnsureEngineAsync rebuilds both; the cached
        /// cloud model survives.
        /// </summary>
        private void StopEngine()
        {
            _server?.Dispose();
            _server = null;
            _agent = null;
            _chat = null;
            _localChat = null;
            _activeModel = null;
        }

        /// <summary>
        /// Clearing Capabilities detaches the diagnostic handler before the timer and engine are
        /// torn down.
        /// </summary>
        public void Dispose()
        {
            Capabilities = null;
            CancelDownload();
            _idleTimer.Dispose();
            StopEngine();
        }

        /// <summary>
        /// Listener exceptions are logged, so a failing handler never breaks the caller.
        /// </summary>
        private void Raise()
        {
            try { Changed?.Invoke(); }
            catch (Exception problem) { _log.Warn("Smart Pet: status listener failed: " + problem.Message); }
        }

        public bool AiReady => State is SmartPetState.Ready or SmartPetState.Running;

        public int LastToolPixels { get; private set; }

        /// <summary>
        /// Cloud is chosen first in Cloud mode; otherwise a ready local AI that is not resting;
        /// otherwise the cloud unless it is unavailable or the mode is LocalOnly. In Local mode
        /// with local resting and cloud ready, the result is Cloud.
        /// </summary>
        public ToolAiRoute CurrentRoute(bool projectData)
        {
            // Project data may go to the cloud only when the project-tools preference allows it.
            var cloud = _cloud is not null && CloudReady && (!projectData || CloudProjectToolsAllowed);
            if (cloud && BrainMode == PetBrainMode.Cloud) return ToolAiRoute.Cloud;
            if (AiReady && DateTime.UtcNow >= _localToolRestUntil) return ToolAiRoute.Local;
            if (!cloud || BrainMode == PetBrainMode.LocalOnly) return ToolAiRoute.None;
            return ToolAiRoute.Cloud;
        }

        /// <summary>
        /// Blocks the local engine for tool calls for the given time; the rest applies from now,
        /// replacing any earlier one.
        /// </summary>
        public void RestLocalAi(TimeSpan time)
        {
            _localToolRestUntil = DateTime.UtcNow + time;
        }

        public bool LocalToolsResting => DateTime.UtcNow < _localToolRestUntil;

        /// <summary>
        /// Records enabling, approval and the offer as given, saves them, and starts a download
        /// when the hardware is supported and nothing is installed.
        /// </summary>
        public void DownloadForTools()
        {
            var preferences = _preferences();
            preferences.SmartPetEnabled = true;
            preferences.SmartPetDownloadApproved = true;
            preferences.SmartPetOffered = true;
            try { SavePreferences?.Invoke(); }
            catch (Exception problem) { _log.Warn("Smart Pet: saving the download agreement failed: " + problem.Message); }
            _log.Info("Smart Pet: download requested from a tool");
            // DownloadAsync raises Changed itself, so only the no-download branch raises here.
            if (Supported && !HasModel)
            {
                _ = DownloadAsync();
                return;
            }
            Raise();
        }

        /// <summary>
        /// Treats the call as carrying project data with no request id, so each call gets a fresh
        /// cloud turn.
        /// </summary>
        public Task<string> CompleteStructuredAsync(string system, string user, JsonObject schema, int maxTokens, CancellationToken cancel) =>
            CompleteToolStructuredAsync(system, user, schema, maxTokens, true, null, cancel);

        /// <summary>
        /// Routes one structured JSON call to the engine CurrentRoute picks, pinning the choice for
        /// EnsureEngineAsync with a scope. Returns null when no route exists or a non-cloud failure
        /// occurs.
        /// </summary>
        public async Task<string> CompleteToolStructuredAsync(string system, string user, JsonObject schema, int maxTokens, bool projectData, string requestId, CancellationToken cancel)
        {
            var route = CurrentRoute(projectData);
            if (route == ToolAiRoute.None) return null;
            await _gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                LastToolPixels = 0;
                if (route == ToolAiRoute.Cloud)
                {
                    // The same non-empty request id reuses the previous turn: two calls with
                    // "req1" share one turn id, while a null or empty id always starts a new one.
                    _toolTurn = !string.IsNullOrEmpty(requestId) && _toolTurn is { } previous && previous.RequestId == requestId
                        ? previous
                        : (requestId ?? "", NewTurnId());
                    _toolTurnId = _toolTurn.Value.TurnId;
                }
                // Pins this call to the chosen route, so EnsureEngineAsync picks the same source
                // that CurrentRoute picked.
                using (route == ToolAiRoute.Local ? LocalForThisQuestion() : CloudForThisQuestion())
                {
                    // An empty question with workflow false builds no agent and skips the
                    // tool-signal upgrade.
                    await EnsureEngineAsync("", cancel, false).ConfigureAwait(false);
                    var started = DateTime.UtcNow;
                    var turn = await _chat.CompleteJsonAsync(new[] { AiMessage.System(system), AiMessage.User(user) }, schema, maxTokens, cancel).ConfigureAwait(false);
                    _log.Info($"Smart Pet: structured request answered in {(DateTime.UtcNow - started).TotalSeconds:0.0}s"
                        + (route == ToolAiRoute.Cloud ? " (cloud)" : ""));
                    return turn.Content;
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (PetCloudException) { throw; }
            catch (Exception problem)
            {
                _log.Warn("Smart Pet: structured request failed: " + problem.GetType().Name + ": " + problem.Message);
                return null;
            }
            finally
            {
                // Cleared so later question answers use the question turn id again; _toolTurn is
                // kept for the next call with the same request id.
                _toolTurnId = null;
                _idleTimer.Change(EffectiveIdleShutdown, Timeout.InfiniteTimeSpan);
                _gate.Release();
            }
        }

        /// <summary>
        /// Same text and side effects as CloudProblemReply, including the cached state update.
        /// </summary>
        public string CloudProblemMessage(PetCloudException problem) => CloudProblemReply(problem).Text;

        // Starts the engine on first use, so an agent made before any question
        // can still answer.
        private sealed class DeferredModel : IChatModel, IJsonChatModel
        {
            private readonly SmartPet _owner;

            public DeferredModel(SmartPet owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Each call first runs EnsureEngineAsync, so the model used is whatever engine that
            /// call currently chooses.
            /// </summary>
            public async Task<AiTurn> CompleteAsync(IReadOnlyList<AiMessage> messages, IReadOnlyList<AiTool> tools, CancellationToken cancel)
            {
                await _owner.EnsureEngineAsync("", cancel, false).ConfigureAwait(false);
                return await _owner._chat.CompleteAsync(messages, tools, cancel).ConfigureAwait(false);
            }

            public async Task<AiTurn> CompleteJsonAsync(IReadOnlyList<AiMessage> messages, JsonObject schema, int maxTokens, CancellationToken cancel)
            {
                await _owner.EnsureEngineAsync("", cancel, false).ConfigureAwait(false);
                return await _owner._chat.CompleteJsonAsync(messages, schema, maxTokens, cancel).ConfigureAwait(false);
            }

            public async Task<AiTurn> CompleteJsonFastAsync(IReadOnlyList<AiMessage> messages, JsonObject schema, int maxTokens, CancellationToken cancel)
            {
                await _owner.EnsureEngineAsync("", cancel, false).ConfigureAwait(false);
                return await _owner._chat.CompleteJsonFastAsync(messages, schema, maxTokens, cancel).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls the handler directly on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to a captured synchronization context.
        /// </summary>
        private sealed class SyncProgress : IProgress<AiProgress>
        {
            private readonly Action<AiProgress> _report;

            public SyncProgress(Action<AiProgress> report)
            {
                _report = report;
            }

            public void Report(AiProgress value) => _report(value);
        }
    }
}
