using System;
using System.Windows;
using System.Windows.Controls;
using PetCompanion.Wpf;

namespace Tortabex
{
    /// <summary>
    /// Main window for the pattern generation UI.
    /// </summary>
    /// <remarks>
    /// Manages all UI events and control states, providing:
    /// - Dynamic pattern selection and preview
    /// - Interactive previews
    /// - Adaptive parameter sliders
    /// - Properties configuration
    /// - Material selection for pattern element geometry
    /// </remarks>
    public partial class PatternUI : Window
    {
        // The classic pattern types as the generator names them.
        private static string Rectangle => PatternTypeNames.RECTANGULAR;
        private static string Circle => PatternTypeNames.CIRCULAR;
        private static string Hexagonal => PatternTypeNames.HEXAGONAL;
        private static string Triangle => PatternTypeNames.TRIANGULARSTRAIGHT;
        private static string Voronoi => PatternTypeNames.VORONOI;
        private static string Parallelogram => PatternTypeNames.PARALLELOGRAM;
        private static string RoundedRhombus => PatternTypeNames.ROUNDEDRHOMBUS;
        private static string StarBurst => PatternTypeNames.STARBURST;
        private static string FilletRectangle => PatternTypeNames.RECTANGULARFILLET;

        // The fade origins of the fade combo (opaque tokens, each its own name).
        private const string General = nameof(General);
        private const string BottomToTop = nameof(BottomToTop);
        private const string LeftRight = nameof(LeftRight);
        private const string BottomCorner = nameof(BottomCorner);
        private const string LateralSides = nameof(LateralSides);
        private const string Diagonal = nameof(Diagonal);

        // Card captions of the option rows (opaque tokens, each its own name).
        private static string OptionScale => nameof(OptionScale);
        private static string OptionScaleIntSeed => nameof(OptionScaleIntSeed);
        private static string OptionSpacingInt => nameof(OptionSpacingInt);
        private static string OptionArcSeed => nameof(OptionArcSeed);
        private static string OptionDefaultAngle => nameof(OptionDefaultAngle);
        private static string OptionThickness => nameof(OptionThickness);
        private static string OptionThicknessRange => nameof(OptionThicknessRange);

