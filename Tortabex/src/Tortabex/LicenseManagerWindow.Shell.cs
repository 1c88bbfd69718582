using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Autodesk.Revit.UI;
using DalvaLia.Core;

namespace Tortabex
{
    /// <summary>
    /// The licence manager window's shell: the page it lays out from the card builders of the
    /// other pieces, the fields those cards live in, the palette, and the refresh plumbing the
    /// pieces share. Each Show* step hands the work to the piece that already holds it.
    /// </summary>
    public partial class LicenseManagerWindow : Window
    {
        // ---- Palette (the Ai colours the service windows share).
        private static readonly Brush AiNavy = BrushFrom("#00134C");
        private static readonly Brush AiMuted = BrushFrom("#5C6B93");
        private static readonly Brush AiLine = BrushFrom("#DFE6F4");
        private static readonly Brush AiSurface = BrushFrom("#FFFFFF");
        private static readonly Brush AiAccent = BrushFrom("#CF305D");
        private static readonly Brush AiGreen = BrushFrom("#1E8E4E");
        private const string CoPrimary = "#E8EDF8";
        private const string ThemeWarning = "#8A5A00";
        private const string ThemeWarningFill = "#FFF4DC";

        // ---- Page header and account card (built by BuildAccountCard).
        private TextBlock _headerTitle;
        private TextBlock _tortabexAvatarText;
        private ImageSource _rawBrandLogo;
        private Image _avatarLogo;
        private Border _avatarBorder;
        private TextBlock _tortabexAccountStatusText;
        private TextBlock _tortabexStatusPillText;
        private Border _tortabexStatusPill;
        private Button _tortabexEditNameButton;
        private TextBlock _tortabexAccountEmailText;
        private TextBlock _tortabexPixelHeadline;
        private TextBlock _tortabexPixelSubline;
        private TextBlock _tortabexPixelPercent;
        private Border _tortabexBalanceFill;
        private Border _tortabexBalanceTrack;
        private Button _tortabexSignInButton;
        private Button _tortabexSwitchButton;
        private Button _tortabexSignOutButton;
        private Button _tortabexRefreshButton;
        private Button _tortabexVerifyEmailButton;
        private Button _tortabexBuyPackButton;
        private Button _tortabexManageSubButton;
        private string _tortabexVerifyEmailAddress;

        // ---- Offer, plan and device cards.
        private WrapPanel _pixyGetStartedPanel;
        private Border _pixyGetStartedCard;
        private UniformGrid _pixyPlansPanel;
        private TextBlock _pixyPlansEyebrow;
        private Border _pixyPlansCard;
        private StackPanel _sysaVikPlansSection;
        private StackPanel _pixyLifetimeSection;
        private StackPanel _pixyDeviceList;
        private StackPanel _licenseDeviceList;
        private Border _upgradeCard;
        private TextBlock _upgradeHeadline;
        private TextBlock _upgradeSubline;
        private Button _upgradeButton;
        private LicenseService.UpgradeOffer _upgradeOffer;

        // ---- Account licences and this device's licence key.
        private Border _accountLicensesCard;
        private StackPanel _accountLicensesHost;
        private TextBox _licenseKeyTextBox;
        private Button _addLicenseButton;
        private Button _removeLicenseButton;
        private TextBlock _updateNotificationTextBlock;

        // ---- Refresh state: the plan gates are decided by the latest refresh only.
        private AccountRefresh _currentRefresh;
        private int _generation;
        private bool _refreshing;
        private bool _closed;
        private bool _balanceKnown;
        private List<PixyCloudAuth.AccountLicense> _accountLicenses;
        private string _pixyCurrentPlanSlug;
        private bool _pixyHasActiveSubscription;
        private bool _pixyHasToolkitIncluded;

