/*
 * Handles face picking, pattern generation, window-state persistence and the soft-edge controls of
 * the pattern window. Picking and generation both run inside ToolManager.RunInRevitContext, and
 * any window or control updates from there go back through Dispatcher.Invoke. Picks fill
 * SelectedFaces, and generation refuses to start while that list is empty. GetState and ApplyState
 * copy control values to and from a StraightPatternWindowState. The soft-edge toggle and sliders
 * are saved separately as JSON at SoftEdgeArchPath and turned into 0..1 fractions, both for
 * PatternOptions and for rounding shapes in the main preview canvas.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Tortabex.PatternLab;

namespace Tortabex
{
    public partial class PatternUI : Window
    {
        private void SelectWall_Click(object sender, RoutedEventArgs e)
        {
            // Hide while the pick runs; the window is shown again once it ends.
            Hide();

            // The pick runs as a callback in Revit's context rather than directly in this click
            // handler; the finally block below shows the window again whether the pick succeeds,
            // is cancelled or throws.
            ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    // This must come before the pick, because PickFacesInRevitContext reads _uidoc
                    // and _doc.
                    RebindToActiveDocument(app);
                    PickFacesInRevitContext();
                }
                finally
                {
                    // Reopen only if still hidden.
                    try { Dispatcher.Invoke((Action)(() => { if (!IsVisible) Show(); Activate(); })); } catch { }
                }
            });
        }

        /// <summary>
        /// Two pick modes. Custom pattern types take exactly one planar face as the perimeter and
        /// replace the selection with it. Other types clear the selection, then accept many faces
        /// and keep only those that pass IsFaceSuitableForStraightWall.
        /// </summary>
        private void PickFacesInRevitContext()
        {
            try
            {
                // Check if it's a custom pattern
                if (IsCustomType(CurrentPatternTypeName()))
                {
                    // Simple Face pick for the perimeter (no depth)
                    var reference = _uidoc.Selection.PickObject(ObjectType.Face, bva.epy.OH());
                    // A null element leaves face null through the ?. chain, so it takes the same
                    // early exit as a non-planar face.
                    var element = _doc.GetElement(reference);
                    var face = element?.GetGeometryObjectFromReference(reference) as PlanarFace;
                    
                    
                    // A non-planar face only updates the custom summary and returns, so the
                    // earlier SelectedFaces stays as it was.
                    if (face == null)
                    {
                        UpdateCustomSummary(bva.epy.Oh());
                        return;
                    }
                    
                    // Clear previous selection and add just this one face reference
                    SelectedFaces.Clear();
                    SelectedFaces.Add(new FaceSelectionItem { HostElement = element, FaceReference = reference });
                    // The cached line layout belongs to the old face, so it is dropped before the
                    // preview is rebuilt.
                    InvalidateLineLayout();

                    _wallStatus.Text = bva.epy.OI();

                    // Update preview
                    if (_lineSources.Count > 0 || CustomDef.Shapes.Count > 0)
                    {
                        // When line sources or custom shapes already exist, the drawing settings
                        // path redraws them; otherwise CustomChanged rebuilds from the custom
                        // definition.
                        DrawingSettingsChanged();
                    }
                    else
                    {
                        CustomChanged();
                    }
                }
                else
                {
                    // The line layout is only invalidated if one was built, which avoids needless
                    // work when switching in from a non-custom pick.
                    if (_lineLayout != null || _lineWork != null) InvalidateLineLayout();
                    // If switching from custom pattern mode, clear the selection
                    SelectedFaces.Clear();
                    
                    // Use Revit's native face selection - click multiple faces, click empty space to finish
                try
                {
                    // PickObjects lets the user click several faces and finish; cancelling throws
                    // OperationCanceledException, which the inner catch handles.
                    var references = _uidoc.Selection.PickObjects(
                        ObjectType.Face, bva.epy.Oi());
                    
                    if (references != null && references.Count > 0)
                    {
                        // validCount counts only the accepted faces, so the status text can show
                        // fewer faces than were clicked. For example, if five faces are picked and
                        // two fail the suitability check, it reports 3.
                        int validCount = 0;
                        
                        foreach (var reference in references)
                        {
                            var element = _doc.GetElement(reference);
                            if (element != null)
                            {
                                // The face can be any Face type here, unlike the custom branch,
                                // which requires PlanarFace.
                                var face = element.GetGeometryObjectFromReference(reference) as Face;
                                if (face is not null && IsFaceSuitableForStraightWall(face))
                                {
                                    var item = new FaceSelectionItem
                                    {
                                        HostElement = element,
                                        FaceReference = reference
                                    };
                                    
                                    SelectedFaces.Add(item);
                                    validCount++;
                                }
                            }
                        }
                        
                        if (validCount > 0)
                        {
                            _wallStatus.Text = $"{validCount}{bva.epy.OJ()}";
                            
                            // Update preview to show the first selected face's dimensions
                            try
                            {
                                // This code runs in the Revit callback, so the preview refresh is
                                // sent to the window's dispatcher thread; any failure there is
                                // swallowed and does not affect the selection.
                                Dispatcher.Invoke(() =>
                                {
                                    RequestPreviewRefresh(); // Use the proper preview update that uses actual dimensions
                                });
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            // All the picked faces were rejected, and SelectedFaces is left empty.
                            _wallStatus.Text = bva.epy.Oj();
                        }
                    }
                    else
                    {
                        _wallStatus.Text = bva.epy.OK();
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // User pressed ESC
                    if (SelectedFaces.Count > 0)
                        _wallStatus.Text = $"{SelectedFaces.Count}{bva.epy.Ok()}";
                    else
                        _wallStatus.Text = bva.epy.OL();
                }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User pressed ESC
            }
            catch (Exception ex)
            {
                    // Other failures surface as an error box on the window's thread. The outer
                    // OperationCanceledException catch above handles cancelling the single custom
                    // pick, and does so silently.
                    Dispatcher.Invoke(() => ModernMessageBox.ShowError($"{bva.epy.OD()}:\n\n{ex.Message}"));
            }
        }

        // Snapshot of the window for persistence.
        public StraightPatternWindowState GetState()
        {
            // A thickness that fails to parse is saved as 15.0. Null-conditional reads fall back
            // to null or false, so controls that are missing or unset do not throw.
            var state = new StraightPatternWindowState
            {
                LastWallId = SelectedElement?.Id?.ToString(),
                PatternType = (_patternTypeCb.SelectedItem as ComboBoxItem)?.Content?.ToString(),
                WallThickness = double.TryParse(_thicknessTextbox.Text, out var thick) ? thick : 15.0,
                PreferFamily = _preferFamily?.IsChecked ?? false,
                CreateHoles = _createHolesCheckbox.IsChecked ?? false,

                EnableFading = _fadeToggle.IsChecked ?? false,
                FadeOriginIndex = _fadeOriginCb.SelectedIndex,
                FadeIntensity = _fadeIntensitySlider.Value,
                FadeAngle = _fadeAngleTextbox.Text,

                RandomizePattern = _randomizeArrangementCheckbox.IsChecked ?? false,
                RandomizationStrength = _randomizeArrangementSlider.Value,
                RandomizeThickness = _randomizeThicknessCheckbox.IsChecked ?? false,
                ThicknessRandomizationStrength = _randomizeThicknessSlider.Value,

                WindowTop = this.Top,
                WindowLeft = this.Left,

                SelectedMaterialId = _selectedMaterialId != ElementId.InvalidElementId ? _selectedMaterialId.ToString() : null,
                MaterialButtonText = _materialBtn?.Content?.ToString(),
                LabStateJson = GetLabStateJson()
            };
            // For the pattern type that matches nJ, scale is read from the text box and is only
            // set when it parses; every other type takes the slider value. The spacing/rotation
            // text is stored as raw text in both cases.
            var mode = state.PatternType == bva.epy.nJ();
            if (mode)
            {
                if (double.TryParse(_scaleTextbox.Text, out var scale)) state.Scale = scale;
                state.SpacingOrRotation = _spacingTextbox.Text;
            }
            else
            {
                state.Scale = _scaleSlider.Value;
                state.SpacingOrRotation = _spacingTextbox.Text;
            }
            return state;
        }

        // Restore persisted values.
        private void ApplyState(StraightPatternWindowState state)
        {
            // Apply pattern type first, as different patterns have different settings
            try {
                // Any custom type name maps to the single combo entry given by Ol, so a saved
                // custom type selects that shared entry. The type is applied first because later
                // settings depend on which controls it shows.
                foreach (ComboBoxItem cbi in _patternTypeCb.Items)
                {
                    if (cbi.Content.ToString() == (IsCustomType(state.PatternType) ? bva.epy.Ol() : state.PatternType))
                    {
                        _patternTypeCb.SelectedItem = cbi;
                        break;
                    }
                }

                // Restore lab state
                ApplyLabStateJson(state.LabStateJson);
                // Lab state is applied before UpdateVoronoiUI, so the Voronoi controls reflect the
                // restored lab settings.
                UpdateVoronoiUI(null, null);

                // Apply other settings
                var mode = state.PatternType == bva.epy.nJ();
                // This mirrors GetState. For the nJ type the scale goes into the text box as is;
                // otherwise it goes into the slider, and also into the text box using the GU
                // format.
                if (mode)
                {
                    _scaleTextbox.Text = state.Scale.ToString();
                    _spacingTextbox.Text = state.SpacingOrRotation;
                }
                else
                {
                    _scaleSlider.Value = state.Scale;
                    _scaleTextbox.Text = state.Scale.ToString(bva.epy.GU());
                    _spacingTextbox.Text = state.SpacingOrRotation;
                }
                
                _thicknessTextbox.Text = state.WallThickness.ToString(bva.epy.Gw());
                if (_preferFamily != null)
                    _preferFamily.IsChecked = false;
                
                // The holes and solids checkboxes are set as opposites from the single saved flag.
                _createHolesCheckbox.IsChecked = state.CreateHoles;
                _createSolidsCheckbox.IsChecked = !state.CreateHoles;
                
                _fadeToggle.IsChecked = state.EnableFading;
                _fadeOriginCb.SelectedIndex = state.FadeOriginIndex;
                _fadeIntensitySlider.Value = state.FadeIntensity;
                _fadeAngleTextbox.Text = state.FadeAngle;

                _randomizeArrangementCheckbox.IsChecked = state.RandomizePattern;
                _randomizeArrangementSlider.Value = state.RandomizationStrength;
                _randomizeThicknessCheckbox.IsChecked = state.RandomizeThickness;
                _randomizeThicknessSlider.Value = state.ThicknessRandomizationStrength;

                // This runs after the fade values are set, so the fade controls' enabled state
                // matches the restored toggle.
                UpdateFadeControls(null, null);

                // Apply window position when a previous placement exists
                if (state.WindowTop != -1 && state.WindowLeft != -1)
                {
                    // Manual startup location is required, otherwise WPF ignores the assigned Top
                    // and Left when the window is first shown. A -1 in either coordinate skips the
                    // restore.
                    this.WindowStartupLocation = WindowStartupLocation.Manual;
                    this.Top = state.WindowTop;
                    this.Left = state.WindowLeft;
                }

                // Restore material selection
                if (!string.IsNullOrEmpty(state.SelectedMaterialId))
                {
                    try
                    {
                        // An ID string that is not a number throws here and is caught, leaving
                        // _selectedMaterialId unchanged.
                        _selectedMaterialId = new ElementId(long.Parse(state.SelectedMaterialId));
                        if (!string.IsNullOrEmpty(state.MaterialButtonText))
                        {
                            _materialBtn.Content = state.MaterialButtonText;
                        }
                    }
                    catch
                    {
                        // Ignore invalid material ID, will use default when generating
                    }
                }
            }
            catch
            {
                // Ignore state application errors
            }
        }

        /// <summary>
        /// Custom patterns that use native lines go through the line queue instead of the direct
        /// generation path.
        /// </summary>
        private void GeneratePattern_Click(object sender, RoutedEventArgs e)
        {
            // Native line patterns are queued
            if (IsCustomType(CurrentPatternTypeName()) && CustomDef.NativeLines)
            {
                QueueLines(LineAction.Generate);
                return;
            }
            GeneratePatternCore();
        }

        /// <summary>
        /// The Generate button stays disabled while the Revit-context callback runs, and is enabled
        /// again on the window's thread in finally, even if generation throws.
        /// </summary>
        private void GeneratePatternCore()
        {
            if (SelectedFaces.Count == 0)
            {
                ModernMessageBox.Show(bva.epy.OM(), bva.epy.Om(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_generateBtn != null) _generateBtn.IsEnabled = false;

            // Get the options and apply the pattern inside Revit's context
            ToolManager.RunInRevitContext(app =>
            {
                try
                {
                    RunGeneration();
                }
                finally
                {
                    try { Dispatcher.Invoke((Action)(() => { if (_generateBtn != null) _generateBtn.IsEnabled = true; })); } catch { }
                }
            });
        }

        /// <summary>Area of the largest picked host face, in square feet.</summary>
        private double GetSelectionReferenceArea()
        {
            // Only the largest face counts, so with faces of 20 and 35 sq ft the result is 35.
            var area = 0.0;
            foreach (var item in SelectedFaces)
            {
                try
                {
                    // A stored reference can fail to resolve after the model changes; such faces
                    // are skipped rather than stopping the scan.
                    var face = item.HostElement?.GetGeometryObjectFromReference(item.FaceReference) as Face;
                    if (face != null) area = Math.Max(area, face.Area);
                }
                catch (Exception) { } // pick may be stale
            }
            // The 1e-9 floor keeps the result positive when nothing resolves or SelectedFaces is
            // empty, so callers can divide by it.
            return Math.Max(1e-9, area);
        }

        /// <summary>
        /// This repeats the empty-selection check because it is public and can be called without
        /// going through GeneratePatternCore.
        /// </summary>
        public void RunGeneration()
        {
            if (SelectedFaces.Count == 0)
            {
                ModernMessageBox.Show(bva.epy.OM(), bva.epy.Om(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Options are captured from the controls right before GeneratePattern, which works
            // from SelectedOptions.
            SelectedOptions = GetOptions();
            GeneratePattern();
        }

        // Title with a right-aligned toggle switch (lives in the border header).
        private System.Windows.Controls.Grid SwitchHeader(string caption, string tip, out CheckBox toggle)
        {
            // The star column lets the caption take the remaining width, and the auto column keeps
            // the switch at its natural size on the right.
            var header = new System.Windows.Controls.Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            header.Children.Add(new TextBlock
            {
                Text = caption, FontSize = 12, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = tip
            });

            toggle = new CheckBox
            {
                Content = null,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tip
            };
            ApplySwitchStyle(toggle);
            System.Windows.Controls.Grid.SetColumn(toggle, 1);
            header.Children.Add(toggle);
            return header;
        }

        /// <summary>The "Soft Edges" section: a toggle plus Roundness/Softness sliders.</summary>
        private FrameworkElement BuildSoftEdgesSection()
        {
            // The section is kept in a field so UpdateSoftEdgeAndArchRows can hide it for lab
            // types.
            _softEdgesSection = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            _softEdgesSection.Children.Add(SwitchHeader(bva.epy.ON(), bva.epy.On(), out _softEdgesToggle));
            // The body starts collapsed; UpdateSoftEdgeAndArchRows shows it only while the toggle
            // is checked.
            _softEdgesBody = new StackPanel { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };

            var roundnessRow = PixyStyles.CreateInlineSlider(bva.epy.OO(), out _edgeRoundnessSlider,
                5, RowLabelWidth, 60, 5, bva.epy.Oo(), true, 84, false);
            roundnessRow.ToolTip = bva.epy.OP();
            _softEdgesBody.Children.Add(roundnessRow);
            _edgeSoftnessRow = PixyStyles.CreateInlineSlider(bva.epy.Op(), out _edgeSoftnessSlider,
                0, RowLabelWidth, 0, 5, bva.epy.Oo(), true, 84, false);
            _edgeSoftnessRow.ToolTip = bva.epy.OQ();
            _softEdgesBody.Children.Add(_edgeSoftnessRow);

            _softEdgesSection.Children.Add(_softEdgesBody);

            // Every toggle or slider change goes through SoftEdgeOrArchChanged, which saves,
            // updates row visibility and redraws the preview. During RestoreSoftEdgeAndArch the
            // _restoringSoftEdgeArch flag mutes it.
            _softEdgesToggle.Checked += (_, _) => SoftEdgeOrArchChanged();
            _softEdgesToggle.Unchecked += (_, _) => SoftEdgeOrArchChanged();
            _edgeRoundnessSlider.ValueChanged += (_, _) => SoftEdgeOrArchChanged();
            _edgeSoftnessSlider.ValueChanged += (_, _) => SoftEdgeOrArchChanged();

            return _softEdgesSection;
        }

        /// <summary>Availability/visibility for the soft-edge block; hidden for lab types,
        /// with Softness disabled for soft depth styles.</summary>
        private void UpdateSoftEdgeAndArchRows()
        {
            // Controls may not exist yet when this is called, hence the null checks on every
            // control it touches.
            var showSoft = !IsLabType(CurrentPatternTypeName());
            if (_softEdgesSection != null && _softEdgesBody != null && _softEdgesToggle != null
                && _edgeSoftnessRow != null)
            {
                _softEdgesSection.Visibility = showSoft ? Visibility.Visible : Visibility.Collapsed;
                _softEdgesBody.Visibility = _softEdgesToggle.IsChecked == true
                    ? Visibility.Visible : Visibility.Collapsed;

                // Softness is off when holes are being created or the current depth style is soft,
                // and the row is dimmed to 0.45 opacity as a visual cue.
                var softnessEnabled = _createHolesCheckbox?.IsChecked != true
                    && !DepthStyles.IsSoft(CurrentDepthStyle);
                // IsEnabled is only assigned when it actually differs from the new state.
                if (_edgeSoftnessSlider.IsEnabled != softnessEnabled)
                    _edgeSoftnessSlider.IsEnabled = softnessEnabled;
                _edgeSoftnessRow.Opacity = softnessEnabled ? 1.0 : 0.45;
            }
        }

        private void RestoreSoftEdgeAndArch()
        {
            // Clamps to the slider's own range, so an out-of-range saved value lands on the
            // nearest limit instead of being rejected.
            void Set(Slider slider, double value)
            {
                if (slider != null)
                    slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, value));
            }
            try
            {
                if (!File.Exists(SoftEdgeArchPath)) return;
                var saved = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(
                    File.ReadAllText(SoftEdgeArchPath));
                // Num falls back whenever the key is missing or is not a JSON number. Flag is true
                // only for a literal JSON true, so a missing key or any other value means off.
                double Num(string name, double fallback) =>
                    saved.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? p.GetDouble() : fallback;
                bool Flag(string name) =>
                    saved.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.True;

                // Setting slider values fires ValueChanged; the flag makes SoftEdgeOrArchChanged
                // return at once, so restoring does not save the file back or redraw for each
                // control.
                _restoringSoftEdgeArch = true;
                Set(_edgeRoundnessSlider, Num(bva.epy.OO(), 60));
                Set(_edgeSoftnessSlider, Num(bva.epy.Oq(), 0));
                if (_softEdgesToggle != null) _softEdgesToggle.IsChecked = Flag(bva.epy.OR());
            }
            catch
            {
                // defaults stand
            }
            finally
            {
                // The flag is cleared and the rows are refreshed even when the file is missing or
                // fails to parse, so visibility always matches the current toggle.
                _restoringSoftEdgeArch = false;
                try { UpdateSoftEdgeAndArchRows(); } catch { }
            }
        }

        private void SaveSoftEdgeAndArch()
        {
            try
            {
                // The directory is created first so writing to a path whose folder does not exist
                // yet still succeeds.
                Directory.CreateDirectory(Path.GetDirectoryName(SoftEdgeArchPath)!);
                // The anonymous object's property names become the JSON keys. Its defaults of 60
                // and 0 match the fallbacks that RestoreSoftEdgeAndArch uses.
                File.WriteAllText(SoftEdgeArchPath, System.Text.Json.JsonSerializer.Serialize(new
                {
                    softEdges = _softEdgesToggle?.IsChecked ?? false,
                    edgeRoundness = _edgeRoundnessSlider?.Value ?? 60,
                    edgeSoftness = _edgeSoftnessSlider?.Value ?? 0
                }));
            }
            catch
            {
                // persistence is best-effort
            }
        }

        private void SoftEdgeOrArchChanged()
        {
            // This returns early while RestoreSoftEdgeAndArch is assigning values.
            if (_restoringSoftEdgeArch) return;
            SaveSoftEdgeAndArch();
            UpdateSoftEdgeAndArchRows();
            UpdatePatternPreview(CurrentPatternTypeName());
        }

        private void FillSoftEdgeAndArchOptions(PatternOptions o)
        {
            if (o is null) return;
            o.SoftEdges = _softEdgesToggle?.IsChecked ?? false;
            // Each slider value is divided by RowLabelWidth, the same value passed when building
            // the sliders, and clamped to 0..1. A slider at half of RowLabelWidth gives 0.5; a
            // missing slider uses 60 for roundness and 0 for softness.
            o.EdgeRoundness = Math.Max(0, Math.Min(1, (_edgeRoundnessSlider?.Value ?? 60) / RowLabelWidth));
            o.EdgeSoftness = Math.Max(0, Math.Min(1, (_edgeSoftnessSlider?.Value ?? 0) / RowLabelWidth));
        }

        /// <summary>Rounds the corners of the main preview's polygons (and, for arch styles,
        /// its rectangles) to mirror the soft edges of the generated pattern. Does nothing for
        /// lab types or when the preview target is not the main canvas.</summary>
        private void DecorateSoftEdgesPreview(string patternType)
        {
            // Only the main preview is decorated, and only while the toggle is on and the type is
            // not a lab type.
            if (_softEdgesToggle?.IsChecked != true || IsLabType(patternType)
                || _patternPreview == null || _patternPreview != _mainPatternPreview) return;
            // This uses the same 0..1 roundness fraction as FillSoftEdgeAndArchOptions, so the
            // preview and the generated pattern agree.
            var round = Math.Max(0, Math.Min(1, (_edgeRoundnessSlider?.Value ?? 60) / RowLabelWidth));
            var archStyle = patternType == bva.epy.NN() || patternType == bva.epy.nh();
            foreach (var shape in _patternPreview.Children.OfType<System.Windows.Shapes.Shape>().ToList())
            {
                if (shape is System.Windows.Shapes.Polygon poly && poly.Points.Count >= 3)
                {
                    // Polygon vertices are converted to tuples for
                    // PatternGenerator.RoundRingCorners, and the returned ring replaces the
                    // polygon's points.
                    var ring = PatternGenerator.RoundRingCorners(
                        poly.Points.Select(p => (p.X, p.Y)).ToList(), round, 0.35);
                    poly.Points = new PointCollection(ring.Select(p => new System.Windows.Point(p.Item1, p.Item2)));
                }
                else if (archStyle && shape is System.Windows.Shapes.Rectangle rect && rect.Width > 0 && rect.Height > 0)
                {
                    // Widen an existing corner radius, never shrink it.
                    var r = 0.5 * round * Math.Min(rect.Width, rect.Height);
                    // For example, a 40 by 20 rectangle at roundness 0.6 gets r = 0.5 × 0.6 × 20 =
                    // 6. A rectangle that already had a radius of 8 keeps 8.
                    rect.RadiusX = Math.Max(rect.RadiusX, r);
                    rect.RadiusY = Math.Max(rect.RadiusY, r);
                }
            }
        }
    }
}