        /// <summary>
        /// Collects all input card state into a single PatternOptions record for generation.
        /// </summary>
        /// <returns>A PatternOptions instance populated from the current UI control values.</returns>
        private PatternOptions GetOptions()
        {
            // Determine pattern type
            string patternType = (_patternTypeCb.SelectedItem as ComboBoxItem)?.Content?.ToString()
                                  ?? Hexagonal;
            
            // Parse scale
            double scale = 2.5;
            int seed = 42;
            
            // For Voronoi the scale box holds an integer seed, and the same number is stored as
            // both Scale and Seed. For other patterns Seed keeps 42 and only the box value is used
            // as Scale.
            if (patternType == Voronoi)
            {
                // For Voronoi: parse as integer seed (or generate random)
                if (!int.TryParse(_scaleTextbox.Text, out seed))
                {
                    // A non-integer entry such as "2.5" fails to parse here, so each call draws a
                    // new random seed in [1, 9998] and output is not repeatable until a whole
                    // number is typed.
                    seed = new Random().Next(1, 9999);
                }
                // Scale carries the seed value (1..9999 when parsed in range), which is far
                // outside the 0.1..5 range other patterns use.
                scale = seed;
            }
            else
            {
                // For other patterns: parse as double scale
                if (!double.TryParse(_scaleTextbox.Text, out scale))
                {
                    // The fallback 1.0 differs from the slider default of 2.5, so unparsable text
                    // yields a smaller pattern than a fresh selection does. Typed values are not
                    // clamped here, so 0 or a negative number reaches PatternOptions unchanged.
                    scale = 1.0;
                }
            }

            // Parse Rotation/Spacing based on pattern type
            double rotation    = 0;
            // The spacing box means different things per pattern: an integer spacing for Voronoi
            // and a rotation angle for every other pattern. Only the matching field is filled; the
            // other keeps 1.0 or 0.
            double voronoiSpacing = 1.0; // Default for Voronoi
            if (patternType == Voronoi)
            {
                // A decimal entry such as "25.5" fails int parsing and falls back to 25, not to
                // 25.
                if (!int.TryParse(_spacingTextbox.Text, out int spacingVal))
                    spacingVal = 25; // default
                voronoiSpacing = spacingVal;
            }
            else
            {
                // Text that does not parse leaves rotation at 0.0, so an empty box means no
                // rotation.
                if (!double.TryParse(_spacingTextbox.Text, out rotation))
                    rotation = 0.0;
            }

            // Parse Thickness
            if (!double.TryParse(_thicknessTextbox.Text, out double thickness))
                thickness = 20.0;

            // Outer Border Inset is fixed; it is no longer exposed in the UI.
            double margin = 5.0;

            // Thickness is read in millimetres and stored in feet: 1 mm is 0.00328083989501312 ft,
            // so the default 20 gives about 0.0656 ft. Margin, scale and spacing are passed
            // through unconverted.
            var opts = new PatternOptions
            {
                PatternType    = patternType,
                Scale          = scale,
                Spacing        = voronoiSpacing,
                RotationAngle  = rotation,
                WallThickness  = thickness * 0.00328083989501312, // Convert UI thickness to feet
                Margin         = margin,
                EnableFading   = _fadeToggle.IsChecked ?? false,
                FadeRadius     = _fadeIntensitySlider.Value,
                Element        = SelectedElement,
                WallId         = SelectedElement?.Id?.ToString(),
                // Null-guard so GetOptions still works when the checkbox is unavailable.
                PreferFamily   = _preferFamily?.IsChecked ?? false,
                CreateHoles    = _createHolesCheckbox.IsChecked ?? false,
                RandomizePattern = _randomizeArrangementCheckbox.IsChecked ?? false,
                RandomizationStrength = _randomizeArrangementSlider.Value,
                RandomizeThickness = _randomizeThicknessCheckbox.IsChecked ?? false,
                ThicknessRandomizationStrength = _randomizeThicknessSlider.Value,
                Seed           = seed, // Use parsed seed or random seed
                MaterialId     = _selectedMaterialId
            };
            // The fade origin is resolved after the initializer because FadeOriginX/Y depend on
            // the combo text. Text with no matching case, or no selected item, falls to the
            // default (0.5, 0.5).
            string face = (_fadeOriginCb.SelectedItem as ComboBoxItem)?.Content?.ToString()
                         ?? General;

            // Get fade angle from textbox
            double fadeAngle = 0.0;
            // The fade-angle box may be null here; angle then stays 0.0, and unparsable text also
            // gives 0.0.
            if (_fadeAngleTextbox != null)
            {
                if (double.TryParse(_fadeAngleTextbox.Text, out double angleValue))
                {
                    fadeAngle = angleValue;
                }
            }
            opts.FadeAngle = fadeAngle;
            opts.FadeReverse = _fadeReverseCheckbox?.IsChecked ?? false;
            
            // The -1 coordinates used by LateralSides and Diagonal are not positions inside [0,
            // 1]. Those are the two origins for which UpdateFadeAngleVisibility enables the angle
            // box.
            switch (face)
            {
                case General:
                    opts.FadeOriginX = 0.0;
                    opts.FadeOriginY = 0.0;
                    break;
                case BottomToTop:
                    opts.FadeOriginX = 1.0;
                    opts.FadeOriginY = 0.0;
                    break;
                case LeftRight:
                    opts.FadeOriginX = 0.5;
                    opts.FadeOriginY = 0.0;
                    break;
                case BottomCorner:
                    opts.FadeOriginX = 1.0;
                    opts.FadeOriginY = 0.5;
                    break;
                case LateralSides:
                    opts.FadeOriginX = -1;
                    opts.FadeOriginY = 0.5;
                    break;
                case Diagonal:
                    opts.FadeOriginX = -1;
                    opts.FadeOriginY = -1;
                    break;
                default:
                    opts.FadeOriginX = 0.5;
                    opts.FadeOriginY = 0.5;
                    break;
            }

            // These fill the Lab, open-area and soft-edge/arch fields on the same instance after
            // the base fields are set, so they can read or override anything assigned above.
            FillLabOptions(opts);
            FillOpenAreaOptions(opts);
            FillSoftEdgeAndArchOptions(opts);
            return opts;
        }

