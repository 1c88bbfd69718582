using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Wpf.Companion;

namespace PetCompanion.Wpf.Chat
{
    /// <summary>
    /// The conversation with Tortabex: messages, the activity of the current task and action buttons
    /// above a small composer, with a chat history page laid over it on request.
    /// </summary>
    public partial class PetChatView : UserControl
    {
        private readonly ChatSession _session;
        private readonly IPetLog _log;
        private readonly ObservableCollection<ChatItemViewModel> _items = new ObservableCollection<ChatItemViewModel>();
        private string? _lastSent;

        private readonly ComboBoxItem _replyLocal = new ComboBoxItem { Content = "Local AI" };
        private readonly ComboBoxItem _replyCloud = new ComboBoxItem { Content = "Cloud AI" };

        /// <summary>Keeps the selector from reacting while it is being filled in.</summary>
        private bool _syncingReplySource;
        private Core.Chat.PixelBalanceSummary? _replyPixels;

        /// <summary>False until the first balance read finishes, so the label is right the moment the panel opens.</summary>
        private bool _replyPixelsRead;
        private DispatcherTimer? _savedNoteTimer;

        /// <summary>
        /// The composer width below which the buttons move to a row of their own under a
        /// full-width message field.
        /// </summary>
        private const double StackedComposerWidth = 440.0;
        private bool _actionInProgress;
        private CancellationTokenSource? _actionCancellation;
        private readonly ObservableCollection<ActivityStepViewModel> _activitySteps = new ObservableCollection<ActivityStepViewModel>();
        private readonly Stopwatch _activityClock = new Stopwatch();
        private readonly DispatcherTimer _activityTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        private string? _pendingStage;
        private TimeSpan _stageStarted;
        private ActivityStepViewModel? _currentActivityStep;

        /// <summary>Set while the field holds someone's own message; sending it asks the brain to take that message back.</summary>
        private ChatEntry? _editingEntry;
        private bool _stopRequested;
        private string _diagnosticActivity = "";

        /// <summary>The chats behind the history screen, filled once when it opens so searching never rereads the store.</summary>
        private IReadOnlyList<HistoryRow> _historyRows = Array.Empty<HistoryRow>();
        private IReadOnlyList<HistoryRow> _shownHistoryRows = Array.Empty<HistoryRow>();
        private bool _historyBusy;

        private CancellationTokenSource? _thinking;
        private MicRecorder? _mic;
        private DispatcherTimer? _micTimer;

        public PetChatView(ChatSession session, string companionName, IPetLog? log = null,
            Action? openAccount = null, Action? contactSupport = null, Action? openSettings = null,
            Func<string, CancellationToken, Task<Core.Chat.ChatReply>>? openTool = null,
            Func<string, CancellationToken, Task<string?>>? closeTool = null)
        {
            _session = session;
            _log = log ?? NullLog.Instance;
            OpenAccount = openAccount;
            ContactSupport = contactSupport;
            OpenSettings = openSettings;
            OpenTool = openTool;
            CloseTool = closeTool;
            // Bound before InitializeComponent and before the transcript is copied, so the first
            // bubbles already filter their actions through CanOffer.
            if (_session.Brain is Core.Chat.ProductBrain cap)
            {
                cap.ActionAvailable = CanOffer;
                cap.BindCapabilityUi(CanOffer, ExecuteRegisteredUiAsync);
            }
            InitializeComponent();
            ActivitySteps.ItemsSource = _activitySteps;
            _activityTimer.Tick += (_, _) => RefreshActivity();
            _session.TranscriptReset += OnTranscriptReset;

            HeaderTitle.Text = "Ask " + companionName;
            Messages.ItemTemplateSelector = new ChatTemplateSelector(
                (DataTemplate)Resources["UserTemplate"],
                (DataTemplate)Resources["ReplyTemplate"],
                (DataTemplate)Resources["DividerTemplate"]);
            Messages.ItemsSource = _items;

            // The welcome is added to the session first, so the loop below copies it like any
            // other entry. EntryAdded is only subscribed afterwards, so nothing is added twice.
            _session.EnsureWelcome();
            foreach (var entry in _session.Entries)
            {
                _items.Add(ChatItemViewModel.From(entry, CanOffer));
            }
            // Runs after the bulk copy, so the latest-reply flag is set once rather than once per
            // entry.
            MarkLatest();

            _session.EntryAdded += OnEntryAdded;
            _session.HistoryStatusChanged += ShowHistoryStatus;
            ShowHistoryStatus();

            // Deferred to Loaded because the scroller has no extent before the first layout.
            Loaded += (_, _) => Guard("open", () => ScrollAfterLayout(() => Scroller.ScrollToEnd()));
            var brain = _session.Brain;
            if (brain != null) brain.Working += OnBrainWorking;
            SetUpReplySource();
            ShowMode();
        }

        /// <summary>The brain behind the panel, when the panel has one; the same object <see cref="ShowMode"/> reads.</summary>
        private Core.Ai.SmartPet? ReplyBrain => (_session.Brain as Core.Chat.ProductBrain)?.Smart;

        /// <summary>
        /// The nested brain answers from local documentation or through Tortabex's server. The selector
        /// appears only after the host supplied that second explicit choice.
        /// </summary>
        private void SetUpReplySource()
        {
            var smart = ReplyBrain;
            if (smart == null || !smart.HasCloud)
            {
                ReplySource.Visibility = Visibility.Collapsed;
                return;
            }
            ReplySource.Items.Add(_replyLocal);
            ReplySource.Items.Add(_replyCloud);
            smart.Changed += OnReplyBrainChanged;
            smart.RefreshCloud(false);     // learns, silently, whether this account still has Suite
            ShowReplySource();
            _ = ReadReplyPixelsAsync();    // whether the Pixels a cloud reply would spend are still here
        }

        /// <summary>
        /// Whether asking the cloud can be answered right now: true when the plan is active or
        /// Pixels are left to spend. Null while the panel does not know yet; only false keeps the
        /// cloud setting from being used.
        /// </summary>
        private bool? ReplySubscribed(Core.Ai.SmartPet smart)
        {
            if (smart.Cloud is not { SignedIn: true })
            {
                // With no signed-in account the answer is definite, and the cloud line will point
                // to the plans instead.
                return false;
            }
            // A balance that is still being read must never switch the user off the cloud, so this
            // answers "unknown" instead of false.
            if (!_replyPixelsRead)
            {
                return null;     // do not decide from an assumed balance
            }
            // Asking again when this account was never read is allowed: Tortabex rereads it and says.
            return _replyPixels is { } p ? p.HasLivePlan || p.Balance > 0 : null;
        }

        /// <summary>Reads the Pixels a cloud reply would spend, for the selector's cloud line.</summary>
        private async Task ReadReplyPixelsAsync()
        {
            if ((_session.Brain as Core.Chat.ProductBrain)?.PixelSource is not { } source
                || ReplyBrain is not { Cloud.SignedIn: true })
            {
                // No account or no balance source: there is no balance to read.
                _replyPixelsRead = true;
                ShowReplySource();
                return;
            }
            try
            {
                // A slow balance service cannot keep the label undecided for more than 15 seconds;
                // a timeout lands in the catch like any other failure.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                _replyPixels = await source.ReadAsync(timeout.Token);
            }
            catch
            {
                // Any failure leaves the balance unknown (null) rather than zero, so
                // ReplySubscribed returns null and not false.
                _replyPixels = null;
            }
            // Set after both success and failure, so the label stops waiting either way.
            _replyPixelsRead = true;
            // Guarded because this resumes after an await and may run when the view is already
            // torn down.
            Guard("reply source", ShowReplySource);
        }

        /// <summary>The panel may ask again after the first answer, so the selector keeps agreeing with the brain.</summary>
        private void OnReplyBrainChanged()
        {
            // InvokeAsync can throw while the dispatcher is shutting down. Those two exceptions
            // are swallowed because a Changed event from another thread during shutdown has
            // nothing left to update.
            try { _ = Dispatcher.InvokeAsync(() => Guard("reply source", ShowReplySource)); }
            catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException) { }
        }

