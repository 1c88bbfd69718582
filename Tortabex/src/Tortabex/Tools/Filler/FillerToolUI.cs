/*
 * A WPF window that collects the settings for filling a picked boundary with a picked element and
 * hands every action to hooks its owner sets: picking, previewing, applying, animating and the
 * variant studio. BuildUi creates the controls, and ArrangeCompact then regroups them into a
 * diagram card, the layout card and two tabs. Most input changes go through RequestPreviewRefresh.
 * It debounces them for 320 ms and calls RequestPreview only after SetBoundaryPicked and
 * SetElementPicked have both reported a pick. BuildOptions turns the control state into
 * FillerOptions. DrawFill and FillSignature use those options to draw a seeded miniature, and
 * ApplyVariant writes options back into the controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.Pet.ToolSettings;
using Tortabex.Animation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Tortabex.Tools.Filler
{
    /// <summary>
    /// Tabs: Cobertura (limites) and Aleatoriedade (random + conversao); the layout card and the
    /// diagram (with the live toggle) sit above them.
    /// </summary>
    public class FillerToolUI : Window
    {
        /// <summary>
        /// Built in ArrangeCompact. Its first tab hosts the limits card and its second hosts the
        /// random card plus the convert row. Each tab's highlight follows one switch: allow-overlap
        /// for the first, randomize for the second.
        /// </summary>
        private PixyIconTabs _fillerTabs;

        private TextBlock _boundaryStatus, _elementStatus, _countLabel;
        private Border _layoutCard, _randomCard, _limitsCard;
        /// <summary>
        /// Inner panel of the random card, below the header switch. UpdateGlow disables it while
        /// randomize is off, and ArrangeInTwoColumns clears it and refills it with compact columns.
        /// </summary>
        private StackPanel _randomBody;
        private ComboBox _varyCb;
        private ComboBox _patternCombo;
        private TextBox _spacingBox, _marginBox, _minDistanceBox;
        private Slider _scatterCountSlider;
        private Grid _scatterRow, _minDistanceRow;
        private CheckBox _overlapSwitch, _randomSwitch, _rotationSwitch, _scaleSwitch;
        private Slider _jitterSlider, _rotMinSlider, _rotMaxSlider, _scaleMinSlider, _scaleMaxSlider;
        private TextBox _seedBox;
        private CheckBox _convertSwitch, _livePreviewSwitch;
        private TextBlock _previewStatus;
        private Button _applyBtn;
        /// <summary>
        /// Created lazily on the first preview request that passes the pick checks, and restarted
        /// on every later one. It is stopped on close and when live preview is switched off.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _previewDebounce;
        /// <summary>
        /// Static, so the position saved in OnClosed outlives the window. The next instance opens
        /// where the last one closed, for as long as the process runs.
        /// </summary>
        private static double? s_lastLeft, s_lastTop;

        // Image-to-Animation: opens the shared live variant studio for the chosen area (the
        // picked boundary + the picked element).
        internal void OpenDesignVariants(PlanRegion boundary, double boundaryZ, ElementId sourceId)
        {
            // Without both picks there is no area to build variants from, so the user is told to
            // pick first and the studio is not opened.
            if (boundary == null || sourceId == null || sourceId == ElementId.InvalidElementId)
            {
                ModernMessageBox.Show(UiText.Variants_PickFirst,
                    UiText.Variants_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The current options are passed in first. The third delegate closes over the
            // boundary, its elevation and the source element, so any FillerOptions it receives can
            // be turned into an animation source. ApplyVariant and BuildOptions go in as callbacks
            // that write to and read from the controls.
            DesignVariants.Open(this, UiText.Filler_Title, BuildOptions(),
                FillerVariants.Vary,
                o => FillerAnimation.Source(o, boundary, boundaryZ, sourceId),
                ApplyVariant, BuildOptions);
        }

        // The studio's "Use this one": push the variant values into the controls.
        private void ApplyVariant(FillerOptions o)
        {
            // Converts feet back to centimetres, rounded to one decimal and formatted in the
            // current culture, which is the culture CmToFt parses with, so the text reads back to
            // the same value. For example, 3.28084 ft shows as 100.
            string Cm(double ft) => Math.Round(UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Centimeters), 1)
                .ToString(CultureInfo.CurrentCulture);

            // The cast assumes FillPattern values follow the combo's item order: grid, hex,
            // scatter. Each assignment can fire that control's change handler and so
            // RequestPreviewRefresh, and the debounce folds these into one preview. Edge margin,
            // overlap and conversion are not changed here.
            if (_patternCombo != null) _patternCombo.SelectedIndex = (int)o.Pattern;
            if (_spacingBox != null) _spacingBox.Text = Cm(o.SpacingFt);
            if (_minDistanceBox != null) _minDistanceBox.Text = Cm(o.MinDistanceFt);
            if (_scatterCountSlider != null) _scatterCountSlider.Value = o.ScatterCount;
            if (_randomSwitch != null) _randomSwitch.IsChecked = o.Randomize;
            if (_varyCb != null) _varyCb.SelectedItem = o.VaryProfile;
            if (_jitterSlider != null) _jitterSlider.Value = o.PositionJitter;
            if (_rotationSwitch != null) _rotationSwitch.IsChecked = o.RandomRotation;
            if (_rotMinSlider != null) _rotMinSlider.Value = o.RotationMinDeg;
            if (_rotMaxSlider != null) _rotMaxSlider.Value = o.RotationMaxDeg;
            if (_scaleSwitch != null) _scaleSwitch.IsChecked = o.RandomScale;
            if (_scaleMinSlider != null) _scaleMinSlider.Value = o.ScaleMin;
            if (_scaleMaxSlider != null) _scaleMaxSlider.Value = o.ScaleMax;
            // The seed is written in the invariant culture; ParseInt reads it back as a plain
            // integer, falling back to 1.
            if (_seedBox != null) _seedBox.Text = o.Seed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Two tabs (see class docs): Cobertura holds the limits card; Aleatoriedade the random block +
        // the convert toggle. The live row moves into the diagram card.
        private void ArrangeCompact(StackPanel root, FrameworkElement header, FrameworkElement body,
            FrameworkElement convertRow, FrameworkElement previewRow)
        {
            // The live-preview row is detached from the root and handed to the diagram card
            // together with FillSignature and DrawFill, so the toggle sits inside that card.
            CompactLayout.Detach(previewRow);
            var diagram = PixyDiagramCard.Create(UiText.Filler_DiagramTitle, previewRow, FillSignature, DrawFill, 110);

            // The layout card leaves the side-by-side settings grid before it is placed again,
            // because a WPF element can have only one parent.
            CompactLayout.Detach(_layoutCard);
            _layoutCard.Margin = new Thickness(0, 0, 0, 8);
            // Removing the settings grid also drops the limits card from the root; it returns as
            // the first tab's page.
            root.Children.Remove(body);
            // Runs after the layout card is detached, while the original rows of both cards still
            // exist to be taken out.
            ArrangeInTwoColumns();

            _fillerTabs = new PixyIconTabs();
            // The second-to-last delegate of each tab decides whether that tab is highlighted.
            _fillerTabs.Add(UiText.TabFiller_Fill, PetIconPath.Fill, CompactLayout.Page(_limitsCard),
                () => _overlapSwitch?.IsChecked == true, UiText.TabFiller_FillTip);
            _fillerTabs.Add(UiText.TabFiller_Random, PetIconPath.Shuffle, CompactLayout.Page(_randomCard, convertRow),
                () => _randomSwitch?.IsChecked == true, UiText.TabFiller_RandomTip);
            _fillerTabs.Host.Margin = new Thickness(0, 0, 0, 2);
            // Diagram, layout card, tab strip and tab host go in right after the header, in that
            // order. The count line and apply button are appended later in BuildUi, so they end up
            // below all of these.
            CompactLayout.InsertAfter(root, header, diagram, _layoutCard, _fillerTabs.Strip, _fillerTabs.Host);
        }

        // Reorganize the layout card into two columns — pattern on the left, spacing/scatter-count on
        // the right — and the random card into compact columns, so the setup fits with no inner scroll.
        private void ArrangeInTwoColumns()
        {
            // ----- _layoutCard (pattern + spacing + scatter count) -----
            if (_layoutCard?.Child is StackPanel layoutStack)
            {
                // The insert position is read before the rows are taken out. Math.Min keeps it in
                // range if taking them shortened the panel, and -1 (combo not in this panel) skips
                // the insert entirely.
                int intoIndex = layoutStack.Children.IndexOf(_patternCombo);
                UIElement patternRow = CompactLayout.TakeRow(layoutStack, _patternCombo);
                UIElement spacingRow = CompactLayout.TakeRow(layoutStack, _spacingBox);
                UIElement scatterCountRow = CompactLayout.TakeRow(layoutStack, _scatterCountSlider);
                // Top alignment keeps the pattern row at the top when the right column, which
                // stacks two rows, is taller.
                if (patternRow is FrameworkElement pat) pat.VerticalAlignment = VerticalAlignment.Top;
                if (intoIndex >= 0)
                {
                    layoutStack.Children.Insert(Math.Min(intoIndex, layoutStack.Children.Count),
                        CompactLayout.Columns(patternRow, CompactLayout.Stack(spacingRow, scatterCountRow)));
                }
            }

            // ----- _randomCard: jitter | seed, then the variation profile, then Rotação | Escala -----
            var posBody = LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(_jitterSlider)) as StackPanel;
            // Two parent steps go from each slider up through its inline row to the column panel
            // built in BuildUi: the position column and the rotation column. If any of these
            // panels is missing, the random card keeps its original grid.
            var rotBody = LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(_rotMinSlider)) as StackPanel;
            if (_randomBody == null || posBody == null || rotBody == null) return;

            UIElement jitter = CompactLayout.TakeRow(posBody, _jitterSlider);
            UIElement seedRow = CompactLayout.TakeRow(posBody, _seedBox);
            UIElement varyRow = CompactLayout.TakeRow(posBody, _varyCb);
            UIElement rotSwitch = CompactLayout.TakeRow(rotBody, _rotationSwitch);
            UIElement rotMinRow = CompactLayout.TakeRow(rotBody, _rotMinSlider);
            UIElement rotMaxRow = CompactLayout.TakeRow(rotBody, _rotMaxSlider);
            UIElement scaleSwitch = CompactLayout.TakeRow(rotBody, _scaleSwitch);
            UIElement scaleMinRow = CompactLayout.TakeRow(rotBody, _scaleMinSlider);
            UIElement scaleMaxRow = CompactLayout.TakeRow(rotBody, _scaleMaxSlider);

            if (varyRow is FrameworkElement vr) vr.Margin = new Thickness(0, 0, 0, 6);
            // Clearing drops the original options grid. The rows taken above are then re-added as
            // jitter | seed, the variation combo, then rotation | scale stacks. Only the variation
            // row is null-checked before it is added.
            _randomBody.Children.Clear();
            _randomBody.Children.Add(CompactLayout.Columns(jitter, seedRow));
            if (varyRow != null) _randomBody.Children.Add(varyRow);
            _randomBody.Children.Add(CompactLayout.Columns(
                CompactLayout.Stack(rotSwitch, rotMinRow, rotMaxRow),
                CompactLayout.Stack(scaleSwitch, scaleMinRow, scaleMaxRow)));
        }

        // What the current design looks like (pattern / spacing / scatter count / jitter / rotation /
        // scale / seed) — drives the diagram's auto-refresh.
        private string FillSignature()
        {
            // Any exception while reading the options yields the empty signature instead of
            // reaching the diagram's refresh.
            try
            {
                var o = BuildOptions();
                string sep = AppText.S_GuardSepChar.ToString();
                // Spacing is rounded to three decimals of a foot, so tiny conversion noise does
                // not change the key. Edge margin, overlap, minimum distance and conversion are
                // left out because DrawFill does not draw them, so changing only those gives the
                // same signature.
                return string.Join(sep, o.Pattern, Math.Round(o.SpacingFt, 3), o.ScatterCount, o.Randomize,
                    o.PositionJitter, o.RandomRotation, o.RotationMinDeg, o.RotationMaxDeg, o.RandomScale,
                    o.ScaleMin, o.ScaleMax, o.Seed, o.VaryProfile);
            }
            catch { return AppText.S_Empty; }
        }

        // A miniature fill: a stylized boundary quadrilateral with the chosen pattern's marks scattered
        // (or grid-laid) inside, sized to the real spacing and jittered.
        private void DrawFill(Canvas c, double w, double h)
        {
            FillerOptions o = BuildOptions();
            // A fixed, slightly skewed quadrilateral inset from the canvas edges. It is only a
            // backdrop: marks are placed in a rectangle of about 26..w-26 by 16..h-16 and are not
            // clipped to it.
            var boundary = new Point[] { new Point(10, 8), new Point(w - 10, 6), new Point(w - 18, h - 8), new Point(22, h - 6) };
            PixyDiagramCard.Poly(c, new SolidColorBrush(Color.FromRgb(241, 244, 249)), PixyDiagramCard.Soft, boundary);

            // Seeding with the design seed makes the same options draw the same picture on every
            // refresh.
            var rnd = new Random(o.Seed);
            // Spacing in metres, floored at 0.2 m. Example for w = 300: 100 cm gives 12 / 1 = 12
            // pitches and (300 - 40) / 12 ≈ 21.7 px. 10 cm is raised to 0.2 m, which gives 60
            // pitches and about 4.3 px, and the 10 px floor below lifts that to 10.
            double spacingM = Math.Max(0.2, UnitUtils.ConvertFromInternalUnits(o.SpacingFt, UnitTypeId.Meters));
            // Visual pitch for a ~12 m boundary, never below 10 px.
            double pitch = Math.Max(10, (w - 40) / Math.Max(1, (12.0 / spacingM)));
            var pts = new List<Point>();
            if (o.Pattern == FillPattern.Scatter)
            {
                // Scatter: the scatter count (5..160) of random points inside the boundary.
                int count = Math.Min(160, Math.Max(5, o.ScatterCount));
                // The 5..160 clamp is narrower than the slider's 5..500 range, so larger counts
                // draw as 160 marks; the points fill the inner rectangle, not the polygon.
                for (int i = 0; i < count; i++)
                    pts.Add(new Point(26 + rnd.NextDouble() * (w - 52), 16 + rnd.NextDouble() * (h - 32)));
            }
            else
            {
                // Grid / Hex: rows at the visual pitch; hex shifts every other row by half a pitch and
                // packs the rows closer.
                int row = 0;
                // The row step is a full pitch for grid and 0.87 of a pitch (about √3/2, the hex
                // row spacing) otherwise. Scatter is handled above, so otherwise means hex.
                for (double y = 16; y <= h - 14; y += pitch * (o.Pattern == FillPattern.Grid ? 1 : 0.87))
                {
                    double offset = (o.Pattern != FillPattern.Grid && row % 2 == 1) ? pitch / 2 : 0;
                    for (double x = 26 + offset; x <= w - 26; x += pitch) pts.Add(new Point(x, y));
                    row++;
                }
            }

            // Mark side is 45% of the pitch, kept between 4 and 12 px; a 21.7 px pitch gives about
            // 9.8 px.
            double size = Math.Max(4, Math.Min(12, pitch * 0.45));
            // No more than 220 marks are drawn, whatever the point count.
            foreach (Point p in pts.Take(220))
            {
                // Jitter is a fraction of half a pitch: 0.3 at a 21.7 px pitch moves a mark up to
                // ±3.25 px. The two random draws below happen even when jitter is 0, so they
                // consume the seeded sequence the same way either way.
                double jitter = o.Randomize ? o.PositionJitter * pitch * 0.5 : 0;
                double dx = p.X + (rnd.NextDouble() - 0.5) * 2 * jitter;
                double dy = p.Y + (rnd.NextDouble() - 0.5) * 2 * jitter;

                // Evaluate the selected zone variation at this point's normalized position over the
                // boundary (0..1 across its bounds) — None/null leaves the scalar random.
                double t = (dx - 10) / Math.Max(1, (w - 20));
                // t and v map the mark's position onto 0..1 across the canvas minus a 10 px side
                // and 8 px top border. For example, dx = 10 gives t = 0 and dx = w - 10 gives t =
                // 1. Jittered marks near an edge can fall slightly outside 0..1.
                double v = (dy - 8) / Math.Max(1, (h - 16));
                double? zone = VariationProfiles.Area(o.VaryProfile, t, v);
                // A zone value, when the profile returns one, drives rotation and scale together.
                // Without one, rotation takes a fresh draw here and scale another below, so they
                // vary independently. This draw is taken even when rotation is off.
                double kr = zone ?? rnd.NextDouble();
                double rot = (o.Randomize && o.RandomRotation) ? CompactLayout.Lerp(o.RotationMinDeg, o.RotationMaxDeg, kr) : 0;
                double sc = (o.Randomize && o.RandomScale) ? CompactLayout.Lerp(o.ScaleMin, o.ScaleMax, zone ?? rnd.NextDouble()) : 1;
                double s = size * sc;
                // The rotation pivots on the mark's centre (s/2, s/2), and the Canvas offsets of
                // s/2 centre the mark on the jittered point.
                var mark = new Rectangle { Width = s, Height = s, RadiusX = 1.5, RadiusY = 1.5, Fill = PixyDiagramCard.Ink, Opacity = 0.85,
                    RenderTransform = new RotateTransform(rot, s / 2, s / 2) };
                Canvas.SetLeft(mark, dx - s / 2);
                Canvas.SetTop(mark, dy - s / 2);
                c.Children.Add(mark);
            }
        }

        /// <summary>
        /// Hooks set by the owner. The window only invokes them, null-safely, and does no picking,
        /// previewing or applying of its own.
        /// </summary>
        public Action RequestPickBoundary { get; set; }
        public Action RequestPickElement { get; set; }
        public Action RequestPreview { get; set; }
        public Action RequestApply { get; set; }
        public Action RequestAnimate { get; set; }   // ▶ Animar: fill and play the loop as frames
        public Action RequestVariants { get; set; }  // Alt+▶: live variant studio

        /// <summary>
        /// True only when the switch is checked. RequestPreviewRefresh does not read it; it is
        /// exposed for callers.
        /// </summary>
        public bool LivePreviewEnabled => _livePreviewSwitch?.IsChecked == true;
        /// <summary>
        /// Changed only through SetBoundaryPicked and SetElementPicked. Both must be true before a
        /// debounced preview is requested and before the layout card is shown as active.
        /// </summary>
        public bool HasBoundary { get; private set; }
        public bool HasElement { get; private set; }

        public FillerToolUI()
        {
            Title = UiText.Filler_Title;
            Width = 440;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = PixyStyles.BackgroundBrush;

            // A manual startup location is needed for Left and Top to take effect. Both saved
            // coordinates must exist, otherwise the window is centred on screen.
            if (s_lastLeft.HasValue && s_lastTop.HasValue)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = s_lastLeft.Value;
                Top = s_lastTop.Value;
            }
            else
                WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // The controls must exist before the visibility, glow and count updates and before
            // AttachPetSettings binds them; on first open, UpdateCountLabel(0) shows the
            // no-boundary text.
            BuildUi();
            UpdatePatternVisibility();
            UpdateGlow();
            UpdateCountLabel(0);
            AttachPetSettings();
        }

        // ----- Pet tool-settings -----

        private void AttachPetSettings()
        {
            // Index 2 is the third combo item, the scatter pattern added in BuildUi.
            Func<bool> scatter = () => _patternCombo?.SelectedIndex == 2;
            Func<bool> random = () => _randomSwitch?.IsChecked == true;
            PixyToolSettings.Attach(this, UiText.Filler_WindowTitle, b =>
            {
                // Each active predicate mirrors the window's own rules. Spacing applies only off
                // scatter and the scatter count only on it. Minimum distance applies only while
                // overlap is off, and the random fields only while randomize (and, where present,
                // their own switch) is on.
                b.Combo(UiText.Filler_PatternField, _patternCombo);
                b.TextBox(UiText.Filler_SpacingField, _spacingBox, active: () => !scatter())
                    .Slider(UiText.Filler_ScatterField, _scatterCountSlider, active: scatter)
                    .TextBox(UiText.Filler_MarginField, _marginBox)
                    .Check(UiText.Filler_AllowOverlapField, _overlapSwitch)
                    .TextBox(UiText.Filler_MinDistanceField, _minDistanceBox, active: () => _overlapSwitch?.IsChecked != true)
                    .Check(UiText.Filler_RandomizeField, _randomSwitch);
                b.Slider(UiText.Filler_JitterField, _jitterSlider, active: () => random() && !scatter())
                    .TextBox(UiText.Filler_SeedField, _seedBox, active: random)
                    .Check(UiText.Filler_RandomRotationField, _rotationSwitch, active: random)
                    .Slider(UiText.Filler_RotMinDegField, _rotMinSlider, active: () => random() && _rotationSwitch?.IsChecked == true)
                    .Slider(UiText.Filler_RotMaxDegField, _rotMaxSlider, active: () => random() && _rotationSwitch?.IsChecked == true)
                    .Check(UiText.Filler_RandomScaleField, _scaleSwitch, active: random)
                    .Slider(UiText.Filler_ScaleMinField, _scaleMinSlider, active: () => random() && _scaleSwitch?.IsChecked == true)
                    .Slider(UiText.Filler_ScaleMaxField, _scaleMaxSlider, active: () => random() && _scaleSwitch?.IsChecked == true)
                    .Combo(UiText.Filler_VaryField, _varyCb, active: () => random() && (_rotationSwitch?.IsChecked == true || _scaleSwitch?.IsChecked == true))
                    .Check(UiText.Filler_ConvertField, _convertSwitch)
                    .Check(UiText.LivePreview_Field, _livePreviewSwitch);
                // The generate step reports a blocker text while a pick is missing. It "clicks" by
                // raising the apply button's Click event, so the RequestApply handler runs just as
                // for a real click. A disabled apply button (see SetBusy) counts as busy, and the
                // preview status text is read back.
                b.Context(() => UiText.S_OpenSeparator + _boundaryStatus?.Text + UiText.S_VisibleSeg + _elementStatus?.Text + UiText.S_CopyOrder + _countLabel?.Text)
                 .Generate(UiText.Nivel_ApplyBtn,
                     () => !HasBoundary ? UiText.Filler_PrecisaGravar : !HasElement ? UiText.Filler_PrecisaElemento : null,
                     () => _applyBtn?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)),
                     () => _applyBtn != null && !_applyBtn.IsEnabled,
                     () => _previewStatus?.Text);
            });
        }

        // ----- UI -----

        private void BuildUi()
        {
            var root = new StackPanel { Margin = new Thickness(12) };

            // Two equal columns with an 8 px gutter, one for the boundary picker and one for the
            // element picker; the header is built around this grid.
            var twoCols = new Grid();
            twoCols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            twoCols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            twoCols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // ----- header -----
            root.Children.Add(PixyToolHeader.Create(twoCols, out _, null, UiText.Filler_WindowTitle));

            // Boundary picker (left column)
            var boundaryColumn = new StackPanel();
            Grid.SetColumn(boundaryColumn, 0);
            twoCols.Children.Add(boundaryColumn);

            var boundaryBtn = PixyStyles.CreateStyledButton(UiText.Filler_PickBoundaryBtn, isAccent: false, height: 34, fontSize: 13);
            boundaryBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            boundaryBtn.Click += (s, e) => RequestPickBoundary?.Invoke();
            boundaryColumn.Children.Add(boundaryBtn);

            _boundaryStatus = StatusText(UiText.Filler_BoundaryEmpty);
            boundaryColumn.Children.Add(_boundaryStatus);

            // Element picker (right column)
            var elementColumn = new StackPanel();
            Grid.SetColumn(elementColumn, 2);
            twoCols.Children.Add(elementColumn);

            var elementBtn = PixyStyles.CreateStyledButton(UiText.Filler_PickElementBtn, isAccent: false, height: 34, fontSize: 13);
            elementBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            elementBtn.Click += (s, e) => RequestPickElement?.Invoke();
            elementColumn.Children.Add(elementBtn);

            _elementStatus = StatusText(UiText.Filler_ElementEmpty);
            elementColumn.Children.Add(_elementStatus);

            // Two-column wrapper grid for pattern settings below the pickers
            var twoColsSettings = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            // Holds the layout and limits cards side by side only until ArrangeCompact removes
            // this grid from the root and rehomes both cards.
            twoColsSettings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            twoColsSettings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            twoColsSettings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(twoColsSettings);

            // ----- pattern settings -----
            _layoutCard = PixyStyles.CreateCard();
            _layoutCard.Margin = new Thickness(0, 0, 0, 8);
            _layoutCard.Padding = new Thickness(10);
            var layoutStack = new StackPanel();
            var layoutHeader = PixyStyles.CreateCardHeader(UiText.Filler_LayoutSection, 12);
            layoutHeader.Margin = new Thickness(0, 0, 0, 6);
            layoutStack.Children.Add(layoutHeader);

            _patternCombo = new ComboBox { Height = 28, FontSize = 11, Margin = new Thickness(0, 0, 0, 6) };
            PixyStyles.StyleComboBoxModern(_patternCombo);
            _patternCombo.Items.Add(UiText.Filler_PatternGrid);
            _patternCombo.Items.Add(UiText.Filler_PatternHex);
            _patternCombo.Items.Add(UiText.Filler_PatternScatter);
            // Selected before SelectionChanged is wired, so the initial choice triggers no
            // refresh.
            _patternCombo.SelectedIndex = 0;
            _patternCombo.SelectionChanged += (s, e) => { UpdatePatternVisibility(); RequestPreviewRefresh(); };
            layoutStack.Children.Add(_patternCombo);

            // LabelledBox sets the default text before wiring TextChanged, so building the box
            // fires no refresh.
            layoutStack.Children.Add(LabelledBox(UiText.Filler_SpacingLabel, AppText.S_Spacing100, out _spacingBox));
            // Slider inline pro modo Scatter (substitui o textbox de spacing).
            _scatterRow = PixyStyles.CreateInlineSlider(UiText.Filler_ScatterCountLabel, out _scatterCountSlider,
                5, 500, 50, 5, AppText.S_Empty, showInteger: true, labelWidth: 48);
            // Range 5..500, default 50, which is the same 50 that BuildOptions falls back to when
            // the slider is absent.
            _scatterCountSlider.ValueChanged += (s, e) => RequestPreviewRefresh();
            layoutStack.Children.Add(_scatterRow);
            _layoutCard.Child = layoutStack;
            Grid.SetColumn(_layoutCard, 0);
            twoColsSettings.Children.Add(_layoutCard);

            _limitsCard = PixyStyles.CreateCard();
            _limitsCard.Margin = new Thickness(0, 0, 0, 8);
            _limitsCard.Padding = new Thickness(10);
            var limitsStack = new StackPanel();
            var limitsHeader = PixyStyles.CreateCardHeader(UiText.Filler_LimitsSection, 12);
            limitsHeader.Margin = new Thickness(0, 0, 0, 6);
            limitsStack.Children.Add(limitsHeader);
            limitsStack.Children.Add(LabelledBox(UiText.Filler_MarginLabel, AppText.S_Zero, out _marginBox));
            // Allow overlap: off by default.
            limitsStack.Children.Add(SwitchRow(UiText.Filler_AllowOverlapLabel, out _overlapSwitch, initial: false,
                UiText.Filler_AllowOverlapTooltip));
            // Both edges of the toggle update the minimum-distance row's visibility and request a
            // preview.
            _overlapSwitch.Checked += (s, e) => { UpdateOverlapVisibility(); RequestPreviewRefresh(); };
            _overlapSwitch.Unchecked += (s, e) => { UpdateOverlapVisibility(); RequestPreviewRefresh(); };
            // Minimum distance — visible only while overlap is not allowed.
            _minDistanceRow = LabelledBox(UiText.Filler_MinDistanceLabel, AppText.S_Spacing50, out _minDistanceBox);
            limitsStack.Children.Add(_minDistanceRow);
            _limitsCard.Child = limitsStack;
            Grid.SetColumn(_limitsCard, 2);
            twoColsSettings.Children.Add(_limitsCard);

            // ----- random card -----
            _randomCard = PixyStyles.CreateCard();
            _randomCard.Margin = new Thickness(0, 0, 0, 8);
            _randomCard.Padding = new Thickness(10);
            var randomStack = new StackPanel();
            var randomHeaderRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            randomHeaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            randomHeaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var randomHeader = PixyStyles.CreateCardHeader(UiText.Filler_RandomizeSection, 12);
            randomHeader.Margin = new Thickness(0);
            randomHeader.VerticalAlignment = VerticalAlignment.Center;
            randomHeaderRow.Children.Add(randomHeader);
            // The randomize switch sits in the card header rather than in _randomBody, so it stays
            // usable while UpdateGlow disables the body.
            _randomSwitch = new CheckBox { IsChecked = false, VerticalAlignment = VerticalAlignment.Center };
            PixyStyles.StyleToggleSwitch(_randomSwitch);
            _randomSwitch.Checked += (s, e) => { UpdateGlow(); RequestPreviewRefresh(); };
            _randomSwitch.Unchecked += (s, e) => { UpdateGlow(); RequestPreviewRefresh(); };
            Grid.SetColumn(_randomSwitch, 1);
            randomHeaderRow.Children.Add(_randomSwitch);
            randomStack.Children.Add(randomHeaderRow);

            _randomBody = new StackPanel();
            randomStack.Children.Add(_randomBody);

            // Two compact columns — position | rotation + scale — instead of one long scroll.
            var optionsGrid = new Grid();
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // This grid is temporary: ArrangeInTwoColumns clears _randomBody and rebuilds it from
            // the rows taken out of its two columns.
            _randomBody.Children.Add(optionsGrid);

            var positionColumn = new StackPanel();
            Grid.SetColumn(positionColumn, 0);
            optionsGrid.Children.Add(positionColumn);
            positionColumn.Children.Add(PixyStyles.CreateInlineSlider(UiText.Filler_JitterLabel, out _jitterSlider,
                0, 1, 0.3, 0.05, AppText.S_Empty, showInteger: false, labelWidth: 48));
            // Default 0.3 matches the BuildOptions fallback; keep the two in step.
            _jitterSlider.ValueChanged += (s, e) => RequestPreviewRefresh();

            positionColumn.Children.Add(LabelledBox(UiText.Filler_SeedLabel, AppText.S_FilSeedDefault, out _seedBox));
            _seedBox.ToolTip = UiText.Filler_SeedTooltip;

            _varyCb = new ComboBox { Height = 26, FontSize = 11, Margin = new Thickness(0, 4, 0, 0),
                ToolTip = UiText.Filler_VaryTooltip };
            PixyStyles.StyleComboBoxModern(_varyCb, 26);
            // Items come from VariationProfiles.AreaNames, and the selected item travels as a
            // string that ApplyVariant selects again by value.
            foreach (string vp in VariationProfiles.AreaNames) _varyCb.Items.Add(vp);
            _varyCb.SelectedIndex = 0;
            _varyCb.SelectionChanged += (s, e) => RequestPreviewRefresh();
            positionColumn.Children.Add(_varyCb);

            var rotationColumn = new StackPanel();
            Grid.SetColumn(rotationColumn, 2);
            optionsGrid.Children.Add(rotationColumn);
            // Rotation starts on, but BuildOptions reports it only while randomize is also on.
            rotationColumn.Children.Add(SwitchRow(UiText.Filler_RandomRotationLabel, out _rotationSwitch, initial: true));
            _rotationSwitch.Checked += (s, e) => RequestPreviewRefresh();
            _rotationSwitch.Unchecked += (s, e) => RequestPreviewRefresh();

            // Defaults of 0 and 360 match the BuildOptions fallbacks.
            rotationColumn.Children.Add(PixyStyles.CreateInlineSlider(UiText.Filler_RotMinLabel, out _rotMinSlider,
                0, 360, 0, 5, AppText.S_Deg, showInteger: true, labelWidth: 38));
            rotationColumn.Children.Add(PixyStyles.CreateInlineSlider(UiText.Filler_RotMaxLabel, out _rotMaxSlider,
                0, 360, 360, 5, AppText.S_Deg, showInteger: true, labelWidth: 38));
            _rotMinSlider.ValueChanged += (s, e) => RequestPreviewRefresh();
            _rotMaxSlider.ValueChanged += (s, e) => RequestPreviewRefresh();

            rotationColumn.Children.Add(SwitchRow(UiText.Filler_RandomScaleLabel, out _scaleSwitch, initial: false,
                UiText.Filler_RandomScaleTooltip));
            _scaleSwitch.Checked += (s, e) => RequestPreviewRefresh();
            _scaleSwitch.Unchecked += (s, e) => RequestPreviewRefresh();

            // Scale defaults of 0.9 and 1.1 match the BuildOptions fallbacks.
            rotationColumn.Children.Add(PixyStyles.CreateInlineSlider(UiText.Filler_ScaleMinLabel, out _scaleMinSlider,
                0.2, 3.0, 0.9, 0.05, AppText.S_MultSuffix, showInteger: false, labelWidth: 38));
            rotationColumn.Children.Add(PixyStyles.CreateInlineSlider(UiText.Filler_ScaleMaxLabel, out _scaleMaxSlider,
                0.2, 3.0, 1.1, 0.05, AppText.S_MultSuffix, showInteger: false, labelWidth: 38));
            _scaleMinSlider.ValueChanged += (s, e) => RequestPreviewRefresh();
            _scaleMaxSlider.ValueChanged += (s, e) => RequestPreviewRefresh();
            _randomCard.Child = randomStack;
            root.Children.Add(_randomCard);

            // ----- convert toggle -----
            var convertRow = SwitchRow(UiText.Filler_ConvertLabel, out _convertSwitch, initial: true,
                UiText.Filler_ConvertTooltip);
            convertRow.Margin = new Thickness(2, 0, 2, 6);
            root.Children.Add(convertRow);

            // ----- live preview toggle -----
            var livePreviewRow = PixyStyles.CreateLivePreviewRow(out _livePreviewSwitch, out _previewStatus,
                UiText.Filler_LivePreviewHelp);
            livePreviewRow.Margin = new Thickness(2, 0, 2, 6);
            _livePreviewSwitch.Checked += (s, e) => RequestPreviewRefresh();
            // Switching off cancels any pending debounced preview, clears the status and calls
            // RequestPreview at once, without the pick checks of RequestPreviewRefresh.
            _livePreviewSwitch.Unchecked += (s, e) =>
            {
                _previewDebounce?.Stop();
                SetPreviewStatus(string.Empty);
                RequestPreview?.Invoke();
            };
            root.Children.Add(livePreviewRow);
            // Runs before the count line and apply button exist; the header is root.Children[0]
            // because it was added first.
            ArrangeCompact(root, (FrameworkElement)root.Children[0], twoColsSettings, convertRow, livePreviewRow);

            // ----- count line -----
            _countLabel = new TextBlock
            {
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = PixyStyles.AccentRedBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            };
            root.Children.Add(_countLabel);

            // ----- apply button -----
            _applyBtn = PixyStyles.CreateStyledButton(UiText.Nivel_ApplyBtn, isAccent: false, height: 38, fontSize: 14);
            _applyBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            _applyBtn.Click += (s, e) => RequestApply?.Invoke();
            // Called before WithAnimate builds the animate control next to the apply button.
            FillerAnimation.Register();
            root.Children.Add(ToolAnimationHost.WithAnimate(_applyBtn, UiText.Animate_FillerTip, 38,
                () => RequestAnimate?.Invoke(), () => RequestVariants?.Invoke()));

            // ----- chrome -----
            Content = new Border { Background = PixyStyles.BackgroundBrush, Padding = new Thickness(2), Child = root };
            PixyWindowChrome.Apply(this, UiText.Filler_Title);
            // Applies the initial overlap state (off), so the minimum-distance row starts visible.
            UpdateOverlapVisibility();
        }

        private static TextBlock StatusText(string initial) => new TextBlock
        {
            Text = initial,
            FontSize = 10,
            Foreground = PixyStyles.TextSecondaryBrush,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };

        /// <summary>
        /// Puts the label in a star column and a right-aligned 60 px box beside it. Every box built
        /// here requests a preview on each keystroke, and the debounce collapses typing into one
        /// request.
        /// </summary>
        private Grid LabelledBox(string label, string initial, out TextBox box)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });

            g.Children.Add(new TextBlock
            {
                Text = label, FontSize = 11,
                Foreground = PixyStyles.TextPrimaryBrush,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
            });

            box = new TextBox { Text = initial, Height = 24, FontSize = 11, TextAlignment = TextAlignment.Right };
            PixyStyles.StyleTextBoxRounded(box);
            box.TextChanged += (s, e) => RequestPreviewRefresh();
            Grid.SetColumn(box, 1);
            g.Children.Add(box);
            return g;
        }

        /// <summary>
        /// Static and unwired: callers attach their own Checked and Unchecked handlers. A tooltip,
        /// when given, goes on both the label and the toggle.
        /// </summary>
        private static Grid SwitchRow(string label, out CheckBox toggle, bool initial, string tooltip = null)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(new TextBlock
            {
                Text = label, FontSize = 11,
                Foreground = PixyStyles.TextPrimaryBrush,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                ToolTip = tooltip
            });
            toggle = new CheckBox { IsChecked = initial, VerticalAlignment = VerticalAlignment.Center, ToolTip = tooltip };
            PixyStyles.StyleToggleSwitch(toggle);
            Grid.SetColumn(toggle, 1);
            g.Children.Add(toggle);
            return g;
        }

        private void UpdatePatternVisibility()
        {
            // Scatter is index 2. The scatter slider row and the spacing row are shown as
            // opposites, and hiding _spacingBox.Parent hides its label along with the box.
            bool isScatter = _patternCombo?.SelectedIndex == 2;
            if (_scatterRow != null)
                _scatterRow.Visibility = isScatter ? Visibility.Visible : Visibility.Collapsed;
            // Spacing is irrelevant in Dispersão mode (scatter distribui por área inteira
            // ignorando espaçamento no layout). Esconde o bloco Espaçamento pra reduzir clutter.
            if (_spacingBox?.Parent is FrameworkElement sbWrapper)
                sbWrapper.Visibility = isScatter ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateOverlapVisibility()
        {
            // Minimum distance matters only when copies may not overlap, so its row is collapsed
            // while overlap is allowed.
            bool allow = _overlapSwitch?.IsChecked == true;
            if (_minDistanceRow != null)
                _minDistanceRow.Visibility = allow ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateGlow()
        {
            // The random card glows, and its body is enabled, only while randomize is on; the
            // layout card is marked active once both picks exist. Every preview refresh calls
            // this, so it tracks each change.
            bool on = _randomSwitch?.IsChecked == true;
            PixyStyles.SetCardActive(_randomCard, on);
            if (_randomBody != null) _randomBody.IsEnabled = on;
            PixyStyles.SetCardActive(_layoutCard, HasBoundary && HasElement);
        }

        /// <summary>
        /// Reads the UI state and builds a FillerOptions for Execute() and Preview().
        /// Unparsable or negative lengths fall back to the defaults (in centimetres).
        /// </summary>
        public FillerOptions BuildOptions()
        {
            // Each ?? fallback equals the control's default from BuildUi. Math.Max turns a
            // SelectedIndex of -1 into 0, the grid pattern. RandomRotation and RandomScale are
            // false whenever randomize is off, whatever their own switches show. Conversion counts
            // as on unless the box is explicitly unchecked, so an indeterminate state also
            // converts.
            var o = new FillerOptions
            {
                Pattern = (FillPattern)Math.Max(0, _patternCombo?.SelectedIndex ?? 0),
                SpacingFt = CmToFt(_spacingBox?.Text, 100),     // label is in cm → 100 cm = 1 m
                EdgeMarginFt = CmToFt(_marginBox?.Text, 0),
                AllowOverlap = _overlapSwitch?.IsChecked == true,
                MinDistanceFt = CmToFt(_minDistanceBox?.Text, 50),  // label is in cm → 50 cm = 0.5 m
                ScatterCount = (int)(_scatterCountSlider?.Value ?? 50),

                Randomize = _randomSwitch?.IsChecked == true,
                VaryProfile = _varyCb?.SelectedItem as string ?? UiText.S_F_None,
                PositionJitter = _jitterSlider?.Value ?? 0.3,
                RandomRotation = _randomSwitch?.IsChecked == true && _rotationSwitch?.IsChecked == true,
                RotationMinDeg = _rotMinSlider?.Value ?? 0,
                RotationMaxDeg = _rotMaxSlider?.Value ?? 360,
                RandomScale = _randomSwitch?.IsChecked == true && _scaleSwitch?.IsChecked == true,
                ScaleMin = _scaleMinSlider?.Value ?? 0.9,
                ScaleMax = _scaleMaxSlider?.Value ?? 1.1,
                Seed = ParseInt(_seedBox?.Text, 1),

                // "Converter em elemento editável" defaults checked — only an explicit uncheck opts out.
                ConvertToDirectShape = _convertSwitch?.IsChecked != false,
            };
            return o;
        }

        private static double CmToFt(string text, double fallbackCm)
        {
            // A failed parse or a negative value takes the fallback, while zero is kept; parsing
            // uses the current culture. For example, "abc" in spacing gives 100 cm, about 3.2808
            // ft in Revit's internal feet.
            if (!double.TryParse(text, out double cm) || cm < 0)
                cm = fallbackCm;
            return UnitUtils.ConvertToInternalUnits(cm, UnitTypeId.Centimeters);
        }

        private static int ParseInt(string text, int fallback)
        {
            // Empty, non-numeric or out-of-range text gives the fallback, which is 1 for the seed.
            return int.TryParse(text, out int value) ? value : fallback;
        }

        public void SetBoundaryPicked(bool picked, string description)
        {
            // The flag is set before UpdateGlow and RequestPreviewRefresh so both see the new
            // state; a null description falls back to the generic selected or empty text.
            HasBoundary = picked;
            if (_boundaryStatus != null)
                _boundaryStatus.Text = description ?? (picked
                    ? UiText.Filler_BoundarySelected
                    : UiText.Filler_BoundaryEmpty);
            UpdateGlow();
            RequestPreviewRefresh();
        }

        public void SetElementPicked(bool picked, string description)
        {
            HasElement = picked;
            // Fall back to the generic "selected"/"empty" text only if no explicit description
            // was given.
            if (_elementStatus != null)
                _elementStatus.Text = description ?? (picked
                    ? UiText.Filler_ElementSelected
                    : UiText.Filler_ElementEmpty);
            // As for the boundary, glow and preview follow at once; clearing a pick makes the
            // refresh return before its timer.
            UpdateGlow();
            RequestPreviewRefresh();
        }

        public void UpdateCountLabel(int copies)
        {
            if (_countLabel == null) return;
            // A missing boundary is reported before a missing element, and the copy count shows
            // only once both exist. For example, 1 gives the singular word, 3 gives "3" plus the
            // plural, and 0 or less gives the no-preview text.
            if (!HasBoundary)
            {
                _countLabel.Text = UiText.Filler_NoBoundary;
                return;
            }
            if (!HasElement)
            {
                _countLabel.Text = UiText.Filler_NoElement;
                return;
            }
            _countLabel.Text = copies <= 0
                ? UiText.Filler_NoPreview
                : $"{copies} {(copies == 1 ? UiText.Filler_CopySingular : UiText.Filler_CopiesPlural)}";
        }

        public void SetBusy(bool busy)
        {
            // The disabled apply button is also what the pet settings' busy check reads.
            if (_applyBtn != null) _applyBtn.IsEnabled = !busy;
        }

        public void SetPreviewStatus(string text)
        {
            if (_previewStatus == null) return;
            // Calls from another thread are marshalled synchronously through Invoke, because WPF
            // controls may only be touched on their own thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => _previewStatus.Text = text ?? string.Empty);
                return;
            }

            _previewStatus.Text = text ?? string.Empty;
        }

        // Defer 320 ms after the last change so each slider/toggle/box input doesn't run its own preview.
        private void RequestPreviewRefresh()
        {
            // The glow is updated on every change, even when no preview can run.
            UpdateGlow();
            if (RequestPreview == null) return;
            // Without both picks it returns early and leaves alone any timer that is already
            // pending.
            if (!HasBoundary || !HasElement) return;

            if (_previewDebounce == null)
            {
                _previewDebounce = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(320)
                };
                // The tick stops the timer, so it fires once per burst of changes.
                _previewDebounce.Tick += (s, e) => { _previewDebounce.Stop(); RequestPreview?.Invoke(); };
            }
            // Stop then Start restarts the 320 ms wait. For example, three slider moves 100 ms
            // apart give one preview about 320 ms after the last move.
            _previewDebounce.Stop();
            _previewDebounce.Start();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The position is saved for the next instance, and the timer is stopped so no preview
            // tick runs after the window has closed.
            s_lastLeft = Left;
            s_lastTop = Top;
            _previewDebounce?.Stop();
            base.OnClosed(e);
        }
    }
}
