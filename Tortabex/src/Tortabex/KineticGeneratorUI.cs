/*
 * Builds and runs a WPF settings dialog for generating a kinetic panel pattern on picked Revit
 * faces. It lays out module, size, grid, opening-motion, driver, cage and material controls, and
 * BuildOptions turns their current state into a KineticGeneratorOptions. Almost every control
 * change calls RedrawPreview, which redraws a flat sketch of the first selected face's layout.
 * When the live switch is on, a 320 ms debounce also asks the host for a preview through
 * RequestPreview. The host supplies faces, busy state, preview status and document changes through
 * the public methods, and receives work through the Request actions, while PreviewRevision lets
 * stale previews be dropped. The same controls are registered with PixyToolSettings so Pet can
 * read and set them, pick faces and start Generate under the same checks as the buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Diagnostics;
using Tortabex.Animation;
using Tortabex.PatternLab;
using Tortabex.Pet;
using Tortabex.Pet.ToolSettings;
using WpfPoint = System.Windows.Point;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;
using UIDocument = Autodesk.Revit.UI.UIDocument;
using UIApplication = Autodesk.Revit.UI.UIApplication;

namespace Tortabex
{
    /// <summary>
    /// Settings window for the kinetic surface generator.
    /// </summary>
    public class KineticGeneratorUI : Window
    {
        /// <summary>
        /// The model the window works against; Rebind swaps it, and the Pet face and approval
        /// callbacks refuse to act when it is not the active document.
        /// </summary>
        private Document _doc;
        private ComboBox _alignment;
        private ComboBox _origin;
        private TextBox _rotation;
        private TextBox _offsetX;
        private TextBox _offsetY;
        private CheckBox _preferFamilies;
        private TextBlock _faceStatus;
        private ComboBox _panelTypeCb;
        private TextBox _scaleTb;
        private Slider _scaleSlider;
        private CheckBox _fadeToggle;
        private StackPanel _fadeGrid;
        private Slider _fadeIntensitySlider;
        private ComboBox _driverCb;
        /// <summary>
        /// Driver X, Y and reach run 0–100 (percent) and angle −180–180 in 5° steps; values loaded
        /// from settings or variants are clamped into these ranges.
        /// </summary>
        private Slider _driverX, _driverY, _driverAngle, _driverReach;
        private TextBox _driverTextTb, _driverImageTb;
        private CheckBox _driverInvert;
        /// <summary>
        /// Kept so SyncDriverRows can show only the rows the chosen driver reads, and so the Pet
        /// binder can offer a driver setting only while its row is visible.
        /// </summary>
        private FrameworkElement _driverXRow, _driverYRow, _driverAngleRow, _driverReachRow, _driverTextRow, _driverImageRow;
        private ComboBox _materialCb;
        private CheckBox _sunToggle;
        private Slider _sunMonth, _sunDay, _sunHour, _sunView;
        /// <summary>
        /// Index 0 is always the default entry with InvalidElementId and the rest follow in name
        /// order, so a material combo's SelectedIndex maps 1:1 onto this list.
        /// </summary>
        private List<(string Name, ElementId Id)> _materials;

        /// <summary>Whether the pattern cage is applied.</summary>
        private bool _cageOn;
        /// <summary>The cage switch on the cage row, kept so UpdateCageRow can keep it in step.</summary>
        private CheckBox _cageToggle;
        /// <summary>The cage row, kept so its tooltip can say which cage will be used.</summary>
        private FrameworkElement _cageRow;
        /// <summary>
        /// Three columns, star · 10 px · star; ReflowPanelSettings puts visible rows only in
        /// columns 0 and 2, leaving column 1 as the gutter.
        /// </summary>
        private Grid _panelSettings;
        /// <summary>The Module rows in reading order; kept so reflow can repack them without the empty holes hidden rows leave.</summary>
        private FrameworkElement[] _panelSettingItems;
        private Slider _irregularity;                      // only used by the Irregular modules
        private Slider _variationSeed;
        private ComboBox _brickMotion;                     // 'Common' / 'Running bond' — only used by the Brick module
        /// <summary>
        /// Openings 0–60 %, depth 2–300 cm and brick gap 0–60 %; BuildOptions rounds all three to
        /// whole numbers.
        /// </summary>
        private Slider _pocketPercent, _depth, _brickGap;
        private FrameworkElement _irregularRow, _brickMotionRow, _depthRow, _brickGapRow;
        private Canvas _previewCanvas;
        private TextBlock _validationMsg;
        /// <summary>
        /// Set while code rather than the user writes the scale slider or box, so the slider's
        /// ValueChanged handler neither echoes the value back into the box nor redraws a second
        /// time.
        /// </summary>
        private bool _updatingScaleFromSlider;
        // The last window position, so re-creating it remembers where it was last time.
        private static double? s_lastWindowLeft;
        private static double? s_lastWindowTop;
        private TextBlock _countLabel;
        private StackPanel _previewTitleRow;
        /// <summary>
        /// The live switch's own tooltip, remembered so SetPreviewStatus can put it back when the
        /// status is cleared.
        /// </summary>
        private object _liveToggleTip;
        private CheckBox _livePreviewToggle;
        private TextBlock _previewStatus;
        /// <summary>
        /// Created on the first refresh that passes every check in RequestPreviewRefresh, and
        /// restarted on each call so only the last change in a burst fires.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _previewDebounce;
        /// <summary>
        /// Its IsEnabled doubles as the busy flag: SetBusy disables it during a run, and both Pet's
        /// busy check and ApplyCompanionFaces read it.
        /// </summary>
        private Button _genBtn;

        /// <summary>Show the design-variant gallery on the host face.</summary>
        private void OpenDesignVariants()
        {
            // BuildOptions can throw; its message is shown and nothing opens.
            KineticGeneratorOptions cur;
            try { cur = BuildOptions(); }
            catch (Exception ex) { ModernMessageBox.Show(ex.Message, "Kinetic Surface", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // With no face selected the user is told and the gallery never opens.
            if (cur?.Faces == null || cur.Faces.Count == 0)
            {
                ModernMessageBox.Show("Select a host face first.", "Kinetic Surface",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The gallery gets the current options as its starting point, KineticVariants.Vary to
            // derive alternatives, a factory that wraps each in a KineticAnimationSource,
            // ApplyVariant to copy a chosen one back, and BuildOptions to re-read the dialog
            // later.
            Tortabex.Animation.DesignVariants.Open(
                this, Tortabex.Wizards.Pong.KineticT,
                cur, KineticVariants.Vary, o => new KineticAnimationSource(o),
                ApplyVariant, () => BuildOptions());
        }

        /// <summary>Put a variant's settings on the dialog without generating.</summary>
        private void ApplyVariant(KineticGeneratorOptions o)
        {
            // Only module, scale, fade switch, driver settings and fade intensity are copied;
            // every other control keeps its value. An out-of-range module index is ignored and the
            // current module stays.
            if (o.PanelTypeIdx >= 0 && o.PanelTypeIdx < _panelTypeCb.Items.Count)
                _panelTypeCb.SelectedIndex = o.PanelTypeIdx;
            // Clamped to the slider's 0.25–30 range; the slider's ValueChanged handler then
            // rewrites the box and redraws.
            _scaleSlider.Value = Math.Max(_scaleSlider.Minimum, Math.Min(_scaleSlider.Maximum, o.Scale));
            _fadeToggle.IsChecked = o.FadeEnabled;
            ApplyDriverToUi(o);
            _fadeIntensitySlider.Value = Math.Max(_fadeIntensitySlider.Minimum,
                                                  Math.Min(_fadeIntensitySlider.Maximum, o.FadeIntensity));
            // One explicit redraw at the end, although the control changes above have usually
            // triggered some already.
            RedrawPreview();
        }

        // ==================================================================
        // Live preview
        // ==================================================================
        /// <summary>
        /// Bumped by everything that changes the document. A preview starts from its own
        /// snapshot of this, so one that comes back after the document has moved on is
        /// dropped rather than drawn.
        /// </summary>
        internal int PreviewRevision { get; private set; }

        /// <summary>Call after the document is modified.</summary>
        internal void InvalidatePreview()
        {
            // Bumping the counter makes any preview already under way compare unequal when it
            // returns.
            PreviewRevision++;
            // Stopping the debounce drops a queued RequestPreview that was scheduled for the old
            // state; the next settings change starts a new one.
            _previewDebounce?.Stop();
        }

        /// <summary>
        /// Hooks the host sets; every call site invokes them null-conditionally, so a hook left
        /// unset just does nothing.
        /// </summary>
        public Action RequestSelectFaces { get; set; }
        public Action RequestGenerate { get; set; }
        public Action RequestPreview { get; set; }
        /// <summary>Build the animation preview.</summary>
        public Action RequestAnimate { get; set; }

        /// <summary>Whether the live preview is on. Off = never ask Pet.</summary>
        public bool LivePreviewEnabled => _livePreviewToggle?.IsChecked == true;

        /// <summary>
        /// The current host faces in pick order; only the first one feeds the preview sketch and
        /// the cage backdrop, while BuildOptions passes a copy of the whole list.
        /// </summary>
        private readonly List<KineticGeneratorFaceSelection> _selectedFaces = new();
        /// <summary>
        /// The pattern cage — which sub-quads are free. A 1×1 cage changes nothing.
        /// </summary>
        private PatternCage _cage = new PatternCage(4, 4);

        public KineticGeneratorUI(UIDocument uidoc, Document doc, KineticGeneratorOptions lastSettings = null)
        {
            _doc = doc;
            Title = Tortabex.Wizards.Pong.KineticT;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            // Both saved coordinates exist only after an earlier instance has closed in this
            // process, since OnClosed is the only writer.
            if (s_lastWindowLeft.HasValue && s_lastWindowTop.HasValue)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = s_lastWindowLeft.Value;
                Top = s_lastWindowTop.Value;
            }
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            // Fixed 420 px width with height taken from content; resizing is off.
            ResizeMode = ResizeMode.NoResize;
            Background = PixyStyles.BackgroundBrush;

            // Order matters: materials must be loaded before BuildUi fills the material combo,
            // BuildUi creates the controls that UpdateFaceStatus and RedrawPreview write to, and
            // the Pet binder is attached last because it captures the control fields.
            LoadMaterials();
            BuildUi(lastSettings);
            UpdateFaceStatus();
            RedrawPreview();
            // Hands PixyTheme the canvas together with RedrawPreview as its redraw callback.
            PixyTheme.Follow(_previewCanvas, RedrawPreview);
            AttachPetSettings();
        }

        /// <summary>
        /// Lets Pet read and drive these controls, pick the host face and start Generate.
        /// The settings are the dialog's own widgets, so Pet moves them on screen exactly as a hand would.
        /// </summary>
        private void AttachPetSettings()
        {
            // Each entry binds one named setting to a control, or to a getter and a setter that
            // returns false when it refuses the value; the extra lambdas decide when a setting
            // applies.
            PixyToolSettings.Attach(this, Tortabex.Wizards.Pong.KineticT, binder => binder
                .Combo(Tortabex.Wizards.Pong.PanelType, _panelTypeCb)
                .Combo(Tortabex.Wizards.Pong.Alignment, _alignment)
                .Combo(Tortabex.Wizards.Pong.GridOrigin, _origin)
                .Custom(Tortabex.Wizards.Pong.GridRotation, () => _rotation.Text,
                    v => SetGridNumber(_rotation, v))
                .Custom(Tortabex.Wizards.Pong.OffsetX, () => _offsetX.Text,
                    v => SetGridNumber(_offsetX, v))
                .Custom(Tortabex.Wizards.Pong.OffsetY, () => _offsetY.Text,
                    v => SetGridNumber(_offsetY, v))
                .Check(Tortabex.Wizards.Pong.PreferFamilies, _preferFamilies)
                // Scale goes through the text box, so a value is checked the same way a typed one is.
                .Custom(Tortabex.Wizards.Pong.Scale,
                    () => ParseDouble(_scaleTb?.Text, 1.0).ToString("0.##", CultureInfo.InvariantCulture),
                    SetScale)
                .Check(Tortabex.Wizards.Pong.CageLabel, _cageToggle)
                // Rows hidden for the current module are not offered.
                .Slider(Tortabex.Wizards.Pong.Irregularity, _irregularity, () => _irregularRow?.Visibility == Visibility.Visible)
                .Slider(Tortabex.Wizards.Pong.VariationSeed, _variationSeed)
                .Slider(Tortabex.Wizards.Pong.Depth, _depth, () => _depthRow?.Visibility == Visibility.Visible)
                .Combo(Tortabex.Wizards.Pong.BrickMotion, _brickMotion, () => _brickMotionRow?.Visibility == Visibility.Visible)
                .Slider(Tortabex.Wizards.Pong.BrickGap, _brickGap, () => _brickGapRow?.Visibility == Visibility.Visible)
                .Slider(Tortabex.Wizards.Pong.PocketPercent, _pocketPercent)
                .Custom(Tortabex.Wizards.Pong.Opening, () => OpeningNames[OpeningIndex()], SetOpening)
                .Check(Tortabex.Wizards.Pong.FadeEnabled, _fadeToggle)
                .Combo(Tortabex.Wizards.Pong.Driver, _driverCb, () => _fadeToggle?.IsChecked == true)
                .Slider(Tortabex.Wizards.Pong.DriverX, _driverX, () => _fadeToggle?.IsChecked == true && _driverXRow?.Visibility == Visibility.Visible)
                .Slider(Tortabex.Wizards.Pong.DriverY, _driverY, () => _fadeToggle?.IsChecked == true && _driverYRow?.Visibility == Visibility.Visible)
                .Slider(Tortabex.Wizards.Pong.DriverAngle, _driverAngle, () => _fadeToggle?.IsChecked == true && _driverAngleRow?.Visibility == Visibility.Visible)
                .Slider(Tortabex.Wizards.Pong.DriverReach, _driverReach, () => _fadeToggle?.IsChecked == true && _driverReachRow?.Visibility == Visibility.Visible)
                .TextBox(Tortabex.Wizards.Pong.DriverText, _driverTextTb, () => _fadeToggle?.IsChecked == true && _driverTextRow?.Visibility == Visibility.Visible)
                .TextBox(Tortabex.Wizards.Pong.DriverImage, _driverImageTb, () => _fadeToggle?.IsChecked == true && _driverImageRow?.Visibility == Visibility.Visible)
                .Check(Tortabex.Wizards.Pong.DriverInvert, _driverInvert, () => _fadeToggle?.IsChecked == true)
                .Slider(Tortabex.Wizards.Pong.FadeIntensity, _fadeIntensitySlider, () => _fadeToggle?.IsChecked == true)
                .Slider(Tortabex.Wizards.Pong.Month, _sunMonth, () => _sunToggle?.IsChecked == true)
                .Slider(Tortabex.Wizards.Pong.Day, _sunDay, () => _sunToggle?.IsChecked == true)
                .Slider(Tortabex.Wizards.Pong.Hour, _sunHour, () => _sunToggle?.IsChecked == true)
                .Slider(Tortabex.Wizards.Pong.Priority, _sunView, () => _sunToggle?.IsChecked == true)
                .Check(Tortabex.Wizards.Pong.LivePreview, _livePreviewToggle)
                .Custom(Tortabex.Wizards.Pong.Material,
                    () => FinGeneratorUI.MaterialItemText(_materialCb),
                    v => FinGeneratorUI.SelectMaterialItem(_materialCb, v),
                    () => _materialCb != null && _materialCb.IsEnabled && ToolBinder.Shown(_materialCb),
                    () => FinGeneratorUI.MaterialChoices(_materialCb))
                .FaceInputs(ApplyCompanionFaces, app =>
                {
                    // Faces only make sense in the model they were picked in; for any other active
                    // document no elements are returned.
                    if (_doc == null || !_doc.Equals(app.ActiveUIDocument?.Document))
                        return Array.Empty<Element>();
                    // Looks up each host element in the active document from the stored ids; Revit
                    // returns null for an id that no longer resolves.
                    return _selectedFaces.Select(f => app.ActiveUIDocument.Document.GetElement(f.HostElementId));
                })
                .Context(() => _faceStatus?.Text + " · " + _countLabel?.Text)
                .Generate(Tortabex.Wizards.Pong.GenerateLabel,
                    blocker: () => _selectedFaces.Count == 0 ? Tortabex.Wizards.Pong.AskPongFace : null,
                    run: () => OnGenerateClick(this, new RoutedEventArgs()),
                    busy: () => _genBtn != null && !_genBtn.IsEnabled,
                    outcome: () => _previewStatus?.Text,
                    // Enough to identify the face on screen (the stable representation alone
                    // does not name the host) plus geometry dates, so a parameter change still
                    // reports the key as changed.
                    approvalInputs: app =>
                    {
                        // Throwing here is how approval is refused when the bound model is not the
                        // active one.
                        if (_doc == null || !_doc.Equals(app.ActiveUIDocument?.Document))
                            throw new InvalidOperationException(
                                "The settings belong to a model that is no longer active.");
                        // Each face becomes host UniqueId, VersionGuid and stable face reference
                        // joined by colons; the entries are sorted ordinally before joining with
                        // '|', so the same faces picked in another order give the same key.
                        return string.Join("|", _selectedFaces.Select(item =>
                        {
                            var host = _doc.GetElement(item.HostElementId);
                            // A deleted host, or a reference that no longer resolves to a Face,
                            // fails the whole key instead of dropping that face.
                            if (host == null || !host.IsValidObject ||
                                !(host.GetGeometryObjectFromReference(item.FaceReference) is Face))
                                throw new InvalidOperationException(
                                    "A selected face is no longer on screen — nothing to work with.");
                            return host.UniqueId + ":" + host.VersionGuid + ":" +
                                   item.FaceReference.ConvertToStableRepresentation(_doc);
                        }).OrderBy(v => v, StringComparer.Ordinal));
                    })
                .OnApplied(RedrawPreview));
        }

        /// <summary>Put a value into a grid box, in the invariant culture the other readers expect.</summary>
        private static bool SetGridNumber(TextBox box, string value)
        {
            // TryParseDouble also accepts a comma decimal, so "12,5" is stored as "12.5"; NaN and
            // infinity are refused and the box keeps its text.
            if (!TryParseDouble(value, out double number) || !double.IsFinite(number)) return false;
            // At most three decimals, the same format the rows use when built, so 1.23456 becomes
            // "1.235".
            box.Text = number.ToString("0.###", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>Which opening choice the two toggles make: 0 none, 1 fade, 2 sun, 3 both.</summary>
        private int OpeningIndex()
        {
            // Fade is bit 0 and sun bit 1, so the result indexes OpeningNames directly; both on
            // gives 3.
            bool fade = _fadeToggle?.IsChecked == true, sun = _sunToggle?.IsChecked == true;
            return (fade ? 1 : 0) + (sun ? 2 : 0);
        }

        // ---- picklists /Pet/ must be able to speak -------------------------
        /// <summary>
        /// Parses an opening name and sets the underlying checkboxes.
        /// False with no change on an unknown name.
        /// </summary>
        private bool SetOpening(string value)
        {
            // The plain word "Fade" is accepted as an alias of whatever OpeningNames[1] reads.
            if (string.Equals(value, "Fade", StringComparison.OrdinalIgnoreCase)) value = OpeningNames[1];
            int index = Array.FindIndex(OpeningNames, name => string.Equals(name, value, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || _fadeToggle == null || _sunToggle == null) return false;
            // Index 3 sets both switches; each assignment raises Checked or Unchecked, which
            // resynchronises the segmented control and redraws.
            _fadeToggle.IsChecked = index == 1 || index == 3;
            _sunToggle.IsChecked = index == 2 || index == 3;
            // Read back through OpeningIndex, so success means the switches actually ended up in
            // the requested state.
            return OpeningIndex() == index;
        }

        /// <summary>Set Tile size. False on a value the box cannot take, with the panel untouched.</summary>
        private bool SetScale(string value)
        {
            // Only an invariant-culture number inside the slider's 0.25–30 range is taken; a comma
            // decimal or an out-of-range value returns false before anything changes.
            if (_scaleTb == null || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                || number < 0.25 || number > 30) return false;
            // Rounded to two decimals as the box shows it, so 1.234 becomes "1.23".
            _scaleTb.Text = number.ToString("0.##", CultureInfo.InvariantCulture);
            // Pushes the box into the slider and redraws, the same path a typed value takes on
            // Enter or focus loss.
            CommitScaleText();
            // True only if the box now holds the requested number: with 1.234 the box reads 1.23,
            // the difference is 0.004, and the call reports false.
            return Math.Abs(ParseDouble(_scaleTb.Text, double.NaN) - number) < 1e-9;
        }

        // ---- Materials ---------------------------------------------------
        private void LoadMaterials()
        {
            // The default entry comes first with InvalidElementId, so index 0 always means host or
            // asset material.
            _materials = new List<(string, ElementId)> { ("Default (host / asset)", ElementId.InvalidElementId) };
            try
            {
                // Every Material element in the document, sorted by name; if collecting throws,
                // the list keeps just the default entry.
                _materials.AddRange(new FilteredElementCollector(_doc)
                    .OfClass(typeof(Material)).Cast<Material>()
                    .OrderBy(m => m.Name)
                    .Select(m => (m.Name, m.Id)));
            }
            catch { }
        }

        private int MaterialIndexById(ElementId id)
        {
            // Null and InvalidElementId both select the default entry.
            if (id == null || id == ElementId.InvalidElementId) return 0;
            // An id not in the list also falls back to the default at index 0.
            int i = _materials.FindIndex(m => m.Id == id);
            return i < 0 ? 0 : i;
        }

        private void PopulateMaterialCombo(ComboBox cb, ElementId selected)
        {
            // Rebuilt from _materials each time in the same order, so item index and list index
            // match.
            cb.Items.Clear();
            foreach (var m in _materials) cb.Items.Add(m.Name);
            cb.SelectedIndex = MaterialIndexById(selected);
        }

        private ElementId SelectedMaterialId(ComboBox cb)
        {
            // No selection (−1) or an index past the list yields InvalidElementId, the same id as
            // the default entry.
            int idx = cb.SelectedIndex;
            if (idx < 0 || idx >= _materials.Count) return ElementId.InvalidElementId;
            return _materials[idx].Id;
        }

        // ---- UI construction ----------------------------------------------
        private void BuildUi(KineticGeneratorOptions s)
        {
            // Builds all controls top-down into one stack and wires their change events to
            // RedrawPreview; at the end the Generate row is moved out of the scrolling area.
            var card = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = PixyStyles.BackgroundBrush,
                Padding = new Thickness(12),
                Margin = new Thickness(4)
            };
            var stack = new StackPanel();
            card.Child = stack;

            var btnSelectFaces = PixyStyles.CreateStyledButton("Pick Face", false, 34, 13);
            // Only raises RequestSelectFaces; the host does the picking and hands the result back
            // through ApplyPickedFaces.
            btnSelectFaces.Click += (_, _) => RequestSelectFaces?.Invoke();
            _faceStatus = new TextBlock();
            var headerPanel = PixyToolHeader.Pick(btnSelectFaces, _faceStatus);
            stack.Children.Add(PixyToolHeader.Create(headerPanel, out Border _, null, Tortabex.Wizards.Pong.KineticT));

            // === Preview ===
            {
                var previewCard = PixyStyles.CreateCard();
                previewCard.Margin = new Thickness(0, 0, 0, 8);
                previewCard.Padding = new Thickness(8);
                var previewStack = new StackPanel();
                previewCard.Child = previewStack;

                var previewGrid = new Grid(); previewGrid.Margin = new Thickness(0, 0, 0, 4);
                previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var previewTitle = PixyStyles.CreateCardHeader(Tortabex.Wizards.Pong.Preview, 12);
                previewTitle.Margin = new Thickness(0);
                previewTitle.VerticalAlignment = VerticalAlignment.Center;
                _previewTitleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                _previewTitleRow.Children.Add(previewTitle);
                previewGrid.Children.Add(_previewTitleRow);
                // Creates the live switch and its status text; the status stays collapsed and
                // SetPreviewStatus shows its text as the switch's tooltip instead.
                var livePreviewRow = PixyStyles.CreateLivePreviewRow(out _livePreviewToggle, out _previewStatus, Tortabex.Wizards.Pong.Preview);
                livePreviewRow.HorizontalAlignment = HorizontalAlignment.Right;
                livePreviewRow.VerticalAlignment = VerticalAlignment.Center;
                livePreviewRow.Margin = new Thickness(0);
                Grid.SetColumn(livePreviewRow, 1);
                previewGrid.Children.Add(livePreviewRow);
                _previewStatus.Visibility = Visibility.Collapsed;
                previewStack.Children.Add(previewGrid);

                // Fixed 368 × 104 px; RedrawPreviewCore reads Width and Height from here when it
                // fits the layout, and ClipToBounds keeps strokes inside.
                _previewCanvas = new Canvas
                {
                    Width = 368,
                    Height = 104,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Background = Brushes.White,
                    ClipToBounds = true
                };
                previewStack.Children.Add(_previewCanvas);
                // Registers the canvas with PixyToolExplore together with a redraw callback.
                PixyToolExplore.MarkPreview(_previewCanvas, () => RedrawPreview());

                // Switching live preview on goes through the debounce and its checks like any
                // settings change.
                _livePreviewToggle.Checked += (_, _) => RequestPreviewRefresh();
                // Switching off cancels a queued refresh, clears the status and then calls
                // RequestPreview directly, bypassing the live-preview check RequestPreviewRefresh
                // applies.
                _livePreviewToggle.Unchecked += (_, _) =>
                {
                    _previewDebounce?.Stop();
                    SetPreviewStatus("");
                    RequestPreview?.Invoke();
                };

                previewCard.ClipToBounds = true;
                stack.Children.Add(previewCard);
            }

            // === Module and size ===
            var settingsCard = PixyStyles.CreateCard();
            settingsCard.Margin = new Thickness(0, 0, 0, 8);
            settingsCard.Padding = new Thickness(8);
            var settings = new StackPanel();
            settingsCard.Child = settings;

            var panelRow = new Grid(); panelRow.Margin = new Thickness(0, 0, 0, 6);
            panelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            panelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            panelRow.Children.Add(new TextBlock
            {
                Text = Tortabex.Wizards.Pong.Module + ":", FontSize = 11, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            _panelTypeCb = new ComboBox
            {
                Height = 28,
                FontSize = 12
            };
            PixyStyles.StyleComboBoxModern(_panelTypeCb, 32);
            foreach (var label in PanelLabels) _panelTypeCb.Items.Add(label);
            // The saved index is used as is; with no settings the first module is selected.
            _panelTypeCb.SelectedIndex = s?.PanelTypeIdx ?? 0;
            // A second SelectionChanged handler, added once the module rows exist, also runs
            // SyncModuleStyle.
            _panelTypeCb.SelectionChanged += (_, _) => RedrawPreview();
            Grid.SetColumn(_panelTypeCb, 1);
            panelRow.Children.Add(_panelTypeCb);
            settings.Children.Add(panelRow);

            var scaleRow = new Grid(); scaleRow.Margin = new Thickness(0, 0, 0, 6);
            scaleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            scaleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            scaleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            scaleRow.Children.Add(new TextBlock
            {
                Text = Tortabex.Wizards.Pong.Tile + ":", FontSize = 11, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = Tortabex.Wizards.Pong.TileHelp
            });
            // Snaps to 0.25 steps from 0.25 to 30; a saved scale seeds the slider and, through it,
            // the box.
            _scaleSlider = new Slider
            {
                Minimum = 0.25, Maximum = 30,
                Value = s?.Scale ?? 1.0, TickFrequency = 0.25, IsSnapToTickEnabled = true,
                Height = 24, MinWidth = 40, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            };
            PixyStyles.StyleSlider(_scaleSlider);
            Grid.SetColumn(_scaleSlider, 1);
            scaleRow.Children.Add(_scaleSlider);
            _scaleTb = new TextBox
            {
                Text = _scaleSlider.Value.ToString("0.##", CultureInfo.InvariantCulture),
                Width = 46, Height = 24, FontSize = 11, TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
                ToolTip = Tortabex.Wizards.Pong.TileHelp
            };
            PixyStyles.StyleTextBox(_scaleTb, 32);
            Grid.SetColumn(_scaleTb, 2);
            scaleRow.Children.Add(_scaleTb);

            // Slider to box: the box is rewritten in invariant culture and the sketch redrawn,
            // unless the change came from CommitScaleText, which raises the flag.
            _scaleSlider.ValueChanged += (_, e) =>
            {
                if (_updatingScaleFromSlider) return;
                _updatingScaleFromSlider = true;
                _scaleTb.Text = _scaleSlider.Value.ToString("0.##", CultureInfo.InvariantCulture);
                _updatingScaleFromSlider = false;
                RedrawPreview();
            };
            // Box to slider only on focus loss or Enter, so partial typing is not validated
            // mid-edit.
            _scaleTb.LostFocus += (_, _) => CommitScaleText();
            _scaleTb.KeyDown += (_, e) => { if (e.Key == Key.Return) CommitScaleText(); };

            // Saved depth is clamped into 2–300 cm; missing settings start at 40.
            _depthRow = PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.Depth, out _depth,
                2, 300, Math.Clamp(s?.DepthCm ?? 40.0, 2, 300), 1, Tortabex.Wizards.Pong.UnitCm, true, 40);
            _depth.ToolTip = Tortabex.Wizards.Pong.DepthHelp;

            var motionRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            motionRow.Children.Add(new TextBlock
            {
                Text = Tortabex.Wizards.Pong.Bond, Width = 46, FontSize = 11, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            _brickMotion = new ComboBox { Height = 26, FontSize = 12, ToolTip = Tortabex.Wizards.Pong.BondHelp };
            PixyStyles.StyleComboBoxModern(_brickMotion, 26);
            _brickMotion.Items.Add(Tortabex.Wizards.Pong.BondCommon);
            _brickMotion.Items.Add(Tortabex.Wizards.Pong.BondRunning);
            // Anything other than the running bond's motion, including null, starts as the common
            // bond.
            _brickMotion.SelectedIndex = s?.BrickMotion == KineticGeneratorEngine.BrickMotion.Randomized ? 1 : 0;
            // The bond choice changes which rows show, because running bond also uses the depth
            // row, so rows are resynced before the redraw.
            _brickMotion.SelectionChanged += (_, _) => { SyncModuleStyle(); RedrawPreview(); };
            motionRow.Children.Add(_brickMotion);
            _brickMotionRow = motionRow;

            // Saved gap clamped into 0–60 %, default 25.
            _brickGapRow = PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.Gap, out _brickGap, 0, 60,
                Math.Clamp(s?.BrickGapPercent ?? 25.0, 0, 60), 1, Tortabex.Wizards.Pong.Percent, true, 40);
            _brickGap.ToolTip = Tortabex.Wizards.Pong.GapHelp;

            // Irregularity runs 0–1 in 0.05 steps, default 0.
            _irregularRow = PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.Irregularity, out _irregularity,
                0, 1, Math.Clamp(s?.Irregularity ?? 0.0, 0, 1), 0.05, "", false, 66);
            _irregularity.ToolTip = Tortabex.Wizards.Pong.IrregularityHelp;
            // Seed runs 1–999 in whole steps, default 1; BuildOptions rounds it to an int.
            var seedRow = PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.VariationSeed, out _variationSeed,
                1, 999, Math.Clamp(s?.VariationSeed ?? 1, 1, 999), 1, "", true, 40);
            _variationSeed.ToolTip = Tortabex.Wizards.Pong.VariationSeedHelp;
            // Opening share 0–60 %, default 0.
            var pocketRow = PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.Openings, out _pocketPercent,
                0, 60, Math.Clamp(s?.PocketPercent ?? 0.0, 0, 60), 1, Tortabex.Wizards.Pong.Percent, true, 50);
            _pocketPercent.ToolTip = Tortabex.Wizards.Pong.OpeningsHelp;

            _panelSettings = new Grid();
            _panelSettings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _panelSettings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            _panelSettings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Also sets _cage and _cageOn from the saved settings.
            var cageRow = BuildCageRow(s);
            // Re-packed on every module switch, so the rows the module hides leave no holes.
            _panelSettingItems = new FrameworkElement[]
            {
                scaleRow, _depthRow, _brickMotionRow, _brickGapRow, _irregularRow, pocketRow, seedRow, cageRow
            };
            // Added once in reading order; later only their Grid row and column change.
            foreach (var item in _panelSettingItems) _panelSettings.Children.Add(item);
            settings.Children.Add(_panelSettings);

            // Every module slider redraws on change; hidden ones keep their value and still go
            // into BuildOptions.
            foreach (var slider in new[] { _irregularity, _variationSeed, _pocketPercent, _depth, _brickGap })
                slider.ValueChanged += (_, _) => RedrawPreview();

            // Registered after the rows exist; the earlier handler on the same combo only redraws.
            _panelTypeCb.SelectionChanged += (_, _) => SyncModuleStyle();

            // Runs once now so the initial module hides the rows it does not use before the window
            // first lays out.
            SyncModuleStyle();

            stack.Children.Add(settingsCard);

            // === Surface-grid settings (fold) ===
            var gridOptions = new StackPanel { Margin = new Thickness(8) };

            // Label column fixed at 125 px; the control fills the rest of the DockPanel.
            void AddGridRow(string label, UIElement control)
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                row.Children.Add(new TextBlock { Text = label, Width = 125, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(control);
                gridOptions.Children.Add(row);
            }

            ComboBox AddGridComboRow(string label, string selected, params string[] choices)
            {
                // A null saved choice selects the first; BuildOptions falls back to the first
                // choice again if nothing ends up selected.
                var combo = new ComboBox { ItemsSource = choices, SelectedItem = selected ?? choices[0] };
                PixyStyles.StyleComboBoxModern(combo, 32);
                combo.SelectionChanged += (_, _) => RedrawPreview();
                AddGridRow(label, combo);
                return combo;
            }

            TextBox AddTextBoxRow(string label, double value)
            {
                // Shown in invariant culture with up to three decimals; BuildOptions reads it back
                // and turns unreadable text into NaN.
                var box = new TextBox { Text = value.ToString("0.###", CultureInfo.InvariantCulture) };
                PixyStyles.StyleTextBox(box, 32);
                // Text rows redraw only on focus loss or Enter, not on each keystroke.
                box.LostFocus += (_, _) => RedrawPreview();
                box.KeyDown += (_, e) => { if (e.Key == Key.Return) RedrawPreview(); };
                AddGridRow(label, box);
                return box;
            }

            // Alignment, rotation, origin, the two offsets and the family switch all go into
            // gridOptions, which is folded into an Expander under the module card.
            _alignment = AddGridComboRow(Tortabex.Wizards.Pong.Alignment, s?.Alignment, Tortabex.Wizards.Pong.AlignU, Tortabex.Wizards.Pong.AlignV, Tortabex.Wizards.Pong.AlignUV);
            _rotation = AddTextBoxRow(Tortabex.Wizards.Pong.GridRotation, s?.GridRotation ?? 0.0);
            _origin = AddGridComboRow(Tortabex.Wizards.Pong.GridOrigin, s?.GridOrigin, Tortabex.Wizards.Pong.OriginStart, Tortabex.Wizards.Pong.OriginCenter, Tortabex.Wizards.Pong.OriginEnd);
            _offsetX = AddTextBoxRow(Tortabex.Wizards.Pong.OffsetX, s?.OffsetX ?? 0.0);
            _offsetY = AddTextBoxRow(Tortabex.Wizards.Pong.OffsetY, s?.OffsetY ?? 0.0);
            _preferFamilies = new CheckBox { Content = Tortabex.Wizards.Pong.PreferFamilies, IsChecked = s?.PreferFamilies ?? false };
            gridOptions.Children.Add(_preferFamilies);
            stack.Children.Add(new Expander { Header = Tortabex.Wizards.Pong.SurfaceGridSettings, Content = gridOptions });

            // === Open motion ===
            var openCard = PixyStyles.CreateCard();
            openCard.Margin = new Thickness(0, 0, 0, 8);
            openCard.Padding = new Thickness(8);
            var openStack = new StackPanel();
            openCard.Child = openStack;
            var openHeader = PixyStyles.CreateCardHeader(Tortabex.Wizards.Pong.OpenMotion, 12);
            openHeader.Margin = new Thickness(0, 0, 0, 6);
            openHeader.ToolTip = Tortabex.Wizards.Pong.OpenMotionHelp;
            openStack.Children.Add(openHeader);

            // Sun settings fall back to a fresh FinSunSettings, whose values then seed the sun
            // toggle and sliders.
            var fin = s?.Sun ?? new FinSunSettings();
            // Hidden: only the one-at-a-time choice below now drives these,
            // they stay only so the code that still reads them does not move.
            _fadeToggle = new CheckBox { IsChecked = s?.FadeEnabled ?? false, Visibility = Visibility.Collapsed };
            _sunToggle = new CheckBox { IsChecked = fin.Enabled, Visibility = Visibility.Collapsed };
            ToolBinder.StillApplies(_fadeToggle);
            ToolBinder.StillApplies(_sunToggle);
            openStack.Children.Add(_fadeToggle);
            openStack.Children.Add(_sunToggle);

            // One at a time, matching /FIN/'s own None/Fade/Sun/Both
            // box rather than two independent switches.
            var openingChoice = new PixySegmented(OpeningNames, 0, 28);
            openStack.Children.Add(openingChoice.Element);

            // Holds the fade and sun panels; collapsed whenever neither opening is on.
            var options = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            openStack.Children.Add(options);

            _fadeGrid = new StackPanel();
            // BuildDriverControls fills _fadeGrid and creates _fadeIntensitySlider, which
            // ApplyVariant and BuildOptions both read.
            BuildDriverControls(s);
            options.Children.Add(_fadeGrid);

            // Month 1–12, day 1–31, hour 5–20 in quarter steps and view priority 0–1, laid out two
            // per row.
            var sunGrid = FinGeneratorUI.TwoColumns(
                PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.Month, out _sunMonth, 1, 12, fin.Month, 1, "", true, 44),
                PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.Day, out _sunDay, 1, 31, fin.Day, 1, "", true, 44),
                PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.Hour, out _sunHour, 5, 20, fin.DesignHour, 0.25, Tortabex.Wizards.Pong.HourHelp, false, 44),
                PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.Priority, out _sunView, 0, 1, fin.ViewPriority, 0.05, "", false, 44));
            _sunHour.ToolTip = Tortabex.Wizards.Pong.SunHourHelp;
            _sunView.ToolTip = Tortabex.Wizards.Pong.PriorityHelp;
            options.Children.Add(sunGrid);

            foreach (var slider in new[] { _sunMonth, _sunDay, _sunHour, _sunView })
                slider.ValueChanged += (_, _) => RedrawPreview();

            // Shared by the local functions below to stop the segmented control and the two
            // toggles from driving each other in a loop.
            bool syncing = false;

            // Make the segmented choice, the option panels and the card state follow the two toggles.
            void ApplyOpenChoice()
            {
                bool fadeOn = _fadeToggle.IsChecked == true;
                bool sunOn = _sunToggle.IsChecked == true;
                // Raised around Set so that, if Set raises Changed, OpeningChoiceChanged ignores
                // this write.
                syncing = true;
                // Both on → 3, sun only → 2, fade only → 1, neither → 0, the same packing as
                // OpeningIndex.
                openingChoice.Set(fadeOn && sunOn ? 3 : sunOn ? 2 : fadeOn ? 1 : 0);
                syncing = false;
                // Each panel is both hidden and disabled when off, so its controls cannot take
                // keyboard focus either.
                options.Visibility = fadeOn || sunOn ? Visibility.Visible : Visibility.Collapsed;
                _fadeGrid.Visibility = fadeOn ? Visibility.Visible : Visibility.Collapsed;
                _fadeGrid.IsEnabled = fadeOn;
                sunGrid.Visibility = sunOn ? Visibility.Visible : Visibility.Collapsed;
                sunGrid.IsEnabled = sunOn;
                PixyStyles.SetCardActive(openCard, fadeOn || sunOn);
            }

            void OpeningChoiceChanged(int i)
            {
                // Ignores changes ApplyOpenChoice itself made.
                if (syncing) return;
                // Each assignment raises Checked or Unchecked: going from none to both runs
                // OnOpenChoiceChanged twice, first with fade only, then with both.
                _fadeToggle.IsChecked = i == 1 || i == 3;
                _sunToggle.IsChecked = i == 2 || i == 3;
            }

            // Checked/Unchecked on either of Fade or Sun: rebuild the one control to match both.
            void OnOpenChoiceChanged(object sender, RoutedEventArgs e)
            {
                ApplyOpenChoice();
                RedrawPreview();
            }

            openingChoice.Changed += OpeningChoiceChanged;
            _fadeToggle.Checked += OnOpenChoiceChanged; _fadeToggle.Unchecked += OnOpenChoiceChanged;
            _sunToggle.Checked += OnOpenChoiceChanged; _sunToggle.Unchecked += OnOpenChoiceChanged;
            // Run once so the saved state sets the segmented control and panel visibility.
            ApplyOpenChoice();

            stack.Children.Add(openCard);

            // === Actions ===
            _validationMsg = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(200, 50, 50)),
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4),
                Visibility = Visibility.Collapsed
            };
            stack.Children.Add(_validationMsg);

            var btnGenerate = PixyStyles.CreateStyledButton(Tortabex.Wizards.Pong.GenerateLabel, false, 38, 14);
            btnGenerate.ToolTip = Tortabex.Wizards.Pong.GenerateHelp;
            // Click only forwards to RequestGenerate; Pet's Generate entry calls the same handler.
            btnGenerate.Click += OnGenerateClick;
            _genBtn = btnGenerate;

            _materialCb = new ComboBox
            {
                Height = 38,
                FontSize = 12,
                ToolTip = Tortabex.Wizards.Pong.Material
            };
            PixyStyles.StyleComboBoxModern(_materialCb, 32);

            // The frame material found here is the fallback selection when there are no saved
            // settings.
            var (defFrame, defPanel) = KineticGeneratorEngine.FindHeuristicMaterials(_doc);
            PopulateMaterialCombo(_materialCb, s?.FrameMaterialId ?? defFrame);
            MaterialPicker.AttachLibraryEntry(_materialCb, _materials);

            _countLabel = new TextBlock
            {
                FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Foreground = PixyStyles.AccentRedBrush, Visibility = Visibility.Collapsed
            };
            // The count sits beside the Preview title; UpdateCountLabel fills it and keeps it
            // hidden until a face is selected.
            _previewTitleRow.Children.Add(_countLabel);

            var genRow = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            genRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            genRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            genRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The swatch reads the material through a callback, so it follows later changes to the
            // combo.
            genRow.Children.Add(MaterialSwatch.Wrap(
                _materialCb, _doc, () => SelectedMaterialId(_materialCb), 38));
            Grid.SetColumn(btnGenerate, 2);
            genRow.Children.Add(btnGenerate);
            KineticAnimationSource.Register();
            Tortabex.Animation.AnimateButton.AddToRow(genRow,
                Tortabex.Animation.AnimateButton.Create(bva.epy.ud(), 38,
                    () => {
                        // Animate needs a selected face, as Generate does; otherwise the user is
                        // told and RequestAnimate is not called.
                        if (_selectedFaces.Count == 0)
                        {
                            ModernMessageBox.Show("Select a host face first.",
                                Tortabex.Wizards.Fin.Preview,
                                MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        RequestAnimate?.Invoke();
                    }), 6);
            Tortabex.Animation.DesignVariants.AddButton(genRow, 38, OpenDesignVariants, 6);
            stack.Children.Add(genRow);
            PixyTrialBadge.AttachToTitleBar(this, Tortabex.Wizards.Pong.KineticT,
                Tortabex.Wizards.Pong.GenerateLabel);

            // The validation text and the Generate row are moved out of the scrolling stack into a
            // panel docked at the bottom, so they stay in view however far the settings scroll.
            var topPanel = new StackPanel();
            foreach (var el in new UIElement[] { _validationMsg, genRow })
            {
                stack.Children.Remove(el);
                topPanel.Children.Add(el);
            }
            var panelHost = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(topPanel, Dock.Bottom);
            panelHost.Children.Add(topPanel);
            // The remaining settings scroll vertically only; horizontal scrolling is off, so rows
            // are laid out to the window's width.
            panelHost.Children.Add(new ScrollViewer
            {
                Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 4, 0)
            });
            card.Child = panelHost;
            // SizeToContent grows the window with its content up to this cap: the work-area height
            // less 30 px, but never below 520 px.
            MaxHeight = Math.Max(520, System.Windows.SystemParameters.WorkArea.Height - 30);
            Content = card;
            PixyWindowChrome.Apply(this, Tortabex.Wizards.Pong.KineticT, false,
                true, true, true, true);
        }

        private void CommitScaleText()
        {
            // Accepted only when it parses in the invariant culture and lies in 0.25–30.
            if (double.TryParse(_scaleTb.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double v)
                && v >= 0.25 && v <= 30)
            {
                // The flag keeps the slider's ValueChanged handler from rewriting the typed text
                // and from redrawing a second time.
                _updatingScaleFromSlider = true;
                _scaleSlider.Value = v;
                // A valid value removes any red border left by an earlier bad entry.
                _scaleTb.ClearValue(Control.BorderBrushProperty);
                _updatingScaleFromSlider = false;
            }
            else
            {
                // Bad input gets a red border and the box is reset to the slider's last good
                // value, so BuildOptions never reads the rejected text.
                _scaleTb.BorderBrush = new SolidColorBrush(Color.FromRgb(200, 50, 50));
                _updatingScaleFromSlider = true;
                _scaleTb.Text = _scaleSlider.Value.ToString("0.##", CultureInfo.InvariantCulture);
                _updatingScaleFromSlider = false;
            }
            // Redrawn on both paths; on the valid path the slider handler skipped its own redraw.
            RedrawPreview();
        }

        private void OnGenerateClick(object sender, RoutedEventArgs e)
        {
            // Generation itself is the host's job; the dialog only signals it.
            RequestGenerate?.Invoke();
        }

        /// <summary>Point the window at another document, dropping the faces and materials of the old one.</summary>
        public void Rebind(UIDocument uidoc, Document doc)
        {
            // A null document, or the one already bound, changes nothing, so faces survive a
            // repeated call.
            if (doc == null || doc.Equals(_doc)) return;
            _doc = doc;
            // Face references belong to the old model, so they are dropped rather than carried
            // over.
            _selectedFaces.Clear();
            LoadMaterials();
            // Materials are re-read from the new model and the combo is reset to the default
            // entry, since element ids do not carry between documents.
            PopulateMaterialCombo(_materialCb, ElementId.InvalidElementId);
            UpdateFaceStatus();
            // The redraw also bumps PreviewRevision through RequestPreviewRefresh.
            RedrawPreview();
        }

        internal Document BoundDocument => _doc;

        // Internal key lists kept in sync with the UI lists (indices map 1:1): the engine's label for
        // each module. This window's module rules give Brick the brick rows, Irregular brick the
        // pyramid plan (Faceted Pyramid) and Pyramid the irregular opening sketch (Crystal Aperture);
        // no code pairs the rest, so by meaning Quad takes the rotating rectangle, Diamond Al Bahar's
        // triangles, Golden the flipping disc, Origami the folding fins and Hexagon the hex panel.
        public static readonly string[] PanelKeys = KineticGeneratorOptions.PanelKeys;
        /// <summary>
        /// Same order as PanelKeys; module checks use index positions into both arrays, so
        /// reordering one without the other pairs labels with the wrong engine key.
        /// </summary>
        public static readonly string[] PanelLabels = new[]
        {
            "Quad", "Diamond", "Golden", "Origami", "Hexagon", "Brick", "Irregular brick", "Pyramid"
        };

        /// <summary>
        /// Lets Pet pick the host face the same way the button would. A face that is not
        /// flat or has no area is refused rather than queued up to fail inside the transaction.
        /// </summary>
        private CapabilityResult ApplyCompanionFaces(
            UIApplication app, IReadOnlyList<Reference> references)
        {
            // Refused while the window is hidden, while Generate is disabled for a running job, or
            // when the bound model is not the active one.
            if (!IsVisible || _genBtn?.IsEnabled != true || _doc == null || !_doc.Equals(app.ActiveUIDocument?.Document))
                return CapabilityResult.Fail(
                    "Open the Kinetic Surface settings on the active model, wait for any running job to finish, then ask again.");

            // Built in full before anything is stored, so one bad reference leaves the current
            // selection untouched.
            var picked = new List<KineticGeneratorFaceSelection>();
            foreach (var reference in references)
            {
                Element host = _doc.GetElement(reference);
                // Only planar faces with positive area are accepted; the first failure returns at
                // once.
                if (!(host?.GetGeometryObjectFromReference(reference) is PlanarFace face)
                    || face.Area <= 0)
                    return CapabilityResult.Fail("The generator needs a flat (planar) face with a usable area — select a flat face and try again.");

                // Same shape as a button pick: a stable reference for later lookups, the area, and
                // a boundary captured now for the preview sketch.
                picked.Add(new KineticGeneratorFaceSelection
                {
                    FaceReference = reference,
                    HostElementId = host.Id,
                    StableFaceReference = reference.ConvertToStableRepresentation(_doc),
                    FaceArea = face.Area,
                    PreviewBoundary = KineticGeneratorEngine.CaptureFacePreviewBoundary(face, _doc, true)
                });
            }
            // A failure while storing is logged, not thrown; the comparison below then reports it.
            try { ApplyPickedFaces(picked); }
            catch (Exception ex) { ChatDiagnostics.Current?.RecordFailure(Tortabex.Wizards.Pong.KineticGeneratorUi, ex); }

            // Reported as set only when the stored selection matches what was picked.
            bool stored = _selectedFaces
                .Select(f => f.StableFaceReference).SequenceEqual(picked.Select(f => f.StableFaceReference));
            // The result also carries the count and the distinct host ids, as strings.
            return new CapabilityResult(stored ? "Set" : "NothingSelected",
                stored ? "Host face set: " + picked.Count + " face(s)." : "The face could not be taken onto this window — it was changed or closed while Pet was picking it.", stored,
                JsonSerializer.SerializeToNode(new
                {
                    field = Tortabex.Wizards.Pong.KineticT,
                    count = picked.Count,
                    hosts = picked.Select(f => f.HostElementId.Value.ToString()).Distinct().ToArray()
                }));
        }

        public void ApplyPickedFaces(List<KineticGeneratorFaceSelection> faces)
        {
            // Null is ignored; an empty list clears the selection.
            if (faces == null) return;
            // Replaced, not merged: the new list becomes the whole selection.
            _selectedFaces.Clear();
            _selectedFaces.AddRange(faces);
            UpdateFaceStatus();
            RedrawPreview();
        }

        public void SetBusy(bool busy)
        {
            // Disabling Generate also blocks Pet's face picking and reports busy to the binder,
            // since both read this button's state.
            if (_genBtn != null) _genBtn.IsEnabled = !busy;
        }

        /// <summary>
        /// Put a short status on the live-preview switch — or clear it with "".
        /// The text shows as the switch's tooltip.
        /// </summary>
        public void SetPreviewStatus(string text)
        {
            // Nothing to do before BuildUi has created the status text.
            if (_previewStatus == null) return;
            if (!Dispatcher.CheckAccess())
            {
                // Calls from off the UI thread are marshalled with a blocking Invoke, so the
                // caller waits until the status is set.
                Dispatcher.Invoke(() => SetPreviewStatus(text));
                return;
            }
            _previewStatus.Text = text ?? "";
            // The text is stored but kept collapsed; it reaches the user only through the tooltip
            // below.
            _previewStatus.Visibility = Visibility.Collapsed;
            if (_livePreviewToggle != null)
            {
                // Remembers the switch's original tooltip so an empty or blank status restores it.
                _liveToggleTip ??= _livePreviewToggle.ToolTip;
                _livePreviewToggle.ToolTip = string.IsNullOrWhiteSpace(text)
                    ? _liveToggleTip
                    : text;
            }
        }

        /// <summary>
        /// Start <see cref="RequestPreview"/> after the settings settle, so a
        /// slider does not cancel one Pet task per tick. A no-op while live preview is off.
        /// </summary>
        private void RequestPreviewRefresh()
        {
            // Bumped before any early return, so even with live preview off a change still
            // outdates a preview already in flight.
            PreviewRevision++;
            // No host hook, live preview off or no face: nothing is scheduled.
            if (RequestPreview == null) return;
            if (!LivePreviewEnabled) return;
            if (_selectedFaces.Count == 0) return;
            if (_previewDebounce == null)
            {
                // 320 ms after the last change: a slider dragged with ticks closer together than
                // that ends in a single RequestPreview.
                _previewDebounce = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(320)
                };
                _previewDebounce.Tick += (_, _) =>
                {
                    // Stopped before invoking, so it fires once per burst.
                    _previewDebounce.Stop();
                    RequestPreview?.Invoke();
                };
            }
            // Stop then Start resets the interval from now.
            _previewDebounce.Stop();
            _previewDebounce.Start();
        }

        private void UpdateCountLabel(int cellsOnFirstFace)
        {
            // Hidden with no faces; with one face the cells suffix is used, with several the
            // first-face suffix, since only the first face is laid out.
            if (_countLabel == null) return;
            _countLabel.Visibility = _selectedFaces.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (_selectedFaces.Count == 0)
                _countLabel.Text = "";
            else if (_selectedFaces.Count != 1)
                _countLabel.Text = "Preview · " + cellsOnFirstFace + Tortabex.Wizards.Pong.FirstFaceCellsSuffix;
            else
                _countLabel.Text = "Preview · " + cellsOnFirstFace + Tortabex.Wizards.Pong.FaceCellsSuffix;
        }

        /// <summary>
        /// Every settings change ends here; the darkening pass runs after the canvas has been
        /// rebuilt.
        /// </summary>
        private void RedrawPreview()
        {
            RedrawPreviewCore();
            PixyTheme.DarkenDrawing(_previewCanvas);
        }

        private void RedrawPreviewCore()
        {
            // A fresh snapshot, and a request that goes stale when the
            // document moves on rather than drawing over it.
            RequestPreviewRefresh();
            // Before BuildUi has created the canvas, only the refresh above happens.
            if (_previewCanvas == null) return;
            // Cleared first, so any early return below leaves an empty canvas rather than a stale
            // sketch.
            _previewCanvas.Children.Clear();

            KineticGeneratorOptions currentOpts;
            try
            {
                currentOpts = BuildOptions();
            }
            catch
            {
                // Options that cannot be built leave the sketch blank without a message.
                return;
            }

            // Only the first face is drawn; with none, the engine is asked for a layout from a
            // null boundary.
            var hostFace = _selectedFaces.Count > 0 ? _selectedFaces[0] : null;
            KineticGeneratorEngine.PreviewLayout layout;
            // An engine error zeroes the count and shows its message as the live switch's tooltip.
            try { layout = KineticGeneratorEngine.GetPreviewLayout(hostFace?.PreviewBoundary, currentOpts); }
            catch (Exception ex) { UpdateCountLabel(0); SetPreviewStatus(ex.Message); return; }
            UpdateCountLabel(layout?.Cells?.Count ?? 0);
            // When the engine capped the cell count, the suffix is appended after UpdateCountLabel
            // has set the text.
            if (layout?.Capped == true)
                _countLabel.Text += Tortabex.Wizards.Pong.CellsCapped;
            // Nothing to draw; the count label still shows 0.
            if (layout == null || layout.Cells == null || layout.Cells.Count == 0) return;

            // Project (U,V) -> pixel manually with one uniform isotropic scale computed from the
            // rotated preview bounds, so the preview never clips at the canvas edge.
            // Square intrinsic cells therefore stay square.
            double pixelW = _previewCanvas.Width, pixelH = _previewCanvas.Height;
            // Rotation is applied around the layout origin (U0, V0) after U and V are scaled to
            // lengths with DuLen and DvLen.
            double cosR = Math.Cos(layout.ScreenRotationRadians);
            double sinR = Math.Sin(layout.ScreenRotationRadians);
            WpfPoint RotateScreenPoint(double u, double v)
                => new WpfPoint(u * cosR - v * sinR, u * sinR + v * cosR);
            WpfPoint ToRotatedModelPoint(UV p)
                => RotateScreenPoint(
                    (p.U - layout.U0) * layout.DuLen,
                    (p.V - layout.V0) * layout.DvLen);
            // The extent used for fitting is taken from the boundary ring points only.
            var rotatedLayoutPoints = layout.Rings
                .SelectMany(r => r)
                .Select(ToRotatedModelPoint)
                .ToList();
            double rMinX = rotatedLayoutPoints.Min(p => p.X);
            double rMaxX = rotatedLayoutPoints.Max(p => p.X);
            double rMinY = rotatedLayoutPoints.Min(p => p.Y);
            double rMaxY = rotatedLayoutPoints.Max(p => p.Y);
            // A floor of 1e-6 avoids a division by zero when the rings collapse to a line or a
            // point.
            double spanX = Math.Max(1e-6, rMaxX - rMinX);
            double rotatedSpanY = Math.Max(1e-6, rMaxY - rMinY);
            // One scale for both axes, the smaller fit, with a 6 % margin: a 10 × 2 extent on the
            // 368 × 104 canvas gives min(36.8, 52) × 0.94 ≈ 34.59 px per unit.
            double scale = Math.Min(pixelW / spanX, pixelH / rotatedSpanY) * 0.94;
            // Centres the fitted extent: in that example ox = (368 − 345.9) / 2 ≈ 11.04 and oy =
            // (104 − 69.2) / 2 ≈ 17.41.
            double ox = (pixelW - spanX * scale) * 0.5;
            double oy = (pixelH - rotatedSpanY * scale) * 0.5;
            WpfPoint ToPixel(UV uv)
            {
                double uLocal = (uv.U - layout.U0) * layout.DuLen;
                double vLocal = (uv.V - layout.V0) * layout.DvLen;
                var rotated = RotateScreenPoint(uLocal, vLocal);
                double px = ox + (rotated.X - rMinX) * scale;
                // Y is flipped so a larger V draws higher on screen, since WPF's y axis points
                // down.
                double py = oy + (rotatedSpanY - (rotated.Y - rMinY)) * scale;
                return new WpfPoint(px, py);
            }
            void DrawPolygon(StreamGeometryContext ctx, IList<UV> pts)
            {
                // Fewer than three points is not a polygon and is skipped; each figure is closed
                // and filled.
                if (pts == null || pts.Count < 3) return;
                ctx.BeginFigure(ToPixel(pts[0]), true, true);
                for (int k = 1; k < pts.Count; k++)
                    ctx.LineTo(ToPixel(pts[k]), true, false);
            }

            // Cells that share a border would otherwise each draw their own outline, so every
            // split line would show twice. Fill cell by cell into six open-ness buckets so their
            // colors still differ, and put outlines, openings and marks on shared paths — one
            // stroke, drawn once, however many cells share it.
            var outlineGeometry = new StreamGeometry();
            // Six geometries, one per open-ness bucket, each later filled with its own tint.
            var fillBrushes = Enumerable.Range(0, 6).Select(_ => new StreamGeometry { FillRule = FillRule.Nonzero }).ToArray();

            // A free region from the cage can be L-shaped. Clip such a cell back to its
            // free sub-quads, so the preview shows the opening such a region actually makes.
            static List<List<UV>> ClipUvToFragments(IList<UV> poly, List<UV[]> frags)
            {
                // An empty list on null or degenerate input, so callers can loop without checks.
                var result = new List<List<UV>>();
                if (poly == null || poly.Count < 3 || frags == null) return result;
                var subject = poly.Select(p => new V2(p.U, p.V)).ToList();
                foreach (var fragment in frags)
                {
                    // Each fragment is made counter-clockwise before being used as the clip
                    // polygon; fragments with fewer than three points are skipped.
                    var frag = Geo.EnsureCcw(fragment.Select(p => new V2(p.U, p.V)).ToList());
                    if (frag.Count < 3) continue;
                    // One piece per fragment the cell overlaps, so a region made of two sub-quads
                    // can yield two pieces for one cell.
                    var clipped = Geo.ClipConvex(subject, frag);
                    if (clipped.Count >= 3)
                        result.Add(clipped.Select(p => new UV(p.X, p.Y)).ToList());
                }
                return result;
            }

            var noneGeometry = new StreamGeometry { FillRule = FillRule.Nonzero };
            // Opening shapes are filled white later, so they read as holes over the tinted cell
            // fill.
            var openingGeometry = new StreamGeometry { FillRule = FillRule.Nonzero };
            var markGeometry = new StreamGeometry();

            // Module flags from the same PanelKeys indices SyncModuleStyle uses.
            bool isPyramid = currentOpts.PanelType == KineticGeneratorUI.PanelKeys[6];
            bool isOpeningLineModule = currentOpts.PanelType == KineticGeneratorUI.PanelKeys[7] ||
                                       currentOpts.PanelType == KineticGeneratorUI.PanelKeys[5];
            // Reused buffers, cleared before each cell, for the engine's plan-sketch and pyramid
            // output.
            var linkLines = new List<(UV A, UV B)>();
            var shapeRings = new List<UV[]>();
            var pyramidFacets = new List<(UV[], double)>();

            // One fill context per open-ness bucket, covering every bucketed cell at once (6 fills
            // rather than one per cell).
            var fragmentCtx = fillBrushes.Select(g => g.Open()).ToArray();

            // The bucket contexts stay open across the whole cell loop and are closed after it;
            // the others close with these using blocks.
            using (var ctx = outlineGeometry.Open())
            using (noneGeometry.Open())
            using (var openCtx = openingGeometry.Open())
            using (var markCtx = markGeometry.Open())
            {
                // Face boundary rings go into the single outline geometry, drawn in dim grey above
                // the fills.
                foreach (var ring in layout.Rings)
                    DrawPolygon(ctx, ring);

                foreach (var cell in layout.Cells)
                {
                    // OpenT is rounded to the nearest fifth and clamped: 0.47 gives round(2.35) =
                    // 2, anything from 0.9 up gives 5, negatives give 0.
                    int bucket = Math.Max(0, Math.Min(5, (int)Math.Round(cell.OpenT * 5.0)));
                    if (cell.Fragments != null)
                    {
                        // A cage region can be L-shaped, so every output polygon is clipped to
                        // the free sub-quads and nothing is drawn in the void.
                        if (isPyramid)
                        {
                            // Pyramid facets each carry their own show value and pick their own
                            // bucket, independent of the cell's OpenT.
                            pyramidFacets.Clear();
                            KineticGeneratorEngine.PyramidPlanFacets(cell, currentOpts, pyramidFacets);
                            foreach (var (tri, show) in pyramidFacets)
                            {
                                int facetBucket = Math.Max(0, Math.Min(5, (int)Math.Round(show * 5.0)));
                                foreach (var part in ClipUvToFragments(tri, cell.Fragments))
                                    DrawPolygon(fragmentCtx[facetBucket], part);
                            }
                            continue;
                        }

                        if (isOpeningLineModule)
                        {
                            // The facet fills with the cell's bucket and the opening shapes go to
                            // the white opening geometry, each clipped to the free fragments.
                            linkLines.Clear(); shapeRings.Clear();
                            KineticGeneratorEngine.PlanSketch(
                                currentOpts.PanelType, cell, currentOpts, out var clippedFacetRing, linkLines, shapeRings);
                            foreach (var part in ClipUvToFragments(clippedFacetRing, cell.Fragments))
                                DrawPolygon(fragmentCtx[bucket], part);
                            foreach (var ring in shapeRings)
                                foreach (var part in ClipUvToFragments(ring, cell.Fragments))
                                    DrawPolygon(openCtx, part);
                            continue;
                        }

                        // Remaining modules: the cell polygon itself, cut to its free fragments.
                        foreach (var part in ClipUvToFragments(cell.VertsUV, cell.Fragments))
                            DrawPolygon(fragmentCtx[bucket], part);
                        continue;
                    }

                    if (isPyramid)
                    {
                        // Per triangle, each facet in the bucket of how far it shows.
                        pyramidFacets.Clear();
                        // Same facets and buckets as the clipped path above, drawn whole.
                        KineticGeneratorEngine.PyramidPlanFacets(cell, currentOpts, pyramidFacets);
                        foreach (var (tri, show) in pyramidFacets)
                        {
                            int facetBucket = Math.Max(0, Math.Min(5, (int)Math.Round(show * 5.0)));
                            DrawPolygon(fragmentCtx[facetBucket], tri);
                        }
                        continue;
                    }

                    // Plan-sketch modules: the facet, its link lines as marks, and its opening shapes.
                    if (isOpeningLineModule)
                    {
                        linkLines.Clear(); shapeRings.Clear();
                        KineticGeneratorEngine.PlanSketch(
                            currentOpts.PanelType, cell, currentOpts, out var facetRing, linkLines, shapeRings);
                        DrawPolygon(fragmentCtx[bucket], facetRing);
                        // Each link line is one open, unfilled stroke in the mark geometry.
                        foreach (var (A, B) in linkLines)
                        {
                            markCtx.BeginFigure(ToPixel(A), false, false);
                            markCtx.LineTo(ToPixel(B), true, false);
                        }
                        foreach (var ring in shapeRings)
                            DrawPolygon(openCtx, ring);
                        continue;
                    }

                    // Default path for the remaining modules: the cell polygon in its bucket.
                    DrawPolygon(fragmentCtx[bucket], cell.VertsUV);

                    // Mark: how far this cell has opened, read off its hinge corner
                    // (VertsUV[0]) towards the opposite corner.
                    if (cell.OpenT > 0.03)
                    {
                        // No mark below OpenT 0.03. The mark runs from corner 0 towards corner 2
                        // for OpenT of that diagonal: at 0.5 it stops at its midpoint.
                        var p0 = ToPixel(cell.VertsUV[0]);
                        var pFar = ToPixel(cell.VertsUV[2]);
                        markCtx.BeginFigure(p0, false, false);
                        markCtx.LineTo(p0 + (pFar - p0) * cell.OpenT, true, false);
                    }
                }
            }

            // Closing commits each figure stream, which must happen before the geometries are
            // frozen and drawn.
            foreach (var ctx in fragmentCtx) ctx.Close();

            var noneBrush = new SolidColorBrush(Color.FromRgb(150, 190, 235));
            noneBrush.Freeze();
            // Added first, so everything after it paints over it.
            DrawGeometry(noneGeometry, noneBrush, null, 0);
            // Six fill tints, from light to deep blue, by how far the cells open.
            for (int i = 0; i < 6; i++)
            {
                double f = i / 5.0;
                // Bucket 0 is (200, 222, 245) and bucket 5 is (70, 110, 195), with linear steps
                // between; bucket 2 is (148, 177, 225).
                var ib = new SolidColorBrush(Color.FromRgb((byte)(200 - 130 * f),
                                                           (byte)(222 - 112 * f),
                                                           (byte)(245 - 50 * f)));
                ib.Freeze();
                // Each bucket also gets a thin 0.6 px blue stroke around its cells.
                DrawGeometry(fillBrushes[i], ib, PixyStyles.PrimaryBlueBrush, 0.6);
            }

            // Canvas order is stacking order: openings over fills, then the boundary outline, then
            // the marks.
            DrawGeometry(openingGeometry, Brushes.White, PixyStyles.PrimaryBlueBrush, 0.6);
            DrawGeometry(outlineGeometry, null, Brushes.DimGray, 1.5);
            DrawGeometry(markGeometry, null, Brushes.RoyalBlue, 0.7);
            void DrawGeometry(StreamGeometry g, Brush b, Brush sp, double th)
            {
                // Geometry is frozen before it is handed to a Path.
                g.Freeze();
                _previewCanvas.Children.Add(new System.Windows.Shapes.Path { Data = g, Fill = b, Stroke = sp, StrokeThickness = th });
            }

            // Cage lines and freed regions on top of the cells.
            if (layout.CageLinesUV != null)
                foreach (var polyUv in layout.CageLinesUV)
                {
                    // Cage lines and freed regions are added after the cell paths so they sit on
                    // top; none of them take mouse hits.
                    var s = new Polyline { Points = new PointCollection(polyUv.Select(ToPixel)), Stroke = CageLineBrush, StrokeThickness = 0.8, IsHitTestVisible = false };
                    _previewCanvas.Children.Add(s);
                }
            if (layout.FreedUV != null)
                foreach (var ring in layout.FreedUV.Where(r => r.Count >= 3))
                {
                    // Freed regions with at least three points get a dashed red outline.
                    var freed = new Polygon { Points = new PointCollection(ring.Select(ToPixel)), Stroke = PixyStyles.AccentRedBrush, StrokeThickness = 1.25, StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false };
                    _previewCanvas.Children.Add(freed);
                }
        }

        private static Brush FrozenBrush(System.Windows.Media.Color c)
        {
            var sb = new SolidColorBrush(c); sb.Freeze(); return sb;
        }
        /// <summary>
        /// One frozen semi-transparent red (alpha 150), shared by all cage lines in every instance.
        /// </summary>
        private static readonly Brush CageLineBrush = FrozenBrush(System.Windows.Media.Color.FromArgb(150, 200, 16, 46));

        /// <summary>
        /// The row that names which cage will be used: the switch beside it decides whether
        /// a cage is used at all, and the button opens the cage editor.
        /// </summary>
        private FrameworkElement BuildCageRow(
            KineticGeneratorOptions s)
        {
            // Missing or unparsable cage data falls back to a 4 × 4 cage; the switch defaults to
            // off.
            _cage = PatternCage.Parse(s?.CageData) ?? new PatternCage(4, 4);
            _cageOn = s?.CageEnabled ?? false;

            var grid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 6),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            grid.Children.Add(new TextBlock
            {
                Text = PixyLocalizer.T(Tortabex.Wizards.Pong.CageCaption),
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });

            _cageToggle = new CheckBox
            {
                IsChecked = _cageOn,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = PixyLocalizer.T(Tortabex.Wizards.Pong.CageToggleHelp)
            };
            PixyStyles.StyleToggleSwitch(_cageToggle);
            // The switch mirrors into _cageOn and refreshes; UpdateCageRow writes IsChecked only
            // when it differs, so this does not loop.
            _cageToggle.Checked += (_, _) => { _cageOn = true; CageChanged(); };
            _cageToggle.Unchecked += (_, _) => { _cageOn = false; CageChanged(); };
            Grid.SetColumn(_cageToggle, 1);
            grid.Children.Add(_cageToggle);

            var editButton = PixyStyles.CreateStyledButton(Tortabex.Wizards.Pong.Edit, false, 26, 11.5);
            editButton.MinWidth = 70;
            editButton.Margin = new Thickness(8, 0, 0, 0);
            editButton.ToolTip = PixyLocalizer.T(Tortabex.Wizards.Pong.EditCageHelp);
            editButton.Click += (_, _) => OpenCageEditor();
            Grid.SetColumn(editButton, 2);
            grid.Children.Add(editButton);

            _cageRow = grid;
            // Sets the initial tooltip now that the row exists.
            UpdateCageRow();
            return grid;
        }

        private void UpdateCageRow()
        {
            // Brings the switch in line when _cageOn was changed in code, as the cage editor does.
            if (_cageToggle != null && _cageToggle.IsChecked != _cageOn)
                _cageToggle.IsChecked = _cageOn;
            if (_cageRow == null) return;
            // Tooltip text: off; identity when the cage is null or changes nothing; otherwise the
            // cols × rows format, plus the freed suffix when the cage frees area.
            string what = !_cageOn
                ? PixyLocalizer.T(Tortabex.Wizards.Pong.CageOff)
                : _cage == null || _cage.IsIdentity
                    ? PixyLocalizer.T(Tortabex.Wizards.Pong.CageIdentity)
                    : $"{string.Format(PixyLocalizer.T(Tortabex.Wizards.Pong.CageGrid), _cage.Cols, _cage.Rows)}{(_cage.FreesArea ? "  ·  " + PixyLocalizer.T(Tortabex.Wizards.Pong.CageFreed) : "")}";
            _cageRow.ToolTip = PixyLocalizer.T(Tortabex.Wizards.Pong.CageCaption) + ": " + what;
        }

        /// <summary>Refresh the cage row and the preview after the cage or its switch changed.</summary>
        private void CageChanged()
        {
            UpdateCageRow();
            RedrawPreview();
        }

        private void OpenCageEditor()
        {
            // Backup and on-state are taken first so Cancel can restore exactly what was there.
            var backup = _cage.Clone();
            bool wasOn = _cageOn;
            // The editor works on a clone and draws its backdrop through DrawCageSource.
            var editor = new CageEditorWindow(_cage.Clone(),
                target => DrawCageSource(target), false);
            // Live edits are applied while the editor is open, switching the cage on, so the main
            // preview follows each click.
            editor.Changed = c =>
            {
                _cage = c.Clone();
                _cageOn = true;
                CageChanged();
            };
            editor.Owner = this;
            // OK keeps the editor's final cage; any other result restores the backup and the old
            // switch state.
            if (editor.ShowDialog() == true)
            {
                _cage = editor.Cage.Clone();
                _cageOn = true;
            }
            else
            {
                _cage = backup;
                _cageOn = wasOn;
            }
            // Refreshes once more after the dialog closes, which also syncs the switch to the
            // restored state.
            CageChanged();
        }

        /// <summary>
        /// The backdrop for the cage editor: the current pattern, so the user sees it
        /// brick by brick while they click what to free and what to leave.
        /// Returns quietly if there is no preview to show.
        /// </summary>
        private void DrawCageSource(Canvas target)
        {
            // A NaN width means none was set; 360 px is used then.
            double size = double.IsNaN(target.Width) ? 360 : target.Width;
            KineticGeneratorOptions opts;
            try { opts = BuildOptions(); } catch { return; }
            // The options copy has the switch on and no cage data, so the current cage's data is
            // not passed to the engine for the backdrop.
            opts.CageEnabled = true;
            opts.CageData = null;

            KineticGeneratorEngine.PreviewLayout L;
            // Same first-face layout as the main preview; any failure leaves the target canvas as
            // it was.
            try { L = KineticGeneratorEngine.GetPreviewLayout(_selectedFaces.Count > 0 ? _selectedFaces[0].PreviewBoundary : null, opts); }
            catch { return; }
            if (L?.Cells == null) return;

            double UNIT = size;
            // ToCageUnit gives unit-square coordinates, scaled here to size with y flipped, so (0,
            // 0) is the bottom-left corner.
            WpfPoint P(UV p) { var (u, v) = L.ToCageUnit(p); return new WpfPoint(u * UNIT, (1 - v) * UNIT); }
            var unfreedFill = FrozenBrush(System.Windows.Media.Color.FromRgb(200, 222, 245));
            var freedFill = FrozenBrush(System.Windows.Media.Color.FromRgb(150, 190, 235));
            foreach (var c in L.Cells)
            {
                // Cells without fragments draw their own outline in the lighter fill; fragmented
                // cells draw each fragment in the deeper fill.
                var frags = c.Fragments ?? new List<UV[]> { c.VertsUV };
                foreach (var f in frags)
                {
                    if (f == null || f.Length < 3) continue;
                    var s = new Polygon { Points = new PointCollection(f.Select(P)), Fill = c.Fragments != null ? freedFill : unfreedFill, Stroke = PixyStyles.PrimaryBlueBrush, StrokeThickness = 0.6 };
                    target.Children.Add(s);
                }
            }
            // Boundary rings go on top of the cells.
            foreach (var ring in L.Rings)
            {
                var s = new Polygon { Points = new PointCollection(ring.Select(P)), Stroke = Brushes.DimGray, StrokeThickness = 1.5 };
                target.Children.Add(s);
            }
        }

        private void UpdateFaceStatus()
        {
            // Nothing is shown before BuildUi has created the text.
            if (_faceStatus == null) return;
            if (_selectedFaces.Count == 0)
            {
                _faceStatus.Text = "No face selected.";
                _faceStatus.Foreground = Brushes.Gray;
            }
            else
            {
                // Text and colour change together: grey when empty, primary blue once faces are
                // picked.
                _faceStatus.Text = _selectedFaces.Count + " face(s) selected";
                _faceStatus.Foreground = PixyStyles.PrimaryBlueBrush;
            }
        }

        // ---- TextBox / parsing helpers ----------------------------------
        private static bool TryParseDouble(string text, out double value)
            => double.TryParse(text?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Unreadable text gives the caller's fallback: NaN for the grid fields, 1.0 for scale.
        /// </summary>
        private double ParseDouble(string text, double fallback)
        {
            return TryParseDouble(text, out double v) ? v : fallback;
        }

        /// <summary>
        /// Show only the controls the selected module actually uses: irregularity and depth
        /// belong to the irregular and pyramid modules, bond and brick gap to the brick module,
        /// and depth also to running bond. The <see cref="_panelSettings"/> grid is re-packed
        /// dense afterwards so the rows that remain leave no gaps.
        /// </summary>
        private void SyncModuleStyle()
        {
            // Called during BuildUi before all rows exist; until then it does nothing.
            if (_irregularRow == null || _brickMotionRow == null || _depthRow == null || _brickGapRow == null || _panelTypeCb == null)
                return;
            // No selection counts as the first module, and an index past PanelKeys falls back to
            // the first key.
            int i = Math.Max(0, _panelTypeCb.SelectedIndex);
            string key = i < PanelKeys.Length ? PanelKeys[i] : PanelKeys[0];
            bool irregular = key == PanelKeys[6] || key == PanelKeys[7];
            bool motif = key == PanelKeys[5];
            // Running bond is read from the bond combo's selected text and counts only while the
            // brick module is chosen.
            bool runningBond = motif && _brickMotion?.SelectedItem as string == Tortabex.Wizards.Pong.BondRunning;
            _irregularRow.Visibility = irregular ? Visibility.Visible : Visibility.Collapsed;
            _brickMotionRow.Visibility = motif ? Visibility.Visible : Visibility.Collapsed;
            _brickGapRow.Visibility = motif ? Visibility.Visible : Visibility.Collapsed;
            // Depth shows for the irregular and pyramid modules, and for brick only with running
            // bond.
            _depthRow.Visibility = irregular || runningBond ? Visibility.Visible : Visibility.Collapsed;
            // Visibility must be settled first, because the reflow reads it.
            ReflowPanelSettings();
        }

        /// <summary>
        /// Re-pack the visible controls of <see cref="_panelSettings"/> into a
        /// two-column grid in reading order, and size the row definitions to
        /// match. Hidden controls drop out of layout automatically; without this
        /// step the empty holes left by hidden rows stay visible.
        /// </summary>
        private void ReflowPanelSettings()
        {
            // Skipped until BuildUi has created both the grid and the item list.
            if (_panelSettings == null || _panelSettingItems == null) return;
            int slot = 0;
            foreach (var item in _panelSettingItems)
            {
                // Hidden rows are parked at row 0, column 0; being collapsed, they take no space
                // there.
                if (item.Visibility != Visibility.Visible)
                {
                    Grid.SetRow(item, 0); Grid.SetColumn(item, 0);
                    continue;
                }
                // Visible rows fill slots left to right, then top to bottom: with scale, openings,
                // seed and cage showing, scale lands at (0,0), openings at (0,2), seed at (1,0)
                // and cage at (1,2).
                Grid.SetRow(item, slot / 2);
                Grid.SetColumn(item, (slot % 2) * 2); // A(*)·B(10)·A(*)
                slot++;
            }
            // Rows = ceil(slots / 2), at least 1: five visible items need 3 rows, four need 2.
            int rows = Math.Max(1, (slot + 1) / 2);
            // Row definitions are added or removed at the end to match, so the grid keeps no empty
            // trailing rows.
            while (_panelSettings.RowDefinitions.Count < rows)
                _panelSettings.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            while (_panelSettings.RowDefinitions.Count > rows)
                _panelSettings.RowDefinitions.RemoveAt(_panelSettings.RowDefinitions.Count - 1);
        }

        public KineticGeneratorOptions BuildOptions()
        {
            // A missing selection becomes 0, and an index past the keys maps to the first key.
            int typeIdx = Math.Max(0, _panelTypeCb.SelectedIndex);
            string panelTypeKey = typeIdx < KineticGeneratorUI.PanelKeys.Length
                ? KineticGeneratorUI.PanelKeys[typeIdx]
                : KineticGeneratorUI.PanelKeys[0];
            // The same material id goes to both frame and panel below.
            var matId = SelectedMaterialId(_materialCb);
            // The face list is copied into a new list. Unparsable grid text becomes NaN and an
            // unparsable scale 1.0, and controls read null-conditionally fall back to the literal
            // defaults shown.
            var opts = new KineticGeneratorOptions
            {
                Faces = new List<KineticGeneratorFaceSelection>(_selectedFaces),
                PanelTypeIdx = typeIdx,
                PanelType = panelTypeKey,
                Alignment = _alignment?.SelectedItem as string ?? Tortabex.Wizards.Pong.AlignU,
                GridOrigin = _origin?.SelectedItem as string ?? Tortabex.Wizards.Pong.OriginStart,
                GridRotation = ParseDouble(_rotation?.Text, double.NaN),
                OffsetX = ParseDouble(_offsetX?.Text, double.NaN),
                OffsetY = ParseDouble(_offsetY?.Text, double.NaN),
                PreferFamilies = _preferFamilies?.IsChecked == true,
                Scale = ParseDouble(_scaleTb.Text, 1.0),
                FadeEnabled = _fadeToggle.IsChecked == true,
                FadeIntensity = _fadeIntensitySlider.Value,
                Sun = new FinSunSettings
                {
                    Enabled = _sunToggle?.IsChecked == true,
                    Month = (int)Math.Round(_sunMonth?.Value ?? 6),
                    Day = (int)Math.Round(_sunDay?.Value ?? 21),
                    DesignHour = _sunHour?.Value ?? 15,
                    ViewPriority = _sunView?.Value ?? 0.25
                },
                CageData = _cage != null && !_cage.IsIdentity ? _cage.Serialize() : null, // the pattern cage
                CageEnabled = _cageOn,               // its switch
                Irregularity = _irregularity?.Value ?? 0.0,
                VariationSeed = (int)Math.Round(_variationSeed?.Value ?? 1),
                BrickMotion = KineticGeneratorOptions.BrickMotions[_brickMotion?.SelectedIndex == 1 ? 1 : 0],
                PocketPercent = Math.Round(_pocketPercent?.Value ?? 0),
                DepthCm = Math.Round(_depth?.Value ?? 40),
                BrickGapPercent = Math.Round(_brickGap?.Value ?? 25),
                FrameMaterialId = matId,
                PanelMaterialId = matId
            };
            // Driver fields are filled last by FillDriverOptions.
            FillDriverOptions(opts);
            return opts;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Drops any preview still under way and stops a queued one before the window goes.
            InvalidatePreview();
            // Remember where the window was, so opening it again puts it
            // back instead of back in the middle of the screen.
            s_lastWindowLeft = Left;
            s_lastWindowTop = Top;
            base.OnClosed(e);
        }

        // ==================================================================
        // Fade and sun driver controls
        // ==================================================================
        private void BuildDriverControls(KineticGeneratorOptions s)
        {
            // Builds the fade driver panel into _fadeGrid: driver combo with intensity, the
            // numeric driver sliders and invert switch, then the text and image source rows;
            // SyncDriverRows then hides whatever the chosen driver does not read.
            var driverRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            driverRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            driverRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            driverRow.Children.Add(new TextBlock
            {
                Text = Tortabex.Wizards.Pong.DriverType, FontSize = 11, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            _driverCb = new ComboBox { Height = 26, FontSize = 12, ToolTip = Tortabex.Wizards.Pong.DriverTypeHelp };
            PixyStyles.StyleComboBoxModern(_driverCb, 26);
            foreach (var name in KineticGeneratorEngine.DriverNames)
                _driverCb.Items.Add(name);
            // A saved driver is used only if it is one of DriverNames; otherwise DriverNames0 is
            // selected.
            _driverCb.SelectedItem = Array.IndexOf(KineticGeneratorEngine.DriverNames, s?.Driver) >= 0
                ? s.Driver : Tortabex.Wizards.Pong.DriverNames0;
            // Changing the driver changes which rows show, then redraws.
            _driverCb.SelectionChanged += (_, _) => { SyncDriverRows(); RedrawPreview(); };
            Grid.SetColumn(_driverCb, 1);
            driverRow.Children.Add(_driverCb);

            // Fade intensity 0–1 in 0.05 steps, default 1.
            var intensityRow = PixyStyles.CreateInlineSlider(
                Tortabex.Wizards.Pong.Fade, out _fadeIntensitySlider,
                0, 1, Math.Clamp(s?.FadeIntensity ?? 1.0, 0, 1), 0.05, "", false, 52, false);
            _fadeIntensitySlider.ToolTip = Tortabex.Wizards.Pong.FadeIntensityHelp;
            _fadeIntensitySlider.ValueChanged += (_, _) => RedrawPreview();

            _fadeGrid.Children.Add(FinGeneratorUI.TwoColumns(driverRow, intensityRow));

            // Individual numeric drivers: /Driver X/, /Driver Y/, /Rotate/,
            // /Reach/, laid out two per row so the panel stays on one screen.
            _driverXRow = PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.DriverX, out _driverX,
                0, 100, Math.Clamp(s?.DriverX ?? 50.0, 0, 100), 1, Tortabex.Wizards.Pong.Percent, true, 44);
            _driverYRow = PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.DriverY, out _driverY,
                0, 100, Math.Clamp(s?.DriverY ?? 50.0, 0, 100), 1, Tortabex.Wizards.Pong.Percent, true, 44);
            _driverAngleRow = PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.DriverAngle, out _driverAngle,
                -180, 180, Math.Clamp(s?.DriverAngle ?? 0.0, -180, 180), 5, Tortabex.Wizards.Pong.Degrees, true, 44);
            _driverReachRow = PixyStyles.CreateInlineSlider(Tortabex.Wizards.Pong.Reach, out _driverReach,
                0, 100, Math.Clamp(s?.DriverReach ?? 60.0, 0, 100), 1, Tortabex.Wizards.Pong.Percent, true, 44);
            _driverX.ToolTip = Tortabex.Wizards.Pong.DriverXHelp;
            _driverY.ToolTip = Tortabex.Wizards.Pong.DriverYHelp;
            _driverAngle.ToolTip = Tortabex.Wizards.Pong.DriverAngleHelp;
            _driverReach.ToolTip = Tortabex.Wizards.Pong.ReachHelp;

            _driverInvert = new CheckBox
            {
                Content = Tortabex.Wizards.Pong.Invert,
                IsChecked = s?.DriverInvert == true, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
                ToolTip = Tortabex.Wizards.Pong.DriverInvertHelp
            };
            PixyStyles.StyleToggleSwitch(_driverInvert);
            _driverInvert.Checked += (_, _) => RedrawPreview();
            _driverInvert.Unchecked += (_, _) => RedrawPreview();

            // Two columns: X and Y on the first row, angle and reach on the second, invert on the
            // third.
            var numericGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 4) };
            foreach (var c in new FrameworkElement[]
                     { _driverXRow, _driverYRow, _driverAngleRow, _driverReachRow, _driverInvert })
            {
                // Every slider row gets a right and bottom margin; the invert switch keeps its own
                // left margin.
                if (!ReferenceEquals(c, _driverInvert))
                    c.Margin = new Thickness(0, 0, 6, 4);
                numericGrid.Children.Add(c);
            }
            _fadeGrid.Children.Add(numericGrid);

            // /Text/ and /Image/ drivers: their source, each on its own row
            // since a path or phrase has no use for half a row.
            _driverTextTb = new TextBox
            {
                Text = string.IsNullOrWhiteSpace(s?.DriverText) ? Tortabex.Wizards.Pong.Panel : s.DriverText,
                ToolTip = Tortabex.Wizards.Pong.DriverTextHelp
            };
            // A blank saved phrase starts as Pong.Panel, the same fallback FillDriverOptions uses.
            PixyStyles.StyleTextBox(_driverTextTb, 26);
            // Redraws on focus loss or Enter only.
            _driverTextTb.LostFocus += (_, _) => RedrawPreview();
            _driverTextTb.KeyDown += (_, e) => { if (e.Key == Key.Return) RedrawPreview(); };
            _driverTextRow = LabelledRow(Tortabex.Wizards.Pong.Text, _driverTextTb);
            _fadeGrid.Children.Add(_driverTextRow);

            _driverImageTb = new TextBox
            {
                Text = s?.DriverImage ?? "",
                ToolTip = Tortabex.Wizards.Pong.DriverImageHelp
            };
            PixyStyles.StyleTextBox(_driverImageTb, 26);
            _driverImageTb.LostFocus += (_, _) => RedrawPreview();
            _driverImageTb.KeyDown += (_, e) => { if (e.Key == Key.Return) RedrawPreview(); };
            var imageBrowse = PixyStyles.CreateStyledButton(Tortabex.Wizards.Fin.Ellipsis, false, 26, 12);
            imageBrowse.Width = 30;
            imageBrowse.Margin = new Thickness(4, 0, 0, 0);
            imageBrowse.ToolTip = Tortabex.Wizards.Pong.ImagePath;
            imageBrowse.Click += (_, _) =>
            {
                // The file filter comes from DriverImageFilter; picking a file fills the box and
                // redraws, while cancelling changes nothing.
                var dlg = new OpenFileDialog
                {
                    Filter = Tortabex.Wizards.Pong.DriverImageFilter
                };
                if (dlg.ShowDialog(this) == true)
                {
                    _driverImageTb.Text = dlg.FileName;
                    RedrawPreview();
                }
            };
            // The browse button docks right and the box fills the rest.
            var imageRowCtl = new DockPanel();
            DockPanel.SetDock(imageBrowse, Dock.Right);
            imageRowCtl.Children.Add(imageBrowse);
            imageRowCtl.Children.Add(_driverImageTb);
            _driverImageRow = LabelledRow(Tortabex.Wizards.Fin.Image, imageRowCtl);
            _fadeGrid.Children.Add(_driverImageRow);

            // Numeric driver sliders redraw on every change.
            foreach (var s2 in new[] { _driverX, _driverY, _driverAngle, _driverReach })
                s2.ValueChanged += (_, _) => RedrawPreview();

            // Run once so the initial driver shows only its own rows.
            SyncDriverRows();
        }

        private static FrameworkElement LabelledRow(string label, UIElement control)
        {
            // A 44 px label column and a stretching control column, matching the driver combo row.
            var row = new Grid { Margin = new Thickness(0, 2, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new TextBlock
            {
                Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
            return row;
        }

        /// <summary>
        /// With nothing selected, DriverNames0 is assumed.
        /// </summary>
        private string CurrentDriver => _driverCb?.SelectedItem as string ?? Tortabex.Wizards.Pong.DriverNames0;

        private void SyncDriverRows()
        {
            Visibility V(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
            // Skipped until BuildDriverControls has created the rows.
            if (_driverXRow == null) return;
            string d = CurrentDriver;
            // X and Y share the position test; angle and reach each have their own engine
            // predicate.
            _driverXRow.Visibility = V(KineticGeneratorEngine.DriverUsesPosition(d));
            _driverYRow.Visibility = V(KineticGeneratorEngine.DriverUsesPosition(d));
            _driverAngleRow.Visibility = V(KineticGeneratorEngine.DriverUsesAngle(d));
            _driverReachRow.Visibility = V(KineticGeneratorEngine.DriverUsesReach(d));
            // Text and image rows are matched by driver name rather than by an engine predicate.
            _driverTextRow.Visibility = V(d == Tortabex.Wizards.Pong.Text);
            _driverImageRow.Visibility = V(d == Tortabex.Wizards.Fin.Image);
        }

        private void ApplyDriverToUi(KineticGeneratorOptions o)
        {
            // Nothing to apply before the driver controls exist.
            if (o == null || _driverCb == null) return;
            // An unknown driver name keeps the current selection.
            if (Array.IndexOf(KineticGeneratorEngine.DriverNames, o.Driver) >= 0)
                _driverCb.SelectedItem = o.Driver;
            // Clamped into each slider's range before assignment.
            _driverX.Value = Math.Clamp(o.DriverX, 0, 100);
            _driverY.Value = Math.Clamp(o.DriverY, 0, 100);
            _driverAngle.Value = Math.Clamp(o.DriverAngle, -180, 180);
            _driverReach.Value = Math.Clamp(o.DriverReach, 0, 100);
            _driverInvert.IsChecked = o.DriverInvert;
            // A blank variant phrase keeps the current one; an empty image path, unlike null,
            // clears the box.
            if (!string.IsNullOrWhiteSpace(o.DriverText)) _driverTextTb.Text = o.DriverText;
            if (o.DriverImage != null) _driverImageTb.Text = o.DriverImage;
            SyncDriverRows();
        }

        private void FillDriverOptions(KineticGeneratorOptions o)
        {
            // The reverse of ApplyDriverToUi; controls not yet built give the same defaults the
            // sliders start with.
            o.Driver = CurrentDriver;
            o.DriverX = _driverX?.Value ?? 50;
            o.DriverY = _driverY?.Value ?? 50;
            o.DriverAngle = _driverAngle?.Value ?? 0;
            o.DriverReach = _driverReach?.Value ?? 60;
            o.DriverInvert = _driverInvert?.IsChecked == true;
            // Blank text becomes Pong.Panel.
            o.DriverText = string.IsNullOrWhiteSpace(_driverTextTb?.Text) ? Tortabex.Wizards.Pong.Panel : _driverTextTb.Text;
            // Trimmed of whitespace and then of surrounding double quotes, so a path pasted in
            // quotes is stored bare.
            o.DriverImage = _driverImageTb?.Text?.Trim().Trim('"');
        }

        /// <summary>
        /// Indexed by OpeningIndex: 0 none, 1 fade, 2 sun, 3 both, the order SetOpening and the
        /// segmented control rely on.
        /// </summary>
        private static readonly string[] OpeningNames =
            new[] { "None", Tortabex.Wizards.Fin.ApplyOption, "Origin", Tortabex.Wizards.Fin.BothOption };
    }
}