        /// <summary>The selector reappears with a cloud line the moment the brain says the account can be asked again.</summary>
        private void ShowReplySource()
        {
            var smart = ReplyBrain;
            if (smart == null || !smart.HasCloud)
            {
                return;
            }
            // Without a local model the selector is hidden even though cloud exists; ShowMode then
            // writes the header line instead.
            ReplySource.Visibility = smart.HasModel ? Visibility.Visible : Visibility.Collapsed;

            var subscribed = ReplySubscribed(smart);
            // Nobody is asking for an account that has gone: the next question has to reach the model.
            if (subscribed == false && smart.CloudReplies)
            {
                smart.SetReplySource(false);
            }

            // Setting SelectedItem below raises SelectionChanged. The flag makes
            // OnReplySourceChanged ignore that echo so it does not save the setting or open the
            // plans again.
            _syncingReplySource = true;
            try
            {
                // Tooltips describe the effect. The selected item itself stays compact.
                _replyLocal.ToolTip = "Answers from the AI on this PC: free, and nothing you type leaves it.";
                _replyCloud.ToolTip = subscribed == false
                    ? "Needs AI Suite: shows the plans."
                    : "Tortabex's cloud AI answers every question: 1 AI Pixel each.";
                ReplySource.SelectedItem = smart.CloudReplies ? _replyCloud : _replyLocal;
            }
            finally
            {
                _syncingReplySource = false;
            }
        }

        /// <summary>Picking either answerer says where the next question goes, and the pet keeps saying that afterwards.</summary>
        private void OnReplySourceChanged(object sender, SelectionChangedEventArgs e) => Guard("reply source", () =>
        {
            if (_syncingReplySource || ReplyBrain is not { } smart
                || ReplySource.SelectedItem is not ComboBoxItem chosen)
            {
                return;
            }
            var cloud = chosen == _replyCloud;
            // Only a definite false blocks the choice. Unknown lets the cloud be picked and the
            // server decide.
            if (cloud && ReplySubscribed(smart) == false)
            {
                // Redraws the selector from the brain, which still holds the old answerer, so the
                // combo snaps back before the plans open.
                ShowReplySource();       // put the selector back on the current answerer
                ShowAiSuitePlans(smart);
                return;
            }
            smart.SetReplySource(cloud);
            // This note briefly says what was just chosen; after a few seconds the header line
            // goes back to what ShowMode says.
            SetHeaderMode("Saved: Tortabex replies with " + (cloud ? "Cloud AI" : "Local AI") + " until you change it again.");
            // Each pick replaces the previous note timer, so rapid picks give one 4-second note
            // measured from the last pick.
            _savedNoteTimer?.Stop();
            _savedNoteTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _savedNoteTimer.Tick += (_, _) =>
            {
                // One-shot timer: stopped on its first tick so the header is restored only once.
                _savedNoteTimer?.Stop();
                Guard("reply source", ShowMode);
            };
            _savedNoteTimer.Start();
        });

        /// <summary>The AI Suite plans dialog, opened when the cloud is picked without a plan or Pixels.</summary>
        private void ShowAiSuitePlans(Core.Ai.SmartPet smart)
        {
            var supported = smart.Supported;
            var signedIn = smart.Cloud is { SignedIn: true };
            var catalog = Core.Ai.AiCatalog.ForDevice(smart.Hardware);
            // The catalog entry and its download size depend on the detected hardware, so the
            // plans window shows the size for this machine.
            var download = Core.Ai.AiCatalog.Size(catalog.File.Bytes);

            // The balance line uses the Pixels this panel already read.
            var window = new Setup.AiSuitePlansWindow(new Setup.AiAccountView(
                supported, "", null,
                true, signedIn, signedIn ? false : null,
                _replyPixels?.Balance, download));
            // After the plans window closes the account may have changed, so the selector is
            // redrawn from the brain.
            window.Closed += (_, _) => Guard("reply source", ShowReplySource);
            window.Show();
        }

        /// <summary>
        /// When the composer is narrower than <see cref="StackedComposerWidth"/>, the message field
        /// takes the whole first row and the buttons move to a second row below it.
        /// </summary>
        private void OnComposerSizeChanged(object sender, SizeChangedEventArgs e) => Guard("layout", () =>
        {
            var stacked = Composer.ActualWidth < StackedComposerWidth;
            // MicButton's row tells which layout is current. SizeChanged fires on every pixel of a
            // resize, and this returns early unless the threshold is actually crossed.
            if (Grid.GetRow(MicButton) == (stacked ? 1 : 0))
            {
                return;     // unchanged: leave the layout alone
            }
            // Stacked, the field spans all four columns of row 0. Side by side, it keeps column 0
            // and the buttons stay in columns 1 to 3.
            Grid.SetColumnSpan(InputArea, stacked ? 4 : 1);
            foreach (var placed in new FrameworkElement[] { MicButton, ReplySource, StopButton, SendButton })
            {
                Grid.SetRow(placed, stacked ? 1 : 0);
                // The 8 px top margin appears only in the stacked layout, to separate the button
                // row from the field.
                placed.Margin = new Thickness(8, stacked ? 8 : 0, 0, 0);
            }
        });

