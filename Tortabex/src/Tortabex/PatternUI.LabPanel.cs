/*
 * Draws the star-burst pattern preview, builds the star shapes, and builds the Lab pattern
 * controls on the Layout tab. The scale slider, scale text box and fade-intensity slider each
 * redraw the preview for the selected pattern through UpdatePatternPreview. The Lab text boxes,
 * sliders, combos and the invert switch all call LabChanged. LabChanged does nothing while
 * _labSuppressEvents is set. Otherwise it sends custom native-line types to DrawingSettingsChanged
 * and Lab types to UpdatePatternPreview. The face check samples a Revit face and returns true on
 * every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xaml;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Color = System.Windows.Media.Color;
using Family = Autodesk.Revit.DB.Family;
using FontFamily = System.Windows.Media.FontFamily;
using PetCompanion.Wpf;
using QRCoder;
using Path = System.IO.Path;
using ColorConverter = System.Windows.Media.ColorConverter;
using SWF = System.Windows.Forms;
using System.Net.Mail;
using Mouse = System.Windows.Input.Mouse;
using Cursors = System.Windows.Input.Cursors;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Grid = System.Windows.Controls.Grid;

namespace Tortabex
{
    public partial class PatternUI : Window
    {
        private void DrawStarBurstPatternPreview()
        {
            // Without a canvas there is nothing to draw into, so the method returns before reading
            // any inputs.
            if (_patternPreview == null) return;

            // Any exception ends the drawing silently. One example is double.Parse rejecting
            // non-numeric text. Because the canvas is cleared first, the preview then shows only
            // the stars added before the failure.
            try
            {
                _patternPreview.Children.Clear();

                double previewScale = ClassicPreviewScale();
                // The rotation in degrees comes from _spacingTextbox. Text that is not a number
                // makes double.Parse throw, and the catch below absorbs it.
                double rotationAngle = _spacingTextbox?.Text != null ? double.Parse(_spacingTextbox.Text) : 0;
                // This checkbox state picks the fill brush and the stroke brush, and it sets the
                // stroke to 2 instead of 1.
                bool scaleValue = _createHolesCheckbox?.IsChecked ?? false;
                bool fadeEnabled = _fadeToggle?.IsChecked ?? false;
                double fadeIntensity = _fadeIntensitySlider?.Value ?? 1.0;
                string fadeOrigin = "Center"; // Default origin
                // The fade origin stays "Center" when nothing is selected or the selected item has
                // no content.
                if (_fadeOriginCb?.SelectedItem is ComboBoxItem selectedOrigin)
                {
                    fadeOrigin = selectedOrigin.Content?.ToString() ?? "Center";
                }

                // Actual star scale follows the shared preview scale so it moves
                // in lockstep with every layout pattern; the textbox value is a
                // rotation on top of the base scale.
                double baseSize = 0.1 + (previewScale - 0.1) * 0.9 / 4.9;
                // The shared preview scale maps linearly from 0.1..5 onto 0.1..1.0. For example,
                // 2.55 gives 0.1 + 2.45 × 0.9 / 4.9 = 0.55. The clamp holds scales outside that
                // range at the ends.
                baseSize = Math.Max(0.1, Math.Min(1.0, baseSize));
                // A base size of 0.55 gives 11 px stars. The largest star is 20 px and the
                // smallest is 2 px.
                double starSize = 20 * baseSize;

                // Create a LOT of star bursts - they should be small and dense
                double spacingX = starSize * 1.3; // Very tight spacing for many stars
                // Each step is 1.3 star widths, so neighbouring stars keep a gap of 0.3 of their
                // size. An 11 px star has a 14.3 px pitch.
                double spacingY = starSize * 1.3;

                // Create many stars across the preview
                int starsX = Math.Max(1, (int)(_patternPreview.Width / spacingX));
                // A 300 px wide canvas with a 14.3 px pitch fits (int)20.98 = 20 columns. Max(1,
                // …) keeps at least one star per axis when the pitch exceeds the canvas.
                int starsY = Math.Max(1, (int)(_patternPreview.Height / spacingY));

                // Center the pattern
                double centerX = _patternPreview.Width / 2;
                // The grid is laid out around the canvas centre, so columns and rows spread evenly
                // to both sides.
                double centerY = _patternPreview.Height / 2;

                // Generate MANY star burst patterns with offset
                for (int row = 0; row < starsY; row++)
                {
                    for (int col = 0; col < starsX; col++)
                    {
                        // Calculate position for EACH star
                        // Add offset on every other row for better distribution
                        double offsetX = (row % 2 == 1) ? (spacingX / 2) : 0;

                        // Column 0 sits starsX/2 pitches left of centre. With 20 columns at 14.3
                        // px on a 300 px canvas, that is 150 − 143 = 7. Odd rows are shifted half
                        // a pitch right so they interleave with even rows.
                        double x = centerX + (col - starsX / 2.0) * spacingX + offsetX;
                        double y = centerY + (row - starsY / 2.0) * spacingY;

                        // Skip if stars would go outside bounds
                        if (x < starSize / 2 || x > _patternPreview.Width - starSize / 2 ||
                            y < starSize / 2 || y > _patternPreview.Height - starSize / 2)
                            continue;

                        // Calculate fade factor for star size (using same logic as other patterns)
                        double fadeFactor = 1.0;
                        // With fade off, every star keeps the full size. With fade on, the factor
                        // is worked out from the star's centre and the canvas size, and it scales
                        // that one star.
                        if (fadeEnabled)
                        {
                            fadeFactor = CalculateFadeFactor(x, y, _patternPreview.Width, _patternPreview.Height, fadeOrigin, fadeIntensity, GetFadeAngle());
                        }

                        // Apply fade to star size
                        double currentStarSize = starSize * fadeFactor;

                        // Draw the REAL star burst pattern (8-pointed star)
                        var star = CreateEightPointedStar(currentStarSize);

                        // Apply fill and border based on scale value
                        star.Fill = CreatePreviewFillBrush(scaleValue);
                        // The fill and stroke both come from the same checkbox state, so the two
                        // brushes change together.
                        star.Stroke = CreateStrokeBrush(scaleValue);
                        star.StrokeThickness = scaleValue ? 2 : 1;

                        // Position the star
                        double starLeft = Math.Max(0, Math.Min(_patternPreview.Width - currentStarSize, x - currentStarSize / 2));
                        // The clamp keeps each star's square inside the canvas, even after the
                        // fade has changed its size.
                        double starTop = Math.Max(0, Math.Min(_patternPreview.Height - currentStarSize, y - currentStarSize / 2));
                        // Set position using Canvas.SetLeft and Canvas.SetTop
                        Canvas.SetLeft(star, starLeft);
                        Canvas.SetTop(star, starTop);

                        // Apply rotation
                        if (rotationAngle != 0)
                        {
                            // The star's geometry fills a size × size square with its centre at
                            // size/2. Rotating about that point spins the star in place instead of
                            // swinging it around its top-left corner.
                            star.RenderTransform = new RotateTransform(rotationAngle, currentStarSize / 2, currentStarSize / 2);
                        }

                        // Stars that failed the bounds test above were skipped with continue, so
                        // only visible stars reach the canvas.
                        _patternPreview.Children.Add(star);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns an unstyled Path whose geometry fits a size × size square. The caller sets the
        /// fill, stroke, position and rotation.
        /// </summary>
        private System.Windows.Shapes.Path CreateEightPointedStar(double size)
        {
            var pathFigure = new System.Windows.Media.PathFigure();
            var pathGeometry = new System.Windows.Media.PathGeometry();

            double outerRadius = size / 2;
            // The inner vertices sit at 40% of the outer radius. For a 20 px star, the tips are 10
            // px from the centre and the notches are 4 px.
            double innerRadius = outerRadius * 0.4; // Deeper cuts for more dramatic star burst!

            // Create 8-pointed star points - proper star burst pattern
            var points = new PointCollection();
            // Even indices are tips and odd indices are notches, alternating around the circle.
            int pointsCount = 16; // 8 points = 16 radial points (outer + inner)

            for (int i = 0; i < pointsCount; i++)
            {
                // Vertex i lies at i × 22.5°. With a 20 px star, vertex 0 is at (20, 10) and
                // vertex 1 is about (13.70, 11.53).
                double angle = i * Math.PI / 8; // π/8 = 22.5° steps for 16 points
                double radius = (i % 2 == 0) ? outerRadius : innerRadius;

                // Adding outerRadius moves the centre from the origin to (outerRadius,
                // outerRadius), so every vertex has non-negative coordinates.
                double x = outerRadius + radius * Math.Cos(angle);
                double y = outerRadius + radius * Math.Sin(angle);

                points.Add(new System.Windows.Point(x, y));
            }

            pathFigure.StartPoint = points[0];
            for (int i = 1; i < points.Count; i++)
            {
                pathFigure.Segments.Add(new System.Windows.Media.LineSegment(points[i], true));
            }
            // The figure is not flagged as closed, so this last segment back to the first vertex
            // is what joins the outline.
            pathFigure.Segments.Add(new System.Windows.Media.LineSegment(points[0], true)); // Close the path

            pathGeometry.Figures.Add(pathFigure);

            return new System.Windows.Shapes.Path
            {
                Data = pathGeometry
            };
        }

        /// <summary>
        /// Builds the same kind of shape with 8 vertices at 45° steps. The four tips point along
        /// 0°, 90°, 180° and 270°, and the notches point along the diagonals.
        /// </summary>
        private System.Windows.Shapes.Path CreateFourCornerStar(double size)
        {
            var pathFigure = new System.Windows.Media.PathFigure();
            var pathGeometry = new System.Windows.Media.PathGeometry();

            double outerRadius = size / 2;
            double innerRadius = outerRadius * 0.4; // Deeper cuts for more dramatic star burst!

            // Create actual 4-point star burst points
            var points = new PointCollection();
            int pointsCount = 8; // 4 points = 8 radial points (outer + inner)

            for (int i = 0; i < pointsCount; i++)
            {
                double angle = i * Math.PI / 4; // π/4 = 45° steps
                double radius = (i % 2 == 0) ? outerRadius : innerRadius;

                double x = outerRadius + radius * Math.Cos(angle);
                double y = outerRadius + radius * Math.Sin(angle);

                points.Add(new System.Windows.Point(x, y));
            }

            pathFigure.StartPoint = points[0];
            for (int i = 1; i < points.Count; i++)
            {
                pathFigure.Segments.Add(new System.Windows.Media.LineSegment(points[i], true));
            }
            pathFigure.Segments.Add(new System.Windows.Media.LineSegment(points[0], true)); // Close the path

            pathGeometry.Figures.Add(pathFigure);

            return new System.Windows.Shapes.Path
            {
                Data = pathGeometry
            };
        }

        /// <summary>
        /// Both branches redraw the preview for the selected pattern name. When no item is
        /// selected, null is passed to UpdatePatternPreview.
        /// </summary>
        private void ScaleSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_patternTypeCb?.SelectedItem is ComboBoxItem selectedPattern && selectedPattern.Content?.ToString() == "Star Burst")
            {
                UpdatePatternPreview("Star Burst");
            }
            else
            {
                // For other patterns, trigger the appropriate update
                string pattern = (_patternTypeCb?.SelectedItem as ComboBoxItem)?.Content?.ToString();
                UpdatePatternPreview(pattern);
            }
        }

        private void ScaleTextbox_Changed(object sender, TextChangedEventArgs e)
        {
            // Despite the variable's name, it holds the selected pattern's name, or null when
            // nothing is selected.
            string currentScale = (_patternTypeCb?.SelectedItem as ComboBoxItem)?.Content?.ToString();
            UpdatePatternPreview(currentScale);
        }

        private void FadeIntensitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            string currentPattern = (_patternTypeCb?.SelectedItem as ComboBoxItem)?.Content?.ToString();
            UpdatePatternPreview(currentPattern);
        }

        /// <summary>
        /// Check if a face is suitable for applying a straight wall pattern
        /// </summary>
        private bool IsFaceSuitableForStraightWall(Face face)
        {
            // Reads the edge loops and samples the face. The outer catch turns any failure in
            // GetEdgesAsCurveLoops or GetBoundingBox into a result of true.
            try
            {
                // Check if face has few edges (suggesting it's from a straight wall)
                var edgeCurves = face.GetEdgesAsCurveLoops();
                if (edgeCurves != null)
                {
                    foreach (var loop in edgeCurves)
                    {
                        foreach (var curve in loop)
                        {
                            if (!(curve is Line))
                            {
                                // If there are non-line curves (like arcs), it might be a curved wall
                                if (curve is Arc)
                                {
                                    // The as-cast always succeeds here because the curve was just
                                    // tested with is Arc.
                                    var arc = curve as Arc;
                                    double arcLength = arc.Length;
                                    double chordLength = arc.GetEndPoint(0).DistanceTo(arc.GetEndPoint(1));

                                    // Curved edges are accepted as well
                                }
                            }
                        }
                    }
                }

                // Sample the face to determine its orientation
                var boundingBox = face.GetBoundingBox();
                if (boundingBox != null)
                {
                    // Get face normal at center to determine orientation
                    var testPoints = new List<XYZ>();
                    // This inner try keeps a failed Evaluate call from reaching the outer catch,
                    // so sampling errors are swallowed here.
                    try
                    {
                        // The samples are the four corners of the UV bounding box, then the
                        // centre, then the 25% and 75% diagonal points.
                        testPoints.Add(face.Evaluate(new UV(boundingBox.Min.U, boundingBox.Min.V)));
                        testPoints.Add(face.Evaluate(new UV(boundingBox.Max.U, boundingBox.Min.V)));
                        testPoints.Add(face.Evaluate(new UV(boundingBox.Min.U, boundingBox.Max.V)));
                        testPoints.Add(face.Evaluate(new UV(boundingBox.Max.U, boundingBox.Max.V)));

                        // Add center point
                        testPoints.Add(face.Evaluate(new UV(
                            (boundingBox.Min.U + boundingBox.Max.U) / 2,
                            (boundingBox.Min.V + boundingBox.Max.V) / 2)));

                        // Add more points to better sample the face
                        testPoints.Add(face.Evaluate(new UV(
                            boundingBox.Min.U + (boundingBox.Max.U - boundingBox.Min.U) * 0.25,
                            boundingBox.Min.V + (boundingBox.Max.V - boundingBox.Min.V) * 0.25)));

                        testPoints.Add(face.Evaluate(new UV(
                            boundingBox.Min.U + (boundingBox.Max.U - boundingBox.Min.U) * 0.75,
                            boundingBox.Min.V + (boundingBox.Max.V - boundingBox.Min.V) * 0.75)));

                        // Calculate face normal to determine orientation
                        if (testPoints.Count >= 4)
                        {
                            // For a rectangle-like face, get normal from cross product of sides
                            XYZ side1 = testPoints[1] - testPoints[0];
                            // side1 runs along U from the Min/Min corner and side2 runs along V
                            // from the same corner, so their cross product is perpendicular to
                            // both.
                            XYZ side2 = testPoints[2] - testPoints[0];
                            XYZ normal = side1.CrossProduct(side2);

                            // The length test skips Normalize when the corner samples nearly
                            // coincide, which happens on a collapsed UV box.
                            if (normal.GetLength() > 0.001)
                            {
                                normal = normal.Normalize();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // This line is reached whether or not the sampling above succeeded.
                return true; // Default to suitable
            }
            catch (Exception)
            {
                return true; // Default to suitable in case of error
            }
        }

        /// <summary>
        /// Freezing makes the brush immutable. WPF can then skip change tracking for it and use it
        /// from any thread.
        /// </summary>
        private static System.Windows.Media.Brush Frozen(System.Windows.Media.Color c)
        {
            var b = new System.Windows.Media.SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        // ============================================================
        // UNIFIED PATTERN GENERATOR – Layout tab
        // ============================================================

        private static bool IsLabType(string t) => Tortabex.PatternLab.PatternLabCatalog.IsLab(t);

        /// <summary>
        /// Falls back to "Nap Pattern" when nothing is selected or the selected item has no
        /// content.
        /// </summary>
        private string CurrentPatternTypeName() =>
            (_patternTypeCb?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Nap Pattern";

        /// <summary>
        /// Adds a disabled "Lab" header and one item per Lab pattern, each with
        /// its description as tooltip.
        /// </summary>
        private void AddLabPatternItems()
        {
            // The header is disabled, so it cannot be selected. The Lab pattern names follow it in
            // catalog order.
            _patternTypeCb.Items.Add(new ComboBoxItem { Content = "Lab", IsEnabled = false, FontWeight = FontWeights.SemiBold });
            foreach (string n in Tortabex.PatternLab.PatternLabCatalog.Names)
                _patternTypeCb.Items.Add(new ComboBoxItem { Content = n, ToolTip = Tortabex.PatternLab.PatternLabCatalog.Describe(n) });
        }

        private TextBlock LabLabel(string text) => new TextBlock
        {
            Text = text, FontSize = 12, Margin = new Thickness(0, 0, 0, 3)
        };

        /// <summary>
        /// Every edit raises LabChanged, so typing updates the Lab preview keystroke by keystroke.
        /// </summary>
        private TextBox LabBox(string text, string tip)
        {
            var tb = new TextBox { Text = text, Height = 24, FontSize = 11, TextAlignment = TextAlignment.Center, ToolTip = tip };
            ApplyTextBoxStyle(tb);
            tb.TextChanged += (_, __) => LabChanged();
            return tb;
        }

        /// <summary>Fixed label column + full-width control.</summary>
        private FrameworkElement LabField(string label, FrameworkElement control) => LabRow(LabLabel(label), control, RowLabelWidth);

        /// <summary>Inline label + narrow cell (number pairs).</summary>
        private FrameworkElement LabFieldNarrow(string label, FrameworkElement control) => LabRow(LabLabel(label), control, double.NaN);

        /// <summary>Gives a combo the shared modern look at the height it was made with.</summary>
        private static void ApplyComboBoxStyle(ComboBox comboBox)
            => PixyStyles.StyleComboBoxModern(comboBox, double.IsNaN(comboBox.Height) ? 32 : comboBox.Height);

        /// <summary>Gives a text box the shared rounded look at the height it was made with.</summary>
        private static void ApplyTextBoxStyle(TextBox textBox)
            => PixyStyles.StyleTextBoxRounded(textBox, double.IsNaN(textBox.Height) ? 32 : textBox.Height);

        /// <summary>
        /// Every Lab field row is the same shape: label column, then the
        /// control. Shared by full-width rows, narrow number pairs, and the
        /// position group.
        /// </summary>
        private static FrameworkElement LabRow(TextBlock label, FrameworkElement control, double labelWidth = double.NaN)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // A NaN width gives an Auto label column that sizes to its text. A number fixes the
            // column, so labels line up across rows. The star-sized second column takes the rest
            // of the width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = double.IsNaN(labelWidth) ? GridLength.Auto : new GridLength(labelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Labels can be long: wrap instead of clipping,
            // and centre against the control's height so wrapped lines stay
            // pointed at their single-line cell.
            label.Margin = new Thickness(0, 0, 6, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextWrapping = TextWrapping.Wrap;
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 0);
            Grid.SetColumn(control, 1);
            grid.Children.Add(label);
            grid.Children.Add(control);
            return grid;
        }

        /// <summary>n narrow cells side by side.</summary>
        private Grid LabColumns(params FrameworkElement[] cells)
        {
            // Each cell gets an equal star-sized column at its own index. With two cells, each one
            // gets half the width.
            var grid = new Grid();
            for (int i = 0; i < cells.Length; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(cells[i], i);
                grid.Children.Add(cells[i]);
            }
            return grid;
        }

        private Slider LabSlider(double min, double max, double value, string tip)
        {
            // Snapping with TickFrequency 1 keeps slider values whole numbers from min to max.
            var s = new Slider { Minimum = min, Maximum = max, Value = value, Height = 22, ToolTip = tip, IsSnapToTickEnabled = true, TickFrequency = 1 };
            TortabexStyles.StyleSlider(s, false);
            s.ValueChanged += (_, __) => LabChanged();
            return s;
        }

        private FrameworkElement BuildLabPanel()
        {
            // The panel starts collapsed, and the custom-pattern panel sits above the shared Lab
            // fields.
            _labPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };

            _labPanel.Children.Add(BuildCustomPanel());

            // Every setup takes the same basic inputs; numeric rows are % of Min side.
            _labCellTb = LabBox("10", "Target cell spacing, % of the shortest bounding-box side");
            _labRibTb = LabBox("3", "Requested stroke thickness, % — grows the mass slightly since line gaps stay the same");
            _labPanel.Children.Add(LabField("Cell spacing %", _labCellTb));
            _labPanel.Children.Add(LabField("Stroke thickness %", _labRibTb));
            _labVarSlider = LabSlider(0, 100, 70, "Variation: 0 perfectly regular cells, 100 each cell jumps independently");
            _labPanel.Children.Add(LabField("Dimensional variation", _labVarSlider));

            // --- Motif: shape tiled into each cell ---
            _labMotifGridCb = Combo(Tortabex.PatternLab.MotifCatalog.Grids, "Hexagon tiling", "Footprint grid for the motif tiling. Random cuts it irregularly.");
            _labMotifCb = Combo(Tortabex.PatternLab.MotifCatalog.Motifs, "Sine curve", "Shape tiled into each grid cell. Curve Surface adds a matching build curve.");
            _labMotifDriveCb = Combo(Tortabex.PatternLab.MotifCatalog.Drives, "Center", "Where the ribbon grows from inside each motif cell.");
            // The grid and motif rows share one stack panel, stored as _labMotifRow. The drive row
            // is stored separately as _labMotifDriveRow.
            var motifPanel = new StackPanel();
            motifPanel.Children.Add(LabField("Grid footprint", _labMotifGridCb));
            motifPanel.Children.Add(LabField("Motif", _labMotifCb));
            _labMotifRow = motifPanel;
            _labPanel.Children.Add(_labMotifRow);
            _labMotifDriveRow = LabField("Drive", _labMotifDriveCb);
            _labPanel.Children.Add(_labMotifDriveRow);

            return _labPanel;

            // This local function is declared after the return and is used only by the combos
            // above. Each item's Tag holds its own name.
            ComboBox Combo(string[] items, string sel, string tip)
            {
                var cb = new ComboBox { Height = 26, FontSize = 12, ToolTip = PixyLocalizer.T(tip) };
                foreach (string item in items)
                    cb.Items.Add(new ComboBoxItem { Content = item, Tag = item });
                ApplyComboBoxStyle(cb);
                // IndexOf returns −1 when the default name is missing from the list, and Max(0, …)
                // then selects the first item.
                cb.SelectedIndex = Math.Max(0, Array.IndexOf(items, sel));
                // The handler is attached after the initial selection is set, so building the
                // combo neither refreshes the rows nor redraws the preview.
                cb.SelectionChanged += (_, __) => { UpdateLabRows(); LabChanged(); };
                return cb;
            }
        }

        // ---- drivers card (one growth method at a time) ----

        private Border BuildLabDriverCard()
        {
            _labDriverCard = TortabexStyles.CreateCard(8);
            _labDriverCard.Margin = new Thickness(0, 0, 0, 0);
            _labDriverCard.Visibility = Visibility.Collapsed;
            var sp = new StackPanel();
            sp.Children.Add(TortabexStyles.CreateCardHeader("Drivers", 13));

            _labDriverCb = new ComboBox { Height = 26, FontSize = 12, ToolTip = "How the traces grow. Only the inputs that method uses are shown." };
            foreach (string n in Tortabex.PatternLab.PatternLabCatalog.DriverNames) _labDriverCb.Items.Add(new ComboBoxItem { Content = n });
            ApplyComboBoxStyle(_labDriverCb);
            // Selects the second driver name by default. The handler is attached after this, so
            // the initial pick raises no event.
            _labDriverCb.SelectedIndex = 1;
            _labDriverCb.SelectionChanged += (_, __) => { UpdateLabRows(); LabChanged(); };
            _labDriverRow = LabField("Driver method", _labDriverCb);
            sp.Children.Add(_labDriverRow);

            // Position: normalized 0-1, plus an angle.
            _labXTb = LabBox("0.5", "X position, 0 = left edge, 1 = right edge");
            _labYTb = LabBox("0.5", "Y position, 0 = bottom edge, 1 = top edge");
            _labAngleTb = LabBox("0", "Angle, degrees");
            // X, Y and angle sit in three equal columns, each with an Auto-width label.
            _labDriverPosRow = LabColumns(
                LabFieldNarrow("X position", _labXTb),
                LabFieldNarrow("Y position", _labYTb),
                LabFieldNarrow("Angle", _labAngleTb));
            sp.Children.Add(_labDriverPosRow);

            _labReachSlider = LabSlider(0, 100, 50, "Reach: nearest-neighbor distance between the two centers, as % of the bounding-box side.");
            _labReachRow = LabField("Reach", _labReachSlider);
            sp.Children.Add(_labReachRow);

            _labFadeSlider = LabSlider(0, 100, 0, "Faded feed: per-side feed goes from disappearing to full width across this much of the cell.");
            _labFadeRow = LabField("Fade %", _labFadeSlider);
            // The fade row starts hidden, unlike the reach, text and image rows beside it.
            _labFadeRow.Visibility = Visibility.Collapsed;
            sp.Children.Add(_labFadeRow);

            _labTextTb = LabBox("Built in Revit by Gartelix", "Runs inked along the filling, repeating as far as needed");
            _labTextTb.TextAlignment = TextAlignment.Left;
            _labTextRow = LabField("Text", _labTextTb);
            sp.Children.Add(_labTextRow);

            _labImageTb = LabBox("No image selected", "Image file used by the pattern");
            _labImageTb.TextAlignment = TextAlignment.Left;
            var pick = new Button { Content = "Browse", Height = 24, Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(8, 0, 8, 0) };
            pick.Click += (_, __) =>
            {
                var dlg = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*" };
                // A cancelled or closed dialog returns false or null, and both leave the text
                // unchanged. A chosen file sets the text, and the box's TextChanged handler then
                // calls LabChanged.
                if (dlg.ShowDialog(this) == true) _labImageTb.Text = dlg.FileName;
            };
            var imgGrid = new Grid();
            imgGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            imgGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The text box stays in column 0 by default and stretches. The Browse button takes
            // only its own width.
            Grid.SetColumn(pick, 1);
            imgGrid.Children.Add(_labImageTb);
            imgGrid.Children.Add(pick);
            _labImageRow = LabField("Image", imgGrid);
            sp.Children.Add(_labImageRow);

            _labDriverCard.Child = sp;
            TortabexStyles.SetCardActive(_labDriverCard, true);
            return _labDriverCard;
        }

        // ---- options card ----

        private Border BuildLabOptionsCard()
        {
            _labOptionsCard = TortabexStyles.CreateCard(8);
            _labOptionsCard.Margin = new Thickness(0, 10, 0, 0);
            _labOptionsCard.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            _labOptionsCard.Visibility = Visibility.Collapsed;
            var sp = new StackPanel();
            sp.Children.Add(TortabexStyles.CreateCardHeader("Options", 13));

            _labSeedTb = LabBox("0", "Random seed. Same seed + settings = same surface.");
            _labDepthTb = LabBox("15", "Pattern thickness X% of the smallest bounding-box size");
            _labDepthRow = LabField("Pattern thickness", _labDepthTb);

            _labInvertCb = new CheckBox { Content = null, Margin = new Thickness(10, 0, 0, 0), ToolTip = "Positions get angle + 180° (supply from the other direction)." };
            ApplySwitchStyle(_labInvertCb);
            // Checking and unchecking both change the result, so both events redraw.
            _labInvertCb.Checked += (_, __) => LabChanged();
            _labInvertCb.Unchecked += (_, __) => LabChanged();
            // Label and switch in one cell group, the switch trailing the label.
            var invertRow = new Grid { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6, 0, 0, 12) };
            invertRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            invertRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var invertLbl = new TextBlock { Text = "Opposite direction", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Positions get angle + 180° (supply from the other direction)." };
            Grid.SetColumn(invertLbl, 0);
            Grid.SetColumn(_labInvertCb, 1);
            invertRow.Children.Add(invertLbl);
            invertRow.Children.Add(_labInvertCb);

            // The seed and the opposite-direction toggle share one row.
            sp.Children.Add(LabColumns(LabFieldNarrow("Seed", _labSeedTb), invertRow));

            sp.Children.Add(_labDepthRow);

            _labOptionsCard.Child = sp;
            TortabexStyles.SetCardActive(_labOptionsCard, true);
            // UpdateLabRows runs once here, after this card's controls exist. The combo and driver
            // handlers call it again on later selection changes.
            UpdateLabRows();
            return _labOptionsCard;
        }

        private void LabChanged()
        {
            // While _labSuppressEvents is set, control changes trigger no redraw at all.
            if (_labSuppressEvents) return;
            string t = CurrentPatternTypeName();
            // For a custom type with NativeLines, DrawingSettingsChanged handles the redraw and
            // the method returns. The Lab preview path is skipped, and non-Lab types get no redraw
            // from here.
            if (IsCustomType(t) && CustomDef.NativeLines)
            {
                // Native lines are generated live by the draw pipeline.
                DrawingSettingsChanged();
                return;
            }
            if (IsLabType(t)) UpdatePatternPreview(t);
        }
    }
}
