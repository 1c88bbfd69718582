/*
 * Runs a settings dialog in which every edit goes to the view model's draft, and only Save or
 * Restart setup copy that draft into Choices for the caller. Two optional parts build on the
 * shared SmartPet instance: a local-brain tab that reports hardware, download and disk state, and
 * an account card that combines the brain's cloud state with a Pixel balance read in the
 * background. Both subscribe to the brain's Changed event for as long as the window is open, and
 * they redraw on the UI thread through the Dispatcher. OnClosing clears Choices for any close that
 * isn't a confirmed result and stops a voice preview.
 */
using System;
using System.IO;
using System.Linq;
using PetCompanion.Core.Config;
using System.Windows;
using System.Windows.Controls;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Wpf.Audio;
using PetCompanion.Wpf.Dialogs;
using PetCompanion.Wpf.Setup;

namespace PetCompanion.Wpf.Settings
{
    // The settings window. It edits a draft, so the pet only changes when Save is pressed.
    public partial class PetSettingsWindow : Window
    {
        private readonly IPetLog _log;
        private readonly PetAudio _audio;
        /// <summary>
        /// Set once a voice preview has been started, so that OnClosing only asks the audio to stop
        /// speaking when this window made it speak.
        /// </summary>
        private bool _previewed;

        public PetSettingsWindow(
            PetPreferences current,
            double configuredSpeechSeconds,
            string settingsPath,
            string logDirectory,
            IPetLog log = null,
            PetAudio audio = null,
            string introTemplate = null,
            SmartPet brain = null,
            IPixelBalanceSource pixels = null)
        {
            // The view model is built before InitializeComponent and becomes the DataContext
            // afterwards, so bindings resolve against it as soon as the controls exist.
            _log = log ?? NullLog.Instance;
            _audio = audio;
            _brain = brain;
            _pixelSource = pixels;
            ViewModel = new PetSettingsViewModel(current, configuredSpeechSeconds, settingsPath, logDirectory, introTemplate);
            InitializeComponent();
            DataContext = ViewModel;
            if (_audio == null)
            {
                TestAudioButton.IsEnabled = false;
                AudioFeedback.Text = "Sound is not available here.";
            }

            // SetUpSmartPet runs before SetUpCloud, so the Smart Pet tab has its first status
            // before the account card subscribes its own handlers to the same checkbox.
            SetUpSmartPet();
            SetUpCloud();
            PetDialogChrome.Decorate(this);
        }

        /// <summary>
        /// A single card control, reused for every redraw; ShowCloudStatus refills it and
        /// OnAiChosen receives its Chosen event.
        /// </summary>
        private readonly AiChoiceCards _cards = new AiChoiceCards(compact: true);
        private readonly IPixelBalanceSource _pixelSource;
        /// <summary>
        /// Null until LoadPixelsAsync finishes, and null again if the read failed; ShowCloudStatus
        /// treats null as "balance unknown".
        /// </summary>
        private PixelBalanceSummary _pixels;

        // The account card: the signed-in account, Pixel availability and the AI choice.
        private void SetUpCloud()
        {
            // With no brain, or a brain without cloud support, the card stays in its XAML state
            // and nothing is subscribed.
            if (_brain is not { HasCloud: true })
            {
                return;
            }

            CloudCard.Visibility = Visibility.Visible;
            _cards.Chosen += OnAiChosen;
            AiChoiceHost.Content = _cards;
            SmartEnabledCheck.Checked += (_, _) => ShowCloudStatus();
            SmartEnabledCheck.Unchecked += (_, _) => ShowCloudStatus();
            // force asks for a fresh account status rather than a remembered one, so the
            // card opened here reflects the account now.
            _brain.RefreshCloud(force: true);
            ShowCloudStatus();
            _brain.Changed += OnCloudChanged;
            // Unsubscribing on Closed stops the shared brain, which outlives this window, from
            // keeping it alive and from redrawing a closed window.
            Closed += (_, _) => _brain.Changed -= OnCloudChanged;
            _ = LoadPixelsAsync();
        }

