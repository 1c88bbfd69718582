using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PetCompanion.Core;
using PetCompanion.Core.Animation;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Help;
using PetCompanion.Core.Navigation;
using PetCompanion.Core.Placement;
using PetCompanion.Wpf.Audio;
using PetCompanion.Wpf.Ui;

namespace PetCompanion.Wpf.Companion
{
    /// <summary>
    /// Owns the companion window and translates host events (button clicks)
    /// into animation requests.
    /// </summary>
    public sealed class PetCompanionController : IPetCompanion, IDisposable
    {
        private readonly PetSession _session;
        /// An owner is resolved when a window is shown, not when the controller
        /// is constructed: the host's toolbar window often exists before its
        /// main window does.
        private readonly Func<IntPtr> _ownerHandle;
        private PetCompanionWindow? _window;
        private HelpSession? _help;
        private readonly Core.Navigation.IToolTargetLocator? _locator;
        /// <summary>Which way to point once the pet reaches <see cref="_arrivalAt"/>.</summary>
        private bool _pointLeftOnArrival;
        private ScreenPoint? _arrivalAt;
        private TargetHighlight? _highlight;
        private PetLife? _life;
        private PetMoments? _moments;
        private bool _greeted;
        private DispatcherTimer? _menuTimer;
        private TimeSpan _menuTouched;
        private DispatcherTimer? _muteIntroTimer;
        private DispatcherTimer? _muteFlashTimer;
        private const string SmartYes = "smart:yes";
        private const string SmartNo = "smart:no";
        private Life.BreakGameView? _game;
        private Window? _gameWindow;
        // A single click answers immediately; a double click mutes.  We cannot
        // tell at WM_LBUTTONUP which one it is, so the help is deferred by the
        // system's double-click time and cancelled if a second click lands.
        private DispatcherTimer? _clickTimer;
        private DispatcherTimer? _muteTimer;
        private GuidedTour? _tour;
        private DispatcherTimer? _tourTimer;
        private Window? _tourWindow;
        /// <summary>
        /// Whether the companion is floating above every window.
        ///
        /// A Win32 topmost window has no owner, so it cannot share a z-order
        /// with the Revit frame.  Toggling the bit is how it gets in front.
        ///
        /// Floating only while the companion has something to show is a
        /// correction to an earlier decision.  HWND_TOPMOST sits above an open
        /// Modify for as long as the Tortabex window is alive, because hiding it is
        /// how this class used to end a tour - and so a pet left floating made
        /// every Tortabex window unreachable the moment one opened while it was up.
        /// </summary>
        private bool _floating;
        /// <summary>
        /// What the companion wants, tested against the clock.
        ///
        /// Revit marks its own window topmost while a Modify runs, which is how
        /// the companion found itself in front again the moment it tried to put
        /// Tortabex behind.  The workflow command cancels that straight away; the
        /// transaction below does not, and holds its tools topmost after the
        /// dialog has closed.  Demanding two observations a little apart before
        /// anything changes keeps the companion from reacting to an order it is
        /// about to countermand.
        /// </summary>
        private bool _floatWanted;
        private DateTimeOffset _floatSince;
        /// <summary>
        /// When z-order was last written to the log, so the log stays about
        /// changes rather than about every tick.
        /// </summary>
        private DateTimeOffset _lastZOrderReport;
        /// <summary>
        /// Whether the last SetWindowPos succeeded.  SWP_NOACTIVATE can fail
        /// silently, and the window then stays where Revit put it.
        /// </summary>
        private bool _lastRaiseResult;
        /// <summary>The CLR type name of the open tool window, mapped to a Tortabex tool id.</summary>
        private string? _activeToolWindow;
        private Core.Chat.ChatSession? _chat;
        /// <summary>
        /// The preferences <see cref="_chat"/> was built against.
        ///
        /// Sessions mutate one object in place and swap it wholesale - Settings
        /// applies each page to a fresh copy - so reference equality is a cheap,
        /// exact "have the rules of the conversation changed".
        /// </summary>
        private PetPreferences? _chatPreferences;
        private Chat.PetChatView? _chatPanel;
        private Chat.PetChatWindow? _chatWindow;

        /// <summary>The three choices a guided walkthrough offers between its stops.</summary>
        public const string GuideNext = "guide:next";
        public const string GuideStop = "guide:stop";

        /// <summary>
        /// A walkthrough the pet is leading.
        ///
        /// A guide and a <see cref="_tour"/> are deliberately different things.
        /// A tour fits several small windows around the one in front of the
        /// user; a guide goes to controls on Revit's own ribbon, a different
        /// place on screen, and moves only when the user asks it to. The
        /// separation is load-bearing: a guide that reused the tour's movement
        /// would move on its own, and a companion that moves without being
        /// asked is worse than one that says nothing.
        /// </summary>
        private Core.Navigation.RevitGuidePlan? _guide;
        private int _guideStep;
        private bool _guideLooking;
        /// <summary>Whether the dialog the pet pointed at has been seen opening.</summary>
        private bool _guideDialogSeen;
        private ScreenRect? _guideTarget;
        private DispatcherTimer? _guideTimer;
        /// <summary>How long an untouched menu stays open before it closes itself.</summary>
        private static readonly TimeSpan MenuIdleClose = TimeSpan.FromSeconds(40);

        private static readonly TimeSpan MuteIntroDuration = TimeSpan.FromSeconds(7);

        private void WatchMenu()
        {
            _menuTouched = _clock.Elapsed;
            if (_menuTimer is not null) { _menuTimer.Start(); return; }
            // The timer polls every 2 seconds. The close therefore happens up to 2 seconds after
            // MenuIdleClose has passed.
            _menuTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher()) { Interval = TimeSpan.FromSeconds(2) };
            _menuTimer.Tick += (_, _) => Guard("menu idle", () =>
            {
                var vm = _window;
                // The timer stops itself once the ask box is gone, so it never closes a menu that
                // has already been replaced.
                if (vm?.ViewModel.Help is not { ShowsAskBox: true }) { _menuTimer?.Stop(); return; }
                // Typing in the box or hovering over the pet restarts the idle countdown.
                if (vm.IsTyping || vm.IsMouseOver) { _menuTouched = _clock.Elapsed; return; }
                if (_clock.Elapsed - _menuTouched > MenuIdleClose)
                {
                    _menuTimer?.Stop();
                    CloseHelp();
                    ReturnToIdle();
                }
            });
            _menuTimer.Start();
        }

        /// <summary>How long a tour stop is shown before the tour moves on by itself.</summary>
        private static readonly TimeSpan TourStepMax = TimeSpan.FromSeconds(7);

        /// <summary>How long Revit is given to redraw before the companion may float again.</summary>
        private static readonly TimeSpan FloatSettleTime = TimeSpan.FromMilliseconds(600);

        /// <summary>Lower case with every run of non-letters and non-digits as one space.</summary>
        internal static string Norm(string? s) => System.Text.RegularExpressions.Regex.Replace((s ?? "").ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
        private readonly Dictionary<Window, HoverNarrator> _narrators = new();
        private readonly Core.Motion.StrokeDetector _stroke = new();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Random _random = new();
        private readonly Random _reactionDice = new();
        private readonly Queue<DateTime> _pokes = new();

        public PetCompanionController(PetSession session, Func<IntPtr> ownerHandle, Core.Navigation.IToolTargetLocator? locator = null)
        {
            _session = session;
            _ownerHandle = ownerHandle;
            _locator = locator;
        }

        public bool IsVisible => _window is not null;
        public PetCompanionWindow? Window => _window;

        /// <summary>
        /// Lets the host adopt the window before it has been shown.
        ///
        /// This is the hook that makes a second host possible: an application
        /// that is not Revit must place the window on its own canvas before
        /// the first frame, or the character appears in the wrong place.
        /// </summary>
        public Action<PetCompanionWindow>? BeforeShow { get; set; }

        /// <summary>
        /// When set, answers a help request instead of this class's own
        /// <see cref="HelpSession"/>.
        ///
        /// A host whose help outlives one load window sets it.  The RUI boss,
        /// whose whole interface is a resource table that misbehaves, hands the
        /// companion a canned answer in a container that does not; the ribbon
        /// has no such failure and leaves this unset, so its behaviour is
        /// untouched.
        ///
        /// The argument is the greeting to speak, or <c>null</c> while the
        /// speech bubble is open.
        /// </summary>
        public Func<string?, HelpPrompt?>? HostHelp { get; set; }

        /// <summary>
        /// When set, answers a help choice this class has no meaning for.
        ///
        /// A shared window handles its own extra controls that way - the
        /// settings panel's Accept and Cancel, say - without the chat, the
        /// tours and their fourteen <c>tutorials:tool:*</c> identifiers
        /// learning that they live inside it.  Return true once a choice has
        /// been handled.
        /// </summary>
        public Func<string, bool>? HostChoice { get; set; }

        /// <summary>
        /// When set, opens the conversation through the host instead of in a
        /// window this class owns.
        ///
        /// Handed a question to ask when the user typed one into the speech
        /// bubble, or null when there is nothing to ask yet.
        ///
        /// This is the test a model of the workspace cannot make: whether
        /// this window is on screen tells the controller where it thinks the
        /// chat is, but actually docking it is the host's business, and only
        /// the host knows whether it succeeded.  Opening the window away from
        /// a host that has docked before is what produced two panels on
        /// screens with free room at the side (VER-C017).
        /// </summary>
        public Action<string?>? HostChat { get; set; }

        /// <summary>
        /// When set, receives the pet when the user picks it up by the clip.
        ///
        /// A canvas boss takes this from the window's own drag, which it does
        /// not have.  When it is unset, the window still rotates the clip under
        /// the cursor, so a host that wants nothing here changes nothing.
        /// </summary>
        public Action? HostClick { get; set; }

        /// <summary>
        /// Set at startup before <see cref="HostChat"/>, <see cref="BeforeShow"/>
        /// and <see cref="HostHelp"/> are wired, so the first Show honours it.
        ///
        /// It exists for VER-C010: as a standby component each boss can open the
        /// window while running its useful-tool checks in the background, and it
        /// called <see cref="GreetOnFirstShow"/> before those checks finished -
        /// which read as a half-painted window "when it is already fully
        /// loaded". This suppresses only that greeting; every windowing effect
        /// still applies.
        /// </summary>
        public bool QuietHostStart { get; set; }

        /// <summary>
        /// Whether keyboard focus is in a window this class does not own - the
        /// chat panel docked into the host.
        ///
        /// The studio's efficiency tools steal focus the moment they open, so a
        /// chat box that is on screen and visibly focused is often not what
        /// <c>Keyboard.FocusedElement</c> says. Asking the host is the only reliable
        /// test.
        /// </summary>
        public Func<bool>? HostChatFocused { get; set; }

        public void Show()
        {
            // Show does nothing while a window exists, so Toggle and repeated calls cannot build
            // two pets.
            if (_window is not null) return;
            try
            {
                var window = new PetCompanionWindow(_session, _ownerHandle());
                var settings = _session.Settings;
                // A saved position is used only when the idle placement is not BottomRight, and
                // only when both coordinates were saved.
                if (_session.Preferences.Idle != IdlePlacement.BottomRight
                    && settings.CompanionX is double x && settings.CompanionY is double y)
                    window.InitialPosition = new ScreenPoint(x, y);
                window.PositionCommitted += SavePosition;
                window.MenuActionRequested += OnMenuAction;
                window.ViewModel.ChoiceChosen += OnHelpChoice;
                window.ViewModel.GlideCompleted += OnGlideCompleted;
                window.CharacterClicked += OnCharacterClicked;
                window.DragStarted += OnPickedUp;
                window.DragEnded += OnPutDown;
                window.CharacterHovered += OnCharacterHovered;
                window.QuestionAsked += OnBubbleQuestion;
                window.TapeClicked += OnTapeClicked;
                window.ViewModel.MessageShown += OnBubbleMessage;
                _session.Audio.TalkStarted += OnTalkStarted;
                _session.Audio.TalkStopped += OnTalkStopped;
                _session.Brain.DownloadFinished += OnBrainDownloadFinished;
                window.Closed += OnWindowClosed;
                // _window is assigned before BeforeShow and window.Show, because the handlers and
                // MoveToIdlePlacement below all read it.
                _window = window;
                BeforeShow?.Invoke(window);     // a host adopts the window here, before Show
                window.Show();
                // Placement runs after Show, because it reads the window's measured character
                // rect.
                MoveToIdlePlacement(animate: false);
                _life = new PetLife(window,
                    () => _session.Preferences.IdleAnimation && !_session.Preferences.ReducedMotion
                        && !_session.Preferences.DoNotDisturb && !_session.Preferences.IsSnoozed,
                    KeepInFrontOfTools);
                _moments = new PetMoments(window, _session, _life,
                    () => _tour is not null || _activeToolWindow is not null || ChatHasFocus || GameInSession || window.ViewModel.IsGliding,
                    prompt => WithViewModel(vm =>
                    {
                        _help ??= CreateHelpSession();
                        vm.ShowHelp(prompt);
                    }));
                GreetOnFirstShow();
                // A download cut short by a restart is offered again now rather
                // than left to half-exist in the folder it was writing into.
                _session.Brain.ResumeApprovedDownload();
            }
            catch (Exception ex) { _session.Log.Error("Showing the companion failed", ex); Hide(); }
        }
        public void Hide()
        {
            var window = _window;
            if (window is null) return;
            StopGuide();
            try
            {
                // The position is saved only when the window has a handle and a measured rect, so
                // a window that never laid out does not overwrite the saved spot with zeros.
                if (window.Handle != IntPtr.Zero && window.CharacterRect.Width > 0)
                    SavePosition(window.CharacterRect.TopLeft);
                window.Close();
            }
            catch (Exception ex) { _session.Log.Error("Hiding the companion failed", ex); }
            _window = null;
        }
        public bool Toggle() { if (IsVisible) Hide(); else Show(); return IsVisible; }
        public void ReactToClick()
        {
            // With HostClick set, the host takes the click and the local menu is closed. Otherwise
            // a click toggles the menu: it closes an open one, or opens one and speaks its text.
            // When spoken messages are off, a reaction gesture plays instead.
            WithViewModel(vm => { _life?.NoteActivity(); if (HostClick is not null) { CloseHelp(); vm.ReactToClick(); HostClick(); return; } if (vm.Help is not null) { vm.ReactToClick(); CloseHelp(); } else { OpenHelp(); if (!_session.Preferences.AllowsSpokenMessages) vm.ReactToClick(); if (vm.Help is { } fresh) Answer(fresh.Text); } });
        }
        public void OpenHelp(string? greeting = null)
        {
            WithViewModel(vm =>
            {
                _help ??= CreateHelpSession();
                // A host-supplied prompt skips the active-tool guess, which only this class's
                // HelpSession uses.
                if (HostHelp is not null) { vm.ShowHelp(HostHelp(greeting)); WatchMenu(); return; }
                _help.ActiveToolId = GuessActiveTool();
                vm.ShowHelp(_help.Open(greeting));
                WatchMenu();
            });
        }
        private void StartMuteIntroIfFirstTime()
        {
            var prefs = _session.Preferences;
            // The intro runs only while audio is muted and it has not been shown before. Every
            // other case ends any intro still on screen without recording it as shown.
            if (prefs.MuteIntroShown || !prefs.AudioMuted || _window is null)
            {
                EndMuteIntro(persist: false);
                return;
            }

            WithViewModel(vm => vm.SetMuteIntroActive(true));

            _muteIntroTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher()) { Interval = MuteIntroDuration };
            // The handler is removed before it is added, so repeated starts never attach it twice
            // to the reused timer.
            _muteIntroTimer.Tick -= OnMuteIntroElapsed;
            _muteIntroTimer.Tick += OnMuteIntroElapsed;
            _muteIntroTimer.Start();
        }

