/*
 * Builds the custom-pattern part of the pattern window and turns Revit model lines into the custom
 * pattern's drawing source. Panel buttons call ReadDrawing with a LineAction. ReadDrawing sets the
 * view's sketch plane, or picks lines, snapshots the drawing and passes frame-relative curves to
 * AnalyzeDrawing. AnalyzeDrawing runs topology and region generation on a background task and
 * posts the layout back through the Dispatcher. _lineLayout and _lineStamp cache the last result,
 * so an unchanged drawing is not analyzed again. ReadCurves and SampleCurve turn model curves into
 * 2D millimetre polylines within a point budget, and the library controls load, save, print and
 * export definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Tortabex.PatternLab;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
namespace Tortabex
{
    public partial class PatternUI : Window
    {
        /// <summary>
        /// Handles one LineAction against the active document. SetPlane returns after setting or
        /// confirming the sketch plane. Generate and SetBoundary first replace a source from a pick
        /// and drop the cached layout. Generate, SetBoundary and Refresh then snapshot the watched
        /// elements. They either reuse the cached layout, when the stamp is unchanged, or start a
        /// new analysis tagged with the caller's version.
        /// </summary>
        private void ReadDrawing(UIApplication app, LineAction action, int version)
        {
            // Throws before anything else runs, so later steps never see a null document.
            var doc = app.ActiveUIDocument?.Document
                      ?? throw new InvalidOperationException("No active document.");
            // Nothing here applies unless the current pattern type is a custom one.
            if (!IsCustomType(CurrentPatternTypeName())) return;
            // With no line source there is nothing to reread, so a Refresh only updates the
            // summary and the preview.
            if (action == LineAction.Refresh && !CustomDef.NativeLines) { CustomChanged(); return; }
            var face = DrawingFace(doc);
            if (action == LineAction.SetPlane)
            {
                var view = doc.ActiveView;
                using (var current = view.SketchPlane?.GetPlane())
                {
                    // The plane already matches when the normals agree and the origin offset along
                    // the normal, converted from feet to mm by 304.8, is at most 0.1 mm. For
                    // example, an offset of 0.0002 ft is 0.061 mm, so no transaction is opened.
                    if (current != null && current.Normal.IsAlmostEqualTo(face.FaceNormal)
                        && Math.Abs((current.Origin - face.Origin).DotProduct(face.FaceNormal)) * 304.8 <= 0.1)
                    { UpdateCustomSummary("Drawing already lies in this plane."); return; }
                    // Assigning the view's sketch plane needs an open transaction; a commit that
                    // does not succeed throws, so the message reaches the panel instead of a false
                    // success note.
                    using (var tx = new Transaction(doc, "Pixy drawing plane"))
                    {
                        tx.Start();
                        using (var plane = Plane.CreateByNormalAndOrigin(face.FaceNormal, face.Origin))
                        {
                            view.SketchPlane = SketchPlane.Create(doc, plane);
                            if (tx.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Could not set the drawing plane.");
                            UpdateCustomSummary("Drawing plane set.");
                        }
                    }
                }
                return;
            }
            if (action == LineAction.Generate || action == LineAction.SetBoundary)
            {
                // The window is hidden so the user can click in the model; the finally block shows
                // it again even when picking throws, unless the lines window was closed meanwhile.
                Hide();
                IList<Reference> picked;
                try
                {
                    picked = app.ActiveUIDocument.Selection.PickObjects(ObjectType.Element, new ModelLineFilter(),
                        action == LineAction.Generate ? "Select ring-wall drawing lines (clicked order = path)"
                                                      : "Select drawing lines");
                }
                finally { if (!_linesClosed) Show(); }
                // Both limits are checked before any field changes, so a rejected pick leaves the
                // previous sources and cached layout intact.
                if (picked.Count == 0) throw new InvalidOperationException("Select at least one line or arc.");
                if (picked.Count > 10000)
                    throw new InvalidOperationException("Select up to " + 10000 + " lines at a time.");
                // UniqueId is kept rather than the Reference, so the ids can be resolved again on
                // later refreshes. Distinct keeps the first occurrence, so re-clicking a line does
                // not change the path order.
                var ids = picked.Select(r => doc.GetElement(r).UniqueId).Distinct().ToList();   // first-pick order
                // Generate replaces the line source and resets the definition to native lines at
                // actual size with no shapes; SetBoundary only replaces the boundary source.
                if (action == LineAction.Generate)
                {
                    _lineSources = ids;
                    CustomDef.Shapes.Clear();
                    CustomDef.NativeLines = true;
                    CustomDef.Placement = CustomPlacement.ActualSize;
                }
                else
                    _boundarySources = ids;
                // Clearing stamp and layout makes the cache check below miss, so a new pick is
                // always analyzed. Bumping the version marks previews built from the old lines as
                // stale.
                _lineStamp = null;
                _lineLayout = null;
                _fastPreviewVersion++;
                ClearModelPreview();
                CustomChanged();
            }
            // The DocumentChanged handler is attached once per window and removed in the Closed
            // handler set up in BuildCustomPanel.
            if (!_watchingDrawing) { app.Application.DocumentChanged += DrawingEdited; _watchingDrawing = true; }
            // Requires at least one selected face. The watched set starts with that face's host
            // element and is passed to Snapshot. _drawingIds is then replaced with it, not
            // accumulated.
            var watched = new HashSet<ElementId> { SelectedFaces[0].HostElement.Id };
            DrawingSnapshot snapshot;
            try { snapshot = Snapshot(doc, watched); }
            finally { _drawingIds.UnionWith(watched); }
            _drawingIds.Clear(); _drawingIds.UnionWith(watched);
            var stamp = snapshot.Stamp;
            // An equal stamp means the snapshot matches the one the cached layout was built from.
            // Generate only builds real elements when the layout has at least one solid or panel
            // region.
            if (_lineLayout != null && stamp == _lineStamp)   // provisional model present and nothing changed
            {
                if (action == LineAction.Generate && _lineLayout.Solids.Count + _lineLayout.PanelRegions.Count > 0)
                    GeneratePatternCore();
                else if (action == LineAction.Generate)
                    UpdateCustomSummary("No closed result from the selected lines.");
                else
                    CustomChanged();
                return;
            }
            // The definition is cloned so the background task writes shapes into a copy, not into
            // the CustomDef the controls edit. The frame size is in feet, so for example W = 2.0
            // ft gives AreaWidth 609.6 mm.
            var frame = snapshot.Frame;
            var definition = CustomDef.Clone();
            definition.AreaWidth = frame.W * 304.8; definition.AreaHeight = frame.H * 304.8;
            // LabSettings keeps the frame in feet, together with the document's short-curve
            // tolerance and the frame's outer loop and openings.
            var lab = new LabSettings {
                Pattern = "Custom", Width = frame.W, Height = frame.H,
                ShortCurveFt = doc.Application.ShortCurveTolerance, Outer = frame.Outer, Openings = frame.Openings,
                Custom = definition };
            // The custom driver is applied before the summary changes, so the analysis sees the
            // final settings.
            ApplyCustomDriver(lab);
            UpdateCustomSummary("Analyzing drawing...");
            AnalyzeDrawing(lab, snapshot.Sources, snapshot.Boundary, stamp, version, action);
        }

        /// <summary>
        /// Resolves each id in list order, samples its curve and projects every point onto the
        /// frame axes R and U, in millimetres. The remaining count is shared by reference, so the
        /// total point budget holds across all curves and across calls. When a watched set is
        /// passed in, each curve's element id is added so later edits can be detected.
        /// </summary>
        private static List<List<V2>> ReadCurves(Document doc, PatternGenerator.LabFrame f,
            List<string> ids, ref int remaining, HashSet<ElementId> watched)
        {
            var curves = new List<List<V2>>();
            foreach (var s in ids)
            {
                // A deleted element, or one that is no longer a model curve, stops the whole read
                // with a message.
                var mc = doc.GetElement(s) as ModelCurve ?? throw new InvalidOperationException("The selected drawing line is no longer available.");
                watched?.Add(mc.Id);
                using (var curve = mc.GeometryCurve)
                {
                    // Each curve gets at most 5000 points or whatever budget is left. For example,
                    // with 7000 remaining a straight line takes 2 points and leaves 6998.
                    var points = SampleCurve(curve, Math.Min(5000, remaining));
                    remaining -= points.Count;
                    var c2 = new List<V2>(points.Count);
                    foreach (var p in points)
                    {
                        var d = p - f.O;
                        // A point more than 0.1 mm off the frame plane (its normal component,
                        // converted from feet to mm) rejects the element rather than flattening it
                        // silently.
                        if (Math.Abs(d.DotProduct(f.N) * 304.8) > 0.1)
                            throw new InvalidOperationException("Element " + mc.Id + " is not in the drawing plane - check the face / marked plane.");
                        // For example, d = 1.0 ft along R and 0.5 ft along U gives V2(304.8,
                        // 152.4).
                        c2.Add(new V2(d.DotProduct(f.R) * 304.8, d.DotProduct(f.U) * 304.8));
                    }
                    curves.Add(c2);
                }
            }
            return curves;
        }

        /// <summary>
        /// Returns points from the start parameter to the end parameter, never more than the
        /// budget. A bound line returns its two endpoints, an arc returns evenly spaced chords, and
        /// any other curve is bisected adaptively until every chord lies within 0.25 mm of the
        /// curve.
        /// </summary>
        private static List<XYZ> SampleCurve(Curve curve, int budget)
        {
            InvalidOperationException TooDetailed() => new InvalidOperationException(
            "Drawing is too detailed - simplify the selection.");
            // No curve can be represented with fewer than two points.
            if (budget < 2) throw TooDetailed();
            if (curve is Line && curve.IsBound)
                return new List<XYZ> { curve.GetEndPoint(0), curve.GetEndPoint(1) };
            // A curve that is unbounded but cyclic, such as a full circle, is sampled over one
            // period starting at parameter 0.
            if (!curve.IsBound && !curve.IsCyclic)
                throw new InvalidOperationException("This drawing curve is unbounded and cannot be sampled.");
            double t0 = curve.IsBound ? curve.GetEndParameter(0) : 0;
            double t1 = curve.IsBound ? curve.GetEndParameter(1) : t0 + curve.Period;
            if (curve is Arc arc)
            {
                // The sagitta of a chord subtending theta is R(1-cos(theta/2)) = 2R sin^2(theta/4);
                // keep it within 0.25 mm and never sweep more than 22.5 degrees per chord.
                double span = Math.Abs(t1 - t0);
                // Solving 2R sin²(θ/4) ≤ tolerance for θ gives the largest chord sweep. Min(1.0)
                // keeps Asin defined for tiny radii, where the cap of PI/8 takes over. For R = 1
                // ft: sqrt(0.00041) ≈ 0.02025, θ ≈ 0.081 rad, which is below PI/8.
                double maxSweep = Math.Min(Math.PI / 8, 4.0 * Math.Asin(Math.Sqrt(Math.Min(1.0, 0.0008202099737532808 / (2.0 * arc.Radius)))));
                // At least two segments are used. For a quarter arc of radius 1 ft: 1.5708 / 0.081
                // ≈ 19.4, rounded up to 20 segments and 21 points.
                double segments = Math.Max(2, Math.Ceiling(span / maxSweep));
                // A non-finite count, or one that would give more points than the budget allows
                // (segments + 1), throws rather than returning a truncated arc.
                if (double.IsFinite(segments) && segments < budget)
                {
                    int segs = (int)segments;
                    var arcPoints = new List<XYZ>(segs + 1);
                    for (int i = 0; i <= segs; i++)
                        arcPoints.Add(curve.Evaluate(i == segs ? t1 : t0 + (t1 - t0) * i / segs, false));
                    return arcPoints;
                }
                throw TooDetailed();
            }
            // Seed the quarter points plus the interior knots, then refine each interval
            // until the chord error stays within tolerance.
            IEnumerable<double> knots =
                curve is NurbSpline knotted ? knotted.Knots.Cast<double>() :
                curve is HermiteSpline hermite ? hermite.Parameters.Cast<double>() :
                Enumerable.Empty<double>();
            // Seeds are normalized parameters in [0, 1]. The SortedSet keeps them ordered and
            // drops repeated knots, and knots at or beyond the ends are skipped. Too many seeds
            // fails early, before any refinement.
            var seeds = new SortedSet<double> { 0, 0.25, 0.5, 0.75, 1 };
            foreach (double knot in knots)
            {
                double u = (knot - t0) / (t1 - t0);
                if (u > 0 && u < 1) seeds.Add(u);
                if (seeds.Count > budget) throw TooDetailed();
            }
            const double toleranceFt = 0.0008202099737532808; // 0.25 mm
            var points = new List<XYZ> { At(0) };
            // Maps a normalized t to the curve parameter; t == 1 uses t1 exactly, so the final
            // point matches the curve end.
            XYZ At(double t) => curve.Evaluate(t == 1 ? t1 : t0 + t * (t1 - t0), false);
            // Bisects [lo, hi] with endpoints a and r, reusing the already evaluated midpoint and
            // adding only the two quarter points per level. When any of the three samples is
            // farther than the tolerance from the chord, both halves recurse, each with its
            // quarter point as the new middle. Otherwise only r is appended, because a is already
            // the last point, so the output stays in parameter order without duplicates.
            void Refine(double lo, XYZ a, double hi, XYZ r, XYZ middle, int depth)
            {
                double mid = (lo + hi) / 2;
                var left = At((lo + mid) / 2);
                var right = At((mid + hi) / 2);
                var chord = r - a;
                double length2 = chord.DotProduct(chord);
                // The distance is measured to the chord segment: the projection factor is clamped
                // to [0, 1], and a zero-length chord uses a itself.
                double Error(XYZ c) => (length2 == 0 ? 0
                    : Math.Max(0, Math.Min(1, (c - a).DotProduct(chord) / length2))) is double e && true
                    ? c.DistanceTo(a + chord * e) : 0;
                if (Math.Max(Error(middle), Math.Max(Error(left), Error(right))) > toleranceFt)
                {
                    // Depth 22 bounds recursion; beyond it, the chord error is still too large and
                    // the drawing is rejected as too detailed.
                    if (depth >= 22) throw TooDetailed();
                    Refine(lo, a, mid, middle, left, depth + 1);
                    Refine(mid, middle, hi, r, right, depth + 1);
                }
                else
                {
                    // Each accepted interval adds one point, so this check enforces the caller's
                    // budget.
                    if (points.Count >= budget) throw TooDetailed();
                    points.Add(r);
                }
            }
            // Seed 0 is skipped because it is not greater than previous. Each following interval
            // starts from the last appended point, which is the curve point at the previous seed.
            double previous = 0;
            foreach (double seed in seeds)
            {
                if (seed > previous) Refine(previous, points[points.Count - 1], seed, At(seed), At((previous + seed) / 2), 0);
                previous = seed;
            }
            return points;
        }
        private static bool IsCustomType(string t) => PatternLabCatalog.IsCustom(t);
        /// <summary>
        /// Created lazily as an empty drawing definition; library loads replace _customDef, and
        /// every field binding reads through this property, so they follow the replacement.
        /// </summary>
        private CustomPatternDefinition CustomDef => _customDef ??= CustomPatternDefinition.EmptyDrawing();

        /// <summary>
        /// Builds the panel once and stores the summary, warning, library box and panel in fields
        /// used by other methods. Each field binds a getter and a setter on CustomDef. Visibility
        /// rules are applied immediately, and the DocumentChanged subscription is tied to the
        /// window's Closed event.
        /// </summary>
        private FrameworkElement BuildCustomPanel()
        {
            _customPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };
            _customSummary = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4), Foreground = PixyStyles.TextSecondaryBrush };
            _customPanel.Children.Add(_customSummary);
            _customWarning = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4), Foreground = PixyStyles.AccentRedBrush, Visibility = Visibility.Collapsed };
            _customPanel.Children.Add(_customWarning);
            // Drawing-source row: pick / set plane / live refresh.
            var src = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Two equal star columns hold the Pick Lines and Set Plane buttons; two 30-pixel
            // columns hold the icon buttons.
            foreach (var w in new GridLength[] { new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star),
                new GridLength(30), new GridLength(30) }) src.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
            // Sets the localized tooltip and the grid column, and adds a 4-pixel left gap to every
            // column except the first.
            void Put(Button u, int col, string tip) { u.ToolTip = PixyLocalizer.T(tip); u.Margin = new Thickness(col == 0 ? 0 : 4, 0, 0, 0); Grid.SetColumn(u, col); }
            // Each click reads _fastPreviewVersion at click time, not at build time.
            Put(ButtonOn(src, "Pick Lines", () => ReadDrawing(Uiapp, LineAction.Generate, _fastPreviewVersion)), 0,
                "Selects the drawing lines of a closed outline in clicked order; arcs, splines and polylines are accepted, the selection UNION (ignoring clicks and invisible shape edges fused from equal overlapping primitives) must be one closed non-crossing loop, and matching endpoints may differ by 12.7 mm of plan distance. Picking a new set replaces - it never extends. Select at most 10,000 elements.");
            Put(ButtonOn(src, "Set Plane", () => ReadDrawing(Uiapp, LineAction.SetPlane, _fastPreviewVersion)), 1,
                "Makes the active view a sketch plane in the line's plane (the face normal on a solid). No model-line creation or locked-plane failure is possible.");
            Put(ButtonOn(src, "\u21BB", () => ReadDrawing(Uiapp, LineAction.Refresh, _fastPreviewVersion)), 2, "Reload the selected drawing lines and rebuild the custom pattern preview.");
            Put(ButtonOn(src, "\u2298", ClearDrawingSources), 3, "Remove the selected drawing source and the current model-space preview.");
            // Indexes 2 and 3 are the refresh and clear icons, because ButtonOn appends buttons in
            // creation order.
            foreach (var b in new[] { (Button)src.Children[2], (Button)src.Children[3] })
                { b.FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol"); b.FontSize = 12; b.Padding = new Thickness(0); }
            _customPanel.Children.Add(src);
            // The selected index is cast straight to CustomPlacement, so the order of these
            // choices must match that enum's values.
            var mode = ChoiceField("Mode", new[] { "Pattern", "Integrated" }, () =>
                    (int)CustomDef.Placement, v => CustomDef.Placement = (CustomPlacement)v, out var modeCb,
                "Pattern keeps the drawing's size and area count; Integrated fits the whole outline without a limit.");
            var tileSize = ChoiceField("Tile size", new[] { "Custom", "1' x 1'", "2' x 2'" },
                    () => CustomDef.TileSizeMode, v => CustomDef.TileSizeMode = v, out _,
                    "Custom: edit below. 1'x1' / 2'x2': refit to that panel size and lock. Applies in drawing mode on the next pick.");
            _customPanel.Children.Add(LabColumns(mode, tileSize));
            var open = ChoiceField("Open side", new[] { "Straight", "Zigzag" }, () => CustomDef.OpenSide,
                    v => CustomDef.OpenSide = v, out var openCb,
                    "'Closest alignment': how the pattern meets an open boundary side - square off with closure panels, or zigzag between the drawing's top and bottom edges.");
            var stroke = NumberField("Boundary offset (mm)", () => CustomDef.BoundaryOffsetMm,
                    v => CustomDef.BoundaryOffsetMm = v, 0.5, 5000);
            _customPanel.Children.Add(LabColumns(open, stroke));
            var tile = new StackPanel();
            _customPanel.Children.Add(tile);
            tile.Children.Add(LabColumns(
                ChoiceField("Sizing", new[] { "Bonded to fill wall", "Cut to size", "Boundary Priority" },
                    () => CustomDef.SizingMode, v => CustomDef.SizingMode = v, out var sizingCb,
                    "Pattern mode only (each strategy has its own intent). Bonded: the boundary changes panel sizes and wins every fallback. Cut to size: panels keep their drawn size; the boundary cuts them and sets the final count, and a cut seam may split a panel's mortar band, clipping its area. Boundary Priority: extra integer half rows above and below absorb any height overflow - when the height is already an exact integer the boundary is fillable as drawn (all modes agree); an integer height plus a supported bond is an 'approximate full row-offset span'."),
                ChoiceField("Size each panel as", new[] { "Exact real-world size", "Legacy approximation", "Fit integer panel counts", "Treat as display units" },
                    () => CustomDef.TileSemantics, v => CustomDef.TileSemantics = v, out _,
                    "Drawing mode only. Exact real-world size: keeps your values in mm and builds boundary-matching panels without cutting, up to 143 x 143 panels. Legacy approximation: the previous clamped display cell (3 mm-1.5 m), down to 51 x 51 panels. Fit integer panel counts: per-ring cells sized to the bbox whole number of panel counts, down to 51 x 51. Treat as display units: panel dimension = exact cell on BOTH axes (radial by 3-6 lines, angular by >= 7 lines), one-source plans up to 85 x 85, multiple sources up to 63 x 63.")));
            var boundary = ButtonOn(tile, "Pick Boundary (optional)", () => ReadDrawing(Uiapp, LineAction.SetBoundary, _fastPreviewVersion));
            boundary.ToolTip = PixyLocalizer.T("One outer loop, plus at most one +4 mm opening loop - a third loop is never used, on a first selection or after a reduced result. A 3 mm edge short cut appears when those two owners touch, or when the rings only come within 3 mm of each other. The interval (when one owner exists): thickness 2-10 mm, bond 0-50%, style from the Mortar/Rake controls above. Typical thickness 5 mm (a model line faces about 2.5 mm per side). The temporary model-space pattern updates when you pick; 'Generate Pattern' builds real elements exactly where it shows, floating / on the work plane / through opening lines only (their closed outlines stamp as model lines).");
            var dimensions = LabColumns(
                NumberField("Width", () => CustomDef.WidthMm, v => CustomDef.WidthMm = v, 5, 50000),
                NumberField("Height", () => CustomDef.HeightMm, v => CustomDef.HeightMm = v, 5, 50000));
            tile.Children.Add(dimensions);
            var adv = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            adv.Children.Add(LabColumns(NumberField("Center offset X", () => CustomDef.CenterXMm, v => CustomDef.CenterXMm = v, -45000, 50000),
                NumberField("Center offset Y", () => CustomDef.CenterYMm, v => CustomDef.CenterYMm = v, -45000, 50000)));
            adv.Children.Add(LabColumns(NumberField("Area width", () => CustomDef.AreaWidth, v => CustomDef.AreaWidth = v, -100000, 100000),
                NumberField("Area height", () => CustomDef.AreaHeight, v => CustomDef.AreaHeight = v, -100000, 100000)));
            adv.Children.Add(LabColumns(NumberField("Angle degrees", () => CustomDef.AngleRangeDeg, v => CustomDef.AngleRangeDeg = v, 0.05, 50),
                NumberField("Diamond start angle", () => CustomDef.AngleStartDeg, v => CustomDef.AngleStartDeg = v, -360, 360)));
            adv.Children.Add(LabColumns(
                ChoiceField("Corner shape", new[] { "No", "Yes" },
                    () => CustomDef.CornerShape, v => CustomDef.CornerShape = v, out _, null),
                ChoiceField("Staggered corners", new[] { "No", "Yes" },
                    () => CustomDef.CornersMode, v => CustomDef.CornersMode = v, out _, null)));
            tile.Children.Add(new Expander { Header = PixyLocalizer.T("Advanced settings (edit for precision)"), Content = adv });
            // Index 0 of Mode is Pattern: the tile group and the boundary pick apply only there.
            // Width and height show only for Sizing index 1 (Cut to size), and the offset field is
            // enabled only for Zigzag. It is called once now, so the initial state already matches
            // the boxes.
            void ShowFields()
            {
                bool pattern = modeCb.SelectedIndex == 0;
                tile.Visibility = pattern ? Visibility.Visible : Visibility.Collapsed;
                dimensions.Visibility = sizingCb.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
                stroke.IsEnabled = openCb.SelectedIndex == 1;
                boundary.IsEnabled = pattern;
            }
            modeCb.SelectionChanged += (s, e) => ShowFields();
            sizingCb.SelectionChanged += (s, e) => ShowFields();
            openCb.SelectionChanged += (s, e) => ShowFields();
            ShowFields();
            var names = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            _customPanel.Children.Add(new Expander { Header = PixyLocalizer.T("Custom library"), Content = names, Margin = new Thickness(0, 2, 0, 0) });
            _customLibraryCb = new ComboBox { Height = 26, FontSize = 12,
                ToolTip = PixyLocalizer.T("Selecting a saved custom pattern loads its geometry, settings, predictions and name.") };
            ApplyComboBoxStyle(_customLibraryCb);
            _customLibraryCb.DropDownOpened += (s, e) => FillCustomLibrary();
            // _customSyncing ignores selection changes made by FillCustomLibrary, and the untagged
            // "Current pattern" item is ignored too. The current drawing source is carried over
            // into the loaded definition, so loading does not drop the picked lines. An unknown id
            // falls back to an empty drawing.
            _customLibraryCb.SelectionChanged += (s, e) =>
            {
                if (_customSyncing || !(_customLibraryCb.SelectedItem is ComboBoxItem item) || !(item.Tag is string id)) return;
                var preserve = CustomDef.CloneDrawingSource();
                _customDef = CustomPatternLibrary.Find(id)?.Definition.Clone() ?? CustomPatternDefinition.EmptyDrawing();
                preserve.ApplyDrawingSourceTo(_customDef);
                _customLibraryId = id;
                MirrorPatternTypeControls(); SyncDrawingControls(); CustomChanged();
            };
            names.Children.Add(LabFieldNarrow("Saved patterns", _customLibraryCb));
            var name = new TextBox { ToolTip = PixyLocalizer.T("A custom pattern name. Saving the same name updates the earlier pattern.") };
            ApplyTextBoxStyle(name);
            // Registered as a sync action, so the name box follows CustomDef after loads; a null
            // name shows the localized default.
            _syncFields.Add(() => name.Text = CustomDef.Name ?? PixyLocalizer.T("Custom pattern"));
            var nameRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            nameRow.Children.Add(name);
            names.Children.Add(nameRow);
            // Five columns give the five library buttons equal widths on one row.
            var libButtons = new System.Windows.Controls.Primitives.UniformGrid { Columns = 5 };
            names.Children.Add(libButtons);
            var save = ButtonOn(nameRow, "\ud83d\udcbe", () => SaveCustomLibrary(name.Text, false)); // save
            save.Margin = new Thickness(4, 0, 0, 0); Grid.SetColumn(save, 1);
            ButtonOn(libButtons, "Print", () => CustomLibraryAction(name.Text, 0));
            ButtonOn(libButtons, "PDF", () => CustomLibraryAction(name.Text, 1));
            ButtonOn(libButtons, "Folder", () => CustomLibraryAction(name.Text, 2));
            ButtonOn(libButtons, "JSON", () => CustomLibraryAction(name.Text, 3));
            ButtonOn(libButtons, "Create", () => CustomLibraryAction(name.Text, 4));
            SyncDrawingControls();
            // Removing the handler is harmless when ReadDrawing never attached it.
            Closed += (s, e) => Uiapp.Application.DocumentChanged -= DrawingEdited;
            FillCustomLibrary(); UpdateCustomSummary(null); return _customPanel;
        }

        /// <summary>
        /// Rebuilds the list with a disabled placeholder at index 0, followed by every library
        /// entry tagged with its id. The entry matching _customLibraryId is selected, or the
        /// placeholder when none matches. _customSyncing is reset in finally even if listing
        /// throws.
        /// </summary>
        private void FillCustomLibrary()
        {
            if (_customLibraryCb == null) return;
            _customSyncing = true;
            try
            {
                _customLibraryCb.Items.Clear();
                _customLibraryCb.Items.Add(new ComboBoxItem { Content = PixyLocalizer.T("Current pattern"), IsEnabled = false });
                foreach (var entry in CustomPatternLibrary.List())
                    _customLibraryCb.Items.Add(new ComboBoxItem { Content = entry.Name, Tag = entry.Id,
                        ToolTip = entry.Definition.Summary() });
                int selected = 0;
                for (int i = 0; i < _customLibraryCb.Items.Count; i++)
                    if ((_customLibraryCb.Items[i] as ComboBoxItem)?.Tag as string == _customLibraryId) selected = i;
                _customLibraryCb.SelectedIndex = selected;
            }
            finally { _customSyncing = false; }
        }

        /// <summary>
        /// Does nothing before the panel is built. The text is the name and the definition summary,
        /// followed by either the cached layout's counts or a note that there is no drawing source.
        /// A null or empty warning collapses the warning line.
        /// </summary>
        private void UpdateCustomSummary(string warning)
        {
            if (_customSummary == null) return;
            var d = CustomDef;
            _customSummary.Text = d.Name + " — " + d.Summary();
            if (_lineLayout != null)
                _customSummary.Text += " : " + _lineLayout.Solids.Count + " new gaps; " + _lineLayout.Holes.Count + " openings/edge voids / detected cross-wall seams";
            else if (!d.NativeLines)
                _customSummary.Text += " : no drawing source";
            _customWarning.Text = warning ?? ""; _customWarning.Visibility = string.IsNullOrEmpty(warning) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Always refreshes the summary and clears the warning; the visibility and the preview are
        /// updated only while a custom type is selected.
        /// </summary>
        private void CustomChanged()
        {
            UpdateCustomSummary(null);
            if (IsCustomType(CurrentPatternTypeName()))
            {
                ApplyCustomVisibility(CurrentPatternTypeName());
                UpdatePatternPreview(CurrentPatternTypeName());
            }
        }

        private Button ButtonOn(Panel panel, string label, Action click)
        {
            // Any exception thrown by the click action is caught and shown on the panel's warning
            // line, so a failing action does not escape the click handler.
            var b = PixyStyles.CreateStyledButton(label, false, 27, 11);
            b.Margin = new Thickness(1, 2, 3, 2);
            b.Click += (s, e) => { try { click(); } catch (Exception ex) { ShowPredictionError(ex.Message); } };
            panel.Children.Add(b); return b;
        }
    
        /// <summary>The Revit application of the window's document.</summary>
        private UIApplication Uiapp => _uidoc?.Application;

        /// <summary>Reads the drawing in Revit's context; a failure is shown on the custom panel.</summary>
        private void RunLines(UIApplication app, LineAction action, int version)
        {
            // A cancelled operation is ignored without a message; any other failure goes to
            // LineFailure.
            try { ReadDrawing(app, action, version); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { LineFailure(ex.Message); }
        }

        /// <summary>
        /// Turns the drawing lines into the custom layout off the UI thread: the source curves (frame
        /// feet) become the definition's shapes in millimetres, the model-line regions are built from
        /// them, and the result is kept with its stamp. Work superseded by a newer request is dropped.
        /// </summary>
        private void AnalyzeDrawing(LabSettings lab, List<List<V2>> sources, List<List<V2>> boundary,
            string stamp, int version, LineAction action)
        {
            // Cancelling the previous token before replacing it means an older run's continuation
            // sees IsCancellationRequested and drops its result.
            _lineWork?.Cancel();
            var work = new System.Threading.CancellationTokenSource();
            _lineWork = work;
            var definition = lab.Custom;
            System.Threading.Tasks.Task.Run(() =>
            {
                // Converts frame feet to millimetres; for example (0.5, 1.0) ft becomes (152.4,
                // 304.8).
                List<List<V2>> Mm(List<List<V2>> paths) => paths.Select(p => p.Select(v => new V2(v.X * 304.8, v.Y * 304.8)).ToList()).ToList();
                definition.Shapes = ModelLineTopology.Analyze(Mm(sources), definition.Interpretation, work.Token);
                // Only the first boundary path becomes the tile boundary.
                if (boundary.Count > 0)
                    definition.TileBoundary = Mm(boundary)[0].Select(v => new[] { v.X, v.Y }).ToList();
                return ModelLineRegions.Generate(lab, work.Token);
            }, work.Token).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
            {
                // Results from superseded work, or arriving after the lines window closed, are
                // dropped. A fault is reported through its base exception's message.
                if (work.IsCancellationRequested || _linesClosed) return;
                if (t.IsFaulted) { LineFailure(t.Exception?.GetBaseException().Message); return; }
                if (t.IsCanceled) return;
                // The layout is cached with the stamp and the frame size it was built from, which
                // lets ReadDrawing reuse it when the drawing has not changed.
                _lineLayout = t.Result;
                _lineStamp = stamp;
                _lineFrameWidth = lab.Width; _lineFrameHeight = lab.Height;
                _fastPreviewVersion++;
                UpdateCustomSummary(_lineLayout.Warning);
                // PanelRegions may be null here, so it counts as zero.
                if (action == LineAction.Generate && _lineLayout.Solids.Count + (_lineLayout.PanelRegions?.Count ?? 0) > 0)
                    GeneratePatternCore();
                else
                    CustomChanged();
            })));
        }

        /// <summary>Removes the drawing source and the model-space preview.</summary>
        private void ClearDrawingSources()
        {
            // The line sources are forgotten and the shapes cleared before the preview and summary
            // are refreshed, so the refresh shows the empty state.
            ForgetLineSources();
            CustomDef.Shapes.Clear();
            ClearModelPreview();
            CustomChanged();
        }

        /// <summary>A loaded custom pattern shows under the custom pattern type.</summary>
        private void MirrorPatternTypeControls()
        {
            // When the type box exists and the current type is not custom, it selects the first
            // item whose text is a custom type name.
            if (_patternTypeCb == null || IsCustomType(CurrentPatternTypeName())) return;
            foreach (var item in _patternTypeCb.Items.OfType<ComboBoxItem>())
                if (IsCustomType(item.Content?.ToString())) { _patternTypeCb.SelectedItem = item; break; }
        }

        /// <summary>
        /// Saves the current definition under the name: as a new entry, or over the saved pattern of
        /// the same name (else the one loaded).
        /// </summary>
        private void SaveCustomLibrary(string name, bool asNew)
        {
            // A blank name keeps the existing one. The target id is null for a new entry;
            // otherwise it is the saved entry with this name, or the loaded entry when none has
            // the name. Save's returned id becomes the loaded one.
            if (!string.IsNullOrWhiteSpace(name)) CustomDef.Name = name.Trim();
            string id = asNew ? null : (CustomPatternLibrary.FindByName(CustomDef.Name)?.Id ?? _customLibraryId);
            _customLibraryId = CustomPatternLibrary.Save(CustomDef, id);
            FillCustomLibrary();
            UpdateCustomSummary(null);
        }

        /// <summary>
        /// The library buttons: 0 prints the pattern preview, 1 prints it to a PDF printer, 2 opens
        /// the library folder, 3 saves the definition as JSON, 4 saves it as a new library entry.
        /// </summary>
        private void CustomLibraryAction(string name, int action)
        {
            switch (action)
            {
                // Actions 0 and 1 share the same print dialog path.
                case 0:
                case 1:
                    var print = new PrintDialog();
                    // Printing happens only when a preview exists and the dialog is confirmed; a
                    // blank name falls back to the definition's name as the job title.
                    if (_patternPreview != null && print.ShowDialog() == true)
                        print.PrintVisual(_patternPreview, string.IsNullOrWhiteSpace(name) ? CustomDef.Name : name);
                    break;
                case 2:
                    // The folder is created first so the shell always has a directory to open.
                    System.IO.Directory.CreateDirectory(CustomPatternLibrary.Folder);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CustomPatternLibrary.Folder) { UseShellExecute = true });
                    break;
                case 3:
                    // The suggested file name is the typed name, or the definition's name when
                    // blank, plus ".json".
                    var dialog = new Microsoft.Win32.SaveFileDialog { FileName = (string.IsNullOrWhiteSpace(name) ? CustomDef.Name : name) + ".json", Filter = "JSON|*.json" };
                    if (dialog.ShowDialog(this) == true) System.IO.File.WriteAllText(dialog.FileName, CustomDef.ToJson());
                    break;
                case 4:
                    SaveCustomLibrary(name, true);
                    break;
            }
        }

        /// <summary>Shows a failed custom-panel action on the panel's warning line.</summary>
        private void ShowPredictionError(string message) => UpdateCustomSummary(message);
}
}
