using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Tortabex.Pet.ToolSettings;

namespace Tortabex
{
    public partial class PatternUI : Window
    {
        internal static void RestLocalAi()
        {
            // When the local AI cannot be rested directly, the rest is recorded here as a
            // ten-minute hold instead.
            if (!StructuredAiCompatibility.TryRestLocal(
                    Pet.PixyPetHost.LocalAi, TimeSpan.FromMinutes(10)))
                s_aiRestUntil = DateTime.UtcNow.AddMinutes(10);
        }
        // =========================================================
        // Tool home "Explore" entry: pill linking into the AI suggestions page.
        // The pill always reads "AI Creative Assistant"; its tooltip says whether an AI provider
        // is already available for this tool or still has to be chosen and connected.
        // =========================================================
        private void UpdateExploreEntry()
        {
            if (_exploreEntryText == null) return;
            PetCompanion.Core.Ai.ToolAiRoute route = AiRoute(out PetCompanion.Core.Ai.SmartPet brain, false);
            bool has = route != PetCompanion.Core.Ai.ToolAiRoute.None;
            _exploreEntryText.Text = PixyLocalizer.T("AI Creative Assistant");
            // The sparkle plays only on the change from no provider to a provider, not on every
            // refresh.
            if (has && !_exploreWasAi) PixyMotion.Twinkle(_exploreSparkle, 2);
            _exploreWasAi = has;
            _exploreEntryPill.ToolTip = !has
                ? PixyLocalizer.T("Choose and connect the AI service this tool can use.")
                : PixyLocalizer.T("Open AI suggestions and choose a generation direction.")
                    + (StructuredAiCompatibility.CloudNote(route) is { } note
                        ? "\n" + note
                        : "");
            // Follow the local AI's change event so the entry refreshes when its state changes.
            if (brain is not null && !ReferenceEquals(brain, _watchedAi))
            {
                if (_watchedAi is not null) _watchedAi.Changed -= OnLocalAiChanged;
                _watchedAi = brain;
                brain.Changed += OnLocalAiChanged;
                Closed += (_, _) => brain.Changed -= OnLocalAiChanged;
            }
        }
        private void OnLocalAiChanged()
        {
            // The change event may arrive off the UI thread, so the refresh is marshalled to the
            // dispatcher. Failures, such as a dispatcher that has already shut down, are
            // swallowed.
            try { Dispatcher.BeginInvoke((Action)(() =>
            {
                // Refresh whichever surface is live, so a download finishing in the background
                // updates the tool's home button without a reopen.
                UpdateExploreEntry();
                _aiPage?.AiStateChanged();
            })); }
            catch { }
        }
        private void OpenExploreEntry()
        {
            if (AiRoute(out _, false) != PetCompanion.Core.Ai.ToolAiRoute.None)
                OpenAiSuggestions();                 // provider already staged for this tool — straight to brainstorm
            else
                SysaVikGate.ShowNeeded(
                    "AI Creative Assistant", false,
                    ("Open to Explore", OpenExplorer));  // nothing staged yet — the explorer presents the models
        }
        private void OpenAiSuggestions()
        {
            if (SelectedFaces.Count == 0) { ModernMessageBox.Show(PixyLocalizer.T("Select a surface to use suggestions."), "AI Creative Assistant", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            try { ShowAiSuggestionsPage(); }
            catch (Exception ex) { _aiPage = null; ModernMessageBox.Show(PixyLocalizer.T("Couldn't open AI suggestions: ") + ex.Message, "AI Creative Assistant", MessageBoxButton.OK, MessageBoxImage.Information); OpenExplorer(); }
        }

        // Page 2's secondary entry: lets the user step around Page 3 to edit the directed
        // parameters directly, without losing this surface.
        internal void OpenExplorerManually() { OpenExplorer(); }

        // Read the selected surface in Revit, then hand the brief to the caller.
        internal void ReadSurfaceBrief(Action<PatternSurfaceBrief, string> done)
        {
            FaceSelectionItem item = SelectedFaces.FirstOrDefault();
            // The panel text is read here, before the Revit callback, since the callback may run
            // outside the UI thread.
            string pattern = CurrentText(bva.epy.pf()), mode = CurrentText(bva.epy.pG());
            // done is called exactly once: with the brief, with the error message from the
            // callback, or with the not-ready message when the Revit context can't be entered.
            if (!ToolManager.RunInRevitContext(app => {
                    try
                    {
                        if (item == null || item.SelectedFaceReferences.Count == 0)
                            throw new InvalidOperationException(PixyLocalizer.T("Select a surface to use suggestions."));
                        Autodesk.Revit.DB.Document doc = item.Doc;
                        Autodesk.Revit.DB.Reference faceRef = item.SelectedFaceReferences[0];
                        PatternSurfaceBrief brief = Analyse(doc, doc.GetElement(item.ElementId), doc.GetElement(faceRef)?.GetGeometryObjectFromReference(faceRef) as Autodesk.Revit.DB.Face);
                        brief.CurrentPattern = pattern;
                        brief.CurrentMode = string.IsNullOrWhiteSpace(mode) ? "Open" : mode;
                        done(brief, "");
                    }
                    catch (Exception ex) { done(null, ex.Message); }
                }))
                done(null, "Revit isn't ready to read the surface yet.");
        }
        // Work out how big the face really is: net area after openings, the opening share,
        // the corner count and a rough shape from how much of its bounding box the outline fills.
        private static PatternSurfaceBrief Analyse(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element host, Autodesk.Revit.DB.Face face)
        {
            PatternGenerator.SurfaceLabFrame f = PatternGenerator.BuildSurfaceLabFrame(face);
            double aOut = Math.Abs(PatternLab.Geo.SignedArea(f.Outer));
            double aCut = f.Openings.Sum(o => Math.Abs(PatternLab.Geo.SignedArea(o)));
            var brief = new PatternSurfaceBrief
            {
                Host = host?.Category?.Name ?? host?.GetType().Name ?? "unknown host",
                Planar = face is Autodesk.Revit.DB.PlanarFace,
                WidthM = f.W * 0.3048, HeightM = f.H * 0.3048,
                AreaM2 = Math.Max(0, aOut - aCut) * 0.3048 * 0.3048,
                Openings = f.Openings.Count,
                OpeningShare = aOut > 1e-9 ? aCut / aOut : 0,
                Corners = Corners(f.Outer),
            };
            // Fill is the outline's area over its bounding box; a degenerate zero-size box counts
            // as fully filled rather than dividing by zero. Example: a circle fills π/4 ≈ 0.785 of
            // its box, so it lands in "Irregular".
            double fill = f.W * f.H > 1e-9 ? aOut / (f.W * f.H) : 1;
            // Only a shape with at most four sharp corners and near-complete fill is called
            // rectilinear; rounded outlines that still fill most of the box are labelled oval with
            // their fill percentage.
            brief.Shape = brief.Corners <= 4 && fill > 0.97
                ? "Rectilinear"
                : (fill > 0.85
                    ? "Oval" + Math.Round(fill * 100) + "% fill"
                    : "Irregular" + Math.Round(fill * 100) + "% fill");
            // Wall width is in feet; 30.48 converts it to centimetres.
            if (host is Autodesk.Revit.DB.Wall wall) brief.HostThicknessCm = wall.Width * 30.48;
            // Orientation: which way the face points, and its pitch.
            var bb = face.GetBoundingBox();
            var center = new Autodesk.Revit.DB.UV((bb.Min.U + bb.Max.U) / 2, (bb.Min.V + bb.Max.V) / 2);
            Autodesk.Revit.DB.XYZ normal = face.ComputeNormal(center).Normalize();
            // The cosine is clamped to [-1, 1] because a normal that is unit length only within
            // rounding can push Acos past its domain and return NaN. Using |Z| keeps the tilt in
            // 0..90° whether the face looks up or down.
            double tiltDeg = Math.Acos(Math.Max(-1, Math.Min(1, Math.Abs(normal.Z)))) * 180.0 / Math.PI;
            // |Z| below 0.26 is within about 15° of vertical and Z beyond 0.96 is within about 16°
            // of level; anything between is reported as its angle above or below the horizon.
            brief.Orientation = Math.Abs(normal.Z) < 0.26
                ? "Vertical"
                : normal.Z > 0.96 ? "Horizontal up"
                : normal.Z < -0.96 ? "Horizontal down"
                : $"{Math.Round(90 - tiltDeg)}° {(normal.Z > 0 ? "up" : "down")}";
            // Facing (compass direction) of faces that are not flat: the plan normal is turned from the
            // model frame into the site's grid, then bucketed into eight compass words. Skipped silently
            // if no sun site resolves.
            if (Math.Abs(normal.Z) < 0.96)
            {
                try
                {
                    SunSite site = FinSun.ResolveSite(doc);
                    // Grid angle of the outward plan normal: model-frame angle minus the model↔grid offset.
                    double gridAng = Math.Atan2(normal.Y, normal.X) - site.ModelAzimuthOffset;
                    double wallDeg = gridAng * 180.0 / Math.PI;            // 0 = east, CCW positive
                    // Converts a counter-clockwise angle from east into a clockwise bearing from
                    // north. Example: a plan normal at 0° (east) gives 90 - 0 = 90, and 180°
                    // (west) gives -90, lifted to 270 below.
                    double compassDeg = (90.0 - wallDeg) % 360;            // north = 0, clockwise positive
                    // The modulo keeps the sign of its left operand, so a negative remainder is
                    // lifted back into 0..360 here; without it the index below could go negative.
                    if (compassDeg < 0) compassDeg += 360;
                    string[] card = new[] { "North", "North-east", "East", "South-east", "South", "South-west", "West", "North-west" };
                    // Each compass word covers 45° centred on its heading; rounding can reach 8
                    // for angles just under 360, and % 8 folds that back to North. Example: 100° /
                    // 45 = 2.22, rounds to 2, East.
                    brief.Facing = card[(int)Math.Round(compassDeg / 45.0) % 8];
                    brief.LatitudeDeg = site.LatitudeDeg;
                }
                catch { /* no sun site in this project — omit facing */ }
            }
            return brief;
        }
        private static int Corners(List<PatternLab.V2> pts)
        {
            if (pts == null || pts.Count < 3) return 0;
            int n = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                // Indices wrap in both directions so the first and last points are treated as
                // neighbours of a closed outline.
                PatternLab.V2 p = pts[(i - 1 + pts.Count) % pts.Count], c = pts[i], q = pts[(i + 1) % pts.Count];
                double ax = c.X - p.X, ay = c.Y - p.Y, bx = q.X - c.X, by = q.Y - c.Y;
                double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
                // Zero-length edges, such as repeated points, have no direction and would divide
                // by zero, so they are skipped rather than counted.
                if (la < 1e-9 || lb < 1e-9) continue;
                // A vertex counts as a corner only when the outline turns by more than 20°, so
                // dense points along a curve are not counted. Example: a square's vertices turn
                // 90° each and give 4.
                if (Math.Acos(Math.Max(-1, Math.Min(1, (ax * bx + ay * by) / (la * lb)))) * 180.0 / Math.PI > 20)
                    n++;
            }
            return n;
        }

        // =========================================================
        // Direction input — one mechanism, one truth.
        //
        // An AI direction is not a second set of options: it is written into the panel itself
        // for a moment, read by the same options call the Create button makes, then put back.
        // =========================================================
        // Snapshot every panel value, pattern type and mode first.
        private List<KeyValuePair<string, string>> SnapshotPanel()
        {
            var panel = PixyToolSettings.BinderOf(this);
            var values = new List<KeyValuePair<string, string>>();
            if (panel == null) return values;
            foreach (var kv in panel.Map)
            {
                // Hidden settings are kept too: a direction may switch the pattern type and write
                // rows hidden under the user's own, and a restore must put those back as well.
                try { values.Add(new KeyValuePair<string, string>(kv.Key, kv.Value.Get?.Invoke() ?? "")); }
                catch { }
            }
            // Pattern type, mode and style are put first so that restoring them in this order sets
            // the controls that decide which other rows exist before those rows' values are
            // written.
            return values
                .OrderBy(kv => kv.Key == bva.epy.pf() ? 0 : kv.Key == bva.epy.pG() ? 1 : kv.Key == bva.epy.BxY() ? 2 : 3)
                .ToList();
        }
        private void RestorePanel(List<KeyValuePair<string, string>> snapshot)
        {
            var panel = PixyToolSettings.BinderOf(this);
            if (panel == null || snapshot == null) return;
            foreach (var kv in snapshot)
                if (panel.Map.TryGetValue(kv.Key, out SettingBinding b))
                    try { b.Set(kv.Value); } catch { }
        }

        // The options one AI direction would produce: its values are written into the panel,
        // read back through GetOptions, and the panel is restored afterwards.
        internal PatternOptions OptionsForDirection(PatternAiDirection d)
        {
            var panel = PixyToolSettings.BinderOf(this);
            if (panel == null) return null;
            var before = SnapshotPanel();
            try
            {
                foreach (var v in d.Base)
                    if (panel.Map.TryGetValue(v.Key, out SettingBinding b))
                    {
                        double number;
                        // Settings that show culture-formatted text get AI numbers, which arrive
                        // invariant, rewritten in the current culture; otherwise a comma-decimal
                        // culture would misread "0.5".
                        b.Set(b.CultureText
                            && double.TryParse(v.Value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out number)
                                ? number.ToString("F6", System.Globalization.CultureInfo.CurrentCulture)
                                : v.Value);
                    }
                // The result is cloned because the panel is restored in the finally block right
                // after, and the options must not follow it back.
                return GetOptions()?.CloneForFace();
            }
            finally { RestorePanel(before); }
        }

        internal bool CanRestoreBeforeAi => _beforeAiDirection != null;
        internal void RestoreBeforeAi()
        {
            if (_beforeAiDirection == null) return;
            RestorePanel(_beforeAiDirection);
            _beforeAiDirection = null;
            if (_patternTypeCb?.SelectedItem is ComboBoxItem it)
                UpdatePatternPreview(it.Content.ToString());
        }

        // Soft relief style (§B).
        private string CurrentDepthStyle => (_depthStyleCb?.SelectedItem as ComboBoxItem)?.Tag as string ?? "off";

        // A FIXED group, always mounted under the relief style dropdown; its rows are shown/hidden as a
        // whole for the chosen style rather than appended one control per selection.
        private FrameworkElement BuildDepthStyleRow()
        {
            var g = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
            _depthStyleCb = new ComboBox { Height = 26, FontSize = 12, ToolTip = PixyLocalizer.T("Off renders the tile flat. Every other style raises the side listed below out across the fabric and lowers it into the cut. The tile-joint lines stay put while the field recedes, which is what keeps the fold plausible. The relief comes out of the PNG itself, so Create and every rebuild afterwards carry it without anyone having to ask again.") };
            foreach (string s in PatternLab.DepthStyles.All)
                _depthStyleCb.Items.Add(new ComboBoxItem { Content = s, Tag = s });
            ApplyComboBoxStyle(_depthStyleCb);
            _depthStyleCb.SelectedIndex = 0;
            _depthStyleCb.SelectionChanged += (s, e) =>
            {
                if (_softSuppress) return;
                // Choosing the chamfer brings 15; leaving it puts 30 back. The box only changes when it
                // still held the other style's default, so a value the person typed is never overwritten.
                bool cn = CurrentDepthStyle == PatternLab.DepthStyles.Chamfer;
                _softSuppress = true;
                if (cn && _softDepthTb.Text == "30") _softDepthTb.Text = "15";
                if (!cn && _softDepthTb.Text == "15") _softDepthTb.Text = "30";
                _softSuppress = false;
                UpdateSoftRows();
                SoftChanged();
            };

            TextBox Box(string text, string tip)
            {
                var tb = new TextBox { Text = text, Height = 24, FontSize = 11, TextAlignment = TextAlignment.Center, ToolTip = PixyLocalizer.T(tip) };
                ApplyTextBoxStyle(tb);
                tb.TextChanged += (s, e) => SoftChanged();
                return tb;
            }
            TextBlock Lbl(string t) => new TextBlock { Text = t, FontSize = 12, Margin = new Thickness(0, 0, 0, 3) };

            // Every control fills its column and shares a start line with every other control in it.
            g.Children.Add(LabRow(new TextBlock { Text = "3D relief", FontSize = 12 }, _depthStyleCb, RowLabelWidth));
            _softDepthTb = Box("30", "How far the tile stands up from the fabric, centimetres.");
            _softRoundTb = Box("6", "How steep that side is. Small is a knife edge; large is a soft slope.");
            _softGapTb = Box("20", "How wide the cut between the tiles is, in millimetres. The default 2 mm is a slot too fine to read at the size the window is drawn.");
            _softDepthLabel = Lbl("Height");
            _softRow1 = LabColumns(
                LabRow(_softDepthLabel, _softDepthTb),
                LabRow(Lbl("Corner"), _softRoundTb));
            g.Children.Add(_softRow1);
            _softDetailCb = new ComboBox { Height = 24, FontSize = 11, ToolTip = PixyLocalizer.T("How much of the surface is allowed to relieve at once: the lines only, the tiles around the cut, or the roof slope and the whole of a wall together.") };
            foreach (string t in new[] { "Joints", "Tiles", "Surface" })
                _softDetailCb.Items.Add(new ComboBoxItem { Content = t });
            ApplyComboBoxStyle(_softDetailCb);
            _softDetailCb.SelectedIndex = 1;
            _softDetailCb.SelectionChanged += (s, e) => SoftChanged();
            _softRow2 = LabColumns(
                LabRow(Lbl("Gap"), _softGapTb),
                LabRow(Lbl("Area"), _softDetailCb));
            g.Children.Add(_softRow2);
            // Zero folds lays the sheet flat.
            _softFlutesTb = Box("0", "How many folds are across the face at once, from 3 up to 12. Zero lays the sheet flat and puts 30-year pewter back exactly as it was, which is what every tile did before this box existed.");
            _softFluteTb = Box("4", "How wide one fold is, in centimetres. It is the only control that moves the folds apart or draws them together, and it is what keeps a face that has folds from quietly remeasuring itself while the 3D relief is still being dragged.");
            _softRow3 = LabColumns(
                LabRow(Lbl("Folds"), _softFlutesTb),
                LabRow(Lbl("Fold width"), _softFluteTb));
            g.Children.Add(_softRow3);
            // An empty tile box leaves tiling off; ParseTile is what decides whether a value is
            // usable.
            _softTileTb = Box("", "What one tile is, in millimetres: **300 / 600** is depth-by-length, **100 × 200** the same as two numbers.");
            _softJointTb = Box("1.5", "How wide the mortar is between tiles, in millimetres.");
            _softRow4 = LabColumns(
                LabRow(Lbl("Tile"), _softTileTb),
                LabRow(Lbl("Joint"), _softJointTb));
            g.Children.Add(_softRow4);
            UpdateSoftRows();
            return _depthStyleGroup = g;
        }
        // The relief group reshapes itself for the style: its rows show only for soft styles, and the
        // gap box is only live for the chamfer.
        private void UpdateSoftRows()
        {
            if (_softRow1 == null) return;
            bool soft = PatternLab.DepthStyles.IsSoft(CurrentDepthStyle);
            bool ch = CurrentDepthStyle == PatternLab.DepthStyles.Chamfer;
            _softRow1.Visibility = soft ? Visibility.Visible : Visibility.Collapsed;
            _softRow2.Visibility = soft ? Visibility.Visible : Visibility.Collapsed;
            _softRow3.Visibility = soft ? Visibility.Visible : Visibility.Collapsed;
            _softRow4.Visibility = soft ? Visibility.Visible : Visibility.Collapsed;
            _softGapTb.IsEnabled = ch;
            _softGapTb.Opacity = ch ? 1 : 0.45;
            _softDepthLabel.Text = PixyLocalizer.T(ch ? "Wood depth" : "Height");
        }
        private void SoftChanged()
        {
            if (_softSuppress) return;
            UpdatePatternPreview(CurrentPatternTypeName());
        }
        // A number from one of the relief boxes: current culture first, then invariant, else the fallback.
        private static double SoftNum(TextBox tb, double fallback)
            => double.TryParse(tb?.Text?.Trim() ?? "",
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double n)
               || double.TryParse(tb?.Text?.Trim() ?? "",
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n)
               ? n : fallback;

        private void FillSoftOptions(PatternOptions o)
        {
            // Each number has a floor so that an empty, unreadable or tiny entry can't produce a
            // zero-height or zero-width relief. Folds are clamped to 0..40 here, while the swatch
            // preview only draws up to 12.
            if (_depthStyleCb == null || o == null) return;
            o.DepthStyle = CurrentDepthStyle;
            o.SoftDepthCm = Math.Max(0.5, SoftNum(_softDepthTb, 15));
            o.SoftRoundCm = Math.Max(0.3, SoftNum(_softRoundTb, 6));
            o.SoftGapCm = Math.Max(0, SoftNum(_softGapTb, 20));
            // A combo with nothing selected reports -1, which is lifted to 0.
            o.SoftDetail = Math.Max(0, _softDetailCb.SelectedIndex);
            o.SoftFlutes = (int)Math.Max(0, Math.Min(40, SoftNum(_softFlutesTb, 0)));
            o.SoftFluteCm = Math.Max(0.4, SoftNum(_softFluteTb, 4));
            o.SoftTile = _softTileTb.Text?.Trim() ?? "";
            o.SoftJointCm = Math.Max(0.2, SoftNum(_softJointTb, 1.5));
        }
        // The four fold/tile boxes as one thing, read from the boxes themselves. GetSoftState
        // carries the rest.
        private (string C1, string C2, string C3, string C4) GetSoftExtras()
            => (_softFlutesTb?.Text, _softFluteTb?.Text, _softTileTb?.Text, _softJointTb?.Text);

        // Values back into the boxes verbatim. Same suppression as ApplySoftState; null skips a box,
        // but an empty string is still written.
        private void ApplySoftExtras(string flutes, string fluteW, string tile, string joint)
        {
            if (_softFlutesTb == null) return;
            _softSuppress = true;
            try
            {
                if (flutes != null) _softFlutesTb.Text = flutes;
                if (fluteW != null) _softFluteTb.Text = fluteW;
                if (tile != null) _softTileTb.Text = tile;
                if (joint != null) _softJointTb.Text = joint;
            }
            finally { _softSuppress = false; }
        }
        // The relief style and its first four controls, to be put back later with ApplySoftState.
        private (string style, string depth, string round, string gap, int detail) GetSoftState()
            => (CurrentDepthStyle, _softDepthTb?.Text, _softRoundTb?.Text, _softGapTb?.Text,
                _softDetailCb?.SelectedIndex ?? 1);
        private void ApplySoftState(string style, string depth, string round, string gap, int detail)
        {
            if (_depthStyleCb == null) return;
            // Raising events here would shade the preview once per control, over stale values,
            // so suppress while writing.
            _softSuppress = true;
            try
            {
                // A style not in the list leaves the selection unchanged rather than clearing it.
                for (int i = 0; i < _depthStyleCb.Items.Count; i++)
                    if ((_depthStyleCb.Items[i] as ComboBoxItem)?.Tag as string == style)
                        _depthStyleCb.SelectedIndex = i;
                if (depth != null) _softDepthTb.Text = depth;
                if (round != null) _softRoundTb.Text = round;
                if (gap != null) _softGapTb.Text = gap;
                if (detail >= 0 && detail < _softDetailCb.Items.Count) _softDetailCb.SelectedIndex = detail;
            }
            finally { _softSuppress = false; UpdateSoftRows(); }
        }
        // The swatch's relief shading: the drawn shapes are replaced by one shaded image of them.
        private void ApplySoftSwatch(Canvas canvas)
        {
            string style = CurrentDepthStyle;
            if (!PatternLab.DepthStyles.IsSoft(style)) return;
            double W = canvas.Width;
            double H = canvas.Height;
            if (W <= 0 || H <= 0) return;

            // The swatch is shaded at 2×.
            List<SwatchShape> dr = CaptureCanvas(canvas);
            var closedFigures = new List<List<PatternLab.V2>>();
            foreach (SwatchShape s in dr)
                for (int i = 0; i < s.Figures.Count; i++)
                    if (s.Closed[i] && s.Figures[i].Count >= 3)
                    {
                        // Y is flipped because the canvas grows downward while the shading
                        // geometry uses an upward Y axis.
                        closedFigures.Add(
                            s.Figures[i].Select(p => new PatternLab.V2(p.X, H - p.Y)).ToList());
                    }
            // Drop the drawn shapes and keep every other child of the canvas.
            var keep = ((Panel)canvas).Children.Cast<UIElement>().Where(c => !(c is Shape)).ToList();
            ((Panel)canvas).Children.Clear();
            foreach (UIElement k in keep) ((Panel)canvas).Children.Add(k);
            // The figures are scaled by 2 to match the double-size bitmap, which is then drawn
            // back at W×H so it looks sharper.
            var sut = closedFigures.Select(c => c.Select(v => new PatternLab.V2(v.X * 2, v.Y * 2)).ToList()).ToList();
            int fl = (int)Math.Max(0, Math.Min(12, SoftNum(_softFlutesTb, 0)));
            bool tp = PatternGenerator.ParseTile(_softTileTb?.Text).Item1 > 0;
            ((Panel)canvas).Children.Add(new System.Windows.Controls.Image
            {
                Source = ShadeSoftSwatch(sut,
                    (int)W * 2, (int)H * 2, style == PatternLab.DepthStyles.Chamfer, 2.0,
                    fl, tp),
                Width = W,
                Height = H,
                IsHitTestVisible = false
            });
        }
    }
}