        /// <summary>
        /// The second header line is architecturally separate from the stable role title: the former
        /// carries a bounded availability/mode state while the latter remains its own read-only text.
        /// </summary>
        private void SetHeaderMode(string text)
        {
            HeaderMode.Text = text;
            // An empty string collapses the line, so no blank gap remains under the title.
            HeaderMode.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Stops listening to the session when the panel is replaced, so nothing holds it after that.</summary>
        public void Detach()
        {
            _session.EntryAdded -= OnEntryAdded;
            _session.TranscriptReset -= OnTranscriptReset;
            _activityTimer.Stop();
            _session.HistoryStatusChanged -= ShowHistoryStatus;
            // Writes any unsaved chat before the session outlives this panel.
            _session.SavePendingHistory();
            var brain = _session.Brain;
            if (brain != null) brain.Working -= OnBrainWorking;
            if (ReplyBrain is { } smart) smart.Changed -= OnReplyBrainChanged;
            // Cancels running work so its continuations finish quickly instead of driving a
            // detached view.
            _thinking?.Cancel();
            _actionCancellation?.Cancel();
            // Delegate equality compares target and method. The host's hooks are cleared only
            // while they still point at this view's CanOffer; a newer panel that rebound them
            // keeps its own.
            if (_session.Brain is Core.Chat.ProductBrain cap && cap.ActionAvailable == CanOffer)
            {
                cap.ActionAvailable = null;
                cap.UnbindCapabilityUi();
            }
        }

        /// <summary>Asked when the user wants the panel gone, for their own reasons or Escape = close.</summary>
        public event Action? CloseRequested;

        /// <summary>Opens the Tortabex support popup -> Contact Support. Set by the host, which owns all the details; this view only knows its topic.</summary>
        public Action? ContactSupport { get; set; }
        public Action? OpenAccount { get; set; }
        public Action? OpenSettings { get; set; }
        public Func<string, CancellationToken, Task<ChatReply>>? OpenTool { get; set; }
        public Func<string, CancellationToken, Task<string?>>? CloseTool { get; set; }
        public Func<FeatureSuggestion, CancellationToken, Task<FeatureDelivery>>? SendSuggestion { get; set; }
        /// <summary>
        /// The account recorded in the suggestion:
        /// name, email, secure sign-in state.
        /// Reading it is how the proposal stays true if the user signs in while the window is open.
        /// </summary>
        public Func<(string accountName, string email, bool signedIn)>? SuggestionSender { get; set; }
        /// <summary>Installed version, handed to the suggestion window.</summary>
        public string? TortabexVersion { get; set; }
        /// <summary>
        /// Turns on the describe triggers the user's own menu carries, the same way a click on one
        /// does; returns the sentence Tortabex says about it.
        /// </summary>
        public Func<string>? EnableHoverNarration { get; set; }

        private void BeginActivity(string stage)
        {
            // Cleared here so a Stop from the previous task cannot suppress progress for this one.
            _stopRequested = false;
            // A fresh id per task ties every diagnostic record of this run together, and lets
            // OnBrainWorking reject progress that belongs to another run.
            _diagnosticActivity = Guid.NewGuid().ToString("N");
            _session.Diagnostics.Record("ui_activity_started", new { activity = _diagnosticActivity });
            _pendingStage = null;
            _currentActivityStep = null;
            _activitySteps.Clear();
            _activityClock.Restart();
            _activityTimer.Start();
            ActivityCard.Visibility = Visibility.Visible;
            StopButton.Visibility = Visibility.Visible;
            StopButton.IsEnabled = true;
            SendButton.Visibility = Visibility.Collapsed;
            // Messages cannot be edited while work runs. EndActivity gives the edit buttons back
            // to user bubbles only.
            foreach (var item in _items) item.CanEdit = false;
            UpdateActivity(stage);
            ScrollAfterLayout(() => Scroller.ScrollToEnd());
        }

        private void UpdateActivity(string stage)
        {
            // A blank stage is treated as no stage, so the card shows only the elapsed line.
            var next = string.IsNullOrWhiteSpace(stage) ? null : stage;
            // A repeat of the same stage only refreshes durations. Only a real change closes the
            // old step and restarts the stage clock.
            if (_pendingStage != next)
            {
                RefreshActivity();
                FinishDiagnosticStage();
                // The finished step loses its bold current styling but stays in the list with its
                // final duration.
                if (_currentActivityStep != null) _currentActivityStep.IsCurrent = false;
                if (next != null) _session.Diagnostics.Record("ui_step_received", new { activity = _diagnosticActivity, stage = next });
                _pendingStage = next;
                _stageStarted = _activityClock.Elapsed;
                _currentActivityStep = null;
            }
            RefreshActivity();
        }

        private void RefreshActivity()
        {
            // mm:ss of the whole task. A task past an hour wraps the minutes, because the format
            // has no hours field.
            ElapsedLine.Text = _activityClock.Elapsed.ToString("mm\\:ss") + " elapsed";
            var stageElapsed = _activityClock.Elapsed - _stageStarted;
            // A stage becomes a visible row only once it has lasted a full second. Stages that
            // flash by never make the list flicker; they are still logged as not visible long
            // enough.
            if (_pendingStage == null || stageElapsed.TotalSeconds < 1) return;
            if (_currentActivityStep == null)
            {
                // A stage that comes back (A, B, A) moves to the end instead of appearing twice.
                var previous = _activitySteps.FirstOrDefault(s => s.Stage == _pendingStage);
                if (previous != null) _activitySteps.Remove(previous);
                _currentActivityStep = new ActivityStepViewModel(_pendingStage, "");
                _activitySteps.Add(_currentActivityStep);
                _session.Diagnostics.Record("ui_step_shown", new { activity = _diagnosticActivity, stage = _pendingStage, onScreenMs = stageElapsed.TotalMilliseconds });
            }
            _currentActivityStep.SetDuration(stageElapsed);
            while (_activitySteps.Count > 5) _activitySteps.RemoveAt(0);
        }

        private void FinishDiagnosticStage()
        {
            // Nothing is logged when no stage is pending, so an end with no step does not log an
            // empty step.
            if (_pendingStage != null)
                _session.Diagnostics.Record("ui_step_finished", new
                {
                    activity = _diagnosticActivity,
                    stage = _pendingStage,
                    displayedMs = (_activityClock.Elapsed - _stageStarted).TotalMilliseconds,
                    visibleLongEnough = _currentActivityStep != null
                });
        }

        private void EndActivity()
        {
            // Refreshed before closing so the last stage's duration and visibility are logged with
            // their final values.
            RefreshActivity();
            FinishDiagnosticStage();
            _session.Diagnostics.Record("ui_activity_finished", new { activity = _diagnosticActivity, totalMs = _activityClock.Elapsed.TotalMilliseconds, manuallyStopped = _stopRequested });
            _pendingStage = null;
            _activityTimer.Stop();
            _activityClock.Stop();
            ActivityCard.Visibility = Visibility.Collapsed;
            StopButton.Visibility = Visibility.Collapsed;
            SendButton.Visibility = Visibility.Visible;
            foreach (var item in _items) item.CanEdit = item.IsUser;
        }

        private void OnStop(object sender, RoutedEventArgs e) => StopWork();

        /// <summary>Cancels whichever of the two things can be running right now; idempotent, so the button, the field's Stop, and the hotkey all call it.</summary>
        private void StopWork()
        {
            // Nothing to stop returns early. Repeated presses from the button, Escape and the
            // field all end up here safely.
            if (_thinking == null && !_actionInProgress) return;
            _session.Diagnostics.Record("stop_clicked", new { activity = _diagnosticActivity });
            _stopRequested = true;
            // Disabled at once so a second click cannot log another stop while cancellation is
            // still on its way.
            StopButton.IsEnabled = false;
            _thinking?.Cancel();
            _actionCancellation?.Cancel();
            // An action being stopped still has to wait for the host, so the card says that rather
            // than claiming it has already stopped.
            UpdateActivity(_actionInProgress ? "Waiting for Revit…" : "Stopping…");
        }

        private void OnTranscriptReset() => _items.Clear();

        private void OnEditMessage(object sender, RoutedEventArgs e)
        {
            // Editing is refused while anything is running, and only user bubbles can be edited.
            if (_thinking != null || _actionInProgress || (sender as FrameworkElement)?.Tag is not ChatItemViewModel { IsUser: true } item) return;
            // The entry is kept, not just its text. On send, the session forks at this entry.
            _editingEntry = item.Source;
            Input.Text = item.Text;
            Input.CaretIndex = Input.Text.Length;
            EditBanner.Visibility = Visibility.Visible;
            SendButton.Content = "Send edit";
            Input.Focus();
        }

        private void OnCancelEdit(object sender, RoutedEventArgs e)
        {
            _editingEntry = null;
            EditBanner.Visibility = Visibility.Collapsed;
            SendButton.Content = "Send";
            // Clearing the field also disables Send through OnInputChanged.
            Input.Clear();
        }

        /// <summary>
        /// A contextual action's target is checked where it is drawn and again where it is
        /// performed: an action is offered only while its target is still known and the host can
        /// actually open it. Otherwise the button would lead to a surface that says it cannot help
        /// and no longer matches the bubble that offered it.
        /// </summary>
        private bool CanOffer(CompanionAction action)
        {
            var reference = (_session.Brain as Core.Chat.ProductBrain)?.Reference;
            if (action.Kind == CompanionActionKind.CompleteActionGate)
            {
                // A gate is a user decision. It is not a reference target and cannot be
                // regenerated once that chat moves on
                return (_session.Brain as Core.Chat.ProductBrain)?.Capabilities.IsPending(action.Target) == true;
            }
            if (!CompanionActions.IsValid(action, reference))
            {
                return false;
            }
            return action.Kind switch
            {
                CompanionActionKind.OpenAccount => OpenAccount != null,
                CompanionActionKind.OpenSettings => OpenSettings != null,
                CompanionActionKind.ContactSupport => ContactSupport != null,
                CompanionActionKind.OpenHistory => _session.History != null,
                CompanionActionKind.InspectAccess or CompanionActionKind.InspectSelection => (_session.Brain as Core.Chat.ProductBrain)?.HostInspection != null,
                CompanionActionKind.ShowRepresentation => (_session.Brain as Core.Chat.ProductBrain)?.Reference?.Contains(action.Target) ?? false,
                CompanionActionKind.ShowTool => ActionRequested != null,
                CompanionActionKind.OpenTool => OpenTool != null && (_session.Brain as Core.Chat.ProductBrain)?.Reference?.Tools.Find(action.Target)?.CanLaunch == true,
                CompanionActionKind.CloseTool => CloseTool != null && (_session.Brain as Core.Chat.ProductBrain)?.Reference?.Tools.Find(action.Target)?.Windows.Count > 0,
                CompanionActionKind.OpenUrl => CompanionActions.Destination(action) is { } destination && Core.Chat.ProductLinks.IsAllowed(destination),
                CompanionActionKind.SendSuggestion => SendSuggestion != null && _session.Brain is Core.Chat.ProductBrain,
                CompanionActionKind.TourTool => ActionRequested != null && (_session.Brain as Core.Chat.ProductBrain)?.Reference?.Contains(action.Target) == true,
                CompanionActionKind.EnableHoverNarration => EnableHoverNarration != null,
                CompanionActionKind.OpenToolSettings => (_session.Brain as Core.Chat.ProductBrain)?.HostInspection is ICompanionToolSettings,
                CompanionActionKind.RunPlan or CompanionActionKind.RevertRun => (_session.Brain as Core.Chat.ProductBrain)?.HostInspection is ICompanionExecution,
                CompanionActionKind.RetryWithCloud => (_session.Brain as Core.Chat.ProductBrain)?.CloudRetryAvailable(action.Target) ?? false,
                _ => false
            };
        }

        private async void OnContextAction(object sender, RoutedEventArgs e)
        {
            // Re-checked on click, because availability may have changed since the bubble was
            // drawn.
            if (_actionInProgress || _thinking != null || sender is not Button { Tag: CompanionAction action } || !CanOffer(action)) return;
            // Only the buttons under the newest bubble count as offered. A click on a button left
            // in an older bubble does nothing, because that bubble's context has moved on.
            var offered = (_items.LastOrDefault()?.ActionButtons ?? Array.Empty<CompanionAction>()).ToArray();
            // Contains relies on CompanionAction equality, so a button bound to an action that is
            // no longer in the latest set is ignored.
            if (!offered.Contains(action)) return;
            using var trace = _session.Diagnostics.BeginTurn("action_button");
            _session.Diagnostics.Record("action_clicked", new { action = action.Label, kind = action.Kind });

            _actionInProgress = true;
            // Disables the clicked button at once so a double click cannot start the action twice.
            if (sender is Button pressed) pressed.IsEnabled = false;
            // This is the single composer's active-action cancellation, not a separate queued request.
            _actionCancellation = new CancellationTokenSource();
            var cancel = _actionCancellation.Token;
            BeginActivity(action.Label + "…");
            SendButton.IsEnabled = false;
            NewTopicButton.IsEnabled = false;
            HistoryButton.IsEnabled = false;
            // Starts as unconfirmed. Only an explicit failure or a verified reply changes it.
            CompanionActionOutcome outcome = CompanionActionOutcome.Unconfirmed;
            ChatReply reply;
            var brain = _session.Brain as Core.Chat.ProductBrain;
            try
            {
                if (brain == null)
                {
                    reply = new ChatReply { Text = "This host cannot execute actions.", OperationFailed = true };
                }
                else
                {
                    reply = await brain.ExecuteCapabilityButtonAsync(action, cancel);
                }
                if (reply.OperationFailed) outcome = CompanionActionOutcome.Failed;
                else if (reply.ActionVerified) outcome = CompanionActionOutcome.Verified;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                outcome = CompanionActionOutcome.Failed;
                reply = new ChatReply
                {
                    Text = brain?.ConversationText("Stopped. Any completed changes remain; check the model before retrying.") ?? "Stopped. Any completed changes remain; check the model before retrying.",
                    OperationFailed = true,
                    ActionStatus = "cancelled"
                };
            }
            catch
            {
                outcome = CompanionActionOutcome.Failed;
                reply = new ChatReply
                {
                    Text = action.Kind == CompanionActionKind.OpenUrl
                        ? "The browser could not open this link. Try the Tortabex pricing page directly in your browser, or use Contact Support if it also fails. No purchase was confirmed."
                        : action.Kind == CompanionActionKind.OpenAccount
                            ? "The account window could not open. Use Tortabex → Manage → User Account."
                            : "That action could not complete. You can retry; the previous answer remains available."
                };
            }
            finally
            {
                // Runs before the result is recorded and reported, so the composer is usable again
                // whatever the action threw.
                _actionCancellation?.Dispose();
                _actionCancellation = null;
                _actionInProgress = false;
                EndActivity();
                NewTopicButton.IsEnabled = true;
                HistoryButton.IsEnabled = true;
                // Send is enabled again only when the field holds text, the same rule
                // OnInputChanged uses.
                SendButton.IsEnabled = !string.IsNullOrWhiteSpace(Input.Text);
            }
            // Recorded only after the UI is restored, so a throw here cannot leave the panel stuck
            // busy.
            brain?.State.RecordAction(action, outcome);
            brain?.RecordActionResult(action, outcome, reply.Text);
            // Decides which buttons stay under the reply. A failed action keeps the whole offered
            // set so it can be retried, except OpenTool, RunPlan, CompleteActionGate and
            // RetryWithCloud. A suggestion that was not verified as sent also keeps the set.
            // Inspections, plans, gates and cloud retries take whatever buttons their own reply
            // brings. Any other action drops only the button that was used, matched by Id.
            var remaining = outcome == CompanionActionOutcome.Failed &&
                action.Kind is not (CompanionActionKind.OpenTool or CompanionActionKind.RunPlan
                    or CompanionActionKind.CompleteActionGate or CompanionActionKind.RetryWithCloud)
                ? offered
                : action.Kind == CompanionActionKind.SendSuggestion && outcome != CompanionActionOutcome.Verified
                    ? offered
                    : action.Kind is CompanionActionKind.InspectAccess or CompanionActionKind.InspectSelection or CompanionActionKind.RunPlan or CompanionActionKind.CompleteActionGate or CompanionActionKind.RetryWithCloud
                        ? reply.ActionButtons
                        : offered.Where(a => a.Id != action.Id).ToArray();
            // The reply carries the remaining buttons, so the new latest bubble becomes the only
            // one whose actions count.
            _session.ReportAction(reply.WithButtons(remaining));
        }

        /// <summary>
        /// Runs the offered action on the dispatcher, so the windows and controls it touches are
        /// used from the thread that owns them.
        /// A task started from the worker thread would otherwise await WPF objects there.
        /// </summary>
        private Task<ChatReply> ExecuteRegisteredUiAsync(CompanionAction action,
            CancellationToken cancel)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Re-enters on the UI thread. InvokeAsync of an async lambda yields a
                // Task<Task<ChatReply>>, and Unwrap gives the caller the inner reply rather than
                // the outer completion.
                return Dispatcher.InvokeAsync(() => ExecuteRegisteredUiAsync(action, cancel)).Task.Unwrap();
            }
            return ExecuteUiAdapterAsync(action, cancel);
        }

        private async Task<ChatReply> ExecuteUiAdapterAsync(CompanionAction action,
            CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            // Checked again at execution time, because the target may have vanished between
            // drawing the button and the call arriving from the brain.
            if (!CanOffer(action)) return new ChatReply { Text = "This action is no longer available.", OperationFailed = true };
            var brain = _session.Brain as Core.Chat.ProductBrain;
            switch (action.Kind)
            {
                case CompanionActionKind.OpenAccount:
                    // The ! operators rely on CanOffer above, which returned false when this
                    // callback was null.
                    OpenAccount!();
                    return new ChatReply { Text = "Opened User Account." };
                case CompanionActionKind.OpenSettings:
                    OpenSettings!();
                    return new ChatReply { Text = "Opened Settings." };
                case CompanionActionKind.ContactSupport:
                    ContactSupport!();
                    return new ChatReply { Text = "Opened Contact Support. Nothing from this chat was sent." };
                case CompanionActionKind.OpenHistory:
                    ShowHistory();
                    return new ChatReply { Text = "Here's your chat history." };
                case CompanionActionKind.OpenUrl:
                    // Shell execute hands the address to the default browser. CanOffer has already
                    // limited it to ProductLinks.IsAllowed.
                    Process.Start(new ProcessStartInfo(CompanionActions.Destination(action)!) { UseShellExecute = true });
                    return new ChatReply { Text = "Opened the checkout in your browser. You'll see the price there before paying." };
                case CompanionActionKind.ShowRepresentation:
                    return new ChatReply { Text = brain!.Reference.Read(action.Target) };
                case CompanionActionKind.InspectAccess:
                    return await brain!.InspectAccessAsync(cancel);
                case CompanionActionKind.InspectSelection:
                    // The target string "parameters" asks for parameter detail; any other target
                    // asks for a plain selection read.
                    return await brain!.InspectSelectionAsync(action.Target == "parameters", cancel);
                case CompanionActionKind.SendSuggestion:
                    // Without a sender callback the window gets an empty, signed-out account.
                    var who = SuggestionSender?.Invoke() ?? ("", "", false);
                    var window = new FeatureSuggestionWindow(brain!.DraftFor(action), who.accountName, who.email, who.signedIn, TortabexVersion, SendSuggestion);
                    var host = Window.GetWindow(this);
                    if (host != null)
                    {
                        window.Owner = host;
                    }
                    Dialogs.PetDialogChrome.Decorate(window);
                    // Modal, so the window's Delivery can be read straight after it closes.
                    window.ShowDialog();
                    // A null Delivery means the window closed without an attempt to send.
                    var delivery = window.Delivery;
                    return new ChatReply
                    {
                        Text = delivery?.State == FeatureDeliveryState.Sent
                            ? "Your suggestion has been sent to the Tortabex team for review. Thank you for helping us improve Tortabex!"
                            : delivery != null ? "The suggestion wasn't sent: " + delivery.Message
                                : "Nothing was sent. You can open the suggestion again whenever you like."
                    };
                case CompanionActionKind.ShowTool:
                    ActionRequested!.Invoke(ChatAction.ShowTool(action.Target));
                    return new ChatReply { Text = "Pointing at it on the ribbon." };
                case CompanionActionKind.OpenTool:
                    return await OpenTool!(action.Target, cancel);
                case CompanionActionKind.TourTool:
                    // The host drives the tour: it knows how to wait for the tool to open and which
                    // native window each control lives in. This just hands over the route.
                    var tourToolName = brain?.Reference?.Tools.Find(action.Target)?.Name ?? "the tool";
                    ActionRequested!.Invoke(ChatAction.Tour(new[] { action.Target }, tourToolName));
                    return new ChatReply
                    {
                        Text = "Follow me through " + tourToolName + ": open it if it isn't open yet, and I'll point at each control and explain it."
                    };
                case CompanionActionKind.CloseTool:
                    var closeFailure = await CloseTool!(action.Target, cancel);
                    var closeName = brain?.Reference?.Tools.Find(action.Target)?.Name ?? "the tool";
                    // A null return from CloseTool means success; any text is the failure message
                    // shown to the user.
                    return closeFailure != null
                        ? new ChatReply { Text = closeFailure, OperationFailed = true }
                        : new ChatReply { Text = closeName + " is closed.", ActionVerified = true, ActionStatus = "completed" };
                case CompanionActionKind.EnableHoverNarration:
                    return new ChatReply { Text = EnableHoverNarration!() };
                case CompanionActionKind.OpenToolSettings:
                    return await brain!.ApplyToolSettingsAsync(action.Target, cancel);
                case CompanionActionKind.RunPlan:
                    // Sets the card stage before the plan runs, so the wait has a label even if no
                    // progress arrives.
                    UpdateActivity("Generating…");
                    return await brain!.RunPlanAsync(action.Target, cancel);
                case CompanionActionKind.RevertRun:
                    return await brain!.RevertRunAsync(action.Target, cancel);
                default:
                    return new ChatReply { Text = "This action is unavailable.", OperationFailed = true };
            }
        }

        /// <summary>
        /// The first non-null wins: a diagnostics error, then a history error, then the plain
        /// status.
        /// </summary>
        private void ShowHistoryStatus() => HistoryStatus.Text = _session.Diagnostics.Error
            ?? _session.HistoryError
            ?? (_session.History == null ? "History saving is not enabled in this host." : "Chats are saved on this PC. Open Chat History to continue one.");

        private void OnChatHistory(object sender, RoutedEventArgs e) => Guard("history", ShowHistory);

        private async void ShowHistory()
        {
            if (_session.History == null || _thinking != null || _actionInProgress) return;
            // Pending history is saved first, so the list includes the chat that is currently
            // open.
            _session.SavePendingHistory();
            HistoryPage.Visibility = Visibility.Visible;
            // Clearing the search box raises TextChanged, which filters the old rows until the new
            // list arrives.
            HistorySearch.Text = "";
            await LoadHistoryAsync();
            HistorySearch.Focus();
        }

        private async Task LoadHistoryAsync(string? notice = null)
        {
            if (_session.History is not { } history) return;
            try
            {
                HistoryNotice.Text = "Loading saved chats…";
                HistoryList.ItemsSource = null;
                // The store is read on a worker thread so a large history does not freeze the
                // panel.
                var index = await Task.Run(history.List);
                var current = _session.ConversationId;
                _historyRows = index.Chats.Select(c => new HistoryRow(
                    c.Id,
                    c.Title,
                    c.UpdatedAt.ToLocalTime().ToString("dd MMM yyyy · HH:mm") + " · " + c.MessageCount + " messages",
                    c.Id == current)).ToArray();
                FilterHistory();
                // A notice from the caller (such as a delete result) takes priority over the
                // unreadable-file and empty-list lines.
                HistoryNotice.Text = notice
                    ?? (index.UnreadableFiles > 0 ? $"{index.UnreadableFiles} saved chat(s) could not be read. They were left untouched."
                    : _historyRows.Count == 0 ? "No saved chats yet. Chats are saved once you send a message." : "");
            }
            catch (Exception ex)
            {
                _log.Error("Chat: history", ex);
                HistoryNotice.Text = "Chat History is unavailable right now. Your saved chats have not been changed.";
            }
        }

        private void FilterHistory()
        {
            var query = HistorySearch.Text.Trim();
            // The hint is based on the raw text, not the trimmed query. A box holding only spaces
            // hides the hint but filters nothing.
            HistorySearchHint.Visibility = HistorySearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _shownHistoryRows = query.Length == 0 ? _historyRows
                : _historyRows.Where(r => r.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray();
            HistoryList.ItemsSource = _shownHistoryRows;
            if (query.Length > 0 && _shownHistoryRows.Count == 0) HistoryNotice.Text = "No chats match your search.";
            else if (HistoryNotice.Text == "No chats match your search.") HistoryNotice.Text = "";
            UpdateHistorySelection();
        }

        /// <summary>
        /// Keeps the selection count, the delete button and the select-all tick in agreement. The
        /// bar is hidden while the history is empty.
        /// </summary>
        private void UpdateHistorySelection()
        {
            // The count covers every row, including rows hidden by the search, so hidden ticks are
            // still deleted.
            var selected = _historyRows.Count(r => r.IsSelected);
            HistorySelectionBar.Visibility = _historyRows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Delete stays disabled while a delete or open is in progress.
            HistoryDeleteButton.IsEnabled = selected > 0 && !_historyBusy;
            HistoryDeleteButton.Content = selected > 0 ? $"🗑  Delete selected ({selected})" : "🗑  Delete selected";
            // Tri-state over the rows shown: all ticked gives true, some ticked gives null
            // (indeterminate), none gives false. An empty filtered list shows false.
            HistorySelectAll.IsChecked = _shownHistoryRows.Count > 0 && _shownHistoryRows.All(r => r.IsSelected)
                ? true : _shownHistoryRows.Any(r => r.IsSelected) ? null : false;
        }

        private void OnHistoryTick(object sender, RoutedEventArgs e) => Guard("history tick", UpdateHistorySelection);

        private void OnHistorySelectAll(object sender, RoutedEventArgs e) => Guard("history select all", () =>
        {
            // If every shown row is already ticked the click clears them; otherwise it ticks them
            // all. Only the visible rows change.
            var keep = !_shownHistoryRows.All(r => r.IsSelected);
            foreach (var row in _shownHistoryRows) row.IsSelected = keep;
            UpdateHistorySelection();
        });

        /// <summary>
        /// Deletes the ticked chats outright, after one question. Each delete is the store's own
        /// remove (ChatHistoryStore.Delete). When the chat open underneath the view is among them,
        /// a new topic is started, so its next save writes a different file and nothing this just
        /// deleted comes back.
        /// </summary>
        private async void OnHistoryDelete(object sender, RoutedEventArgs e)
        {
            if (_historyBusy || _session.History is not { } history) return;
            // Taken as a snapshot, so ticks that change during the awaits below do not alter what
            // is deleted.
            var doomed = _historyRows.Where(r => r.IsSelected).ToArray();
            if (doomed.Length == 0) return;
            var what = doomed.Length == 1 ? "\"" + doomed[0].Title + "\"" : doomed.Length + " chats";
            var owner = Window.GetWindow(this);
            var question = "Delete " + what + "? This can't be undone.";
            // The box has an owner only when the view sits in a window. No is the default button,
            // so a stray Enter keeps the chats.
            var answer = owner == null
                ? MessageBox.Show(question, "Delete chats", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                : MessageBox.Show(owner, question, "Delete chats", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }
            // Set before the first await so a second click or a row open cannot start while
            // deleting.
            _historyBusy = true;
            UpdateHistorySelection();
            var failed = 0;
            try
            {
                HistoryNotice.Text = "Deleting…";
                foreach (var row in doomed)
                {
                    try
                    {
                        var id = row.Id;
                        // The id is copied into a local so the worker lambda captures only the id.
                        await Task.Run(() => history.Delete(id));
                    }
                    catch (Exception ex)
                    {
                        // A failure skips that chat only; the rest are still deleted and the count
                        // is reported.
                        failed++;
                        _log.Error("Chat: delete saved chat", ex);
                    }
                }
                // Checked for every ticked row, including rows whose delete failed, so the open
                // chat is always replaced.
                if (doomed.Any(r => r.Id == _session.ConversationId))
                {
                    _editingEntry = null;
                    EditBanner.Visibility = Visibility.Collapsed;
                    SendButton.Content = "Send";
                    // A new topic means the next save writes a different file, not the one just
                    // deleted.
                    _session.NewTopic();
                }
            }
            finally
            {
                _historyBusy = false;
            }
            // For example, 5 ticked with 2 failures reports "Deleted 3 chats." followed by the 2
            // that could not be deleted.
            var deleted = doomed.Length - failed;
            await LoadHistoryAsync((deleted == 1 ? "Deleted 1 chat." : $"Deleted {deleted} chats.")
                + (failed > 0 ? $" {failed} could not be deleted; close other Revit windows using them and try again." : ""));
        }

        private void OnHistorySearch(object sender, TextChangedEventArgs e) => Guard("history search", FilterHistory);

        private void OnHistoryBack(object sender, RoutedEventArgs e) => Guard("history back", CloseHistory);

        private void CloseHistory()
        {
            HistoryPage.Visibility = Visibility.Collapsed;
            ScrollAfterLayout(() => Scroller.ScrollToEnd());
            Input.Focus();
        }

        private async void OnHistoryOpen(object sender, RoutedEventArgs e)
        {
            if (_historyBusy || (sender as FrameworkElement)?.Tag is not HistoryRow row || _session.History is not { } history) return;
            // The open chat is not loaded again; the page simply closes.
            if (row.IsCurrent) { CloseHistory(); return; }
            // Blocks deletes and other opens while the file loads.
            _historyBusy = true;
            try
            {
                HistoryNotice.Text = "Opening chat…";
                var saved = await Task.Run(() => history.Load(row.Id));
                _editingEntry = null;
                EditBanner.Visibility = Visibility.Collapsed;
                SendButton.Content = "Send";
                // Only after a successful load are the edit state and the transcript replaced. A
                // failed load leaves the current chat untouched.
                _session.ResumeChat(saved);
                HistoryNotice.Text = "";
                CloseHistory();
            }
            catch (Exception ex)
            {
                _log.Error("Chat: open saved chat", ex);
                HistoryNotice.Text = "This chat could not be opened. Its saved file has not been changed.";
            }
            finally
            {
                _historyBusy = false;
            }
        }

        private void OnContactSupport(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ContactSupport != null) ContactSupport();
                else MessageBox.Show("Open Tortabex > Manage > Support to contact the Tortabex team. Your Tortabex chat has not been sent.",
                    "Contact Support");
            }
            catch
            {
                MessageBox.Show("Support could not open. Please use Tortabex > Manage > Support. Your Tortabex chat has not been sent.",
                    "Contact Support");
            }
        }

        public void FocusInput()
        {
            // Focus is taken only while this process is in the foreground, so the panel never
            // pulls the keyboard from another application.
            Guard("focus", () => { if (NativeMethods.IsOwnProcessForeground()) Input.Focus(); });
        }

        /// <summary>Sends a chip question.</summary>
        public void Ask(string question) => SendTyped(question);

        private void ShowMode()
        {
            // The second header line says where answers come from. While the reply selector is
            // shown it already says that, so the line stays empty.
            var brain = _session.Brain;
            string line;
            if (brain is Core.Chat.ProductBrain capable)
            {
                if (capable.CloudForEveryQuestion)
                    line = ReplySource.Visibility == Visibility.Visible
                        ? ""
                        : "Tortabex cloud · answers through your Tortabex account, 1 AI Pixel per question.";
                else if (capable.LocalModelAvailable)
                    line = ReplySource.Visibility == Visibility.Visible
                        ? ""
                        : "Local AI · ready to help with Tortabex and Revit.";
                else line = capable.CloudOfferable
                        ? "Local AI unavailable · you can answer in the cloud, or check Settings."
                        : "Local AI unavailable · check Settings.";
            }
            else if (brain is { IsAvailable: true })
            {
                line = "Smart answers from a local AI on this computer. Nothing leaves your PC.";
            }
            else if (brain is Core.Ai.SmartPet { State: Core.Ai.SmartPetState.Downloading } smart
                && smart.Progress is { } progress)
            {
                // P0 shows the fraction as a whole percentage, for example 0.42 shows as 42 %.
                line = $"Tortabex AI is downloading ({progress.Fraction:P0}). Built-in answers until it is ready.";
            }
            else if (brain is Core.Ai.SmartPet { State: Core.Ai.SmartPetState.NeedsDownload })
            {
                line = "Tortabex AI is on but not downloaded yet (Settings › Tortabex AI). Using built-in answers.";
            }
            else
            {
                line = "Answers come from what I know about Tortabex's tools, on this computer.";
            }
            SetHeaderMode(line);
        }

        private void OnBrainWorking(string what)
        {
            _session.Diagnostics.Record("progress_received", new { stage = what, activity = _diagnosticActivity });
            // Captured before the hop to the dispatcher. By the time the lambda runs,
            // _diagnosticActivity may already belong to the next task.
            var taskId = _diagnosticActivity;
            _ = Dispatcher.InvokeAsync(() => Guard("working", () =>
            {
                // Progress arrives from the brain's thread and is marshalled here later. The
                // activity id captured at arrival must still match, so a late step from an earlier
                // or stopped task never lands on the card of a newer one.
                if (!_stopRequested && _diagnosticActivity == taskId && (_thinking != null || _actionInProgress)) UpdateActivity(what);
            }));
        }

        private async void SendTyped(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || _thinking != null || _actionInProgress) return;
            if (_editingEntry is { } editing)
            {
                // If forking fails the edit is kept and nothing is sent, so the user can retry or
                // cancel.
                try { _session.ForkBefore(editing); }
                catch (Exception ex) { _log.Error("Chat: edit", ex); return; }
                _editingEntry = null;
                EditBanner.Visibility = Visibility.Collapsed;
                SendButton.Content = "Send";
            }
            var brain = _session.Brain;
            // Without an available brain the reply comes from the synchronous Send path, with no
            // activity card or Stop.
            if (brain == null || !brain.IsAvailable)
            {
                Send(text);
                return;
            }
            try
            {
                // The trimmed text is what the Up key brings back.
                _lastSent = text.Trim();
                Input.Clear();
                MessageSent?.Invoke();
                // _thinking doubles as the busy flag that every other handler checks before it
                // acts.
                _thinking = new CancellationTokenSource();
                BeginActivity("Reading request…");
                SendButton.IsEnabled = false;
                NewTopicButton.IsEnabled = false; // racing a new topic against a question still being answered has no sensible ending
                HistoryButton.IsEnabled = false;
                ThinkingChanged?.Invoke(true);
                var reply = await _session.SendAsync(_lastSent, _thinking.Token);
                if (reply.Action is { } action && action.Kind != ChatActionKind.None) ActionRequested?.Invoke(action);
                ReplyShown?.Invoke(reply);
            }
            catch (OperationCanceledException)
            {
                // A stopped task must not leave a later chat able to approve old blocked actions.
                if (_session.Brain is Core.Chat.ProductBrain cancelled) cancelled.Capabilities.ForgetApprovals();
                // The "stopped" note appears only for a user's Stop. A cancellation from Detach
                // leaves no bubble.
                if (_stopRequested) _session.ReportAction(new ChatReply { Text = (_session.Brain as Core.Chat.ProductBrain)?.ConversationText("Response stopped. Any actions already completed remain in place.") ?? "Response stopped. Any actions already completed remain in place." });
            }
            catch (Exception ex)
            {
                _log.Error("Chat: smart send", ex);
            }
            finally
            {
                // Cleared in finally so the panel never stays marked busy after an error.
                _thinking?.Dispose();
                _thinking = null;
                EndActivity();
                ThinkingChanged?.Invoke(false);
                NewTopicButton.IsEnabled = true;
                HistoryButton.IsEnabled = true;
                // After Detach the controls may be gone, so they are touched only while the view
                // is still loaded.
                if (IsLoaded)
                {
                    SendButton.IsEnabled = !string.IsNullOrWhiteSpace(Input.Text);
                    ShowMode();
                }
            }
        }

        /// <summary>A reply asked the panel to do something, such as point at a tool.</summary>
        public event Action<ChatAction>? ActionRequested;
        public event Action? MessageSent;
        public event Action<bool>? ThinkingChanged;
        /// <summary>The shown reply, handed over so the panel can offer to read it aloud in the pet's voice.</summary>
        public event Action<ChatReply>? ReplyShown;

        public void Send(string text)
        {
            Guard("send", () =>
            {
                // Same busy guard as SendTyped, because the Where-is-it buttons call this
                // directly.
                if (string.IsNullOrWhiteSpace(text) || _thinking != null || _actionInProgress) return;
                _lastSent = text.Trim();
                Input.Clear();
                MessageSent?.Invoke();
                var reply = _session.Send(_lastSent);

                if (reply.Action is { } action && action.Kind != ChatActionKind.None) ActionRequested?.Invoke(action);
                ReplyShown?.Invoke(reply);
                Input.Focus();
            });
        }

        /// <summary>Keeps XAML rendering, resizing, and clipboard failures from tearing down the dockable bridge.</summary>
        private void Guard(string what, Action body)
        {
            try { body(); }
            catch (Exception ex) { _log.Error("Chat: " + what, ex); }
        }

        private void OnEntryAdded(ChatEntry entry)
        {
            Guard("show", () =>
            {
                var item = ChatItemViewModel.From(entry, CanOffer);
                // A bubble that arrives during work is drawn without an edit button. EndActivity
                // grants it later.
                item.CanEdit = item.IsUser && _thinking == null && !_actionInProgress;
                _items.Add(item);
                while (_items.Count > 80) _items.RemoveAt(0);   // a very long session must not keep every bubble forever
                MarkLatest();

                // A question and a divider come from the user's own action, so the view
                // follows to the bottom: everything is already visible there.
                if (entry.FromUser || entry.IsDivider)
                {
                    ScrollAfterLayout(() => Scroller.ScrollToEnd());
                }
                else
                {
                    // A reply may not fit. Land at its START, not its end, so the opening is
                    // read first and scrolling continues into the rest rather than skipping it.
                    ScrollAfterLayout(() => ShowStartOf(item));
                }
            });
        }

        /// <summary>
        /// Scrolls to bring this item's top edge to the top of the viewport. An item shorter than
        /// the viewport simply goes to the bottom: there is nothing above it that should be pushed off.
        /// </summary>
        private void ShowStartOf(ChatItemViewModel item)
        {
            if (Messages.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement element)
            {
                // If the container has not been generated yet, the view falls back to the bottom.
                Scroller.ScrollToEnd();
                return;
            }
            if (element.ActualHeight <= Scroller.ViewportHeight)
            {
                Scroller.ScrollToEnd();
                return;
            }
            var origin = element.TransformToAncestor(Messages).Transform(new Point(0, 0));
            // Puts the reply's top 6 px below the viewport edge, clamped at 0 for the first item.
            Scroller.ScrollToVerticalOffset(Math.Max(0, origin.Y - 6));
        }

        /// <summary>Runs once the pass that added the item has been laid out, so the scroll range is final.</summary>
        private void ScrollAfterLayout(Action scroll)
        {
            // Loaded priority runs after layout, so ScrollToEnd and the container positions see
            // the new item.
            _ = Dispatcher.InvokeAsync(() => Guard("scroll", scroll), DispatcherPriority.Loaded);
        }

        private void MarkLatest()
        {
            ChatItemViewModel? latest = null;
            foreach (var item in _items)
            {
                if (item.IsReply) latest = item;
            }
            // Only the last reply is flagged latest; questions and dividers never are.
            foreach (var item in _items) item.IsLatest = item == latest;
        }

        private void OnInputKeyDown(object sender, KeyEventArgs e) => Guard("keys", () =>
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // Shift+Enter is a newline inside the input. Plain Enter sends.
                    if (Keyboard.Modifiers != ModifierKeys.Shift)
                    {
                        e.Handled = true;
                        // Enter with Ctrl, Alt or other modifiers is swallowed without sending,
                        // and so is a held-down Enter, so one long press sends only once.
                        if (Keyboard.Modifiers != ModifierKeys.None || e.IsRepeat) break;
                        SendTyped(Input.Text);
                    }
                    break;

                case Key.Escape:
                    // Esc stops Tortabex while it is busy. Once it is idle again, Esc closes the panel.
                    if (_thinking != null || _actionInProgress) StopWork();
                    else CloseRequested?.Invoke();
                    e.Handled = true;
                    break;

                case Key.Up:   // same as a terminal: bring the last thing back to edit
                    // Only an empty field recalls, so Up still moves the caret in multi-line text.
                    if (Input.Text.Length == 0 && _lastSent != null)
                    {
                        Input.Text = _lastSent;
                        Input.CaretIndex = Input.Text.Length;
                        e.Handled = true;
                    }
                    break;
            }
        });

        private void OnInputChanged(object sender, TextChangedEventArgs e)
        {
            var empty = string.IsNullOrWhiteSpace(Input.Text);
            // Send needs text and an idle panel. A space-only field keeps it disabled but hides
            // the placeholder.
            SendButton.IsEnabled = !empty && _thinking == null && !_actionInProgress;
            Placeholder.Visibility = Input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnSend(object sender, RoutedEventArgs e) => SendTyped(Input.Text);

        /// <summary>Start recording, or hand a finished recording to the speech engine.</summary>
        private async void OnMic(object sender, RoutedEventArgs e)
        {
            // Voice needs the product brain, which owns transcription and the speech install
            // offer.
            if (_session.Brain is not Core.Chat.ProductBrain brain) return;
            try
            {
                var recording = _mic?.IsRecording == true;
                if (recording)
                {
                    // Stopping is allowed even while a message is in flight.
                    _micTimer?.Stop();
                    // Stop returns null when the recording was too short to use.
                    var wav = _mic!.Stop();
                    MicButton.Content = "🎤";
                    var microphone = MicRecorder.DefaultDeviceName;
                    ChatDiagnostics.Current?.Record("voice_recording", new
                    {
                        device = microphone,
                        format = _mic.Format,
                        bytes = _mic.LastBytes,
                        peak = _mic.LastPeak
                    });
                    if (wav is null)
                    {
                        _session.ReportAction(new ChatReply { Text = "The recording from " + microphone + " was too short. Press the microphone, speak, then press it again." });
                        return;
                    }
                    // A copy of the last recording stays in the temp folder.
                    try { File.Copy(wav, Path.Combine(Path.GetTempPath(), "tortabex-pet-voice-last.wav"), true); } catch { }
                    // Peak is on a 16-bit scale of 0 to 32767. Below 300 the recording is treated
                    // as silence and is not transcribed.
                    if (_mic.LastPeak < 300)
                    {
                        try { File.Delete(wav); } catch { }
                        _session.ReportAction(new ChatReply
                        {
                            Text = $"I only heard silence from \"{microphone}\" (level {_mic.LastPeak} of 32767, recorded as {_mic.Format}). "
                                + "Check that this is the microphone you speak into (Windows Settings › System › Sound › Input) and that it isn't muted, then try again.",
                            OperationFailed = true
                        });
                        return;
                    }
                    // Disabled during transcription so a second press cannot start recording over
                    // the file being read.
                    MicButton.IsEnabled = false;
                    Placeholder.Text = "Listening back…";
                    Input.Text = "";
                    string text;
                    // Transcription is not tied to Stop; once started it runs until it finishes.
                    try { text = await brain.TranscribeAsync(wav, CancellationToken.None); }
                    finally
                    {
                        try { File.Delete(wav); } catch { }
                        MicButton.IsEnabled = true;
                        Placeholder.Text = "Ask about a Tortabex tool…";
                    }
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        _session.ReportAction(new ChatReply { Text = "I didn't catch that. Press the microphone and try again, a little closer." });
                        return;
                    }
                    SendTyped(text);
                    return;
                }
                // A new recording is refused while a reply or an action runs. Stopping one (above)
                // is still allowed.
                if (_thinking != null || _actionInProgress) return;
                if (!brain.SpeechReady)
                {
                    var speechOffer = await brain.OfferSpeechInstallAsync(CancellationToken.None);
                    _session.ReportAction(speechOffer);
                    return;
                }
                // The recorder is created once and reused for each recording.
                _mic ??= new MicRecorder();
                _mic.Start();
                MicButton.Content = "■ 0:00";
                _micTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                // The handler is removed before it is added, so restarting never attaches it
                // twice.
                _micTimer.Tick -= OnMicTick;
                _micTimer.Tick += OnMicTick;
                _micTimer.Start();
            }
            catch (Exception ex)
            {
                _micTimer?.Stop();
                MicButton.Content = "🎤";
                MicButton.IsEnabled = true;
                _session.ReportAction(new ChatReply { Text = "The microphone didn't work: " + ex.Message, OperationFailed = true });
            }
        }

        /// <summary>Keeps the button showing how long the recording is, and stops it after a minute.</summary>
        private void OnMicTick(object? sender, EventArgs e)
        {
            // If the recorder stopped by other means, the timer stops too.
            if (_mic is not { IsRecording: true }) { _micTimer?.Stop(); return; }
            var elapsed = _mic.Elapsed;
            // For example, 75 seconds shows as "■ 1:15".
            MicButton.Content = "■ " + (int)elapsed.TotalMinutes + ":" + elapsed.Seconds.ToString("00");
            // After 60 seconds the tick stops the recording through OnMic, the same path as a
            // manual press.
            if (elapsed >= TimeSpan.FromSeconds(60)) OnMic(MicButton, new RoutedEventArgs());
        }

        private void OnSuggestion(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { Tag: string question }) SendTyped(question);
        }

        /// <summary>Ask for this specific Revit tool using the same query path as typed text.</summary>
        private void OnToolHowTo(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { Tag: string tool }) SendTyped("How do I use " + tool + "?");
        }

        /// <summary>Ask where this specific Revit tool lives.</summary>
        private void OnToolWhere(object sender, RoutedEventArgs e)
        {
            // Uses the direct Send path rather than SendTyped, so this question never goes to the
            // thinking brain.
            if (sender is FrameworkElement { Tag: string tool }) Send("Show me where " + tool + " is");
        }

        private void OnNewTopic(object sender, RoutedEventArgs e) => Guard("new topic", () =>
        {
            // Ignored while busy; the New topic button is disabled then anyway.
            if (_thinking != null || _actionInProgress) return;
            _editingEntry = null;
            EditBanner.Visibility = Visibility.Collapsed;
            SendButton.Content = "Send";
            // A new topic also leaves the history page, so the new chat is in view.
            HistoryPage.Visibility = Visibility.Collapsed;
            _session.NewTopic();
            Input.Focus();
        });

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Escape stops a live reply first, then closes the history page, then asks to close
            // the panel.
            if (e.Key == Key.Escape && !e.Handled && (_thinking != null || _actionInProgress))
            {
                e.Handled = true;
                StopWork();
                return;
            }

            if (e.Key == Key.Escape && !e.Handled && HistoryPage.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                CloseHistory();
                return;
            }

            if (e.Key == Key.Escape && !e.Handled)
            {
                e.Handled = true;
                CloseRequested?.Invoke();
                return;
            }

            base.OnPreviewKeyDown(e);
        }

        /// <summary>A chat row as the history list wants it: the saved title, when, and a tick when it is being continued.</summary>
        public sealed class HistoryRow : System.ComponentModel.INotifyPropertyChanged
        {
            private bool _selected;

            public HistoryRow(Guid id, string title, string details, bool isCurrent)
            {
                Id = id;
                Title = title;
                Details = details;
                IsCurrent = isCurrent;
            }

            public Guid Id { get; }
            public string Title { get; }
            public string Details { get; }
            public bool IsCurrent { get; }

            public bool IsSelected
            {
                get => _selected;
                set
                {
                    // The event is raised only on a real change, so re-ticking the same state does
                    // not redraw the row.
                    if (_selected != value)
                    {
                        _selected = value;
                        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
                    }
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>Picks a bubble's template: question, reply, or dismissing divider.</summary>
        private sealed class ChatTemplateSelector : DataTemplateSelector
        {
            private readonly DataTemplate _user, _reply, _divider;

            public ChatTemplateSelector(DataTemplate user, DataTemplate reply, DataTemplate divider)
            {
                _user = user;
                _reply = reply;
                _divider = divider;
            }

            /// <summary>
            /// User is tested before divider; anything else, including unknown items, uses the
            /// reply template.
            /// </summary>
            public override DataTemplate SelectTemplate(object item, DependencyObject container)
                => item is ChatItemViewModel { IsUser: true } ? _user
                    : item is ChatItemViewModel { IsDivider: true } ? _divider
                    : _reply;
        }
    }
}
