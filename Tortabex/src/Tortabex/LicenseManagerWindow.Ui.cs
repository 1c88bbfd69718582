/*
 * Builds the visual parts of the license manager window in code and opens support, social,
 * dashboard, billing and checkout links. BuildAccountCard lays out the account card and stores its
 * controls in fields, which SetStatusPill and ShowSupportWindowAsync later read, so it must run
 * before either of them has any effect. Small static factories (Card, CardShadow, Eyebrow,
 * MiniTag, GhostButton, DangerButton, OutlineButton, BuildToggle) return new, unparented elements
 * on each call, so each result can be added to only one parent. Clicks that launch URLs hand them
 * to the shell and either ignore failures or show them in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DalvaLia.Core;

namespace Tortabex
{
    public partial class LicenseManagerWindow
    {
		// ===========================================================================
		// HELPERS
		// ===========================================================================

		// ---- Website Support ----------------------------------------------------------
		private System.Threading.Tasks.Task ShowSupportWindowAsync()
		{
			// The account readout holds either the signed-in identity or a placeholder prompt. It
			// is mapped back to English and trimmed, then compared with each placeholder key's
			// text. If the accountStatusText field is still null, the null-coalescing step turns
			// the result into an empty string before Trim.
			string email = (TortabexLocalizer.EnglishOf(_tortabexAccountStatusText) ?? "").Trim();
			// A placeholder is not an address, so any of the three prompts becomes an empty email.
			// The support dialog then opens with no address filled in, rather than showing a
			// prompt as the sender.
			if (email == TortabexLocalizer.T("cs.header.not-signed-in")
				|| email == TortabexLocalizer.T("cs.header.signed-out")
				|| email == TortabexLocalizer.T("cs.header.tap-sign-in"))
				email = "";
	
			// The dialog is shown synchronously, and the method then returns an already-completed
			// task. Callers that await it resume at once and do not wait for the dialog to close.
			SupportChatDialog.Show(this, email, _pixyCurrentPlanSlug);
			return System.Threading.Tasks.Task.CompletedTask;
		}

        // ===========================================================================
        // CENTER DIALOG — website footer links
        // ===========================================================================
        private FrameworkElement BuildSocialLinksBar()
        {
            // The white rounded frame is fixed at 50 high, which matches the height of each link
            // button inside it.
            Border wrapper = new Border
            {
                Background      = System.Windows.Media.Brushes.White,
                BorderBrush     = LicenseManagerWindow.AiLine,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Height          = 50
            };

            // A single-row UniformGrid gives every link the same width, so the six entries split
            // the bar evenly whatever their label lengths.
            System.Windows.Controls.Primitives.UniformGrid btnGrid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Rows                = 1,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment   = System.Windows.VerticalAlignment.Stretch
            };

            // Each entry pairs a localized label with a localized URL, so a language can change
            // both the wording and the target. The order of this array is the left-to-right order
            // of the buttons.
            var socials = new[]
            {
                new { Name = TortabexLocalizer.T("cs.soc.fb"), Url = TortabexLocalizer.T("cs.soc.fb.url") },
                new { Name = TortabexLocalizer.T("cs.soc.x"), Url = TortabexLocalizer.T("cs.soc.x.url") },
                new { Name = TortabexLocalizer.T("cs.soc.yt"), Url = TortabexLocalizer.T("cs.soc.yt.url") },
                new { Name = TortabexLocalizer.T("cs.soc.ig"), Url = TortabexLocalizer.T("cs.soc.ig.url") },
                new { Name = TortabexLocalizer.T("cs.soc.li"), Url = TortabexLocalizer.T("cs.soc.li.url") },
                new { Name = TortabexLocalizer.T("cs.soc.pi"), Url = TortabexLocalizer.T("cs.soc.pi.url") }
            };

            foreach (var social in socials)
            {
                // Style is cleared so that no implicit Button style applies to the link. The
                // template set below then fully decides how it looks.
                Button btn = new Button
                {
                    Content             = social.Name,
                    Height              = 50,
                    FontSize            = 13,
                    FontWeight          = FontWeights.SemiBold,
                    Foreground          = LicenseManagerWindow.AiNavy,
                    Background          = System.Windows.Media.Brushes.Transparent,
                    BorderThickness     = new Thickness(0),
                    Cursor              = System.Windows.Input.Cursors.Hand,
                    Style               = null
                };

                // A custom template replaces the default button chrome with a transparent Border
                // and a centered ContentPresenter. The Border is named "Bd" so that the hover
                // trigger can target it.
                ControlTemplate template = new ControlTemplate(typeof(Button));
                FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
                border.Name = "Bd";
                border.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                border.SetValue(Border.BorderThicknessProperty, new Thickness(0));
                FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
                content.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                content.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                border.AppendChild(content);
                template.VisualTree = border;

                // While the pointer is over the button, the "Bd" background switches to a light
                // grey fill. When the pointer leaves, the trigger stops applying and the
                // background returns to transparent.
                Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                hover.Setters.Add(new Setter(Border.BackgroundProperty,
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 242, 245)), "Bd"));
                template.Triggers.Add(hover);

                btn.Template = template;

                // Each button's handler reads the URL copied from its own entry, so every link
                // opens its own address.
                string capturedUrl = social.Url;
                btn.Click += (s, e) =>
                {
                    try
                    {
                        // With UseShellExecute set, the URL goes to the system's default handler,
                        // normally the browser. Any exception is swallowed, so a failed launch
                        // does nothing visible.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = capturedUrl,
                            UseShellExecute = true
                        });
                    }
                    catch { }
                };

                btnGrid.Children.Add(btn);
            }

            wrapper.Child = btnGrid;
            return wrapper;
		}

		/// <summary>
		/// The content is wrapped in the standard rounded surface card with padding and a soft
		/// shadow. When margin is null, the card gets 14 units of space below it and none on the
		/// other sides.
		/// </summary>
		private Border Card(FrameworkElement content, Thickness? margin = null)
		{
			return new Border
			{
				Background      = LicenseManagerWindow.AiSurface,
				BorderBrush     = LicenseManagerWindow.AiLine,
				BorderThickness = new Thickness(1),
				CornerRadius    = new CornerRadius(14),
				Padding         = new Thickness(20),
				Margin          = margin ?? new Thickness(0, 0, 0, 14),
				Effect          = CardShadow(),
				Child           = content
			};
		}

        /// <summary>
        /// A new effect is built on every call, so no two cards share an effect instance. Direction
        /// 270 with depth 4 puts the faint 6% shadow just below the card.
        /// </summary>
        private static DropShadowEffect CardShadow()
        {
            return new DropShadowEffect
            {
                Color       = (Color)ColorConverter.ConvertFromString("#0B1220"),
                Direction   = 270,
                ShadowDepth = 4,
                BlurRadius  = 22,
                Opacity     = 0.06
            };
        }

        /// <summary>
        /// Small muted section label, upper-cased with the invariant culture so the result does not
        /// depend on the user's locale. The text must not be null, because ToUpperInvariant is
        /// called on it directly. topMargin only sets the space above; the 10 units below are
        /// fixed.
        /// </summary>
        private static TextBlock Eyebrow(string text, double topMargin = 0)
        {
            return new TextBlock
            {
                Text       = text.ToUpperInvariant(),
                FontSize   = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = LicenseManagerWindow.AiMuted,
                Margin     = new Thickness(2, topMargin, 0, 10)
            };
        }

        /// <summary>
        /// Small grey chip with a navy label. The right and bottom margins of 5 leave space between
        /// chips placed side by side or wrapped onto new lines.
        /// </summary>
        private static Border MiniTag(string label)
        {
            return new Border
            {
                Background      = BrushFrom("#F5F5F7"),
                BorderBrush     = LicenseManagerWindow.AiLine,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(7, 2, 7, 2),
                Margin          = new Thickness(0, 0, 5, 5),
                Child           = new TextBlock
                {
                    Text       = label,
                    FontSize   = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = LicenseManagerWindow.AiNavy
                }
            };
        }

		/// <summary>
		/// Neutral variant: navy text with a light grey hover fill.
		/// </summary>
		private static Button GhostButton(string label, double height = 32, double fontSize = 12)
			=> OutlineButton(label, height, fontSize, LicenseManagerWindow.AiNavy, BrushFrom("#F5F5F7"));

		/// <summary>
		/// Warning variant: accent-coloured text with a pale red hover fill. Apart from that it is
		/// built exactly like GhostButton.
		/// </summary>
		private static Button DangerButton(string label, double height = 32, double fontSize = 12)
			=> OutlineButton(label, height, fontSize, LicenseManagerWindow.AiAccent, BrushFrom("#FDECEC"));

		/// <summary>
		/// Shared builder for both outline buttons. It replaces the button's template with a
		/// rounded, bordered surface whose only visual change is the background on hover.
		/// </summary>
		private static Button OutlineButton(string label, double height,
                                            double fontSize,
                                            Brush textBrush, Brush hoverFill)
        {
            var button = new Button
            {
                Content         = label,
                Height          = height,
                FontSize        = fontSize,
                FontWeight      = FontWeights.SemiBold,
                Foreground      = textBrush,
                Cursor          = Cursors.Hand,
				Padding         = new Thickness(15, 0, 15, 0)
			};

			var template = new ControlTemplate(typeof(Button));
			var border   = new FrameworkElementFactory(typeof(Border));
			border.Name = "Bd";
			border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
			border.SetValue(Border.BackgroundProperty,   LicenseManagerWindow.AiSurface);
			border.SetValue(Border.BorderBrushProperty,  LicenseManagerWindow.AiLine);
			border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
			// The template binds its Border padding to the button's own Padding. This way the
			// 15-unit side padding set above, or any later change to Padding, still reaches the
			// content.
			border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
			var content = new FrameworkElementFactory(typeof(ContentPresenter));
			content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
			content.SetValue(ContentPresenter.VerticalAlignmentProperty,   VerticalAlignment.Center);
			border.AppendChild(content);
			template.VisualTree = border;

			// Only the "Bd" background reacts to hover, taking the caller's hoverFill. The text
			// colour and border stay the same.
			var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
			hover.Setters.Add(new Setter(Border.BackgroundProperty, hoverFill, "Bd"));
			template.Triggers.Add(hover);

			button.Template = template;
			return button;
		}

        // Small pill switch.
        // `initial` is the starting state; `onChanged` is fired on toggle and the
        // track Border is returned so the caller can Add() it directly.
        private static Border BuildToggle(bool initial, Action<bool> onChanged)
        {
            // state lives in the closure of the click handler below, so each toggle keeps its own
            // on/off value. No field or outside code can read it, apart from what onChanged
            // reports.
            bool state       = initial;
            Brush offBg      = BrushFrom("#E3E6EC");

            var knob = new Border
            {
                Width               = 16,
                Height              = 16,
                CornerRadius        = new CornerRadius(8),
                Background          = System.Windows.Media.Brushes.White,
                VerticalAlignment   = VerticalAlignment.Center,
                HorizontalAlignment = state ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin              = new Thickness(2, 0, 2, 0)
            };
            // The track is 34 wide and the knob is 16 with 2 units of margin on each side.
            // Aligning the knob left or right is enough to move it to the off or on end.
            var track = new Border
            {
                Width           = 34,
                Height          = 20,
                CornerRadius    = new CornerRadius(10),
                Background      = state ? LicenseManagerWindow.AiNavy : offBg,
                Cursor          = Cursors.Hand,
                Child           = knob
            };
            // Each click flips state, recolours the track and moves the knob, and only after that
            // reports the new value. The starting value is never sent through onChanged, and
            // onChanged may be null.
            track.MouseLeftButtonUp += (s, e) =>
            {
                state         = !state;
                track.Background = state ? LicenseManagerWindow.AiNavy : offBg;
                knob.HorizontalAlignment = state
                    ? HorizontalAlignment.Right
                    : HorizontalAlignment.Left;
                onChanged?.Invoke(state);
            };
            return track;
        }

        // Sets the big headline - the user's name, stripped of any email domain.
		private void SetHeaderTitle(string accountName)
		{
			// A null name is treated as empty. The headline keeps only the text before the first
			// '@'. For example, "ana@host" shows "ana".
			string value = (accountName ?? string.Empty).Trim();
			int at = value.IndexOf('@');
			// at > 0 requires at least one character before the '@'. A value like "@host" has at
			// == 0, so it is kept whole instead of becoming empty.
			string head = at > 0 ? value.Substring(0, at) : value;

			// An empty head, which only happens when the value is empty, falls back to the generic
			// cloud headline.
			_headerTitle.Text = string.IsNullOrEmpty(head)
				? TortabexLocalizer.T("cs.header.cloud")
				: head;

			// The window title uses the full trimmed value, domain included. Only an empty value
			// selects the plain title.
			Title = string.IsNullOrEmpty(value)
				? TortabexLocalizer.T("cs.window.title")
				: TortabexLocalizer.T("cs.window.title.user", value);
		}

		// ---- Account card ------------------------------------------------------------

		private void SetStatusPill(string text, Brush textColor, Brush tint)
		{
			// The pill and its text are created in BuildAccountCard. Until that has run, this call
			// silently does nothing.
			if (_tortabexStatusPillText == null || _tortabexStatusPill == null) return;
			_tortabexStatusPillText.Text       = text;
			_tortabexStatusPillText.Foreground = textColor;
			_tortabexStatusPill.Background     = tint;
		}

        // Opens the cloud dashboard in the default browser.
        private static void OpenTortabexCloudDashboard()
        {
            // The portal URL comes from the localizer. If launching it fails, the exception text
            // is added to a localized warning instead of escaping the click handler.
            try
            {
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = TortabexLocalizer.T("cs.url.tortabex.portal"),
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
				ModernMessageBox.Show(TortabexLocalizer.T("cs.err.open-dashboard") + ex.Message,
                    TortabexLocalizer.T("cs.err.cloud-title"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

		private Border BuildAccountCard()
		{
			// Leading brand mark — the logo when one loads, otherwise a letter placeholder.
			_tortabexAvatarText = new TextBlock
			{
				Text              = TortabexLocalizer.T("cs.header.initial.cloud"),
				FontSize          = 16,
				FontWeight        = FontWeights.Bold,
				Foreground        = System.Windows.Media.Brushes.White,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment   = VerticalAlignment.Center
			};

			// The logo is loaded only once and cached in _rawBrandLogo. Building the card again
			// reuses it instead of reloading the icon.
			if (_rawBrandLogo == null) _rawBrandLogo = LoadTortabexIcon("icon.png");
			if (_rawBrandLogo != null)
			{
				// The Image is created without a Source here. Its presence is what chooses the
				// logo layout over the letter placeholder below.
				_avatarLogo = new Image
				{
					Stretch = Stretch.Uniform,
					Margin  = new Thickness(7)
				};
			}

			// The avatar tile shows the logo with a 1-unit border when one loaded. Otherwise it
			// shows the white letter on navy with no border.
			System.Windows.UIElement avatarVisual = new Border
			{
				Width  = 46, Height = 46,
				CornerRadius    = new CornerRadius(14),
				Background      = LicenseManagerWindow.AiNavy,
				BorderBrush     = LicenseManagerWindow.AiLine,
				BorderThickness = new Thickness(_avatarLogo != null ? 1.0 : 0.0),
				Child           = _avatarLogo == null ? (System.Windows.UIElement)_tortabexAvatarText : _avatarLogo,
				VerticalAlignment = VerticalAlignment.Top,
				Margin            = new Thickness(0, 0, 14, 0)
			};
			// _avatarBorder is assigned only in the logo case, and only before ApplyBrandTheme is
			// called, so that call can already see it.
			if (_avatarLogo != null) _avatarBorder = (Border)avatarVisual;
			ApplyBrandTheme();
      
			
			// The cast always succeeds, because avatarVisual was just created as a Border.
			Border avatar = (Border)avatarVisual;
			avatar.Cursor  = Cursors.Hand;
			avatar.ToolTip = TortabexLocalizer.T("cs.dashboard.tooltip");
		   
            // Clicking either the avatar or the status line opens the same dashboard link.
            avatar.MouseLeftButtonUp += (_, __) => OpenTortabexCloudDashboard();

			// Primary line doubles as the "signed in as …" readout and a link
			// to the dashboard.
			_tortabexAccountStatusText = new TextBlock
			{
				Text                = TortabexLocalizer.T("cs.header.not-signed-in"),
				FontSize            = 14,
				FontWeight          = FontWeights.SemiBold,
				Foreground          = LicenseManagerWindow.AiNavy,
				TextWrapping        = TextWrapping.Wrap,
				VerticalAlignment   = VerticalAlignment.Center,
				Cursor              = Cursors.Hand,
				ToolTip             = TortabexLocalizer.T("cs.dashboard.tooltip")
			};
			// ShowSupportWindowAsync later reads this text to find the email, which is why the
			// placeholder text set above must match one of the prompt keys it checks.
			_tortabexAccountStatusText.MouseLeftButtonUp += (_, __) => OpenTortabexCloudDashboard();

			// Status badge, collapsed by default.
			_tortabexStatusPillText = new TextBlock
			{
				FontSize   = 10.5,
				FontWeight = FontWeights.Bold,
				Foreground = System.Windows.Media.Brushes.White
			};
			// The pill starts collapsed with a muted background. SetStatusPill changes only its
			// text and colours, not its visibility.
			_tortabexStatusPill = new Border
			{
				CornerRadius      = new CornerRadius(9),
				Padding           = new Thickness(8, 2, 8, 2),
				Margin            = new Thickness(8, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Center,
				Background        = LicenseManagerWindow.AiMuted,
				Visibility        = Visibility.Collapsed,
				Child             = _tortabexStatusPillText
			};

			// Edit name link, collapsed by default.
			_tortabexEditNameButton = new Button
			{
				Content             = TortabexLocalizer.T("cs.actions.edit-name"),
				FontSize            = 12,
				Padding             = new Thickness(4, 0, 4, 1),
				Margin              = new Thickness(6, 0, 0, 0),
				VerticalAlignment   = VerticalAlignment.Center,
				Background          = System.Windows.Media.Brushes.Transparent,
				BorderThickness     = new Thickness(0),
				Foreground          = LicenseManagerWindow.AiMuted,
				Cursor              = Cursors.Hand,
				ToolTip             = TortabexLocalizer.T("cs.actions.edit-name.tooltip"),
				Visibility          = Visibility.Collapsed
			};

            // The secondary line below the name also starts collapsed.
            _tortabexAccountEmailText = new TextBlock
            {
                FontSize   = 11,
                Foreground = LicenseManagerWindow.AiMuted,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };

            // Name, edit link and pill share one horizontal row. The identity column stacks that
            // row above the email line.
            var nameRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameRow.Children.Add(_tortabexAccountStatusText);
            nameRow.Children.Add(_tortabexEditNameButton);
            nameRow.Children.Add(_tortabexStatusPill);

            var identity = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center
            };
            identity.Children.Add(nameRow);
            identity.Children.Add(_tortabexAccountEmailText);

            // The button is pinned to the right. With the three-column grid below, the identity
            // column takes whatever width is left between the avatar and this button.
            var manageBtn = GhostButton(TortabexLocalizer.T("cs.btn.manage"), height: 30, fontSize: 11.5);
            manageBtn.MinWidth            = 128;
            manageBtn.VerticalAlignment   = VerticalAlignment.Center;
            manageBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            manageBtn.ToolTip             = TortabexLocalizer.T("cs.btn.manage.tooltip");
            // This opens the same portal URL as the avatar link. On failure it shows an error box,
            // where the avatar link shows a warning.
            manageBtn.Click += (_, __) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
						FileName = TortabexLocalizer.T("cs.url.tortabex.portal"),
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
					ModernMessageBox.Show(TortabexLocalizer.T("cs.err.open-license") + ex.Message,
						TortabexLocalizer.T("cs.err.title"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            // Columns: avatar at its natural width, identity stretching, manage button at its
            // natural width.
            var col0 = new Grid();
            col0.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            col0.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            col0.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(avatar,  0);
            Grid.SetColumn(identity, 1);
            Grid.SetColumn(manageBtn, 2);
            col0.Children.Add(avatar);
            col0.Children.Add(identity);
            col0.Children.Add(manageBtn);
            col0.Margin = new Thickness(0, 0, 0, 14);

            _tortabexPixelHeadline = new TextBlock
            {
                FontSize   = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = LicenseManagerWindow.AiNavy,
                Margin     = new Thickness(0, 0, 0, 2)
            };
            _tortabexPixelSubline = new TextBlock
            {
                FontSize     = 11,
                Foreground   = LicenseManagerWindow.AiMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 6, 0, 6)
            };

            // Track + fill - fill sidesteps WPF's ProgressBar Foreground-resets-on-change quirk.
            _tortabexBalanceFill = new Border
            {
                CornerRadius        = new CornerRadius(4),
                Background          = LicenseManagerWindow.AiAccent,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width               = 0
            };
            _tortabexBalanceTrack = new Border
            {
                Height          = 8,
                CornerRadius    = new CornerRadius(4),
                Background      = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0xF1, 0xF6)),
                Child           = _tortabexBalanceFill,
                Visibility      = Visibility.Collapsed
            };
            _tortabexPixelPercent = new TextBlock
            {
                FontSize   = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = LicenseManagerWindow.AiMuted,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Center,
                Margin     = new Thickness(8, 0, 0, 2)
            };

            // The headline takes the remaining width, and the percent text sits at its natural
            // size on the right.
            var balanceInfo = new Grid();
            balanceInfo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            balanceInfo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_tortabexPixelHeadline, 0);
            Grid.SetColumn(_tortabexPixelPercent, 1);
            balanceInfo.Children.Add(_tortabexPixelHeadline);
            balanceInfo.Children.Add(_tortabexPixelPercent);

            var balanceBlock = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Margin = new Thickness(0, 0, 0, 14)
            };
            balanceBlock.Children.Add(balanceInfo);
            balanceBlock.Children.Add(_tortabexBalanceTrack);
            balanceBlock.Children.Add(_tortabexPixelSubline);

            _tortabexSignInButton = TortabexStyles.CreateStyledButton(TortabexLocalizer.T("cs.btn.signin"), false, height: 32, fontSize: 12);
            _tortabexSignInButton.MinWidth = 100;
            // The handler awaits SignInToCloud with false.
            _tortabexSignInButton.Click += async (_, __) => await SignInToCloud(false);

            _tortabexSwitchButton = GhostButton(TortabexLocalizer.T("cs.btn.switch"), height: 32, fontSize: 12);
            _tortabexSwitchButton.MinWidth = 128;
            // Switching clears the local session and shows the loading state first, then awaits a
            // new sign-in. That order means a new account is chosen starting from a signed-out
            // state.
            _tortabexSwitchButton.Click += async (_, __) =>
            {
                TortabexCloudAuth.SignOut();
                ShowPixyAccountLoading(_currentRefresh, false);
                await SignInToCloud(false);
            };

            // Sign out is an action of its own, not a switch alias - a user wanting a
            // clean exit shouldn't land in an account switcher.
            _tortabexSignOutButton = GhostButton(TortabexLocalizer.T("cs.btn.signout"), height: 32, fontSize: 12);
            _tortabexSignOutButton.Click += async (_, __) =>
            {
                // Plain confirmation — signing out is one click to reverse by signing back in.
                if (!ModernMessageBox.Confirm(
                        TortabexLocalizer.T("cs.signout.confirm.body"),
                        TortabexLocalizer.T("cs.signout.confirm.title"))) return;

                // Errors from the server-side sign-out are ignored. The local SignOut and the
                // loading view that follow always run, even if the server cannot be reached.
                try { await TortabexCloudAuth.TrySignOutServerSideAsync(); } catch { }
                TortabexCloudAuth.SignOut();
                ShowPixyAccountLoading(_currentRefresh, false);
            };

			_tortabexRefreshButton = GhostButton(TortabexLocalizer.T("cs.btn.refresh"), height: 32, fontSize: 12);
			_tortabexRefreshButton.MinWidth = 84;
			_tortabexRefreshButton.Click += async (_, __) => await RefreshAllAsync();

			_tortabexVerifyEmailButton = TortabexStyles.CreateStyledButton(TortabexLocalizer.T("cs.btn.verify-email"), false, 32, 12);
			_tortabexVerifyEmailButton.MinWidth = 120;
			_tortabexVerifyEmailButton.Visibility = Visibility.Collapsed; // shown when email is unconfirmed
			_tortabexVerifyEmailButton.Click += async (_, __) =>
			{
				// The email is reported as confirmed only when the current refresh says
				// EmailVerified is true. Both false and null go on to the resend prompt.
				if (Current(_currentRefresh) && _currentRefresh.EmailVerified == true)
				{
					ModernMessageBox.Show(TortabexLocalizer.T("cs.msg.email-confirmed"), TortabexLocalizer.T("cs.msg.email-confirmed.title"),
						MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}

				// The prompt shows _tortabexVerifyEmailAddress if it is set, and otherwise the
				// email from the current refresh.
				var confirm = ModernMessageBox.Ask(
				        TortabexLocalizer.T("cs.verify-email.body", _tortabexVerifyEmailAddress ?? _currentRefresh?.Email),
				        TortabexLocalizer.T("cs.verify-email.title"));
				if (!confirm) return;

				// The resend call returns an (ok, message) pair. The message is shown either way,
				// and ok only picks the information or warning icon.
				var (ok, message) = await TortabexCloudAuth.TryResendVerificationAsync(_tortabexVerifyEmailAddress);
				ModernMessageBox.Show(
				        message, TortabexLocalizer.T("cs.accounts.title"),
				        MessageBoxButton.OK,
				        ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
			};

            _tortabexBuyPackButton = GhostButton(TortabexLocalizer.T("cs.btn.buy-pack"), height: 32, fontSize: 12);
            _tortabexBuyPackButton.MinWidth = 120;
            _tortabexBuyPackButton.Visibility = Visibility.Collapsed;
            _tortabexBuyPackButton.ToolTip = TortabexLocalizer.T("cs.buy-pack.tooltip");
            _tortabexBuyPackButton.Click += (_, __) =>
            {
                try
                {
                    // The click does nothing until offers are ready and the refresh result is
                    // current. Only then is the checkout opened with a fixed product identifier
                    // and the cloud email from the current settings.
                    if (!OffersReady || !Current(_currentRefresh)) return;
                    var cfg = _currentRefresh.Settings;
                    TortabexCloudAuth.OpenCheckout(
                            "<topup-product-id>",
                            cfg.CloudEmail);
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show(
                            TortabexLocalizer.T("cs.err.buy-pack") + ex.Message,
                            TortabexLocalizer.T("cs.err.purchase-title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                }
            };

            _tortabexManageSubButton = GhostButton(TortabexLocalizer.T("cs.btn.manage-billing"), height: 32, fontSize: 12);
            _tortabexManageSubButton.MinWidth = 150;
            _tortabexManageSubButton.Visibility = Visibility.Collapsed;
            _tortabexManageSubButton.ToolTip = TortabexLocalizer.T("cs.manage-billing.tooltip");
            // This opens the localized billing URL in the default browser. If that fails, a
            // warning titled with the button's own label is shown.
            _tortabexManageSubButton.Click += (_, __) =>
            {
                try
                {
					System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
						FileName = TortabexLocalizer.T("cs.url.tortabex.billing"),
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
					ModernMessageBox.Show(TortabexLocalizer.T("cs.err.open-dashboard") + ex.Message,
						TortabexLocalizer.T("cs.btn.manage-billing"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };

            // Buttons sit in this fixed order with an 8-unit spacer after each one except the
            // last.
            var actionsRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };
            actionsRow.Children.Add(_tortabexVerifyEmailButton);
            actionsRow.Children.Add(Spacer(8));
            actionsRow.Children.Add(_tortabexSignInButton);
            actionsRow.Children.Add(Spacer(8));
            actionsRow.Children.Add(_tortabexManageSubButton);
            actionsRow.Children.Add(Spacer(8));
            actionsRow.Children.Add(_tortabexBuyPackButton);
            actionsRow.Children.Add(Spacer(8));
			actionsRow.Children.Add(_tortabexSwitchButton);
            actionsRow.Children.Add(Spacer(8));
            actionsRow.Children.Add(_tortabexSignOutButton);
            actionsRow.Children.Add(Spacer(8));
            actionsRow.Children.Add(_tortabexRefreshButton);

            // The card stacks, from top to bottom, the identity row, the balance block and the
            // actions row, and is returned inside the standard card frame with its default bottom
            // margin.
            var inner = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            inner.Children.Add(col0);
            inner.Children.Add(balanceBlock);
            inner.Children.Add(actionsRow);

            return Card(inner);
        }
    }
}
