/*
 * Builds and runs the WPF window that collects settings for copying picked Revit elements either
 * in a grid along X/Y/Z or along a picked curve, with optional rotation and scale that vary from
 * the first copy to the last. Every control edit funnels into RequestPreviewRefresh, which
 * refreshes the card glow and restarts a debounce timer that finally raises RequestPreview.
 * BuildOptions is the single place where control state turns into an ArrayOptions, and the count
 * label, diagram, signature, glow and variants view all read through it. Host code drives the
 * window through the Request* callbacks and feeds results back with ApplyPickedElements,
 * SetPathPicked, SetBusy and SetPreviewStatus. The last window position is kept in static fields,
 * so it is shared by every instance in the process.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using Tortabex.Animation;
using Tortabex.Pet.ToolSettings;

namespace Tortabex.Tools.PixyArray;

/// <summary>
/// Tool window for arraying elements along axes or along a picked path.
/// </summary>
public class ArrayToolUI : Window
{
    /// <summary>
    /// Callbacks the host assigns; each button or event invokes them with ?., so an unassigned
    /// callback makes that action do nothing.
    /// </summary>
    public Action RequestSelect { get; set; }
    public Action RequestPickPath { get; set; }
    public Action RequestPreview { get; set; }
    public Action RequestApply { get; set; }
    public Action RequestAnimate { get; set; }
    public Action RequestVariants { get; set; }

    /// <summary>
    /// True only when the switch exists and is checked; a null IsChecked counts as off.
    /// </summary>
    public bool LivePreviewEnabled => _livePreviewSwitch?.IsChecked == true;
    /// <summary>
    /// Exposes the live backing list, not a copy, so callers see later changes made by
    /// ApplyPickedElements.
    /// </summary>
    public IList<Autodesk.Revit.DB.Element> SelectedElements => _selected;
    /// <summary>
    /// Changed only by SetPathPicked; the window itself never inspects a curve.
    /// </summary>
    public bool HasPath { get; private set; }

    private readonly List<Autodesk.Revit.DB.Element> _selected = new();

    /// <summary>
    /// Control order matters: BuildUi must create every field before the Update* calls read them,
    /// and AttachPetSettings comes last because it registers those controls.
    /// </summary>
    public ArrayToolUI()
    {
        Title = "Pixy Array";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = PixyStyles.BackgroundBrush;
        // Both saved coordinates must exist before the manual position is used; they are static,
        // so a window reopened in the same process appears where the last one closed.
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
        BuildUi();
        UpdateSelectionStatus();
        UpdateModeVisibility();
        UpdateGlow();
        UpdateCountLabel();
        AttachPetSettings();
    }

    /// <summary>
    /// Binds the array settings to the pet's tool settings so they are saved and restored on open.
    /// </summary>
    private void AttachPetSettings()
    {
        // Each control is registered under a string key, and the optional lambda after it is a
        // condition built from the current mode and switch state, so for example countY is tied to
        // Axes mode with the Y switch on.
        PixyToolSettings.Attach(this, "array", settings =>
        {
            // Index 1 is "Along Path"; the axes condition is the plain negation, so a null combo
            // counts as Axes mode.
            Func<bool> axes = () => _modeCombo?.SelectedIndex != 1;
            Func<bool> path = () => _modeCombo?.SelectedIndex == 1;
            settings.Combo("mode", _modeCombo)
                .Check("alignAxis", _switchX, axes)
                .Slider("countX", _countXSlider, () => axes() && _switchX?.IsChecked == true)
                .TextBox("spacingX", _spacingXBox, () => axes() && _switchX?.IsChecked == true)
                .Check("alignAxisY", _switchY, axes)
                .Slider("countY", _countYSlider, () => axes() && _switchY?.IsChecked == true)
                .TextBox("spacingY", _spacingYBox, () => axes() && _switchY?.IsChecked == true)
                .Check("alignAxisZ", _switchZ, axes)
                .Slider("countZ", _countZSlider, () => axes() && _switchZ?.IsChecked == true)
                .TextBox("spacingZ", _spacingZBox, () => axes() && _switchZ?.IsChecked == true)
                .Combo("spacingMode", _pathSpacingCombo, path)
                .Slider("pathCount", _pathCountSlider, () => path() && _pathSpacingCombo?.SelectedIndex == 0)
                .TextBox("pathSpacing", _pathSpacingBox, () => path() && _pathSpacingCombo?.SelectedIndex == 1)
                .Check("align", _alignSwitch, path)
                .Check("rotate", _rotationSwitch)
                .Slider("rotStart", _rotStartSlider, () => _rotationSwitch?.IsChecked == true)
                .Slider("rotEnd", _rotEndSlider, () => _rotationSwitch?.IsChecked == true)
                .Check("scale", _scaleSwitch)
                .Slider("scaleStart", _scaleStartSlider, () => _scaleSwitch?.IsChecked == true)
                .Slider("scaleEnd", _scaleEndSlider, () => _scaleSwitch?.IsChecked == true)
                .Combo("vary", _varyCb, () => _rotationSwitch?.IsChecked == true || _scaleSwitch?.IsChecked == true)
                .Check("livePreview", _livePreviewSwitch)
                .Context(() =>
                {
                    // The context line joins the selection text and the mode item text, adds the
                    // path status only in Path mode, then ends with a period; with an empty count
                    // label the result is just that context plus ".".
                    string context = $"{_selectionStatus?.Text} - {_modeCombo?.SelectedItem as string}";
                    if (path())
                        context = context + " - " + _pathStatus?.Text;
                    string count = _countLabel?.Text ?? "";
                    return context + "." + (count.Length > 0 ? " " + count + "." : "");
                })
                .Generate("PLACE",
                          () =>
                          {
                              // Returns a message describing what blocks placing, checked in order
                              // (no selection, Path mode without a path, Axes mode with no axis);
                              // null means nothing blocks it.
                              if (_selected.Count == 0)
                                  return "Select the Elements to array, then try again!";
                              var built = BuildOptions();
                              if (built.Mode == ArrayMode.AlongPath && !HasPath)
                                  return "Pick a Curve path first, then howl again!";
                              if (built.Mode == ArrayMode.AlongAxes && !built.AnyAxisEnabled)
                                  return "Switch on at least one axis, then howl again!";
                              return null;
                          },
                          () => _applyBtn?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)),
                          () => _applyBtn != null && !_applyBtn.IsEnabled,
                          () => _previewStatus?.Text);
        });
    }

    private void BuildUi()
    {
        StackPanel root = new() { Margin = new Thickness(12) };

        // Selection (top)
        Button btnSelect = PixyStyles.CreateStyledButton("\ud83c\udfaf  Pick Items", false, 34, 13);
        // Each button and control below attaches its handler after its initial value is set, so
        // building the window does not itself fire preview refreshes.
        btnSelect.Click += (_, __) => RequestSelect?.Invoke();
        _selectionStatus = new TextBlock();
        // The header goes in first, so it is root.Children[0], which ArrangeCompact later uses as
        // the insertion anchor.
        root.Children.Add(PixyToolHeader.Create(PixyToolHeader.Pick(btnSelect, _selectionStatus), out _, null, "array"));

        // Mode card
        _modeCard = PixyStyles.CreateCard();
        _modeCard.Margin = new Thickness(0, 0, 0, 8);
        _modeCard.Padding = new Thickness(10);
        StackPanel modeBody = new();
        TextBlock modeHdr = PixyStyles.CreateCardHeader("MODE", 12);
        modeHdr.Margin = new Thickness(0, 0, 0, 6);
        modeBody.Children.Add(modeHdr);
        _modeCombo = new ComboBox { Height = 30, FontSize = 12 };
        PixyStyles.StyleComboBoxModern(_modeCombo);
        // Item order is load-bearing: BuildOptions, the settings conditions and
        // UpdateModeVisibility all read index 1 as Path mode.
        _modeCombo.Items.Add("Along Axes  (Grid)");
        _modeCombo.Items.Add("Along Path  (Curve)");
        _modeCombo.SelectedIndex = 0;
        // A mode change swaps the visible card, recomputes the count text and schedules a preview.
        _modeCombo.SelectionChanged += (_, __) => { UpdateModeVisibility(); UpdateCountLabel(); RequestPreviewRefresh(); };
        modeBody.Children.Add(_modeCombo);
        _modeCard.Child = modeBody;
        root.Children.Add(_modeCard);

        // Axes card (selectable axes)
        _axisCard = BuildCard("ALONG AXES", out _axisBody);
        root.Children.Add(_axisCard);

        // Only X starts switched on, so a fresh window has a valid single-axis grid.
        _axisBody.Children.Add(BuildAxisRow("X  Axis", initial: true, out _switchX, out _countXSlider, out _spacingXBox));
        _axisBody.Children.Add(BuildAxisRow("Y  Axis", initial: false, out _switchY, out _countYSlider, out _spacingYBox));
        _axisBody.Children.Add(BuildAxisRow("Z  Axis", initial: false, out _switchZ, out _countZSlider, out _spacingZBox));

        // Path card
        _pathCard = BuildCard("ALONG PATH", out _pathBody);
        root.Children.Add(_pathCard);

        Button btnPickPath = PixyStyles.CreateStyledButton("\ud83e\udd0f  Pick Path", false, 30, 12);
        btnPickPath.Margin = new Thickness(0, 0, 0, 6);
        btnPickPath.Click += (_, __) => RequestPickPath?.Invoke();
        _pathBody.Children.Add(btnPickPath);
        _pathStatus = new TextBlock { Text = "No path", FontSize = 10, Foreground = PixyStyles.TextSecondaryBrush,
                                      TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        _pathBody.Children.Add(_pathStatus);

        _pathSpacingCombo = new ComboBox { Height = 28, FontSize = 11, Margin = new Thickness(0, 0, 0, 6) };
        PixyStyles.StyleComboBoxModern(_pathSpacingCombo);
        // Index 0 means a fixed count (slider) and index 1 a fixed spacing (text box);
        // UpdatePathSpacingVisibility shows one of the two rows.
        _pathSpacingCombo.Items.Add("Fixed Count");
        _pathSpacingCombo.Items.Add("Fixed Spacing");
        _pathSpacingCombo.SelectedIndex = 0;
        _pathSpacingCombo.SelectionChanged += (_, __) => { UpdatePathSpacingVisibility(); UpdateCountLabel(); RequestPreviewRefresh(); };
        _pathBody.Children.Add(_pathSpacingCombo);

        // Path count runs from 2 to 200 in steps of 1, starting at 5.
        _pathBody.Children.Add(PixyStyles.CreateInlineSlider("Count", out _pathCountSlider,
            2, 200, 5, 1, "0", showInteger: true, labelWidth: 50));
        _pathCountSlider.ValueChanged += (_, __) => { UpdateCountLabel(); RequestPreviewRefresh(); };

        // Spacing text is in centimetres; BuildOptions converts it to feet with a 100 cm fallback.
        _pathSpacingRow = BuildSpacingRow("Spacing", "100", out _pathSpacingBox);
        _pathBody.Children.Add(_pathSpacingRow);

        _pathBody.Children.Add(SwitchRow("Align to Path", out _alignSwitch, initial: true));
        _alignSwitch.Checked   += (_, __) => RequestPreviewRefresh();
        _alignSwitch.Unchecked += (_, __) => RequestPreviewRefresh();

        // Rotation + Scale cards side-by-side
        Grid cardsGrid = new() { Margin = new Thickness(0, 0, 0, 0) };
        cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(cardsGrid);

        _rotationCard = BuildCardWithSwitch("ROTATION", out _rotationSwitch, out _rotationBody, initial: false,
            hint: "Twists each copy around its own axis (in addition to the Align to Path orientation). Maps the VaryRun below across the copies for the sweep.");
        Grid.SetColumn(_rotationCard, 0);
        cardsGrid.Children.Add(_rotationCard);
        // Rotation sliders span -180 to 180 degrees in 5-degree steps; the defaults are 0 for the
        // first copy and 90 for the last.
        _rotationBody.Children.Add(PixyStyles.CreateInlineSlider("Start (°)", out _rotStartSlider,
            -180, 180, 0, 5, "°0", showInteger: true, labelWidth: 44));
        _rotationBody.Children.Add(PixyStyles.CreateInlineSlider("End (°)", out _rotEndSlider,
            -180, 180, 90, 5, "°0", showInteger: true, labelWidth: 44));
        _rotStartSlider.ValueChanged += (_, __) => RequestPreviewRefresh();
        _rotEndSlider.ValueChanged   += (_, __) => RequestPreviewRefresh();

        _scaleCard = BuildCardWithSwitch("SCALE", out _scaleSwitch, out _scaleBody, initial: false,
            hint: "Grows or shrinks each copy. Maps the VaryRun below across the copies for the sweep.");
        Grid.SetColumn(_scaleCard, 2);
        cardsGrid.Children.Add(_scaleCard);
        // Scale sliders span 0.10x to 5.00x in 0.05 steps, defaulting to 1.0x and 1.5x, so turning
        // scale on grows the run by half by the end.
        _scaleBody.Children.Add(PixyStyles.CreateInlineSlider("Start (×)", out _scaleStartSlider,
            0.10, 5.00, 1.00, 0.05, "0.0x", showInteger: false, labelWidth: 44));
        _scaleBody.Children.Add(PixyStyles.CreateInlineSlider("End (×)", out _scaleEndSlider,
            0.10, 5.00, 1.50, 0.05, "0.0x", showInteger: false, labelWidth: 44));
        _scaleStartSlider.ValueChanged += (_, __) => RequestPreviewRefresh();
        _scaleEndSlider.ValueChanged   += (_, __) => RequestPreviewRefresh();

        // Variation run maps along the copies for rotation / scale.
        Grid varyRow = new() { Margin = new Thickness(2, 0, 2, 8) };
        varyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        varyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        varyRow.Children.Add(new TextBlock { Text = "Variation", FontSize = 11, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, ToolTip = "Shapes how rotation/scale change from the first copy to the last." });
        _varyCb = new ComboBox { Height = 26, FontSize = 12 };
        PixyStyles.StyleComboBoxModern(_varyCb, 26);
        // Profile names come from VariationProfiles.RunNames, and the selected name is later
        // handed back to VariationProfiles.Run by DrawArray; BuildOptions uses "Linear" if nothing
        // is selected.
        foreach (string run in VariationProfiles.RunNames) _varyCb.Items.Add(run);
        _varyCb.SelectedIndex = 0;
        _varyCb.SelectionChanged += (_, __) => RequestPreviewRefresh();
        Grid.SetColumn(_varyCb, 1);
        varyRow.Children.Add(_varyCb);
        root.Children.Add(varyRow);

        var previewRow = PixyStyles.CreateLivePreviewRow(out _livePreviewSwitch, out _previewStatus, "copies");
        previewRow.Margin = new Thickness(2, 0, 2, 6);
        _livePreviewSwitch.Checked   += (_, __) => RequestPreviewRefresh();
        // Switching live preview off stops any pending tick, clears the status line and invokes
        // RequestPreview directly, which skips the LivePreviewEnabled check in
        // RequestPreviewRefresh.
        _livePreviewSwitch.Unchecked += (_, __) => { _previewDebounce?.Stop(); SetPreviewStatus(""); RequestPreview?.Invoke(); };
        root.Children.Add(previewRow);
        // Runs before the count label and apply button are added, so those two stay below the tabs
        // at the end of root.
        ArrangeCompact(root, root.Children[0] as FrameworkElement, cardsGrid, varyRow, previewRow);

        _countLabel = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold,
                                       Foreground = PixyStyles.AccentRedBrush,
                                       HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
        root.Children.Add(_countLabel);

        _applyBtn = PixyStyles.CreateStyledButton("PLACE", false, 38, 14);
        _applyBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        _applyBtn.Click += (_, __) => RequestApply?.Invoke();
        // Register runs before WithAnimate builds the host around the apply button.
        ArrayAnimation.Register();
        root.Children.Add(ToolAnimationHost.WithAnimate(_applyBtn, "Place", 38, () => RequestAnimate?.Invoke(), () => RequestVariants?.Invoke()));

        Content = new Border { Background = PixyStyles.BackgroundBrush, Padding = new Thickness(2), Child = root };
        PixyWindowChrome.Apply(this, "Pixy Array");
    }

    /// <summary>
    /// Repartitions the run as tabs: <b>Layout</b> holds what decides where each copy sits, <b>Animation</b>
    /// how it turns and scales. The header, mode and preview stay primary.
    /// </summary>
    private void ArrangeCompact(StackPanel root, FrameworkElement header, FrameworkElement runColumns,
        FrameworkElement varyRow, FrameworkElement previewRow)
    {
        // Live preview sits beside the mode, with the copies diagram underneath it.
        CompactLayout.Detach(previewRow);
        // The diagram card takes the detached preview row as its content and gets ArraySignature
        // and DrawArray as its callbacks.
        Border diagram = PixyDiagramCard.Create("COPIES", previewRow,
            ArraySignature, DrawArray, height: 110);

        // The mode card is detached from its original slot and reinserted right after the diagram.
        CompactLayout.Detach(_modeCard);
        _modeCard.Margin = new Thickness(0, 0, 0, 8);

        // Layout: where the copies land. Animation: how each one turns and grows.
        _arrayTabs = new PixyIconTabs();
        // The Layout tab gets the axis and path cards; only one of them is visible at a time,
        // through UpdateModeVisibility.
        _arrayTabs.Add("Layout", PixyIcons.Shape,
            CompactLayout.Page(_axisCard, _pathCard),
            tooltip: "Axes or a path, how many copies and the spacing between them");
        // The Animation tab's on-state follows the rotation and scale switches, the same test the
        // settings use for the vary combo.
        _arrayTabs.Add("Animation", PixyIcons.Rotate,
            CompactLayout.Page(runColumns, varyRow),
            isOn: () => _rotationSwitch?.IsChecked == true || _scaleSwitch?.IsChecked == true,
            tooltip: "Rotation and Scale, and how their variation runs down the copies");
        _arrayTabs.Host.Margin = new Thickness(0, 0, 0, 2);

        // Inserts diagram, mode card, tab strip and tab host right after the header, in that
        // order.
        CompactLayout.InsertAfter(root, header, diagram, _modeCard, _arrayTabs.Strip, _arrayTabs.Host);
    }

    /// <summary>
    /// Joins the values the diagram draws from into one "|"-separated string; spacing,
    /// align-to-path and the path spacing mode are not part of it, so changing only those leaves
    /// the string unchanged.
    /// </summary>
    private string ArraySignature()
    {
        // Any exception from BuildOptions yields an empty signature instead of propagating.
        try
        {
            var o = BuildOptions();
            return string.Join(
                "|",
                o.Mode, o.EnableX, o.CountX, o.EnableY, o.CountY, o.EnableZ, o.CountZ,
                o.PathCount, o.EnableRotation, o.RotationStartDeg, o.RotationEndDeg,
                o.EnableScale, o.ScaleStart, o.ScaleEnd, o.VaryProfile);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Draws the copies the run will produce as a small 2D echo: an along-path run arcs, an axis run
    /// becomes a grid, with the copies after the first fanning out by the rotate/scale settings.
    /// </summary>
    private void DrawArray(Canvas c, double w, double h)
    {
        // Caps keep the sketch readable: a path run draws 2 to 16 copies in one row, an axis run
        // up to 16 columns of X and up to 5 rows of Y, and Z is shown only as text.
        var o = BuildOptions();
        bool path = o.Mode == ArrayMode.AlongPath;
        // Example: an axis run with CountX 20 and CountY 8 draws 16 by 5 squares; with X switched
        // off it draws a single column.
        int cols = path ? System.Math.Max(2, System.Math.Min(16, o.PathCount))
                        : (o.EnableX ? System.Math.Max(1, System.Math.Min(16, o.CountX)) : 1);
        int rows = path ? 1 : (o.EnableY ? System.Math.Max(1, System.Math.Min(5, o.CountY)) : 1);
        int total = cols * rows;

        int i = 0;
        // Cells are square and sized to the tighter direction after an 8-pixel margin on each
        // side; for w 200, h 110 and five path copies, cell is min(184/5, 94) = 36.8 and the base
        // square is 18.4.
        double cell = System.Math.Min((w - 16) / cols, (h - 16) / rows);
        double size = cell * 0.5;
        for (int r = 0; r < rows; r++)
        {
            for (int col = 0; col < cols; col++)
            {
                // t runs from 0 at the first copy to 1 at the last in row-major order, and the
                // profile turns it into the weight f used for both rotation and scale.
                double t = total > 1 ? (double)i / (total - 1) : 0;
                double f = VariationProfiles.Run(o.VaryProfile, t, i, 1);
                // With a switch off the copy keeps angle 0 or scale 1, whatever the sliders say.
                double turn = o.EnableRotation ? CompactLayout.Lerp(o.RotationStartDeg, o.RotationEndDeg, f) : 0;
                double grow = o.EnableScale ? CompactLayout.Lerp(o.ScaleStart, o.ScaleEnd, f) : 1;
                double x, y;
                if (path)
                {
                    // The path sketch is a sine arch: in the 200 by 110 example the middle copy (t
                    // 0.5) sits at x 100 and y = 55 - 30.8 + 11 = 35.2, while the ends sit at y
                    // 66.
                    x = 8 + cell * (col + 0.5);
                    y = h / 2 + System.Math.Sin(t * System.Math.PI) * (-h * 0.28) + h * 0.1;
                }
                else
                {
                    // The grid is centred by splitting the leftover width and height evenly on
                    // both sides.
                    x = (w - cell * cols) / 2 + cell * (col + 0.5);
                    y = (h - cell * rows) / 2 + cell * (r + 0.5);
                }
                // The drawn side is clamped between 3 pixels and 95% of a cell, so extreme scales
                // never vanish or overlap neighbours.
                double s = System.Math.Max(3, System.Math.Min(cell * 0.95, size * grow));
                var sq = new System.Windows.Shapes.Rectangle
                {
                    Width = s, Height = s, RadiusX = 2, RadiusY = 2,
                    Fill = i == 0
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(235, 30, 40))
                        : PixyDiagramCard.Ink,
                    Opacity = i == 0 ? 1 : 0.85,
                    RenderTransform = new System.Windows.Media.RotateTransform(turn, s / 2, s / 2),
                };
                Canvas.SetLeft(sq, x - s / 2);
                Canvas.SetTop(sq, y - s / 2);
                c.Children.Add(sq);
                i++;
            }
        }

        // Z copies cannot be shown on a flat sketch, so a corner note reports the Z count instead.
        if (!path && o.EnableZ && o.CountZ > 1)
        {
            var levels = new TextBlock
            {
                Text = "+ " + o.CountZ + " levels up",
                FontSize = 10, Foreground = PixyStyles.TextSecondaryBrush,
            };
            Canvas.SetRight(levels, 6);
            Canvas.SetTop(levels, 4);
            c.Children.Add(levels);
        }
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    private static Border BuildCard(string title, out StackPanel body)
    {
        Border card = PixyStyles.CreateCard();
        card.Margin = new Thickness(0, 0, 0, 8);
        card.Padding = new Thickness(10);
        StackPanel inner = new();
        TextBlock hdr = PixyStyles.CreateCardHeader(title, 12);
        hdr.Margin = new Thickness(0, 0, 0, 6);
        inner.Children.Add(hdr);
        body = new StackPanel();
        inner.Children.Add(body);
        card.Child = inner;
        return card;
    }

    /// <summary>
    /// Unlike BuildCard this is an instance method, because its switch handlers call UpdateGlow and
    /// RequestPreviewRefresh on this window.
    /// </summary>
    private Border BuildCardWithSwitch(string title, out CheckBox enableSwitch, out StackPanel body,
                                       bool initial, string hint = null)
    {
        Border card = PixyStyles.CreateCard();
        card.Margin = new Thickness(0, 0, 0, 8);
        card.Padding = new Thickness(10);
        StackPanel inner = new();

        Grid headerRow = new() { Margin = new Thickness(0, 0, 0, 6) };
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock headerText = PixyStyles.CreateCardHeader(title, 12);
        headerText.Margin = new Thickness(0);
        headerText.VerticalAlignment = VerticalAlignment.Center;
        if (!string.IsNullOrEmpty(hint)) headerText.ToolTip = hint;
        headerRow.Children.Add(headerText);
        // The hint is applied both to the title and to the switch, so hovering either shows it.
        enableSwitch = new CheckBox { IsChecked = initial, VerticalAlignment = VerticalAlignment.Center, ToolTip = hint };
        PixyStyles.StyleToggleSwitch(enableSwitch);
        // Toggling rotation or scale does not touch the count label, since neither changes how
        // many copies are made.
        enableSwitch.Checked   += (_, __) => { UpdateGlow(); RequestPreviewRefresh(); };
        enableSwitch.Unchecked += (_, __) => { UpdateGlow(); RequestPreviewRefresh(); };
        Grid.SetColumn(enableSwitch, 1);
        headerRow.Children.Add(enableSwitch);
        inner.Children.Add(headerRow);

        body = new StackPanel();
        inner.Children.Add(body);
        card.Child = inner;
        return card;
    }

    /// <summary>Row with: ON/OFF axis switch | axis letter | inline count slider | spacing textbox.</summary>
    private Grid BuildAxisRow(string axis, bool initial,
                              out CheckBox enableSwitch, out Slider countSlider, out TextBox spacingBox)
    {
        Grid row = new() { Margin = new Thickness(0, 0, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });        // switch
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });     // axis letter
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // count slider
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });     // spacing box

        enableSwitch = new CheckBox { IsChecked = initial, VerticalAlignment = VerticalAlignment.Center };
        PixyStyles.StyleToggleSwitch(enableSwitch);
        enableSwitch.Checked   += (_, __) => { UpdateGlow(); UpdateCountLabel(); RequestPreviewRefresh(); };
        enableSwitch.Unchecked += (_, __) => { UpdateGlow(); UpdateCountLabel(); RequestPreviewRefresh(); };
        Grid.SetColumn(enableSwitch, 0);
        row.Children.Add(enableSwitch);

        TextBlock axisLabel = new()
        {
            Text = axis, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = PixyStyles.TextPrimaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
        };
        Grid.SetColumn(axisLabel, 1);
        row.Children.Add(axisLabel);

        // The slider row has an empty label; the axis letter in column 1 serves as its caption.
        Grid sliderRow = PixyStyles.CreateInlineSlider("", out countSlider,
            2, 100, 5, 1, "0", showInteger: true, labelWidth: 42);
        sliderRow.Margin = new Thickness(0, 0, 6, 0);
        countSlider.ValueChanged += (_, __) => { UpdateCountLabel(); RequestPreviewRefresh(); };
        Grid.SetColumn(sliderRow, 2);
        row.Children.Add(sliderRow);

        spacingBox = new TextBox
        {
            Text = "100",
            Height = 24,
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Gap between copies, in centimetres",
        };
        PixyStyles.StyleTextBoxRounded(spacingBox);
        // Every keystroke refreshes the count and schedules a preview; unparsable text is
        // tolerated because CmToFt falls back to 100 cm.
        spacingBox.TextChanged += (_, __) => { UpdateCountLabel(); RequestPreviewRefresh(); };
        Grid.SetColumn(spacingBox, 3);
        row.Children.Add(spacingBox);

        return row;
    }

    private Grid BuildSpacingRow(string label, string initial, out TextBox box)
    {
        Grid row = new() { Margin = new Thickness(0, 0, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        row.Children.Add(new TextBlock
        {
            Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = PixyStyles.TextPrimaryBrush, VerticalAlignment = VerticalAlignment.Center,
        });

        box = new TextBox
        {
            Text = initial, Height = 26, FontSize = 11, TextAlignment = TextAlignment.Center,
        };
        PixyStyles.StyleTextBoxRounded(box);
        box.TextChanged += (_, __) => { UpdateCountLabel(); RequestPreviewRefresh(); };
        Grid.SetColumn(box, 1);
        row.Children.Add(box);
        return row;
    }

    /// <summary>
    /// Unlike the other switch builders, this one attaches no handlers; the caller wires the toggle
    /// itself.
    /// </summary>
    private static Grid SwitchRow(string label, out CheckBox toggle, bool initial)
    {
        Grid row = new() { Margin = new Thickness(0, 0, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock
        {
            Text = label, FontSize = 11, Foreground = PixyStyles.TextPrimaryBrush,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        });
        toggle = new CheckBox { IsChecked = initial, VerticalAlignment = VerticalAlignment.Center };
        PixyStyles.StyleToggleSwitch(toggle);
        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);
        return row;
    }

    // ── Visibility / glow ────────────────────────────────────────────────────

    private void UpdateModeVisibility()
    {
        bool isPath = _modeCombo?.SelectedIndex == 1;
        // The cards are null-checked because this can be called before BuildUi has created them.
        if (_axisCard != null)  _axisCard.Visibility  = isPath ? Visibility.Collapsed : Visibility.Visible;
        if (_pathCard != null)  _pathCard.Visibility  = isPath ? Visibility.Visible : Visibility.Collapsed;
        UpdatePathSpacingVisibility();
        UpdateGlow();
    }

    private void UpdatePathSpacingVisibility()
    {
        bool countMode   = _pathSpacingCombo?.SelectedIndex == 0;
        // Hides the row that contains the slider, not the slider alone, so its label disappears
        // too; this needs the slider's parent to be a FrameworkElement.
        if (_pathCountSlider is FrameworkElement pc && pc.Parent is FrameworkElement pr)
            pr.Visibility = countMode ? Visibility.Visible : Visibility.Collapsed;
        if (_pathSpacingRow != null)
            _pathSpacingRow.Visibility = countMode ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Called from nearly every refresh path, so it rebuilds options on each call; an axis card
    /// lights only with at least one axis on, a path card only once a path is picked.
    /// </summary>
    private void UpdateGlow()
    {
        ArrayOptions opts = BuildOptions();
        bool axesActive = opts.Mode == ArrayMode.AlongAxes && opts.AnyAxisEnabled;
        bool pathActive = opts.Mode == ArrayMode.AlongPath && HasPath;

        PixyStyles.SetCardActive(_axisCard, axesActive);
        PixyStyles.SetCardActive(_pathCard, pathActive);
        PixyStyles.SetCardActive(_rotationCard, opts.EnableRotation);
        PixyStyles.SetCardActive(_scaleCard, opts.EnableScale);

        // Disable the sub-controls of unchecked cards.
        if (_rotationBody != null)    _rotationBody.IsEnabled = opts.EnableRotation;
        if (_scaleBody != null)       _scaleBody.IsEnabled    = opts.EnableScale;
    }

    // ── Public API ──────────────────────────────────────────────────────────

    public ArrayOptions BuildOptions()
    {
        ArrayOptions options = new()
        {
            Mode = _modeCombo?.SelectedIndex == 1 ? ArrayMode.AlongPath : ArrayMode.AlongAxes,
            PathSpacing = _pathSpacingCombo?.SelectedIndex == 1 ? ArraySpacingMode.DistanceBetweenCopies : ArraySpacingMode.CopyCount,
            PathCount = (int)(_pathCountSlider?.Value ?? 5),
            PathSpacingFt = CmToFt(_pathSpacingBox?.Text, fallbackCm: 100.0),
        };
        options.AlignToPath    = _alignSwitch?.IsChecked == true;
        options.EnableX        = _switchX?.IsChecked == true;
        options.EnableY        = _switchY?.IsChecked == true;
        options.EnableZ        = _switchZ?.IsChecked == true;
        options.CountX         = (int)(_countXSlider?.Value ?? 5);
        options.CountY         = (int)(_countYSlider?.Value ?? 5);
        options.CountZ         = (int)(_countZSlider?.Value ?? 5);
        options.SpacingXFt     = CmToFt(_spacingXBox?.Text, 100.0);
        options.SpacingYFt     = CmToFt(_spacingYBox?.Text, 100.0);
        options.SpacingZFt     = CmToFt(_spacingZBox?.Text, 100.0);
        options.EnableRotation = _rotationSwitch?.IsChecked == true;
        // SelectedItem is a string because the items were added as names; anything else falls back
        // to "Linear".
        options.VaryProfile    = _varyCb?.SelectedItem as string ?? "Linear";
        options.RotationStartDeg = _rotStartSlider?.Value ?? 0;
        options.RotationEndDeg   = _rotEndSlider?.Value ?? 90;
        options.EnableScale    = _scaleSwitch?.IsChecked == true;
        options.ScaleStart     = _scaleStartSlider?.Value ?? 1.0;
        options.ScaleEnd       = _scaleEndSlider?.Value ?? 1.5;
        return options;
    }

    /// <summary>
    /// Parses with the current culture; empty, unparsable, zero or negative text uses the fallback.
    /// Example: "abc" becomes 100 cm, which Revit's internal units store as about 3.2808 feet.
    /// </summary>
    private static double CmToFt(string text, double fallbackCm)
    {
        if (!double.TryParse(text, out double cm) || cm <= 0) cm = fallbackCm;
        return Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(cm, Autodesk.Revit.DB.UnitTypeId.Centimeters);
    }

    /// <summary>
    /// Replaces the whole selection rather than adding to it; a null list just clears it.
    /// </summary>
    public void ApplyPickedElements(IList<Autodesk.Revit.DB.Element> picked)
    {
        _selected.Clear();
        if (picked != null) _selected.AddRange(picked);
        UpdateSelectionStatus();
        UpdateCountLabel();
        RequestPreviewRefresh();
    }

    public void SetPathPicked(bool picked, string description)
    {
        HasPath = picked;
        // A null description falls back to a generic text chosen by the picked flag.
        if (_pathStatus != null) _pathStatus.Text = description ?? (picked ? "Path picked" : "No path");
        UpdateGlow();
        UpdateCountLabel();
        RequestPreviewRefresh();
    }

    private void UpdateSelectionStatus()
    {
        if (_selectionStatus != null)
            _selectionStatus.Text = _selected.Count > 0 ? $"{_selected.Count} item(s) selected for arraying." : "No Elements selected.";
    }

    /// <summary>
    /// Shows what the run will produce, in plain words: the copies at the end and the items they
    /// make, because the second one is what decides whether the run should have run at all.
    /// </summary>
    public void UpdateCountLabel()
    {
        if (_countLabel == null) return;
        ArrayOptions o = BuildOptions();

        // The checks run in the same order as the PLACE validation in AttachPetSettings, so the
        // label shows the same blocker that placing would report.
        if (_selected.Count == 0)
        {
            _countLabel.Text = string.Empty;
            return;
        }
        if (o.Mode == ArrayMode.AlongPath && !HasPath)
        {
            _countLabel.Text = "Pick a Curve path so I know where to line the copies up.";
            return;
        }
        if (o.Mode == ArrayMode.AlongAxes && !o.AnyAxisEnabled)
        {
            _countLabel.Text = "Switch on at least one axis so I know which way to copy.";
            return;
        }
        // With fixed spacing along a path the count is not computed here; the label asks for a
        // distance or a switch to a fixed count instead.
        if (o.Mode == ArrayMode.AlongPath && o.PathSpacing == ArraySpacingMode.DistanceBetweenCopies)
        {
            _countLabel.Text = "Decide how far each copy goes along the path, or switch to a fixed count.";
            return;
        }

        // The original is not counted as new work; for example 10 copies of 3 selected elements
        // gives 9 * 3 = 27 items. Above 2000 copies the message changes to say the run is capped
        // at 2000.
        int copies = o.TotalCopies;
        int items = Math.Max(0, copies - 1) * _selected.Count;
        _countLabel.Text = copies <= 2000
            ? $"{copies:N0} copies, which is {items:N0} items of new work."
            : $"{copies:N0} copies. I will pull back at {2000:N0} so the run stays sweepable.";
    }

    public void SetBusy(bool busy)
    {
        // Disabling the button also makes the busy check given to the settings Generate call
        // report busy.
        if (_applyBtn != null) _applyBtn.IsEnabled = !busy;
    }

    /// <summary>Updates the steady live-preview health line. Empty text shows warming-up.</summary>
    public void SetPreviewStatus(string text)
    {
        if (_previewStatus == null) return;
        // Dispatcher.Invoke blocks the calling thread until the UI thread has set the text, so the
        // status can be set from a background preview worker.
        if (Dispatcher.CheckAccess()) _previewStatus.Text = text ?? string.Empty;
        else Dispatcher.Invoke(() => _previewStatus.Text = text ?? string.Empty);
    }

    /// <summary>
    /// Hands the filled-in run to the design-variants view and applies the idea whose arrangement the
    /// user picked, back to the form, with nothing committed until the run is applied.
    /// </summary>
    internal void OpenDesignVariants(IReadOnlyList<Autodesk.Revit.DB.Curve> path)
    {
        // The list constructor copies the current selection, so later picks do not change what the
        // variants lambda captured.
        var elements = new System.Collections.Generic.List<Autodesk.Revit.DB.Element>(SelectedElements);
        var options = BuildOptions();
        if (elements.Count == 0)
        {
            ModernMessageBox.Show("Select the elements to array first, then a dozen arrangements are only a click away.",
                "Pixy Array", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Only Path mode needs the curve; in Axes mode a null path is passed through to
        // ArrayAnimation.Source.
        if (options.Mode == ArrayMode.AlongPath && path == null)
        {
            ModernMessageBox.Show("Pick a Curve path first, so every idea models the same run.", "Pixy Array",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // BuildOptions is passed as a method, so the variants view can read the live form state
        // again, not just the snapshot.
        DesignVariants.Open(
            this,
            "Pixy Array",
            options,
            ArrayVariants.Vary,
            o => ArrayAnimation.Source(o, elements, path),
            ApplyVariant,
            BuildOptions);
    }

    /// <summary>
    /// Puts the chosen arrangement back into the fields. Overrides are left alone on purpose,
    /// because the ideas exist to find the arrangement, not to pick which things get arrayed.
    /// </summary>
    private void ApplyVariant(ArrayOptions o)
    {
        // Each assignment fires the control's own handler, so applying a variant schedules several
        // previews that the debounce collapses into one; mode, axis switches, path spacing mode
        // and align-to-path are not written back.
        if (_countXSlider != null) _countXSlider.Value = o.CountX;
        if (_countYSlider != null) _countYSlider.Value = o.CountY;
        if (_countZSlider != null) _countZSlider.Value = o.CountZ;
        if (_pathCountSlider != null) _pathCountSlider.Value = o.PathCount;

        // Converts feet back to centimetres, rounded to one decimal and written in the current
        // culture so CmToFt parses it back the same way; about 3.2808 ft becomes "100".
        string Cm(double ft) => Math.Round(Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(
            ft, Autodesk.Revit.DB.UnitTypeId.Centimeters), 1)
            .ToString(System.Globalization.CultureInfo.CurrentCulture);
        if (_spacingXBox != null) _spacingXBox.Text = Cm(o.SpacingXFt);
        if (_spacingYBox != null) _spacingYBox.Text = Cm(o.SpacingYFt);
        if (_spacingZBox != null) _spacingZBox.Text = Cm(o.SpacingZFt);
        if (_pathSpacingBox != null) _pathSpacingBox.Text = Cm(o.PathSpacingFt);

        if (_rotationSwitch != null) _rotationSwitch.IsChecked = o.EnableRotation;
        if (_rotStartSlider != null) _rotStartSlider.Value = o.RotationStartDeg;
        if (_rotEndSlider != null) _rotEndSlider.Value = o.RotationEndDeg;
        if (_varyCb != null) _varyCb.SelectedItem = o.VaryProfile;
        if (_scaleSwitch != null) _scaleSwitch.IsChecked = o.EnableScale;
        if (_scaleStartSlider != null) _scaleStartSlider.Value = o.ScaleStart;
        if (_scaleEndSlider != null) _scaleEndSlider.Value = o.ScaleEnd;
    }

    private void RequestPreviewRefresh()
    {
        // The glow updates on every edit, even when live preview is off or nothing is selected.
        UpdateGlow();
        if (RequestPreview == null || !LivePreviewEnabled) return;
        if (_selected.Count == 0) return;
        EnsurePreviewDebounce();
        // Stopping before starting restarts the 320 ms wait, so a burst of slider moves yields one
        // preview 320 ms after the last change.
        _previewDebounce.Stop();
        _previewDebounce.Start();
    }

    /// <summary>
    /// The timer is created lazily and only once; its Tick handler is attached a single time.
    /// </summary>
    private void EnsurePreviewDebounce()
    {
        if (_previewDebounce != null)
            return;
        _previewDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(320),
        };
        _previewDebounce.Tick += (_, __) =>
        {
            // Stopping inside Tick makes each burst fire once instead of repeating every 320 ms.
            _previewDebounce.Stop();
            RequestPreview?.Invoke();
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        // The position is saved before base close handling, so the next window in this process
        // opens here.
        s_lastLeft = Left;
        s_lastTop = Top;
        // Stopping the timer prevents a pending tick from raising RequestPreview after the window
        // is gone.
        _previewDebounce?.Stop();
        base.OnClosed(e);
    }

    /// <summary>
    /// Tab control built by ArrangeCompact that holds the Layout and Animation pages.
    /// </summary>
    private PixyIconTabs _arrayTabs;
    private TextBlock _selectionStatus, _pathStatus, _countLabel;
    private Border _modeCard, _axisCard, _pathCard, _rotationCard, _scaleCard;
    /// <summary>
    /// Card bodies; the rotation and scale bodies are the ones UpdateGlow enables or disables.
    /// </summary>
    private StackPanel _axisBody, _pathBody, _rotationBody, _scaleBody;

    private ComboBox _modeCombo;
    private CheckBox _switchX, _switchY, _switchZ;
    private Slider _countXSlider, _countYSlider, _countZSlider;
    private TextBox _spacingXBox, _spacingYBox, _spacingZBox;

    private ComboBox _pathSpacingCombo;
    private Slider _pathCountSlider;
    private TextBox _pathSpacingBox;
    private CheckBox _alignSwitch;

    private CheckBox _rotationSwitch;
    private CheckBox _scaleSwitch;
    private Slider _rotStartSlider, _rotEndSlider;
    private Slider _scaleStartSlider, _scaleEndSlider;
    private ComboBox _varyCb;

    private CheckBox _livePreviewSwitch;
    private TextBlock _previewStatus;
    private Button _applyBtn;
    /// <summary>
    /// Null until the first preview refresh that passes the live preview and selection checks.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer _previewDebounce;
    /// <summary>
    /// Static, so shared across all instances; null until a window has closed once.
    /// </summary>
    private static double? s_lastLeft, s_lastTop;
    /// <summary>
    /// The fixed-spacing row, kept so UpdatePathSpacingVisibility can toggle it against the count
    /// slider's row.
    /// </summary>
    private Grid _pathSpacingRow;
}
