using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using DalvaLia.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExternalService;
using PetCompanion.Core;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Assets;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Navigation;
using PetCompanion.Wpf;
using PetCompanion.Wpf.Companion;
using PetCompanion.Wpf.Dialogs;
using PetCompanion.Wpf.Rendering;
using PetCompanion.Wpf.Setup;
using PetCompanion.Wpf.Settings;

namespace Tortabex.Pet;

/// <summary>
/// Glues the host-neutral <see cref="PetCompanion"/> runtime to Revit: builds
/// one live <see cref="PetSession"/>, attaches the Revit navigator, and owns
/// the single companion's lifecycle.
/// </summary>
internal static class PixyPetHost
{
    private static PetSessionOwner _owner;
    private static PetSession _session;
    private static IPetLog _logInstance;

    /// <summary>Revit main window, recorded by the command before showing the
    /// companion.</summary>
    private static nint _revitWindow;

    private static bool _autoShown;

    private static string AssetsDirectory => PetAssets.DefaultDirectory;

    /// <summary>The local model of the session, which is built on first use.
    /// Returns null when the session cannot be built.</summary>
    internal static SmartPet LocalAi
    {
        get
        {
            try
            {
                return Session.Brain;
            }
            catch (Exception error)
            {
                Log.Warn("Local AI is unavailable: " + error.Message);
                return null;
            }
        }
    }

    internal static IPetLog Log
    {
        get
        {
            if (_logInstance != null)
            {
                return _logInstance;
            }

            // If the log file cannot be created, fall back to the null sink
            // rather than failing the command.
            try
            {
                _logInstance = new FileLog(FileLog.DefaultDirectory);
            }
            catch (Exception)
            {
                _logInstance = NullLog.Instance;
            }

            return _logInstance;
        }
    }

    private static PetSession Session
    {
        get
        {
            if (_session != null)
            {
                return _session;
            }

            // The session is built lazily on first access and cached until the owner's release
            // callback clears it, so the next access builds a fresh one with every hook below
            // wired again.
            _session = PetSession.Create(AssetsDirectory, Log, null);

            // Replies are translated for the conversation record.
            _session.Assistant.TranslateReply = PixyLocalizer.ForConversation;

            // The model sees the live Revit scene.
            _session.Brain.RevitContext = PixyActivity.Scene;

            // Reporting policy for the model, refreshed in the background.
            _session.Brain.PolicyProvider = PetPolicyService.CurrentBodyOrNull;
            // The policy provider returns null until this background refresh has a body, so the
            // model may start without a policy.
            PetPolicyService.BeginRefresh();

            // The cloud link for the model.
            _session.Brain.Cloud = new PetCloudLink();
            _session.Brain.ClientVersion =
                typeof(PetCloudLink).Assembly.GetName().Version?.ToString(3) ?? string.Empty;
            _session.Brain.SavePreferences = _session.SaveSettings;
            // The cloud is refreshed only after Cloud, ClientVersion and SavePreferences are set,
            // since the refresh may use them.
            _session.Brain.RefreshCloud(force: false);

            // Account and pixel balance for the chat.
            _session.Assistant.AccountSource = new PetAccountSource();
            _session.Assistant.PixelSource = new PetPixelSource();

            // Describe the live Revit document and host for the assistant.
            _session.Assistant.RevitContext = RevitContextWatcher.Describe;
            _session.Assistant.HostInspection = new PetHostInspection();

            // Support, account, tools and settings are handled by Pixy.
            _session.ContactSupport = () => SupportCenterWindow.ShowCenter();
            _session.OpenAccount = () => Account.AccountCommand.SignIn(null);
            _session.OpenTool = (id, cancel) => PetToolLauncher.OpenAsync(
                _session.Assistant.Reference?.Tools.Find(id), Log, cancel);
            _session.CloseTool = (id, cancel) => PetToolLauncher.CloseAsync(
                _session.Assistant.Reference?.Tools.Find(id), Log, cancel);
            _session.OpenSettings = () => OpenSettings(_revitWindow);
            _session.SaveStatus = RevitContextWatcher.SaveStatus;
            _session.SendSuggestion = async (suggestion, cancel) =>
            {
                var settings = DalvaLia.Core.Settings.Load();
                var (success, error) = await DalvaLia.Core.PixyCloudAuth
                    .SubmitSupportMessageAsync(suggestion.Name,
                                             suggestion.Email, suggestion.Message,
                                             "Pet feature suggestion", settings);
                Log.Info(success
                    ? "Delivered a feature suggestion to Pixy."
                    : "Could not deliver a feature suggestion to Pixy.");
                if (success)
                {
                    return new FeatureDelivery(FeatureDeliveryState.Sent,
                        "Sent to the Examplesoft team. Pixy's account is included " +
                        "privately so the team can recognise who to follow up with.");
                }

                // A blank error from the server is replaced with a generic message, so the failure
                // shown is never empty.
                var failure = string.IsNullOrWhiteSpace(error) ? "The server could not accept the message." : error;
                // Errors that mention a token or signing in are reported as SignInRequired so the
                // chat can ask for a sign-in; any other failure, including the fallback text, is
                // Failed.
                var state = failure.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0
                         || failure.IndexOf("sign in", StringComparison.OrdinalIgnoreCase) >= 0
                    ? FeatureDeliveryState.SignInRequired : FeatureDeliveryState.Failed;
                return new FeatureDelivery(state, failure);
            };
            _session.SuggestionSender = () =>
            {
                var settings = DalvaLia.Core.Settings.Load();
                // Signed in needs both a publish token and a cloud email; otherwise the
                // support-ticket email, or an empty string, is offered and the flag is false.
                bool signedIn = !string.IsNullOrWhiteSpace(settings.EffectivePublishToken)
                             && !string.IsNullOrWhiteSpace(settings.CloudEmail);
                // The name slot is always empty; the user fills it in.
                return (string.Empty, signedIn ? settings.CloudEmail : settings.SupportTicketEmail ?? string.Empty, signedIn);
            };
            _session.TortabexVersion = typeof(PixyPetCommand).Assembly.GetName().Version?.ToString(3);

            _session.RevitUi = new RevitUiLocator(Log);
            PetDialogChrome.Apply = window => PixyWindowChrome.Apply(window, null, false, false, false, true, true);
            _session.Messages.Translator = PixyLocalizer.T;
            PetCompanion.Core.Messages.PetLanguage.Name = EnglishLanguageName(PixyLocalizer.Language);
            // The handler stays subscribed for the whole process and only rewrites a static name,
            // so building a new session does not need a second subscription.
            PixyLocalizer.LanguageChanged += () =>
                PetCompanion.Core.Messages.PetLanguage.Name = EnglishLanguageName(PixyLocalizer.Language);
            // The bridge is applied last, once every hook above is in place.
            _session.ApplyBridge();
            return _session;
        }
    }