        /// <summary>
        /// Toggles visibility of the pattern-specific card rows based on the currently selected pattern.
        /// </summary>
        /// <remarks>Updates the visibility of the Voronoi and Lab parameter rows, and
        /// reconfigures the scale/spacing labels for Voronoi's integer-seed semantics.</remarks>
        private void UpdateVoronoiUI(object sender, SelectionChangedEventArgs e)
        {
            // Any caller passing a null sender, as opposed to a user selection event, keeps the
            // current slider and spacing values. Only a user choice reseeds them.
            var cb = _patternTypeCb?.SelectedItem as ComboBoxItem;

            if (cb?.Content?.ToString() == Voronoi)
            {
                // Voronoi: Scale/Spacing use integer seed/k semantics. The companion
                // point-density row is shown for direct input.
                _scaleLabel.Content = OptionScaleIntSeed;
                _spacingLabel.Content = OptionSpacingInt;
                // The slider range is changed before its value is set. WPF coerces Value into
                // Minimum..Maximum, so a value of 2.5 becomes 1 when the range switches to
                // 1..9999.
                _scaleSlider.Minimum = 1; _scaleSlider.Maximum = 9999;
                var voronoiSeedCountLabel = this.FindName("VoronoiSeedCountLabel") as Label;
                var voronoiSeedCountGroup = this.FindName("VoronoiSeedCountGroup") as Grid;
                if (_voronoiSeedCountSlider != null && _voronoiSeedCountTextbox != null)
                {
                    if (voronoiSeedCountLabel != null) voronoiSeedCountLabel.Visibility = Visibility.Visible;
                    if (voronoiSeedCountGroup != null) voronoiSeedCountGroup.Visibility = Visibility.Visible;
                }
                if (sender != null)  // only on user selection
                {
                    // Setting the slider fires UpdateScaleTextbox, which writes the integer seed
                    // into the scale box that GetOptions later parses.
                    _scaleSlider.Value   = new Random().Next(1, 9999);
                    _spacingTextbox.Text = "25";
                }
            }
            else
            {
                _scaleLabel.Content = OptionScale;
                _spacingLabel.Content = OptionArcSeed;
                // Going back from Voronoi coerces a seed such as 4000 down to 5. The reset to 2.5
                // below happens only for user selections.
                _scaleSlider.Minimum = 0.1; _scaleSlider.Maximum = 5;
                var voronoiSeedCountLabel = this.FindName("VoronoiSeedCountLabel") as Label;
                var voronoiSeedCountGroup = this.FindName("VoronoiSeedCountGroup") as Grid;
                if (_voronoiSeedCountSlider != null && _voronoiSeedCountTextbox != null)
                {
                    if (voronoiSeedCountLabel != null) voronoiSeedCountLabel.Visibility = Visibility.Collapsed;
                    if (voronoiSeedCountGroup != null) voronoiSeedCountGroup.Visibility = Visibility.Collapsed;
                }
                if (sender != null)  // only on user selection
                {
                    _scaleSlider.Value   = 2.5;
                    _spacingTextbox.Text = "0.0";
                }
            }

            // ---------- Lab section ----------
            var selectedPattern = cb?.Content?.ToString();
            // seedDefaults follows the same rule as the resets above: Lab defaults are applied
            // only when the change came from the user.
            ApplyLabVisibility(cb?.Content?.ToString(), newSelection: sender != null);

            UpdatePatternPreview(selectedPattern);
        }

        /// <summary>
        /// Routes the preview redraw through <see cref="PixyTheme.DarkenDrawing"/>
        /// so every preview presentation (in-window, popup, and external targets)
        /// uses the same darkening.
        /// </summary>
        private void UpdatePatternPreview(string patternType)
        {
            // Darkening runs after the core draw so it covers everything drawn, including the
            // decorations. It also runs when the core returns early for an unknown pattern.
            UpdatePatternPreviewCore(patternType);
            PixyTheme.DarkenDrawing(_patternPreview);
        }

