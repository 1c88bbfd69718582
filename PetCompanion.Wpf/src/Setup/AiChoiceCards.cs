/*
 * Builds a WPF panel where a person picks how the companion answers, with one card per option, an
 * account summary above the cards and an optional card of paid plans. Show stores the account
 * view, the current selection and the companion's name, then Rebuild clears and regenerates every
 * child control from those fields. Each interaction (choosing a card, ticking the tools add-on)
 * goes back through Rebuild rather than editing controls in place. Select ignores options the
 * account view marks unusable and raises Chosen only when the choice really changes. Plan buttons
 * and links open checkout addresses from a shared catalog in the system browser.
 */
using System.Linq;

namespace PetCompanion.Wpf.Setup;

/// <summary>
/// The local-only, cloud-only, local-plus-cloud choice, as one card. The comparison marks
/// each side's strengths, and the account line above shows what this pick means for this person:
/// whether they are signed in and their Pixel balance, with the AI Suite plans where they apply.
/// </summary>
public sealed class AiChoiceCards : System.Windows.Controls.StackPanel
{
    /// <summary>
    /// Compact mode drops the heading and the long footer and shrinks the spacing under the account
    /// line.
    /// </summary>
    private readonly bool _compact;
    /// <summary>
    /// Plans-only mode makes Rebuild show nothing but the plans card, with no option cards or
    /// account text.
    /// </summary>
    private readonly bool _plansOnly;
    /// <summary>
    /// Initial account view used until Show supplies a real one. The constructor never calls
    /// Rebuild, so the panel stays empty until Show runs.
    /// </summary>
    private AiAccountView _account = new(false, null, null, false, false, null, null, null);
    private AiChoice? _selected;
    /// <summary>
    /// Fallback name for the heading, used whenever Show receives a blank or whitespace name.
    /// </summary>
    private string _name = "Pixy";
    /// <summary>
    /// Tools add-on tick. It lives here rather than in the checkbox so it survives each Rebuild,
    /// which recreates the checkbox and every plan card from it.
    /// </summary>
    private bool _withTools;
    /// <summary>
    /// The current plans card, or null when it isn't shown. Kept so the "see plans" link and the
    /// checkbox handlers can scroll it into view after a rebuild.
    /// </summary>
    private System.Windows.FrameworkElement? _plans;

    public AiChoiceCards(bool compact = false, bool plansOnly = false)
    {
        _compact = compact;
        _plansOnly = plansOnly;
        // Sets the inherited text weight to normal on the panel, so the cards' text starts from
        // normal weight unless a control sets its own.
        System.Windows.Documents.TextElement.SetFontWeight(this, System.Windows.FontWeights.Normal);
    }

    /// <summary>Raised only when the selection changes, so repeated refreshes are quiet.</summary>
    public event System.Action<AiChoice>? Chosen;

    public AiChoice? Selected => _selected;

    /// <summary>
    /// Replaces all state and redraws. It does not raise Chosen, so loading a saved selection from
    /// outside is silent.
    /// </summary>
    public void Show(AiAccountView account, AiChoice? selected, string companionName)
    {
        _account = account;
        _selected = selected;
        _name = string.IsNullOrWhiteSpace(companionName) ? "Pixy" : companionName;
        Rebuild();
    }

    private void Select(AiChoice choice)
    {
        // Clicks on unusable options are dropped here as well as in OptionCard, which adds no
        // button or card click handler for them.
        if (!_account.Usable(choice)) return;
        var changed = _selected != choice;
        _selected = choice;
        // Rebuilds even when the choice is unchanged, so the display always matches the stored
        // state; only the event depends on a change.
        Rebuild();
        if (changed) Chosen?.Invoke(choice);
    }

