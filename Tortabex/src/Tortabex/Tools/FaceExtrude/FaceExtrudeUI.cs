/*
 * A WPF window collects settings for splitting picked faces into a grid of segments and extruding
 * them, and tells its host what the user wants through the four Request actions. BuildUi builds
 * five cards of controls, then ArrangeCompact regroups them into a live diagram, the Segments card
 * and a tab strip. BuildOptions reads every control into a FaceExtrudeOptions, with fallbacks for
 * missing controls and unparsable text. Control changes update row visibility and card highlights,
 * then go through RequestPreviewRefresh, which debounces them into one RequestPreview call while
 * live preview is on. The host pushes face count, status text and busy state back through the
 * public setters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ElementId = Autodesk.Revit.DB.ElementId;

namespace Tortabex.Tools.FaceExtrude
{
    public class FaceExtrudeUI : Window
    {
        /// <summary>
        /// Tab strip built in ArrangeCompact; it holds the Outline, Extrude, Detail and Variation
        /// cards as pages.
        /// </summary>
        private PixyIconTabs _faceTabs;
        private TextBlock _faceStatus;
        private TextBlock _previewStatus;
        private TextBlock _countLabel;
        /// <summary>
        /// _capRow is assigned the same ComboBox as _capCombo in BuildUi, so collapsing the "row"
        /// collapses the cap picker itself.
        /// </summary>
        private ComboBox _patternCombo, _capCombo, _variationCombo, _originCombo, _capRow;
        private Slider _hSlider, _vSlider, _outlineSlider, _rotateSlider, _tiltSlider, _smoothSlider;
        private Slider _amountSlider, _pinchSlider, _thinSlider;
        private TextBox _depthBox, _gapBox, _insetBox, _bevelBox, _chamferBox, _chamferHeightBox, _seedBox;
        /// <summary>
        /// Label-plus-control rows that UpdateAllVisibility collapses when their switch or mode is
        /// off; each is built by the Slider, Field or ComboRow helpers.
        /// </summary>
        private Grid _outlineRow, _insetRow, _rotateRow, _tiltRow, _bevelRow, _depthRow, _chamferRow, _chamferHeightRow,
            _thinRow, _originRow, _amountRow, _pinchRow, _seedRow;
        private StackPanel _channelPanel;
        private Border _segmentsCard, _outlineCard, _extrudeCard, _detailCard, _variationCard;
        private CheckBox _partialSwitch, _outlineSwitch, _insetSwitch, _rotateSwitch, _flipSwitch, _tiltSwitch,
            _chamferSwitch, _thinSwitch, _mergeSwitch, _extrudeSwitch;
        private CheckBox _varyDepth, _varySize, _varyRotate, _varyTilt, _livePreviewSwitch;
        private Button _applyBtn;
        private ComboBox _materialCb;
        /// <summary>
        /// Material names paired with their ids, in the same order as the items in _materialCb, so
        /// a combo index is also an index into this list.
        /// </summary>
        private List<(string name, ElementId id)> _materials;
        /// <summary>
        /// Created on the first refresh request and then reused; see RequestPreviewRefresh.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _previewDebounce;

        // Open where the artist last put the window (same session), else centre.
        private static double? s_lastLeft, s_lastTop;

        /// <summary>
        /// Hooks the host assigns; the window only invokes them. RequestPickFaces fires from the
        /// header button and RequestAnimate from the animate button.
        /// </summary>
        public Action RequestPickFaces { get; set; }
        /// <summary>
        /// Invoked by the debounce timer, and directly when live preview is switched off.
        /// </summary>
        public Action RequestPreview { get; set; }
        /// <summary>
        /// Invoked by the apply button's Click; the pet menu's Generate raises that same Click, so
        /// both take this one path.
        /// </summary>
        public Action RequestApply { get; set; }
        public Action RequestAnimate { get; set; }

        /// <summary>
        /// Dress the controls in the compact look: the diagram and the
        /// Segments card on top, the other cards tucked into tabs.
        /// </summary>
        private void ArrangeCompact(
            StackPanel root, FrameworkElement header,
            FrameworkElement rowOne, FrameworkElement rowTwo,
            FrameworkElement previewRow)
        {
            // The card bodies are regrouped first, while each card still holds its original rows,
            // because TakeRow looks for them under the body.
            ArrangeInTwoColumns();

            // The diagram takes the live-preview row, so it has to leave its old place.
            CompactLayout.Detach(previewRow);
            // The diagram gets FaceSignature and DrawSegments as callbacks, so it reads the live
            // control values through them rather than through a copy.
            Border _diagram = PixyDiagramCard.Create(
                PixyIcons.Preview, previewRow, FaceSignature, DrawSegments, 110);
            // Place gave this card a 4 px side margin for the old two-column grid; now that it
            // stands alone in root, only a bottom gap is kept.
            CompactLayout.Detach(_segmentsCard);
            _segmentsCard.Margin = new Thickness(0, 0, 0, 8);
            // The two grids that held the cards leave the root; the cards they held now show only
            // as tab pages.
            root.Children.Remove(rowOne);
            root.Children.Remove(rowTwo);

            _faceTabs = new PixyIconTabs();
            // Each tab gets a predicate over the live controls. Outline and Variation use the same
            // tests as UpdateGlow's card highlights, Extrude tests only the Extrude switch, and
            // Detail leaves out Merge.
            _faceTabs.Add(Strings.FaceExtrude_Tab_Outline, PixyIcons.Outline,
                CompactLayout.Page(_outlineCard),
                () => _outlineSwitch?.IsChecked == true || _insetSwitch?.IsChecked == true
                      || _rotateSwitch?.IsChecked == true, Strings.FaceExtrude_Tab_Outline_Tooltip);
            _faceTabs.Add(Strings.FaceExtrude_Tab_Extrude, PixyIcons.Extrude,
                CompactLayout.Page(_extrudeCard),
                () => _extrudeSwitch?.IsChecked != false, Strings.FaceExtrude_Tab_Extrude_Tooltip);
            _faceTabs.Add(Strings.FaceExtrude_Tab_Detail, PixyIcons.Detail,
                CompactLayout.Page(_detailCard),
                () => _chamferSwitch?.IsChecked == true || _thinSwitch?.IsChecked == true, Strings.FaceExtrude_Tab_Detail_Tooltip);
            _faceTabs.Add(Strings.FaceExtrude_Settings_Variation, PixyIcons.Variation,
                CompactLayout.Page(_variationCard),
                () => CurrentVariation != VariationMode.None, Strings.FaceExtrude_Tab_Variation_Tooltip);
            _faceTabs.Host.Margin = new Thickness(0, 0, 0, 2);
            // Inserted right after the header, in this order: the diagram, the Segments card, the
            // tab strip, then the page host.
            CompactLayout.InsertAfter(root, header,
                _diagram, _segmentsCard, _faceTabs.Strip, _faceTabs.Host);
        }

        /// <summary>
        /// Put the rows of the Segments and Outline cards side by side.
        ///
        /// The controls are MOVED, not re-created: every one of them is wired
        /// into event handlers, so a rebuild would lose that wiring.
        /// </summary>
        private void ArrangeInTwoColumns()
        {
            StackPanel segBody = CardBody(_segmentsCard);
            StackPanel outBody = CardBody(_outlineCard);
            // Without the header/body shape that BuildCard makes, no regrouping is attempted and
            // both cards keep their single-column layout.
            if (segBody == null || outBody == null) return;

            // All five Segments rows are lifted out here, which leaves the body empty, and then
            // they are added back in the new grouping. A row that isn't found comes back null and
            // is skipped by Columns and Stack.
            UIElement hSlider = TakeRow(segBody, _hSlider);
            UIElement vSlider = TakeRow(segBody, _vSlider);
            UIElement gap = TakeRow(segBody, _gapBox);
            UIElement pattern = TakeRow(segBody, _patternCombo);
            UIElement partial = TakeRow(segBody, _partialSwitch);

            // Pattern next to Gap, Horizontal next to Vertical; "Keep partial ones"
            // runs under both columns.
            if (pattern is FrameworkElement p) p.VerticalAlignment = VerticalAlignment.Center;
            if (gap is FrameworkElement g) g.VerticalAlignment = VerticalAlignment.Center;
            segBody.Children.Add(Columns(pattern, gap));
            segBody.Children.Add(Columns(hSlider, vSlider));
            // "Keep partial ones" is added on its own, after the grids, so it spans the full
            // width.
            if (partial != null) segBody.Children.Add(partial);

            // All seven Outline rows are lifted out the same way: outline and inset go to the left
            // column, rotate and smooth to the right.
            UIElement outlineSwitch = TakeRow(outBody, _outlineSwitch);
            UIElement outlineSize = TakeRow(outBody, _outlineSlider);
            UIElement insetSwitch = TakeRow(outBody, _insetSwitch);
            UIElement insetBox = TakeRow(outBody, _insetBox);

            UIElement rotateSwitch = TakeRow(outBody, _rotateSwitch);
            UIElement rotateAngle = TakeRow(outBody, _rotateSlider);
            UIElement smooth = TakeRow(outBody, _smoothSlider);

            outBody.Children.Add(Columns(
                Stack(outlineSwitch, outlineSize, insetSwitch, insetBox),
                Stack(rotateSwitch, rotateAngle, smooth)));
        }

        /// <summary>The Header / Body pair BuildCard gives every card.</summary>
        private static StackPanel CardBody(Border card)
        {
            // Returns child 1 of the card's StackPanel (child 0 is the header). It returns null
            // for a null card, a child that isn't a StackPanel, or fewer than two children.
            return (card?.Child as StackPanel)?.Children.Count > 1
                ? (card.Child as StackPanel).Children[1] as StackPanel : null;
        }

        /// <summary>Remove a control's row from its body, returning it.</summary>
        private static UIElement TakeRow(StackPanel body, DependencyObject control)
        {
            // Walks up the logical tree from the control until it reaches the ancestor whose
            // parent is body. For a switch or combo added directly, that ancestor is the control
            // itself; for slider and field rows it is the enclosing Grid.
            for (DependencyObject node = control; node != null; node = LogicalTreeHelper.GetParent(node))
            {
                if (!ReferenceEquals(LogicalTreeHelper.GetParent(node), body)) continue;
                if (node is UIElement row)
                {
                    body.Children.Remove(row);
                    return row;
                }
            }
            // Also reached for a null control or one that isn't under body; callers treat null as
            // "no row".
            return null;
        }

        /// <summary>Rows stacked into one element, for a column.</summary>
        private static StackPanel Stack(params UIElement[] rows)
        {
            var panel = new StackPanel();
            // Null rows, meaning rows TakeRow couldn't find, are dropped so the column only holds
            // real rows.
            foreach (UIElement row in rows) if (row != null) panel.Children.Add(row);
            return panel;
        }

        /// <summary>Two elements side by side, sharing the window's width.</summary>
        private static Grid Columns(UIElement left, UIElement right)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A fixed 14 px gutter sits between two equal star columns, which is why the right
            // element goes to column 2 and not 1.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (left != null) { Grid.SetColumn(left, 0); grid.Children.Add(left); }
            if (right != null) { Grid.SetColumn(right, 2); grid.Children.Add(right); }
            return grid;
        }

        /// <summary>
        /// Everything that decides what the diagram draws: the segment grid,
        /// the outline / inset / rotate steps, thinning and variation.
        /// </summary>
        private string FaceSignature()
        {
            try
            {
                var o = BuildOptions();
                // Holds every option DrawSegments reads, plus InsetEnabled. GapFt is rounded to
                // three decimals so tiny float differences don't change the string.
                return string.Join("|", new object[] {
                    o.Pattern, o.Horizontal, o.Vertical, Math.Round(o.GapFt, 3),
                    o.OutlineEnabled, o.OutlineScale, o.InsetEnabled,
                    o.RotateEnabled, o.RotateDegrees,
                    o.ThinOutEnabled, o.ThinOutFraction,
                    o.Variation, o.Origin, o.VariationAmount, o.Seed,
                    o.VarySize, o.VaryRotation,
                });
            }
            catch
            {
                // Any exception thrown while building the options is swallowed here, and the empty
                // string is returned as the signature.
                return "";
            }
        }

        /// <summary>The segment grid drawn flat, for the diagram.</summary>
        private void DrawSegments(Canvas c, double w, double h)
        {
            FaceExtrudeOptions o = BuildOptions();
            // The drawn grid is capped at 30 columns and 14 rows even though the sliders reach 40.
            // For example, Horizontal 40 draws 30 columns; zero or negative counts draw one.
            int cols = Math.Max(1, Math.Min(30, o.Horizontal));
            int rows = Math.Max(1, Math.Min(14, o.Vertical));
            const double margin = 6;
            double cellW = (w - 2 * margin) / cols;
            double cellH = (h - 2 * margin) / rows;
            // Seeding with o.Seed makes every redraw for the same settings pick the same thinned
            // cells and random fades. The thinning roll and the random variation roll both come
            // from this one sequence, so their order matters.
            var rng = new Random(o.Seed);

            // GapFt times 30.48 turns feet back into centimetres, and each centimetre is drawn as
            // 0.6 px. The result is capped at 30% of the smaller cell side. For example, a 2.0 cm
            // gap gives 1.2 px, and in a 20 px cell the cap would be 6 px.
            double gapPx = Math.Min(Math.Min(cellW, cellH) * 0.30, o.GapFt * 30.48 * 0.6);

            for (int r = 0; r < rows; r++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // When thinning is on, a cell is skipped with probability ThinOutFraction; for
                    // example, 0.25 drops about a quarter of the cells.
                    if (o.ThinOutEnabled && rng.NextDouble() < o.ThinOutFraction) continue;

                    double cx = margin + (col + 0.5) * cellW;
                    double cy = margin + (r + 0.5) * cellH;

                    // Fade starts at 1 (full strength). With variation it becomes 1 − amount × t,
                    // where t is in [0, 1]. For example, amount 0.6 and t 0.5 give 0.7, and at t =
                    // 1 the fade bottoms out at 0.4.
                    double fade = 1.0;
                    if (o.Variation != VariationMode.None)
                    {
                        // Cell centres are normalised to 0–1 across the grid, with v growing
                        // downward, to match Fade's anchors.
                        double t = o.Variation == VariationMode.Random
                            ? rng.NextDouble()
                            : Fade(o.Origin, (col + 0.5) / cols, (r + 0.5) / rows);
                        fade = 1.0 - o.VariationAmount * t;
                    }

                    // Outline scale and rotation each pick up the fade only when their Vary
                    // channel is on; otherwise the fade shows only through opacity.
                    double scale = (o.OutlineEnabled ? o.OutlineScale : 1.0) * (o.VarySize ? fade : 1.0);
                    double rot = (o.RotateEnabled ? o.RotateDegrees : 0) * (o.VaryRotation ? fade : 1.0);

                    // Each shape is sized to the cell minus the gap and drawn centred on the
                    // origin.
                    IEnumerable<Point> pts = Shape(o.Pattern, col, r, cellW - gapPx, cellH - gapPx);
                    // Opacity maps fade 0–1 onto 0.35–0.95. For example, fade 0.7 gives 0.77. The
                    // transform children apply in order, so each shape is scaled and rotated about
                    // its own centre before it is moved to the cell centre.
                    var poly = new Polygon
                    {
                        Fill = PixyDiagramCard.Ink,
                        Opacity = 0.35 + 0.6 * Math.Max(0, Math.Min(1, fade)),
                        RenderTransform = new TransformGroup
                        {
                            Children =
                            {
                                new ScaleTransform(scale, scale),
                                new RotateTransform(rot),
                                new TranslateTransform(cx, cy),
                            },
                        },
                    };
                    foreach (Point p in pts) poly.Points.Add(p);
                    c.Children.Add(poly);
                }
            }
        }

        /// <summary>Polygon for one segment of w by h, centred on the origin.</summary>
        private static IEnumerable<Point> Shape(SegmentPattern pattern, int i, int j, double w, double h)
        {
            double hw = w / 2, hh = h / 2;
            switch (pattern)
            {
                case SegmentPattern.Triangle:
                    // Triangles alternate in a checkerboard on the parity of i + j. With WPF's
                    // downward y, the even cells point up and the odd ones point down.
                    return (i + j) % 2 == 0
                        ? new[] { new Point(-hw, hh), new Point(hw, hh), new Point(0, -hh) }
                        : new[] { new Point(-hw, -hh), new Point(hw, -hh), new Point(0, hh) };
                case SegmentPattern.Diamond:
                    // The diamond's corners sit at the midpoints of the cell's edges.
                    return new[] { new Point(0, -hh), new Point(hw, 0), new Point(0, hh), new Point(-hw, 0) };
                case SegmentPattern.Hexagon:
                {
                    var pts = new List<Point>();
                    for (int k = 0; k < 6; k++)
                    {
                        // Six corners, 60° apart, starting at 30° (30, 90, 150 … 330), stretched
                        // by hw and hh. This puts a point at top and bottom and flat sides left
                        // and right.
                        double a = Math.PI / 3 * k + Math.PI / 6;
                        pts.Add(new Point(hw * Math.Cos(a), hh * Math.Sin(a)));
                    }
                    return pts;
                }
                default:
                    // Used for Squares and for any pattern value not listed above: the full w by h
                    // rectangle.
                    return new[] { new Point(-hw, -hh), new Point(hw, -hh), new Point(hw, hh), new Point(-hw, hh) };
            }
        }

        /// <summary>0 at the anchor, rising toward the opposite corner.</summary>
        private static double Fade(GradientOrigin origin, double u, double v)
        {
            // The anchor starts at the centre (0.5, 0.5), which also covers Center and any
            // unlisted origin.
            double ax = 0.5, ay = 0.5;
            switch (origin)
            {
                case GradientOrigin.TopLeft: ax = 0; ay = 0; break;
                case GradientOrigin.TopRight: ax = 1; ay = 0; break;
                case GradientOrigin.BottomLeft: ax = 0; ay = 1; break;
                case GradientOrigin.BottomRight: ax = 1; ay = 1; break;
                // For the edge origins, one anchor coordinate follows the cell, so the distance is
                // measured straight to that edge. For example, with Top the result is just v.
                case GradientOrigin.Top: ax = u; ay = 0; break;
                case GradientOrigin.Bottom: ax = u; ay = 1; break;
                case GradientOrigin.Left: ax = 0; ay = v; break;
                case GradientOrigin.Right: ax = 1; ay = v; break;
            }
            // Euclidean distance from the anchor, capped at 1. For example, with Center the corner
            // cell at u = v = 0.95 gives about 0.64, and with TopLeft the cell at (0.75, 0.75)
            // gives 1.06, which is capped to 1.
            return Math.Min(1.0, Math.Sqrt((u - ax) * (u - ax) + (v - ay) * (v - ay)) / 1.0);
        }

        /// <summary>Load the document's materials into the picker, keeping the choice where it can.</summary>
        public void SetDocument(Autodesk.Revit.DB.Document doc)
        {
            // Does nothing before BuildUi has made the combo, or when no document is given.
            if (doc == null || _materialCb == null) return;
            _materials = MaterialPicker.Load(doc);
            // The current choice is read before the items are cleared, because clearing loses the
            // selected index. It is then looked up again in the freshly loaded list.
            ElementId selected = MaterialPicker.SelectedId(_materialCb, _materials);
            _materialCb.Items.Clear();
            // Items are added in list order, which keeps combo index and list index in step for
            // SelectedId.
            foreach ((string name, ElementId id) in _materials) _materialCb.Items.Add(name);
            _materialCb.SelectedIndex = MaterialPicker.IndexOf(_materials, selected);
        }

        public FaceExtrudeUI()
        {
            Title = Strings.FaceExtrude_Character;
            // The width is fixed and the height follows the content, so the compact layout decides
            // the window's height.
            Width = 460; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = PixyStyles.BackgroundBrush;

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
            // Every move is stored in the statics, so the next window opened in this session
            // starts where this one was left.
            LocationChanged += (_, __) => { s_lastLeft = Left; s_lastTop = Top; };

            // BuildUi has to run first, since the calls after it touch the controls it creates.
            // Control events raised during the build send no preview, because
            // RequestPreviewRefresh returns early while _livePreviewSwitch is still null.
            BuildUi();
            // These calls set the starting collapsed rows and card highlights. The switches got
            // their initial IsChecked before their handlers were attached, so no handler has done
            // this yet.
            UpdateAllVisibility();
            UpdateGlow();
            AttachPetSettings();
        }

        /// <summary>Put the tool's settings in the pet menu.</summary>
        private void AttachPetSettings()
        {
            // A null or indeterminate Extrude switch counts as on, the same test
            // UpdateAllVisibility uses.
            bool extruding() => _extrudeSwitch?.IsChecked != false;
            bool varying() => CurrentVariation != VariationMode.None;
            // The pet menu is given the same control instances, not copies, so a change made there
            // is a change to this window. Most predicates match UpdateAllVisibility, but Merge
            // blocks and Material are gated on extruding here even though that method never
            // collapses them in the window.
            Tortabex.Pet.ToolSettings.PixyToolSettings.Attach(this, PixyIcons.Animation, b => b
                .Combo(Strings.FaceExtrude_Settings_Pattern, _patternCombo)
                .Slider(Strings.FaceExtrude_Settings_Horizontal, _hSlider)
                .Slider(Strings.FaceExtrude_Settings_Vertical, _vSlider)
                .TextBox(Strings.FaceExtrude_Settings_Gap, _gapBox)
                .Check(Strings.FaceExtrude_Settings_PartialSegments, _partialSwitch)
                .Check(Strings.FaceExtrude_Settings_Outline, _outlineSwitch)
                .Slider(Strings.FaceExtrude_Settings_OutlineSize, _outlineSlider,
                    () => _outlineSwitch?.IsChecked == true)
                .Check(Strings.FaceExtrude_Settings_Inset, _insetSwitch)
                .TextBox(Strings.FaceExtrude_Settings_InsetDistance, _insetBox,
                    () => _insetSwitch?.IsChecked == true)
                .Check(Strings.FaceExtrude_Settings_Rotate, _rotateSwitch)
                .Slider(Strings.FaceExtrude_Settings_RotateAngle, _rotateSlider,
                    () => _rotateSwitch?.IsChecked == true)
                .Slider(Strings.FaceExtrude_Settings_Smooth, _smoothSlider)
                .Check(Strings.FaceExtrude_Settings_Extrude, _extrudeSwitch)
                .TextBox(Strings.FaceExtrude_Settings_Depth, _depthBox, extruding)
                .Combo(Strings.FaceExtrude_Settings_Cap, _capCombo, extruding)
                .TextBox(Strings.FaceExtrude_Settings_Bevel, _bevelBox,
                    () => extruding() && CurrentCap == SegmentCap.Bevel)
                .Check(Strings.FaceExtrude_Settings_Tilt, _tiltSwitch, extruding)
                .Slider(Strings.FaceExtrude_Settings_TiltAngle, _tiltSlider,
                    () => extruding() && _tiltSwitch?.IsChecked == true)
                .Check(Strings.FaceExtrude_Settings_FlipDirection, _flipSwitch, extruding)
                .Check(Strings.FaceExtrude_Settings_Chamfer, _chamferSwitch, extruding)
                .TextBox(Strings.FaceExtrude_Settings_Chamfer_Width, _chamferBox,
                    () => extruding() && _chamferSwitch?.IsChecked == true)
                .TextBox(Strings.FaceExtrude_Settings_Chamfer_Height, _chamferHeightBox,
                    () => extruding() && _chamferSwitch?.IsChecked == true)
                .Check(Strings.FaceExtrude_Settings_ThinOut, _thinSwitch)
                .Slider(Strings.FaceExtrude_Settings_ThinOutAmount, _thinSlider,
                    () => _thinSwitch?.IsChecked == true)
                .Check(Strings.FaceExtrude_Settings_MergeBlocks, _mergeSwitch, extruding)
                .Combo(Strings.FaceExtrude_Settings_VariationMode, _variationCombo)
                .Combo(Strings.FaceExtrude_Settings_VariationOrigin, _originCombo,
                    () => CurrentVariation == VariationMode.Gradient)
                .TextBox(Strings.FaceExtrude_Settings_VariationSeed, _seedBox,
                    () => CurrentVariation == VariationMode.Random)
                .Slider(Strings.FaceExtrude_Settings_VariationScale, _amountSlider, varying)
                .Slider(Strings.FaceExtrude_Settings_VariationShape, _pinchSlider,
                    () => CurrentVariation == VariationMode.Gradient)
                .Check(Strings.FaceExtrude_Settings_VaryDepth, _varyDepth, varying)
                .Check(Strings.FaceExtrude_Settings_VarySize, _varySize, varying)
                .Check(Strings.FaceExtrude_Settings_VaryRotation, _varyRotate, varying)
                .Check(Strings.FaceExtrude_Settings_VaryTilt, _varyTilt, varying)
                .Combo(Strings.Common_Material, _materialCb, extruding, true)
                .Check(Strings.Common_LivePreview, _livePreviewSwitch)
                .Context(() =>
                {
                    // The context line is the face status, followed by " · " and the result count
                    // only when the count text isn't empty.
                    string count = _countLabel?.Text ?? "";
                    return _faceStatus?.Text + (count.Length > 0 ? " · " + count : "");
                })
                .Generate(Strings.FaceExtrude_Generate,
                    () => FaceCount == 0 ? Strings.Common_PickSomething : null,
                    () => _applyBtn?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)),
                    () => _applyBtn != null && !_applyBtn.IsEnabled,
                    () => _previewStatus?.Text,
                    true));
        }

        private void BuildUi()
        {
            var root = new StackPanel { Margin = new Thickness(12) };

            var colorBtn = PixyStyles.CreateStyledButton(Strings.FaceExtrude_ColorMode, false, 34, 13);
            colorBtn.Click += (_, __) => RequestPickFaces?.Invoke();
            _faceStatus = new TextBlock { Text = Strings.FaceExtrude_Status_NoCap };
            // The header is the first child of root; BuildUi later passes root.Children[0] to
            // ArrangeCompact as the anchor for the compact elements.
            root.Children.Add(PixyToolHeader.Create(PixyToolHeader.Pick(colorBtn, _faceStatus),
                out Border titleBar));

            // Despite its name, this grid holds two cards, Segments and Outline, in two star
            // columns.
            Grid fourCols = TwoColumns();

            // ---- Segments ----
            _segmentsCard = BuildCard(Strings.FaceExtrude_Card_Segments, out var seg);
            Place(fourCols, _segmentsCard, 0);
            _patternCombo = new ComboBox { Height = 26, FontSize = 11.0, Margin = new Thickness(0, 0, 0, 6) };
            PixyStyles.StyleComboBoxModern(_patternCombo);
            _patternCombo.Items.Add(Strings.FaceExtrude_Pattern_Squares);
            _patternCombo.Items.Add(Strings.FaceExtrude_Pattern_Triangles);
            _patternCombo.Items.Add(Strings.FaceExtrude_Pattern_Diamonds);
            _patternCombo.Items.Add(Strings.FaceExtrude_Pattern_Hexagons);
            // Index 0 is set before the handler is attached, so it raises no preview. The item
            // order has to match SegmentPattern, because BuildOptions casts the index straight to
            // that enum.
            _patternCombo.SelectedIndex = 0;
            _patternCombo.SelectionChanged += (_, __) => RequestPreviewRefresh();
            seg.Children.Add(_patternCombo);
            // The defaults 6 by 4 match the fallbacks BuildOptions uses when a slider is missing.
            seg.Children.Add(Slider(Strings.FaceExtrude_Settings_Horizontal, out _hSlider, 1, 40, 6, 1, true));
            seg.Children.Add(Slider(Strings.FaceExtrude_Settings_Vertical, out _vSlider, 1, 40, 4, 1, true));
            seg.Children.Add(Field(Strings.FaceExtrude_Settings_Gap, "2.0", out _gapBox));
            _partialSwitch = Switch(Strings.FaceExtrude_Settings_PartialSegments, true);
            seg.Children.Add(_partialSwitch);

            // ---- Outline ----
            _outlineCard = BuildCard(Strings.FaceExtrude_Card_Outline, out var outline);
            Place(fourCols, _outlineCard, 1);
            _outlineSwitch = Switch(Strings.FaceExtrude_Settings_Outline, false);
            outline.Children.Add(_outlineSwitch);
            _outlineRow = Slider(Strings.FaceExtrude_Settings_OutlineSize, out _outlineSlider, 0.1, 1.0, 0.9, 0.05, false);
            outline.Children.Add(_outlineRow);

            _insetSwitch = Switch(Strings.FaceExtrude_Settings_Inset, false);
            outline.Children.Add(_insetSwitch);
            _insetRow = Field(Strings.FaceExtrude_Settings_InsetDistance, "0.3", out _insetBox);
            outline.Children.Add(_insetRow);

            _rotateSwitch = Switch(Strings.FaceExtrude_Settings_Rotate, false);
            outline.Children.Add(_rotateSwitch);
            // The rotate slider runs from −90 to 90 degrees in whole steps, starting at 15.
            _rotateRow = Slider(Strings.FaceExtrude_Settings_RotateAngle, out _rotateSlider, -90, 90, 15, 1, true);
            outline.Children.Add(_rotateRow);

            outline.Children.Add(Slider(Strings.FaceExtrude_Settings_Smooth, out _smoothSlider, 0, 25, 0, 1, true));

            root.Children.Add(fourCols);

            Grid twoCols = TwoColumns();

            // ---- Extrusion ----
            _extrudeCard = BuildCard(Strings.FaceExtrude_Card_Extrude, out var ext);
            Place(twoCols, _extrudeCard, 0);

            _extrudeSwitch = Switch(Strings.FaceExtrude_Settings_Extrude, false);
            ext.Children.Add(_extrudeSwitch);
            _depthRow = Field(Strings.FaceExtrude_Settings_Depth, "15.0", out _depthBox);
            ext.Children.Add(_depthRow);

            _capCombo = new ComboBox { Height = 26, FontSize = 11.0, Margin = new Thickness(0, 0, 0, 6) };
            PixyStyles.StyleComboBoxModern(_capCombo);
            _capCombo.Items.Add(Strings.FaceExtrude_Cap_Flat);
            _capCombo.Items.Add(Strings.FaceExtrude_Cap_Bevel);
            _capCombo.Items.Add(Strings.FaceExtrude_Cap_Point);
            _capCombo.SelectedIndex = 0;
            // Changing the cap also re-runs UpdateAllVisibility, because the Bevel field shows
            // only for the Bevel cap.
            _capCombo.SelectionChanged += (_, __) => { UpdateAllVisibility(); RequestPreviewRefresh(); };
            _capRow = _capCombo;
            ext.Children.Add(_capCombo);

            _bevelRow = Field(Strings.FaceExtrude_Settings_Bevel, "0.3", out _bevelBox);
            ext.Children.Add(_bevelRow);

            _tiltSwitch = Switch(Strings.FaceExtrude_Settings_Tilt, false);
            ext.Children.Add(_tiltSwitch);
            _tiltRow = Slider(Strings.FaceExtrude_Settings_TiltAngle, out _tiltSlider, -60, 60, 20, 1, true);
            ext.Children.Add(_tiltRow);

            _flipSwitch = Switch(Strings.FaceExtrude_Settings_FlipDirection, false);
            ext.Children.Add(_flipSwitch);

            // ---- Detail ----
            _detailCard = BuildCard(Strings.FaceExtrude_Card_Detail, out var det);
            Place(twoCols, _detailCard, 1);

            _chamferSwitch = Switch(Strings.FaceExtrude_Settings_Chamfer, false);
            det.Children.Add(_chamferSwitch);
            _chamferRow = Field(Strings.FaceExtrude_Settings_Chamfer_Width, "0.2", out _chamferBox);
            det.Children.Add(_chamferRow);
            _chamferHeightRow = Field(Strings.FaceExtrude_Settings_Chamfer_Height, "0.2", out _chamferHeightBox);
            det.Children.Add(_chamferHeightRow);

            _thinSwitch = Switch(Strings.FaceExtrude_Settings_ThinOut, false);
            det.Children.Add(_thinSwitch);
            // Thinning runs from 0.05 to 0.9 of the segments, so it never removes all of them.
            _thinRow = Slider(Strings.FaceExtrude_Settings_ThinOutAmount, out _thinSlider, 0.05, 0.9, 0.25, 0.05, false);
            det.Children.Add(_thinRow);

            _mergeSwitch = Switch(Strings.FaceExtrude_Settings_MergeBlocks, false);
            det.Children.Add(_mergeSwitch);

            root.Children.Add(twoCols);

            // ---- Variation, across both columns ----
            _variationCard = BuildCard(Strings.FaceExtrude_Settings_Variation, out var vb);
            // The Variation card goes straight into root rather than through Place, so it spans
            // both columns.
            _variationCard.Margin = new Thickness(0, 0, 0, 4);
            root.Children.Add(_variationCard);

            Grid varCols = TwoColumns();
            varCols.Margin = new Thickness(0);

            var mode = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            Grid.SetColumn(mode, 0);
            varCols.Children.Add(mode);

            _variationCombo = new ComboBox { Height = 26, FontSize = 11.0, Margin = new Thickness(0, 0, 0, 6) };
            PixyStyles.StyleComboBoxModern(_variationCombo);
            _variationCombo.Items.Add(Strings.FaceExtrude_Variation_None);
            _variationCombo.Items.Add(Strings.FaceExtrude_Variation_Gradient);
            _variationCombo.Items.Add(Strings.FaceExtrude_Variation_Random);
            _variationCombo.SelectedIndex = 0;
            _variationCombo.SelectionChanged += (_, __) =>
            {
                UpdateAllVisibility();
                UpdateGlow();
                RequestPreviewRefresh();
            };
            mode.Children.Add(_variationCombo);

            // The item order here has to match GradientOrigin, since BuildOptions casts the
            // selected index to that enum.
            _originRow = ComboRow(Strings.FaceExtrude_Settings_VariationOrigin, out _originCombo,
                Strings.FaceExtrude_Origin_Center, Strings.FaceExtrude_Origin_TopLeft,
                Strings.FaceExtrude_Origin_TopRight, Strings.FaceExtrude_Origin_BottomLeft,
                Strings.FaceExtrude_Origin_BottomRight, Strings.FaceExtrude_Origin_Top,
                Strings.FaceExtrude_Origin_Right, Strings.FaceExtrude_Origin_Bottom,
                Strings.FaceExtrude_Origin_Left);
            mode.Children.Add(_originRow);

            _seedRow = Field(Strings.FaceExtrude_Settings_VariationSeed, "1", out _seedBox);
            mode.Children.Add(_seedRow);

            var strength = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            Grid.SetColumn(strength, 1);
            varCols.Children.Add(strength);

            // The 54 px label width is wider than the 52 px default used for the other sliders.
            _amountRow = Slider(Strings.FaceExtrude_Settings_VariationScale, out _amountSlider, 0, 1, 0.6, 0.05, false, 54);
            strength.Children.Add(_amountRow);

            _pinchRow = Slider(Strings.FaceExtrude_Settings_VariationShape, out _pinchSlider, 0.2, 3.0, 1.0, 0.1, false, 54);
            strength.Children.Add(_pinchRow);

            _channelPanel = new StackPanel();
            _channelPanel.Children.Add(new TextBlock
            {
                Text = Strings.FaceExtrude_Variation_WhatChanges,
                FontSize = 10.0,
                Foreground = PixyStyles.TextSecondaryBrush,
                Margin = new Thickness(0, 2, 0, 3),
            });

            Grid channelCols = TwoColumns();
            channelCols.Margin = new Thickness(0);

            var left = new StackPanel();
            Grid.SetColumn(left, 0);
            channelCols.Children.Add(left);
            var right = new StackPanel();
            Grid.SetColumn(right, 1);
            channelCols.Children.Add(right);

            // Only Vary depth starts on; the other three channels start off.
            _varyDepth = Switch(Strings.FaceExtrude_Settings_VaryDepth, true);
            _varySize = Switch(Strings.FaceExtrude_Settings_VarySize, false);
            _varyRotate = Switch(Strings.FaceExtrude_Settings_VaryRotation, false);
            _varyTilt = Switch(Strings.FaceExtrude_Settings_VaryTilt, false);
            left.Children.Add(_varyDepth);
            left.Children.Add(_varySize);
            right.Children.Add(_varyRotate);
            right.Children.Add(_varyTilt);

            _channelPanel.Children.Add(channelCols);
            strength.Children.Add(_channelPanel);

            vb.Children.Add(varCols);

            var previewRow = PixyStyles.CreateLivePreviewRow(
                out _livePreviewSwitch, out _previewStatus,
                Strings.FaceExtrude_Preview_Tooltip);
            _livePreviewSwitch.Checked += (_, __) => RequestPreviewRefresh();
            // When live preview is switched off, the request goes out directly, because
            // RequestPreviewRefresh would now return early with LivePreviewEnabled false. This
            // lets the host react to preview being turned off.
            _livePreviewSwitch.Unchecked += (_, __) => RequestPreview?.Invoke();
            root.Children.Add(previewRow);

            // This runs before the count label and apply row are added, so those two stay at the
            // bottom, below everything ArrangeCompact inserts.
            ArrangeCompact(root, (FrameworkElement)root.Children[0],
                fourCols, twoCols, previewRow);

            // ---- Apply ----
            _countLabel = new TextBlock
            {
                Text = "",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = PixyStyles.TextSecondaryBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 0),
            };
            root.Children.Add(_countLabel);

            _applyBtn = PixyStyles.CreateStyledButton(Strings.FaceExtrude_Generate, true, 36, 14);
            _applyBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            _applyBtn.Click += (_, __) => RequestApply?.Invoke();

            // Until SetDocument loads a document, the picker offers only the default-material
            // entry, with InvalidElementId.
            _materials = new List<(string, ElementId)> { (Strings.Common_AdoptDefaultMaterial, ElementId.InvalidElementId) };
            _materialCb = MaterialPicker.CreateCombo(_materials, ElementId.InvalidElementId, Strings.FaceExtrude_MaterialTooltip);

            var applyRow = new Grid { Margin = new Thickness(0, 7, 0, 0) };
            applyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            applyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            applyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The swatch reads the selected id through a callback, so it follows later changes to
            // _materials.
            applyRow.Children.Add(MaterialSwatch.Wrap(_materialCb, null,
                () => MaterialPicker.SelectedId(_materialCb, _materials), 36));
            Grid.SetColumn(_applyBtn, 2);
            applyRow.Children.Add(_applyBtn);
            // The animation is registered before AnimateButton.Create is given its ToolId.
            FaceExtrudeAnimation.Register();
            Tortabex.Animation.AnimateButton.AddToRow(applyRow,
                Tortabex.Animation.AnimateButton.Create(FaceExtrudeAnimation.ToolId, 36,
                    () => RequestAnimate?.Invoke()), 8);
            root.Children.Add(applyRow);

            Content = root;

            // Chrome goes on once the body is in place.
            PixyWindowChrome.Apply(this, Strings.FaceExtrude_Character, false, true, true, true, true);
            // Starts in step with the Extrude switch, which is off by default; the two handlers
            // below keep it in step afterwards.
            PixyWindowChrome.SetBimOutputVisible(this, _extrudeSwitch.IsChecked == true);

            _extrudeSwitch.Checked += (_, __) => PixyWindowChrome.SetBimOutputVisible(this, true);
            _extrudeSwitch.Unchecked += (_, __) => PixyWindowChrome.SetBimOutputVisible(this, false);
        }

        private static Grid TwoColumns()
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return grid;
        }

        private static void Place(Grid row, Border card, int column)
        {
            // Each card takes a 4 px margin on the side facing the other card, which leaves an 8
            // px gap between them.
            card.Margin = column == 0 ? new Thickness(0, 0, 4, 0) : new Thickness(4, 0, 0, 0);
            Grid.SetColumn(card, column);
            row.Children.Add(card);
        }

        private Border BuildCard(string header, out StackPanel body)
        {
            // The card's child is a StackPanel holding the header at index 0 and the body at index
            // 1; CardBody depends on exactly this shape.
            Border card = PixyStyles.CreateCard(8, null, null);
            card.Padding = new Thickness(9);
            var outer = new StackPanel();
            card.Child = outer;

            TextBlock head = PixyStyles.CreateCardHeader(header, 11.5);
            head.Margin = new Thickness(0, 0, 0, 5);
            outer.Children.Add(head);
            body = new StackPanel();
            outer.Children.Add(body);
            return card;
        }

        private Grid Slider(string label, out Slider slider, double min, double max, double value, double tick,
            bool integer, double labelWidth = 52)
        {
            Grid row = PixyStyles.CreateInlineSlider(label, out slider, min, max, value, tick, "", integer, labelWidth);
            row.Margin = new Thickness(0, 0, 0, 5);
            // Every value change, including each step while dragging, asks for a refresh; the
            // debounce folds them into one preview.
            slider.ValueChanged += (_, __) => RequestPreviewRefresh();
            return row;
        }

        private Grid Field(string label, string value, out TextBox box)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            var txt = new TextBlock { Text = label, FontSize = 10.5, Foreground = PixyStyles.TextSecondaryBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(txt, 0);
            row.Children.Add(txt);
            box = new TextBox { Text = value, FontSize = 10.5, TextAlignment = TextAlignment.Center };
            PixyStyles.StyleTextBoxRounded(box);
            // Each keystroke asks for a refresh; half-typed numbers are read through Cm's fallback
            // until they parse.
            box.TextChanged += (_, __) => RequestPreviewRefresh();
            Grid.SetColumn(box, 1);
            row.Children.Add(box);
            return row;
        }

        private Grid ComboRow(string label, out ComboBox combo, params string[] items)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var txt = new TextBlock { Text = label, FontSize = 10.5, Foreground = PixyStyles.TextSecondaryBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(txt, 0);
            row.Children.Add(txt);
            combo = new ComboBox { Height = 24, FontSize = 10.5 };
            PixyStyles.StyleComboBoxModern(combo);
            foreach (string s in items) combo.Items.Add(s);
            // Index 0 is set before SelectionChanged is attached, so filling the combo raises no
            // preview.
            combo.SelectedIndex = 0;
            combo.SelectionChanged += (_, __) => RequestPreviewRefresh();
            Grid.SetColumn(combo, 1);
            row.Children.Add(combo);
            return row;
        }

        private CheckBox Switch(string label, bool isOn)
        {
            var sw = new CheckBox
            {
                Content = label,
                IsChecked = isOn,
                FontSize = 10.5,
                Margin = new Thickness(0, 0, 0, 5),
            };
            PixyStyles.StyleToggleSwitch(sw);
            // Checked and Unchecked run the same three steps: visibility, then glow, then preview.
            // An indeterminate state runs none of them.
            sw.Checked += (_, __) => { UpdateAllVisibility(); UpdateGlow(); RequestPreviewRefresh(); };
            sw.Unchecked += (_, __) => { UpdateAllVisibility(); UpdateGlow(); RequestPreviewRefresh(); };
            return sw;
        }

        private static Visibility Show(bool visible) =>
            visible ? Visibility.Visible : Visibility.Collapsed;

        private SegmentCap CurrentCap =>
            (_capCombo?.SelectedIndex ?? 0) switch { 1 => SegmentCap.Bevel, 2 => SegmentCap.Point, _ => SegmentCap.Flat };

        private VariationMode CurrentVariation =>
            (_variationCombo?.SelectedIndex ?? 0) switch
            {
                1 => VariationMode.Gradient,
                2 => VariationMode.Random,
                _ => VariationMode.None,
            };

        private void UpdateAllVisibility()
        {
            // A guard for calls made before BuildUi has created the rows.
            if (_outlineRow == null) return;

            // Only an explicit false counts as not extruding; null or indeterminate leave the
            // extrusion rows shown.
            bool extruding = _extrudeSwitch?.IsChecked != false;

            _depthRow.Visibility = Show(extruding);
            _capRow.Visibility = Show(extruding);
            _tiltSwitch.Visibility = Show(extruding);
            _flipSwitch.Visibility = Show(extruding);
            _chamferSwitch.Visibility = Show(extruding);

            _outlineRow.Visibility = Show(_outlineSwitch is { IsChecked: true });
            _insetRow.Visibility = Show(_insetSwitch is { IsChecked: true });
            _rotateRow.Visibility = Show(_rotateSwitch is { IsChecked: true });
            // Dependent rows need both their parent switch and extrusion. For example, a checked
            // Tilt switch with Extrude off still hides the angle row.
            _tiltRow.Visibility = Show(extruding && _tiltSwitch is { IsChecked: true });

            _bevelRow.Visibility = Show(extruding && CurrentCap == SegmentCap.Bevel);
            bool shaping = extruding && _chamferSwitch is { IsChecked: true };
            _chamferRow.Visibility = Show(shaping);
            _chamferHeightRow.Visibility = Show(shaping);

            _thinRow.Visibility = Show(_thinSwitch is { IsChecked: true });

            VariationMode variation = CurrentVariation;
            _originRow.Visibility = Show(variation == VariationMode.Gradient);
            _pinchRow.Visibility = Show(variation == VariationMode.Gradient);
            // Origin and shape apply only to Gradient, and seed only to Random. Amount and the
            // channel switches show for either mode.
            _seedRow.Visibility = Show(variation == VariationMode.Random);

            bool varying = variation != VariationMode.None;
            _amountRow.Visibility = Show(varying);
            _channelPanel.Visibility = Show(varying);
        }

        private void UpdateGlow()
        {
            // The Segments card never gets this highlight; only the four optional cards do.
            PixyStyles.SetCardActive(_outlineCard,
                _outlineSwitch?.IsChecked == true ||
                _insetSwitch?.IsChecked == true ||
                _rotateSwitch?.IsChecked == true);

            // The label follows the Extrude toggle.
            if (_applyBtn != null && _applyBtn.IsEnabled)
                _applyBtn.Content = CreateLabel;

            // The Extrude card glows for a non-flat cap, tilt or flip, not for the Extrude switch
            // itself.
            PixyStyles.SetCardActive(_extrudeCard,
                CurrentCap != SegmentCap.Flat ||
                _tiltSwitch?.IsChecked == true ||
                _flipSwitch?.IsChecked == true);

            PixyStyles.SetCardActive(_detailCard,
                _chamferSwitch?.IsChecked == true ||
                _thinSwitch?.IsChecked == true ||
                _mergeSwitch?.IsChecked == true);

            PixyStyles.SetCardActive(_variationCard, CurrentVariation != VariationMode.None);
        }

        public FaceExtrudeOptions BuildOptions()
        {
            // Every control is read through a null check with a fallback, so this also works
            // before BuildUi has made everything. Math.Max keeps an index of −1 from becoming a
            // negative enum value.
            var o = new FaceExtrudeOptions
            {
                MaterialId = MaterialPicker.SelectedId(_materialCb, _materials),
                Pattern = (SegmentPattern)Math.Max(0, _patternCombo?.SelectedIndex ?? 0),
                Horizontal = (int)Math.Round(_hSlider?.Value ?? 6),
                Vertical = (int)Math.Round(_vSlider?.Value ?? 4),
                GapFt = Cm(_gapBox?.Text, 0),

                KeepPartialSegments = _partialSwitch?.IsChecked == true,
                OutlineEnabled = _outlineSwitch?.IsChecked == true,
                OutlineScale = _outlineSlider?.Value ?? 0.9,
                InsetEnabled = _insetSwitch?.IsChecked == true,
                InsetFt = Cm(_insetBox?.Text, 3),
                RotateEnabled = _rotateSwitch?.IsChecked == true,
                RotateDegrees = _rotateSlider?.Value ?? 15,
                SmoothRadiusFt = Cm((_smoothSlider?.Value ?? 0).ToString(CultureInfo.InvariantCulture), 0),

                ExtrudeEnabled = _extrudeSwitch?.IsChecked != false,
                DepthFt = Cm(_depthBox?.Text, 15.0),
                FlipDirection = _flipSwitch?.IsChecked == true,
                TiltEnabled = _tiltSwitch?.IsChecked == true,
                TiltDegrees = _tiltSlider?.Value ?? 20,

                Cap = CurrentCap,
                BevelFt = Cm(_bevelBox?.Text, 3),
                ChamferEnabled = _chamferSwitch?.IsChecked == true,
                ChamferFt = Cm(_chamferBox?.Text, 2),
                ChamferHeightFt = Cm(_chamferHeightBox?.Text, 2),

                ThinOutEnabled = _thinSwitch?.IsChecked == true,
                ThinOutFraction = _thinSlider?.Value ?? 0.25,

                Variation = CurrentVariation,
                Origin = (GradientOrigin)Math.Max(0, _originCombo?.SelectedIndex ?? 0),
                VariationAmount = _amountSlider?.Value ?? 0.6,
                Pinch = _pinchSlider?.Value ?? 1.0,
                Seed = int.TryParse(_seedBox?.Text, out int seed) ? seed : 1,
                VaryDepth = _varyDepth?.IsChecked == true,
                VarySize = _varySize?.IsChecked == true,
                VaryRotation = _varyRotate?.IsChecked == true,
                VaryTilt = _varyTilt?.IsChecked == true,
                MergeResults = _mergeSwitch?.IsChecked == true,
            };
            return o;
        }

        /// <summary>Parse a length in centimetres into Revit's internal units.</summary>
        private static double Cm(string text, double fallbackCm)
        {
            // The text is parsed with the current culture; null, empty or unparsable text uses the
            // fallback. For example, "2.0" gives 2 cm, which is about 0.0656 in Revit's internal
            // feet.
            if (!double.TryParse(text, out double cm)) cm = fallbackCm;
            return Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(cm, Autodesk.Revit.DB.UnitTypeId.Centimeters);
        }

        public void SetFaceCount(int count, string description)
        {
            // FaceCount can only be set here; the pet menu's Generate check reads it to prompt
            // when nothing is picked.
            FaceCount = count;
            if (_faceStatus != null)
                _faceStatus.Text = description
                    ?? (count == 0 ? Strings.FaceExtrude_Status_NoCap
                        : count + (count == 1 ? Strings.FaceExtrude_Status_FaceSingular : Strings.FaceExtrude_Status_FacePlural));

            // A new face set changes what the preview would show, so a debounced refresh is
            // requested, but only while live preview is on.
            RequestPreviewRefresh();
        }

        /// <summary>Status text for the shared live-preview row.</summary>
        public void SetPreviewStatus(string text)
        {
            if (_previewStatus != null) _previewStatus.Text = text ?? "";
        }

        public void SetResultCount(string text)
        {
            if (_countLabel != null) _countLabel.Text = text ?? "";
        }

        public void SetBusy(bool busy)
        {
            if (_applyBtn != null)
            {
                // The disabled state doubles as the busy signal the pet menu reads. When busy
                // ends, the label goes back to whatever the Extrude switch calls for.
                _applyBtn.IsEnabled = !busy;
                _applyBtn.Content = busy ? Strings.Common_Working : CreateLabel;
            }
        }

        /// <summary>
        /// Only an explicitly unchecked Extrude switch gives the split label; null or indeterminate
        /// give Generate.
        /// </summary>
        private string CreateLabel => _extrudeSwitch?.IsChecked == false
            ? Strings.FaceExtrude_Apply_Split
            : Strings.FaceExtrude_Generate;
        public bool LivePreviewEnabled => _livePreviewSwitch?.IsChecked == true;

        public int FaceCount { get; private set; }

        /// <summary>
        /// Ask for a live preview, debounced so a run of changes sends one request.
        /// </summary>
        private void RequestPreviewRefresh()
        {
            // Nothing is queued while live preview is off, so changes made then are not sent.
            if (!LivePreviewEnabled) return;
            if (_previewDebounce == null)
            {
                _previewDebounce = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(320),
                };
                _previewDebounce.Tick += (_, __) =>
                {
                    // The timer is stopped before invoking, so each quiet period sends exactly one
                    // request.
                    _previewDebounce.Stop();
                    RequestPreview?.Invoke();
                };
            }
            // Restarting pushes the 320 ms deadline back on each change. For example, three slider
            // moves 100 ms apart give one RequestPreview, 320 ms after the last one, on the UI
            // thread.
            _previewDebounce.Stop();
            _previewDebounce.Start();
        }
    }
}