        /// <summary>
        /// Pattern-specific preview dispatch. All presentations (in-window,
        /// popup, and external targets) go through <see cref="UpdatePatternPreview"/>,
        /// which applies the shared <see cref="PixyTheme.DarkenDrawing"/>
        /// darkening uniformly.
        /// </summary>
        private void UpdatePatternPreviewCore(string patternType)
        {
            // The refresh request and row update run before the null check, so they still happen
            // when no preview canvas exists.
            RequestPreviewRefresh();
            UpdateSoftEdgeAndArchRows();
            if (_patternPreview == null)
                return;

            try
            {
                // The canvas is cleared first, so an unknown pattern type or an exception partway
                // through leaves it empty or partly drawn.
                _patternPreview.Children.Clear();

                switch (patternType)
                {
                    case var _ when patternType == Rectangle:
                        DrawRectanglePatternPreview();
                        break;
                    case var _ when patternType == Circle:
                        DrawCirclePatternPreview();
                        break;
                    case var _ when patternType == Hexagonal:
                        DrawHexagonalPatternPreview();
                        break;
                    case var _ when patternType == Triangle:
                        DrawTrianglePatternPreview();
                        break;
                    case var _ when patternType == Voronoi:
                        DrawVoronoiPatternPreview();
                        break;
                    case var _ when patternType == Parallelogram:
                        DrawParallelogramPatternPreview();
                        break;
                    case var _ when patternType == RoundedRhombus:
                        DrawRoundedRhombusPatternPreview();
                        break;
                    case var _ when patternType == StarBurst:
                        DrawStarBurstPatternPreview();
                        break;
                    case var _ when patternType == FilletRectangle:
                        DrawFilletRectanglePatternPreview();
                        break;
                    default:
                        if (IsLabType(patternType))
                            DrawLabPreview(patternType);
                        else
                            return;
                        break;
                }

                // Soft Edge fade outlines and Arch header curve render on top of
                // every pattern preview.
                DecorateSoftEdgesPreview(patternType);
                // Decorations are drawn last so they sit above the pattern shapes in z-order. An
                // unknown non-Lab type returns before this point and gets no decoration.
                DecorateCagePreview(patternType);
            }
            catch (Exception)
            {
                // Silently handle preview errors to prevent UI crashes
                // The preview is for visualization only
            }
        }