    private void Rebuild()
    {
        // Every rebuild discards the previous controls, including event handlers attached to them,
        // so nothing from an older build stays reachable.
        Children.Clear();
        if (_plansOnly)
        {
            // The plans-only layout loses the card's top margin, because nothing sits above it.
            _plans = PlansCard(); _plans.Margin = new System.Windows.Thickness(0);
            Children.Add(_plans);
            return;
        }
        if (!_compact)
            Children.Add(Text("How should " + _name + " answer?", 16, "PetNavy", System.Windows.FontWeights.SemiBold));
        // In compact mode this line has no top margin, since there is no heading above it.
        Children.Add(Text(AccountLine(), 12.5, "PetMuted", null, true, new System.Windows.Thickness(0, _compact ? 0 : 4, 0, 2)));
        var pc = _account.PcLine;
        // The per-PC line from the account view is optional and is skipped when null or empty.
        if (!string.IsNullOrEmpty(pc))
            Children.Add(Text(pc!, 12.0, "PetMuted", null, true, new System.Windows.Thickness(0, 0, 0, 10)));
        // Fixed display order: the combined option comes first, then local only, then cloud only,
        // whatever is selected or recommended.
        foreach (var choice in new[] { AiChoice.LocalAndCloud, AiChoice.LocalOnly, AiChoice.CloudOnly }) Children.Add(OptionCard(choice));
        // Set to null when plans aren't shown, so any later scroll request through _plans does
        // nothing.
        _plans = _account.ShowPlans ? PlansCard() : null;
        if (_plans != null) Children.Add(_plans);
        // In the full layout the privacy note always shows. In compact mode it shows only when the
        // selected option uses the cloud.
        if (!_compact)
            Children.Add(Text("You can switch any time in Pixy Settings → SysaVik. Cloud "
                + "answers never read your Revit project unless you allow it there.",
                12.0, "PetMuted", null, true, new System.Windows.Thickness(2, 10, 0, 0)));
        else if (_selected is AiChoice sel && AiChoiceModes.UsesCloud(sel))
            Children.Add(Text("Cloud answers never read your Revit project unless you allow it below.",
                12.0, "PetMuted", null, true, new System.Windows.Thickness(2, 10, 0, 0)));
    }

    /// <summary>The single line under the heading: what this person can pick from.</summary>
    private string AccountLine()
    {
        // The checks run in order and the first match wins, so a person is told about cloud
        // availability before sign-in, and about sign-in before their balance.
        if (!_account.CloudAvailable)
            return "Answers come from the AI on this PC.";
        if (!_account.SignedIn)
            return "No Pixy account is signed in. The AI on this PC is free and needs no account; "
                + "cloud answers need a Pixy account with AI Suite.";
        // HasPixels is nullable. Only an explicit false takes this branch; null falls through to
        // the balance check.
        if (_account.HasPixels == false)
            return "Your plan doesn't include AI Pixels, so the cloud options need AI Suite. "
                + "The AI on this PC is free and fully yours.";
        // Example: signed in, HasPixels null and Balance 1200 give "1,200" (grouped by the current
        // culture). With no balance yet known, the line reports that the account is still being
        // checked.
        if (_account.Balance is int balance)
            return $"Your SysaVik account has {balance:N0} AI Pixels, so every option is open to you.";
        return "Checking your SysaVik account…";
    }

