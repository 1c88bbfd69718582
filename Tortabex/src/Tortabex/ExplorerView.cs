/*
 * Builds a scrollable panel where the user picks up to three settings of the current pattern tool,
 * gives each a numeric range, and generates sampled value combinations. Run turns the rows into
 * candidates and asks the PatternUI for options for each one. It passes the valid candidates to
 * ComputeLayouts, and in the callback scores each against the target, minimum-piece and form knobs
 * before Show paints one card per candidate. Candidate 0 is the live design, carried along so its
 * ratio can seed the target. The pattern type captured at construction is checked again before
 * each run, and Gone stops a late callback from painting.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Tortabex.PatternLab;
using Tortabex.Pet.ToolSettings;

namespace Tortabex;

/// <summary>Design Explorer: explores the value combinations of a tool's varying knobs, evaluates ALL of them live in read-only Revit, and lets you preview / insert candidates as alternatives. Thin UI over the tool's live seam PatternUI.</summary>
internal sealed class ExplorerView
{
    private readonly PatternUI _ui;
    private readonly TextBlock _status;
    private readonly FrameworkElement _resultsHead;
    private readonly FrameworkElement _spinner;
    private readonly Button _run;
    private readonly List<SettingDef> _defs;
    /// <summary>
    /// Pattern type read once at construction; Run compares it with the live one and refuses to run
    /// when they differ.
    /// </summary>
    private readonly string _pattern;
    private readonly ExplorerPreset _preset;
    /// <summary>
    /// Set by Gone; the compute callback returns early when it is true, so results never land in a
    /// detached view.
    /// </summary>
    private bool _gone;
    /// <summary>
    /// Start triggers a first run with whatever the default picks or the preset put into the rows.
    /// </summary>
    internal void Start() { Run(); }
    internal void Gone() { _gone = true; }
    /// <summary>
    /// One tuple per vary row, three in all; each combo's item index is the setting's index in
    /// _defs plus one, because item 0 is the off entry.
    /// </summary>
    private readonly List<(ComboBox cb, TextBox from, TextBox to)> _vary = new();
    private readonly TextBox _target = new();
    private readonly TextBox _minPiece = new() { Text = "5" };
    private readonly TextBox _count = new() { Text = "9" };
    private readonly TextBox _seed = new() { Text = "1" };
    private readonly ComboBox _form = new();
    /// <summary>
    /// Two cards per row, cleared and refilled by Show on each completed run.
    /// </summary>
    private readonly UniformGrid _results = new() { Columns = 2 };
    public FrameworkElement Body { get; }

    public ExplorerView(PatternUI ui, ExplorerPreset preset, FrameworkElement header)
    {
        _ui = ui;
        _preset = preset;
        // Asks for options with no overrides to learn the active pattern type, falling back to an
        // empty string when the seam returns null.
        _pattern = ui.OptionsWith(new Dictionary<string, string>())?.PatternType ?? "";
        var stack = new StackPanel { Margin = new Thickness(0, 0, 4, 4) };
        if (header is not null) stack.Children.Add(header);
        var card = PatternPageUi.Card(10);
        var body = new StackPanel();
        body.Children.Add(PatternPageUi.Title(Txt.DesignExplorer, _pattern));
        // Every row's combo lists these settings in this order, which is why SelectedIndex and
        // _defs indices differ by one.
        _defs = ui.ExplorableSettings();
        for (var i = 0; i < 3; i++)
        {
            var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(64) });
            var cb = new ComboBox { Height = 28 };
            PixyStyles.StyleComboBoxModern(cb, 32);
            cb.Items.Add(new ComboBoxItem { Content = PixyLocalizer.T(Txt.VaryOff), Tag = null });
            foreach (var d in _defs) cb.Items.Add(new ComboBoxItem { Content = d.Label + (d.Unit?.Length > 0 ? $" · {d.Unit}" : ""), Tag = d });
            var from = new TextBox { Height = 28, TextAlignment = TextAlignment.Center };
            var to = new TextBox { Height = 28, TextAlignment = TextAlignment.Center };
            PixyStyles.StyleTextBoxRounded(from, 32); PixyStyles.StyleTextBoxRounded(to, 32);
            from.ToolTip = PixyLocalizer.T(Txt.VaryMinTip);
            to.ToolTip = PixyLocalizer.T(Txt.VaryMaxTip);
            // The handler is attached before the defaults below set SelectedIndex, so those
            // selections already fill or clear this row's range boxes.
            cb.SelectionChanged += (_, _) => DefaultRange(cb, from, to);
            var sep = new TextBlock { Text = "→", Foreground = PixyStyles.TextSecondaryBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(from, 2); Grid.SetColumn(sep, 3); Grid.SetColumn(to, 4);
            grid.Children.Add(cb); grid.Children.Add(from); grid.Children.Add(sep); grid.Children.Add(to);
            body.Children.Add(grid);
            _vary.Add((cb, from, to));
        }

        // Defaults: the tool's own well-known knobs pre-selected, ranges from current values.
        var defaults = new[] { "pitch", "packing", "rotation", "flip", "bias", "divisions", "flow", "throttle" };
        // Keeps the first two keys from the list that the tool actually exposes, in list order;
        // e.g. a tool exposing rotation and pitch gets pitch, then rotation.
        var picks = defaults.Select(k => _defs.FindIndex(d => d.Key == k)).Where(i => i >= 0).Take(2).ToList();
        for (var i = 0; i < picks.Count; i++) _vary[i].cb.SelectedIndex = picks[i] + 1;
        // Remaining rows select the off item, which empties and disables their range boxes through
        // DefaultRange.
        for (var i = picks.Count; i < 3; i++) _vary[i].cb.SelectedIndex = 0;
        card.Child = body;
        stack.Children.Add(card);

        // Scoring knobs
        var scoreCard = PatternPageUi.Card(10);
        var ss = new StackPanel();
        ss.Children.Add(PatternPageUi.Title(Txt.ScoreRules));
        _form.Items.Add(new ComboBoxItem { Content = PixyLocalizer.T(Txt.FormEven) });
        _form.Items.Add(new ComboBoxItem { Content = PixyLocalizer.T(Txt.FormMixed) });
        _form.SelectedIndex = 0;
        _form.Height = 28;
        PixyStyles.StyleComboBoxModern(_form, 32);
        var g = new Grid();
        var weights = new[] { 1.0, 0.0, 76.0, 14.0, 1.0, 0.0, 76.0 };   // col widths; 1 = star
        // A weight of exactly 1 becomes a star column and any other value fixed pixels: labels go
        // in star columns 0 and 4, controls in the 76 px columns 2 and 6, with a 14 px gap in
        // column 3.
        foreach (var w in weights) g.ColumnDefinitions.Add(new() { Width = w == 1.0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });
        Knob(g, 0, 0, Txt.Target, _target, Txt.TipTarget);
        Knob(g, 0, 4, Txt.MinPiece, _minPiece, Txt.TipMinPiece);
        Knob(g, 1, 0, Txt.FormLbl, _form, Txt.TipForm);
        Knob(g, 1, 4, Txt.Count, _count, Txt.TipCount);
        Knob(g, 2, 0, Txt.Seed, _seed, Txt.TipSeed);
        ss.Children.Add(g);
        scoreCard.Child = ss;
        stack.Children.Add(scoreCard);

        _run = PixyStyles.CreateStyledButton(PixyLocalizer.T(Txt.RunExplorer), false, 36, 13);
        _run.Click += (_, _) => Run();
        PixyMotion.AttachPress(_run); PixyMotion.AttachRipple(_run);
        stack.Children.Add(_run);
        var statusDock = new DockPanel { Margin = new Thickness(2, 6, 0, 8) };
        _spinner = PixyMotion.CreateSpinner(13, PixyStyles.PrimaryBlueBrush);
        _spinner.Margin = new Thickness(0, 0, 8, 0);
        _spinner.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(_spinner, Dock.Left);
        statusDock.Children.Add(_spinner);
        _status = PatternPageUi.Muted("");
        PatternPageUi.CollapseWhenEmpty(_status);
        statusDock.Children.Add(_status);
        stack.Children.Add(statusDock);
        _resultsHead = PatternPageUi.Title(PixyLocalizer.T(Txt.Results));
        _resultsHead.Visibility = Visibility.Collapsed;
        _resultsHead.Margin = new Thickness(2, 0, 0, 6);
        stack.Children.Add(_resultsHead);
        _results.Margin = new Thickness(0, 0, -8, 0);
        stack.Children.Add(_results);
        Body = PatternPageUi.Scroll(stack);
        // The preset is applied last so its ranges overwrite whatever DefaultRange filled in for
        // the default picks.
        if (preset is not null) ApplyPreset(preset);
    }

    /// <summary>
    /// Each preset axis whose key exists among the explorable settings claims the next row; a
    /// repeated setting and axes beyond the third row are dropped. If no axis matches, the default
    /// picks stay. Selecting a combo fires DefaultRange first, then the preset's bounds overwrite
    /// those boxes.
    /// </summary>
    private void ApplyPreset(ExplorerPreset preset)
    {
        // Axes → matching row's knob (by key), with the preset's range.
        var rows = new List<(int idx, double f, double t)>();
        foreach (var a in preset.Axes)
        {
            var i = _defs.FindIndex(d => d.Key == a.Key);
            if (i >= 0 && rows.All(r => r.idx != i) && rows.Count < _vary.Count) rows.Add((i, a.From, a.To));
        }
        if (rows.Count > 0)
        {
            for (var i = 0; i < _vary.Count; i++)
            {
                if (i < rows.Count)
                {
                    _vary[i].cb.SelectedIndex = rows[i].idx + 1; var d = _defs[rows[i].idx]; _vary[i].from.Text = PixyToolSettings.Format(Round(rows[i].f)); _vary[i].to.Text = PixyToolSettings.Format(Round(rows[i].t));

                    // Integer settings round to whole numbers and others to two decimals, e.g.
                    // 12.345 shows as 12.35.
                    double Round(double v) => d.Kind == SettingKind.Integer ? Math.Round(v) : Math.Round(v, 2);
                }
                else _vary[i].cb.SelectedIndex = 0;
            }
        }
        // Target shows as a whole percent and minimum piece to one decimal; PreferEven maps to
        // form item 0.
        _target.Text = PixyToolSettings.Format(Math.Round(preset.TargetPercent));
        _minPiece.Text = PixyToolSettings.Format(Math.Round(preset.MinPieceCm, 1));
        _form.SelectedIndex = preset.PreferEven ? 0 : 1;
    }

    /// <summary>
    /// Proposes a range around the setting's current value, from half of it to 1.6 times it, held
    /// inside the setting's bounds. Example: current pitch 20 with bounds 5..100 gives 10 → 32.
    /// When the current text doesn't parse, the setting's Min (or 0) is used.
    /// </summary>
    private void DefaultRange(ComboBox cb, TextBox from, TextBox to)
    {
        if (cb.SelectedItem is not ComboBoxItem { Tag: SettingDef d })
        {
            from.Text = ""; to.Text = "";                      // OFF — nothing to set
            from.IsEnabled = to.IsEnabled = false;
            return;
        }
        from.IsEnabled = to.IsEnabled = true;
        var mid = PixyToolSettings.TryNumber(_ui.CurrentText(d.Key), out var c) ? c : d.Min.GetValueOrDefault();
        var lo = d.Min.GetValueOrDefault(double.MinValue); var hi = d.Max.GetValueOrDefault(double.MaxValue);
        // Keys ending in -rule instead start at the lower bound and span up to 999 above it,
        // capped at the upper bound.
        var ratioKey = d.Key.EndsWith("-rule", StringComparison.Ordinal);
        var a = ratioKey ? lo : Math.Max(lo, mid * 0.5);
        // When the current value is zero or negative, the upper end falls back to half the
        // setting's Max, or 0.5 if it has none.
        var b = ratioKey ? Math.Min(hi, lo + 999) : Math.Min(hi, mid <= 0 ? d.Max.GetValueOrDefault(1) * 0.5 : mid * 1.6);
        if (d.Key == "rotation") { a = 0; b = 90; }           // avoid the axial [0,180) trap as a default
        // Keeps the range non-empty: an upper end at or below the lower becomes one above it,
        // still capped by the bound.
        if (b <= a) b = Math.Min(hi, a + 1);
        from.Text = PixyToolSettings.Format(d.Kind == SettingKind.Integer ? Math.Round(a) : Math.Round(a, 2));
        to.Text = PixyToolSettings.Format(d.Kind == SettingKind.Integer ? Math.Round(b) : Math.Round(b, 2));
    }

    /// <summary>
    /// Parses a box with the tool's number parser and returns the fallback for empty or unparsable
    /// text.
    /// </summary>
    private static double Num(TextBox t, double fallback) => PixyToolSettings.TryNumber(t.Text, out var n) ? n : fallback;

    /// <summary>
    /// Candidates are built and validated synchronously. Only layout computation and scoring run
    /// inside ComputeLayouts' callback, and the Run button stays disabled until that callback
    /// fires.
    /// </summary>
    private void Run()
    {
        // Validate through the seam first: the candidates must fit this tool.
        if (_ui.OptionsWith(new Dictionary<string, string>())?.PatternType != _pattern) { _status.Text = PixyLocalizer.T(Txt.ExpModal); return; }   // a Revit selection change swapped the pattern page → the dock unmounted us; don't run on a foreign UI
        var vary = _vary.Where(v => v.cb.SelectedItem is ComboBoxItem { Tag: SettingDef }).Select(v => (d: (SettingDef)((ComboBoxItem)v.cb.SelectedItem).Tag, from: Num(v.from, 0), to: Num(v.to, 0)))
            .GroupBy(t => t.d.Key).Select(g => g.First()).ToList();   // dedupe (two rows can't pick the same setting — latest would silently win)
        if (vary.Count == 0) { _status.Text = PixyLocalizer.T(Txt.ExpPickOne); return; }

        // Count is clamped to 2..24 and defaults to 9: "30" yields 24 and "1" yields 2. The seed
        // is truncated to an int.
        var count = (int)Math.Max(2, Math.Min(24, Num(_count, 9)));
        var seed = (int)Num(_seed, 1);
        // Index 0 is the live design with no overrides; its Values record the current text of each
        // varied setting so its card lists them too.
        var candidates = new List<ExplorerCandidate>
        {
            new() { Index = 0, IsCurrent = true, Options = _ui.OptionsWith(new Dictionary<string, string>()) },
        };
        foreach (var (d, _, _) in vary) candidates[0].Values[d.Key] = _ui.CurrentText(d.Key);
        // For candidate i and axis r, samples[i][r] is the factor that places the value within
        // that axis's range below.
        var samples = ExplorerScoring.Samples(count, vary.Count, seed);
        for (var i = 0; i < count; i++)
        {
            var c = new ExplorerCandidate { Index = i + 1 };
            for (var r = 0; r < vary.Count; r++)
            {
                var (d, from, to) = vary[r];
                // From and to may be typed in either order, and the span is also clamped to the
                // setting's own Min and Max.
                var lo = Math.Max(d.Min.GetValueOrDefault(double.MinValue), Math.Min(from, to)); var hi = Math.Min(d.Max.GetValueOrDefault(double.MaxValue), Math.Max(from, to));
                // Example: an integer axis 10 → 32 with sample 0.5 gives 10 + 22 × 0.5 = 21.
                var v = lo + (hi - lo) * samples[i][r];
                v = d.Kind == SettingKind.Integer ? Math.Round(v) : Math.Round(v, 2);
                c.Values[d.Key] = PixyToolSettings.Format(v);
            }
            c.Options = _ui.OptionsWith(c.Values);
            // A null Options marks the combination as rejected by the tool; it keeps a card
            // showing the error but is left out of the computation.
            if (c.Options is null) c.Error = Txt.ExpInvalid;
            candidates.Add(c);
        }
        // If even the unmodified options are null, the run stops here, before the button is
        // disabled or anything is computed.
        if (candidates[0].Options is null) { _status.Text = PixyLocalizer.T(Txt.ExpTooComplex); return; }

        _run.IsEnabled = false;
        _spinner.Visibility = Visibility.Visible;
        _status.Text = PixyLocalizer.T(Txt.Computing);
        _ui.ComputeLayouts(candidates.Where(c => c.Options is not null).ToList(), () =>
        {
            if (_gone) return;   // the page was swapped mid-compute; no paint into the dead card
            _run.IsEnabled = true;
            _spinner.Visibility = Visibility.Collapsed;
            var current = candidates[0];
            // The target comes from a typed percent (55 → 0.55), else the live design's ratio,
            // else 0.40. It is then clamped to 0.02..0.98, so 120 becomes 0.98.
            double target; var explicitTarget = PixyToolSettings.TryNumber(_target.Text, out var tn);
            if (explicitTarget) target = tn / 100.0;
            else if (current.Error is null) target = current.Ratio; else target = 0.40;
            // An empty target box is filled with the live ratio as a whole percent, so the next
            // run uses it as an explicit value.
            if (_target.Text.Trim().Length == 0 && current.Error is null) _target.Text = PixyToolSettings.Format(Math.Round(current.Ratio * 100));
            target = Math.Max(0.02, Math.Min(0.98, target));
            // Every candidate is scored, the live one included; minimum piece is floored at 0, and
            // form item 0 selects the even preference.
            foreach (var c in candidates) ExplorerScoring.Score(c, target, Math.Max(0, Num(_minPiece, 5)), _form.SelectedIndex == 0);
            Show(candidates);
            // The status shows the requested count and the highest score among generated
            // candidates; count is at least 2, so that set is never empty.
            _status.Text = string.Format(PixyLocalizer.T(Txt.ExpFmt), count, candidates.Where(c => !c.IsCurrent).Max(c => c.Score));
        });
    }

    /// <summary>
    /// Sorting puts generated candidates before the live one, valid before errored, then by score
    /// descending, so the live design's card always comes last. Best is the top-scoring valid
    /// generated candidate, or none if all of them failed.
    /// </summary>
    private void Show(List<ExplorerCandidate> candidates)
    {
        _results.Children.Clear();
        _resultsHead.Visibility = Visibility.Visible;
        var best = candidates.Where(c => !c.IsCurrent && c.Error is null).OrderByDescending(c => c.Score).FirstOrDefault();
        var order = candidates.OrderBy(c => c.IsCurrent).ThenByDescending(c => c.Error is null).ThenByDescending(c => c.Score);
        var n = 0;
        foreach (var c in order)
        {
            var card = Card(c, c == best);
            _results.Children.Add(card);
            // Cards pop in 45 ms apart, with the delay capped from the ninth card on (360 ms).
            PixyMotion.PopIn(card, Math.Min(n++, 8) * 45);
        }
    }

    /// <summary>
    /// Builds one result card: a score header with an optional chip, a plan thumbnail, a value
    /// line, a tooltip, and Preview/Insert buttons. Errored candidates show a dash instead of a
    /// score and their error text instead of values.
    /// </summary>
    private FrameworkElement Card(ExplorerCandidate c, bool best)
    {
        var card = PatternPageUi.Card(7);
        card.Margin = new Thickness(0, 0, 8, 8);
        var stack = new StackPanel();
        var head = new DockPanel { LastChildFill = false };
        head.Children.Add(new TextBlock { Text = c.Error is not null ? "—" : c.Score.ToString("F1", CultureInfo.InvariantCulture), FontSize = 15, FontWeight = FontWeights.Bold, Foreground = PixyStyles.PrimaryBlueBrush, VerticalAlignment = VerticalAlignment.Center });
        if (best || c.IsCurrent)
        {
            // The live design gets the current chip and the best candidate the best chip,
            // highlighted through the second argument.
            var chip = PatternPageUi.Chip(c.IsCurrent ? PixyLocalizer.T(Txt.Current) : PixyLocalizer.T(Txt.Best), best);
            chip.Margin = new Thickness(0);
            chip.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(chip, Dock.Right);
            head.Children.Add(chip);
        }
        stack.Children.Add(head);

        // Thumbnail: plan view of the combined pattern, Viewbox-scaled to the card width.
        var thumb = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 4, 0, 0),
            Child = Thumbnail(c),
        };
        stack.Children.Add(new Border { CornerRadius = new CornerRadius(5), ClipToBounds = true, BorderBrush = PixyStyles.CardBorderBrush, BorderThickness = new Thickness(1), Child = thumb });

        var vals = Values(c);
        var meta = PatternPageUi.Muted(c.Error ?? vals);
        meta.FontSize = 11;
        meta.MaxHeight = 30;
        meta.TextTrimming = TextTrimming.WordEllipsis;
        meta.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(meta);

        // The tooltip repeats the full value or error text, because the line above is capped at 30
        // px with an ellipsis. It also appends the scorer's reasons when there are any.
        card.ToolTip = PatternPageUi.Tip((c.IsCurrent ? PixyLocalizer.T(Txt.ExpCurrent) + " · " : "") + (c.Error ?? vals) + (c.Why.Count > 0 ? "\n" + Txt.ExpWhy + string.Join(" · ", c.Why) : ""));

        // Actions (not for the current resolution — it already IS the live design)
        if (!c.IsCurrent && c.Error is null)
        {
            var bar = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            bar.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new() { Width = new GridLength(4) });
            bar.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            var preview = PixyStyles.CreateSecondaryButton(PixyLocalizer.T(Txt.Preview), false);
            var insert = PixyStyles.CreateStyledButton(PixyLocalizer.T(Txt.Insert), false, 28, 11.5);
            preview.Height = 28;
            preview.MinWidth = 0; insert.MinWidth = 0;
            preview.Padding = new Thickness(0);
            insert.Padding = new Thickness(0);
            preview.FontSize = 11.5;
            preview.ToolTip = PixyLocalizer.T(Txt.PreviewTip);
            insert.ToolTip = PixyLocalizer.T(Txt.InsertTip);
            // Both buttons pass the candidate's values to the seam: rebuild false previews,
            // rebuild true inserts, and the returned text becomes the status.
            preview.Click += async (_, _) => _status.Text = await _ui.ApplyAlternativeAsync(c.Values, rebuild: false);
            insert.Click += async (_, _) => _status.Text = await _ui.ApplyAlternativeAsync(c.Values, rebuild: true);
            PixyMotion.AttachPress(preview); PixyMotion.AttachPress(insert);
            Grid.SetColumn(insert, 2);
            bar.Children.Add(preview); bar.Children.Add(insert);
            stack.Children.Add(bar);
        }

        card.Child = stack;
        return card;
    }

    // The card's values, each labelled from the pattern tool's schema.
    internal static string Values(ExplorerCandidate c)
    {
        // A key the schema can't find is shown as its raw key; pairs print as label, space, value,
        // joined by " · ".
        var schema = ToolSchemas.All[PatternToolSettings.Schema.ToolId];
        return string.Join(" · ", c.Values.Select(v => (schema.Find(v.Key)?.Label ?? v.Key) + " " + v.Value));
    }

    /// <summary>Plan-view thumbnail of a candidate: navy fill = pattern, white = openings. Scales to the given <paramref name="width"/>×<paramref name="height"/> (card slot). Outer is coloured; holes (islands) win back the ground. Shapes capped for card-UI weight; openings get a stroke so wall slots read.</summary>
    internal static FrameworkElement Thumbnail(ExplorerCandidate c, double width = 278, double height = 150)
    {
        var canvas = new Canvas { Width = width, Height = height, Background = Brushes.White, ClipToBounds = true };
        // Returns an empty white canvas when the candidate, its outline or its extent is missing.
        if (c is null || c.Outer is null || c.W <= 0 || c.H <= 0) return canvas;
        // The fit uses 3% padding (at least 2 px) and one uniform scale, centred. Example at 278 ×
        // 150 with W 10, H 5: pad 4.5, scale min(26.9, 28.2) = 26.9, ox 4.5, oy 7.75.
        var pad = Math.Max(2, Math.Min(width, height) * 0.03);
        var scale = Math.Min((canvas.Width - 2 * pad) / c.W, (canvas.Height - 2 * pad) / c.H);
        var ox = (canvas.Width - c.W * scale) / 2;
        var oy = (canvas.Height - c.H * scale) / 2;
        Point P(V2 v) => new(ox + v.X * scale, canvas.Height - (oy + v.Y * scale));   // Y flipped to screen space

        Polygon Poly(List<V2> pts, Brush fill, Brush stroke)
        {
            var p = new Polygon { Fill = fill, Stroke = stroke, StrokeThickness = 0.6 };
            foreach (var v in pts) p.Points.Add(P(v));
            return p;
        }

        var navy = new SolidColorBrush(Color.FromRgb(19, 38, 75));
        var ground = new SolidColorBrush(Color.FromRgb(233, 237, 244));
        // Drawing order sets the look: outline first, then openings in white with a navy stroke,
        // then the shapes on top.
        canvas.Children.Add(Poly(c.Outer, c.Holes ? navy : ground, navy));
        foreach (var o in c.Openings ?? new List<List<V2>>()) canvas.Children.Add(Poly(o, Brushes.White, navy));
        // At most 3000 shapes are drawn; with holes they paint white over the navy outline,
        // otherwise navy over the light ground.
        foreach (var s in (c.Shapes ?? new List<List<V2>>()).Take(3000))
            canvas.Children.Add(Poly(s, c.Holes ? System.Windows.Media.Brushes.White : navy, null));   // holes: islands win back the ground (white); otherwise: plain pattern on ground
        return canvas;
    }

    /// <summary>
    /// Places a localized label at column col and the control two columns to its right, adding
    /// auto-height rows until the row exists. Text boxes get the same rounded style and size as the
    /// range boxes, and label and control share the tip.
    /// </summary>
    private static void Knob(Grid g, int row, int col, string label, FrameworkElement control, string tip)
    {
        while (g.RowDefinitions.Count <= row) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var l = new TextBlock { Text = PixyLocalizer.T(label), FontSize = 12, Foreground = PixyStyles.TextPrimaryBrush, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = PixyLocalizer.T(tip), Margin = new Thickness(0, 6, 6, 0) };
        if (control is TextBox tb) { PixyStyles.StyleTextBoxRounded(tb, 32); tb.Height = 28; tb.TextAlignment = TextAlignment.Center; }
        control.Margin = new Thickness(0, 6, 0, 0);
        control.ToolTip = PixyLocalizer.T(tip);
        Grid.SetRow(l, row); Grid.SetColumn(l, col);
        Grid.SetRow(control, row); Grid.SetColumn(control, col + 2);
        g.Children.Add(l); g.Children.Add(control);
    }
}
