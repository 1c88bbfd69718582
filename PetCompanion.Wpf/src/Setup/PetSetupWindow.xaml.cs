using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Wpf.Setup
{
    /// <summary>
    /// The first-use introduction.
    ///
    /// <para>
    /// Page 1 is the companion's identity — its name. Page 2 chooses how the pet's AI works, shown as cards.
    /// </para>
    /// </summary>
    public partial class PetSetupWindow : Window
    {
        private readonly IPetLog _log;
        private readonly IPixelBalanceSource? _pixels;
        private readonly AiChoiceCards _cards;

        public PetSetupWindow(PetPreferences current, IPetLog? log = null, string? introTemplate = null, SmartPet? brain = null,
                              System.Windows.Media.ImageSource? portrait = null, IPixelBalanceSource? pixels = null)
        {
            _log = log ?? NullLog.Instance;
            _pixels = pixels;
            _cards = new AiChoiceCards();

            // Only a supported device gets a model from the catalog; without one, the download
            // size, model name, installed lookup and selected model all stay null.
            var model = brain is { Supported: true } ? AiCatalog.ForDevice(brain.Hardware) : null;
            // An empty string, not null, means the model is already fully stored; null means there
            // is no model at all.
            var download = model is null ? null : brain!.Store.BytesNeeded(model) is > 0 and var b ? AiCatalog.Size(b) : "";
            var modelName = model is null ? null : PetSetupViewModel.ShortName(model).ToLowerInvariant();
            Func<SmartModelChoice, string?>? installed = model is null ? null : _ => download;
            // Anything that is neither Tiny nor Small is treated as Balanced.
            var selectedModel = model is null ? (SmartModelChoice?)null : model == AiCatalog.Tiny ? SmartModelChoice.Tiny
                               : model == AiCatalog.Small ? SmartModelChoice.Small : SmartModelChoice.Balanced;
            ViewModel = new PetSetupViewModel(current, new PetSetupRecommendation((modelName!, model!), selectedModel, installed!, download), introTemplate)
            {
                CloudAvailable = brain?.HasCloud ?? false,
            };
            // The view model is built before InitializeComponent so the bindings find it as soon
            // as DataContext is set.
            InitializeComponent();
            DataContext = ViewModel;
            Portrait.Source = portrait;
            // A first-run pet has no portrait yet; do not show an empty frame.
            Portrait.Visibility = portrait == null ? Visibility.Collapsed : Visibility.Visible;
            // The bob starts on Loaded, because an animation begun before the window is shown
            // would run with nothing on screen.
            if (portrait != null && ViewModel.AnimatePreview)
                Loaded += (_, _) => Bob();
            // Capped by the work area, but never below 480.
            MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 24);

            // Once the window is shown, a change in the content's height would grow it DOWNWARDS with the title bar where it was —
            // off the bottom of the screen. Growing from its centre, within the work area, keeps both ends of it on screen.
            SizeChanged += (_, e) =>
            {
                // Before Loaded, SizeToContent is still settling the first height and CenterScreen
                // places the window; moving it here would fight that.
                if (!IsLoaded || !e.HeightChanged) return;
                var work = SystemParameters.WorkArea;
                // Shifting up by half the growth keeps the centre in place; for example, growing
                // 100px moves Top up 50. The result is then clamped so the bottom stays above the
                // work area's bottom and the top stays below its top.
                Top = Math.Max(work.Top, Math.Min(Top - (e.NewSize.Height - e.PreviousSize.Height) / 2, work.Bottom - ActualHeight));
            };

            _cards.Chosen += choice => ViewModel.AiMode = choice;
            AiChoiceHost.Content = _cards;
            ViewModel.PropertyChanged += (_, e) =>
            {
                // Only these three properties change what the cards show; other changes would
                // redraw them for nothing.
                if (e.PropertyName is nameof(PetSetupViewModel.Account) or nameof(PetSetupViewModel.AiMode) or nameof(PetSetupViewModel.DisplayName))
                    RefreshCards();
            };

            // Start from the sign-in state alone; until the pixel count is read, "you're signed in" must not carry "you've got N left".
            var signedIn = brain?.Cloud?.SignedIn == true;
            // The same call runs again once the balance has been read, with the pixel data added.
            ViewModel.ApplyCloudAccount(signedIn, null);
            RefreshCards();
            // The pixel balance is an account READ, not a local one — read it on opening so the account page knows more than
            // "signed in". Async and cancellable; a missing number stays Unknown.
            if (_pixels != null && ViewModel.CloudAvailable)
                Loaded += (_, _) => _ = LoadCloudAccountAsync(signedIn);
        }

        /// <summary>The account page should know more than "signed in": whether the account has pixels to spend.</summary>
        /// <remarks>
        /// A live plan or a positive balance counts as having pixels. The read gives up after 15 seconds, so a stalled service
        /// cannot leave Setup waiting.
        /// </remarks>
        private async Task LoadCloudAccountAsync(bool signedIn)
        {
            if (_pixels is null) return;
            PixelBalanceSummary? px = null;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // ConfigureAwait(false) means the rest of this method may run off the UI thread,
                // which is why the result is posted through the Dispatcher.
                px = await _pixels.ReadAsync(cts.Token).ConfigureAwait(false);
            }
            catch { /* Leave the account's access Unknown rather than guessed. */ }

            // Null means the balance is unknown, not that the account has none; a failed or
            // cancelled read ends up here.
            bool? hasPixels = px is null ? null : px.HasLivePlan || px.Balance > 0;
            int? balance = px?.Balance;
            try
            {
                // BeginInvoke queues the update without waiting for it, so a closing dialog cannot
                // block this method.
                Dispatcher.BeginInvoke(new Action(() => ViewModel.ApplyCloudAccount(signedIn, hasPixels, balance)));
            }
            catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException) { /* The dialog closed first. */ }
        }

        /// <summary>Show the cards for the account, the chosen mode and this pet's name.</summary>
        private void RefreshCards()
            => _cards.Show(ViewModel.Account, ViewModel.AiMode, ViewModel.DisplayName);

        private void OnGetAiSuite(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://shop.example/ai-suite-checkout.html", UseShellExecute = true }); }
            catch (Exception ex) { _log.Warn("Pet setup: opening AI Suite checkout failed: " + ex.Message); }
        }

        /// <summary>The choices behind the view.</summary>
        public PetSetupViewModel ViewModel { get; }

        /// <summary>
        /// A gentle bob on the portrait: up 3px and back, 1.6 s each way, with a symmetric ease and the frame rate capped at 30 to
        /// save CPU.
        /// </summary>
        private void Bob()
        {
            var bob = new System.Windows.Media.Animation.DoubleAnimation(0, -3, TimeSpan.FromSeconds(1.6))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
            };
            // Capping the frame rate only lowers how often the animation is redrawn; the motion
            // and its timing stay the same.
            System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(bob, 30);
            PortraitShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, bob);
        }

        /// <summary>The chosen pet. Always set once the dialog closes.</summary>
        public PetPreferences Choices { get; private set; } = null!;

        /// <summary>True when the introduction was completed with Finish rather than Skip.</summary>
        public bool Saved { get; private set; }

        /// <summary>Go to the second page — how this pet's AI works.</summary>
        private void OnNext(object sender, RoutedEventArgs e) => ShowPage(2);

        private void OnBack(object sender, RoutedEventArgs e) => ShowPage(1);

        /// <summary>
        /// One page a time rather than both at once: identity, then the AI choice.
        ///
        /// A step indicator and a Back button keep moving-forward from feeling irreversible, and the default button follows the
        /// page's main action so Enter never finishes the dialog by accident on page 1.
        /// </summary>
        private void ShowPage(int page)
        {
            bool account = page == 2;
            PageOne.Visibility = account ? Visibility.Collapsed : Visibility.Visible;
            AiChoiceHost.Visibility = account ? Visibility.Visible : Visibility.Collapsed;
            AfterNote.Visibility = account ? Visibility.Visible : Visibility.Collapsed;
            StepText.Text = account ? "Step 2 of 2" : "Step 1 of 2";
            SkipButton.Visibility = account ? Visibility.Collapsed : Visibility.Visible;
            BackButton.Visibility = account ? Visibility.Visible : Visibility.Collapsed;
            NextButton.Visibility = account ? Visibility.Collapsed : Visibility.Visible;
            SaveButton.Visibility = account ? Visibility.Visible : Visibility.Collapsed;
            // Only one button may be the default at a time, so Enter triggers Next on page 1 and
            // Finish on page 2.
            NextButton.IsDefault = !account;
            SaveButton.IsDefault = account;
            SetupScroll.ScrollToTop();
            if (!account) NameBox.Focus();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            Choices = ViewModel.Result();
            Saved = true;
            DialogResult = true;
            Close();
        }

        private void OnSkip(object sender, RoutedEventArgs e)
        {
            Choices = ViewModel.SkipResult();
            Saved = false;
            DialogResult = false;
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing with the title-bar button runs neither OnSave nor OnSkip; this keeps the
            // promise that Choices is always set and counts that close as a skip.
            if (Choices == null)
            {
                Choices = ViewModel.SkipResult();
                Saved = false;
            }
            base.OnClosing(e);
        }

        private void OnSuggestName(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { Tag: string name })
            {
                ViewModel.UseSuggestedName(name);
                NameBox.Focus();
                // Puts the caret after the inserted name, so typing continues at the end rather
                // than before it.
                NameBox.CaretIndex = NameBox.Text.Length;
            }
        }
    }
}