    private System.Windows.FrameworkElement OptionCard(AiChoice choice)
    {
        var usable = _account.Usable(choice);
        // A stored selection that is no longer usable is drawn as unselected, though _selected
        // keeps it.
        var selected = usable && _selected == choice;
        // The recommended pill depends only on the account view, so it can appear on an unusable,
        // dimmed card.
        var recommended = _account.Recommended == choice;
        var localSize = _account.LocalSize;
        // An empty LocalDownload means the local model is installed. The installed line then shows
        // the size when one is known, for example "Installed (4 GB)", and plain "Already
        // installed" otherwise.
        var localLine = _account.LocalDownload == ""
            ? localSize == null ? "Already installed" : "Installed (" + localSize + ")"
            : null;
        // Any other LocalDownload value means a download is needed. A non-empty value such as "3
        // GB" becomes "3 GB download". A null value falls back to the local size, or to "One-time
        // download" when that is null too.
        var downloadLine = _account.LocalDownload != ""
            ? _account.LocalDownload is { Length: > 0 } download ? download + " download"
                : localSize != null ? localSize + " download" : "One-time download"
            : null;
        // Each option gives icon glyphs, a title, a blurb, strength lines, drawback lines and a
        // cost label. The install or download line is appended through With only where it applies,
        // and the cloud-only option never gets either.
        var (icons, title, blurb, good, less, cost) = choice switch
        {
            AiChoice.LocalAndCloud => ("\uE7F8  \uE753", "Local + Cloud AI", "Best of both",
                With(new[] { "Free local answers", "Cloud for hard questions", "Works offline", "Project stays private" }, localLine),
                With(System.Array.Empty<string>(), downloadLine), "Free · cloud 1 Pixel"),
            AiChoice.LocalOnly => ("\uE7F8", "Local AI only", "Private, no account",
                With(new[] { "Runs on this PC", "Nothing sent online", "Free, works offline" }, localLine),
                With(new[] { "Simpler answers" }, downloadLine), "Free"),
            _ => ("\uE753", "Cloud AI only", "Smartest answers",
                new[] { "Most capable AI", "No download", "Light on your PC" },
                new[] { "Needs internet" }, "1 Pixel per question"),
        };

        var tile = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var iconText = Text(icons, 22, usable ? "PetNavy" : "PetFaint");
        iconText.FontFamily = Icons;
        tile.Children.Add(iconText);
        tile.Children.Add(Text(title, 15, usable ? "PetNavy" : "PetMuted", System.Windows.FontWeights.SemiBold, margin: new System.Windows.Thickness(0, 6, 0, 2)));
        tile.Children.Add(Text(blurb, 12.5, "PetMuted", wrap: true));
        if (recommended)
        {
            var pill = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(10),
                Padding = new System.Windows.Thickness(9, 3, 9, 3),
                Margin = new System.Windows.Thickness(0, 8, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Child = Text("★ Recommended", 11.5, "PetNavy", System.Windows.FontWeights.SemiBold),
            };
            pill.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PetItemSelected");
            tile.Children.Add(pill);
        }

        var comparison = new System.Windows.Controls.Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        comparison.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        comparison.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        var columns = new[] { new System.Windows.Controls.StackPanel(), new System.Windows.Controls.StackPanel() };
        System.Windows.Controls.Grid.SetColumn(columns[1], 1);
        comparison.Children.Add(columns[0]);
        comparison.Children.Add(columns[1]);
        // One counter runs across both loops, so strengths and drawbacks alternate columns as one
        // list. With three strengths and two drawbacks, the strengths fill columns 0, 1, 0 and the
        // drawbacks go to columns 1, 0.
        var n = 0;
        foreach (var line in good) columns[n++ % 2].Children.Add(Feature("✓", line, usable));
        // Drawback lines always use the muted dash style, even on a usable card.
        foreach (var line in less) columns[n++ % 2].Children.Add(Feature("–", line, false));
        var strengths = new System.Windows.Controls.Border { Child = comparison };
        strengths.BorderThickness = new System.Windows.Thickness(1, 0, 1, 0);
        strengths.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "PetLine");
        strengths.Padding = new System.Windows.Thickness(14, 0, 14, 0);
        strengths.Margin = new System.Windows.Thickness(14, 0, 14, 0);