        /// <summary>
        /// Fire-and-forget reader of the Pixel balance, started once by SetUpCloud.
        /// </summary>
        private async System.Threading.Tasks.Task LoadPixelsAsync()
        {
            if (_pixelSource == null)
            {
                return;
            }

            PixelBalanceSummary px = null;
            try
            {
                // The read is cut off after 15 seconds; a timeout lands in the catch below like
                // any other failure, leaving px null.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                px = await _pixelSource.ReadAsync(cts.Token).ConfigureAwait(false);
            }
            catch
            {
                // Pixels detail just doesn't show.
            }

            try
            {
                // After ConfigureAwait(false) this code may be on a thread-pool thread, so the
                // field write and the redraw are queued to the window's thread; they run even when
                // px is null, so the card still leaves its "checking" state.
                Dispatcher.BeginInvoke(() =>
                {
                    _pixels = px;
                    ShowCloudStatus();
                });
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.Threading.Tasks.TaskCanceledException)
            {
                // The window closed while the balance was loading. The pixels detail
                // line just doesn't show; nothing to clean up.
            }
        }

        private void OnCloudChanged()
        {
            try
            {
                // Changed may be raised from any thread, so the redraw is queued onto the window's
                // dispatcher instead of being run here.
                Dispatcher.BeginInvoke(ShowCloudStatus);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.Threading.Tasks.TaskCanceledException)
            {
                // The window closed between the cloud's announcement and this
                // settlement. The account card must not surface an exception on
                // shutdown.
            }
        }

