/*
 * Part of the pattern window that rearranges its cards into two columns, drives the cage toggle
 * and its status line, and runs the live and animated model previews. PlaceSideCards detaches
 * cards from their panels and rebuilds them as star-sized grids, so it depends on the card fields
 * already holding their built children. A fast preview is versioned: RunFastPreview reads Revit
 * faces and queues per-face jobs, and FinishFastPreview runs them on a pool thread, then hops to
 * the dispatcher and into Revit's context, dropping the result whenever a newer request has bumped
 * the version. ShadeSoftSwatch is a standalone helper that turns a signed-distance field of cells
 * into a lit bitmap.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace Tortabex
{
    public partial class PatternUI : Window
    {
        // ── card placement ──────────────────────────────────────────────────
        /// <summary>The pattern-settings card and the Randomness card stack
        ///  in the left column, the lab options join the right column, and
        ///  the preview card grows to fill the height the other cards
        ///  leave.</summary>
        private void PlaceSideCards(Grid columns, StackPanel right,
            Grid randomGrid, TextBlock posLabel, TextBlock thickLabel,
            Border labOptionsCard)
        {
            // 1) into the left column, with the Randomness card beneath.
            columns.Children.Remove(_patternSettingsCard);
            // The settings card was just removed from columns because a WPF element can have only
            // one parent; the wrapper takes over its margin so the outer spacing is unchanged.
            var column = new Grid { Margin = _patternSettingsCard.Margin };
            // Row 0 is star-sized so the settings card takes all height the Randomness card
            // leaves; row 1 sizes to the Randomness card.
            column.RowDefinitions.Add(new RowDefinition
                { Height = new GridLength(1, GridUnitType.Star) });
            column.RowDefinitions.Add(new RowDefinition
                { Height = GridLength.Auto });
            // The margin now lives on the wrapper, so zeroing it here keeps it from being applied
            // twice.
            _patternSettingsCard.Margin = new Thickness(0);
            Grid.SetRow(_patternSettingsCard, 0);
            column.Children.Add(_patternSettingsCard);
            _randomCardBorder.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(_randomCardBorder, 1);
            column.Children.Add(_randomCardBorder);
            Grid.SetColumn(column, 0);
            columns.Children.Add(column);
            // Widths are reset only when the grid has exactly three columns: a 114-unit label
            // column, an auto-sized middle and a star column that takes the rest.
            if (randomGrid.ColumnDefinitions.Count == 3)
            {
                randomGrid.ColumnDefinitions[0].Width = new GridLength(114);
                randomGrid.ColumnDefinitions[1].Width = GridLength.Auto;
                randomGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            }
            // Wrapping lets these two labels fit the fixed 114-unit column instead of being
            // clipped.
            foreach (var l in new[] { posLabel, thickLabel })
                l.TextWrapping = TextWrapping.Wrap;

            // second column: drop the left padding.
            foreach (var child in randomGrid.Children.OfType<FrameworkElement>())
                if (Grid.GetColumn(child) == 1)
                    child.Margin = new Thickness(4, child.Margin.Top, 8,
                        child.Margin.Bottom);

            // 2) into the right column, under the preview.
            labOptionsCard.Margin = new Thickness(0, 8, 0, 0);
            // The card joins the right stack here, so step 4 picks it up and gives it an
            // auto-height row below the preview.
            right.Children.Add(labOptionsCard);

            // The settings rows move from the StackPanel into a SpreadPanel; this only runs when
            // the card's child is still a StackPanel.
            if (_patternSettingsCard.Child is StackPanel optionPanel)
            {
                var panel = new SpreadPanel();
                // The rows are copied to a list first, because the collection cannot change while
                // it is enumerated and each row must be cleared from its old parent before it is
                // added to the new one.
                var rows = optionPanel.Children.Cast<UIElement>().ToList();
                optionPanel.Children.Clear();
                foreach (var row in rows) panel.Children.Add(row);
                _patternSettingsCard.Child = panel;
            }

            // 3) the preview card fills the height its cards leave.
            if (_previewCard?.Child is StackPanel previewCard
                && _patternPreview != null
                && previewCard.Children.Contains(_patternPreview))
            {
                var previewGrid = new Grid();
                var previewChildren = previewCard.Children
                    .Cast<UIElement>().ToList();
                previewCard.Children.Clear();
                for (int i = 0; i < previewChildren.Count; i++)
                {
                    // Only the preview control gets a star row; every other child keeps an auto
                    // row, so it alone stretches or shrinks with the card.
                    bool grow = ReferenceEquals(previewChildren[i], _patternPreview);
                    previewGrid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = grow ? new GridLength(1, GridUnitType.Star)
                            : GridLength.Auto
                    });
                    UIElement item = previewChildren[i];
                    if (grow)
                    {
                        // The preview's own margin is dropped and a 4-unit top and bottom margin
                        // is set on the wrapper instead.
                        _patternPreview.Margin = new Thickness(0);
                        item = new GrowBox
                        {
                            Child = _patternPreview,
                            Margin = new Thickness(0, 4, 0, 4)
                        };
                    }
                    // Row index equals the child's position, so the original top-to-bottom order
                    // is kept.
                    Grid.SetRow(item, i);
                    previewGrid.Children.Add(item);
                }
                _previewCard.Child = previewGrid;
                // Stretch lets the card fill the star row that step 4 gives it.
                _previewCard.VerticalAlignment = VerticalAlignment.Stretch;
            }

            // 4) the right column becomes a grid whose preview row takes the
            // spare height.
            var extras = right.Children
                .Cast<UIElement>().ToList();
            // Children are cleared after being copied so they can be reparented into the new grid.
            right.Children.Clear();
            var sideGrid = new Grid
            {
                Margin = right.Margin,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // Each former child of the right stack gets its own row in order; the preview card's
            // row is star-sized and the rest are auto, so the preview takes all spare height.
            for (int i = 0; i < extras.Count; i++)
            {
                sideGrid.RowDefinitions.Add(new RowDefinition
                {
                    Height = ReferenceEquals(extras[i], _previewCard)
                        ? new GridLength(1, GridUnitType.Star)
                        : GridLength.Auto
                });
                Grid.SetRow(extras[i], i);
                sideGrid.Children.Add(extras[i]);
            }
            // The column index is read before the stack is removed so the replacement grid lands
            // in the same column.
            int rightColumn = Grid.GetColumn(right);
            columns.Children.Remove(right);
            Grid.SetColumn(sideGrid, rightColumn);
            columns.Children.Add(sideGrid);
        }

        /// <summary>Pairs each setting label with its control in a row of
        ///  fixed label width; sliders inside such a row fill their
        ///  column.</summary>
        private static void CompactLabelPairs(Panel panel)
        {
            // The children are copied and cleared so each can be re-added in order, either
            // unchanged or inside a new row grid.
            var items = panel.Children.Cast<UIElement>().ToList();
            panel.Children.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                // Two-row label/body grids are re-laid out side by side, the
                // body left-aligned beside its label.
                if (items[i] is Grid hw
                    && hw.RowDefinitions.Count == 2
                    && hw.ColumnDefinitions.Count == 0
                    && hw.Children.Count == 2
                    && hw.Children[0] is TextBlock hwLabel
                    && hw.Children[1] is FrameworkElement hwBody)
                {
                    // Clearing the rows leaves both children in a single row, so SetRow(0) below
                    // is what puts them side by side.
                    hw.RowDefinitions.Clear();
                    hw.ColumnDefinitions.Add(new ColumnDefinition
                        { Width = new GridLength(100) });
                    hw.ColumnDefinitions.Add(new ColumnDefinition
                        { Width = new GridLength(1, GridUnitType.Star) });
                    Grid.SetRow(hwLabel, 0); Grid.SetRow(hwBody, 0);
                    Grid.SetColumn(hwLabel, 0); Grid.SetColumn(hwBody, 1);
                    hwLabel.Margin = new Thickness(0);
                    hwLabel.VerticalAlignment = VerticalAlignment.Center;
                    hwLabel.TextWrapping = TextWrapping.Wrap;
                    hwBody.HorizontalAlignment = HorizontalAlignment.Left;
                    hw.Margin = new Thickness(0, 2, 0, 8);
                    panel.Children.Add(hw);
                    continue;
                }
                // A Label followed directly by a setting control becomes one two-column row; a
                // Label at the end of the list or before another kind of element falls through and
                // is kept as it is.
                if (items[i] is Label lbl && i + 1 < items.Count
                    && items[i + 1] is FrameworkElement setting
                    && IsSettingControl(setting))
                {
                    var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                        { Width = new GridLength(100) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                        { Width = new GridLength(1, GridUnitType.Star) });
                    lbl.Margin = new Thickness(0);
                    lbl.Padding = new Thickness(0, 0, 6, 0);
                    lbl.VerticalAlignment = VerticalAlignment.Center;
                    // The template shows the label's content in a wrapping TextBlock; the Binding
                    // without a path binds to the content itself, so long label text wraps within
                    // the 100-unit column.
                    var lblFactory = new FrameworkElementFactory(typeof(TextBlock));
                    lblFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
                    lblFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                    lbl.ContentTemplate = new DataTemplate { VisualTree = lblFactory };
                    setting.Margin = new Thickness(0);
                    setting.VerticalAlignment = VerticalAlignment.Center;
                    // A setting grid that holds sliders gets them stretched across the setting
                    // column.
                    if (setting is Grid slided)
                        foreach (var slider in slided.Children.OfType<Slider>())
                        {
                            // NaN is WPF's auto width, so together with Stretch the slider fills
                            // its column.
                            slider.Width = double.NaN;              // fill column
                            slider.HorizontalAlignment = HorizontalAlignment.Stretch;
                        }
                    Grid.SetColumn(lbl, 0);
                    Grid.SetColumn(setting, 1);
                    grid.Children.Add(lbl);
                    grid.Children.Add(setting);
                    // The row grid's Visibility is bound to the setting control as its source,
                    // with the path given by the call.
                    grid.SetBinding(UIElement.VisibilityProperty,
                        new System.Windows.Data.Binding(bva.epy.QD()) { Source = setting });
                    panel.Children.Add(grid);
                    // Skips the setting control, which this pass has already consumed.
                    i++;
                    continue;
                }
                // Any element that matches neither pattern is put back unchanged in its original
                // position.
                panel.Children.Add(items[i]);
            }
        }

        /// <summary>True for the controls a setting row pairs a label with.
        ///  A grid holding a slider or a text box counts too.</summary>
        private static bool IsSettingControl(FrameworkElement e)
        {
            // The plain input controls qualify directly; a Grid qualifies when any child is a
            // Slider or TextBox.
            if (e is ComboBox || e is TextBox || e is Slider) return true;
            // A [slider + value] row pairs with its hint label, so the
            // column keeps a single width instead of creeping per label.
            return e is Grid g
                && g.Children.OfType<UIElement>()
                    .Any(c => c is Slider || c is TextBox);
        }

        // ── the cage ────────────────────────────────────────────────────
        private PatternLab.PatternCage ActiveCage =>
            _cageOn && _cage != null && !_cage.IsIdentity ? _cage : null;

        /// <summary>
        /// Builds a centered block: a caption, the cage toggle and an edit button on one line, with
        /// a status line beneath.
        /// </summary>
        private System.Windows.FrameworkElement BuildCageRow()
        {
            // The current preview control is recorded in _mainPatternPreview before the row is
            // built.
            _mainPatternPreview = _patternPreview;
            var row = new Grid
            {
                Margin = new Thickness(0, 6, 0, 2),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            row.ColumnDefinitions.Add(new ColumnDefinition
                { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition
                { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition
                { Width = GridLength.Auto });

            row.Children.Add(new TextBlock
            {
                Text = PixyLocalizer.T(bva.epy.QI()),
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });
            _cageToggle = new CheckBox
            {
                ToolTip = PixyLocalizer.T(bva.epy.Qi())
            };
            PixyStyles.StyleToggleSwitch(_cageToggle);
            // Both handlers set _cageOn before CageChanged, so the status text and preview read
            // the new state.
            _cageToggle.Checked += (_, __) => { _cageOn = true; CageChanged(); };
            _cageToggle.Unchecked += (_, __) => { _cageOn = false; CageChanged(); };
            Grid.SetColumn(_cageToggle, 1);
            row.Children.Add(_cageToggle);

            // A 26-high button with 11.5-point text; a click opens the cage editor.
            var edit = PixyStyles.CreateStyledButton(bva.epy.QJ(),
                false, 26, 11.5);
            edit.Width = 90;
            edit.Margin = new Thickness(8, 0, 0, 0);
            edit.ToolTip = PixyLocalizer.T(bva.epy.Qj());
            edit.Click += (_, __) => OpenCageEditor();
            Grid.SetColumn(edit, 2);
            row.Children.Add(edit);

            // Toggle and button share a line; the status sits below it.
            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            stack.Children.Add(row);
            _cageStatus = new TextBlock
            {
                FontSize = 10.5,
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            };
            stack.Children.Add(_cageStatus);
            // Sets the toggle and status to the current _cageOn. If _cageOn is already true,
            // setting IsChecked fires Checked, which calls CageChanged once; UpdateCageRow's
            // equality check stops that from looping.
            UpdateCageRow();
            _cageRowElement = stack;
            return stack;
        }

        /// <summary>
        /// Brings the toggle and status text in line with _cageOn and _cage, and is safe to call
        /// before the row exists.
        /// </summary>
        private void UpdateCageRow()
        {
            // IsChecked is set only when it differs, so this does not raise Checked or Unchecked
            // again from inside their own handlers.
            if (_cageToggle != null && _cageToggle.IsChecked != _cageOn)
                _cageToggle.IsChecked = _cageOn;
            if (_cageStatus == null) return;
            // Three states: cage off, on but with no cage or an identity cage, and on with a real
            // cage, whose text is formatted with its column and row counts.
            if (!_cageOn)
                _cageStatus.Text = PixyLocalizer.T(bva.epy.QK());
            else if (_cage == null || _cage.IsIdentity)
                _cageStatus.Text = PixyLocalizer.T(bva.epy.Qk());
            else
                _cageStatus.Text =
                    string.Format(PixyLocalizer.T(bva.epy.QL()),
                        _cage.Cols, _cage.Rows);
        }

        /// <summary>
        /// Called from both toggle handlers: it refreshes the status line and then redraws the
        /// pattern preview for the current pattern type.
        /// </summary>
        private void CageChanged()
        {
            UpdateCageRow();
            UpdatePatternPreview(CurrentPatternTypeName());
        }

        private void RunFastPreview(UIApplication app, PatternOptions baseOptions,
            List<FaceSelectionItem> selection)
        {
            // Every call takes a new version number atomically; FinishFastPreview compares against
            // it, so only the newest request can reach the screen.
            int version = System.Threading.Interlocked.Increment(ref _fastPreviewVersion);
            var jobs = new List<Func<float[]>>();
            int faces = 0;
            try
            {
                // Any early return below leaves the method before the background step is queued,
                // so no preview is shown for this request.
                Document doc = app.ActiveUIDocument?.Document;
                if (doc == null) return;
                // For native drawings the options must carry the current line layout; a request
                // built from an older layout is ignored.
                if (baseOptions.IsNativeDrawing && !ReferenceEquals(
                    baseOptions.PreparedDrawing, _lineLayout))
                    return;
                // When the document's snapshot stamp no longer matches the stamp of the cached
                // line layout, the layout is dropped, the model preview cleared and a line refresh
                // queued instead of drawing.
                if (baseOptions.IsNativeDrawing && _lineLayout != null
                    && Snapshot(doc, null).Stamp != _lineStamp)
                {
                    InvalidateLineLayout();
                    ClearModelPreview();
                    QueueLines(LineAction.Refresh);
                    return;
                }
                var generator = new PatternGenerator(doc,
                    app.ActiveUIDocument);

                // Faces whose geometry cannot be resolved, or whose job creation throws, are
                // skipped silently, so one bad face does not cancel the preview.
                foreach (var sel in selection)
                {
                    Face face;
                    try
                    {
                        face = sel.HostElement
                            .GetGeometryObjectFromReference(sel.FaceReference)
                            as Face;
                    }
                    catch { continue; }
                    if (face == null) continue;

                    // Each face gets its own options copy carrying its host element and id, so one
                    // face's settings do not leak into another's.
                    var o = baseOptions.CloneForFace();
                    o.Element = sel.HostElement;
                    o.WallId = sel.HostElement.Id.ToString();
                    try
                    {
                        // The snapshot is taken here from the Revit face, and the returned
                        // function does the mesh work later in FinishFastPreview; faces counts the
                        // jobs created.
                        jobs.Add(generator.SnapshotFastPreview(face, o));
                        faces++;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Setup errors are reported on the live status line, and also sent to LineFailure
                // when a native drawing with a line layout is in use.
                if (baseOptions.IsNativeDrawing && _lineLayout != null)
                    LineFailure(ex.Message);
                SetLivePreviewStatus(bva.epy.Qd() + ex.Message);
                return;
            }

            // The result is discarded; FinishFastPreview reports its own errors through the status
            // line.
            _ = Task.Run(() => FinishFastPreview(version, jobs, faces));
        }

        /// <summary>
        /// Builds the fast-preview meshes off the UI thread and shows them in Revit, unless a newer
        /// request (a higher version) superseded this one; a stale result keeps the last display.
        /// A face whose job fails is left out.
        /// </summary>
        private void FinishFastPreview(int version, List<Func<float[]>> jobs, int faces)
        {
            // True while no newer RunFastPreview call has bumped the version; read with Volatile
            // because that field is written from another thread.
            bool Current() => version == System.Threading.Volatile.Read(ref _fastPreviewVersion);
            Tortabex.Preview.ModelPreview.PreparedPreview prepared;
            try
            {
                // Each job first checks Current, so a superseded request stops running its
                // remaining jobs; failed or skipped jobs yield null and are filtered out before
                // Prepare.
                prepared = Tortabex.Preview.ModelPreview.Prepare(jobs.Select(j =>
                {
                    if (!Current()) return null;
                    try { return j(); } catch { return null; }
                }).Where(t => t != null).ToList());
            }
            catch (Exception ex)
            {
                SetLivePreviewStatus(bva.epy.Qd() + ex.Message);
                return;
            }
            // Checked again after the slow prepare step, on the dispatcher, and inside Revit's
            // context, since a newer request can arrive at each handoff.
            if (!Current()) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A preview that finishes after live preview was turned off is not shown.
                if (!Current() || !LivePreviewEnabled) return;
                ToolManager.RunInRevitContext(app =>
                {
                    if (!Current()) return;
                    try
                    {
                        Tortabex.Preview.ModelPreview.ShowPrepared(app, prepared, this);
                        // Status has three cases: no triangles, a truncated result, or a count of
                        // faces; that count is the number of jobs created, so it can include faces
                        // whose jobs later failed.
                        SetLivePreviewStatus(prepared.Triangles == 0 ? "Live preview: no drawable pattern yet."
                            : prepared.Truncated ? "Live preview (simplified: too many pieces to show them all)."
                            : $"● Live preview · {faces} face(s). Changes update here automatically.");
                    }
                    catch (Exception ex) { SetLivePreviewStatus(bva.epy.Qd() + ex.Message); }
                });
            }));
        }

        private void AnimatePattern()
        {
            // The faces are copied into a new list here, so later changes to SelectedFaces do not
            // alter what this animation run uses.
            var _faces = SelectedFaces
                .Where(s => s?.HostElement != null
                    && s.FaceReference != null)
                .Select(s => (s.HostElement, s.FaceReference)).ToList();
            // With no usable face an information box is shown and nothing is queued.
            if (_faces.Count == 0)
            {
                ModernMessageBox.Show(bva.epy.QE(), bva.epy.Qe(), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            PatternOptions _options;
            // An option error is shown to the user; a null result returns silently.
            try { _options = GetOptions(); }
            catch (Exception ex)
            {
                ModernMessageBox.Show(ex.Message, bva.epy.Qe(), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_options == null) return;

            // Hand the preview to Revit's own context; say so when it
            // cannot be queued.
            bool queued = ToolManager.RunInRevitContext(a =>
            {
                // The document is read when Revit runs the callback, not when it is queued;
                // without an active document the callback does nothing.
                if (a.ActiveUIDocument?.Document is not Document d) return;
                new PatternGenerator(d, a.ActiveUIDocument)
                    .PreviewPattern(_faces, _options, out _);
            });
            // RunInRevitContext reports whether the work was queued; when it was not, a warning
            // box is shown.
            if (!queued)
                ModernMessageBox.Show(bva.epy.QF(),
                    bva.epy.Qe(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private PetCompanion.Core.Chat.CapabilityResult ApplyCompanionFaces(UIApplication app, IReadOnlyList<Reference> references)
        {
            // Fails unless the window is visible and its document is the active Revit document, so
            // references from another document are never resolved against this one.
            if (!IsVisible || _doc == null || !Equals(_doc, app.ActiveUIDocument?.Document))
                return PetCompanion.Core.Chat.CapabilityResult.Fail(bva.epy.Qf());
            var selected = new List<FaceSelectionItem>();
            // A null reference list is treated as empty and so ends in the failure below; each
            // reference is kept only when it resolves to a face that passes
            // IsFaceSuitableForStraightWall.
            foreach (var reference in references ?? Array.Empty<Reference>())
            {
                var element = _doc.GetElement(reference);
                if (element?.GetGeometryObjectFromReference(reference) is Face face &&
                    IsFaceSuitableForStraightWall(face))
                    selected.Add(new FaceSelectionItem { HostElement = element, FaceReference = reference });
            }
            if (selected.Count == 0) return PetCompanion.Core.Chat.CapabilityResult.Fail(bva.epy.QG());
            // Any cached line layout or line work belongs to the old face set, so it is
            // invalidated before the selection is replaced.
            if (_lineLayout != null || _lineWork != null) InvalidateLineLayout();
            SelectedFaces.Clear();
            SelectedFaces.AddRange(selected);
            if (_wallStatus != null) _wallStatus.Text = selected.Count + bva.epy.OJ();
            // A refresh error is swallowed so that the selection change still reports success.
            try { RequestPreviewRefresh(); } catch { }
            // The payload lists distinct host ids, so three faces on two walls give count 3 and
            // two elements.
            return new PetCompanion.Core.Chat.CapabilityResult(bva.epy.Qg(), bva.epy.QH() + selected.Count.ToString() + bva.epy.Qh(), true,
                JsonSerializer.SerializeToNode(new { objectType = bva.epy.NY(), count = selected.Count,
                    elements = selected.Select(f => f.HostElement.Id.Value.ToString()).Distinct().ToArray()}));
        }

        /// <summary>
        /// A frozen brush is read-only, which lets WPF share it across threads without change
        /// notifications.
        /// </summary>
        private static Brush FrozenBrush(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>Shades a swatch of the given cells as a lit relief (or a
        /// screen), sampled 2×2 per pixel from a signed-distance field.</summary>
        internal static BitmapSource ShadeSoftSwatch(
            List<List<PatternLab.V2>> cells, int w, int h, bool screen,
            double scale = 1.0, int flutes = 0, bool tiled = false)
        {
            // Fine grid, coarse pixels: sub-pixel field, resolved boundary.
            int gw = w * 2 + 1, gh = h * 2 + 1;
            // Tube width and the fluted depth scale together: at scale 1 a tube is 1.7 units wide
            // and two flutes reach 3.4 units into the field.
            var tubeStep = 1.7 * scale;
            var dep = flutes * tubeStep;
            // The field is sampled every half unit, so the 2w+1 by 2h+1 grid spans w by h units,
            // one unit per output pixel.
            var step = 0.5;
            // Drawn relief sits INSIDE its tile: padding reserves a rim, so
            // squares look square instead of swallowing their gaps.
            var thickness = (screen ? 3.0 : 2.6) * scale;
            // At scale 1 with no flutes a relief gets thickness 2.6 and padding 4.6; with two
            // flutes the padding is max(2.6, 3.4) + 2 = 5.4.
            var padding = Math.Max(thickness, dep) + 2.0 * scale;
            // With tiling the swatch is split into three repeats along its longer side; for w = 60
            // the period is 20 units.
            var period = Math.Max(w, h) / 3.0;
            float[] field =
                Tortabex.PatternLab.ReliefEngine.SignedDistance(cells, gw, gh, step, padding);
            var height = new double[gw * gh];
            for (int i = 0; i < height.Length; i++)
            {
                // Flutes add a cosine ripple only where 0 ≤ f ≤ dep, peaking at 0.45 × tubeStep
                // halfway through each tube; at scale 1 that is 0.765 at f = 0.85.
                double f = field[i];
                double col = flutes > 0 && f >= 0 && f <= dep
                    ? 0.5 * (1 - Math.Cos(2 * Math.PI * f / tubeStep)) * tubeStep * 0.45 : 0.0;
                if (screen)
                {
                    // SCREEN: the base rises to a rounded membrane of the
                    // given thickness; outside the cells stays open.
                    double t = Math.Max(0, Math.Min(1, f / thickness));
                    double c = 1 - t;
                    // Negative field values get -1, which the shading loop paints as the open
                    // background colour; otherwise height rises along a quarter circle from 0 at f
                    // = 0 to the full thickness at f ≥ thickness.
                    height[i] = f < 0 ? -1.0
                        : (Math.Sqrt(Math.Max(0, 1 - c * c)) * thickness) - col;
                }
                else
                {
                    // RELIEF: a cos-taper — a tile is a small bump, the
                    // background the flat base.
                    double t = Math.Max(0, Math.Min(1, -f / thickness));
                    // f ≥ 0 gives the full 1.2 × thickness, f ≤ -thickness gives 0, and the cosine
                    // blends in between: at thickness 2.6 the peak is 3.12, and f = -1.3 gives
                    // 1.56.
                    height[i] = 0.5 * (1 + Math.Cos(Math.PI * t))
                        * thickness * 1.2 - col;
                }

                if (tiled)
                {
                    // Simple grouping: the two inner lines of a 3×3 grid
                    // lose their relief, giving a readable repeat.
                    int bx = i % gw, by = i / gw;
                    double px = bx * step, py = by * step;
                    double cx = Math.Abs(px - Math.Round(px / period) * period);
                    double cy = Math.Abs(py - Math.Round(py / period) * period);
                    bool interiorX = Math.Round(px / period) > 0
                        && Math.Round(px / period) < 3;
                    bool interiorY = Math.Round(py / period) > 0
                        && Math.Round(py / period) < 3;
                    if ((interiorX && cx < 0.9 * scale) ||
                        (interiorY && cy < 0.9 * scale))
                        height[i] = screen ? -1.0 : 0.0;
                }
            }

            int pw = w, ph = h;
            // Light from above-left.
            double lx = -0.55, ly = 0.6, lz = 0.58;
            double ll = Math.Sqrt(lx * lx + ly * ly + lz * lz);
            lx /= ll; ly /= ll; lz /= ll;
            var px8 = new byte[pw * ph * 4];
            for (int py = 0; py < ph; py++)
                for (int x = 0; x < w; x++)
                {
                    double ar = 0, ag = 0, ab2 = 0;
                    for (int sy = 0; sy < 2; sy++)
                        for (int sx = 0; sx < 2; sx++)
                        {
                            // Clamping to gw-2 and gh-2 keeps the right and upper neighbours used
                            // for the slopes inside the grid.
                            int gx = Math.Min(gw - 2, x * 2 + sx);
                            // Pixel rows are flipped so grid row 0 is the bottom of the image.
                            int gy = Math.Min(gh - 2, (ph - 1 - py) * 2 + sy) * gw + gx;
                            // An open screen sample adds the bare base colour (19, 38, 75) with no
                            // lighting.
                            if (screen && height[gy] < 0)
                            { ar += 19; ag += 38; ab2 += 75; continue; }
                            double dx = (height[gy + 1] - height[gy]) / step;
                            double dy = (height[gy + gw] - height[gy]) / step;
                            double nx = -dx, ny = -dy, nz = 1.0;
                            double nl = Math.Sqrt(nx * nx + ny * ny + 1);
                            double dot = Math.Max(0, (nx * lx + ny * ly + nz * lz) / nl);
                            double u = Math.Max(0,
                                Math.Min(1, dot / lz));
                            // Brightness u is lifted to a 0.12 floor and curved by 1.4: u = 1 adds
                            // 236, 217 and 180 for white (255, 255, 255), and u = 0 gives about
                            // (47, 64, 97).
                            u = 0.12 + 0.88 * Math.Pow(u, 1.4);
                            ar += 19 + 236 * u; ag += 38 + 217 * u; ab2 += 75 + 180 * u;
                        }
                    // The four sub-samples are summed and divided by 4, so each pixel is the
                    // average of its 2×2 block.
                    const int q = 4;
                    int idx = (py * w + x) * 4;
                    // Bgr32 stores blue first, so blue, green and red go into bytes 0, 1 and 2,
                    // and byte 3 is set to 255.
                    px8[idx] = (byte)Math.Min(255, ab2 / q);
                    px8[idx + 1] = (byte)Math.Min(255, ag / q);
                    px8[idx + 2] = (byte)Math.Min(255, ar / q);
                    px8[idx + 3] = 255;
                }
            // The stride is w × 4 bytes, one Bgr32 pixel per column.
            var soft = BitmapSource.Create(w, h, 96, 96,
                PixelFormats.Bgr32, null, px8, w * 4);
            // Freezing makes the bitmap read-only so it can be handed to other threads.
            soft.Freeze();
            return soft;
        }
    }
}