    /// <summary>Starts the Revit activity watcher and registers the companion's
    /// panes. Runs on the Revit main thread at startup.</summary>
    /// <summary>Opens a tool by its catalogue id, as the chat does.</summary>
    internal static Task<ChatReply> OpenToolAsync(string id, CancellationToken cancel)
        => Session.OpenTool!(id, cancel);

    internal static void WatchRevit(UIControlledApplication application)
    {
        try
        {
            RevitContextWatcher.Start(application);
        }
        catch (Exception error)
        {
            Log.Warn("Could not watch Revit activity: " + error.Message);
        }

        PetPane.RegisterAll(application);
    }

    internal static void Register(RibbonPanel panel)
    {
        Initialize();

        var data = new PushButtonData(
            "pixyPet",
            Tab.Name,
            typeof(PixyPetCommand).Assembly.Location,
            typeof(PixyPetCommand).FullName)
        {
            ToolTip = "Show or hide Pixy's desktop companion",
            LongDescription = "Starts Pixy's animated icon on the Windows desktop if it " +
                              "is not running, hides it if it is, and opens Pixy's settings.",
            AvailabilityClassName = typeof(PixyPetAvailability).FullName
        };

        var item = panel.AddItem(data) as PushButton;
        if (item is null)
        {
            return;
        }

        var iconPath = System.IO.Path.Combine(AssetsDirectory, "companion", "assistant-original", "idle.png");
        item.Image = IconFactory.CreateTrimmedIcon(iconPath, 16, Log);
        item.LargeImage = IconFactory.CreateTrimmedIcon(iconPath, 32, Log);
    }

