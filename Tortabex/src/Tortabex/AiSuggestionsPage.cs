/*
 * Builds a WPF page that reads a surface brief through PatternUI, shows it as chips, and asks a
 * cloud or local model for named pattern directions. The reply is parsed and each direction gets
 * an option set, then a thumbnail, as a clickable card that opens the explorer. The constructor
 * only builds the controls, and a request starts when Start is called. The flags _busy, _started
 * and _gone, plus the shared CancellationTokenSource, stop overlapping requests and keep late
 * callbacks away from a page that has been left. _shown keeps the last directions so Invalidate
 * can redraw them without asking the model again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PetCompanion.Core.Ai;

namespace Tortabex
{
    // "Ask AI": shows what Pixy reads from the surface, lets the model propose named directions, then opens the
    // chosen one in the explorer. Nothing is generated until the user opens a card.
    internal sealed class AiSuggestionsPage
    {
        /// <summary>
        /// Used as the direction count in the user prompt and the response schema, and as the
        /// number of skeleton placeholders. Parse may still return fewer, and an empty result is
        /// handled separately.
        /// </summary>
        private const int Directions = 4;

        private readonly PatternUI _ui;
        /// <summary>
        /// The negative right margin cancels the 8-unit right margin each card carries, so the
        /// second column lines up with the page edge.
        /// </summary>
        private readonly UniformGrid _cards = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, -8, 0) };
        private readonly WrapPanel _surface = new WrapPanel();
        private readonly TextBlock _status;
        private readonly TextBlock _heading;
        private readonly Border _banner;
        private readonly Border _surfaceCard;
        private readonly Button _again;
        private readonly Button _restore;
        private readonly FrameworkElement _spinner;
        /// <summary>
        /// Replaced on every request after the previous one is cancelled, and cancelled again by
        /// Gone.
        /// </summary>
        private CancellationTokenSource _cancel;
        /// <summary>
        /// True from the start of a request until Done runs or the request is cancelled; it blocks
        /// Start and keeps the refresh button disabled.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set by Gone and checked after every await or callback, so results that arrive late leave
        /// the page alone.
        /// </summary>
        private bool _gone;
        /// <summary>
        /// Makes a plain Start() run only once; Start(true) from the refresh button gets past this
        /// check.
        /// </summary>
        private bool _started;
        private Button _manual;

        // Animated loading state: four placeholder cards that pulse until the first direction lands, so the wait
        // reads as "thinking" instead of a frozen page.
        private void ShowSkeleton()
        {
            // Clearing first keeps a repeated ask from stacking a second set of placeholders.
            _cards.Children.Clear();
            for (var i = 0; i < Directions; i++)
            {
                var card = PatternPageUi.Card(8);
                card.Margin = new Thickness(0, 0, 8, 8);
                var stack = new StackPanel();
                // A grey placeholder panel with a pale band sweeping across it.
                var thumb = new Grid { Height = 150 };
                thumb.Children.Add(new Border { CornerRadius = new CornerRadius(7), Background = new SolidColorBrush(Color.FromRgb(238, 241, 246)) });
                var shine = PixyMotion.CreateShimmerBar(150);
                shine.Opacity = 0.55;
                // The clipped, rounded border keeps the sweeping bar inside the placeholder's
                // corners.
                thumb.Children.Add(new Border { CornerRadius = new CornerRadius(7), ClipToBounds = true, Child = shine });
                stack.Children.Add(thumb);
                stack.Children.Add(new Border { Height = 10, Width = 120, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 9, 0, 0), Background = new SolidColorBrush(Color.FromRgb(227, 231, 238)) });
                stack.Children.Add(new Border { Height = 8, HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 7, 20, 0), Background = new SolidColorBrush(Color.FromRgb(236, 239, 244)) });
                stack.Children.Add(new Border { Height = 8, Width = 90, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 5, 0, 2), Background = new SolidColorBrush(Color.FromRgb(236, 239, 244)) });
                card.Child = stack;
                _cards.Children.Add(card);
                PixyMotion.FadeIn(card, 3);
            }
            // Tones down the manual link while loading; Done turns it back to normal.
            Quiet(true);
        }

        /// <summary>
        /// Styles the "Show me all options" link: on gives no border, a transparent background and
        /// 75% opacity, and off gives a 1-unit border and the card background.
        /// </summary>
        private void Quiet(bool on)
        {
            if (_manual == null) return;
            _manual.BorderThickness = new Thickness(on ? 0 : 1);
            _manual.Background = on ? Brushes.Transparent : PixyStyles.CardBackgroundBrush;
            _manual.Opacity = on ? 0.75 : 1;
        }

        public FrameworkElement Body { get; }

        /// <summary>
        /// Lays out, from top to bottom: the surface card, the banner, the heading row, the status
        /// line, the card grid, the manual link and the restore link. No request is made here.
        /// </summary>
        public AiSuggestionsPage(PatternUI ui)
        {
            _ui = ui;
            var stack = new StackPanel { Margin = new Thickness(0, 0, 4, 4) };

            // The surface the model will analyse — shown before anything is requested, so the user always sees
            // exactly what Pixy read.
            _surfaceCard = PatternPageUi.Card(10);
            var surfaceStack = new StackPanel();
            surfaceStack.Children.Add(PatternPageUi.Title("Pixy analysed this surface", null, "The same reading the local planner uses."));
            // A placeholder chip, removed when ShowSurface clears the panel.
            _surface.Children.Add(PatternPageUi.Chip(PixyLocalizer.T("Reading what Pixy sees…")));
            surfaceStack.Children.Add(_surface);
            _surfaceCard.Child = surfaceStack;
            stack.Children.Add(_surfaceCard);

            // Collapsed until ShowBanner sets its text. ShowBanner casts Child to TextBlock, so
            // the child has to stay a TextBlock.
            _banner = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 244, 224)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed,
                Child = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Foreground = PixyStyles.TextPrimaryBrush }
            };
            stack.Children.Add(_banner);

            var heading = new DockPanel { Margin = new Thickness(2, 2, 0, 2), LastChildFill = true };
            _again = PatternPageUi.IconButton(PixyIcons.Refresh, PixyLocalizer.T("Ask the AI again"));
            // Passes again so a fresh ask gets past the _started check, though it is still refused
            // while _busy.
            _again.Click += (s, e) => Start(true);
            // Docked right and added first, so it sits at the far right with the spinner just to
            // its left; the heading text fills the rest because LastChildFill is set.
            DockPanel.SetDock(_again, Dock.Right);
            heading.Children.Add(_again);
            _spinner = PixyMotion.CreateSpinner(14, PixyStyles.PrimaryBlueBrush);
            _spinner.Margin = new Thickness(0, 0, 8, 0);
            _spinner.Visibility = Visibility.Collapsed;
            DockPanel.SetDock(_spinner, Dock.Right);
            heading.Children.Add(_spinner);
            _heading = new TextBlock
            {
                Text = PixyLocalizer.T("Suggested ways to pattern this"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = PixyStyles.PrimaryBlueBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            heading.Children.Add(_heading);
            stack.Children.Add(heading);
            _status = PatternPageUi.Muted("");
            _status.Margin = new Thickness(2, 0, 0, 8);
            PatternPageUi.CollapseWhenEmpty(_status);
            stack.Children.Add(_status);
            stack.Children.Add(_cards);

            var manual = _manual = PatternPageUi.LinkButton(PixyIcons.Grid, PixyLocalizer.T("Show me all options"));
            manual.ToolTip = PixyLocalizer.T("Skip the suggestions — arrange the layout by hand.");
            // Opens the explorer with no preset and no direction.
            manual.Click += (s, e) => _ui.ShowExplorePage(null, null);
            manual.Margin = new Thickness(0, 2, 0, 6);
            stack.Children.Add(manual);

            _restore = PatternPageUi.LinkButton(PixyIcons.Undo, PixyLocalizer.T("Restore what I had before"));
            _restore.ToolTip = PixyLocalizer.T("Put back the settings you had stored on this element before Pixy ran.");
            _restore.Click += (s, e) =>
            {
                _ui.RestoreBeforeAi();
                // Refresh comes after the restore so the link hides itself if nothing is left to
                // restore.
                Refresh();
                _status.Text = PixyLocalizer.T("Your previous pattern settings are back.");
            };
            stack.Children.Add(_restore);

            Body = PatternPageUi.Scroll(stack);
            // Sets the restore link's first visibility from the current PatternUI state.
            Refresh();
        }

        // The "Restore what I had" link appears only once Pixy has actually stored settings this session.
        internal void Refresh()
        {
            _restore.Visibility = _ui.CanRestoreBeforeAi ? Visibility.Visible : Visibility.Collapsed;
        }

        // Device status can arrive after the user has already landed here, so the page re-checks the route on
        // every status event instead of only in Start.
        internal void AiStateChanged()
        {
            // A route of None means neither a cloud nor a local model can be used right now.
            var openable = PatternUI.AiRoute(out _) != ToolAiRoute.None;
            // Even with a route available, the button stays disabled while a request is running.
            _again.IsEnabled = openable && !_busy;
            if (!openable) ShowBanner(PixyLocalizer.T("Offline and no local model — this page can't run right now."));
        }

        // The directions on screen, kept so a theme change can draw their cards again.
        private (List<PatternAiDirection> Directions, PatternSurfaceBrief Brief)? _shown;

        /// <summary>Draws the shown cards again (after a theme change), without a new request.</summary>
        internal void Invalidate()
        {
            // Once the page has been left, nothing is redrawn.
            if (_gone) return;
            Refresh();
            // fresh: false skips the pop-in animation and reuses the stored previews, so no model
            // call or solve happens.
            if (_shown is { } shown) Render(shown.Directions, shown.Brief, fresh: false);
        }

        /// <summary>The page host's leave action: the page is gone.</summary>
        internal void BackToHome() => Gone();

        internal void Gone()
        {
            // Set before cancelling so that any continuation resumed by the cancellation sees it
            // and returns.
            _gone = true;
            // Any exception from Cancel is swallowed, so leaving the page cannot fail.
            try { _cancel?.Cancel(); } catch { }
        }

        private void ShowBanner(string text)
        {
            ((TextBlock)_banner.Child).Text = text;
            _banner.Visibility = Visibility.Visible;
        }

        private void Working(bool on) => _spinner.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Flow: check the route, show skeletons, read the brief, request the model, parse, then
        /// ShowDirections. Each failure path ends in Done with a status text and a choice about
        /// retrying.
        /// </summary>
        internal void Start(bool again = false)
        {
            // && binds tighter than ||, so this returns when busy, or when already started and
            // this is not an explicit ask again.
            if (_busy || _started && !again) return;
            // Set before the route check, so an unavailable route still counts as started; only
            // Start(true) tries again later.
            _started = true;
            var route = PatternUI.AiRoute(out var ai);
            if (route == ToolAiRoute.None)
            {
                ShowBanner(PixyLocalizer.T("Offline and no local model — this page can't run right now."));
                _again.IsEnabled = false;
                SysaVikGate.ShowNeeded("Pixy settings", false);
                return;
            }
            _busy = true;
            _again.IsEnabled = false;
            Working(true);
            ShowSkeleton();
            _heading.Text = PixyLocalizer.T("Thinking about this surface…");
            _status.Text = PixyLocalizer.T("Reading what Pixy sees…");
            // The async callback checks _gone before touching the page, because the reply can
            // arrive after the user has left.
            _ui.ReadSurfaceBrief(async (brief, error) =>
            {
                if (_gone) return;
                if (error != null || brief == null)
                {
                    // If brief is null with no error, the message ends right after the colon.
                    Done(PixyLocalizer.T("Couldn't read the surface: ") + error, false);
                    return;
                }
                ShowSurface(brief);
                _status.Text = route == ToolAiRoute.Local
                    ? PixyLocalizer.T("No internet — asking the model on this computer…")
                    : PixyLocalizer.T("Asking Pixy…");
                // Cancels a request left over from an earlier ask before its token source is
                // replaced.
                _cancel?.Cancel();
                _cancel = new CancellationTokenSource();
                string response = null;
                string cloudProblem = null;
                // Decides, from the model and the route, whether project context goes into the
                // prompt and the request.
                var project = StructuredAiCompatibility.MayShareProject(ai, route);
                try
                {
                    // Asks with the system prompt, a user prompt built from the brief, the
                    // direction count and the schema. Each call gets a new GUID in "N" format,
                    // which is 32 hex digits with no hyphens.
                    response = await StructuredAiCompatibility.Request(
                        ai,
                        PatternAiPlanner.SystemPrompt(),
                        PatternAiPlanner.UserPrompt(brief, Directions, project),
                        PatternAiPlanner.ResponseSchema(Directions),
                        1400, _cancel.Token, project, Guid.NewGuid().ToString("N"));
                }
                catch (OperationCanceledException) { _busy = false; return; }
                catch (Exception e)
                {
                    response = null;
                    // A null message here falls through to the no-response branch below.
                    cloudProblem = StructuredAiCompatibility.CloudProblem(ai, e);
                }
                if (_gone) return;
                // A cloud problem with a message shows that message and allows another ask.
                if (response == null && cloudProblem != null)
                {
                    ShowBanner(cloudProblem + " " + PixyLocalizer.T("Pixy can still suggest from the settings it already has."));
                    Done(PixyLocalizer.T("Couldn't get suggestions."), true);
                    return;
                }
                if (response == null)
                {
                    // On the cloud route this calls RestLocalAi, then the route is checked again.
                    // The variable named cloud is true when any route is still available, and that
                    // picks the banner text and whether retrying is allowed.
                    if (route == ToolAiRoute.Cloud) PatternUI.RestLocalAi();
                    var cloud = PatternUI.AiRoute(out _) != ToolAiRoute.None;
                    ShowBanner(cloud
                        ? PixyLocalizer.T("Offline — the local model didn't respond. Pixy can still suggest from its presets.")
                        : PixyLocalizer.T("The local model didn't respond in time — ask again, or arrange the layout by hand."));
                    Done(PixyLocalizer.T("Couldn't get suggestions."), cloud);
                    return;
                }
                // Parse receives the brief's current mode along with the raw reply.
                var directions = PatternAiPlanner.Parse(response, brief.CurrentMode);
                if (directions.Count == 0)
                {
                    // A reply that parses to no directions still allows another ask.
                    Done(PixyLocalizer.T("The model didn't return usable directions — try again."), true);
                    return;
                }
                ShowDirections(directions, brief);
            });
        }

        /// <summary>
        /// Fills the surface card with chips for size, facing, orientation, openings and flatness,
        /// and puts the full description in a tooltip.
        /// </summary>
        private void ShowSurface(PatternSurfaceBrief b)
        {
            var inv = CultureInfo.InvariantCulture;
            _surface.Children.Clear();
            // Invariant culture keeps '.' as the decimal sign, e.g. a width of 3.46 shows as
            // "3.5".
            _surface.Children.Add(PatternPageUi.Chip($"{b.Host} · {b.WidthM.ToString("0.0", inv)} × {b.HeightM.ToString("0.0", inv)} m"));
            if (b.Facing.Length > 0) _surface.Children.Add(PatternPageUi.Chip(PixyLocalizer.T("Facing ") + b.Facing));
            var orientation = b.Orientation;
            // The orientation is cut at the first " (", e.g. "Vertical (wall)" becomes "Vertical".
            // A match at index 0 is not cut, so the whole string is kept.
            var cut = orientation.IndexOf(" (", StringComparison.Ordinal);
            _surface.Children.Add(PatternPageUi.Chip(cut > 0 ? orientation.Substring(0, cut) : orientation));
            // OpeningShare is a fraction, e.g. 2 openings at 0.12 show as "2 openings · 12%".
            _surface.Children.Add(PatternPageUi.Chip(b.Openings == 0
                ? PixyLocalizer.T("No openings")
                : $"{b.Openings} {(b.Openings == 1 ? PixyLocalizer.T("opening") : PixyLocalizer.T("openings"))} · {(b.OpeningShare * 100).ToString("0", inv)}%"));
            _surface.Children.Add(PatternPageUi.Chip(b.Planar ? PixyLocalizer.T("Flat") : PixyLocalizer.T("Curved")));
            _surfaceCard.ToolTip = PatternPageUi.Tip(b.Describe());
            foreach (UIElement child in _surface.Children) PixyMotion.FadeIn(child, 3);
        }

        /// <summary>
        /// Ends a request: it clears _busy, hides the spinner, restores the manual link, drops the
        /// skeletons, sets the status and decides whether the refresh button is enabled.
        /// </summary>
        private void Done(string status, bool allowAgain)
        {
            _busy = false;
            Working(false);
            Quiet(false);
            // Skeleton cards carry no hand cursor; drop them once the state settles.
            if (_cards.Children.Count > 0 && _cards.Children[0] is Border placeholder && placeholder.Cursor == null)
                _cards.Children.Clear();
            // A heading still ending in the ellipsis is the loading text, so it is put back to the
            // normal title.
            if (_heading.Text.EndsWith("…", StringComparison.Ordinal))
                _heading.Text = PixyLocalizer.T("Suggested ways to pattern this");
            _status.Text = status;
            // Retrying needs both the caller's permission and a usable route at this moment.
            _again.IsEnabled = allowAgain && PatternUI.AiRoute(out _) != ToolAiRoute.None;
        }

        /// <summary>
        /// Builds an option set for each direction, shows the cards at once, then solves layouts
        /// for the buildable ones and redraws them with thumbnails.
        /// </summary>
        private void ShowDirections(List<PatternAiDirection> directions, PatternSurfaceBrief brief)
        {
            // One option set per direction, computed once: the preview renders from it and the card opens
            // without a second solve.
            var opened = new List<ExplorerCandidate>();
            foreach (var direction in directions)
            {
                PatternOptions options = null;
                // A direction whose options throw or come back null is marked "Not buildable" and
                // left out of the layout solve.
                try { options = _ui.OptionsForDirection(direction); }
                catch { }
                direction.Preview = new ExplorerCandidate
                {
                    Options = options,
                    Error = options == null ? "Not buildable" : null
                };
                // E.g. with 4 directions where one throws, 3 previews go to ComputeLayouts and the
                // fourth card shows "Choose".
                if (options != null) opened.Add(direction.Preview);
            }
            _ui.KeepUserSettings();

            // Called before the heading is set so Done's ellipsis check cannot overwrite the count
            // below.
            Done(PixyLocalizer.T("Happy with one? Open it — nothing is generated until you do."), allowAgain: true);
            // E.g. 3 parsed directions give "3 directions — open one to see it for real".
            _heading.Text = string.Format(PixyLocalizer.T("{0} directions — open one to see it for real"), directions.Count);
            Render(directions, brief, fresh: true);

            // With no buildable direction there is nothing to solve, so the spinner stays off.
            if (opened.Count == 0) return;
            Working(true);
            // The callback redraws without animation so the thumbnails replace the spinners in
            // place, then clears the status.
            _ui.ComputeLayouts(opened, () =>
            {
                if (_gone) return;
                Working(false);
                Render(directions, brief, fresh: false);
                _status.Text = "";
            });
        }

        /// <summary>
        /// Stores the directions for Invalidate and rebuilds every card. When fresh, the pop-in
        /// delays step by 90 per card, e.g. the third card gets 180.
        /// </summary>
        private void Render(List<PatternAiDirection> directions, PatternSurfaceBrief brief, bool fresh)
        {
            _shown = (directions, brief);
            _cards.Children.Clear();
            var i = 0;
            foreach (var d in directions)
            {
                var card = Card(d, brief);
                _cards.Children.Add(card);
                if (fresh) PixyMotion.PopIn(card, i++ * 90);
            }
        }

        /// <summary>
        /// Builds one clickable card: a thumbnail, the name, chips for pattern and mode, a tooltip
        /// with the reasoning and settings, and a click handler that prepares the direction and
        /// opens the explorer.
        /// </summary>
        private FrameworkElement Card(PatternAiDirection d, PatternSurfaceBrief brief)
        {
            var inv = CultureInfo.InvariantCulture;
            var card = PatternPageUi.Card(8);
            card.Margin = new Thickness(0, 0, 8, 8);
            card.Cursor = Cursors.Hand;
            var stack = new StackPanel();

            var layout = d.Preview;
            // A thumbnail needs a preview with no error and a solved Outer.
            var ready = layout != null && layout.Error == null && layout.Outer != null;
            // While the layout solves, a neutral holder sits in the same size the real image gets, so nothing
            // shifts when it lands.
            var thumb = new Border
            {
                Height = 150,
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                BorderBrush = PixyStyles.CardBorderBrush,
                Background = Brushes.White,
                ClipToBounds = true
            };
            if (ready)
            {
                // The 240×150 thumbnail is scaled uniformly into the 150-high frame.
                thumb.Child = new Viewbox { Stretch = Stretch.Uniform, Child = ExplorerView.Thumbnail(layout, 240, 150) };
                PixyMotion.FadeIn(thumb.Child, 2);
            }
            else if (layout == null || layout.Error == null)
            {
                var holder = PixyMotion.CreateSpinner(16, PixyStyles.TextSecondaryBrush);
                holder.HorizontalAlignment = HorizontalAlignment.Center;
                holder.VerticalAlignment = VerticalAlignment.Center;
                thumb.Child = holder;
            }
            else thumb.Child = new TextBlock { Text = PixyLocalizer.T("Choose"), FontSize = 11, Foreground = PixyStyles.TextSecondaryBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(thumb);

            var head = new DockPanel { Margin = new Thickness(0, 7, 0, 0) };
            var info = PixyIcons.Icon(PixyIcons.Info, PixyStyles.PrimaryBlueBrush, 15);
            info.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(info, Dock.Right);
            head.Children.Add(info);
            head.Children.Add(new TextBlock { Text = d.Name, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = PixyStyles.PrimaryBlueBrush, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(head);

            var tags = new WrapPanel();
            // A missing "Pattern" key gives a pair whose Value is null, so the brief's current
            // pattern is used, and "" if that is missing too.
            var pattern = d.Base.FirstOrDefault(kv => kv.Key == "Pattern").Value ?? brief?.CurrentPattern ?? "";
            var mode = d.Base.FirstOrDefault(kv => kv.Key == "Mode").Value ?? brief?.CurrentMode ?? "";
            if (pattern.Length > 0) tags.Children.Add(PatternPageUi.Chip(pattern));
            if (mode.Length > 0) tags.Children.Add(PatternPageUi.Chip(mode));
            if (ready)
                tags.Children.Add(PatternPageUi.Chip(
                    (layout.Ratio * 100).ToString("0", inv) + " of the element" + (layout.Holes ? PixyLocalizer.T(" · with openings") : PixyLocalizer.T(" · no openings")), true));
            stack.Children.Add(tags);
            card.Child = stack;

            // The pattern name appears bare, and the other keys appear as label, value and unit,
            // e.g. a key in cm gives "Label 12 cm".
            var settings = string.Join(", ", d.Base.Select(kv =>
                kv.Key == "Pattern" ? kv.Value : PatternAiPlanner.Label(kv.Key) + " " + kv.Value + Suffix(kv.Key)));
            var axesLine = PixyLocalizer.T("Twists the other way too: ");
            // Each axis reads from its minimum at the centre to its maximum, with the unit suffix
            // added.
            var axes = string.Join(", ", d.Axes.Select(a =>
                PatternAiPlanner.Label(a.Axis) + " " + Tortabex.Pet.ToolSettings.PixyToolSettings.Format(a.Min) +
                "° at the centre → " + Tortabex.Pet.ToolSettings.PixyToolSettings.Format(a.Max) + Suffix(a.Axis)));
            var tuning = "Pixy aims for " + d.TargetPercent.ToString("0", inv) +
                         "% of the element, with pieces at least " + d.MinPieceCm.ToString("0.#", inv) + " cm" +
                         (d.PreferEven ? ", keeping the pieces even" : ", tucking what won't fit in a corner");
            // The tooltip combines the reasoning, the settings, the axes, the tuning and any
            // snapped values, the last only when Adjusted is not empty.
            var detail = d.Why + "\n" + settings + "\n" + axesLine + axes + tuning +
                         (d.Adjusted.Count > 0 ? "\n" + PixyLocalizer.T("A few values were snapped to settings that work: ") + string.Join(", ", d.Adjusted) : "");
            card.ToolTip = PatternPageUi.Tip(detail);
            card.MouseEnter += (s, e) => PixyMotion.BorderTo(card, Color.FromRgb(180, 191, 212));
            card.MouseLeave += (s, e) => PixyMotion.BorderTo(card, PixyStyles.CardBorder);
            PixyMotion.AttachPress(card, 1.015, 0.985);
            // Prepares the direction asynchronously, then opens the explorer with the preset or
            // shows the error.
            card.MouseLeftButtonUp += async (s, e) =>
            {
                e.Handled = true;
                // Turning off hit testing works as a lock, so a second release cannot start
                // another prepare while one is running.
                if (!card.IsHitTestVisible) return;
                card.IsHitTestVisible = false;
                card.Opacity = 0.6;
                _status.Text = string.Format(PixyLocalizer.T("Preparing {0}…"), d.Name);
                ExplorerPreset preset = null;
                string error = null;
                // An exception is turned into its message and takes the same path as a returned
                // error.
                try { (error, preset) = await _ui.PrepareDirectionAsync(d); }
                catch (Exception ex) { error = ex.Message; }
                // The card is restored whether the prepare worked or failed, so the user can try
                // again.
                card.IsHitTestVisible = true;
                card.Opacity = 1;
                if (_gone) return;
                // The restore link is checked again because the restore state can have changed
                // while preparing.
                Refresh();
                if (error == null && preset != null)
                {
                    _status.Text = string.Format(PixyLocalizer.T("Opening {0}…"), d.Name);
                    _ui.ShowExplorePage(preset, d);
                }
                else
                {
                    _status.Text = PixyLocalizer.T("Couldn't open that one: ") + error;
                }
            };
            return card;
        }

        /// <summary>
        /// Turns a settings key's unit into display text: "" or "—" give nothing, "%" and "°"
        /// attach directly, and other units get a leading space, e.g. "cm" becomes " cm".
        /// </summary>
        internal static string Suffix(string key)
        {
            var u = PatternAiPlanner.Unit(key);
            return u is "" or "—" ? "" : u == "%" || u == "°" ? u : " " + u;
        }
    }
}