        // Re-reads the brain and the account status and redraws the account card.
        private void ShowCloudStatus()
        {
            var state = _brain?.CloudState;
            // Reading of the flags: signIn when the account needs a licence; packagedPlan when a
            // balance was read showing a live plan or a positive balance; answersCapable when a
            // balance was read but neither holds. Example: a balance of 0 with no live plan gives
            // answersCapable, so the text below is empty and HasPixels is false.
            var signIn = state == PetCloudAvailability.NeedsLicense;
            var px = _pixels;
            var packagedPlan = !signIn && ((px != null && px.HasLivePlan) || (px?.Balance ?? 0) > 0);
            var answersCapable = !signIn && !packagedPlan && px != null;

            // The status line appears only when no account detail from the flags above is
            // available; in every other case the cards carry the information.
            CloudStatus.Text = signIn || packagedPlan || answersCapable
                ? ""
                : state switch
                {
                    PetCloudAvailability.Available => "Cloud answers are ready for your account.",
                    PetCloudAvailability.NotOnPlan
                        => "Cloud answers aren't available right now; the AI on this PC still answers.",
                    PetCloudAvailability.Unreachable
                        => "Tortabex's server couldn't be reached just now; checking again shortly.",
                    _ => "Checking cloud answers for your account…",
                };
            // An empty text collapses the line, so no blank gap is left on the card.
            CloudStatus.Visibility = CloudStatus.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            var brain = _brain;
            var deviceReady = brain != null && brain.Supported;
            string localDetail = null;
            if (deviceReady)
            {
                // localDetail is the remaining download size, or "" when nothing is left to fetch;
                // it stays null when this PC can't run the brain.
                var needed = brain.Store.BytesNeeded(brain.Model);
                localDetail = needed > 0 ? AiCatalog.Size(needed) : "";
            }

            // Unlike localDetail, this is the full file size of the model picked for this
            // hardware, whether or not it has been downloaded.
            var localSize = deviceReady ? AiCatalog.Size(AiCatalog.ForDevice(brain.Hardware).File.Bytes) : null;
            var account = new AiAccountView(
                LocalAvailable: deviceReady,
                LocalDownload: localDetail,
                PcLine: null,
                CloudAvailable: brain?.HasCloud == true,
                SignedIn: !signIn,
                HasPixels: signIn ? null : packagedPlan ? true : answersCapable ? false : null,
                Balance: px?.Balance,
                LocalSize: localSize);

            // The choice comes from the draft rather than from saved preferences, so the cards
            // reflect unsaved edits.
            var currentChoice = AiChoiceModes.FromPreferences(ViewModel.Draft.BrainMode, ViewModel.Draft.SmartPetEnabled);
            _cards.Show(account, currentChoice, ViewModel.Draft.DisplayName);
            CloudReadSection.Visibility = AiChoiceModes.UsesCloud(currentChoice) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnAiChosen(AiChoice choice)
        {
            // The draft is updated before the checkbox is set, so the Checked or Unchecked
            // handlers that setting it may trigger (ShowCloudStatus, ShowSmartStatus) already read
            // the new choice.
            ViewModel.Draft.BrainMode = AiChoiceModes.BrainMode(choice);
            var local = AiChoiceModes.UsesLocal(choice);
            ViewModel.Draft.SmartPetEnabled = local;
            SmartEnabledCheck.IsChecked = local;
            CloudReadSection.Visibility = AiChoiceModes.UsesCloud(choice) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnGetAiSuite(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the address to the system's default browser; a failure is
                // only logged and the window stays as it was.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://store.example/ai-suite-checkout.html",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                _log.Warn("Pet settings: opening AI Suite checkout failed: " + ex.Message);
            }
        }

        // ---- Smart Pet tab ----------------------------------------------------

        private void SetUpSmartPet()
        {
            // The brain follows this PC (see ChosenModel), so the stored model choice
            // stays at its default.
            ViewModel.Draft.SmartModel = SmartModelChoice.Standard;
            // Both states of the checkbox go through OnBridgeChanged, and the direct call after
            // them sets the initial enabled state and status text.
            BridgeEnabledCheck.Checked += (_, _) => OnBridgeChanged();
            BridgeEnabledCheck.Unchecked += (_, _) => OnBridgeChanged();
            OnBridgeChanged();

            SmartEnabledCheck.Checked += (_, _) => ShowSmartStatus();
            SmartEnabledCheck.Unchecked += (_, _) => ShowSmartStatus();

            if (_brain == null)
            {
                // Without a brain there is nothing to download or delete, so both buttons stay
                // disabled for the life of the window.
                SmartDownloadButton.IsEnabled = false;
                SmartDeleteButton.IsEnabled = false;
            }
            else
            {
                _brain.Changed += OnBrainChanged;
                Closed += (_, _) => _brain.Changed -= OnBrainChanged;
            }

            ShowSmartStatus();
        }

        // The Smart Pet follows this PC, not a setting. Detected once and
        // remembered, until Recheck asks again.
        private HardwareInfo _detected;

        /// <summary>
        /// The brain's own hardware reading wins; without a brain, detection runs on first use and
        /// is cached in _detected until OnSmartRecheck clears it.
        /// </summary>
        private HardwareInfo Hardware => _brain?.Hardware ?? (_detected ??= HardwareInfo.Detect());

        private AiModel ChosenModel => AiCatalog.ForDevice(Hardware);

        /// <summary>
        /// The adapter script is expected beside this assembly; if the directory can't be
        /// determined the path becomes relative, and the File.Exists checks below decide what the
        /// tab offers.
        /// </summary>
        private static string AdapterPath => Path.Combine(
            Path.GetDirectoryName(typeof(PetSettingsWindow).Assembly.Location) ?? "",
            "tortabex-mcp.ps1");

        private void OnBridgeChanged()
        {
            BridgeSelectionCheck.IsEnabled = ViewModel.Draft.LocalBridgeEnabled;
            ShowBridgeStatus();
        }

        private void ShowBridgeStatus()
        {
            // The connection file existing is taken to mean the bridge is running now; combined
            // with the draft flag it gives four texts, for example enabled but not running reads
            // "Switches on when you Save."
            var running = File.Exists(LocalBridge.ConnectionFile);
            BridgeStatus.Text = !File.Exists(AdapterPath)
                ? "The connection adapter is missing from this installation."
                : ViewModel.Draft.LocalBridgeEnabled
                    ? (running
                        ? "On: assistants that use MCP can connect with the setup below."
                        : "Switches on when you Save.")
                      + " Add the copied setup to your assistant's MCP servers (for example Claude Desktop's configuration), then restart the assistant."
                    : (running ? "Switches off when you Save." : "Off.");
            // Copying is only offered when the script exists, since the snippet points at it.
            BridgeCopyButton.IsEnabled = File.Exists(AdapterPath);
        }

        private void OnBridgeCopy(object sender, RoutedEventArgs e)
        {
            // The standard MCP stdio shape.
            var snippet = System.Text.Json.JsonSerializer.Serialize(
                new { mcpServers = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["tortabex"] = new
                    {
                        command = "powershell.exe",
                        args = new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", AdapterPath },
                    },
                } },
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            try
            {
                // Clipboard access can throw when another process holds the clipboard; that is
                // only logged, and the status text keeps its previous message.
                System.Windows.Clipboard.SetText(snippet);
                BridgeStatus.Text = "Copied. Paste it into your assistant's MCP settings, then restart the assistant.";
            }
            catch (Exception ex)
            {
                _log.Warn("Settings: copying the assistant setup failed: " + ex.Message);
            }
        }

        private void OnSmartRecheck(object sender, RoutedEventArgs e)
        {
            // Both caches are cleared, the local one and the brain's, so Hardware and ChosenModel
            // are read afresh on the redraw.
            _detected = null;
            _brain?.RecheckHardware();
            ShowSmartStatus();
        }

        private void ShowHardware()
        {
            var hardware = Hardware;
            var model = ChosenModel;
            // The graphics card is used only if its memory covers the model file plus a 512 MiB
            // margin; for example a 2 GiB file needs at least 2.5 GiB of graphics memory,
            // otherwise the processor count picks one of the two slower messages.
            var where = hardware.GpuMemoryBytes >= model.File.Bytes + 512L * 1024 * 1024
                ? "It runs on the graphics card: replies in a few seconds."
                : hardware.LogicalProcessors >= 8
                    ? "It runs on the processor: a few seconds, up to about twenty for long answers."
                    : "It runs on the processor of a smaller PC: long answers can take half a minute or more.";
            SmartHardware.Text =
                $"This PC: {hardware.Describe()}. It gets the {model.Title} ({AiCatalog.Size(model.File.Bytes)}), " +
                $"picked from its memory and graphics card; only this brain is downloaded. {where}";
        }

        private void OnBrainChanged()
        {
            // The redraw is queued onto the window's thread and guarded, so a failure while
            // rendering is logged instead of reaching the dispatcher as an unhandled exception.
            Dispatcher.BeginInvoke(() =>
            {
                try { ShowSmartStatus(); }
                catch (Exception ex) { _log.Warn("Settings: Smart Pet status: " + ex.Message); }
            });
        }

        private void ShowSmartStatus()
        {
            // The hardware line is drawn first, even without a brain, because Hardware falls back
            // to local detection.
            ShowHardware();
            if (_brain == null)
            {
                SmartStatus.Text = "Tortabex AI is not available here.";
                return;
            }

            var model = ChosenModel;
            var downloading = _brain.State == SmartPetState.Downloading;
            var installed = _brain.Store.Installed(model);

            // A larger brain already on disk serves as well as the one this PC would
            // download: show it as ready instead of offering a second download.
            if (!installed)
            {
                // The last installed entry in AiModelPolicy.Models is treated as the largest, so
                // this relies on that list's order; it replaces the chosen model only when its
                // capacity is at least as large.
                var present = AiModelPolicy.Models
                    .Where(m => _brain.Store.Installed(m))
                    .ToList();
                var largestPresent = present.LastOrDefault();
                if (largestPresent != null && AiModelPolicy.Capacity(largestPresent) >= AiModelPolicy.Capacity(model))
                {
                    model = largestPresent;
                    installed = true;
                }
            }

            // needed and held are measured for the model actually shown, which may be the larger
            // substitute picked above.
            var needed = _brain.Store.BytesNeeded(model);
            var held = _brain.Store.BytesOnDisk();

            SmartProgress.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
            SmartCancelButton.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
            SmartDownloadButton.Visibility = !downloading && !installed ? Visibility.Visible : Visibility.Collapsed;
            SmartDownloadButton.Content = "Download " + AiCatalog.Size(needed);
            // Delete depends on any bytes on disk, not only on the chosen model, and is blocked
            // while a download runs.
            SmartDeleteButton.IsEnabled = !downloading && held > 0;

            // The buttons above are already set when an unsupported PC returns here, so only the
            // text differs from the other cases.
            if (!_brain.Supported)
            {
                SmartStatus.Text =
                    $"This PC has {AiCatalog.Size(_brain.Hardware.MemoryBytes)} of memory; " +
                    "Tortabex AI needs at least 8 GB alongside Revit. The built-in answers stay on.";
                return;
            }

            if (downloading && _brain.Progress is { } progress)
            {
                SmartProgress.Value = progress.Fraction;
                SmartStatus.Text =
                    $"Downloading {progress.Title}: {AiCatalog.Size(progress.Done)} of {AiCatalog.Size(progress.Total)} ({progress.Fraction:P0}).";
            }
            else if (downloading)
            {
                SmartStatus.Text = "Starting the download…";
            }
            else if (installed)
            {
                SmartStatus.Text = $"{model.Title} is downloaded and ready" +
                                   (ViewModel.Draft.SmartPetEnabled ? "." : " — tick the box above and Save to use it.") +
                                   (held > 0 ? $" Using {AiCatalog.Size(held)} on disk." : "");
            }
            else
            {
                // Reaching this branch means every installed model is smaller than this PC's
                // choice, so these are listed as usable for now alongside the offer to download
                // the chosen one.
                var others = AiModelPolicy.Models
                    .Where(m => _brain.Store.Installed(m))
                    .ToList();
                if (others.Count > 0)
                {
                    SmartStatus.Text =
                        $"Ready with {string.Join(" and ", others.Select(m => m.Title))}. " +
                        $"This PC's brain is the {model.Title}: a one-time download of {AiCatalog.Size(needed)}." +
                        (_brain.LastError != null ? " " + _brain.LastError : "");
                }
                else
                {
                    SmartStatus.Text = $"{model.Title} needs a one-time download of {AiCatalog.Size(needed)}." +
                                       (_brain.LastError != null ? " " + _brain.LastError : "");
                }
            }
        }

        private void OnSmartDownload(object sender, RoutedEventArgs e)
        {
            if (_brain == null)
            {
                return;
            }

            // The download always targets the hardware's choice, not a larger model found on disk.
            var choice = ChosenModel;
            _log.Info("Settings: Smart Pet download requested for " + choice.Title);
            // Approval is recorded both in the draft and in DownloadApproved, so the caller can
            // learn of it even if the window is later closed without saving.
            ViewModel.Draft.SmartPetDownloadApproved = true;
            ViewModel.Draft.SmartPetOffered = true;
            DownloadApproved = true;
            // The task is not awaited; progress and completion arrive through the brain's Changed
            // event, and the call below only shows the switch into the downloading state.
            _ = _brain.DownloadAsync(choice);
            ShowSmartStatus();
        }

        private void OnSmartCancel(object sender, RoutedEventArgs e)
        {
            _brain?.CancelDownload();
        }

        /// <summary>
        /// async void because it is an event handler; the try below catches deletion failures so
        /// none escape it.
        /// </summary>
        private async void OnSmartDelete(object sender, RoutedEventArgs e)
        {
            if (_brain == null)
            {
                return;
            }

            // The prompt shows the current total on disk, the same figure that enabled the Delete
            // button.
            var answer = MessageBox.Show(this,
                "Delete Tortabex AI's downloaded files (" + AiCatalog.Size(_brain.Store.BytesOnDisk()) +
                ")? You can download them again any time.",
                "Tortabex AI", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (answer != MessageBoxResult.OK)
            {
                return;
            }

            try
            {
                await _brain.DeleteDownloadsAsync();
            }
            catch (Exception ex)
            {
                _log.Warn("Settings: deleting Smart Pet files failed: " + ex.Message);
                // On failure the error stays visible and the status is not redrawn, since a redraw
                // would overwrite it.
                SmartStatus.Text = "Some files could not be deleted: " + ex.Message;
                return;
            }

            ShowSmartStatus();
        }

        // The Smart Pet brain, owned by the app and read here. Null when it isn't
        // available: the tab then says so plainly.
        private readonly SmartPet _brain;

        public PetSettingsViewModel ViewModel { get; }

        /// <summary>The choices behind Save. Null means the window was closed.</summary>
        public PetPreferences Choices { get; private set; }

        /// <summary>True when Save was wanted along with "put him back in his corner".</summary>
        public bool ForgetPosition { get; private set; }

        // True when the user asked for the first-run guide again.
        public bool RestartSetup { get; private set; }

        // Set when the user approved the download here, so the main app needn't ask again.
        public bool DownloadApproved { get; private set; }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Choices, ForgetPosition and RestartSetup are filled before DialogResult is set, so
            // they are in place when OnClosing runs and when the caller reads them.
            Choices = ViewModel.Result();
            ForgetPosition = ViewModel.ResetPositionRequested;
            RestartSetup = ViewModel.RestartSetupRequested;
            DialogResult = true;
            Close();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // Clearing Choices marks a close without saving; OnClosing does the same for closes
            // that bypass this button.
            Choices = null;
            Close();
        }

        private void OnForgetPosition(object sender, RoutedEventArgs e)
        {
            ViewModel.ForgetSavedPosition();
            // The saved position is only dropped in the view model; nothing moves until the caller
            // acts on ForgetPosition after Save.
            PositionFeedback.Text = ViewModel.DisplayName + " will return to his corner when you save.";
        }

        private void OnShowHintsAgain(object sender, RoutedEventArgs e)
        {
            ViewModel.ShowHintsAgain();
            _log.Info("Settings: hints and explained tools cleared");
        }

        private void OnResetTutorials(object sender, RoutedEventArgs e)
        {
            ViewModel.ForgetTutorialProgress();
            _log.Info("Settings: tutorial progress cleared");
        }

        private void OnRestartSetup(object sender, RoutedEventArgs e)
        {
            ViewModel.RequestRestartSetup();
            // Restarting setup also saves the current draft, just as Save does, with RestartSetup
            // forced on.
            Choices = ViewModel.Result();
            ForgetPosition = ViewModel.ResetPositionRequested;
            RestartSetup = true;
            DialogResult = true;
            Close();
        }

        private void OnSuggestName(object sender, RoutedEventArgs e)
        {
            // The suggestion button carries its name in Tag; a sender without a string Tag is
            // ignored.
            if (sender is FrameworkElement { Tag: string name })
            {
                ViewModel.UseSuggestedName(name);
                // Putting the name in is an edit, so the cursor belongs in it.
                NameBox.Focus();
                // The caret goes to the end of the text, so typing continues after the inserted
                // name.
                NameBox.CaretIndex = NameBox.Text.Length;
            }
        }

        private void OnTestAudio(object sender, RoutedEventArgs e)
        {
            if (_audio == null)
            {
                return;
            }

            _previewed = true;
            AudioFeedback.Text = "";
            // The dispatcher is captured here so the callback, which may be called from any
            // thread, can queue the feedback text back onto the window's thread.
            var dispatcher = Dispatcher;
            _audio.Preview(ViewModel.AudioPreview(), ViewModel.NamePreview, message =>
            {
                try
                {
                    dispatcher.BeginInvoke((Action)(() => AudioFeedback.Text = message));
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is System.Threading.Tasks.TaskCanceledException)
                {
                    // The window closed while the preview was speaking; the feedback
                    // text just doesn't update. Nothing to clean up beyond the preview.
                }
            });
        }

        private void OnRestoreDefaults(object sender, RoutedEventArgs e)
        {
            // Only the draft is reset; the feedback line tells the user that nothing is kept until
            // Save.
            ViewModel.RestoreDefaults();
            DefaultsFeedback.Text = "Defaults loaded. Press Save to keep them.";
        }

        private void OnOpenLogFolder(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder may not exist yet, which is reported instead of being passed to the
                // shell.
                if (!Directory.Exists(ViewModel.LogDirectory))
                {
                    LogFeedback.Text = "No logs have been written yet.";
                    return;
                }

                // With UseShellExecute, a directory path opens in the system file browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ViewModel.LogDirectory)
                {
                    UseShellExecute = true,
                });
                LogFeedback.Text = "";
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                         or InvalidOperationException
                                         or IOException)
            {
                LogFeedback.Text = "The folder could not be opened: " + ViewModel.LogDirectory;
                _log.Warn("Settings: opening the log folder failed: " + ex.Message);
            }
        }

        // A cancelled window returns no choices, and nothing is left speaking behind it.
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A close from the title bar or Escape leaves DialogResult unset, so any Choices set
            // earlier are discarded here; only OnSave and OnRestartSetup set it to true.
            if (DialogResult != true)
            {
                Choices = null;
            }

            if (_previewed)
            {
                _audio?.StopSpeaking();
            }

            base.OnClosing(e);
        }
    }
}