    /// <summary>
    /// Registers, once, a handler that hands every Pixy window to the
    /// companion when it loads.
    /// </summary>
    private static void WatchPixyToolWindows()
    {
        // The class handler is process-wide and cannot be unregistered, so this flag keeps it to
        // one registration.
        if (_watchingWindows)
        {
            return;
        }

        _watchingWindows = true;
        EventManager.RegisterClassHandler(
            typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, args) =>
        {
            try
            {
                if (sender is not Window window)
                {
                    return;
                }

                // This handler sees every Window in the Revit process.
                // Windows from another assembly are not Pixy's to own.
                if (window.GetType().Assembly != typeof(PixyPetHost).Assembly)
                {
                    return;
                }

                // Handles are logged on the first Pixy window load, once the companion may already
                // hold the Revit window.
                LogMainWindowHandles();
                (_owner?.Current as PetCompanionController)?.WatchToolWindow(window);
            }
            catch (Exception error)
            {
                Log.Warn("Could not start tool-window exclusion: " + error.Message);
            }
        }));
    }

    private static bool _watchingWindows;
    private static bool _loggedHandles;

    /// <summary>
    /// Records, once, the process main-window handle next to the Revit main
    /// window handle the companion is given.
    /// </summary>
    private static void LogMainWindowHandles()
    {
        if (_loggedHandles)
        {
            return;
        }

        _loggedHandles = true;
        try
        {
            var revit = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            Log.Info("Owner handles: Application.MainWindowHandle=0x"
                + revit.ToInt64().ToString("X")
                + " MainWindowHandleMSO=0x" + _revitWindow.ToInt64().ToString("X")
                + " differ=" + (revit != _revitWindow));
        }
        catch (Exception error)
        {
            Log.Warn("Could not read main-window handles: " + error.Message);
        }
    }

    private static void Initialize()
    {
        // A non-null owner marks the host as initialized; Toggle throws until this has run.
        if (_owner is not null)
        {
            return;
        }

        WatchPixyToolWindows();

        PetAlerts.Start();

        // One companion, created when it is first shown.
        _owner = new PetSessionOwner(
            () =>
            {
                PixyWpfHost.Ensure();

                // The window handle is passed as a delegate so the controller always reads the
                // latest handle set by Toggle, OpenSettings or startup.
                var controller = new PetCompanionController(Session, () => _revitWindow, CreateLocator())
                {
                    ChatHost = PetPane.Chat.Host,
                    GameHost = PetPane.Game.Host,
                };
                controller.SettingsRequested += () =>
                {
                    try
                    {
                        OpenSettings(_revitWindow);
                    }
                    catch (Exception error)
                    {
                        Log.Error("Could not open Pet settings.", error);
                    }
                };
                return controller;
            },
            () =>
            {
                // Release the session's resources, then forget the session and window.
                try
                {
                    // Each resource is released in this order; the finally block clears the
                    // session and window even if one release throws, so the next show starts
                    // clean.
                    _session?.ReleaseAudio();
                    _session?.ReleaseBridge();
                    _session?.ReleaseBrain();
                    _session?.ReleaseImages();
                }
                finally
                {
                    _session = null;
                    _revitWindow = System.IntPtr.Zero;
                }
            });
    }

    /// <summary>
    /// Builds Revit's ribbon locator, or returns <c>null</c> when it cannot be
    /// built — the companion then still appears, without task launching.
    /// </summary>
    private static IToolTargetLocator CreateLocator()
    {
        try
        {
            return new RibbonTargetLocator(Tortabex.Pet.Tab.Name, Log);
        }
        catch (Exception error)
        {
            Log.Warn("Ribbon tool launching is unavailable: " + error.Message);
            return null;
        }
    }

    internal static void Toggle(nint revitWindow)
    {
        if (_owner is null)
        {
            throw new InvalidOperationException("Pet host has not been initialized.");
        }

        // A zero handle throws rather than continuing, because modal windows and the companion are
        // owned by this window.
        if (revitWindow == System.IntPtr.Zero)
        {
            throw new InvalidOperationException("Revit's main window handle is unavailable for the pet.");
        }

        _revitWindow = revitWindow;

        // First run means the companion is absent or hidden and onboarding is unfinished, so setup
        // runs before Toggle shows it, and a hide never triggers setup.
        bool firstRun = (_owner.Current is null || !_owner.Current.IsVisible)
                        && !Session.Preferences.OnboardingCompleted;

        if (firstRun)
        {
            RunSetup();
        }

        // Toggle returns true when this call showed the companion and false when it hid it.
        bool shown = _owner.Toggle();
        Log.Info(shown ? "Pet shown." : "Pet hidden.");

        // Greet only on the first appearance.
        if (shown && firstRun && Session.Preferences.AllowsGreeting)
        {
            _owner.Current?.Say("Hi! I'm your Pixy Pet.");
        }
    }

    /// <summary>
    /// Opens the settings window on demand, from the companion or its right-click
    /// menu, without spawning a second companion or losing the current skin.
    /// </summary>
    internal static void OpenSettings(nint revitWindow)
    {
        if (revitWindow == System.IntPtr.Zero)
        {
            throw new InvalidOperationException("Revit's main window handle is unavailable for the pet.");
        }

        _revitWindow = revitWindow;

        // The old preferences are copied before the window can change them, so the scale
        // comparison below sees the earlier value.
        var previous = Session.Preferences.Clone();

        var window = new PetSettingsWindow(
            Session.Preferences,
            Session.Config.Messages.DisplayDuration.TotalSeconds,
            Session.SettingsPath,
            FileLog.DefaultDirectory,
            Log,
            Session.Audio,
            Session.Messages.Template("settings-note"),
            Session.Brain,
            Session.Assistant.PixelSource);
        ShowModal(window);

        // Null Choices means the window was cancelled; every other change is dropped.
        if (window.Choices is null)
        {
            // Cancelled: keep a download approval given in the window.
            if (window.DownloadApproved && !Session.Preferences.SmartPetDownloadApproved)
            {
                Session.Preferences.SmartPetDownloadApproved = true;
                Session.Preferences.SmartPetOffered = true;
                Session.SaveSettings();
            }

            Log.Info("Pet settings cancelled (nothing changed).");
            return;
        }

        // A scale change reshapes the character.
        bool reshaped = Math.Abs(window.Choices.CharacterScale - previous.CharacterScale) > 0.001;

        Session.Settings.Preferences = window.Choices;
        // Clearing both coordinates makes the companion use its home position.
        if (window.ForgetPosition)
        {
            Session.Settings.CompanionX = null;
            Session.Settings.CompanionY = null;
        }
        Session.SaveSettings();
        Session.ApplyBridge();

        Log.Info("Pet settings saved.");

        // Apply the new preferences to the live companion.
        if (_owner?.Current is PetCompanionController live)
        {
            live.ApplyPreferences(reshaped);
            if (window.ForgetPosition)
            {
                live.MoveHome(animate: true);
            }
        }

        // Setup requested from settings runs last, after the save above.
        if (window.RestartSetup)
        {
            RunSetup();
        }
    }

    private static void RunSetup()
    {
        var window = new PetSetupWindow(
            Session.Preferences,
            Log,
            Session.Messages.Template("settings-note"),
            Session.Brain,
            Session.Poses.Get("happy").Image ?? Session.Poses.Get("idle").Image,
            Session.Assistant.PixelSource);

        PixyWindowChrome.Apply(window, null, false, false, false, true, true);

        ShowModal(window);

        // Null Choices means the setup window produced nothing to save, so preferences are left as
        // they were.
        if (window.Choices is null)
        {
            return;
        }

        Session.Settings.Preferences = window.Choices;
        Session.SaveSettings();

        Log.Info(window.Saved ? "First-run setup saved." : "First-run setup cancelled (defaults saved).");

        // Resume a download approved during setup.
        Session.Brain.ResumeApprovedDownload();
    }

    /// <summary>
    /// Shows the companion once per Revit run, from a document event, when the
    /// preferences ask for it at the given startup mode.
    /// </summary>
    internal static void ShowForStartup(StartupMode expected, Document document)
    {
        // A null owner means the ribbon never registered, so there is no companion to show.
        if (_owner is null || _autoShown || document is null)
        {
            return;
        }

        // A blocked account never gets an automatic show, the same rule the button's availability
        // check applies.
        if (Account.AccountCommand.IsBlocked) return;

        PetPreferences preferences = Session.Preferences;
        if (!preferences.OnboardingCompleted || preferences.Startup != expected)
        {
            return;
        }

        nint revitWindow = new UIApplication(document.Application).MainWindowHandle;
        // A zero handle returns before the one-shot flag is set, so a later document event can try
        // again.
        if (revitWindow == System.IntPtr.Zero)
        {
            return;
        }

        // One shot for as long as Revit stays open. Claimed only once a host window
        // exists, so a transient early failure can retry on the next event.
        _autoShown = true;
        _revitWindow = revitWindow;

        // If the user has already shown the companion, it is not toggled, since that would hide
        // it.
        if (_owner.Current is not null && _owner.Current.IsVisible)
        {
            return;
        }

        _owner.Toggle();
        Log.Info("Pet shown automatically at Revit startup: StartupMode." + expected);
    }

    /// <summary>
    /// Codes are matched case-insensitively; null and unknown codes, English included, give an
    /// empty name.
    /// </summary>
    private static string EnglishLanguageName(string code) => (code ?? string.Empty).ToLowerInvariant() switch
    {
        "pt" => "Portuguese (Brazil)",
        "es" => "Spanish",
        "fr" => "French",
        "de" => "German",
        "it" => "Italian",
        "ru" => "Russian",
        "zh" => "Chinese (Simplified)",
        "ar" => "Arabic",
        "ta" => "Tamil",
        "ja" => "Japanese",
        "ko" => "Korean",
        _ => string.Empty,
    };

    /// <summary>
    /// Shows a window modally, owned by the Revit main window when one is known.
    /// </summary>
    private static void ShowModal(Window window)
    {
        PixyWpfHost.Ensure();

        if (_revitWindow != System.IntPtr.Zero)
        {
            new System.Windows.Interop.WindowInteropHelper(window).Owner = _revitWindow;
        }
        window.ShowDialog();
    }

    internal static void Alert(string key, string text)
    {
        // Only a live controller can take an alert; otherwise the alert is dropped.
        if (_owner?.Current is not PetCompanionController controller)
        {
            return; // No pet on screen: there is nothing to be told, and nowhere to put it.
        }

        // Alerts can arrive on any thread, so delivery is posted to the controller's dispatcher
        // and errors there are logged, not thrown to the caller.
        controller.Dispatcher().BeginInvoke(() =>
        {
            try
            {
                controller.Alert(key, text);
            }
            catch (Exception error)
            {
                Log.Warn("Could not deliver the alert: " + error.Message);
            }
        });
    }

    internal static void NoteToolOutcome(string canonicalToolName, bool succeeded)
    {
        if (_owner?.Current is not PetCompanionController controller)
        {
            return;
        }

        string id = CatalogIdFor(canonicalToolName);
        if (id is null)
        {
            return; // a tool the catalogue does not hold plays nothing.
        }

        controller.Dispatcher().BeginInvoke(() =>
        {
            try
            {
                controller.OnToolOutcome(id, succeeded);
            }
            catch (Exception error)
            {
                Log.Warn("Could not react to the command's outcome: " + error.Message);
            }
        });
    }

    /// <summary>The catalogue id of the tool the application reports, matched
    /// by id without hyphens or by name without spaces.
    /// </summary>
    private static string CatalogIdFor(string canonicalToolName)
    {
        // Without a built session there is no catalogue to search, so nothing matches.
        if (string.IsNullOrWhiteSpace(canonicalToolName) || _session is null)
        {
            return null;
        }

        // Spaces and hyphens are removed from both sides, so "Wall Tool", "wall-tool" and
        // "WallTool" all match without regard to case.
        string wanted = canonicalToolName.Replace(" ", string.Empty).Replace("-", string.Empty);

        foreach (ToolEntry tool in _session.Tools.Tools)
        {
            string id = tool.Id.Replace("-", string.Empty);
            string name = tool.Name.Replace(" ", string.Empty);
            if (string.Equals(id, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase))
            {
                // The first match in catalogue order wins, and the catalogue id is returned
                // unchanged, hyphens included.
                return tool.Id;
            }
        }

        return null;
    }

    internal static void Shutdown()
    {
        // Teardown is best-effort: the host state is always cleared and the
        // panes are always shut, however the companion's disposal ends.
        try
        {
            _owner?.Dispose();
        }
        catch (Exception error)
        {
            Log.Error("Pet shutdown did not complete cleanly.", error);
        }
        finally
        {
            // The owner is cleared even if Dispose throws, so Initialize can build a new one.
            _owner = null;
            // Allow a fresh automatic show the next time Revit launches,
            // regardless of how this run's session ended.
            _autoShown = false;

            try
            {
                PetPane.ShutdownAll();
            }
            catch (Exception error)
            {
                Log.Warn("Pet pane shutdown failed: " + error.Message);
            }
        }
    }
}

[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public sealed class PixyPetCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // Modeless dispatch is prepared before the companion appears, since its tools may be
            // started from outside this command.
            ToolManager.PrepareModelessDispatch();
            PixyPetHost.Toggle(commandData.Application.MainWindowHandle);
            return Result.Succeeded;
        }
        catch (Exception error)
        {
            // Any failure is shown in a dialog and returned as Failed, so Revit does not receive
            // an unhandled exception.
            message = "Pixy Pet could not start: " + error.Message;
            TaskDialog.Show(Tab.Name, message);
            return Result.Failed;
        }
    }
}

public sealed class PixyPetAvailability : IExternalCommandAvailability
{
    /// <summary>
    /// The button is disabled while the account is blocked.
    /// </summary>
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => !Account.AccountCommand.IsBlocked;
}