        private void OnMuteIntroElapsed(object? sender, EventArgs e)
            => Guard("mute intro", () => EndMuteIntro(persist: true));

        private void EndMuteIntro(bool persist)
        {
            _muteIntroTimer?.Stop();
            WithViewModel(vm => vm.SetMuteIntroActive(false));
            // The "intro shown" flag is written and saved only once, and only when the intro ran
            // to its end or the tape was used.
            if (persist && !_session.Preferences.MuteIntroShown)
            {
                _session.Preferences.MuteIntroShown = true;
                _session.SaveSettings();
            }
        }

        private void FlashMuteTape()
        {
            if (_window is null) return;
            WithViewModel(vm => vm.SetMuteIntroActive(true));
            _muteFlashTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher()) { Interval = TimeSpan.FromSeconds(2) };
            _muteFlashTimer.Tick -= OnMuteFlashElapsed;
            _muteFlashTimer.Tick += OnMuteFlashElapsed;
            // Stop before Start restarts the 2-second interval, so repeated flashes extend the
            // flash instead of ending it early.
            _muteFlashTimer.Stop();
            _muteFlashTimer.Start();
        }

        private void OnMuteFlashElapsed(object? sender, EventArgs e) => Guard("mute flash", () =>
        {
            _muteFlashTimer?.Stop();
            WithViewModel(vm => vm.SetMuteIntroActive(false));
        });

        private void GreetOnFirstShow()
        {
            if (_greeted || _window is null) return;
            _greeted = true;
            // VER-C010: a boss that opens the window in the background (the scan
            // is still running) suppresses the greeting so it does not paint over
            // the half-built window. The effects below change nothing on screen.
            if (QuietHostStart) return;
            StartMuteIntroIfFirstTime();
            var preferences = _session.Preferences;
            if (!preferences.AllowsGreeting) return;
            var greeting = _session.Messages.Get("greeting") ?? "How can I help?";
            // A host with its own help surface answers through it and keeps
            // this class's empty HelpSession out of the loop entirely.
            if (HostHelp is not null)
            {
                OpenHelp(greeting);
                _session.Audio.Speak(greeting);
                return;
            }
            // Someone who already has a brain is not asked again. Someone who
            // does not is offered one, once - and only once, because anything
            // that reappears every start gets muted rather than answered.
            if (_session.Brain.NeedsOffer)
            {
                OfferSmartPet(greeting);
                return;
            }
            WithViewModel(vm =>
            {
                _help ??= CreateHelpSession();
                vm.ShowHelp(preferences.FirstOpen == FirstOpenAction.ResumeTutorial ? _help.OpenResume(greeting) : _help.Open(greeting));
                WatchMenu();
                _session.Audio.Speak(greeting);
            });
        }

        /// <summary>
        /// Asks once whether to get the AI brain, as ordinary help choices.
        ///
        /// Saying no is remembered and never asked again - one refusal buys
        /// silence, not a county fair of nagging.
        /// </summary>
        private void OfferSmartPet(string greeting)
        {
            var brain = _session.Brain;
            var size = Core.Ai.AiCatalog.Size(brain.Store.BytesNeeded(brain.Model));
            var text = $"{greeting} I can get much smarter with a free AI brain that runs right here on your PC. " +
                       $"It's a one-time {size} download. Shall I get it?";
            WithViewModel(vm =>
            {
                _help ??= CreateHelpSession();
                vm.ShowHelp(new HelpPrompt(text, new[]
                {
                    new HelpChoice(SmartYes, "Yes, download it (" + size + ")"),
                    new HelpChoice(SmartNo, "Not now"),
                }));
                _session.Audio.Speak(text);
            });
        }

        /// <summary>Handles the two extra choices; false for a choice that is not ours.</summary>
        private bool HandleSmartChoice(string choiceId)
        {
            if (choiceId != SmartYes && choiceId != SmartNo) return false;
            var prefs = _session.Preferences;
            // The offer is marked as made for either answer, so it is never shown again.
            prefs.SmartPetOffered = true;
            // Saying yes is both answers at once: it is an offer, and it is the
            // consent the downloader needs. The download can start now rather
            // than after another question nobody has asked.
            if (choiceId == SmartYes) prefs.SmartPetDownloadApproved = true;
            _session.SaveSettings();
            CloseHelp();

            if (choiceId == SmartYes)
            {
                _session.Log.Info("Smart Pet: download approved from the offer");
                _session.Brain.ResumeApprovedDownload();
                Say("I'm downloading my new brain. Keep working, I'll tell you when I'm ready!", true);
            }
            else
                Say("No problem! If you change your mind, it's in Settings › Tortabex AI.", happy: false);
            return true;
        }

        /// <summary>Finish-line for a download.</summary>
        private void OnBrainDownloadFinished(bool ok) =>
            Dispatcher().InvokeAsync(() => Guard("brain ready", () =>
            {
                if (ok) { PlaySuccess(); Say("Ta-da! My AI brain is ready. Ask me anything!", true); }
                else if (_session.Brain.LastError is not null)
                    Say("My brain download stopped halfway. I'll pick it up again next time.", happy: false);
            }));

        /// <summary>
        /// The break offer's two answers. It is not this class's help text:
        /// the menu items that ask for a break ("a break", "time for a break")
        /// resolve to the same help id as before this existed, so what they get
        /// stays the tip card they asked for.
        /// </summary>
        private bool HandleBreakChoice(string choiceId)
        {
            if (choiceId != "break:play" && choiceId != "break:later") return false;
            CloseHelp();
            if (choiceId == "break:play") { _moments?.Brain.BreakTaken(); StartBreakGame(); }
            else { _moments?.Brain.SnoozeBreak(DateTimeOffset.Now); Say("Okay! I'll remind you again in a bit.", true); }
            ReturnToIdle();
            return true;
        }

        /// <summary>
        /// How a host that wants the break game in its own surface gives one.
        ///
        /// Ribbon and RUI leave this null and get the window path below,
        /// unchanged.
        /// </summary>
        public IPaneHost? GameHost { get; set; }

        private bool GameInSession => _game?.InSession == true;

        /// <summary>
        /// Opens the brain-break game as its own window, beside the pet.
        ///
        /// Nothing here crowds the tool bar: the first host to try had no
        /// deep bar at all, the second had a small one, and a game that grows
        /// by itself is a wallpaper element rather than a thing people reach
        /// for. The pet gets a speech bubble inviting a break: a lone
        /// button is too easy to scroll past while working.
        /// </summary>
        /// <summary>Public so a menu or a chat reply can start it without going through an offer.</summary>
        public void StartBreakGame()
        {
            Guard("break game", () =>
            {
                _moments?.Brain.BreakTaken();
                CloseHelp();
                if (_game is null)
                {
                    _game = new Life.BreakGameView(_session);
                    _game.Left += OnBreakGameLeft;
                }
                // Begin runs only when no session is in progress, so reopening the game keeps the
                // current run.
                if (!_game.InSession) _game.Begin();
                if (!ShowGameInHost(_game)) ShowGameInWindow(_game);
                _session.Log.Info("Pet: break game opened");
            });
        }

        /// <summary>
        /// Asks the host for its surface, falling back to a window at once.
        /// </summary>
        private bool ShowGameInHost(Life.BreakGameView game)
        {
            // Once the game has a window, it stays there instead of also appearing in a host pane.
            if (GameHost is null || _gameWindow is not null) return false;
            try { return GameHost.Show(game); }
            catch (Exception ex) { _session.Log.Warn("Pet: game pane unavailable, using a window: " + ex.Message); GameHost = null; return false; }
        }

        private void ShowGameInWindow(Life.BreakGameView game)
        {
            if (_gameWindow is { } open) { open.Activate(); return; }
            var window = new Window
            {
                Title = "Take a Break",
                Width = 330, Height = 660, MinWidth = 220, MinHeight = 400,
                ShowInTaskbar = false,
                Content = game,
            };
            var owner = _ownerHandle();
            if (owner != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(window).Owner = owner;
            PlaceBesidePet(window);
            // The reference is cleared on Closing, so a ShowGameInWindow call during the close
            // builds a new window instead of activating the dying one.
            window.Closing += (_, _) => _gameWindow = null;
            // Detaching the content lets the same game view be placed in a new window or pane
            // later.
            window.Closed += (_, _) => window.Content = null;
            _gameWindow = window;
            window.Show();
        }

        /// <summary>
        /// Puts the pet in front when the click belonged to Revit's own window.
        ///
        /// Gated on the OS's foreground window, not on keyboard focus, so a
        /// chat window sitting in another application can never pull the pet
        /// forward: focus lives in whichever app owns it, and the pet then
        /// has certainty it can neither steal it nor drag Revit aloft. The
        /// pet floats only while Revit is what its owner shows.
        /// </summary>
        private void KeepInFrontOfTools()
        {
            if (_window is not { } window) return;
            var handle = window.Handle;
            if (handle == IntPtr.Zero) return;
            // Evaluate first: it is the cheap test, and the decision's answer
            // is what the tracking below runs on.
            var wanted = (_narrators.Count > 0 || _tourWindow is not null)
                && NativeMethods.IsOwnProcessForeground();

            if (!wanted && _floating)
            {
                // Dropping back is a single order, applied at once: a pet left
                // topmost after its tour is exactly the unreachable-window
                // problem floating was added to fix.
                _floatWanted = false;
                // Dropping back skips the settle delay on purpose. _floating is cleared only when
                // the call succeeds, so a failed call is simply tried again on the next tick.
                _lastRaiseResult = NativeMethods.SetTopmost(handle, false);
                if (_lastRaiseResult) _floating = false;
                return;
            }
            // The first tick that sees a changed wish only records it and the time. Nothing is
            // applied until a later tick still wants the same thing.
            if (wanted != _floatWanted) { _floatWanted = wanted; _floatSince = DateTimeOffset.Now; return; }
            // The change is applied only after the wish has held for FloatSettleTime. For example,
            // a wish that turns on at 0 ms and still holds at 650 ms is applied; a wish that turns
            // on and is withdrawn within 600 ms never reaches SetTopmost.
            if (wanted == _floating || DateTimeOffset.Now - _floatSince < FloatSettleTime) return;

            // As on the drop path, _floating follows only a successful call, so a failed raise is
            // retried rather than recorded as done.
            _lastRaiseResult = NativeMethods.SetTopmost(handle, wanted);
            if (_lastRaiseResult) _floating = wanted;
            _session.Log.Info($"Pet float: {(wanted ? "on" : "off")} ok={_lastRaiseResult}");
        }

        private void ReportZOrder()
        {
            // The z-order log is written at most once a second.
            if (DateTimeOffset.Now - _lastZOrderReport < TimeSpan.FromSeconds(1)) return;
            _lastZOrderReport = DateTimeOffset.Now;
            var tool = _tourWindow ?? _narrators.Keys.FirstOrDefault();
            if (tool is null || _window is null) return;
            try
            {
                var pet = _window.Handle;
                var other = new System.Windows.Interop.WindowInteropHelper(tool).Handle;
                var petZ = NativeMethods.ZOrderIndex(pet);
                var toolZ = NativeMethods.ZOrderIndex(other);
                _session.Log.Info($"Pet z-check: raise={_lastRaiseResult} petIndex={petZ} toolIndex={toolZ} " +
                                  $"=> {(petZ >= 0 && toolZ >= 0 && petZ < toolZ ? "pet in front" : "PET BEHIND")}");
            }
            catch (Exception ex) { _session.Log.Warn("Pet: z-order check failed: " + ex.Message); }
        }
        private void OnBreakGameLeft(object? sender, EventArgs e) => Guard("break game left", () =>
        {
            _moments?.Brain.BreakTaken();
            if (_gameWindow is { } window) { _gameWindow = null; window.Close(); }
            else { GameHost?.Hide(); NativeMethods.GiveFocusTo(_ownerHandle()); }
            // A best score of 0 means no floor was reached, and nothing is said.
            var best = _game?.BestThisTime ?? 0;
            if (best >= 50) Say($"Floor {best}! You're a natural. Back to work, champ!", true);
            else if (best > 0) Say($"Floor {best}! Nice break. Ready to get back to it?", true);
        });
        private void OnTapeClicked() => Guard("unmute", () => SetMuted(false, announce: true));
        private void SetMuted(bool muted, bool announce)
        {
            EndMuteIntro(persist: true);      // the control has been used; no need to explain it
            var prefs = _session.Preferences;
            prefs.AudioMuted = muted;
            // Unmuting with a stored volume of zero would still be silent, so the volume is raised
            // to 0.6.
            if (!muted && prefs.AudioVolume <= 0) prefs.AudioVolume = 0.6;     // it was never silent; it was asked to be quiet
            else _session.Audio.StopSpeaking();
            _session.SaveSettings();
            _session.Log.Info(muted ? "Pet: muted" : "Pet: unmuted");
            _life?.NoteActivity();
            WithViewModel(vm => { vm.UpdateTape(); vm.RefreshMuteIcon(); if (muted) vm.ShowFace("surprised", TimeSpan.FromSeconds(1.5)); else vm.PlayGesture(Core.Motion.Gestures.Boing); });
            if (!muted) _session.Audio.Play(SoundCue.Happy);
            if (announce && !muted) Say("Mmph! Ahh, much better. Now I can talk!", true);
            if (muted) FlashMuteTape();
        }

        /// <summary>Handles mute and settings from the menu; false for any other choice.</summary>
        private bool HandleIconChoice(string choiceId)
        {
            switch (choiceId)
            {
                case "icon:mute": SetMuted(!_session.Preferences.AudioMuted, announce: false); break;
                case "icon:settings":
                    // Opening the settings page closes the companion's own menu
                    // first: two windows competing for the same answers is how
                    // a click got eaten.
                    CloseHelp();
                    RequestSettings();
                    return true;
                default: return false;
            }
            // Toggling mute counts as touching the menu, which resets its idle countdown.
            if (_menuTimer is not null) _menuTouched = _clock.Elapsed;
            return true;
        }
        private void Say(string text, bool happy) => WithViewModel(vm =>
        {
            // The key is the text's hash code. String hashes in .NET differ between process runs,
            // so the key is stable only within one run.
            vm.Engine.SayLiteral($"pet:{text.GetHashCode()}", text);
            if (!happy) vm.ShowFace("sad", TimeSpan.FromSeconds(2));
        });
        public void CloseHelp()
        {
            _help?.Close();
            _session.Audio.StopSpeaking();
            WithViewModel(vm => vm.ClearHelp());
        }
        private HelpSession CreateHelpSession()
        {
            var help = new HelpSession(_session.Tools, _session.Preferences, CanShowWhere, _session.Guidance,
                () => Greetings.For(DateTime.Now, _random));
            help.PreferencesChanged += _session.SaveSettings;
            // Reaching the last lesson is the companion's success moment. Doing
            // it every step would be noise; win and dance once, properly.
            help.TutorialCompleted += PlaySuccess;
            return help;
        }
        private void OnHelpChoice(string choiceId) => Guard("help choice", () => HelpChoiceCore(choiceId));

        private void HelpChoiceCore(string choiceId)
        {
            if (_window is null) return;
            // The host's own choices (the settings panel's Accept and Cancel)
            // belong to no window this class knows about, and are not worth
            // the need for one.  Handled before the nulls below, for the same
            // reason the dormant work items further down must be: on the RUI
            // boss the whole point is that this class has no stake of its own
            // in what is on screen.
            if (HostChoice?.Invoke(choiceId) == true) return;
            if (HandleTourChoice(choiceId)) return;
            // A guide is answered the way a tour is: it is an offer on top of the
            // normal menu, and from one of four places — while the speech bubble
            // is open, from "What should I click?" in the menu, or from the chat.
            // Asked before the nulls below for the same reason a tour is: on the
            // RUI boss the pet must not need the help session's shape to answer
            // its own tutorials.
            if (HandleGuideChoice(choiceId)) return;
            if (_help is null) return;
            if (HandleSmartChoice(choiceId)) return;
            if (HandleBreakChoice(choiceId)) return;
            if (HandleIconChoice(choiceId)) return;
            var step = _help.Choose(choiceId);
            // A pointing pose means "look at this thing". Anything other than
            // showing where a tool lives means there is no longer a thing to
            // show, and with it goes the pose.
            if (step.Action != HelpAction.ShowWhere) DropPointingPose();
            switch (step.Action)
            {
                case HelpAction.CloseHelp:
                    _session.Audio.StopSpeaking();
                    _window.ViewModel.ClearHelp();
                    ReturnToIdle();
                    return;
                case HelpAction.OpenSettings:
                    _window.ViewModel.ClearHelp();
                    RequestSettings();
                    return;
                case HelpAction.Chat:
                    _window.ViewModel.ClearHelp();
                    OpenChat();
                    return;
                case HelpAction.ShowWhere:
                    ShowWhere(step.ToolId!);
                    break;
                case HelpAction.StartTour:
                    _window.ViewModel.ClearHelp();
                    StartTour(step.TourTools!, step.TourTitle!);
                    return;
            }
            // A step without a prompt clears the bubble rather than leaving the previous question
            // on screen.
            if (step.Prompt is null) { _window.ViewModel.ClearHelp(); return; }
            _window.ViewModel.ShowHelp(step.Prompt);
            // Each suggestion opens the ask-a-question box, but the timer only
            // started on the first open - so after walking a few menus it
            // expired mid-walk and dismissed itself. Watch every one.
            if (step.Prompt.ShowsAskBox) WatchMenu();
            Answer(step.Prompt.Text);
        }
        private void Answer(string text) => _session.Audio.Speak(text);
        private void OnCharacterClicked() => Guard("click", () =>
        {
            if (PokedTooOften())
            {
                // Mute first: if this is the second click of a double click, the
                // gesture sequence below must not also see and cancel it.
                _clickTimer?.Stop();
                _muteTimer?.Stop();
                WithViewModel(vm => { _life?.NoteActivity(); vm.PlayGesture(Core.Motion.Gestures.Grumpy); });
                _session.Audio.Play(SoundCue.Grumble);
                _session.Log.Info("Pet: poked too often, grumpy");
                return;
            }
            // A click that arrives while the mute timer is pending is a third click. It cancels
            // the mute rather than starting a new help request.
            if (_muteTimer?.IsEnabled == true) { _muteTimer.Stop(); return; }
            // A second click inside the double-click time turns the pending help into a pending
            // mute. The mute also waits one double-click interval, so a third click can still
            // cancel it.
            if (_clickTimer?.IsEnabled == true)
            {
                _clickTimer.Stop();
                _muteTimer ??= CreateTimer(() => SetMuted(!_session.Preferences.AudioMuted, announce: true), "double click");
                _muteTimer.Start();
                return;
            }
            _clickTimer ??= CreateTimer(ReactToClick, "click help");
            _clickTimer.Start();
        });

        private DispatcherTimer CreateTimer(Action action, string what)
        {
            // The interval is the system double-click time, with a floor of 200 ms so a very small
            // system setting still leaves room for a second click to land.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(200, NativeMethods.GetDoubleClickTime())) };
            // Each timer fires once per Start: it stops itself before running its action.
            timer.Tick += (_, _) => { timer.Stop(); Guard(what, action); };
            return timer;
        }

        private void OnBubbleMessage(string key, string text) => Guard("bubble voice", () =>
        {
            // Hover narration already speaks where it is its own surface; the
            // bubble echo is for answers given by click and chat, the places
            // where nothing else is reading.
            if (key.StartsWith("hover:", StringComparison.Ordinal) || key.StartsWith("whatsthis:", StringComparison.Ordinal)) return;
            // A modal menu speaks its own question and nothing else behind it.
            if (_window?.ViewModel.Help is not null) return;
            _session.Audio.Speak(text);
        });

        private void OnTalkStarted(Audio.TalkTrack track) =>
            _window?.Dispatcher.BeginInvoke(() => Guard("lip sync", () => _window?.ViewModel.StartTalking(track)));

        private void OnTalkStopped() =>
            _window?.Dispatcher.BeginInvoke(() => Guard("lip sync", () => _window?.ViewModel.StopTalking()));

        /// <summary>The user picked the pet up by its clip.</summary>
        private void OnPickedUp() => Guard("pick up", () =>
        {
            _life?.NoteActivity();
            // Mid-route this was a guess at good manners: the window-level walk
            // moved on its own, and on the boss screen it has no such route to
            // hand the wheel back through. Being picked up answers the question
            // outright - let go, and Walking is the state left behind. Having
            // already BEEN picked up when the drag lands lands the same way, so
            // the change is only where a pick-up that begins travelling may
            // legitimately stop first.
            //
            // HoldFace also replaces the face claim - before it existed
            // the times matched because CancelActivity's restore and Walk's
            // claim both ran, and that is what we are here to fix.
            WithViewModel(vm =>
            {
                vm.CancelActivity();
                LookUpFromWhatHeWasDoing(vm);
                // Mostly embarrassed; sometimes delighted. Surprise is a
                // reaction to being grabbed, not to being asked a question -
                // she does not ask for it, so she does not get it either.
                var delighted = _reactionDice.Next(3) == 0;
                vm.HoldFace(delighted ? "excited" : "surprised");
                vm.PlayGesture(delighted ? Core.Motion.Gestures.PickedUpExcited : Core.Motion.Gestures.PickedUp);
            });
            _session.Audio.Play(SoundCue.Surprised);
        });

        /// <summary>The pet settles back down, or comes in shaken.</summary>
        private void OnPutDown(bool shaken) => Guard("put down", () =>
        {
            WithViewModel(vm =>
            {
                vm.ReleaseFace();
                vm.PlayGesture(shaken ? Core.Motion.Gestures.Shaken : Core.Motion.Gestures.Landed);
            });
            _session.Audio.Play(shaken ? SoundCue.Angry : SoundCue.Grumble);
            if (shaken) _session.Log.Info("Pet: shaken, feeling dizzy");
        });

        /// <summary>The cursor moved over the pet.  Only counted while the button is down.</summary>
        private void OnCharacterHovered(double x, double y)
        {
            Guard("petting", () =>
            {
                // Feed returns true only when the movement counts as a stroke, so a plain mouse
                // pass is ignored.
                if (_window is null || !_stroke.Feed(x, y, _clock.Elapsed)) return;
                _life?.NoteActivity();
                WithViewModel(vm =>
                {
                    LookUpFromWhatHeWasDoing(vm);
                    // One gesture shared through the index; a third addition means
                    // a data file worth reading, not a fourth element here.
                    var options = Core.Motion.Gestures.PettedVariants;
                    // The gesture is picked at random from the shared list, with every entry
                    // equally likely.
                    vm.PlayGesture(options[_reactionDice.Next(options.Count)]);
                });
                _session.Audio.Play(SoundCue.Happy);
                _session.Log.Info("Pet: petted");
            });
        }

        /// <summary>Four clicks in a few seconds stop being play and become teasing.</summary>
        private bool PokedTooOften()
        {
            var now = DateTime.UtcNow;
            _pokes.Enqueue(now);
            while (_pokes.Count > 0 && now - _pokes.Peek() > TimeSpan.FromSeconds(4)) _pokes.Dequeue();
            if (_pokes.Count < 4) return false;
            // Clearing the queue means the next grumble needs four fresh clicks, not just one
            // more.
            _pokes.Clear();
            return true;
        }

        /// <summary>
        /// Turns to face the user whatever it was doing.
        ///
        /// Turning a clip shown backwards would have the pet arrive already
        /// looking the wrong way, so this asks the clip to settle - it does not
        /// waste a turn of its own.
        /// </summary>
        private static void LookUpFromWhatHeWasDoing(CompanionViewModel vm)
        {
            // Only the talking, pointing, thinking, listening and walking states are reset; any
            // other state keeps playing.
            if (vm.Engine.Machine.Current is PetState.PointingLeft or PetState.PointingRight or PetState.Thinking
                or PetState.Listening or PetState.Talking or PetState.Walking)
                vm.Engine.Request(PetState.Idle, RequestSource.UserInteraction);
        }

        public void PlayGreeting() => Request(PetState.Greeting);
        public void PlaySuccess()
        {
            Request(PetState.Celebrating);
            WithViewModel(vm => vm.PlayGesture(Core.Motion.Gestures.Dance));
            _session.Audio.Play(SoundCue.Complete);
            // Sparkles drift up from the pet. A sprite, not a burst - the old
            // pet's celebration read as a star firework, while this one reads
            // as a small cabinet landing a win.
            WithViewModel(vm => vm.FlashEffect(_session.Effect("pet/effects/pet_sparkle.png"), TimeSpan.FromMilliseconds(1600)));
        }
        public void PlayThinking() => Request(PetState.Thinking);
        public void PlayError()
        {
            Request(PetState.Error);
            WithViewModel(vm => vm.PlayGesture(Core.Motion.Gestures.Droop));
            _session.Audio.Play(SoundCue.Sad);
        }
        public void Listen() => Request(PetState.Listening);
        public void PointLeft() => Request(PetState.PointingLeft);
        public void PointRight() => Request(PetState.PointingRight);
        public void ReturnToIdle() => WithViewModel(vm => vm.Engine.ResetToHome());
        public bool Say(string messageKey) => _window?.ViewModel.Engine.Say(messageKey) ?? false;

        public bool MoveTo(ScreenPoint characterTopLeft, bool animate = true)
        {
            if (_window is null) return false;
            _window.MoveCharacter(characterTopLeft, animate);
            return true;
        }

        public bool MoveHome(bool animate = true)
        {
            if (_window is null) return false;
            _window.MoveCharacter(_window.HomePosition(), animate);
            return true;
        }
        private bool CanShowWhere(Core.Catalog.ToolEntry tool)
        {
            // No locator means no ribbon to look at.
            if (_locator is null || _window is null) return false;
            if (!_session.Preferences.AllowsMovement) return false;
            // A tool is offered for "show me where" only if its ribbon control can be found right
            // now.
            return _locator.Locate(tool.RibbonId).IsFound;
        }
        private void ShowWhere(string toolId)
        {
            if (_window is null || _locator is null) return;
            var tool = _session.Tools.Find(toolId);
            if (tool is null) return;
            var target = _locator.Locate(tool.RibbonId);
            if (!target.IsFound)
            {
                PlayThinking();
                _session.Log.Info($"Pet: target for {tool.Id} unavailable ({target.Reason}); explaining instead");
                _window.ViewModel.Engine.Say("look_here");
                return;
            }
            HighlightTarget(target);
            var style = Core.Navigation.ToolApproach.StyleFor(_session.Preferences);
            var plan = Core.Navigation.ToolApproach.Plan(target, _window.CharacterRect, NativeMethods.GetWorkAreas(),
                style, _window.DeviceScale);
            if (plan.Style == ApproachStyle.Gesture) { PointAt(plan.PointLeft); return; }
            _pointLeftOnArrival = plan.PointLeft;
            _arrivalAt = plan.StandAt;
            if (plan.Style == ApproachStyle.Walk)
                _window.ViewModel.Engine.BeginMove(Math.Sign(plan.StandAt.X - _window.CharacterRect.X));
            MoveTo(plan.StandAt, animate: true);
            _session.Log.Info($"Pet: {plan.Style} to {tool.Id} at {plan.StandAt.X},{plan.StandAt.Y}");
        }
        /// <summary>
        /// A Tortabex tool window has opened: narrate what the cursor rests on,
        /// and let a running tour read the window.
        /// </summary>
        public void WatchToolWindow(Window toolWindow)
        {
            // A window that is already watched is ignored, so each window gets one narrator and
            // one Closed handler.
            if (toolWindow is null || _narrators.ContainsKey(toolWindow)) return;
            _activeToolWindow = toolWindow.GetType().Name;
            OnToolWindowOpenedForTour(toolWindow);
            var narrator = new HoverNarrator(toolWindow, Narrate) { Enabled = HoverNarrationAllowed };
            _narrators[toolWindow] = narrator;
            toolWindow.Closed += (_, _) => Guard("narrator cleanup", () =>
            {
                // The narrator is disposed only if it was still in the dictionary; OnWindowClosed
                // may already have cleared it.
                if (_narrators.Remove(toolWindow, out var n)) n.Dispose();
            });
            _session.Log.Info("Pet: watching " + toolWindow.GetType().Name);
        }

        private bool HoverNarrationAllowed =>
            _session.Preferences.ExplainOnHover && !_session.Preferences.DoNotDisturb
            && _session.Preferences.Speech != SpeechMode.Silent;

        private void Narrate(string key, string text) => Guard("narration", () => NarrateCore(key, text));

        private void NarrateCore(string key, string text)
        {
            if (_window is null) return;
            // A guided walkthrough owns the speech and the animation; per-control
            // narration stepping on it would talk over the guide.
            if (_tour is not null) return;
            // The tutorial teaches by example, so it owns the only window open
            // right now. Hover narration would talk over the lesson - which it
            // did, 35 times in one ten-second session.
            if (_help?.Tutorials.IsRunning == true) return;
            // Modal help owns the speech; per-control narration behind it is a noise
            // nobody asked for.
            if (_window.ViewModel.Help is not null)
            {
                // Hover narration closes an open help menu rather than speaking behind it.
                _help?.Close();
                _session.Audio.StopSpeaking();
                _window.ViewModel.ClearHelp();
            }
            _window.ViewModel.Engine.Request(PetState.Talking, RequestSource.Playback);
            // Only the first 70 characters go to the log.
            _session.Log.Info("Pet reads: " + (text.Length > 70 ? text.Substring(0, 70) + "..." : text));
            _window.ViewModel.Engine.SayLiteral(key, text, RequestSource.Playback);
        }

        /// <summary>
        /// Speak an announcement, for things worth interrupting for.
        /// </summary>
        public void Alert(string key, string text)
        {
            // Suppression now means "silent", not "silent and still".
            if (_window is null) return;
            var prefs = _session.Preferences;
            if (prefs.DoNotDisturb || prefs.IsSnoozed || prefs.Speech == SpeechMode.Silent) return;
            // An open help menu blocks alerts entirely; they are not queued for later.
            if (_window.ViewModel.Help is not null) return;
            _session.Log.Info("Pet alert: " + text);
            _window.ViewModel.Engine.Request(PetState.Talking, RequestSource.Playback);
            _window.ViewModel.Engine.SayLiteral(key, text, RequestSource.Playback);
        }

        /// <summary>
        /// A Tortabex tool finished: a reaction and a line.
        /// </summary>
        public void OnToolOutcome(string toolId, bool succeeded)
        {
            if (_window is null) return;
            // Tool activity counts as user activity even when do-not-disturb suppresses the
            // reaction below.
            _life?.NoteActivity();
            var prefs = _session.Preferences;
            if (prefs.DoNotDisturb || prefs.IsSnoozed) return;
            if (prefs.Speech == SpeechMode.Silent) return;
            var tool = _session.Tools.Find(toolId);
            if (succeeded)
            {
                PlaySuccess();
                if (tool is not null) prefs.NoteRecent(tool.Id);
            }
            else
            {
                PlayError();
                var what = tool?.RequirementsSentence();
                if (what is not null)
                    _window.ViewModel.Engine.SayLiteral("failed:" + tool!.Id, "That didn't go through. " + what, RequestSource.Playback);
            }
        }

        /// <summary>The tool window type the user is most likely working in right now.</summary>
        private string? GuessActiveTool() => ToolForWindow(_activeToolWindow);

        /// <summary>
        /// Which installed tool owns a window, by type name.
        ///
        /// Exact where the catalog fits, derived from the tool's name where it
        /// does not.
        /// </summary>
        /// <returns>The tool id, or null for a window the catalog does not know.</returns>
        private string? ToolForWindow(string? windowType)
        {
            if (windowType is null) return null;
            // An exact, case-sensitive listing in the catalog wins over any name guessing below.
            var known = _session.Tools.Tools.FirstOrDefault(t => t.Windows.Contains(windowType, StringComparer.Ordinal));
            if (known is not null) return known.Id;
            // A window the catalog does not list by exact name: strip the usual
            // suffixes and match what is left against the tool names, either
            // way round.
            var stem = windowType.Replace("ToolUI", "", StringComparison.OrdinalIgnoreCase)
                .Replace("Window", "", StringComparison.OrdinalIgnoreCase)
                .Replace("Dialog", "", StringComparison.OrdinalIgnoreCase)
                .Replace("UI", "", StringComparison.OrdinalIgnoreCase);
            // A type named only by suffixes, for example "Window", leaves an empty stem. An empty
            // stem would prefix-match every tool, so it is refused here.
            if (stem.Length == 0) return null;
            foreach (var tool in _session.Tools.Tools)
            {
                // Spaces are removed from the tool name so that "Sheet Notes" compares with the
                // stem "SheetNotes".
                var name = tool.Name.Replace(" ", "");
                // The match works either way round, so a longer window stem like "NotesEditor"
                // still finds the tool "Notes".
                if (name.StartsWith(stem, StringComparison.OrdinalIgnoreCase) || stem.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    return tool.Id;
            }
            return null;
        }

        /// <summary>
        /// Walks through textually related Tortabex tools, using each tool window
        /// opening as the trigger for speech.
        /// </summary>
        private void StartTour(IReadOnlyList<string> toolIds, string title)
        {
            // Ids that are not in the catalog are dropped silently. The tour starts only if at
            // least one tool is left.
            var tools = toolIds.Select(_session.Tools.Find).OfType<Core.Catalog.ToolEntry>().ToList();
            if (tools.Count == 0 || _window is null) return;
            StopGuide();
            _tour = new GuidedTour(tools, title);
            _session.Log.Info($"Pet: tour '{title}' with {tools.Count} tool(s)");
            // A tool that is already open is started on right away.
            if (_narrators.Keys.LastOrDefault(w => w.IsVisible && ToolForWindow(w.GetType().Name) == tools[0].Id) is { } open)
            {
                _tourWindow = open;
                _activeToolWindow = open.GetType().Name;
                // An already-open window can be the one this tour is about, and
                // the watcher that normally reads it only attaches once the
                // window has rendered. Read it when the tour starts instead,
                // after layout - without this the guidance here and in the chat
                // sequence both silently skipped the walkthrough.
                if (_tour.OnToolWindowOpened(tools[0].Id, _session.Features.For(tools[0].Id)))
                    _session.Log.Info($"Pet: tour starts inside the open {open.GetType().Name}");
            }
            RunTourStep();
        }

        /// <summary>
        /// Evaluates the tour's current stop.
        /// </summary>
        private void RunTourStep()
        {
            if (_tour is null || _window is null) return;
            if (_tour.Phase == TourPhase.Finished)
            {
                // The walkthrough's life ends here.  Anything that outlived
                // it was a focus point the pet was still anchored to: the
                // Fit View overlay, left orbiting in place of the pet while
                // it walked back and delaying the settle message.
                var done = _tour.Prompt(canPoint: false);
                // _tour is cleared before the final prompt is shown, so narration and choices no
                // longer see a tour that is running.
                _tour = null;
                StopTourTimer();
                _window.ViewModel.ShowHelp(done);
                PlaySuccess();
                Answer(done.Text);
                return;
            }

            // On the tool itself the pet points at the visible control its
            // earlier step promised - never the command name, and never with
            // the tool's own card.  If the promised control cannot be found
            // within its deadline the locator URI is tried instead; failing
            // that the tour ends with the reason rather than stalling.
            var ribbon = Core.Navigation.ToolTarget.Unavailable("no locator");
            if (_tour.Phase == TourPhase.InTool && _tour.CurrentTool is { } current && _locator is not null)
                ribbon = _locator.Locate(current.RibbonId);

            var target = _tour.CurrentTargetRect(_ => ribbon.IsFound ? ribbon.Rect : null, AnchorRect, CloseTargetRect());
            if (target is { } rect)
            {
                if (_tour.Phase == TourPhase.InTool && ribbon.IsFound) HighlightTarget(ribbon);
                ApproachRect(rect);
            }
            RaiseAboveTools();

            // The ribbon counts as resolved everywhere except in the InTool phase, which is the
            // only phase that looks it up.
            var prompt = _tour.Prompt(canPoint: ribbon.IsFound || _tour.Phase != TourPhase.InTool);
            _window.ViewModel.ShowHelp(prompt);
            Answer(prompt.Text);
            ScheduleTourAdvance();
        }

        /// <summary>
        /// Describes where this pet and the watched tool window sit in the z-order.
        ///
        /// This runs on the failure path: a log that can only be read after a
        /// confident "works on my machine" carries no diagnosis.  Owner handles
        /// narrow the next layout attempt considerably - a pet parented to the
        /// tool can never rise above it, whatever z-position is tried.
        /// </summary>
        private void LogWindowOwnership(Window toolWindow)
        {
            try
            {
                var pet = _window?.Handle ?? IntPtr.Zero;
                var tool = new System.Windows.Interop.WindowInteropHelper(toolWindow).Handle;
                var petOwner = NativeMethods.GetOwner(pet);
                var toolOwner = NativeMethods.GetOwner(tool);
                _session.Log.Info(
                    $"Pet z-order: pet={pet.ToInt64():X} owner={petOwner.ToInt64():X} | " +
                    $"{toolWindow.GetType().Name}={tool.ToInt64():X} owner={toolOwner.ToInt64():X} | " +
                    $"sameOwner={(petOwner == toolOwner ? "yes" : "NO — raising cannot work")}");
            }
            catch (Exception ex) { _session.Log.Warn("Pet: could not read window ownership: " + ex.Message); }
        }
        private void OnToolWindowOpenedForTour(Window toolWindow)
        {
            _tourWindow = toolWindow;
            toolWindow.Closed += OnTourWindowClosed;
            LogWindowOwnership(toolWindow);
            // Layout can happen after the first paint (sizing, late content),
            // so the companion follows a moved or resized target rather than
            // freezing on the rect it was shown.
            toolWindow.LocationChanged += OnToolWindowDisturbed;
            toolWindow.SizeChanged += OnToolWindowDisturbed;
            // The window is read only during the InTool phase. At Loaded priority it waits for
            // layout, so its controls can be found.
            if (_tour is null || _tour.Phase != TourPhase.InTool) return;
            toolWindow.Dispatcher.BeginInvoke(() => Guard("read tool window", () =>
            {
                if (_tour is null) return;
                var toolId = GuessActiveTool();
                var guide = _session.Features.For(toolId);
                _session.Log.Info($"Pet: tour sees {toolWindow.GetType().Name} as '{toolId}' with {guide?.Features.Count ?? 0} feature(s)");
                if (_tour.OnToolWindowOpened(toolId, guide)) RunTourStep();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Watches a Tortabex tool window for layout, so the pet follows it.
        /// </summary>
        private void OnToolWindowDisturbed(object? sender, EventArgs e) =>
            Guard("tool window moved", () => ToolWindowDisturbedCore());

        private void ToolWindowDisturbedCore()
        {
            if (_tour is null || _window is null) return;
            // Only the opening and on-tool phases follow window moves; InTool targets are placed
            // by RunTourStep.
            if (_tour.Phase is not (TourPhase.AtRibbon or TourPhase.AtClose)) return;
            _window.Dispatcher.BeginInvoke(
                () => Guard("follow tool window", FollowCurrentTourTarget),
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Repositions the pet at whatever the current stop's target now is.
        /// </summary>
        private void FollowCurrentTourTarget()
        {
            if (_tour is null || _window is null) return;
            var target = _tour.CurrentTargetRect(
                _ => null, AnchorRect, CloseTargetRect());
            if (target is not { } rect) return;
            // Retargeting the ring reveals it through the same animation as a
            // fresh show, so only do it when a ring is wanted
            if (_tour.Phase == TourPhase.InTool) HighlightRect(rect);
            ApproachRect(rect);
        }

        /// <summary>
        /// Puts the pet in front of a window Revit raised after it.
        ///
        /// A Tortabex tool's window can be parented to Revit, and a window cannot
        /// raise above one of its own owner's windows: <c>SetForegroundWindow</c>
        /// returns success and the refresh that follows is a no-op, which is
        /// exactly the "foreground confirmed, pet still behind" state (VER-C008).
        /// A topmost window has no owner, so it is never compared with Revit's.
        /// </summary>
        private void RaiseAboveTools()
        {
            if (_window is null) return;
            _window.Dispatcher.BeginInvoke(() => Guard("raise", RaiseNow), DispatcherPriority.Background);
        }

        private void RaiseNow()
        {
            var pet = _window?.Handle;
            if (pet is { } handle && handle != IntPtr.Zero) _lastRaiseResult = NativeMethods.RaiseWithoutFocus(handle);
        }

        private void OnTourWindowClosed(object? sender, EventArgs e) =>
            Guard("tool window closed", () => TourWindowClosedCore(sender));

        private void TourWindowClosedCore(object? sender)
        {
            if (sender is Window window)
            {
                window.Closed -= OnTourWindowClosed;
                window.LocationChanged -= OnToolWindowDisturbed;
                window.SizeChanged -= OnToolWindowDisturbed;
            }
            // The tour window is forgotten only if it is the window that closed. The active tool
            // is cleared either way.
            if (sender == _tourWindow) _tourWindow = null;
            _activeToolWindow = null;
            if (_tour is null) return;
            _tour.OnToolWindowClosed();
            RunTourStep();
        }

        /// <summary>Walks, glides or gestures to a rectangle, depending on the user's preference.</summary>
        private void ApproachRect(ScreenRect target)
        {
            if (_window is null) return;
            var style = Core.Navigation.ToolApproach.StyleFor(_session.Preferences);
            var plan = Core.Navigation.ToolApproach.Plan(Core.Navigation.ToolTarget.At(target), _window.CharacterRect,
                NativeMethods.GetWorkAreas(), style, _window.DeviceScale);
            if (plan.Style == ApproachStyle.Gesture) { PointAt(plan.PointLeft); return; }
            _pointLeftOnArrival = plan.PointLeft;
            _arrivalAt = plan.StandAt;
            if (plan.Style == ApproachStyle.Walk)
                _window.ViewModel.Engine.BeginMove(Math.Sign(plan.StandAt.X - _window.CharacterRect.X));
            MoveTo(plan.StandAt, animate: true);
        }

        private ScreenRect? AnchorRect(string anchor) =>
            _tourWindow is not null ? ControlWalkthrough.FindAnchor(_tourWindow, anchor) : null;

        private ScreenRect? CloseTargetRect() =>
            _tourWindow is not null ? ControlWalkthrough.CloseTarget(_tourWindow) : null;

        private void ScheduleTourAdvance()
        {
            StopTourTimer();
            // Automatic advance runs only inside a tool and only while the tour is not paused.
            if (_tour is null || _tour.IsPaused || _tour.Phase != TourPhase.InTool) return;
            // A new timer is built on every schedule. StopTourTimer has already stopped and
            // released the old one, so no old tick can advance twice.
            _tourTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher()) { Interval = TourStepMax };
            _tourTimer.Tick += (_, _) => Guard("tour step", () =>
            {
                StopTourTimer();
                AdvanceTour();
            });
            _tourTimer.Start();
        }

        private void StopTourTimer()
        {
            _tourTimer?.Stop();
            _tourTimer = null;
        }

        private void AdvanceTour()
        {
            if (_tour is null) return;
            _tour.Advance();
            RunTourStep();
        }

        private bool HandleTourChoice(string choiceId)
        {
            if (_tour is null) return false;
            switch (choiceId)
            {
                case "tour:next": AdvanceTour(); return true;
                case "tour:skiptool": _tour.SkipTool(); RunTourStep(); return true;
                case "tour:pause": _tour.TogglePause(); RunTourStep(); return true;
                case "tour:stop":
                    _tour = null;
                    StopTourTimer();
                    CloseHelp();
                    ReturnToIdle();
                    return true;
                default: return false;
            }
        }

        public bool ExplainToolUnderCursor()
        {
            if (_window is null || _locator is null) return false;
            if (NativeMethods.GetCursorPosition() is not ScreenPoint point) return false;
            var name = _locator.IdentifyAt(point);
            if (name is null) return false;
            // A ribbon id matches either exactly or as the part after the last "%" of the
            // identified name.
            var tool = _session.Tools.Tools.FirstOrDefault(t => name.Equals(t.RibbonId, StringComparison.Ordinal) || name.EndsWith("%" + t.RibbonId, StringComparison.Ordinal));
            if (tool is null) return false;
            _window.ViewModel.Engine.Request(PetState.Talking, RequestSource.Playback);
            _window.ViewModel.Engine.SayLiteral("whatsthis:" + tool.Id, tool.Name + ". " + Core.Catalog.ToolEntry.Sentence(tool.Summary), RequestSource.Playback);
            return true;
        }
        public Dispatcher Dispatcher() => _window?.Dispatcher ?? Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

        private void RefreshNarrators()
        {
            foreach (var narrator in _narrators.Values) narrator.Enabled = HoverNarrationAllowed;
        }

        /// <summary>
        /// Lets the host decide where the conversation lives.
        /// </summary>
        public IPaneHost? ChatHost { get; set; }

        /// <summary>
        /// Starts a conversation with the assistant.
        /// </summary>
        public void OpenChat() => OpenChat(null);

        /// <summary>
        /// Answers a question the bubble has already asked, or opens the
        /// conversation when there is none.
        ///
        /// Checked against the machine's commands first: a tool's own name
        /// belongs to what it does, not to how long the assistant takes to say
        /// it.  Everything else still goes through the assistant - the catalog
        /// cannot fake what it does not know.
        /// </summary>
        private void OnBubbleQuestion(string question)
        {
            Guard("bubble question", () =>
            {
                _life?.NoteActivity();
                // The suggestion and answer windows stacked within a pixel of
                // each other, which read as one window said twice. An answer
                // takes their place the moment a question is asked.
                CloseHelp();
                // A remembered command goes straight through: asking
                // "open Notes" for the hundredth time should not cost a round
                // trip to whatever model happens to be configured.
                if (DirectTool(question) is { } tool && _session.OpenTool is { } open)
                {
                    _session.Log.Info("Pet: bubble opened " + tool.Id + " directly");
                    OpenToolDirectAsync(open, tool, question);
                    return;
                }
                OpenChat(question);
            });
        }

        /// <summary>
        /// A question that is exactly a tool's name, said politely or not.
        ///
        /// This runs before anything asks the assistant, so it is only ever the
        /// second spelling of the same question and never the first one.
        /// </summary>
        private Core.Catalog.ToolEntry? DirectTool(string text)
        {
            // The bubble is ratified as a command path, not a second chat lane.
            // "open Notes" and a bare tool name are exactly and only that: a
            // host launching something it just named is the host acting on its
            // own recommendation, not a classifier guessing at a conversation.
            var q = Norm(text);
            // Only the first matching verb is removed. "please open " comes before "open " so that
            // the longer phrase wins.
            foreach (var p in new[] { "please open ", "open ", "run ", "launch ", "start ", "show " })
                if (q.StartsWith(p, StringComparison.Ordinal)) { q = q[p.Length..].Trim(); break; }
            if (q.StartsWith("the ", StringComparison.Ordinal)) q = q[4..];
            if (q.StartsWith("tortabex ", StringComparison.Ordinal)) q = q[5..];
            if (q.EndsWith(" tool", StringComparison.Ordinal)) q = q[..^5];
            // Anything shorter than three characters after stripping is not matched, so a stray
            // word like "go" cannot open a tool.
            if (q.Length < 3) return null;
            // An exact normalised name is preferred over an alias. Both sides go through Norm, so
            // case and punctuation do not matter.
            return _session.Tools.Tools.FirstOrDefault(x => Norm(x.Name) == q)
                ?? _session.Tools.Tools.FirstOrDefault(x => x.Aliases.Any(al => Norm(al) == q));
        }

        /// <summary>
        /// Runs a bubble command, falling back to the conversation if the tool
        /// refuses.
        /// </summary>
        private async System.Threading.Tasks.Task OpenToolDirectAsync(
            Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<Core.Chat.ChatReply>> open,
            Core.Catalog.ToolEntry tool, string question)
        {
            Core.Chat.ChatReply? reply = null;
            try { reply = await open(tool.Id, System.Threading.CancellationToken.None); }
            catch (Exception ex) { _session.Log.Warn("Pet: direct open failed: " + ex.Message); }
            if (reply is null || reply.OperationFailed) { OpenChat(question); return; }
            // Spoken here so setting things up can say instead of being silent.
            Say(reply.Text, true);
        }

        /// <summary>
        /// Whether typing has gone to the conversation rather than to Revit.
        /// </summary>
        private bool ChatHasFocus => HostChatFocused?.Invoke() == true
            || _chatPanel?.IsKeyboardFocusWithin == true
            || _chatWindow?.IsActive == true;

        private void OpenChat(string? question) => Guard("open chat", () =>
        {
            if (HostChat is { } hostChat) { hostChat(question); return; }
            // The session is rebuilt when there is none, or when Preferences has been swapped for
            // a new object. Settings mutated in place keep the existing conversation.
            if (_chat is null || !ReferenceEquals(_chatPreferences, _session.Preferences))
            {
                // The engine belongs to the session, not to the view, so a
                // conversation survives the pet that hosts it.
                var engine = new Core.Chat.ChatEngine(_session.Tools, _session.Features, _session.Guidance, _session.Troubleshooting, _session.Preferences, () => _session.CompanionName, GuessActiveTool);
                engine.ProgressChanged += _session.SaveSettings;
                // The old session's history is saved before the reference is replaced. The new
                // session then loads it from the same store.
                _chat?.SavePendingHistory();
                _chat = new Core.Chat.ChatSession(engine, new Core.Chat.ChatHistoryStore()) { Brain = _session.Assistant };
                _chatPreferences = _session.Preferences;
                // The old panel is bound to the old session, so it is dropped and a new panel is
                // built below.
                DropChatPanel();
            }
            // Read before the panel is shown, so "first time" means the session had no entries
            // before this open.
            var firstTime = _chat.Entries.Count == 0;
            if (_chatPanel is null)
            {
                _chatPanel = new Chat.PetChatView(_chat, _session.CompanionName, _session.Log, _session.OpenAccount, _session.ContactSupport, _session.OpenSettings, _session.OpenTool, _session.CloseTool)
                {
                    SendSuggestion = _session.SendSuggestion,
                    SuggestionSender = _session.SuggestionSender,
                    TortabexVersion = _session.TortabexVersion,
                    EnableHoverNarration = EnableHoverNarration,
                };
                _chatPanel.ActionRequested += OnChatAction;
                _chatPanel.MessageSent += OnChatMessageSent;
                _chatPanel.ReplyShown += OnChatReply;
                _chatPanel.ThinkingChanged += OnChatThinking;
                _chatPanel.CloseRequested += OnChatEscape;
            }
            if (!ShowInHost(_chatPanel)) ShowInWindow(_chatPanel);
            _chatPanel.FocusInput();
            _session.Log.Info("Pet: chat opened");
            // The bubble opens one question; nothing else is worth asking twice.
            if (question is not null) { _chatPanel.Ask(question); return; }
            // A returning user does not need the capability list read out at them; they know what it says.
            if (firstTime && _chat.Entries.FirstOrDefault()?.Reply is { } greeting) Answer(greeting.Text);
        });

        /// <summary>
        /// Gives the chat to a host that has a surface for it.
        ///
        /// A pane is not a window: <c>Show()</c> on one of these shows a blank
        /// rectangle and raises nothing, so the caller has to be offered the
        /// chance to draw it somewhere and say whether this controller now has
        /// a place rather than taking a host's word that it does.
        /// </summary>
        private bool ShowInHost(Chat.PetChatView panel)
        {
            // An open floating chat stays where it is; the pane is only offered when no window
            // exists.
            if (ChatHost is null || _chatWindow is not null) return false;
            try { return ChatHost.Show(panel); }
            catch (Exception ex)
            {
                _session.Log.Warn("Pet: chat pane unavailable, using a window: " + ex.Message);
                // A host that throws is dropped for the rest of the session, and the chat opens in
                // a window from then on.
                ChatHost = null;
                return false;
            }
        }

        private void ShowInWindow(Chat.PetChatView panel)
        {
            // A minimized chat window is restored before it is activated, so it can be seen again.
            if (_chatWindow is { } existing) { if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal; existing.Activate(); return; }
            var window = new Chat.PetChatWindow(panel, _session.CompanionName);
            var owner = _ownerHandle();
            if (owner != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(window).Owner = owner;
            PlaceBesidePet(window);
            window.Closed += OnChatWindowClosed;
            _chatWindow = window;
            window.Show();
        }

        /// <summary>
        /// Escape gives the keyboard back to whatever the chat was opened over.
        ///
        /// The chat is not modal, but the conversation keeps its focus, so a
        /// host's shortcuts stay parked on a window the user is done with until
        /// a mouse click finds the right surface. Escape is that click by
        /// keyboard: close the pane, or hand focus back to the host's window.
        /// In a floating chat, Window.Close returns focus to the owner on its
        /// own; in a pane there is no window to close, hence the explicit step.
        /// </summary>
        private void OnChatEscape() => Guard("chat escape", () =>
        {
            if (_chatWindow is { } floating) floating.Close();
            else NativeMethods.GiveFocusTo(_ownerHandle());
        });

        /// <summary>
        /// Gives the conversation back to a host drawn fresh.
        ///
        /// A surface is handed to one place at a time, and detaching is how it
        /// leaves the door and finds the next one. The history is untouched: it
        /// belongs to the engine, not to the view that was showing it.
        /// </summary>
        private void DropChatPanel()
        {
            if (_chatPanel is null) return;
            _chatPanel.ActionRequested -= OnChatAction;
            _chatPanel.MessageSent -= OnChatMessageSent;
            _chatPanel.ReplyShown -= OnChatReply;
            _chatPanel.ThinkingChanged -= OnChatThinking;
            _chatPanel.CloseRequested -= OnChatEscape;
            _chatPanel.Detach();
            _chatWindow?.Close();
            _chatPanel = null;
        }

        private void PlaceBesidePet(Window chat)
        {
            // Without a measured pet there is nothing to sit beside, so Windows centres the window
            // on its owner.
            if (_window is null || _window.CharacterRect.Width <= 0) { chat.WindowStartupLocation = WindowStartupLocation.CenterOwner; return; }
            var s = _window.DeviceScale;
            var pet = _window.CharacterRect;                          // device pixels, absolute screen
            const double gap = 12;
            // CharacterRect is in device pixels and the chat window is in DIPs, so the pet's edges
            // are divided by DeviceScale first. For example, at a scale of 1.5 a pet at X 300 sits
            // at 200 DIP; a 330 DIP chat with a 12 DIP gap would start at -142, which is off the
            // virtual screen, so it goes to the pet's right instead.
            var left = pet.X / s - chat.Width - gap;                 // to the pet's left...
            if (left < SystemParameters.VirtualScreenLeft) left = pet.Right / s + gap;   // ...or right if that runs off screen
            var top = pet.Bottom / s - chat.Height;                  // sitting on the ground
            var maxLeft = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - chat.Width;
            var maxTop = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - chat.Height;
            // Math.Max keeps the clamp range valid when the chat is wider than the virtual screen.
            // In that case it is pinned to the left edge instead of Math.Clamp being given a
            // maximum below its minimum.
            chat.Left = Math.Clamp(left, SystemParameters.VirtualScreenLeft, Math.Max(SystemParameters.VirtualScreenLeft, maxLeft));
            chat.Top = Math.Clamp(top, SystemParameters.VirtualScreenTop, Math.Max(SystemParameters.VirtualScreenTop, maxTop));
        }

        private void OnChatAction(Core.Chat.ChatAction action) => Guard("chat action", () =>
        {
            if (_window is null) return;
            if (action is not null && action.Kind == Core.Chat.ChatActionKind.GuideRevit && action.Guide is { } guide)
            {
                StartGuide(guide);
                return;
            }
            if (action.ToolIds.Count == 0) return;
            switch (action.Kind)
            {
                case Core.Chat.ChatActionKind.ShowTool: ShowWhere(action.ToolIds[0]); break;
                case Core.Chat.ChatActionKind.TourTools: CloseHelp(); StartTour(action.ToolIds, action.Title); break;
            }
        });

        /// <summary>
        /// Begins a walkthrough of Revit's own controls.
        ///
        /// Nothing runs until this is called. A guide proposed in a reply is
        /// inert on its own: each step's control still has to be found, the plan
        /// checked for a closed set of operations and for having nowhere to go,
        /// and someone has to have asked for the thing to happen. The chat's
        /// permission for a guide is one-shot for exactly this reason - a stale
        /// approval must not wake up and start leading the user around.
        /// </summary>
        private void StartGuide(Core.Navigation.RevitGuidePlan plan)
        {
            if (_window is null || plan.Steps.Count == 0) return;
            // One walkthrough at a time. These stations orbit the same anchor, so
            // running two at once would pull the pet in two directions.
            _tour = null;
            StopTourTimer();
            CloseHelp();
            _guide = plan;
            _guideStep = 0;
            _guideDialogSeen = false;
            _session.Log.Info($"Pet: guiding '{plan.Title}' in {plan.Steps.Count} step(s)");
            ShowGuideStep();
            // The timer is created once and reused. The handler is removed before it is added, so
            // restarts do not stack it.
            _guideTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _guideTimer.Tick -= OnGuideTick;
            _guideTimer.Tick += OnGuideTick;
            _guideTimer.Start();
        }

        /// <summary>
        /// Says the current step and starts following its control.
        ///
        /// 600 ms is deliberate: a Revit ribbon is there between RenderTick
        /// frames and is re-read every few ticks, where a window is re-found
        /// once per arrival.
        /// </summary>
        private void ShowGuideStep()
        {
            if (_guide is null || _window is null) return;
            var step = _guide.Steps[_guideStep];
            // On the last step, "Next" reads "Done".
            var last = _guideStep + 1 >= _guide.Steps.Count;
            var choices = new List<HelpChoice>();
            // Next is offered only for steps that do not wait on a dialog. Dialog steps move on by
            // themselves through the lookup.
            if (step.Wait == Core.Navigation.RevitGuideWait.UserNext) choices.Add(new HelpChoice(GuideNext, last ? "Done" : "Next"));
            choices.Add(new HelpChoice(GuideStop, "Stop"));
            // Clearing the last target makes the first lookup for this step always move the pet.
            _guideTarget = null;
            RaiseAboveTools();
            _window.ViewModel.ShowHelp(new HelpPrompt($"({_guideStep + 1} of {_guide.Steps.Count}) {step.Say}", choices));
            Answer(step.Say);
            LookForGuideTarget();
        }

        private void OnGuideTick(object? sender, EventArgs e) => Guard("guide tick", LookForGuideTarget);

        /// <summary>
        /// Finds the current step's control and, if the window has moved, the pet
        /// with it.
        ///
        /// The lookup runs on a worker thread because the host reads its UI through
        /// cross-thread automation, which blocks - a blocked dispatcher here would
        /// freeze the whole pet rather than just this bubble.
        /// </summary>
        /// <remarks>
        /// A guide is the resting position whenever it is on screen, and only the
        /// user arranging their own windows should move it. Hover and petting
        /// count as exactly that: deferring there is not misreading the control
        /// the user is reaching for, it is the user having arranged the screen -
        /// this step's own control has turned out to be one an open dialog is
        /// covering - so the pet waits where the promise was made and goes on
        /// once that dialog has closed or been answered.
        /// </remarks>
        private void LookForGuideTarget()
        {
            if (_guide is null || _guideLooking || _session.RevitUi is not { } ui) return;
            var plan = _guide;
            var stepIndex = _guideStep;
            var step = plan.Steps[stepIndex];
            // Only one lookup is in flight at a time. The 600 ms timer keeps ticking while a slow
            // automation call runs, and without this flag the ticks would stack up one worker
            // after another.
            _guideLooking = true;
            var dispatcher = Dispatcher();
            // The plan and step index are captured before the lookup starts. The continuation runs
            // on the default scheduler and posts back to the dispatcher, so the automation call
            // never holds the UI thread. The guard inside compares against these captures, not
            // against whatever the fields hold by then.
            Task.Run(() => (ui.Locate(step.Control, step.Name), ui.TypePropertiesOpen())).ContinueWith(t => dispatcher.BeginInvoke(() => Guard("guide target", () =>
            {
                _guideLooking = false;
                // The walkthrough may have been stopped, or moved on, while the
                // lookup ran. Either way this answer is about a step nobody is
                // standing beside any more.
                if (!ReferenceEquals(_guide, plan) || _guideStep != stepIndex || t.Status != TaskStatus.RanToCompletion) return;
                var (target, dialog) = t.Result;
                // A dialog opening is not something the user has decided anything
                // about; it is Revit replying. Only a dialog that was actually up
                // earlier and then closed counts as the exchange being answered -
                // starting in that state, or any guard having dropped, must not
                // read as a reply that was never given.
                if (dialog) _guideDialogSeen = true;

                // A step waiting for a dialog moves on as soon as one is up, and a step waiting
                // for it to close ends the whole guide. The order matters: both checks run before
                // the visibility test below, because the control may already be gone by then.
                if (step.Wait == Core.Navigation.RevitGuideWait.TypePropertiesOpens && dialog) { NextGuideStep(); return; }
                if (step.Wait == Core.Navigation.RevitGuideWait.TypePropertiesCloses && !dialog) { FinishGuide(); return; }

                // Once a dialog has been seen, its disappearance ends a guide whose step points at
                // Ok, Cancel or Close. The user has answered it, even if the step itself was not
                // waiting for a dialog.
                if (_guideDialogSeen && !dialog && step.Control is Core.Navigation.RevitControl.TypeOk) { FinishGuide(); return; }

                if (!target.IsFound) return;     // keep the rest of the screen: a missing control is not the screen being gone
                // A target that has moved less than 6 device pixels on both axes counts as the
                // same spot. For example, a previous X of 400 and a new X of 404 leaves the pet
                // where it is, so redraw jitter does not restart its approach on every tick.
                if (_guideTarget is { } prev && Math.Abs(prev.X - target.Rect.X) < 6 && Math.Abs(prev.Y - target.Rect.Y) < 6) return;
                _guideTarget = target.Rect;
                RaiseAboveTools();
                ApproachRect(target.Rect);
            })), TaskScheduler.Default);
        }

        private void NextGuideStep()
        {
            if (_guide is null) return;
            // Going past the last step finishes the guide rather than indexing out of range.
            if (_guideStep + 1 >= _guide.Steps.Count) { FinishGuide(); return; }
            _guideStep++;
            ShowGuideStep();
        }

        private void FinishGuide()
        {
            if (_guide is null || _window is null) return;
            // The done text is read before StopGuide clears _guide.
            var done = _guide.Done;
            StopGuide();
            _window.ViewModel.ShowHelp(new HelpPrompt(done, new[] { new HelpChoice(GuideStop, "Thanks") }));
            PlaySuccess();
            Answer(done);
        }

        private void StopGuide()
        {
            _guide = null;
            _guideTarget = null;
            _guideTimer?.Stop();
        }

        private bool HandleGuideChoice(string choiceId)
        {
            switch (choiceId)
            {
                case GuideNext: if (_guide is not null) { NextGuideStep(); return true; } break;
                // Stop is handled even with no guide running, because the "Thanks" choice shown
                // after FinishGuide arrives when _guide is already null.
                case GuideStop: StopGuide(); CloseHelp(); ReturnToIdle(); return true;
            }
            return false;
        }

        private void OnChatMessageSent() => Guard("chat sent", () => _life?.NoteActivity());
        private void OnChatThinking(bool thinking) => Guard("chat thinking", () => WithViewModel(vm =>
        {
            // The thinking pose is dropped only if nothing else has replaced it in the meantime.
            if (thinking) vm.Engine.Request(PetState.Thinking, RequestSource.UserInteraction);
            else if (vm.Engine.Machine.Current == PetState.Thinking) vm.Engine.ResetToHome();
        }));
        private void OnChatReply(Core.Chat.ChatReply reply) => Guard("chat reply", () => { _session.Log.Info($"Pet chat: {reply.Intent}"); Answer(reply.Text); });

        private void OnChatWindowClosed(object? sender, EventArgs e)
        {
            if (sender is Chat.PetChatWindow window)
            {
                window.Closed -= OnChatWindowClosed;
                window.Content = null;
            }
            _chatWindow = null;
            _session.Audio.StopSpeaking();
        }

        private void ToggleHoverNarration()
        {
            var prefs = _session.Preferences;
            prefs.ExplainOnHover = !prefs.ExplainOnHover;
            _session.SaveSettings();
            // Open narrators are updated at once, not only windows watched later.
            RefreshNarrators();
            WithViewModel(vm => vm.Engine.SayLiteral("hover-toggle",
                prefs.ExplainOnHover ? "I'll read out the controls you rest on in a Tortabex tool." : "I'll stay quiet while you work."));
        }

        /// <summary>
        /// Turns hover narration on and reports where it stands - the entry the
        /// chat calls ("what are you reading").
        ///
        /// Saying it refused would be dishonest, and leaving it off silently
        /// would be worse: the user asked for this and has to be able to find
        /// out why it has not happened (VER-A024).
        /// </summary>
        private string EnableHoverNarration()
        {
            var prefs = _session.Preferences;
            if (!prefs.ExplainOnHover)
            {
                prefs.ExplainOnHover = true;
                _session.SaveSettings();
                RefreshNarrators();
            }
            // The preference is turned on before this check, so the reply can still explain why
            // narration stays silent.
            if (!HoverNarrationAllowed)
                return "Explain on hover is on, but I'm set to stay quiet (Do Not Disturb or silent speech). Change that in Settings to hear the explanations.";
            return "Explain on hover is on. Rest the mouse on a control in a Tortabex tool window and I'll say what it does. Right-click me to turn it off.";
        }

        /// <summary>
        /// Drops the pointing pose the moment the pet stops pointing at
        /// anything, unless it is still on its way somewhere.
        /// </summary>
        private void DropPointingPose()
        {
            // A pending arrival means the pet will point when it lands, so the pose is kept.
            if (_window is null || _arrivalAt is not null) return;
            var state = _window.ViewModel.Engine.Machine.Current;
            if (state is PetState.PointingLeft or PetState.PointingRight) ReturnToIdle();
        }

        /// <summary>
        /// Draws, or moves, the cue around a piece of the host's interface
        /// that only knows about its own positions - a slot, a separator, a
        /// named panel - and is not a <see cref="IToolTargetLocator"/> match.
        ///
        /// The caller passes the rectangle in device pixels, the same space
        /// every host's locator returns; this is what keeps the pet's landing
        /// spot and the ring from being judged in two different scales.
        /// </summary>
        private void HighlightRect(ScreenRect rect) => HighlightTarget(ToolTarget.At(rect));

        private void HighlightTarget(ToolTarget target)
        {
            if (_window is null || !target.IsFound) return;
            try
            {
                // The ring is built on first use and reused for every later target.
                _highlight ??= new TargetHighlight(_session.Effect("pet/effects/pet_highlight.png"), _session.Effect("pet/ui/pet_attention_arrow.png"), _window.Dispatcher);
                _highlight.ShowOver(target.Rect, _window.DeviceScale);
            }
            catch (Exception ex) { _session.Log.Warn("Pet: could not draw the target ring: " + ex.Message); }
        }

        private void PointAt(bool pointLeft)
        {
            if (pointLeft) PointLeft(); else PointRight();
        }

        /// <summary>
        /// Ends the walk and only then chooses the pointing direction.
        ///
        /// The original fixed-screen demo stopped walking and pointed in one
        /// callback.  This is the same ordering for a moving target: the
        /// direction is decided when the pet actually arrives, because only
        /// then is its position final.
        /// </summary>
        private void OnGlideCompleted() => Guard("arrival", () =>
        {
            if (_window is null) return;
            // Even when the pet is not pointing: ending the navigation routine
            // is what restores its pixel window to the whole clip (VER-C018),
            // and a settled pet has no other reason to notice.
            _window.ViewModel.Engine.EndMove();
            // The pending arrival is cleared before anything else, so a later glide with no new
            // target cannot reuse a stale direction.
            var pending = _arrivalAt;
            _arrivalAt = null;
            if (pending is not { } arrival) return;
            var here = _window.CharacterRect.TopLeft;
            // The pet points only if it stopped within 2 device pixels of where it was sent. A
            // glide that ended elsewhere, for example because the user dragged the pet away,
            // arrives without a pose.
            if (Math.Abs(here.X - arrival.X) > ArrivalTolerance || Math.Abs(here.Y - arrival.Y) > ArrivalTolerance) return;
            PointAt(_pointLeftOnArrival);
        });

        private const double ArrivalTolerance = 2.0;

        /// <summary>Puts the pet where the user wants it to rest.</summary>
        public bool MoveToIdlePlacement(bool animate = true)
        {
            if (_window is null) return false;
            switch (_session.Preferences.Idle)
            {
                case IdlePlacement.BottomRight:
                    return MoveHome(animate);
                case IdlePlacement.NearestEdge:
                    var rect = _window.CharacterRect;
                    if (rect.Width <= 0) return false;
                    // Nearest-edge placement needs a measured rect; before layout, it reports
                    // false and leaves the pet where it is.
                    return MoveTo(ScreenClamp.NearestEdge(rect, NativeMethods.GetWorkAreas()).TopLeft, animate);
                default:
                    return true;
            }
        }

        public void ForgetSavedPosition()
        {
            _session.Settings.CompanionX = null;
            _session.Settings.CompanionY = null;
            _session.SaveSettings();
            if (_window is not null) MoveHome();
        }

        /// <summary>
        /// Apply a settings change without restarting companion.exe.
        ///
        /// Appearance is not live: the pet is hand drawn art, chosen when the
        /// window is built, so changing it means building again. Everything
        /// else takes effect now - including idle behaviour, which a user
        /// turns off precisely because they want the pet to stay put.
        /// </summary>
        public void ApplyPreferences(bool sizeChanged)
        {
            RefreshNarrators();
            if (_window is null) return;
            if (sizeChanged)
            {
                // A size change rebuilds the window. Hide saves the position, so Show reopens it
                // in the same place.
                Hide();
                Show();
                return;
            }
            _window.Title = _session.CompanionName;
            _window.ViewModel.RefreshName();
            _window.ViewModel.UpdateTape();
            _window.ViewModel.RefreshMuteIcon();
            if (!_session.Preferences.AllowsSpokenMessages) _session.Audio.StopSpeaking();

            var engine = _window.ViewModel.Engine;
            engine.AnimationEnabled = _session.AnimationEnabled;
            engine.IdleMotionEnabled = _session.Preferences.IdleAnimation;
            engine.GreetingAllowed = _session.Preferences.AllowsGreeting;
            MoveToIdlePlacement(animate: true);
        }

        private void OnMenuAction(PetMenuAction action)
        {
            switch (action)
            {
                case PetMenuAction.Celebrate: PlaySuccess(); break;
                case PetMenuAction.Think: PlayThinking(); break;
                case PetMenuAction.PointRight: PointRight(); break;
                case PetMenuAction.WalkLeft: WalkBy(-1); break;
                case PetMenuAction.WalkRight: WalkBy(+1); break;
                case PetMenuAction.WalkHome: MoveHome(); break;
                case PetMenuAction.Help: OpenHelp(); break;       // the launcher as touched, not a turn of a tour someone abandoned
                case PetMenuAction.TakeBreak: StartBreakGame(); break;
                case PetMenuAction.ExplainOnHover: ToggleHoverNarration(); break;
                // The panel's own buttons, not hover_narration:yes/no: those two
                // are answers to a question still on screen, and the panel is not
                // what asked it.
                case PetMenuAction.Mute: SetMuted(!_session.Preferences.AudioMuted, announce: false); break;
                case PetMenuAction.Settings: RequestSettings(); break;
                case PetMenuAction.Exit: Hide(); break;
            }
        }

        /// <summary>
        /// Raised on the UI thread when the user chooses Settings.
        ///
        /// The controller never owns a settings window of its own: whether one
        /// already exists, where it should appear, and what it should be called
        /// are decisions for the window that hosts the companion - the ribbon's
        /// floating window and the canvas boss's overlay are very different
        /// places to open a dialog from, and only the host knows which it is.
        /// </summary>
        public event Action? SettingsRequested;

        private void RequestSettings()
        {
            var handler = SettingsRequested;
            if (handler is null) { _session.Log.Warn("Settings requested but no host is listening"); return; }
            // When there is no window, the handler is never invoked.
            _window?.Dispatcher.BeginInvoke(handler, DispatcherPriority.Background);
        }

        private void WalkBy(int direction)
        {
            var window = _window;
            if (window is null) return;
            var current = window.CharacterRect;
            // The menu distance is multiplied by DeviceScale, so the step covers the same visual
            // distance at any scaling.
            var distance = direction * _session.MenuWalkDistance * window.DeviceScale;
            MoveTo(new ScreenPoint(current.X + distance, current.Y));
        }

        private void Request(PetState state) => WithViewModel(vm => vm.Engine.Request(state));

        /// <remarks>
        /// Timer and dispatcher callbacks were the ones allowed to throw - the
        /// tour and the dialog observation share this, and either can be where
        /// a Tortabex window is mid-close.
        /// </remarks>
        private void Guard(string what, Action body)
        {
            try { body(); }
            catch (Exception ex) { _session.Log.Error("Pet: " + what, ex); }
        }

        private void WithViewModel(Action<CompanionViewModel> action)
        {
            // Calls made while the window is hidden are logged and ignored rather than queued.
            if (_window is null) { _session.Log.Info("Companion hidden; behaviour request ignored"); return; }
            try { action(_window.ViewModel); }
            catch (Exception ex) { _session.Log.Error("Companion behaviour failed", ex); }
        }

        private void SavePosition(ScreenPoint p)
        {
            // Saved coordinates are rounded to whole pixels.
            _session.Settings.CompanionX = Math.Round(p.X);
            _session.Settings.CompanionY = Math.Round(p.Y);
            _session.SaveSettings();
        }

        private void OnWindowClosed(object? sender, EventArgs e)
        {
            if (sender is PetCompanionWindow window)
            {
                window.Closed -= OnWindowClosed;
                window.MenuActionRequested -= OnMenuAction;
                window.ViewModel.ChoiceChosen -= OnHelpChoice;
                window.ViewModel.GlideCompleted -= OnGlideCompleted;
                window.CharacterClicked -= OnCharacterClicked;
                window.DragStarted -= OnPickedUp;
                window.DragEnded -= OnPutDown;
                window.CharacterHovered -= OnCharacterHovered;
                window.QuestionAsked -= OnBubbleQuestion;
                window.TapeClicked -= OnTapeClicked;
                window.ViewModel.MessageShown -= OnBubbleMessage;
            }
            _session.Audio.TalkStarted -= OnTalkStarted;
            _session.Audio.TalkStopped -= OnTalkStopped;
            _session.Brain.DownloadFinished -= OnBrainDownloadFinished;
            _menuTimer?.Stop();
            _stroke.Reset();
            _arrivalAt = null;
            // Greeting is tied to a shown window, not to the controller, so every Show after a
            // close greets once again.
            _greeted = false;                 // a fresh pet gets a fresh welcome
            if (_game is not null)
            {
                // Leave through the event so part logs and history saves follow
                // their one path; this close may be a teardown, where raising
                // the game's own Left would meet an unstarted host.
                _game.Left -= OnBreakGameLeft;
                _game.Leave();
                _gameWindow?.Close();
                // The game is left explicitly, with its Left handler detached first, so the leave
                // path's "say a score, give focus back" does not run against a companion that is
                // closing.
                GameHost?.Hide();
                _game = null;
            }
            _session.Audio.StopSpeaking();
            // When Hide calls Close, _window is still set during this handler. That is how the
            // topmost bit gets removed from the handle that is going away.
            if (_window?.Handle is { } handle && handle != IntPtr.Zero)
                NativeMethods.SetTopmost(handle, false);
            _floating = false;
            // The tour and its timer are cleared here, so the next Show starts with no tour step
            // pending.
            _tour = null;             // an abandoned tour must not replay when the pet is next opened
            StopTourTimer();
            _tourWindow = null;
            _life?.Dispose();
            _life = null;
            _moments?.Dispose();
            _moments = null;
            _highlight?.Dispose();
            _highlight = null;
            foreach (var narrator in _narrators.Values) narrator.Dispose();
            _narrators.Clear();
            _help?.Close();
            _help = null;
            // Only the window being closed is forgotten. A handler for an older window must not
            // clear a newer one that Show has already stored.
            if (sender == _window) _window = null;
        }

        public void Dispose()
        {
            Hide();
            DropChatPanel();
            // History is saved after the panel is dropped, so the next controller reopens the same
            // conversation.
            _chat?.SavePendingHistory();        // a fresh pet reopens the same conversation
            _chat = null;
        }
    }
}