        /// <summary>
        /// Pushes stored settings into the controls. Setting values can fire the controls' change
        /// handlers, and each of those may redraw the preview.
        /// </summary>
        public void ApplyPreviewSettings(PatternPreviewSettings settings, string patternType = null)
        {
            if (settings == null)
                return;

            if (_scaleSlider != null)
            {
                // Pass Voronoi explicitly to restore a seed; with the default null, the value is
                // clamped to the 0.1..5 scale range. The range is set before Value so the new
                // value is not coerced into the old range.
                if (patternType == Voronoi)
                {
                    _scaleSlider.Minimum = 1;
                    _scaleSlider.Maximum = 9999;
                    _scaleSlider.Value = Math.Max(1, Math.Min(9999, settings.VoronoiRandomSeed));
                }
                else
                {
                    _scaleSlider.Minimum = 0.1;
                    _scaleSlider.Maximum = 5;
                    _scaleSlider.Value = Math.Max(0.1, Math.Min(5, settings.Scale));
                }
            }

            if (_spacingTextbox != null)
            {
                // Rotation is written into the spacing box, so the Voronoi spacing is not restored
                // through this path.
                _spacingTextbox.Text = settings.RotationAngle.ToString("F1");
            }

            if (_fadeToggle != null)
                _fadeToggle.IsChecked = settings.FadeEnabled;

            if (_createHolesCheckbox != null)
                _createHolesCheckbox.IsChecked = settings.HolesEnabled;

            // Holes and solids are set as opposites. Their change handlers also keep the two in
            // that state.
            if (_createSolidsCheckbox != null)
                _createSolidsCheckbox.IsChecked = !settings.HolesEnabled;

            if (_fadeIntensitySlider != null)
                _fadeIntensitySlider.Value = Math.Max(_fadeIntensitySlider.Minimum, Math.Min(_fadeIntensitySlider.Maximum, settings.FadeIntensity));

            if (_fadeAngleTextbox != null)
                _fadeAngleTextbox.Text = settings.FadeAngle.ToString("F1");

            if (_fadeReverseCheckbox != null)
                _fadeReverseCheckbox.IsChecked = settings.ReverseFade;

            if (_randomizeArrangementCheckbox != null)
                _randomizeArrangementCheckbox.IsChecked = settings.RandomizeArrangement;

            if (_randomizeArrangementSlider != null)
                _randomizeArrangementSlider.Value = Math.Max(_randomizeArrangementSlider.Minimum, Math.Min(_randomizeArrangementSlider.Maximum, settings.RandomizationStrength * 100.0));

            if (_voronoiSeedCountSlider != null)
                _voronoiSeedCountSlider.Value = Math.Max(_voronoiSeedCountSlider.Minimum, Math.Min(_voronoiSeedCountSlider.Maximum, settings.VoronoiSeedCount));

            if (_voronoiSeedCountTextbox != null)
                _voronoiSeedCountTextbox.Text = settings.VoronoiSeedCount.ToString();

            if (_fadeOriginCb != null && !string.IsNullOrEmpty(settings.FadeDirection))
            {
                foreach (var item in _fadeOriginCb.Items)
                {
                    if (item is ComboBoxItem comboBoxItem && comboBoxItem.Content?.ToString() == settings.FadeDirection)
                    {
                        _fadeOriginCb.SelectedItem = item;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Renders the current preview content into a specific target canvas by
        /// temporarily swapping <see cref="_patternPreview"/>. Lets the popup and
        /// program tab user interface reuse the same renderer as the in-window preview
        /// without duplicating the draw logic.
        /// </summary>
        public void RenderPreviewToExternalCanvas(Canvas targetCanvas, string patternType)
        {
            if (targetCanvas == null)
                return;

            Canvas previousCanvas = _patternPreview;
            try
            {
                // The swap means every draw routine renders into the target canvas. The finally
                // block restores the original canvas even if drawing throws; this relies on the
                // method not being re-entered.
                _patternPreview = targetCanvas;
                // A canvas that is still Auto-sized has NaN width. NaN <= 0 is false, so only an
                // explicit zero or negative size gets replaced by 120.
                if (targetCanvas.Width <= 0)
                    targetCanvas.Width = 120;

                if (targetCanvas.Height <= 0)
                    targetCanvas.Height = 120;

                UpdatePatternPreview(patternType);
            }
            finally
            {
                _patternPreview = previousCanvas;
            }
        }

        /// <summary>
        /// Updates the textbox value in response to the scale slider moving, formatting integer values for Voronoi mode.
        /// </summary>
        private void UpdateScaleTextbox(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_scaleTextbox == null) return;
            
            var selectedCombo = _patternTypeCb?.SelectedItem as ComboBoxItem;
            string patternType = selectedCombo?.Content?.ToString();
            bool isVoronoi = (patternType == Voronoi);
            
            // Update textbox with current slider value
            _scaleTextbox.Text = isVoronoi 
                ? ((int)_scaleSlider.Value).ToString()
                : _scaleSlider.Value.ToString("F1");
        }

        /// <summary>
        /// Pushes textbox input back onto the scale slider when it lies within the valid range.
        /// </summary>
        private void UpdateScaleSlider(object sender, TextChangedEventArgs e)
        {
            // Update slider when textbox changes manually
            if (_scaleSlider == null || _scaleTextbox == null)
                return;
                
            var selectedCombo = _patternTypeCb?.SelectedItem as ComboBoxItem;
            string patternType = selectedCombo?.Content?.ToString();
            bool isVoronoi = (patternType == Voronoi);
            
            if (isVoronoi)
            {
                // For Voronoi: validate integer between 1 and 9999
                if (int.TryParse(_scaleTextbox.Text, out int seedValue))
                {
                    // Out-of-range or unparsable text is left in the box without moving the
                    // slider. GetOptions still parses the raw text, so an entry like 20000 is used
                    // as the seed.
                    if (seedValue >= 1 && seedValue <= 9999)
                    {
                        _scaleSlider.Value = seedValue;
                    }
                }
            }
            else
            {
                // For other patterns: validate decimal between 0.1 and 5
                if (double.TryParse(_scaleTextbox.Text, out double value))
                {
                    if (value >= 0.1 && value <= 5)
                    {
                        _scaleSlider.Value = value;
                    }
                }
            }
        }

        /// <summary>
        /// Toggles the fade-angle textbox's enabled state depending on whether the directional fade origin requires an angle input.
        /// </summary>
        private void UpdateFadeAngleVisibility()
        {
            if (_fadeAngleTextbox == null || _fadeOriginCb == null)
                return;

            var selectedItem = _fadeOriginCb.SelectedItem as ComboBoxItem;
            if (selectedItem != null)
            {
                string faceText = selectedItem.Content?.ToString() ?? General;

                // Enable angle input only for lateral sides and diagonal fades
                bool needsAngleInput = faceText == LateralSides || faceText == Diagonal;

                _fadeAngleTextbox.IsEnabled = needsAngleInput;

                // Origins that do not take an angle are reset to the default angle text, so a
                // stale angle is not kept for them.
                if (!needsAngleInput)
                {
                    _fadeAngleTextbox.Text = OptionDefaultAngle;
                }
            }
        }

        /// <summary>
        /// Syncs the Voronoi point-density textbox from the slider (suppressed during programmatic updates).
        /// </summary>
        private void UpdateVoronoiSeedCountTextbox(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // This flag is set while the slider handler writes the slider, so that write does not
            // bounce back to rewrite the box the user is typing in.
            if (_isUpdatingVoronoiSeedCount)
                return;

            if (_voronoiSeedCountTextbox != null)
            {
                _voronoiSeedCountTextbox.Text = ((int)_voronoiSeedCountSlider.Value).ToString();
            }

            var selectedCombo = _patternTypeCb?.SelectedItem as ComboBoxItem;
            if (selectedCombo?.Content?.ToString() == Voronoi)
            {
                UpdatePatternPreview(Voronoi);
            }
        }

        /// <summary>
        /// Pushes textbox input back onto the Voronoi point-density slider, clamping to [5..100].
        /// </summary>
        private void UpdateVoronoiSeedCountSlider(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingVoronoiSeedCount)
                return;

            if (_voronoiSeedCountSlider != null && _voronoiSeedCountTextbox != null)
            {
                if (int.TryParse(_voronoiSeedCountTextbox.Text, out int seedCountValue))
                {
                    // Clamping to 5..100 happens only on the slider side. The box keeps what was
                    // typed, for example 200, while the slider holds 100.
                    seedCountValue = Math.Max(5, Math.Min(100, seedCountValue));
                    
                    _isUpdatingVoronoiSeedCount = true;
                    _voronoiSeedCountSlider.Value = seedCountValue;
                    // The flag is not reset inside a finally, so an exception while setting Value
                    // would leave both sync handlers suppressed.
                    _isUpdatingVoronoiSeedCount = false;
                    
                    // Get selected pattern type
                    var selectedCombo = _patternTypeCb?.SelectedItem as ComboBoxItem;
                    if (selectedCombo?.Content?.ToString() == Voronoi)
                    {
                        UpdatePatternPreview(Voronoi);
                    }
                }
            }
            else
            {
                // Get selected pattern type
                var selectedCombo = _patternTypeCb?.SelectedItem as ComboBoxItem;
                if (selectedCombo?.Content?.ToString() == Voronoi)
                {
                    UpdatePatternPreview(Voronoi);
                }
            }
        }

        /// <summary>
        /// Enables or disables the fade subcontrols depending on the fade toggle.
        /// </summary>
        private void UpdateFadeControls(object sender, RoutedEventArgs e)
        {
            bool fadeEnabled = _fadeToggle.IsChecked ?? false;

            if (_fadeOriginCb != null)
                _fadeOriginCb.IsEnabled = fadeEnabled;
            if (_fadeIntensitySlider != null)
                _fadeIntensitySlider.IsEnabled = fadeEnabled;
            if (_fadeReverseCheckbox != null)
                _fadeReverseCheckbox.IsEnabled = fadeEnabled;

            if (_fadeAngleTextbox != null)
            {
                // The fade angle is enabled only when fading is on and the origin also calls for
                // an angle.
                if (fadeEnabled)
                {
                    // Let UpdateFadeAngleVisibility decide because it knows
                    // the current fade origin selection too.
                    UpdateFadeAngleVisibility();
                }
                else
                {
                    _fadeAngleTextbox.IsEnabled = false;
                }
            }
        }

        private void FadeToggle_Changed(object sender, RoutedEventArgs e)
        {
            UpdateFadeCardState();
            var selectedCombo = _patternTypeCb?.SelectedItem as ComboBoxItem;
            UpdatePatternPreview(selectedCombo?.Content?.ToString());
        }

        private void CreateHolesCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            // A null state (three-state checkbox) changes neither box. Setting the other box
            // re-enters its handler, which tries to set this box to the state it already has.
            if (_createHolesCheckbox.IsChecked == true)
            {
                _createSolidsCheckbox.IsChecked = false;
            }
            else if (_createHolesCheckbox.IsChecked == false)
            {
                _createSolidsCheckbox.IsChecked = true;
            }

            var selectedCombo = _patternTypeCb?.SelectedItem as ComboBoxItem;
            UpdatePatternPreview(selectedCombo?.Content?.ToString());
        }

        private void CreateSolidsCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_createSolidsCheckbox.IsChecked == true)
            {
                _createHolesCheckbox.IsChecked = false;
            }
            else if (_createSolidsCheckbox.IsChecked == false)
            {
                _createHolesCheckbox.IsChecked = true;
            }