        public LicenseManagerWindow(UIDocument uiDocument = null)
        {
            Width = 780;
            Height = 860;
            MinWidth = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BrushFrom("#F4F7FD");

            _headerTitle = new TextBlock { FontSize = 22, FontWeight = FontWeights.Bold, Foreground = AiNavy, Margin = new Thickness(2, 0, 0, 14) };
            var page = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(24) };
            page.Children.Add(_headerTitle);
            page.Children.Add(BuildAccountCard());
            _tortabexEditNameButton.Click += async (_, _) => await EditDisplayNameAsync();
            page.Children.Add(BuildUpgradeCard());
            page.Children.Add(BuildGetStartedCard());
            page.Children.Add(BuildPlansCard());
            page.Children.Add(BuildAccountLicensesCard());
            page.Children.Add(BuildLicenseKeyCard());
            page.Children.Add(BuildLanguageCard());
            page.Children.Add(BuildDevicesCard());
            FrameworkElement social = BuildSocialLinksBar();
            social.Margin = new Thickness(0, 14, 0, 0);
            page.Children.Add(social);

            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = page };
            PixyStyles.ApplyPixyScrollStyle(scroller);
            scroller.PreviewMouseWheel += new PageWheelScroll { page = scroller }.OnMouseWheel;
            Content = scroller;
            SetHeaderTitle(null);

