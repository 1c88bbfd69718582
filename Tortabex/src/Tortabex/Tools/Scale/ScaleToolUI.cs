/*
 * A modeless WPF window collects scale factors, an origin choice, a conversion switch and a list
 * of picked elements, and hands all real work back to its owner through three callbacks. Every
 * slider, switch and combo change goes through RequestPreviewRefresh. That method restarts one
 * DispatcherTimer, so only the last change in a burst reaches RequestPreview. The owner calls
 * BuildOptions to read the controls as a ScaleOptions value, and ApplyPickedElements to replace
 * the selection. Window position is kept in static fields so that a new instance opens where the
 * previous one closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Tortabex.Pet.ToolSettings;
using Element = Autodesk.Revit.DB.Element;

namespace Tortabex.Tools.Scale
{
    /// <summary>
    /// Modeless control surface for the Scale tool.
    /// Every slider change pushes a lightweight preview request that the
    /// Main Window receives after a 320 ms debounce.
    /// Factors only reach the model on Apply.
    /// </summary>
    public class ScaleToolUI : Window
    {
        private TextBlock _selectionStatus;
        private CheckBox _lockSwitch;
        private Slider _sliderX, _sliderY, _sliderZ;
        private ComboBox _originCombo;
        private CheckBox _livePreviewSwitch;
        private TextBlock _previewStatus;
        private Border _factorsCard;
        private Button _applyBtn;
        /// <summary>
        /// Created on the first refresh request that passes every gate and null until then, which
        /// is why each use checks it for null.
        /// </summary>
        private DispatcherTimer _previewDebounce;
        /// <summary>
        /// Re-entrancy guard that is set while this class writes slider values itself, so the
        /// ValueChanged events those writes raise return early in OnFactorChanged.
        /// </summary>
        private bool _syncing;
        private CheckBox _convertSwitch;

        // Main Window registers these as closures so the modeless
        // window can prompt for a pick or forward preview/apply requests.
        public Action RequestSelect { get; set; }
        public Action RequestPreview { get; set; }
        public Action RequestApply { get; set; }

        public bool LivePreviewEnabled
        {
            // False before BuildUi creates the switch, and also when the switch is unchecked or
            // indeterminate.
            get { return _livePreviewSwitch?.IsChecked == true; }
        }

        /// <summary>
        /// Static, so these are shared by every instance in the process. OnClosed writes them and
        /// the constructor reads them, and both stay null until the first window closes.
        /// </summary>
        private static double? s_lastLeft;
        private static double? s_lastTop;

        // Elements the user picked from the viewport.
        private readonly List<Element> _selected = new List<Element>();
        // Public read-only view consumed by the Main Window for live preview
        // and apply.
        public IList<Element> SelectedElements { get { return _selected; } }

        public ScaleToolUI()
        {
            Title = RP.S("Tools.Scale.Title");
            Width = 470;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = PixyStyles.BackgroundBrush;

            // Restore last position when the window is recreated after a re-pick.
            if (s_lastLeft.HasValue && s_lastTop.HasValue)
            {
                // Manual placement makes WPF use the Left and Top assigned next instead of
                // positioning the window itself.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = s_lastLeft.Value;
                Top = s_lastTop.Value;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // BuildUi must run first: UpdateSelectionStatus returns early while the status text
            // block is null, and AttachPetSettings binds the controls that BuildUi creates.
            BuildUi();
            UpdateSelectionStatus();

            AttachPetSettings();
        }

        private void AttachPetSettings()
        {
            // The extra lambda for Y and Z is true only while the lock switch is missing or
            // unchecked, which is when those axes can differ from X. The blocker returns null to
            // allow generation and otherwise gives a reason, checking an empty selection before
            // identity factors. Run simulates an apply-button click so generation takes the same
            // RequestApply path. Busy reads the button's disabled state, which SetBusy controls.
            PixyToolSettings.Attach(this, RP.S("ToolSettings.Tool.Scale"), b => b
                .Check("Tools.Scale.OneFactorLocked", _lockSwitch)
                .Slider("Tools.Scale.XFactor", _sliderX)
                .Slider("Tools.Scale.YFactor", _sliderY, () => _lockSwitch == null || !_lockSwitch.IsChecked.GetValueOrDefault())
                .Slider("Tools.Scale.ZFactor", _sliderZ, () => _lockSwitch == null || !_lockSwitch.IsChecked.GetValueOrDefault())
                .Combo("Tools.Scale.LocationPoint", _originCombo)
                .Check("Tools.Scale.DirectShape.Switch", _convertSwitch)
                .Check("Common.Preview", _livePreviewSwitch)
                .Context(() => _selectionStatus?.Text + RP.S("ToolSettings.BoundToolContext") + (_lockSwitch?.IsChecked == true ? RP.S("ToolSettings.OneFactorLockedContext") : RP.S("ToolSettings.IndependentFactorsContext")) + RP.S("ToolSettings.TransformPreviewHelpContext"))
                .Generate(RP.S("Tools.Scale.Generate"),
                    blocker: () => _selected.Count == 0 ? RP.S("Tools.Scale.NoElementsSelected") : BuildOptions().IsIdentity ? RP.S("Tools.Scale.IdentityFactors") : null,
                    run: () => _applyBtn?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)),
                    busy: () => _applyBtn != null && !_applyBtn.IsEnabled,
                    outcome: () => _previewStatus?.Text));
        }

        private void BuildUi()
        {
            var root = new StackPanel { Margin = new Thickness(12) };

            var pickBtn = PixyStyles.CreateStyledButton(RP.S("Tools.Scale.SelectElements"), false, 38, 14);
            // Only forwards the request; the picked elements come back later through
            // ApplyPickedElements.
            pickBtn.Click += delegate { if (RequestSelect != null) RequestSelect(); };

            _selectionStatus = new TextBlock();

            Border pickHeader;
            root.Children.Add(PixyToolHeader.Create(PixyToolHeader.Pick(pickBtn, _selectionStatus), out pickHeader, new Thickness(0, 0, 0, 10), RP.S("Tools.Scale.Subtitle")));

            // ---------------- Card: Scale Factors ----------------
            _factorsCard = PixyStyles.CreateCard();
            _factorsCard.Margin = new Thickness(0, 0, 0, 8);
            _factorsCard.Padding = new Thickness(10);

            var cardStack = new StackPanel();

            // Section header INSIDE the card with the One Factor Locked switch
            // aligned to the right of the same row.
            var sectionHeader = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            sectionHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            sectionHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var factorHeader = PixyStyles.CreateCardHeader(RP.S("Tools.Scale.ScaleFactors"), 12);
            factorHeader.Margin = new Thickness(0);
            factorHeader.VerticalAlignment = VerticalAlignment.Center;
            sectionHeader.Children.Add(factorHeader);

            // The lock starts on, so all three axes start moving together. The Checked handler is
            // attached after this initializer, so the initial state raises nothing.
            _lockSwitch = new CheckBox
            {
                Content = RP.S("Tools.Scale.OneFactorLocked"),
                IsChecked = true,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = RP.S("Tools.Scale.OneFactorLockedTooltip")
            };
            PixyStyles.StyleToggleSwitch(_lockSwitch);
            Grid.SetColumn(_lockSwitch, 1);
            sectionHeader.Children.Add(_lockSwitch);
            cardStack.Children.Add(sectionHeader);

            // Stacked uniform sliders
            cardStack.Children.Add(PixyStyles.CreateInlineSlider(RP.S("Tools.Scale.XFactor"), out _sliderX, 0.1, 5.0, 1.0, 0.05, "×"));
            cardStack.Children.Add(PixyStyles.CreateInlineSlider(RP.S("Tools.Scale.YFactor"), out _sliderY, 0.1, 5.0, 1.0, 0.05, "×"));
            cardStack.Children.Add(PixyStyles.CreateInlineSlider(RP.S("Tools.Scale.ZFactor"), out _sliderZ, 0.1, 5.0, 1.0, 0.05, "×"));

            // Each slider passes itself as the source, so the lock logic knows which value to copy
            // to the other two.
            _sliderX.ValueChanged += delegate { OnFactorChanged(_sliderX); };
            _sliderY.ValueChanged += delegate { OnFactorChanged(_sliderY); };
            _sliderZ.ValueChanged += delegate { OnFactorChanged(_sliderZ); };

            // SyncToX sets the guard, so the mirrored writes skip OnFactorChanged. Glow and
            // preview therefore have to be refreshed here, and X always wins when the lock is
            // turned on.
            _lockSwitch.Checked += delegate
            {
                SyncToX();
                UpdateCardGlow();
                RequestPreviewRefresh();
            };
            // Unlocking leaves the current values as they are, so the glow cannot change and only
            // the preview is refreshed.
            _lockSwitch.Unchecked += delegate { RequestPreviewRefresh(); };

            cardStack.Children.Add(SwitchRow(RP.S("Tools.Scale.DirectShape.Switch"), out _convertSwitch, true, RP.S("Tools.Scale.DirectShape.Tooltip")));
            // The status wording depends on this switch when some elements need conversion, so
            // both transitions rebuild the status text.
            _convertSwitch.Checked += delegate { UpdateSelectionStatus(); RequestPreviewRefresh(); };
            _convertSwitch.Unchecked += delegate { UpdateSelectionStatus(); RequestPreviewRefresh(); };

            _factorsCard.Child = cardStack;

            // ---------------- Row: Card + Origin (side by side) ----------------
            var factorsRow = new Grid
            {
                Margin = new Thickness(0, 0, 0, 0)
            };
            // Three-to-two split with an 8 px gap column; the factors card goes in column 0 and
            // the origin card in column 2.
            factorsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            factorsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            factorsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

            root.Children.Add(factorsRow);

            // Left column - factors card
            Grid.SetColumn(_factorsCard, 0);
            factorsRow.Children.Add(_factorsCard);

            // ---------------- Card: Origin ----------------
            var originCard = PixyStyles.CreateCard();
            originCard.Margin = new Thickness(0, 0, 0, 8);
            originCard.Padding = new Thickness(10);

            var originStack = new StackPanel();
            var originHeader = PixyStyles.CreateCardHeader(RP.S("Tools.Scale.ScaleFromPoint"), 12);
            originHeader.Margin = new Thickness(0, 0, 0, 6);
            originStack.Children.Add(originHeader);

            _originCombo = new ComboBox { Height = 30, FontSize = 12 };
            PixyStyles.StyleComboBoxModern(_originCombo, 32);
            // BuildOptions casts SelectedIndex directly to ScaleOrigin, so the order of these
            // three items is the mapping to the enum.
            _originCombo.Items.Add(RP.S("Tools.Scale.ElementCentroid"));
            _originCombo.Items.Add(RP.S("Tools.Scale.ElementBoundingBoxCenter"));
            _originCombo.Items.Add(RP.S("Tools.Scale.SharedSelectionBoundingBoxCenter"));
            _originCombo.SelectedIndex = 0;
            _originCombo.SelectionChanged += delegate { RequestPreviewRefresh(); };
            _originCombo.ToolTip = RP.S("Tools.Scale.ScaleFromPointTooltip");
            originStack.Children.Add(_originCombo);

            originCard.Child = originStack;
            Grid.SetColumn(originCard, 2);
            factorsRow.Children.Add(originCard);

            // ---------------- Live preview row ----------------
            var previewRow = PixyStyles.CreateLivePreviewRow(out _livePreviewSwitch, out _previewStatus, RP.S("Tools.Scale.LivePreviewSelectedElements"));
            previewRow.Margin = new Thickness(2, 0, 2, 8);
            _livePreviewSwitch.Checked += delegate { RequestPreviewRefresh(); };
            // Turning preview off cancels any pending tick and clears the status. It then calls
            // RequestPreview directly, because RequestPreviewRefresh would now return early with
            // LivePreviewEnabled false, and the owner still needs to react to the disabled state.
            _livePreviewSwitch.Unchecked += delegate
            {
                if (_previewDebounce != null) _previewDebounce.Stop();
                SetPreviewStatus(string.Empty);
                if (RequestPreview != null) RequestPreview();
            };

            root.Children.Add(previewRow);

            _applyBtn = PixyStyles.CreateStyledButton(RP.S("Tools.Scale.CreateBakedElements"), false, 38, 14);
            _applyBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            // Apply only forwards to the owner, which reports progress back through SetBusy and
            // SetPreviewStatus.
            _applyBtn.Click += delegate { if (RequestApply != null) RequestApply(); };
            root.Children.Add(_applyBtn);

            // Root border with backdrop
            Content = new Border
            {
                Background = PixyStyles.BackgroundBrush,
                Padding = new Thickness(2),
                Child = root
            };

            PixyWindowChrome.Apply(this, RP.S("Tools.Scale.Title"));

            // With every slider at its starting 1.0 the options are identity, so the card starts
            // without the glow.
            UpdateCardGlow();
        }

        // ---------- Helpers ----------

        private static Grid SwitchRow(string label, out CheckBox toggle, bool initial, string tooltip = null)
        {
            // Label in a star column and toggle right-aligned in an auto column, with the same
            // tooltip on both; the toggle is returned through the out parameter so the caller can
            // wire its events.
            var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = PixyStyles.TextPrimaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                ToolTip = tooltip
            });

            toggle = new CheckBox
            {
                IsChecked = initial,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tooltip
            };
            PixyStyles.StyleToggleSwitch(toggle);
            Grid.SetColumn(toggle, 1);
            row.Children.Add(toggle);
            return row;
        }

        private void OnFactorChanged(Slider source)
        {
            // Skips the ValueChanged events caused by the mirroring below, which would otherwise
            // re-enter this method for each copied slider.
            if (_syncing) return;

            // Example: with the lock on, moving Y to 2.0 sets X and Z to 2.0. Their own events
            // return at the guard, and this call then updates the glow and issues one preview
            // request.
            if (_lockSwitch != null && _lockSwitch.IsChecked.GetValueOrDefault())
            {
                _syncing = true;
                try
                {
                    var v = source.Value;
                    if (!ReferenceEquals(source, _sliderX)) _sliderX.Value = v;
                    if (!ReferenceEquals(source, _sliderY)) _sliderY.Value = v;
                    if (!ReferenceEquals(source, _sliderZ)) _sliderZ.Value = v;
                }
                finally
                {
                    // Clearing the guard in finally keeps the sliders responsive even if a setter
                    // throws.
                    _syncing = false;
                }
            }

            // Runs for unlocked changes as well, so independent axis edits also update the glow
            // and the preview.
            UpdateCardGlow();
            RequestPreviewRefresh();
        }

        private void SyncToX()
        {
            // Returns before BuildUi has created the sliders; only X is checked because all three
            // are created together.
            if (_sliderX == null) return;
            _syncing = true;
            try
            {
                _sliderY.Value = _sliderX.Value;
                _sliderZ.Value = _sliderX.Value;
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>Sets or clears the orange active glow on the factors card
        /// based on whether at least one axis differs from 1.</summary>
        private void UpdateCardGlow()
        {
            PixyStyles.SetCardActive(_factorsCard, !BuildOptions().IsIdentity);
        }

        // ---------- Public accessors used by the Main Window ----------

        public ScaleOptions BuildOptions()
        {
            // A missing slider counts as 1.0, so before BuildUi the factors form an identity
            // scale.
            var options = new ScaleOptions
            {
                FactorX = _sliderX != null ? _sliderX.Value : 1.0,
                FactorY = _sliderY != null ? _sliderY.Value : 1.0,
                FactorZ = _sliderZ != null ? _sliderZ.Value : 1.0
            };
            // SelectedIndex is -1 when nothing is selected; Max clamps that to 0, the first origin
            // item.
            options.Origin = (ScaleOrigin)System.Math.Max(0, _originCombo != null ? _originCombo.SelectedIndex : 0);
            // True when the switch is missing, checked or indeterminate; only an explicit false
            // turns conversion off.
            options.ConvertToDirectShape = _convertSwitch == null || _convertSwitch.IsChecked != false;
            return options;
        }

        public void ApplyPickedElements(IList<Element> picked)
        {
            // Replaces the selection rather than merging it. A null argument leaves it empty, and
            // the same list instance is exposed through SelectedElements.
            _selected.Clear();

            if (picked != null)
                _selected.AddRange(picked);

            UpdateSelectionStatus();
            RequestPreviewRefresh();
        }

        private void UpdateSelectionStatus()
        {
            if (_selectionStatus == null) return;

            if (_selected.Count == 0)
            {
                _selectionStatus.Text = RP.S("Tools.Scale.NothingSelected");
                return;
            }

            // requiresConversion is counted only among elements that CanScale accepts, so it never
            // exceeds supported.
            int supported = 0;
            int requiresConversion = 0;
            foreach (var e in _selected)
            {
                if (!ScaleEngine.CanScale(e)) continue;
                supported++;
                if (ScaleEngine.RequiresConversion(e)) requiresConversion++;
            }

            // Example: 5 selected, 4 supported and 1 needing conversion with the switch off
            // produces the unsupported message with 5 and 1; with the switch on it produces the
            // convert message followed by the tracking note.
            if (supported == 0)
            {
                _selectionStatus.Text = RP.F("Tools.Scale.ElementsSelected.0", _selected.Count);
            }
            else if (requiresConversion == 0)
            {
                _selectionStatus.Text = RP.F("Count.Count.Elements.Selected", _selected.Count, RP.S("Common.CountElementRecognized.One"), RP.S("Common.CountElementRecognized.Other"));
            }
            else if (_convertSwitch?.IsChecked == false)
            {
                _selectionStatus.Text = RP.F("Tools.Scale.UnsupportedSelectedRecognized", _selected.Count, requiresConversion);
            }
            else
            {
                _selectionStatus.Text = RP.F("Tools.Scale.ElementsSelectedRecognizedConvert", _selected.Count, requiresConversion) + RP.S("Tools.Scale.ConvertedWillTrack");
            }
        }

        public void SetBusy(bool busy)
        {
            // The Generate binding treats a disabled apply button as busy, so this also drives
            // that busy state.
            if (_applyBtn != null) _applyBtn.IsEnabled = !busy;
        }

        public void SetPreviewStatus(string text)
        {
            if (_previewStatus == null) return;
            // The owner may report status from another thread. Invoke marshals the update
            // synchronously to the UI thread, and null text becomes empty.
            if (Dispatcher.CheckAccess())
                _previewStatus.Text = text ?? string.Empty;
            else
                Dispatcher.Invoke(() => _previewStatus.Text = text ?? string.Empty);
        }

        private void RequestPreviewRefresh()
        {
            // Three gates come first: no owner callback, preview switched off, or nothing
            // selected. In each case no timer is started.
            if (RequestPreview == null)
                return;

            if (!LivePreviewEnabled)
                return;

            if (_selected.Count == 0)
                return;

            if (_previewDebounce == null)
            {
                _previewDebounce = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(320)
                };
                // Stopping inside Tick makes the timer fire once per restart instead of every 320
                // ms.
                _previewDebounce.Tick += delegate
                {
                    _previewDebounce.Stop();
                    if (RequestPreview != null) RequestPreview();
                };
            }

            // Restarting on each call means slider moves at 0, 100 and 200 ms produce a single
            // RequestPreview at about 520 ms.
            _previewDebounce.Stop();
            _previewDebounce.Start();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Saves the position for the next instance the constructor builds.
            s_lastLeft = Left;
            s_lastTop = Top;

            // Stopping the timer keeps a pending tick from calling RequestPreview after the window
            // has closed.
            if (_previewDebounce != null)
                _previewDebounce.Stop();

            base.OnClosed(e);
        }
    }
}