            // Update Thickness label based on Create Solids state and Randomize Thickness state
            if (_thicknessLabel != null)
            {
                if (_createSolidsCheckbox.IsChecked == true)
                {
                    // With Randomize Thickness checked, show the range label;
                    // otherwise show the plain thickness label
                    if (_randomizeThicknessCheckbox?.IsChecked == true)
                    {
                        _thicknessLabel.Content = OptionThicknessRange;
                    }
                    else
                    {
                        _thicknessLabel.Content = OptionThickness;
                    }
                }
                else
                {
                    // If Create Solids is unchecked, use default label
                    _thicknessLabel.Content = OptionThickness;
                }
            }

            // Enable/disable Randomize Thickness checkbox based on Create Solids state
            if (_randomizeThicknessCheckbox != null)
            {
                // Randomize thickness applies only to solids. The slider needs both the solids box
                // and the randomize box checked.
                _randomizeThicknessCheckbox.IsEnabled = _createSolidsCheckbox.IsChecked == true;
                
                // Enable/disable Randomize Thickness slider: enabled only when both Create Solids and Randomize Thickness are checked
                if (_randomizeThicknessSlider != null)
                {
                    _randomizeThicknessSlider.IsEnabled = _createSolidsCheckbox.IsChecked == true && (_randomizeThicknessCheckbox?.IsChecked == true);
                }
            }

            var selectedCombo = _patternTypeCb?.SelectedItem as ComboBoxItem;
            UpdatePatternPreview(selectedCombo?.Content?.ToString());
        }

        /// <summary>
        /// Enables the arrangement-strength slider and refreshes the preview whenever the randomize-arrangement checkbox toggles.
        /// </summary>
        private void RandomizeArrangementCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_randomizeArrangementSlider != null)
            {
                _randomizeArrangementSlider.IsEnabled = _randomizeArrangementCheckbox.IsChecked ?? false;
            }
            UpdateRandomCardState();
            var selectedCombo = _patternTypeCb?.SelectedItem as ComboBoxItem;
            UpdatePatternPreview(selectedCombo?.Content?.ToString());
        }
    }
}