            Loaded += async (_, _) => await RefreshAllAsync();
            Closed += (_, _) =>
            {
                _closed = true;
                _currentRefresh?.Cancel();
            };
        }

        private Border BuildUpgradeCard()
        {
            _upgradeHeadline = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = AiNavy, TextWrapping = TextWrapping.Wrap };
            _upgradeSubline = new TextBlock { FontSize = 11.5, Foreground = AiMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) };
            _upgradeButton = PixyStyles.CreateStyledButton(Tortabex.Localization.Strings.ChoosePlan, false, 32, 12);
            _upgradeButton.HorizontalAlignment = HorizontalAlignment.Left;
            _upgradeButton.Click += (_, _) => ShowUpgradeForPanel(null);
            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(_upgradeHeadline);
            stack.Children.Add(_upgradeSubline);
            stack.Children.Add(_upgradeButton);
            _upgradeCard = Card(stack);
            // Shown by ShowUpgradeOffer once a refresh has decided on an offer.
            _upgradeCard.Visibility = Visibility.Collapsed;
            return _upgradeCard;
        }

        private Border BuildAccountLicensesCard()
        {
            _accountLicensesHost = new StackPanel { Orientation = Orientation.Vertical };
            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(Eyebrow("Licenses on your account", 0));
            stack.Children.Add(_accountLicensesHost);
            _accountLicensesCard = Card(stack);
            _accountLicensesCard.Visibility = Visibility.Collapsed;
            return _accountLicensesCard;
        }

        private Border BuildLicenseKeyCard()
        {
            string placeholder = Tortabex.Localization.Strings.LicenseKeyPlaceholder;
            _licenseKeyTextBox = new TextBox { Text = placeholder, Foreground = Brushes.Gray, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
            PixyStyles.StyleTextBoxRounded(_licenseKeyTextBox, 32);
            _licenseKeyTextBox.GotKeyboardFocus += (_, _) =>
            {
                if (_licenseKeyTextBox.Foreground == Brushes.Gray)
                {
                    _licenseKeyTextBox.Text = string.Empty;
                    _licenseKeyTextBox.Foreground = AiNavy;
                }
            };

            _addLicenseButton = PixyStyles.CreateStyledButton(Tortabex.Localization.Strings.Add, false, 32, 12);
            _addLicenseButton.MinWidth = 90;
            _addLicenseButton.Click += AddLicenseButton_Click;
            // The button runs the outage reset, which labels it "Reset for Outage" when done.
            _removeLicenseButton = GhostButton("Reset for Outage", 32, 12);
            _removeLicenseButton.MinWidth = 90;
            _removeLicenseButton.Click += ResetLicenseButton_Click;

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _addLicenseButton.Margin = new Thickness(8, 0, 0, 0);
            _removeLicenseButton.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(_licenseKeyTextBox, 0);
            Grid.SetColumn(_addLicenseButton, 1);
            Grid.SetColumn(_removeLicenseButton, 2);
            row.Children.Add(_licenseKeyTextBox);
            row.Children.Add(_addLicenseButton);
            row.Children.Add(_removeLicenseButton);

            _updateNotificationTextBlock = new TextBlock { FontSize = 11, Foreground = AiAccent, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };

            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(Eyebrow("License key", 0));
            stack.Children.Add(row);
            stack.Children.Add(_updateNotificationTextBlock);
            return Card(stack);
        }

        /// <summary>Activates the typed key through the licence client; the result is shown by AddLicenseResult.</summary>
        private async void AddLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            string key = _licenseKeyTextBox.Foreground == Brushes.Gray ? string.Empty : (_licenseKeyTextBox.Text ?? string.Empty).Trim();
            if (key.Length == 0) return;
            _addLicenseButton.IsEnabled = false;
            try
            {
                bool ok = await LicenseService.ActivateAsync(key);
                new AddLicenseResult { window = this, success = ok }.Apply();
            }
            catch (Exception ex)
            {
                new AddLicenseFailure { window = this, ex = ex }.Apply();
            }
        }

        /// <summary>Asks for a new display name and saves it on the account, then refreshes.</summary>
        private async Task EditDisplayNameAsync()
        {
            AccountRefresh owner = _currentRefresh;
            if (!Current(owner) || !PixyCloudAuth.IsSignedIn(owner.Settings)) return;
            var state = new TextInputDialogState
            {
                input = new TextBox { Text = _tortabexAccountStatusText.Text, FontSize = 13, Margin = new Thickness(0, 8, 0, 12) }
            };
            PixyStyles.StyleTextBoxRounded(state.input, 32);
            Button save = PixyStyles.CreateStyledButton("Save", false, 32, 12);
            Button cancel = GhostButton("Cancel", 32, 12);
            save.Click += state.OnSaveClick;
            cancel.Click += state.OnCancelClick;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(cancel);
            buttons.Children.Add(Spacer(8));
            buttons.Children.Add(save);
            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock { Text = "Display name", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = AiNavy });
            panel.Children.Add(state.input);
            panel.Children.Add(buttons);
            state.dialog = new Window
            {
                Title = "Display name", Content = panel, Width = 360, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
                Background = Brushes.White, Owner = this, ShowInTaskbar = false
            };
            state.dialog.KeyDown += state.OnDialogKeyDown;
            state.dialog.Loaded += state.OnDialogLoaded;
            state.dialog.ShowDialog();
            string name = (state.input.Text ?? string.Empty).Trim();
            if (!state.save || name.Length == 0 || !Current(owner)) return;
            string saved = await PixyCloudAuth.SyncDisplayNameAsync(owner.Settings, name);
            if (!Current(owner)) return;
            if (saved == null)
                ModernMessageBox.Show(AccountIdentity.AccountServiceIssue, "Pixy", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                await RefreshAllAsync();
        }

        // ---- Refresh plumbing.

        /// <summary>True while the request is the latest refresh of an open window.</summary>
        private bool Current(AccountRefresh request) => request != null && !_closed && ReferenceEquals(request, _currentRefresh);

        /// <summary>
        /// Offers (plans, packs, checkout) for the latest refresh: signed out there is no
        /// subscription to charge over; signed in, only once a balance read has said what the
        /// account holds.
        /// </summary>
        private bool OffersReady => Current(_currentRefresh) && (!PixyCloudAuth.IsSignedIn(_currentRefresh.Settings) || _balanceKnown);

        private Task RefreshAllAsync() => RefreshLicenseInfoAsync();

        /// <summary>Re-reads what the licence client holds for this device (the update notice).</summary>
        private void RefreshLicenseInfo()
            => new UpdateCheckResult { window = this, updateAvailable = LicenseService.HasPendingUpdate() }.Apply();

        /// <summary>The licence client alone records a trial's expiry; the window only re-reads it.</summary>
        private void ReconcileLicenseFlagForExpiry(long? latestExpiresAt) => RefreshLicenseInfo();

        private void ReapplySavedLicenseFlag() => RefreshLicenseInfo();

        private void DevicePaneRefresh() => _ = RefreshAllAsync();

        private void ShowPixyAccountLoading(AccountRefresh request, bool signedIn)
            => new cnw { signedIn = signedIn, settings = request?.Settings, scope = new AccountRefreshScope { window = this, request = request } }.ApplySignedInState();

        private void ShowPixyAccountError(AccountRefresh request)
            => new AccountRefreshScope { window = this, request = request }.ShowOffline();

        private void ShowAccountLicensesLoading(AccountRefresh request, bool signedIn)
            => new AccountLicensesApplyContext { signedIn = signedIn, settings = request.Settings, context = new AccountLicensesLoadContext { window = this, request = request } }.ShowLoading();

        private void ShowAccountLicenses(AccountRefresh request, List<PixyCloudAuth.AccountLicense> licenses)
            => new AccountLicensesApplyContext { signedIn = true, licenses = licenses, settings = request.Settings, context = new AccountLicensesLoadContext { window = this, request = request } }.ShowLicenses();

        private void ShowAccountLicensesError(AccountRefresh request)
            => new AccountLicensesLoadContext { window = this, request = request }.ShowLoadFailed();

        private void ShowUpgradeOffer(AccountRefresh request, LicenseService.UpgradeOffer offer)
            => new UpgradeOfferDisplay { window = this, request = request, offer = offer }.Apply();

        /// <summary>
        /// Fills the account card from one refresh's reads. The plan gates are set only from a
        /// readable balance on a real AI suite plan that has not lapsed; anything else leaves the
        /// account unpaid.
        /// </summary>
        private void ShowPixyAccount(AccountRefresh request, PixyCloudAuth.CloudProfile profile, PixyCloudAuth.PixelBalance balance,
                                     PixyCloudAuth.DeviceList devices, List<PixyCloudAuth.LicenseDevice> licenseDevices)
        {
            if (!Current(request)) return;
            if (profile != null)
            {
                string name = string.IsNullOrWhiteSpace(profile.CustomDisplayName) ? profile.DisplayName : profile.CustomDisplayName;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _tortabexAccountStatusText.Text = name;
                    SetHeaderTitle(name);
                }
                _tortabexAccountEmailText.Text = profile.Email ?? string.Empty;
                _tortabexAccountEmailText.Visibility = string.IsNullOrEmpty(profile.Email) || string.Equals(name, profile.Email, StringComparison.OrdinalIgnoreCase)
                    ? Visibility.Collapsed : Visibility.Visible;
                _tortabexEditNameButton.Visibility = Visibility.Visible;
            }
            else if (request.Profile.Issue != null)
            {
                _tortabexAccountEmailText.Text = request.Profile.Issue;
                _tortabexAccountEmailText.Visibility = Visibility.Visible;
            }

            bool paid = balance != null && !balance.Lapsed && IsRealAiSuitePlan(balance.Plan);
            _balanceKnown = balance != null;
            _pixyCurrentPlanSlug = paid ? balance.Plan : null;
            _pixyHasActiveSubscription = paid;
            _pixyHasToolkitIncluded = paid && PlanIncludesClassicTools(balance.Plan);

            if (balance != null && !balance.ConfirmedNoPlan)
            {
                int used = Math.Max(0, balance.Allowance - balance.Balance);
                double frac = balance.Allowance > 0 ? Math.Min(1, (double)used / balance.Allowance) : 0;
                _tortabexPixelHeadline.Text = $"{balance.Balance:N0} / {balance.Allowance:N0} pixels";
                _tortabexPixelPercent.Text = (used > 0 ? Math.Max(1, (int)Math.Round(frac * 100)) : 0) + "%";
                _tortabexPixelSubline.Text = balance.RenewsAt.HasValue ? "Renews " + balance.RenewsAt.Value.ToLocalTime().ToString("MMM d") : string.Empty;
                _tortabexBalanceTrack.Tag = frac;
                _tortabexBalanceTrack.SizeChanged -= OnBalanceTrackSizeChanged;
                _tortabexBalanceTrack.SizeChanged += OnBalanceTrackSizeChanged;
                _tortabexBalanceFill.Width = _tortabexBalanceTrack.ActualWidth * frac;
                _tortabexBalanceTrack.Visibility = Visibility.Visible;
            }
            else
            {
                _tortabexPixelSubline.Text = balance == null ? request.Balance.Issue ?? string.Empty : "No plan on this account.";
            }
            SetStatusPill(paid ? "Active" : "No plan", paid ? AiGreen : AiMuted, BrushFrom(paid ? "#E6F4EC" : CoPrimary));
            _tortabexStatusPill.Visibility = Visibility.Visible;
            _tortabexManageSubButton.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;
            _tortabexBuyPackButton.Visibility = _balanceKnown ? Visibility.Visible : Visibility.Collapsed;

            _pixyDeviceList.Children.Clear();
            var active = devices?.Devices.Where(d => string.Equals(d.Status, "active", StringComparison.OrdinalIgnoreCase)).ToList();
            if (active == null || active.Count == 0)
                _pixyDeviceList.Children.Add(EmptyStateText(devices == null ? request.Devices.Issue ?? AccountIdentity.AccountUnreadableIssue : "No devices yet."));
            else
                foreach (var device in active) _pixyDeviceList.Children.Add(BuildDeviceRow(device));

            _licenseDeviceList.Children.Clear();
            if (licenseDevices == null || licenseDevices.Count == 0)
                _licenseDeviceList.Children.Add(EmptyStateText(licenseDevices == null ? request.ClassicDevices.Issue ?? AccountIdentity.AccountUnreadableIssue : "No licensed devices."));
            else
                foreach (var device in licenseDevices) _licenseDeviceList.Children.Add(BuildLicenseDeviceRow(device));
        }

        /// <summary>
        /// Signed out: when the licence this device holds is linked to an account, show that
        /// account's e-mail so the user can finish setting it up.
        /// </summary>
        private async Task OfferLicenseEmailVerificationAsync(AccountRefresh request)
        {
            string key = LicenseService.GetActiveLicenseKeysForUpgradeTokenPriority().FirstOrDefault();
            PixyCloudAuth.LicenseAccount account = await PixyCloudAuth.ResolveLicenseAccountAsync(key);
            if (account == null || string.IsNullOrEmpty(account.Email)) return;
            await Dispatcher.InvokeAsync(() => new SignedInAccountDisplay { window = this, request = request, account = account }.Apply());
        }

        /// <summary>Releases a device's seat on the account, after the user confirms.</summary>
        private async Task PerformDeviceTransferAsync(int deviceId, AccountRefresh owner)
        {
            if (!Current(owner)) return;
            if (ModernMessageBox.Show("Release this device's seat on your account?", "Pixy", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes
                || !Current(owner)) return;
            var (ok, message) = await PixyCloudAuth.DeactivateDeviceAsync(owner.Settings, deviceId);
            if (!Current(owner)) return;
            ModernMessageBox.Show(message, "Pixy", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            if (ok) await RefreshAllAsync();
        }

        /// <summary>Opens the checkout for a plan card's slug, with the toolkit when its toggle is on.</summary>
        private void OpenUpgradeCheckout(bool isRenewal, string slug, bool toolkitOn)
        {
            PixyCloudAuth.PlanInfo plan = PixyCloudAuth.Plans.FirstOrDefault(p => string.Equals(p.Slug, slug, StringComparison.OrdinalIgnoreCase))
                ?? new PixyCloudAuth.PlanInfo { Slug = slug };
            new PlanCardState { window = this, plan = plan, toolkitOn = toolkitOn }.Checkout_Click(null, null);
        }

        /// <summary>Opens the upgrade offer's page, or the store when there is no offer.</summary>
        private void ShowUpgradeForPanel(string panelName)
            => new OpenLinkClick { url = _upgradeOffer?.Url ?? LicenseManagerConfig.StarterUrl }.OnClick(null, null);

        private Task StartInAppTrialAsync(decimal price) => StartInAppTrialAsync();

        private void ApplyBrandTheme()
        {
            if (_avatarLogo != null) _avatarLogo.Source = _rawBrandLogo;
        }

        private static ImageSource LoadTortabexIcon(string name)
        {
            try { return PixyAssets.LoadBitmap(Path.Combine(PixyAssets.Root, name)); }
            catch (Exception) { return null; }
        }

        // ---- Account licences.

        private FrameworkElement BuildAccountLicenseRow(PixyCloudAuth.AccountLicense lic)
        {
            var actions = new AccountLicenseRowActions { window = this, owner = _currentRefresh, lic = lic, maskedKey = MaskKey(lic.LicenseKey) };
            bool active = IsAccountLicenseActive(lic);

            var text = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = LicenseDisplayName(lic), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = AiNavy });
            text.Children.Add(new TextBlock { Text = LicenseSummary(lic) + " · " + DeviceCountText(lic.MaxDevices), FontSize = 10.5, Foreground = active ? AiMuted : AiAccent });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (active && !lic.ActiveOnThisDevice)
            {
                Button use = GhostButton("Use on this device", 28, 11);
                use.Click += actions.OnReinstateClick;
                buttons.Children.Add(use);
                buttons.Children.Add(Spacer(6));
            }
            Button remove = DangerButton(Tortabex.Localization.Strings.Remove, 28, 11);
            remove.Click += actions.OnRemoveClick;
            buttons.Children.Add(remove);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(text, 0);
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(text);
            grid.Children.Add(buttons);
            return new Border { BorderBrush = AiLine, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 8, 0, 8), Child = grid };
        }

        /// <summary>Active on the account and not past its expiry.</summary>
        private static bool IsAccountLicenseActive(PixyCloudAuth.AccountLicense lic)
            => lic != null && string.Equals(lic.Status, "active", StringComparison.OrdinalIgnoreCase) && !IsAccountLicenseExpired(lic);

        /// <summary>Already on this device, or a seat still free.</summary>
        private static bool IsUsableOnThisDevice(PixyCloudAuth.AccountLicense lic)
            => lic.ActiveOnThisDevice || lic.ActiveDevices < lic.MaxDevices;

        private static string LicenseDisplayName(PixyCloudAuth.AccountLicense lic)
            => (string.IsNullOrWhiteSpace(lic.Tool) ? "Pixy" : lic.Tool) + " " + MaskKey(lic.LicenseKey);

        private static string LicenseSummary(PixyCloudAuth.AccountLicense lic)
        {
            if (!lic.ExpiryDate.HasValue || lic.ExpiryDate.Value.Year > DateTime.UtcNow.Year + 50) return "lifetime";
            return (IsAccountLicenseExpired(lic) ? "expired " : "valid until ") + lic.ExpiryDate.Value.ToLocalTime().ToString("yyyy-MM-dd");
        }

        private static string DeviceCountText(int count) => count == 1 ? "1 device" : count + " devices";

        /// <summary>The licence client's activation calls, as the sign-in guidance names them.</summary>
        private static class LicenseActivation
        {
            public static string LastErrorMessage => LicenseService.LastErrorMessage;

            public static Task<bool> ActivateLicenseAsync(string licenseKey, string email) => LicenseService.ActivateAsync(licenseKey, email);

            public static bool IsMainLicense(string licenseKey) => LicenseService.IsActiveLicenseKey(licenseKey);

            /// <summary>The e-mails this device knows an account by: the signed-in one and the support ticket's.</summary>
            public static List<string> GetKnownEmails()
            {
                Settings settings = Settings.Load();
                return new[] { settings?.CloudEmail, settings?.SupportTicketEmail }
                    .Where(e => !string.IsNullOrWhiteSpace(e))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>The rest of the offer card's click state (cnm.OpenButton_Click).</summary>
        private sealed partial class cnm
        {
            public bool trialGate;
            public Button openBtn;
            public LicenseManagerWindow iwr;
            public string url;

            /// <summary>An offer without the trial gate just opens its page.</summary>
            internal void iws() => PixyCloudAuth.OpenInBrowser(url);
        }

        // ---- Small shared helpers.

        private static Brush BrushFrom(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        private static ComboBox MakeCombo((string Label, string Value)[] items)
        {
            // The items are the values themselves: the cards read SelectedItem as the price key.
            var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8) };
            foreach (var item in items) combo.Items.Add(item.Value);
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            PixyStyles.StyleComboBoxModern(combo, 30);
            return combo;
        }

        private static ControlTemplate SolidPillTemplate(Brush fill)
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            border.SetValue(Border.BackgroundProperty, fill);
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            template.VisualTree = border;
            return template;
        }

        /// <summary>True when the wheel's source sits inside the page; viewer is the nearest scroll viewer inside it.</summary>
        private static bool WheelBelongsToPage(DependencyObject origin, ScrollViewer page, out ScrollViewer viewer)
        {
            viewer = null;
            for (DependencyObject node = origin; node != null;
                 node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                if (ReferenceEquals(node, page)) return true;
                if (viewer == null && node is ScrollViewer inner) viewer = inner;
            }
            return false;
        }

        /// <summary>Whether the viewer can still scroll the way the wheel turns (positive delta is up).</summary>
        private static bool CanScrollFurther(ScrollViewer viewer, int delta)
            => viewer.ScrollableHeight > 0 && (delta > 0 ? viewer.VerticalOffset > 0 : viewer.VerticalOffset < viewer.ScrollableHeight);

        /// <summary>Three lines of 16 px per wheel notch (120 units).</summary>
        private static double WheelDistance(ScrollViewer page, int delta) => delta / 120.0 * 48;
    }
}
