/*
 * Builds the purchase side of a WPF license manager window: a "Get started" card with a one-off
 * offer, and a plans card that holds subscription tier cards and fixed-price package cards. Each
 * card is built once and stored in fields. The rebuild methods later clear and refill those
 * panels, and they leave them empty until OffersReady is true. Once the plans card exists, every
 * path through UpdatePlansCardVisibility finishes by calling UpdateGetStartedCardVisibility, which
 * rebuilds the offers before choosing visibility. Activation buttons lead to StartInAppTrialAsync,
 * which loads a trial catalog for this OS and architecture, lets the user choose, installs, and
 * reconciles the saved license flag with the resulting expiry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalvaLia.Core;
using static DalvaLia.Core.PixyCloudAuth;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfCursors = System.Windows.Input.Cursors;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfFontWeights = System.Windows.FontWeights;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfMessageBox = System.Windows.MessageBox;
using WpfBorder = System.Windows.Controls.Border;
using WpfWrapPanel = System.Windows.Controls.WrapPanel;
using WpfPanel = System.Windows.Controls.Panel;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfUniformGrid = System.Windows.Controls.Primitives.UniformGrid;
using WpfBrushes = System.Windows.Media.Brushes;

namespace Tortabex;

public partial class LicenseManagerWindow : Window
{
    /// <summary>
    /// Builds the slim "Get started" card. Built once; the card's
    /// visibility is recomputed on every membership refresh
    /// (UpdateGetStartedCardVisibility).
    /// </summary>
    private WpfBorder BuildGetStartedCard()
    {
        // The panel field must exist before RebuildGetStartedCards runs, because that method
        // returns without doing anything while the panel is null.
        _pixyGetStartedPanel = new WpfWrapPanel { Orientation = WpfOrientation.Horizontal };
        RebuildGetStartedCards();

        WpfStackPanel stack = new() { Orientation = WpfOrientation.Vertical };
        stack.Children.Add(Eyebrow("GET STARTED — PIXY TOOLS", 0));
        stack.Children.Add(_pixyGetStartedPanel);

        _pixyGetStartedCard = Card(stack);
        // The card starts hidden; only UpdateGetStartedCardVisibility ever makes it visible.
        _pixyGetStartedCard.Visibility = System.Windows.Visibility.Collapsed;
        return _pixyGetStartedCard;
    }

    /// <summary>
    /// Refills the offer panel with zero or one offer card. An empty panel is the signal
    /// UpdateGetStartedCardVisibility uses to hide the whole card.
    /// </summary>
    private void RebuildGetStartedCards()
    {
        if (_pixyGetStartedPanel == null) return;
        _pixyGetStartedPanel.Children.Clear();
        // Clearing happens before the readiness check, so a panel that held cards is emptied when
        // OffersReady turns false.
        if (!OffersReady) return;

        // Offered until the account has used a trial.
        if (!AuthSession.HasUsedTrial
            && !(_accountLicenses != null && _accountLicenses.Any(l => l.IsTrial)))
        {
            // With trialGate set, a signed-out user who clicks this card gets a sign-in prompt
            // instead of the url.
            _pixyGetStartedPanel.Children.Add(BuildOfferCard(
                title: "Switch to Pro",
                price: "$30", priceSuffix: "/ month · cancel anytime",
                description: "Keep everything you have. Unlocks 30 tools in the Pro model — opens as its own file, nothing gets overwritten.",
                buttonLabel: "Switch to Pro for $30 / mo →",
                url: LicenseManagerConfig.StarterUrl,
                trialGate: true));
        }
    }

    /// <summary>
    /// Shows the "Get started" card only while at least one of its offers is
    /// still actionable and the user does not already hold an active
    /// Toolkit/Classic license. Called from the membership refresh.
    /// </summary>
    private void UpdateGetStartedCardVisibility()
    {
        // Does nothing until BuildGetStartedCard has run.
        if (_pixyGetStartedCard == null) return;
        if (!OffersReady)
        {
            _pixyGetStartedCard.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        // Either kind of active license hides the card, even when an offer is available.
        bool toolkitActive = AuthSession.HasToolkit;
        bool classicActive = _accountLicenses != null
            && _accountLicenses.Any(IsAccountLicenseActive);

        // Rebuilding before counting makes the count reflect the current trial state. For example,
        // once _accountLicenses contains a trial license, no offer is added, the count is 0 and
        // the card collapses.
        RebuildGetStartedCards();
        bool hasActionableCard = _pixyGetStartedPanel != null
            && _pixyGetStartedPanel.Children.Count > 0;

        // Visible only when all three hold: no toolkit, no active account license, and at least
        // one offer card.
        _pixyGetStartedCard.Visibility = !toolkitActive && !classicActive && hasActionableCard
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a fixed-width package card whose price follows two dropdowns. prices is keyed first
    /// by the selected billing string and then by the selected tier string.
    /// </summary>
    private FrameworkElement BuildPackageCard(
        string name,
        string[] toolTags,
        (string Label, string Value)[] billings,
        (string Label, string Value)[] tiers,
        Dictionary<string, Dictionary<string, (string PlanSlug, decimal Price)>> prices)
    {
        // Local factory for the small caption above each dropdown.
        WpfTextBlock MiniLabel(string t) => new()
        {
            Text = t, FontSize = 10.5, FontWeight = WpfFontWeights.SemiBold,
            Foreground = AiMuted, Margin = new Thickness(0, 0, 0, 2)
        };

        WpfTextBlock name2 = new()
        {
            Text = name, FontSize = 13.5, FontWeight = WpfFontWeights.Bold,
            Foreground = AiNavy
        };
        WpfTextBlock priceTb = new()
        {
            FontSize = 24, FontWeight = WpfFontWeights.Bold, Foreground = AiNavy,
            Margin = new Thickness(0, 3, 0, 10)
        };
        // Update uses each combo's SelectedItem, cast to string, as a dictionary key. The keys in
        // prices must match those strings exactly: a missing key throws KeyNotFoundException, and
        // a null selection throws ArgumentNullException.
        ComboBox billingCombo = MakeCombo(billings);
        ComboBox tierCombo = MakeCombo(tiers);

        // Recomputes the headline from both selections. For example, billing T.DedicatedGpu with
        // tier "golden" in the default prices gives 95, shown as "$95 / mo".
        void Update()
        {
            decimal price = prices[billingCombo.SelectedItem as string]
                [tierCombo.SelectedItem as string].Price;
            priceTb.Text = $"${price} / mo";
        }

        billingCombo.SelectionChanged += (_, _) => Update();
        tierCombo.SelectionChanged += (_, _) => Update();
        // Runs once up front so the price text is set before either dropdown fires
        // SelectionChanged.
        Update();

        WpfStackPanel stack = new WpfStackPanel { Orientation = WpfOrientation.Vertical };
        stack.Children.Add(name2);
        stack.Children.Add(priceTb);
        // A single billing option carries no information; only show the
        // dropdown (and its label) when there's an actual choice to make.
        if (billings.Length > 1)
        {
            stack.Children.Add(MiniLabel(T.LicBillingLabel));
            stack.Children.Add(billingCombo);
        }
        stack.Children.Add(MiniLabel(T.LicExtractTierLabel));
        stack.Children.Add(tierCombo);
        // Tags are optional; a null or empty array adds no tag row.
        if (toolTags != null && toolTags.Length > 0)
        {
            WpfWrapPanel tags = new() { Margin = new Thickness(0, 4, 0, 0) };
            foreach (string t in toolTags) tags.Children.Add(MiniTag(t));
            stack.Children.Add(tags);
        }

        WpfButton activate = PixyStyles.CreateStyledButton(T.LicActivateBuy,
            false, height: 32, fontSize: 12);
        activate.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        activate.Margin = new Thickness(0, 12, 0, 0);
        // The price is read when the button is clicked, not when the card is built, so it follows
        // the current dropdown choices.
        activate.Click += async (_, _) =>
        {
            decimal price = prices[billingCombo.SelectedItem as string]
                [tierCombo.SelectedItem as string].Price;
            await StartInAppTrialAsync(price);
        };

        // The button is added first and docked to the bottom. The stack, as the last child with
        // LastChildFill, takes the space above it, so the button stays at the card's foot whatever
        // the text height.
        System.Windows.Controls.DockPanel actionRow = new() { LastChildFill = true };
        System.Windows.Controls.DockPanel.SetDock(activate, System.Windows.Controls.Dock.Bottom);
        actionRow.Children.Add(activate);
        actionRow.Children.Add(stack);

        return new WpfBorder
        {
            Width = 184,
            Background = WpfBrushes.White,
            BorderBrush = AiLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 12, 12),
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            Child = actionRow
        };
    }

    /// <summary>
    /// Builds an offer card. Its button either prompts for sign-in, starts the in-app trial, or
    /// opens url in the browser, depending on trialGate, sign-in state and title.
    /// </summary>
    private WpfBorder BuildOfferCard(
        string title,
        string price,
        string priceSuffix,
        string description,
        string buttonLabel,
        string url,
        bool trialGate = false,
        string[] toolTags = null,
        bool secondaryButton = false)
    {
        WpfTextBlock title2 = new()
        {
            Text = title, FontSize = 13.5, FontWeight = WpfFontWeights.Bold,
            Foreground = AiNavy
        };
        WpfTextBlock price2 = new()
        {
            FontSize = 20, FontWeight = WpfFontWeights.Bold, Foreground = AiNavy,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // The price line is made of runs: the main price, then an optional smaller suffix joined
        // with T.MidDot, then T.LicCharged, which is appended in every case.
        price2.Inlines.Add(new System.Windows.Documents.Run(price));
        if (!string.IsNullOrEmpty(priceSuffix))
        {
            price2.Inlines.Add(
                new System.Windows.Documents.Run(T.MidDot + priceSuffix)
                {
                    FontSize = 11,
                    FontWeight = WpfFontWeights.Normal,
                    Foreground = AiMuted
                });
        }
        price2.Inlines.Add(new System.Windows.Documents.Run(T.LicCharged)
        {
            FontSize = 9.5,
            FontWeight = WpfFontWeights.Normal,
            Foreground = AiMuted
        });
        // MinHeight 44 keeps untagged cards' descriptions a similar height; the tagged branch
        // below resets it to 0.
        WpfTextBlock desc = new()
        {
            Text = description, FontSize = 11.5, Foreground = AiMuted,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12),
            MinHeight = 44
        };
        // secondaryButton picks the ghost style; otherwise the shared styled button is used.
        WpfButton openBtn = secondaryButton
            ? GhostButton(buttonLabel, 32, 12)
            : PixyStyles.CreateStyledButton(buttonLabel, false, height: 32, fontSize: 12);
        openBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        // The sign-in check comes before the trial check, so a trial can never start while signed
        // out.
        openBtn.Click += async (_, _) =>
        {
            // The in-app trial activation needs a signed-in account.
            if (trialGate && !AuthSession.LoggedIn)
            {
                WpfMessageBox.Show(
                    T.Login18,
                    T.Pixy + T.Dash + T.Trial,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // The result is discarded, so the handler returns without waiting on sign-in, and
                // any exception thrown by the call itself is swallowed. The user has to click
                // again after signing in.
                try { _ = SignInToCloud(false); } catch { }
                return;
            }

            // Free 14-day trial -> activate instantly inside the add-on.
            if (trialGate && title == T.Trial)
            {
                await StartInAppTrialAsync();
                return;
            }

            // Every other case goes here: no trialGate, or a signed-in trialGate card whose title
            // differs from T.Trial.
            PixyCloudAuth.OpenInBrowser(url);
        };
        openBtn.Margin = new Thickness(0, 10, 0, 0);
        WpfStackPanel stack = new() { Orientation = WpfOrientation.Vertical };
        stack.Children.Add(title2);
        stack.Children.Add(price2);
        // When tags follow, the description loses its minimum height and gets a smaller bottom
        // margin so the tags sit close under it.
        if (toolTags != null && toolTags.Length > 0)
        {
            desc.MinHeight = 0;
            desc.Margin = new Thickness(0, 6, 0, 8);
            stack.Children.Add(desc);
            WpfWrapPanel tags = new();
            foreach (string t in toolTags) tags.Children.Add(MiniTag(t));
            stack.Children.Add(tags);
        }
        else
        {
            stack.Children.Add(desc);
        }

        System.Windows.Controls.DockPanel actionRow = new() { LastChildFill = true };
        System.Windows.Controls.DockPanel.SetDock(openBtn, System.Windows.Controls.Dock.Bottom);
        actionRow.Children.Add(openBtn);
        actionRow.Children.Add(stack);

        return new WpfBorder
        {
            Width = 184,
            Background = WpfBrushes.White,
            BorderBrush = AiLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 12, 12),
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            Child = actionRow
        };
    }

    /// <summary>
    /// Runs the trial flow: load the catalog, show the chooser, download and install, then write
    /// the new expiry. Each failure after the chooser restores the saved license flag.
    /// </summary>
    private async Task StartInAppTrialAsync()
    {
        (string os, string arch) = UpdateSession.OsArch();
        // The catalog is requested for a platform string of the form "<os>-<arch>".
        string platform = $"{os}-{arch}";

        CatalogTrialModel trial;
        // A catalog load failure shows the error and returns before the chooser, so the license
        // flag is left untouched.
        try
        {
            trial = await TrialCatalog.LoadTrialAsync(
                LicenseManagerConfig.CatalogBaseUrl, platform);
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(
                $"{T.CouldNotLoadTrial}\n\n{ex.Message}",
                T.Pixy + T.Dash + T.Trial,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Shows the chooser as a child of this window's Owner and blocks until the user picks.
        TrialChoiceResult choice = TrialChooserWindow.Show(trial, Owner, platform);
        if (choice.Cancelled || choice.Status == TrialStatus.Cancelled)
        {
            // No trial was activated, so there is no new expiry to write.
            ReconcileLicenseFlagForExpiry(latestExpiresAt: null);
            return;
        }

        // Anything other than an Install status with a download URL and an edition is treated as
        // an error. ReapplySavedLicenseFlag then restores the previously saved state.
        if (choice.Status != TrialStatus.Install
            || string.IsNullOrWhiteSpace(choice.DownloadUrl)
            || choice.Edition == null)
        {
            WpfMessageBox.Show(
                $"{T.UnknownError}\n\n{choice.Message}",
                T.Pixy + T.Dash + T.Trial,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            ReapplySavedLicenseFlag();
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the UI thread. That is required because the next
            // steps show a message box and close this window.
            InstallResult installResult = await TrialCatalog
                .DownloadAndInstallAsync(choice, CancellationToken.None)
                .ConfigureAwait(true);

            WpfMessageBox.Show(
                $"{T.DownloadOpenSaveAs}\n\n{installResult.InstallerPath}",
                T.Pixy + T.Dash + T.Trial,
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // The install's activation time is preferred when it is positive; otherwise the
            // chooser's is used. Either way, 14 × 86,400 = 1,209,600 (fourteen days counted in
            // seconds) is added. For example, 1,000,000 becomes 2,209,600.
            if (installResult.ActivatedAt > 0)
            {
                ReconcileLicenseFlagForExpiry(installResult.ActivatedAt + 14L * 86400L);
            }
            else
            {
                ReconcileLicenseFlagForExpiry(choice.ActivatedAt + 14L * 86400L);
            }

            // The window closes only on success; every failure path leaves it open.
            Close();
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(
                $"{T.DownloadFailed}\n\n{ex.Message}",
                T.Pixy + T.Dash + T.Trial,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // On a download or install failure, the saved flag is restored just as in the
            // invalid-choice branch.
            ReapplySavedLicenseFlag();
        }
    }

    /// <summary>
    /// Plan cards + package cards. Collapsed by default;
    /// <see cref="UpdatePlansCardVisibility"/> decides when it shows.
    /// </summary>
    private WpfBorder BuildPlansCard()
    {
        // A single row makes the plan cards sit side by side at equal widths.
        _pixyPlansPanel = new WpfUniformGrid { Rows = 1 };
        RebuildPlanCards();

        (string Label, string Value)[] tiers = new[]
        {
            (T.LicLevelGolden, "golden"),
            (T.LicLevelSilver, "silver"),
            (T.LicLevelBronze, "bronze")
        };
        // Keyed by billing value, then by tier slug. Each entry repeats the tier slug as PlanSlug
        // alongside its monthly price.
        var prices = new Dictionary<string, Dictionary<string, (string PlanSlug, decimal Price)>>
        {
            [T.DedicatedGpu] = new()
            {
                ["golden"] = ("golden", 95),
                ["silver"] = ("silver", 150),
                ["bronze"] = ("bronze", 230)
            },
            [T.TeamPools] = new()
            {
                ["golden"] = ("golden", 35),
                ["silver"] = ("silver", 75),
                ["bronze"] = ("bronze", 95)
            },
            [T.PayPerExtraction] = new()
            {
                ["golden"] = ("golden", 19),
                ["silver"] = ("silver", 45),
                ["bronze"] = ("bronze", 60)
            }
        };
        // Only the T.DedicatedGpu billing key exists here, which matches the single billing option
        // passed for this package.
        var classicPrices = new Dictionary<string, Dictionary<string, (string PlanSlug, decimal Price)>>
        {
            [T.DedicatedGpu] = new()
            {
                ["golden"] = ("golden", 79),
                ["silver"] = ("silver", 125),
                ["bronze"] = ("bronze", 190)
            }
        };
        var payPerExtractClassicPrices = new Dictionary<string, Dictionary<string, (string PlanSlug, decimal Price)>>
        {
            [T.DedicatedGpu] = new()
            {
                ["golden"] = ("golden", 35),
                ["silver"] = ("silver", 50),
                ["bronze"] = ("bronze", 75)
            }
        };

        // Two columns for three package cards, so the third card wraps onto a second row.
        WpfUniformGrid packageGrid = new() { Columns = 2 };
        // Each package offers one billing option, so BuildPackageCard hides the billing dropdown.
        // T.DedicatedGpu is the only billing key it ever looks up.
        packageGrid.Children.Add(BuildPackageCard(
            T.PackagePointCloud,
            new[] { T.Project, T.Segment, T.Extract },
            new[] { (T.LicBillingMonthly, T.DedicatedGpu) },
            tiers,
            prices));
        packageGrid.Children.Add(BuildPackageCard(
            T.PackageClassicPointCloud,
            new[] { T.Project, T.Downsample, T.Noise, T.Floor, T.Design3d, T.Roof },
            new[] { (T.LicBillingMonthly, T.DedicatedGpu) },
            tiers,
            classicPrices));
        packageGrid.Children.Add(BuildPackageCard(
            T.PackageClassicAiAssembly,
            new[] { T.Extract, T.Assembly, T.Roof, T.Wall, T.Opening, T.Span, T.Truss, T.Floor },
            new[] { (T.LicBillingMonthly, T.DedicatedGpu) },
            tiers,
            payPerExtractClassicPrices));

        WpfStackPanel eyebrowRow = new() { Orientation = WpfOrientation.Horizontal };
        eyebrowRow.Margin = new Thickness(0, 12, 0, 0);
        eyebrowRow.Children.Add(Eyebrow(T.LicPerSection, 0));
        eyebrowRow.Children.Add(new WpfTextBlock
        {
            Text = T.LicProjectLabelMap,
            FontSize = 10.5,
            Foreground = BrushFrom("#6B5C32"),
            FontWeight = WpfFontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 10)
        });

        // The two sections are kept in fields so UpdatePlansCardVisibility can show or hide each
        // one on its own.
        _sysaVikPlansSection = new WpfStackPanel { Orientation = WpfOrientation.Vertical };
        // The eyebrow is kept in a field so RebuildPlanCards can retitle it for holders and for
        // buyers.
        _pixyPlansEyebrow = Eyebrow(T.LicAiExtractPlans, 0);
        _sysaVikPlansSection.Children.Add(_pixyPlansEyebrow);
        _sysaVikPlansSection.Children.Add(_pixyPlansPanel);

        _pixyLifetimeSection = new WpfStackPanel { Orientation = WpfOrientation.Vertical };
        _pixyLifetimeSection.Children.Add(eyebrowRow);
        _pixyLifetimeSection.Children.Add(packageGrid);

        WpfStackPanel stack = new()
        {
            Orientation = WpfOrientation.Vertical
        };
        stack.Children.Add(_sysaVikPlansSection);
        stack.Children.Add(_pixyLifetimeSection);

        _pixyPlansCard = Card(stack);
        // Collapsed until UpdatePlansCardVisibility decides otherwise.
        _pixyPlansCard.Visibility = System.Windows.Visibility.Collapsed;
        return _pixyPlansCard;
    }

    /// <summary>
    /// Refills the plan row in one of two modes: plan cards for users with a usable classic
    /// license, or two purchasable tier cards for everyone else.
    /// </summary>
    private void RebuildPlanCards()
    {
        if (_pixyPlansPanel == null) return;
        _pixyPlansPanel.Children.Clear();
        if (!OffersReady) return;

        // For holders, one card is added per entry in the static Plans list, and the eyebrow reads
        // T.LicYourPlan.
        if (HasUsableClassicLicense())
        {
            if (_pixyPlansEyebrow != null) _pixyPlansEyebrow.Text = T.LicYourPlan;
            foreach (PlanInfo plan in PixyCloudAuth.Plans)
                _pixyPlansPanel.Children.Add(BuildPlanCard(plan, true));
        }
        else
        {
            if (_pixyPlansEyebrow != null) _pixyPlansEyebrow.Text = T.LicChoosePlan;
            // Each tuple is (name, model, price, pixels, detail). This card passes withAi true, so
            // its prices display per month; the next card passes false, so they display per
            // generation.
            _pixyPlansPanel.Children.Add(BuildSubscriptionTierCard(
                T.LicAiExtractClassic,
                T.OfflineAgreement,
                true,
                new[]
                {
                    ("Core", T.T3_5S80epochs, (decimal)30, 1500, T.T3_5S80epdesc),
                    ("Pro", T.T5S50epochs, (decimal)60, 4000, T.T5S50epdesc),
                    ("Premium", T.T12S50epochs, (decimal)100, 10000, T.T12S50epdesc)
                }));
            _pixyPlansPanel.Children.Add(BuildSubscriptionTierCard(
                "AI Extract",
                T.On_DemandAIExtract,
                false,
                new[]
                {
                    ("Core", T.T3_5S80epochs, (decimal)20, 0, T.T3_5S80epdesc),
                    ("Pro", T.T5S50NEW, (decimal)50, 0, T.T5S50epdesc),
                    ("Premium", T.T12S50NEW, (decimal)70, 0, T.T12S50epdesc)
                }));
        }
    }

    /// <summary>
    /// Builds a tier card whose buttons share one selected index. Update repaints the buttons,
    /// price and detail from that index.
    /// </summary>
    private FrameworkElement BuildSubscriptionTierCard(
        string title,
        string subtitle,
        bool withAi,
        (string Name, string Model, decimal Price, int Pixels, string Detail)[] tiers)
    {
        WpfTextBlock title2 = new()
        {
            Text = title,
            FontSize = 13.5,
            FontWeight = WpfFontWeights.Bold,
            Foreground = AiNavy
        };
        WpfTextBlock sub = new()
        {
            Text = subtitle,
            FontSize = 11,
            Foreground = AiMuted,
            Margin = new Thickness(0, 1, 0, 0)
        };
        WpfTextBlock price2 = new()
        {
            FontSize = 24,
            FontWeight = WpfFontWeights.Bold,
            Foreground = AiNavy,
            Margin = new Thickness(0, 6, 0, 0)
        };
        WpfTextBlock detail = new()
        {
            FontSize = 11,
            Foreground = AiMuted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // Shared by every button's click handler and by Update. Starting at 0 shows the first
        // tier, which means tiers must not be empty or Update throws IndexOutOfRangeException.
        int selected = 0;
        var tierButtons = new List<WpfButton>();

        // Highlights only the selected button and rewrites the text. For example, selecting the
        // second classic tier gives index 1, "$60/mo", and a detail line starting "Max 4,000
        // pixels" (N0 adds culture-specific group separators).
        void Update()
        {
            for (int i = 0; i < tierButtons.Count; i++)
            {
                WpfButton button = tierButtons[i];
                bool on = i == selected;
                button.Background = on ? BrushFrom("#001A4D") : WpfBrushes.White;
                button.Foreground = on ? WpfBrushes.White : BrushFrom("#001A4D");
            }
            price2.Text = withAi
                ? $"${tiers[selected].Price}/mo"
                : $"${tiers[selected].Price}/gen";
            detail.Text = $"Max {tiers[selected].Pixels:N0} pixels · {tiers[selected].Detail}";
        }

        WpfStackPanel tierRow = new() { Orientation = WpfOrientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        for (int i = 0; i < tiers.Length; i++)
        {
            // A copy is needed because a for loop's variable is shared across iterations.
            // Capturing i directly would make every button set selected to tiers.Length.
            int idx = i;
            WpfButton tierButton = new()
            {
                Content = tiers[idx].Name,
                FontSize = 10.5,
                FontWeight = WpfFontWeights.SemiBold,
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 6, 0),
                BorderBrush = AiLine,
                BorderThickness = new Thickness(1),
                Cursor = WpfCursors.Hand
            };
            tierButton.Click += (_, _) => { selected = idx; Update(); };
            tierButtons.Add(tierButton);
            tierRow.Children.Add(tierButton);
        }
        // First paint, so the default tier is highlighted before any click.
        Update();

        WpfStackPanel inner = new()
        {
            Orientation = WpfOrientation.Vertical
        };
        inner.Children.Add(title2);
        inner.Children.Add(sub);
        inner.Children.Add(price2);
        inner.Children.Add(detail);
        inner.Children.Add(tierRow);

        WpfButton activateButton = PixyStyles.CreateStyledButton(
            T.LicActivateBuy, false, 32, 12);
        activateButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        activateButton.Margin = new Thickness(0, 14, 0, 0);
        // Uses the tier selected at click time.
        activateButton.Click += async (_, _) =>
        {
            await StartInAppTrialAsync(tiers[selected].Price);
        };

        System.Windows.Controls.DockPanel actionRow = new() { LastChildFill = true };
        System.Windows.Controls.DockPanel.SetDock(activateButton, System.Windows.Controls.Dock.Bottom);
        actionRow.Children.Add(activateButton);
        actionRow.Children.Add(inner);

        // withAi cards get a thicker navy border; other cards get the plain line colour.
        return new WpfBorder
        {
            Background = WpfBrushes.White,
            BorderBrush = withAi ? AiNavy : AiLine,
            BorderThickness = new Thickness(withAi ? 1.5 : 1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 12, 12),
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            Child = actionRow
        };
    }

    /// <summary>
    /// Shows/hides the plans card and its two section panels based on what the
    /// user already holds.
    /// </summary>
    private void UpdatePlansCardVisibility()
    {
        // Shows each purchase section only while it still applies to the user. This method also
        // drives the get-started card's refresh.
        if (_pixyPlansCard == null) return;
        if (!OffersReady)
        {
            _pixyPlansCard.Visibility = System.Windows.Visibility.Collapsed;
            UpdateGetStartedCardVisibility();
            return;
        }
        bool hasClassicPlan = HasUsableClassicLicense();
        bool hasAiSubscriptionPlan = _pixyHasActiveSubscription;
        bool hasToolkit = _pixyHasToolkitIncluded;

        // Holding both a subscription and the toolkit hides the card and both sections.
        if (hasAiSubscriptionPlan && hasToolkit)
        {
            // Customer already holds a subscription with the toolkit included -
            // neither purchase section applies.
            _pixyPlansCard.Visibility = System.Windows.Visibility.Collapsed;
            if (_sysaVikPlansSection != null)
                _sysaVikPlansSection.Visibility = System.Windows.Visibility.Collapsed;
            if (_pixyLifetimeSection != null)
                _pixyLifetimeSection.Visibility = System.Windows.Visibility.Collapsed;
            UpdateGetStartedCardVisibility();
            return;
        }

        // The AI section shows unless the user has a subscription. The lifetime section shows
        // unless the user has a classic license or the toolkit. For example, a user with only a
        // classic license sees the AI section alone, while a subscriber with a classic license but
        // no toolkit sees neither, so the card collapses.
        bool showAiSection = !hasAiSubscriptionPlan;
        bool showLifetimeSection = !hasClassicPlan && !hasToolkit;

        if (_sysaVikPlansSection != null)
            _sysaVikPlansSection.Visibility = showAiSection
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        if (_pixyLifetimeSection != null)
            _pixyLifetimeSection.Visibility = showLifetimeSection
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

        _pixyPlansCard.Visibility = (showAiSection || showLifetimeSection)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        UpdateGetStartedCardVisibility();
    }

    /// <summary>
    /// True when the user holds a classic license, or an active account
    /// license that is not a trial.
    /// </summary>
    private bool HasUsableClassicLicense()
    {
        // The session flag decides first; account licenses are checked only when it is false.
        if (AuthSession.HasClassicLicense) return true;
        if (_accountLicenses == null) return false;
        // Trial licenses never count, even when they are active.
        return _accountLicenses.Any(l => IsAccountLicenseActive(l) && !l.IsTrial);
    }

    /// <summary>
    /// Empty or whitespace slugs are false. Otherwise the slug is normalized, trimmed and
    /// lowercased, then matched against two exact ids or checked for a case-insensitive substring.
    /// </summary>
    private static bool PlanIncludesClassicTools(string planSlug)
    {
        if (string.IsNullOrWhiteSpace(planSlug)) return false;
        string normalized = PixyCloudAuth.NormalizePlanSlug(planSlug).Trim().ToLowerInvariant();
        if (normalized == DalvaLiaPlans.AiStudio || normalized == DalvaLiaPlans.AiData) return true;
        return normalized.IndexOf(T.DalvaLia_Extractors_, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// True for an actual DalvaLia suite plan, matched on its normalized id.
    /// </summary>
    private static bool IsRealAiSuitePlan(string plan)
    {
        // Empty or whitespace ids are false before normalization is attempted.
        if (string.IsNullOrWhiteSpace(plan)) return false;
        string normalized = PixyCloudAuth.NormalizePlanSlug(plan).Trim().ToLowerInvariant();
        // normalized is lowercased, so these == tests and the ordinal StartsWith tests below match
        // only if the constants are lowercase too.
        if (normalized == T.DalvaLia_Studio
            || normalized == T.DalvaLia_Standard
            || normalized == DalvaLiaPlans.AiStudio
            || normalized == T.DalvaLia_Studio_se_Extractors)
            return true;
        if (normalized == T.Studio || normalized == T.Standard
            || normalized == DalvaLiaPlans.AiData)
            return true;
        // The substring test ignores case, but the prefix tests are ordinal. As a result, ids that
        // extend a known plan name are also accepted.
        return normalized.IndexOf(T.DalvaLia_Extractors_, StringComparison.OrdinalIgnoreCase) >= 0
            || normalized.StartsWith(T.DalvaLia_Studio, StringComparison.Ordinal)
            || normalized.StartsWith(T.DalvaLia_Standard, StringComparison.Ordinal)
            || normalized.StartsWith(DalvaLiaPlans.AiStudio, StringComparison.Ordinal);
    }
}
