/*
 * Builds a fixed-width dialog for choosing a boolean operation, target and tool elements, cut
 * lines and result switches, and turns that state into a BooleanOptions snapshot through
 * BuildOptions. The panel does no model work itself: the owning command assigns the Request*
 * callbacks and pushes results back through ApplyPickedTargets, ApplyPickedTools, SetLinesPicked,
 * SetPreviewStatus, SetResultCount and SetBusy. Edits to the options, switches, selections and
 * lines go through RequestPreviewRefresh. While the live-preview switch is on, that method
 * restarts a dispatcher timer so RequestPreview fires once after input pauses. The operation combo
 * decides which cards show, and the window position is kept in static fields so a new instance
 * reopens where the last one was moved.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;

#nullable disable
namespace Tortabex.Tools.Booleans;

/// <summary>
/// The boolean-tool panel. Every switch and the dropdowns follow the appearance system; the preview
/// is one switch at the bottom. The Apply button only raises <see cref="RequestApply" />; the
/// command runs the work outside this panel.
/// </summary>
public class BooleanToolUI : Window
{
    /// <summary>
    /// Static, so every instance in the process shares it. Both stay null until a window first
    /// moves, and the constructor then falls back to centre-screen placement.
    /// </summary>
    private static double? s_lastLeft;
    private static double? s_lastTop;

    /// <summary>
    /// The owning command sets these callbacks. Each is invoked with ?., so while one is unassigned
    /// its button click does nothing.
    /// </summary>
    public Action? RequestPickTargets { get; set; }
    public Action? RequestPickTools { get; set; }
    public Action? RequestPickLines { get; set; }
    public Action? RequestPreview { get; set; }
    public Action? RequestApply { get; set; }

    /// <summary>The switch's state — the command only schedules live work when this is on.</summary>
    public bool LivePreviewEnabled => _livePreviewSwitch?.IsChecked == true;

    /// <summary>
    /// Exposes the backing list itself rather than a copy. Changes made through it don't reach the
    /// status text until UpdateStatuses runs.
    /// </summary>
    public IList<Element> Targets => _targets;
    public IList<Element> Tools => _tools;
    /// <summary>
    /// Set only by SetLinesPicked. The panel keeps just this flag and no line geometry.
    /// </summary>
    public bool HasLines { get; private set; }

    private readonly List<Element> _targets = new();
    private readonly List<Element> _tools = new();

    private TextBlock? _targetStatus;
    private TextBlock? _toolStatus;
    private TextBlock? _lineStatus;
    private TextBlock? _previewStatus;
    private TextBlock? _resultLabel;
    private ComboBox? _opCombo;
    private ComboBox? _depthCombo;
    private Border? _toolCard;
    private Border? _lineCard;
    private Border? _resultCard;
    private Button? _pickToolsBtn;
    private Button? _pickLinesBtn;
    private Button? _swapBtn;
    private Button? _applyBtn;
    private TextBox? _depthBox;
    private TextBox? _offsetBox;
    private Grid? _depthRow;
    private StackPanel? _lineBody;
    private CheckBox? _keepOriginalsSwitch;
    private CheckBox? _explodeSwitch;
    private CheckBox? _tolerantSwitch;
    private CheckBox? _bothHalvesSwitch;
    private CheckBox? _livePreviewSwitch;
    /// <summary>
    /// Created on the first refresh while live preview is on, then reused. It is stopped and
    /// started again on each later request.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _previewDebounce;

    /// <summary>
    /// Order matters here. BuildUi must run first because the Update methods dereference
    /// _resultCard and _opCombo with !. UpdateOperationVisibility then hides the cards the default
    /// Difference operation doesn't use. The settings binder is attached last, so it captures
    /// controls that already exist.
    /// </summary>
    public BooleanToolUI()
    {
        Title = Labels.PanelTitle;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = PixyStyles.BackgroundBrush;

        // Reopen where the last instance was moved to — the panel is a movable dialog.
        if (s_lastLeft.HasValue && s_lastTop.HasValue)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = s_lastLeft.Value;
            Top = s_lastTop.Value;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Every move overwrites the shared position, so whichever instance moved last decides
        // where the next one opens.
        LocationChanged += (_, _) =>
        {
            s_lastLeft = Left;
            s_lastTop  = Top;
        };

        BuildUi();
        UpdateOperationVisibility();
        UpdateStatuses();
        UpdateGlow();
        AttachPetSettings();
    }

    /// <summary>
    /// Makes the panel's settings saveable onto any Pet profile. The binder captures every
    /// switch and dropdown; the line-cut fields only count while the operation cuts by lines.
    /// </summary>
    private void AttachPetSettings()
    {
        // This is a predicate rather than a bool so it reads the combo's current selection each
        // time it is called, not the selection at attach time.
        Func<bool> byLines = () => CurrentOp == BooleanOp.CutByLines;
        // A null condition means the setting always counts. The depth box counts only when cutting
        // by lines with the Fixed entry (index 1) chosen, which is exactly when _depthRow is
        // visible. The blocker returns the first warning that applies, in this order: no targets,
        // tools needed but none picked, lines needed but none picked. It returns null when ready.
        // The run action raises the Apply button's Click, so it takes the same path to
        // RequestApply as a user click. The busy check reads the button's IsEnabled, which SetBusy
        // toggles.
        Tortabex.Pet.ToolSettings.PixyToolSettings.Attach(this, Labels.PanelTitle, b => b
            .Combo(Labels.PetOperation,  _opCombo,     null)
            .Check(Labels.PetKeepOriginals, _keepOriginalsSwitch, null)
            .Check(Labels.PetExplodeParts,  _explodeSwitch,       null)
            .Check(Labels.PetTolerant,      _tolerantSwitch,      null)
            .Combo(Labels.PetDepth,      _depthCombo,  byLines)
            .TextBox(Labels.PetCutDepth, _depthBox,  () => CurrentOp == BooleanOp.CutByLines
                                                      && _depthCombo?.SelectedIndex == 1)
            .TextBox(Labels.PetOffset,   _offsetBox, byLines)
            .Check(Labels.PetBothHalves, _bothHalvesSwitch, byLines)
            .Check(Labels.PetLivePreview, _livePreviewSwitch, null)
            .Context(() => $"{Labels.PetContextOperation}{_opCombo?.SelectedItem as string}" +
                           $"{Labels.PetContextTargets}{_targetStatus?.Text}" +
                           (CurrentOp == BooleanOp.CutByLines
                               ? $"{Labels.PetContextLines}{_lineStatus?.Text}"
                               : CurrentOp != BooleanOp.Union
                                   ? $"{Labels.PetContextTools}{_toolStatus?.Text}"
                                   : string.Empty) +
                           Labels.FormatPanelSettingsFoot())
            .Generate(
                Labels.GenerateCut,
                blocker:  () => _targets.Count == 0
                    ? Labels.PetWarnCutNoTargets
                    : BuildOptions().NeedsToolElements && _tools.Count == 0
                        ? Labels.PetWarnNoTools
                        : BuildOptions().NeedsLines && !HasLines
                            ? Labels.PetWarnCutNoLines
                            : null,
                run:  () => _applyBtn?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)),
                busy:     () => _applyBtn is { IsEnabled: false },
                outcome: () => _previewStatus?.Text));
    }

    /// <summary>
    /// Builds the visual tree top to bottom: operation card, the two pick cards, swap button,
    /// lines/result grid, live-preview row, result label, Apply button. The control fields are
    /// assigned here, and UpdateOperationVisibility later collapses the parts that aren't needed.
    /// </summary>
    private void BuildUi()
    {
        var root = new StackPanel { Margin = new Thickness(12) };

        // Operation
        var opCard = PixyStyles.CreateCard(8);
        opCard.Margin = new Thickness(0, 0, 0, 8);
        opCard.Padding = new Thickness(10);
        var opBody = new StackPanel();
        var opHeader = PixyStyles.CreateCardHeader(Labels.Operation, 12);
        opHeader.Margin = new Thickness(0, 0, 0, 6);
        opBody.Children.Add(opHeader);
        _opCombo = new ComboBox { Height = 30, FontSize = 12 };
        PixyStyles.StyleComboBoxModern(_opCombo, 32);
        _opCombo.Items.Add(Labels.OpUnion);
        _opCombo.Items.Add(Labels.OpDifference);
        _opCombo.Items.Add(Labels.OpIntersect);
        _opCombo.Items.Add(Labels.OpSplit);
        _opCombo.Items.Add(Labels.OpCutByLines);
        // Index 1 is Difference, which is also what CurrentOp falls back to when the combo is
        // null.
        _opCombo.SelectedIndex = 1;
        // Visibility is updated before statuses and the preview, so the preview request sees the
        // new card layout and operation.
        _opCombo.SelectionChanged += (_, _) =>
        {
            UpdateOperationVisibility();
            UpdateStatuses();
            RequestPreviewRefresh();
        };
        opBody.Children.Add(_opCombo);
        opCard.Child = opBody;
        opCard.Margin = new Thickness(0);
        opCard.ToolTip = Labels.PanelTitle;
        root.Children.Add(PixyToolHeader.Create(opCard, out _));

        // Select elements (two cards)
        var selectGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        // Two 1* columns split the width into equal halves.
        selectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        selectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The lambda reads RequestPickTargets on each click rather than capturing its value now.
        // That lets the command assign the callback after construction.
        var targetCard = BuildPickCard(Labels.Select, Labels.PickTargets, out _targetStatus,
            () => RequestPickTargets?.Invoke());
        targetCard.Margin = new Thickness(0, 0, 4, 0);
        Grid.SetColumn(targetCard, 0);
        selectGrid.Children.Add(targetCard);

        _toolCard = BuildPickCard(Labels.WithTool, Labels.PickTools, out _toolStatus,
            () => RequestPickTools?.Invoke());
        _toolCard.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(_toolCard, 1);
        selectGrid.Children.Add(_toolCard);
        root.Children.Add(selectGrid);

        // Swap
        _swapBtn = PixyStyles.CreateStyledButton(Labels.Swap, isAccent: false, height: 26, fontSize: 11);
        _swapBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        _swapBtn.Margin = new Thickness(0, 0, 0, 8);
        // Swapping only makes sense when tools are used, so UpdateOperationVisibility hides this
        // button along with the tool card.
        _swapBtn.Click += (_, _) => SwapSelections();
        root.Children.Add(_swapBtn);

        // Lines + Result
        var bottomGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The line card sits in the left column and the result card in the right. When the
        // operation needs no lines, the line card is collapsed and the result card is moved to
        // span both columns.
        _lineCard = BuildCard(Labels.Lines, out _lineBody);
        _lineCard.Margin = new Thickness(0, 0, 4, 0);
        Grid.SetColumn(_lineCard, 0);
        bottomGrid.Children.Add(_lineCard);

        _pickLinesBtn = PixyStyles.CreateStyledButton(Labels.PickLines, isAccent: false, height: 28, fontSize: 11);
        _pickLinesBtn.Margin = new Thickness(0, 0, 0, 6);
        _pickLinesBtn.Click += (_, _) => RequestPickLines?.Invoke();
        _lineBody.Children.Add(_pickLinesBtn);

        _lineStatus = new TextBlock
        {
            Text = Labels.NoLines, FontSize = 10,
            Foreground = PixyStyles.TextSecondaryBrush, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        };
        _lineBody.Children.Add(_lineStatus);

        _depthCombo = new ComboBox { Height = 26, FontSize = 11, Margin = new Thickness(0, 0, 0, 6) };
        PixyStyles.StyleComboBoxModern(_depthCombo, 32);
        _depthCombo.Items.Add(Labels.DepthToNearestWall);
        _depthCombo.Items.Add(Labels.DepthFixed);
        _depthCombo.SelectedIndex = 0;   // nearest wall
        _depthCombo.SelectionChanged += (_, _) =>
        {
            UpdateDepthVisibility();
            RequestPreviewRefresh();
        };
        _lineBody.Children.Add(_depthCombo);

        // The default "100" matches the 100 cm fallback used in BuildOptions, and the offset
        // default "0" matches its 0 cm fallback.
        _depthRow = BuildFieldRow(Labels.DepthCm, "100", out _depthBox);
        _lineBody.Children.Add(_depthRow);

        _lineBody.Children.Add(BuildFieldRow(Labels.OffsetCm, "0", out _offsetBox));

        _bothHalvesSwitch = BuildSwitch(Labels.BothHalves, isOn: false);
        _lineBody.Children.Add(_bothHalvesSwitch);

        _resultCard = BuildCard(Labels.Result, out var resultBody);
        _resultCard.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(_resultCard, 1);
        bottomGrid.Children.Add(_resultCard);

        _keepOriginalsSwitch = BuildSwitch(Labels.KeepOriginals, isOn: false);
        resultBody.Children.Add(_keepOriginalsSwitch);

        _explodeSwitch = BuildSwitch(Labels.ExplodeParts, isOn: false);
        resultBody.Children.Add(_explodeSwitch);

        // Tolerant is the only result switch that starts on. It doesn't affect the result card's
        // glow.
        _tolerantSwitch = BuildSwitch(Labels.Tolerant, isOn: true);
        resultBody.Children.Add(_tolerantSwitch);

        _resultCard.ToolTip = Labels.TolerantTooltip;
        root.Children.Add(bottomGrid);

        var previewRow = PixyStyles.CreateLivePreviewRow(out _livePreviewSwitch, out _previewStatus, Labels.LivePreviewHint);
        // Turning the switch on schedules a debounced preview. Turning it off calls RequestPreview
        // straight away, because RequestPreviewRefresh returns early once the switch is off.
        _livePreviewSwitch.Checked += (_, _) => RequestPreviewRefresh();
        _livePreviewSwitch.Unchecked += (_, _) => RequestPreview?.Invoke();
        root.Children.Add(previewRow);

        _resultLabel = new TextBlock
        {
            Text = string.Empty, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = PixyStyles.TextSecondaryBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        root.Children.Add(_resultLabel);

        _applyBtn = PixyStyles.CreateStyledButton(Labels.Cut, isAccent: true, height: 38, fontSize: 14);
        _applyBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        _applyBtn.Margin = new Thickness(0, 8, 0, 0);
        // Apply only raises RequestApply. The Pet binder's run action reaches this same handler
        // through RaiseEvent.
        _applyBtn.Click += (_, _) => RequestApply?.Invoke();
        root.Children.Add(_applyBtn);

        Content = root;
        PixyWindowChrome.Apply(this, Labels.PanelTitle, false, true, true, true, true);
    }

    /// <summary>
    /// Returns a card holding a pick button and a status line that starts as SelectionNone. The
    /// status block is handed out so the caller can store it in its field for UpdateStatuses.
    /// </summary>
    private Border BuildPickCard(string header, string buttonText, out TextBlock status, Action onClick)
    {
        var card = BuildCard(header, out var body);
        card.Margin = new Thickness(0);

        var btn = PixyStyles.CreateStyledButton(buttonText, isAccent: false, height: 30, fontSize: 11);
        btn.Margin = new Thickness(0, 0, 0, 6);
        btn.Click += (_, _) => onClick?.Invoke();
        body.Children.Add(btn);
        if (buttonText.Contains(Labels.WithTool)) _pickToolsBtn = btn;

        status = new TextBlock
        {
            Text = Labels.SelectionNone, FontSize = 10,
            Foreground = PixyStyles.TextSecondaryBrush, TextWrapping = TextWrapping.Wrap
        };
        body.Children.Add(status);
        return card;
    }

    /// <summary>
    /// Wraps a header and an empty inner StackPanel in a card. The inner panel is returned through
    /// out so callers add their rows under the header.
    /// </summary>
    private Border BuildCard(string header, out StackPanel body)
    {
        var card = PixyStyles.CreateCard(8);
        card.Padding = new Thickness(10);
        var panel = new StackPanel();
        var hdr = PixyStyles.CreateCardHeader(header, 12);
        hdr.Margin = new Thickness(0, 0, 0, 6);
        panel.Children.Add(hdr);
        body = new StackPanel();
        panel.Children.Add(body);
        card.Child = panel;
        return card;
    }

    /// <summary>
    /// Lays out the label in the star column and the box in a fixed 56-unit column. Every keystroke
    /// requests a preview refresh, and the timer collapses a burst of typing into one preview.
    /// </summary>
    private Grid BuildFieldRow(string label, string value, out TextBox box)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });

        var lbl = new TextBlock
        {
            Text = label, FontSize = 11,
            Foreground = PixyStyles.TextSecondaryBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(lbl, 0);
        grid.Children.Add(lbl);

        box = new TextBox { Text = value, FontSize = 11, TextAlignment = TextAlignment.Center };
        PixyStyles.StyleTextBoxRounded(box, 24);
        box.TextChanged += (_, _) => RequestPreviewRefresh();
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        return grid;
    }

    /// <summary>
    /// The initial IsChecked is set in the initializer, before the handlers are attached, so
    /// building the switch raises no events. After that, both directions refresh the glow and the
    /// preview.
    /// </summary>
    private CheckBox BuildSwitch(string label, bool isOn)
    {
        var sw = new CheckBox { Content = label, IsChecked = isOn, FontSize = 11,
                                Margin = new Thickness(0, 0, 0, 6) };
        PixyStyles.StyleToggleSwitch(sw);
        sw.Checked += (_, _) => { UpdateGlow(); RequestPreviewRefresh(); };
        sw.Unchecked += (_, _) => { UpdateGlow(); RequestPreviewRefresh(); };
        return sw;
    }

    // ----- options -----

    private BooleanOp CurrentOp
    {
        // Indices 0 to 3 map directly. Any other value, including -1 when nothing is selected,
        // maps to CutByLines. For example, SelectedIndex 4 gives CutByLines and a null combo gives
        // index 1, Difference.
        get => (_opCombo?.SelectedIndex ?? 1) switch
        {
            0 => BooleanOp.Union,
            1 => BooleanOp.Difference,
            2 => BooleanOp.Intersect,
            3 => BooleanOp.Split,
            _ => BooleanOp.CutByLines
        };
    }

    /// <summary>
    /// Builds a fresh snapshot on every call. A missing switch reads as false. A null depth combo
    /// or index 0 gives ToNearestWall, and any other index gives Fixed.
    /// </summary>
    public BooleanOptions BuildOptions() => new()
    {
        Operation = CurrentOp,
        KeepOriginals = _keepOriginalsSwitch?.IsChecked == true,
        ExplodeDisjoint = _explodeSwitch?.IsChecked == true,
        TolerantMode = _tolerantSwitch?.IsChecked == true,
        KeepBothHalves = _bothHalvesSwitch?.IsChecked == true,
        DepthMode = (_depthCombo?.SelectedIndex ?? 0) == 0 ? CutDepthMode.ToNearestWall : CutDepthMode.Fixed,
        CutDepthFt = CmToFeet(_depthBox?.Text, fallbackCm: 100),
        CutOffsetFt = CmToFeet(_offsetBox?.Text, fallbackCm: 0)
    };

    /// <summary>
    /// TryParse uses the current culture. Null or unparseable text falls back to the given
    /// centimetres, and negative numbers pass through unchanged. The result is in Revit internal
    /// units (feet). For example, "50" gives 50 / 30.48 ≈ 1.640 ft, and an empty depth box gives
    /// 100 cm ≈ 3.281 ft.
    /// </summary>
    private static double CmToFeet(string text, double fallbackCm)
    {
        if (!double.TryParse(text, out var cm)) cm = fallbackCm;
        return UnitUtils.ConvertToInternalUnits(cm, UnitTypeId.Centimeters);
    }

    // ----- visibility -----

    private void UpdateOperationVisibility()
    {
        var op = CurrentOp;
        // This throwaway options object is used only to read NeedsToolElements and NeedsLines for
        // the selected operation.
        var temp = new BooleanOptions { Operation = op };

        if (_toolCard is not null)
            _toolCard.Visibility = temp.NeedsToolElements ? Visibility.Visible : Visibility.Collapsed;
        if (_swapBtn is not null)
            _swapBtn.Visibility = temp.NeedsToolElements ? Visibility.Visible : Visibility.Collapsed;
        if (_lineCard is not null)
            _lineCard.Visibility = temp.NeedsLines ? Visibility.Visible : Visibility.Collapsed;

        // When lines are hidden, Result spans both columns.
        Grid.SetColumnSpan(_resultCard!, temp.NeedsLines ? 1 : 2);
        Grid.SetColumn(_resultCard!, temp.NeedsLines ? 1 : 0);
        // When spanning both columns the card needs no gap. When it sits beside the line card, its
        // 4-unit left margin pairs with the line card's 4-unit right margin.
        _resultCard!.Margin = temp.NeedsLines
            ? new Thickness(4, 0, 0, 0)
            : new Thickness(0);

        _opCombo!.ToolTip = HintFor(op);
        // The depth row lives inside the line card, so its visibility is rechecked whenever the
        // operation changes.
        UpdateDepthVisibility();
    }

    private static string HintFor(BooleanOp op) => op switch
    {
        BooleanOp.Union => Labels.HintUnion,
        BooleanOp.Difference => Labels.HintDifference,
        BooleanOp.Intersect => Labels.HintIntersect,
        BooleanOp.Split => Labels.HintSplit,
        _ => Labels.HintCut
    };

    /// <summary>
    /// Shows the fixed-depth field only for the Fixed entry (index 1). The operation isn't checked
    /// here because the whole line card is collapsed for operations that don't use lines.
    /// </summary>
    private void UpdateDepthVisibility()
    {
        if (_depthRow is null) return;
        _depthRow.Visibility = (_depthCombo?.SelectedIndex ?? 0) == 1
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The line card glows once lines are picked. The result card glows when Keep originals or
    /// Explode is on.
    /// </summary>
    private void UpdateGlow()
    {
        PixyStyles.SetCardActive(_lineCard, HasLines);
        var result = _keepOriginalsSwitch?.IsChecked == true || _explodeSwitch?.IsChecked == true;
        PixyStyles.SetCardActive(_resultCard, result);
    }

    // ----- externally driven updates -----

    public void ApplyPickedTargets(IList<Element>? picked)
    {
        _targets.Clear();
        if (picked is not null) _targets.AddRange(picked);
        UpdateStatuses();
        RequestPreviewRefresh();
    }

    /// <summary>
    /// Same replace-then-refresh sequence as for targets, applied to the tool list.
    /// </summary>
    public void ApplyPickedTools(IList<Element>? picked)
    {
        _tools.Clear();
        if (picked is not null) _tools.AddRange(picked);
        UpdateStatuses();
        RequestPreviewRefresh();
    }

    /// <summary>
    /// A non-null description is shown as given. Otherwise the default text follows the flag:
    /// UsingLines when picked, NoLines when not.
    /// </summary>
    public void SetLinesPicked(bool picked, string? description)
    {
        HasLines = picked;
        if (_lineStatus is not null)
            _lineStatus.Text = description ?? (picked ? Labels.UsingLines : Labels.NoLines);
        UpdateGlow();
        RequestPreviewRefresh();
    }

    /// <summary>
    /// The copy is needed because _targets is cleared before _tools is refilled. Without it the
    /// original targets would be lost. Empty lists simply swap to empty.
    /// </summary>
    private void SwapSelections()
    {
        var tmp = new List<Element>(_targets);
        _targets.Clear(); _targets.AddRange(_tools);
        _tools.Clear();   _tools.AddRange(tmp);
        UpdateStatuses();
        RequestPreviewRefresh();
    }

    private void UpdateStatuses()
    {
        if (_targetStatus is not null) _targetStatus.Text = Describe(_targets);
        if (_toolStatus is not null) _toolStatus.Text = Describe(_tools);
    }

    /// <summary>
    /// Null or empty gives SelectionNone. Otherwise the text starts with the element count, for
    /// example 3 elements gives "3" followed by the ElementsSelected label.
    /// </summary>
    private static string Describe(IList<Element>? elements)
    {
        if (elements is null || elements.Count == 0) return Labels.SelectionNone;
        return $"{elements.Count}{Labels.ElementsSelected}300";
    }

    /// <summary>
    /// A null text is shown as empty rather than passed to the TextBlock.
    /// </summary>
    public void SetPreviewStatus(string text)
    {
        if (_previewStatus is not null) _previewStatus.Text = text ?? string.Empty;
    }

    public void SetResultCount(string text)
    {
        if (_resultLabel is not null) _resultLabel.Text = text ?? string.Empty;
    }

    /// <summary>
    /// Mirrors the last SetBusy call. The settings binder's busy check reads the Apply button's
    /// IsEnabled instead of this property.
    /// </summary>
    internal bool Busy { get; private set; }

    /// <summary>
    /// While busy, the Apply button is disabled and shows the Working label. Passing false restores
    /// the Cut label.
    /// </summary>
    public void SetBusy(bool busy)
    {
        Busy = busy;
        if (_applyBtn is not null)
        {
            _applyBtn.IsEnabled = !busy;
            _applyBtn.Content = busy ? Labels.Working : Labels.Cut;
        }
    }

    /// <summary>
    /// Debounces preview requests. Each call stops and restarts the 320 ms timer, so only a quiet
    /// period lets it tick. For example, edits at 0 ms and 200 ms produce a single RequestPreview
    /// at about 520 ms. The tick stops the timer first, so it fires once per quiet period instead
    /// of repeating.
    /// </summary>
    private void RequestPreviewRefresh()
    {
        if (!LivePreviewEnabled) return;
        if (_previewDebounce is null)
        {
            _previewDebounce = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(320)
            };
            _previewDebounce.Tick += (_, _) =>
            {
                _previewDebounce!.Stop();
                RequestPreview?.Invoke();
            };
        }
        _previewDebounce.Stop();
        _previewDebounce.Start();
    }
}