        var action = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        action.Children.Add(Text(cost, 12.5, usable ? "PetNavy" : "PetMuted", System.Windows.FontWeights.SemiBold, true, new System.Windows.Thickness(0, 0, 0, 8)));
        // Only usable cards get a button. Unusable ones show a reason in its place.
        if (usable)
        {
            var choose = new System.Windows.Controls.Button
            {
                Content = selected ? "✓  Selected" : "Choose",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                MinHeight = 34,
            };
            choose.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, selected ? "PrimaryButton" : "SecondaryButton");
            // The accessible name states the selection and the option title, because the visible
            // button text alone doesn't say which card it belongs to.
            System.Windows.Automation.AutomationProperties.SetName(choose, (selected ? "Selected: " : "Choose ") + title);
            choose.Click += (_, _) => Select(choice);
            action.Children.Add(choose);
        }
        else
        {
            // An option out of reach says why; a shut cloud option points to the plans.
            var cloudShut = AiChoiceModes.UsesCloud(choice) && !_account.CloudUsable;
            // Any unusable option that isn't a shut cloud option is explained as a memory limit. A
            // shut cloud option reports unavailability first, then chooses between the
            // subscription and account-needed wording depending on sign-in.
            var reason = !cloudShut ? "Not enough memory on this PC" : !_account.CloudAvailable
                ? "Not available here" : _account.SignedIn ? "Needs AI Suite" : "Needs AI Suite account";
            var not = Text("\uE72E  " + reason, 12.5, "PetMuted", wrap: true);
            // Text font first, icon fonts after, so the reason renders in the text font and the
            // leading glyph falls back to an icon font.
            not.FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Segoe Fluent Icons, Segoe MDL2 Assets");
            action.Children.Add(not);
            // The link is offered only while a plans card exists in this build, so it always has
            // something to scroll to.
            if (cloudShut && _account.ShowPlans)
                action.Children.Add(Link("See AI Suite plans ↓", () => _plans?.BringIntoView(),
                    new System.Windows.Thickness(0, 4, 0, 0)));
        }

        var composite = new System.Windows.Controls.Grid();
        // Fixed 170 and 150 widths for the left and right columns keep every card aligned; the
        // comparison takes the rest.
        composite.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(170) });
        composite.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        composite.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(150) });
        System.Windows.Controls.Grid.SetColumn(strengths, 1);
        System.Windows.Controls.Grid.SetColumn(action, 2);
        composite.Children.Add(tile);
        composite.Children.Add(strengths);
        composite.Children.Add(action);

        var card = new System.Windows.Controls.Border
        {
            Child = composite,
            Margin = new System.Windows.Thickness(0, 0, 0, 8),
            Padding = new System.Windows.Thickness(14),
            CornerRadius = new System.Windows.CornerRadius(12),
            BorderThickness = new System.Windows.Thickness(selected ? 2 : 1),
            Opacity = usable ? 1 : 0.72,
            Cursor = usable ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
        };
        card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PetWhite");
        card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, selected ? "PetNavy" : "PetLine");
        if (usable)
            card.MouseLeftButtonUp += (_, e) =>
            {
                // A whole-card click also selects. Events whose original source is the button
                // itself are skipped, leaving those to its Click handler.
                if (e.OriginalSource is not System.Windows.Controls.Button)
                    Select(choice);
            };
        return card;
    }

    private System.Windows.FrameworkElement PlansCard()
    {
        var body = new System.Windows.Controls.StackPanel();
        var header = new System.Windows.Controls.DockPanel { LastChildFill = true };
        // IsChecked is set before the handlers are attached, so restoring the tick after a rebuild
        // doesn't fire Checked and start another rebuild.
        var tools = new System.Windows.Controls.CheckBox
        {
            Content = "Include the modeling tools (+$10/mo)",
            IsChecked = _withTools,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        tools.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "OptionTick");
        // Rebuild replaces this card, so the scroll runs on the new _plans, not on the card that
        // held the clicked checkbox.
        tools.Checked += (_, _) => { _withTools = true; Rebuild(); _plans?.BringIntoView(); };
        tools.Unchecked += (_, _) => { _withTools = false; Rebuild(); _plans?.BringIntoView(); };
        System.Windows.Controls.DockPanel.SetDock(tools, System.Windows.Controls.Dock.Right);
        header.Children.Add(tools);
        var copy = new System.Windows.Controls.StackPanel();
        copy.Children.Add(Text("Get AI Suite", 16, "PetNavy", System.Windows.FontWeights.SemiBold));
        // Signed-out people are told to subscribe and then sign in with the same email; signed-in
        // people get the per-question cost instead.
        copy.Children.Add(Text(_account.SignedIn
            ? "Unlock cloud answers: Pixy's most capable AI, 1 AI Pixel per question. The AI on this PC stays free."
            : "Unlock cloud answers with a SysaVik Suite plan, then sign in with the same email in User Account.",
            12.5, "PetMuted", wrap: true, margin: new System.Windows.Thickness(0, 2, 8, 0)));
        header.Children.Add(copy);
        body.Children.Add(header);
        var grid = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = PetCompanion.Core.Chat.CheckoutCatalog.AiSuitePlans.Count,
            Margin = new System.Windows.Thickness(-6, 10, -6, 0),
        };
        foreach (var plan in PetCompanion.Core.Chat.CheckoutCatalog.AiSuitePlans) grid.Children.Add(PlanCard(plan));
        body.Children.Add(grid);
        body.Children.Add(Link("Just trying it? Starter Pack: 300 AI Pixels, $5 one-time →",
            () => Open(PetCompanion.Core.Chat.CheckoutCatalog.StarterPackUrl), new System.Windows.Thickness(2, 10, 0, 2)));
        body.Children.Add(Text("Opens Pixy's secure checkout in your browser. Use your Pixy account email; "
            + "prices exclude VAT and the checkout shows the final price.",
            12.0, "PetMuted", wrap: true, margin: new System.Windows.Thickness(2, 2, 0, 0)));
        var card = new System.Windows.Controls.Border { Child = body, Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        card.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Card");
        return card;
    }

    private System.Windows.FrameworkElement PlanCard(PetCompanion.Core.Chat.AiSuitePlan plan)
    {
        // Tools count as included when the plan has them built in, or when the add-on is ticked
        // and the plan has a toolkit to add.
        var includedTools = plan.ToolsIncluded || (_withTools && plan.ToolkitId != null);
        var tile = new System.Windows.Controls.StackPanel();
        // The name suffix follows the add-on tick and the toolkit id only, not ToolsIncluded.
        tile.Children.Add(Text(plan.Name + (_withTools && plan.ToolkitId != null ? " + Toolkit" : ""), 15, "PetNavy", System.Windows.FontWeights.SemiBold));
        var price = new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        price.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "PetNavy");
        // The price comes from the plan for the current add-on state and is formatted with no
        // decimals.
        price.Inlines.Add(new System.Windows.Documents.Run($"${plan.PriceUsd(_withTools):0}") { FontSize = 22, FontWeight = System.Windows.FontWeights.Bold });
        var perMonth = new System.Windows.Documents.Run(" /mo  excl. VAT") { FontSize = 11.5 };
        perMonth.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "PetMuted");
        price.Inlines.Add(perMonth);
        tile.Children.Add(price);
        tile.Children.Add(Text($"{plan.Pixels:N0} Pixels / month", 12.5, "PetNavy", System.Windows.FontWeights.SemiBold, margin: new System.Windows.Thickness(0, 4, 0, 0)));
        tile.Children.Add(Rule(new System.Windows.Thickness(0, 8, 0, 8)));
        tile.Children.Add(Text(plan.Pitch, 12, "PetMuted", wrap: true, margin: new System.Windows.Thickness(0, 0, 0, 6)));
        tile.Children.Add(Feature(includedTools ? "✓" : "–", includedTools ? "All modeling tools" : "No modeling tools", includedTools));
        // The button is docked at the bottom first, so the buttons sit level across the plans.
        var button = new System.Windows.Controls.Button
        {
            Content = "Subscribe",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            MinHeight = 34,
            Margin = new System.Windows.Thickness(0, 10, 0, 0),
        };
        button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "PrimaryButton");
        System.Windows.Automation.AutomationProperties.SetName(button, "Subscribe to " + plan.Name
            + (includedTools && !plan.ToolsIncluded ? " with modeling tools" : ""));
        // The checkout address is built when clicked from the tick at that moment, which matches
        // the displayed price because each toggle rebuilds the card.
        button.Click += (_, _) => Open(PetCompanion.Core.Chat.CheckoutCatalog.CheckoutUrl(plan, _withTools));
        // With the button docked at the bottom, the last child (the tile) fills the space above
        // it, so plans of different text length keep their buttons level.
        var dock = new System.Windows.Controls.DockPanel { LastChildFill = true };
        System.Windows.Controls.DockPanel.SetDock(button, System.Windows.Controls.Dock.Bottom);
        dock.Children.Add(button);
        dock.Children.Add(tile);
        var plans = new System.Windows.Controls.Border { Child = dock, Margin = new System.Windows.Thickness(5), Padding = new System.Windows.Thickness(12), CornerRadius = new System.Windows.CornerRadius(12), BorderThickness = new System.Windows.Thickness(1) };
        plans.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PetSurface");
        plans.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "PetLine");
        return plans;
    }

    /// <summary>Open a URL in the person's own browser.</summary>
    private static void Open(string url)
    {
        // UseShellExecute lets the operating system open the URL with the default handler; without
        // it the URL would be treated as an executable path. Any failure is swallowed, so a click
        // with no handler does nothing.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { /* no browser on this machine */ }
    }

    /// <summary>
    /// Returns the same array when there is nothing to add; otherwise a new array with the extra
    /// line last.
    /// </summary>
    private static string[] With(string[] lines, string? extra)
        => extra == null ? lines : lines.Append(extra).ToArray();

    /// <summary>
    /// brush is a resource key, not a brush. It is applied as a resource reference, so theme
    /// changes reach text that is already built.
    /// </summary>
    private static System.Windows.Controls.TextBlock Text(
        string text, double size, string brush,
        System.Nullable<System.Windows.FontWeight> weight = default, bool wrap = false,
        System.Nullable<System.Windows.Thickness> margin = default)
    {
        var t = new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? System.Windows.FontWeights.Normal,
            TextWrapping = wrap ? System.Windows.TextWrapping.Wrap : System.Windows.TextWrapping.NoWrap,
        };
        // The margin is set only when given, so the default margin stays otherwise.
        if (margin is { } value) t.Margin = value;
        t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brush);
        return t;
    }

    /// <summary>
    /// good controls both colours: the literal Tick brush and navy text when true, faint mark and
    /// muted text when false.
    /// </summary>
    private static System.Windows.FrameworkElement Feature(string mark, string text, bool good)
    {
        var block = new System.Windows.Controls.TextBlock
        {
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.Normal,
            Margin = new System.Windows.Thickness(0, 2, 10, 4),
        };
        var markRun = new System.Windows.Documents.Run(mark + "  ") { FontWeight = System.Windows.FontWeights.Bold };
        if (good) markRun.Foreground = Tick;
        else markRun.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "PetFaint");
        var textRun = new System.Windows.Documents.Run(text);
        textRun.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, good ? "PetNavy" : "PetMuted");
        block.Inlines.Add(markRun); block.Inlines.Add(textRun);
        return block;
    }

    private static System.Windows.FrameworkElement Rule(System.Windows.Thickness margin)
    {
        var rule = new System.Windows.Controls.Border { Height = 1, Margin = margin };
        rule.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PetLine");
        return rule;
    }

    /// <summary>
    /// The hyperlink has no target address; its click just runs the given action, which may open a
    /// browser or scroll within the panel.
    /// </summary>
    private static System.Windows.FrameworkElement Link(string text, System.Action click, System.Windows.Thickness margin)
    {
        var run = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(text));
        run.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "PetNavy");
        run.Click += (_, _) => click();
        var block = new System.Windows.Controls.TextBlock { FontSize = 12.5, Margin = margin, TextWrapping = System.Windows.TextWrapping.Wrap };
        block.Inlines.Add(run);
        return block;
    }

    // A literal colour rather than a brush resource, so a missing resource can never turn
    // the check marks invisible.
    private static readonly System.Windows.Media.Brush Tick =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A));
    /// <summary>
    /// Font fallback list: the first family installed on the machine supplies the icon glyphs.
    /// </summary>
    private static readonly System.Windows.Media.FontFamily Icons =
        new("Segoe Fluent Icons, Segoe MDL2 Assets");
}
