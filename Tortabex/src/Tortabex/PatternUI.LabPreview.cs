/*
 * Drives the Pattern Lab side of the pattern dialog: it reads the lab panel's controls into
 * PatternOptions and LabSettings, shows or hides the panel's rows for the chosen pattern type and
 * driver, draws a live preview, and saves or restores the panel's state as JSON. FillLabOptions is
 * the single reader of the controls, and both ApplyCustomDriver and DrawLabPreview go through it,
 * so the same clamps and fallbacks apply everywhere. Percent-like slider and box values become
 * 0..1 fractions by clamping to 0..RowLabelWidth and dividing by RowLabelWidth. Code that writes
 * controls in bulk sets _labSuppressEvents around the writes and then calls UpdateLabRows to bring
 * row visibility back in line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Tortabex.PatternLab;

namespace Tortabex
{
    public partial class PatternUI
    {
        // ---------- Pattern Lab panel ----------
        private void ApplyCustomDriver(LabSettings s)
        {
            // Without the panel there are no controls to read, so the settings are left untouched.
            if (_labPanel == null || s == null) return;
            // A throwaway options object is filled from the live controls so the driver fields
            // follow the same parsing and fallbacks as a full build.
            var o = new PatternOptions();
            FillLabOptions(o);
            s.Driver = PatternLabCatalog.ParseDriver(o.LabDriver);
            // Clamp to 0..RowLabelWidth, then divide, giving a 0..1 fraction: a value of half
            // RowLabelWidth becomes 0.5, and negative input becomes 0.
            s.DriverX = Math.Max(0, Math.Min(RowLabelWidth, o.LabDriverX)) / RowLabelWidth;
            s.DriverY = Math.Max(0, Math.Min(RowLabelWidth, o.LabDriverY)) / RowLabelWidth;
            s.DriverAngleDeg = o.LabDriverAngle;
            s.DriverReach = Math.Max(0, Math.Min(RowLabelWidth, o.LabDriverReach)) / RowLabelWidth;
            s.Text = o.LabText;
            s.ImagePath = o.LabImagePath;
            s.Invert = o.LabInvert;
            s.Seed = o.LabSeed;
            s.CustomFade = Math.Max(0, Math.Min(RowLabelWidth, o.LabCustomFade)) / RowLabelWidth;
        }

        private LabDriver CurrentLabDriver()
        {
            // The driver is parsed from the selected item's displayed Content, not its Tag, so the
            // item text has to be something ParseDriver accepts.
            var tag = (_labDriverCb?.SelectedItem as ComboBoxItem)?.Content?.ToString();
            return PatternLabCatalog.ParseDriver(tag);
        }

        /// <summary>
        /// Falls back when nothing is selected, the item is not a ComboBoxItem, or its Tag is not a
        /// string.
        /// </summary>
        private static string ComboTag(ComboBox cb, string fallback)
            => (cb?.SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;

        private static void SelectTag(ComboBox cb, string tag)
        {
            // The first item whose string Tag matches is selected; with no match the current
            // selection stays as it is.
            if (cb == null || tag == null) return;
            for (int j = 0; j < cb.Items.Count; j++)
                if (((cb.Items[j] as ComboBoxItem)?.Tag as string) == tag) { cb.SelectedIndex = j; return; }
        }

        private void UpdateLabRows()
        {
            // Local helper that maps a flag to Visible or Collapsed; Collapsed also frees the
            // row's layout space.
            Visibility V(bool g) => g ? Visibility.Visible : Visibility.Collapsed;
            // The core rows must exist before anything is toggled; the motif and fade rows are
            // null-checked on their own further down.
            if (_labPanel == null || _labDriverRow == null || _labDepthRow == null) return;
            var type = CurrentPatternTypeName();
            if (_labMotifRow != null)
            {
                // Both motif rows are shown only for the type that equals bva.epy.Pd().
                bool moldShapes = type == bva.epy.Pd();
                _labMotifRow.Visibility = moldShapes ? Visibility.Visible : Visibility.Collapsed;
                _labMotifDriveRow.Visibility = moldShapes ? Visibility.Visible : Visibility.Collapsed;
                if (moldShapes)
                {
                    // the drive picker reads the filled shape's meaning
                    string sh = ComboTag(_labMotifCb, bva.epy.ol());
                    // The tooltip is built from localized pieces and ends with the localized
                    // meaning of the selected shape, so it follows each shape change as long as
                    // this method runs again.
                    _labMotifDriveCb.ToolTip =
                        PixyLocalizer.T(bva.epy.oN()) +
                        bva.epy.CY() +
                        PixyLocalizer.T(bva.epy.PE()) +
                        bva.epy.Pe() + PixyLocalizer.T(MotifCatalog.ShapeMeaning(sh)) + bva.epy.aD();
                }
            }
            var d = CurrentLabDriver();
            // Types that IgnoresDriver reports on hide the whole driver row.
            bool custom = !PatternLabCatalog.IgnoresDriver(type);
            _labDriverRow.Visibility = V(custom);
            // Position fields matter for the Point, Line and WaveBand drivers, and are also shown
            // for two specific types even when the driver is ignored.
            bool pos = (custom && (d == LabDriver.Point || d == LabDriver.Line || d == LabDriver.WaveBand))
                       || type == bva.epy.PF() || type == bva.epy.Pf();
            _labDriverPosRow.Visibility = V(pos);
            // Reach is hidden for drivers that take no distance setting: Line, Image, Text,
            // Shadows and None.
            _labReachRow.Visibility = V(custom && d != LabDriver.Line && d != LabDriver.Image
                                        && d != LabDriver.Text && d != LabDriver.Shadows
                                        && d != LabDriver.None);
            // The text box is shown either for one specific type or when a custom-driver type uses
            // the Text driver.
            _labTextRow.Visibility = V(type == bva.epy.PG() || (custom && d == LabDriver.Text));
            _labImageRow.Visibility = V(custom && d == LabDriver.Image);
            _labDepthRow.Visibility = PatternLabCatalog.IsAlwaysSolid(type)
                                      || type == bva.epy.Pf()
                ? Visibility.Visible : Visibility.Collapsed;
            // The fade slider belongs only to custom types.
            if (_labFadeRow != null) _labFadeRow.Visibility = V(IsCustomType(type));
            // The driver card is touched only for lab types, so its state for other types stays as
            // ApplyLabVisibility left it.
            if (_labDriverCard != null && IsLabType(type))
                _labDriverCard.Visibility = V(custom || type == bva.epy.PG());
            ApplyCustomVisibility(type);
        }

        // Lab type selected - show the panel, hide the controls that mean
        // nothing to it. Fresh defaults come with a new selection, never
        // with a live edit.
        private void ApplyLabVisibility(string type, bool newSelection)
        {
            // Nothing to show or hide when the lab panel was never built.
            if (_labPanel == null) return;
            bool lab = IsLabType(type);
            // The ordinary scale, spacing, fade and random controls take the opposite visibility
            // to the lab panel.
            var shown = lab ? Visibility.Collapsed : Visibility.Visible;
            _labPanel.Visibility = lab ? Visibility.Visible : Visibility.Collapsed;
            if (_scaleLabel != null) _scaleLabel.Visibility = shown;
            if (_scaleGrid != null) _scaleGrid.Visibility = shown;
            if (_spacingLabel != null) _spacingLabel.Visibility = shown;
            if (_spacingTextbox != null) _spacingTextbox.Visibility = shown;
            if (_fadeCardBorder != null) _fadeCardBorder.Visibility = shown;
            if (_randomCardBorder != null) _randomCardBorder.Visibility = shown;
            if (_labDriverCard != null)
                _labDriverCard.Visibility = lab ? Visibility.Visible : Visibility.Collapsed;
            if (_labOptionsCard != null)
                _labOptionsCard.Visibility = lab ? Visibility.Visible : Visibility.Collapsed;
            if (!lab)
            {
                // Non-lab types skip the lab defaults and row updates entirely.
                ApplyCustomVisibility(type);
                return;
            }
            if (newSelection)
            {
                // Writing default values would otherwise fire change handlers as if the user had
                // edited them; finally clears the flag even if a write throws.
                _labSuppressEvents = true;
                try
                {
                    // Invariant culture keeps a decimal point in the box, which LabNum reads back
                    // on any locale.
                    _labCellTb.Text = PatternLabCatalog.DefaultCellCm(type)
                                          .ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // The enum value is used as the combo index, so the combo's items must be
                    // listed in the same order as LabDriver.
                    _labDriverCb.SelectedIndex = (int)PatternLabCatalog.DefaultDriver(type);
                    if (type == bva.epy.PG())
                    {
                        // The sample text of the two text-based types is swapped: a box still
                        // holding the other type's default, or blank, gets this type's default,
                        // while user-typed text is kept.
                        if (_labTextTb.Text == bva.epy.ow() || string.IsNullOrWhiteSpace(_labTextTb.Text))
                            _labTextTb.Text = bva.epy.Pg();
                    }
                    if (type == bva.epy.PH())
                    {
                        if (_labTextTb.Text == bva.epy.Pg() || string.IsNullOrWhiteSpace(_labTextTb.Text))
                            _labTextTb.Text = bva.epy.ow();
                    }
                }
                finally { _labSuppressEvents = false; }
            }
            // Runs after the defaults are written so row visibility follows the freshly selected
            // driver.
            UpdateLabRows();
            // Picking a custom type with an editor already open redraws its
            // lines at once - no need to hit Refresh to see them.
            if (newSelection && IsCustomType(type) && CustomDef.NativeLines
                && SelectedFaces.Count == 1
                && (_lineSources.Count > 0 || CustomDef.Shapes.Count > 0))
                QueueLines(LineAction.Refresh);
        }

        // numeric boxes accept a decimal point even on a locale that
        // writes 30,5
        private static double LabNum(TextBox tb, double fallback)
        {
            // Null box or null text falls back to bva.epy.cD() before parsing.
            string text = tb?.Text?.Trim() ?? bva.epy.cD();
            // The user's culture is tried first; Float style forbids group separators, so on a
            // comma-decimal culture "30.5" fails here and then parses as 30.5 under the invariant
            // culture below.
            if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.CurrentCulture, out var v)) return v;
            if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
            // Blank or unparseable input yields the caller's fallback rather than an error.
            return fallback;
        }

        // sizing comes out in centimetres whatever the project units
        private void FillLabOptions(PatternOptions o)
        {
            if (_labPanel == null || o == null) return;
            // Minimums keep geometry usable: a cell of 1 becomes 2 cm, a rib of 0.1 becomes 0.5
            // cm, and the depth below has a floor of 1 cm.
            o.LabCellCm = Math.Max(2, LabNum(_labCellTb, 30));
            o.LabRibCm = Math.Max(0.5, LabNum(_labRibTb, 2));
            // Slider values are stored raw here; the 0..RowLabelWidth clamping to fractions
            // happens where LabSettings are built.
            o.LabVariation = _labVarSlider.Value;
            o.LabDriver = PatternLabCatalog.DriverName(CurrentLabDriver());
            o.LabDriverX = LabNum(_labXTb, 35);
            o.LabDriverY = LabNum(_labYTb, 50);
            o.LabDriverAngle = LabNum(_labAngleTb, 0);
            o.LabDriverReach = _labReachSlider.Value;
            o.LabCustomFade = _labFadeSlider?.Value ?? 0;
            o.LabText = _labTextTb.Text;
            // Surrounding double quotes are stripped, as a pasted path often carries them.
            o.LabImagePath = _labImageTb.Text?.Trim().Trim('"');
            o.LabInvert = _labInvertCb.IsChecked == true;
            o.LabDepthCm = Math.Max(1, LabNum(_labDepthTb, 15));
            // The cast drops any fraction, so a seed of 7.9 becomes 7.
            o.LabSeed = (int)LabNum(_labSeedTb, 7);
            // Null when there is no active cage.
            o.CageData = ActiveCage?.Serialize();
            o.LabMotifGrid = ComboTag(_labMotifGridCb, bva.epy.ok());
            o.LabMotif = ComboTag(_labMotifCb, bva.epy.ol());
            o.LabMotifDrive = ComboTag(_labMotifDriveCb, bva.epy.om());
            // A custom-drawn wall rides inside the options, so a re-fired
            // edit rebuilds it exactly instead of recomputing it.
            o.PreparedDrawing = IsCustomType(o.PatternType) ? _lineLayout : null;
            // The definition JSON is sent when either the selected type or the options' own type
            // is custom.
            o.LabCustomJson = IsCustomType(CurrentPatternTypeName()) || IsCustomType(o.PatternType)
                ? CustomDef.ToJson() : null;
            // Softening options are added last on the same object.
            FillSoftOptions(o);
        }

        // live preview of what the panel would make
        private void DrawLabPreview(string type)
        {
            // Clearing first means a failed or skipped draw leaves an empty preview, not a stale
            // one.
            if (_patternPreview == null) return;
            _patternPreview.Children.Clear();
            try
            {
                // a drawn line pattern previews as its own geometry; the lab
                // engine knows nothing about it
                if (IsCustomType(type) && CustomDef.NativeLines)
                {
                    // Thumbnails and an unbuilt layout draw nothing, and the early return below
                    // still skips the lab engine.
                    if (!_labThumbnail && _lineLayout != null)
                    {
                        // Uniform fit of the line frame into the preview box.
                        double lineScale = Math.Min(_patternPreview.Width / _lineFrameWidth,
                                                    _patternPreview.Height / _lineFrameHeight);
                        // The Y axis is flipped because layout points grow upward while canvas
                        // points grow downward.
                        Point MapPt(PatternLab.V2 q) => new Point(q.X * lineScale, (_lineFrameHeight - q.Y) * lineScale);
                        foreach (var region in _lineLayout.PanelRegions.Concat(_lineLayout.Solids))
                        {
                            // Even-odd filling turns each inner loop into a hole in its outer
                            // region.
                            var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
                            using (var ctx = g.Open())
                                foreach (var lp in new[] { region.Pts }.Concat(region.InnerLoops ?? new List<List<V2>>()))
                                {
                                    // Each loop starts at its first point and is closed and
                                    // filled.
                                    ctx.BeginFigure(MapPt(lp[0]), true, true);
                                    ctx.PolyLineTo(lp.Skip(1).Select(MapPt).ToList(), true, false);
                                }
                            // Frozen geometry cannot change later and is cheaper for WPF to
                            // render.
                            g.Freeze();
                            _patternPreview.Children.Add(new Path { Data = g, Fill = LabNavyBrush });
                        }
                    }
                    return;
                }
                // Holes are created unless the checkbox is explicitly unchecked, so a missing
                // checkbox still means holes.
                var o = new PatternOptions { PatternType = type, CreateHoles = _createHolesCheckbox?.IsChecked != false };
                FillLabOptions(o);
                FillOpenAreaOptions(o);
                // the preview face is an arbitrary square
                const double side = 7.874015748031495;
                // The same clamp-and-divide rule as ApplyCustomDriver turns slider-style values
                // into 0..1 fractions; centimetre values are multiplied by 0.0328084 to give feet.
                var settings = new LabSettings
                {
                    Pattern = type,
                    Width = side, Height = side,
                    CellFt = o.LabCellCm * 0.0328084,
                    RibFt = o.LabRibCm * 0.0328084,
                    Variation = Math.Max(0, Math.Min(RowLabelWidth, o.LabVariation)) / RowLabelWidth,
                    Seed = o.LabSeed,
                    Invert = o.LabInvert,
                    Driver = PatternLabCatalog.ParseDriver(o.LabDriver),
                    DriverX = Math.Max(0, Math.Min(RowLabelWidth, o.LabDriverX)) / RowLabelWidth,
                    DriverY = Math.Max(0, Math.Min(RowLabelWidth, o.LabDriverY)) / RowLabelWidth,
                    DriverAngleDeg = o.LabDriverAngle,
                    DriverReach = Math.Max(0, Math.Min(RowLabelWidth, o.LabDriverReach)) / RowLabelWidth,
                    Text = o.LabText,
                    ImagePath = o.LabImagePath,
                    AsSolids = !o.CreateHoles,
                    CustomFade = Math.Max(0, Math.Min(RowLabelWidth, o.LabCustomFade)) / RowLabelWidth,
                    MaxPieces = 2500, // a preview, not a production cut
                    MotifGrid = o.LabMotifGrid,
                    Motif = o.LabMotif,
                    MotifDrive = o.LabMotifDrive,
                    OpenAreaZoning = o.OpenAreaZoning,
                    OpenAreaTargets = o.OpenAreaTargets,
                    // only the main preview carries the cage
                    Cage = _labSkipCage || _patternPreview != _mainPatternPreview
                        ? null : PatternCage.Active(o.CageData),
                    Custom = IsCustomType(type) ? CustomDef : null
                };
                // Category thumbnails use the type's own defaults; the
                // panel's live values are for settings.
                if (_labThumbnail)
                {
                    // Thumbnails replace every user value with fixed values so each category shows
                    // its own look regardless of the panel.
                    settings.CellFt = PatternLabCatalog.DefaultCellCm(type) * 0.0328084;
                    // The rib is 15% of the cell, capped at 0.0984252 feet.
                    settings.RibFt = Math.Min(settings.CellFt * 0.15, 0.0984252);
                    settings.Variation = 0.75;
                    settings.Seed = 7;
                    settings.Invert = false;
                    settings.Driver = PatternLabCatalog.DefaultDriver(type);
                    settings.DriverX = 0.5; settings.DriverY = 0.5; settings.DriverAngleDeg = 30;
                    settings.DriverReach = 0.6;
                    settings.Text = type == bva.epy.PG() ? bva.epy.Ph() : bva.epy.ow();
                    settings.ImagePath = null;
                    settings.AsSolids = PatternLabCatalog.IsAlwaysSolid(type);
                    settings.Cage = null;
                    settings.MaxPieces = 1500;
                    settings.LowDetail = true;
                    settings.OpenAreaZoning = null;
                    settings.OpenAreaTargets = null;
                }
                // The Shadows driver needs a field; if none was set, a sample slope is used that
                // rises across and up the square, about 0.49 feet at the origin and about 1.54
                // feet at the far corner.
                if (settings.Driver == LabDriver.Shadows && settings.ShadowField == null)
                {
                    double sd = side;
                    settings.ShadowField = (px, py) =>
                        (15 + 18 * px / sd + 14 * (py / sd)) * 0.0328084;
                }
                if (settings.Driver == LabDriver.OpeningsAndFloors)
                {
                    // Two sample rectangles, given as fractions of the side, stand in for the
                    // openings, with one floor line at half height.
                    settings.Openings = new List<List<V2>>
                    {
                        new List<V2> { new V2(side*0.12, side*0.58), new V2(side*0.42, side*0.58),
                                       new V2(side*0.42, side*0.90), new V2(side*0.12, side*0.90) },
                        new List<V2> { new V2(side*0.58, side*0.10), new V2(side*0.88, side*0.10),
                                       new V2(side*0.88, side*0.42), new V2(side*0.58, side*0.42) }
                    };
                    settings.FloorLines = new List<double> { side * 0.5 };
                }
                // Every branch above has finished adjusting settings by this point.
                var r = PatternLabEngine.Generate(settings);
                // Only the main, non-thumbnail preview updates the custom summary with the
                // engine's warning.
                if (IsCustomType(type) && !_labThumbnail
                    && _patternPreview == _mainPatternPreview)
                    UpdateCustomSummary(r.Warning);
                double boxW = _patternPreview.Width, boxH = _patternPreview.Height;
                // Uniform scale from the square to the smaller box dimension, with the same Y flip
                // as the line preview.
                double scale = Math.Min(boxW, boxH) / side;
                Point P(V2 q) => new Point(q.X * scale, (side - q.Y) * scale);
                // a face of many small pieces gets a thinner outline
                double stroke = r.Holes.Count + r.Solids.Count > 400 ? 0.6 : 1.0;
                // Holes are drawn first as outlines, so the fills added later sit above them.
                foreach (var h in r.Holes)
                    _patternPreview.Children.Add(new Polygon
                    {
                        Points = new PointCollection(h.Pts.Select(P)),
                        Fill = System.Windows.Media.Brushes.Transparent,
                        Stroke = LabNavyBrush, StrokeThickness = stroke
                    });
                // second-layer pieces show only inside the holes
                var recut = r.Solids.Where(p => p.Layer == 1).ToList();
                // The clip is the union of all hole outlines under Nonzero filling, so layer-1
                // pieces appear only inside some hole.
                if (recut.Count > 0 && r.Holes.Count > 0)
                {
                    var clip = new GeometryGroup { FillRule = FillRule.Nonzero };
                    foreach (var reg in r.Holes)
                        clip.Children.Add(new PathGeometry(new[]
                        {
                            new PathFigure(P(reg.Pts[0]),
                                new[] { new PolyLineSegment(reg.Pts.Skip(1).Select(P), false) }, true)
                        }));
                    // The clipping canvas spans the whole preview box so its coordinates match the
                    // outer canvas.
                    var clipped = new Canvas { Width = boxW, Height = boxH, Clip = clip };
                    foreach (var p in recut)
                        clipped.Children.Add(new Polygon
                        {
                            Points = new PointCollection(p.Pts.Select(P)),
                            Fill = LabNavySoft
                        });
                    _patternPreview.Children.Add(clipped);
                }
                foreach (var p in r.Solids.Where(p => p.Layer == 0))
                {
                    // Opacity follows depth clamped to 0..1: depth 0 gives 0.45, depth 0.5 gives
                    // 0.725, depth 1 gives 1.0.
                    var dark = new SolidColorBrush(LabNavy) { Opacity = 0.45 + 0.55 * Math.Max(0, Math.Min(1, p.Depth)) };
                    _patternPreview.Children.Add(new Polygon
                    {
                        Points = new PointCollection(p.Pts.Select(P)),
                        Fill = dark, Stroke = LabNavyBrush, StrokeThickness = 0.4
                    });
                }
                // Swatch lines are drawn faint and thin on top of the pieces.
                foreach (var sl in r.SwatchLines)
                    _patternPreview.Children.Add(new Line
                    {
                        X1 = P(sl.Item1).X, Y1 = P(sl.Item1).Y,
                        X2 = P(sl.Item2).X, Y2 = P(sl.Item2).Y,
                        Stroke = LabNavyFaint, StrokeThickness = 0.5
                    });
                // the sample openings as dashed outlines
                if (settings.Openings != null)
                    foreach (var loop in settings.Openings)
                        _patternPreview.Children.Add(new Polygon
                        {
                            Points = new PointCollection(loop.Select(P)),
                            Stroke = LabNavyBrush, StrokeThickness = 1,
                            Fill = null, StrokeDashArray = new DoubleCollection { 3, 2 }
                        });
            }
            catch
            {
                // a preview failing must never take down the panel
            }
        }

        // ---------- Per-library UI state ----------
        // The dialog's Pattern box controls and the Pattern Lab panel
        // serialize to one JSON blob.
        private string GetLabStateJson()
        {
            // No panel means no state to save; the caller gets null.
            if (_labPanel == null) return null;
            try
            {
                // Softening settings are read through their own helpers and stored flat beside the
                // lab fields.
                var (depthStyle, softDepth, softRound, softGap, softDetail) = GetSoftState();
                var (softFlutes, softFluteW, softTile, softJoint) = GetSoftExtras();
                // Box contents are stored as raw text, so a later restore shows exactly what was
                // typed, even input that failed to parse.
                return System.Text.Json.JsonSerializer.Serialize(new LabUiState
                {
                    Cell = _labCellTb.Text,
                    Rib = _labRibTb.Text,
                    Variation = _labVarSlider.Value,
                    Driver = PatternLabCatalog.DriverName(CurrentLabDriver()),
                    X = _labXTb.Text,
                    Y = _labYTb.Text,
                    Angle = _labAngleTb.Text,
                    Reach = _labReachSlider.Value,
                    Fade = _labFadeSlider?.Value ?? 0,
                    Text = _labTextTb.Text,
                    Image = _labImageTb.Text,
                    Depth = _labDepthTb.Text,
                    Seed = _labSeedTb.Text,
                    Invert = _labInvertCb.IsChecked == true,
                    Cage = _cage?.Serialize(),
                    CageOn = _cageOn,
                    MotifGrid = ComboTag(_labMotifGridCb, null),
                    Motif = ComboTag(_labMotifCb, null),
                    MotifDrive = ComboTag(_labMotifDriveCb, null),
                    DepthStyle = depthStyle,
                    SoftDepth = softDepth,
                    SoftRound = softRound,
                    SoftGap = softGap,
                    SoftDetail = softDetail,
                    SoftFlutes = softFlutes,
                    SoftFluteW = softFluteW,
                    SoftTile = softTile,
                    SoftJoint = softJoint,
                    Custom = _customDef?.ToJson(),
                    CustomId = _customLibraryId
                });
            }
            catch { return null; }
        }

        // Restore the dialog's controls from a saved blob.
        private void ApplyLabStateJson(string json)
        {
            // Nothing is restored without the panel or for a blank blob.
            if (_labPanel == null || string.IsNullOrWhiteSpace(json)) return;
            try
            {
                // A JSON literal null deserializes to null and is ignored; finally still runs.
                var s = System.Text.Json.JsonSerializer.Deserialize<LabUiState>(json);
                if (s == null) return;
                // Handlers stay quiet while many controls are written; finally turns them back on
                // and refreshes the rows.
                _labSuppressEvents = true;
                // Null text fields keep the current box contents.
                _labCellTb.Text = s.Cell ?? _labCellTb.Text;
                _labRibTb.Text = s.Rib ?? _labRibTb.Text;
                _labVarSlider.Value = s.Variation;
                // As when a type is first chosen, the driver enum is used directly as the combo
                // index.
                _labDriverCb.SelectedIndex = (int)PatternLabCatalog.ParseDriver(s.Driver);
                _labXTb.Text = s.X ?? _labXTb.Text;
                _labYTb.Text = s.Y ?? _labYTb.Text;
                _labAngleTb.Text = s.Angle ?? _labAngleTb.Text;
                _labReachSlider.Value = s.Reach;
                if (_labFadeSlider != null) _labFadeSlider.Value = s.Fade;
                _labTextTb.Text = s.Text ?? _labTextTb.Text;
                // Unlike the other boxes, a missing image path resets the box to bva.epy.cD()
                // rather than keeping the old path.
                _labImageTb.Text = s.Image ?? bva.epy.cD();
                _labDepthTb.Text = s.Depth ?? _labDepthTb.Text;
                _labSeedTb.Text = s.Seed ?? _labSeedTb.Text;
                _labInvertCb.IsChecked = s.Invert;
                // A cage that does not parse keeps the current one.
                _cage = PatternCage.Parse(s.Cage) ?? _cage;
                _cageOn = s.CageOn;
                SelectTag(_labMotifGridCb, s.MotifGrid);
                SelectTag(_labMotifCb, s.Motif);
                SelectTag(_labMotifDriveCb, s.MotifDrive);
                // Softening state is applied only when a depth style was saved; the extras are
                // applied either way.
                if (s.DepthStyle != null)
                    ApplySoftState(s.DepthStyle, s.SoftDepth, s.SoftRound, s.SoftGap, s.SoftDetail);
                ApplySoftExtras(s.SoftFlutes, s.SoftFluteW, s.SoftTile, s.SoftJoint);
                var def = CustomPatternDefinition.Parse(s.Custom);
                if (def != null)
                {
                    // The old definition's line sources are dropped before the parsed definition
                    // replaces it, and the drawing controls, library list and summary are then
                    // refreshed from it.
                    ForgetLineSources();
                    _customDef = def;
                    SyncDrawingControls();
                    _customLibraryId = s.CustomId;
                    FillCustomLibrary();
                    UpdateCustomSummary(null);
                }
                UpdateCageRow();
            }
            catch { /* keep the type's defaults if a blob is unreadable */ }
            finally
            {
                // Runs on success, early return and failure alike, so rows always match whatever
                // the controls now hold.
                _labSuppressEvents = false;
                UpdateLabRows();
            }
        }
    }
}
