/*
 * Draws live previews of several tile patterns onto the _patternPreview canvas. Each
 * Draw...PatternPreview method reads the current controls, using a fallback value wherever a
 * control is null: the fade toggle, holes checkbox, fade intensity and origin, scale, rotation
 * text and randomization. It then lays shapes out on a grid or a Voronoi diagram and adds WPF
 * shapes to the canvas. When fading is on, each shape is multiplied by the factor
 * CalculateFadeFactor returns for its center. Grid shapes are kept inside the canvas by clamping
 * their top-left corner, and are rotated about their own middle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tortabex
{
    public partial class PatternUI : Window
    {
        // --- Preview helpers ---
        private void AddPreviewSideTriangle(double centerX, double centerY, double width, double height, bool pointRight, bool isVoidsMode)
        {
            // The points below are absolute canvas coordinates, so the polygon needs no
            // Canvas.SetLeft or SetTop; it lands exactly where the caller's center puts it.
            var triangle = new Polygon
            {
                Stroke = CreatePreviewStrokeBrush(),
                StrokeThickness = isVoidsMode ? 2 : 1,
                Fill = CreatePreviewFillBrush(isVoidsMode)
            };

            // The triangle spans width horizontally and height vertically around the center; for
            // center (50,50), width 20, height 10 pointing right, the vertices are (40,45),
            // (60,50) and (40,55), so the apex sits on the horizontal center line.
            if (pointRight)
            {
                // Right-pointing triangle (base on left)
                triangle.Points = new System.Windows.Media.PointCollection
                {
                    new System.Windows.Point(centerX - width/2, centerY - height/2),
                    new System.Windows.Point(centerX + width/2, centerY),
                    new System.Windows.Point(centerX - width/2, centerY + height/2)
                };
            }
            else
            {
                // Left-pointing triangle (base on right)
                triangle.Points = new System.Windows.Media.PointCollection
                {
                    new System.Windows.Point(centerX + width/2, centerY - height/2),
                    new System.Windows.Point(centerX - width/2, centerY),
                    new System.Windows.Point(centerX + width/2, centerY + height/2)
                };
            }

            // Added straight to the preview canvas without clearing it, so repeated calls stack
            // triangles on what is already drawn.
            _patternPreview.Children.Add(triangle);
        }

        /// <summary>
        /// Builds a size-by-size isosceles triangle whose bounding box starts at (0,0), so the
        /// caller must position it on the canvas and set its stroke and fill, which are left unset.
        /// </summary>
        private Polygon CreateTriangle(double size, bool upward)
        {
            PointCollection points = new PointCollection();
            // With size 10, upward gives (5,0), (0,10), (10,10) and downward gives (0,0), (10,0),
            // (5,10): the same box, flipped vertically.
            if (upward)
            {
                points.Add(new Point(size / 2, 0));     // Top
                points.Add(new Point(0, size));         // Bottom left
                points.Add(new Point(size, size));      // Bottom right
            }
            else
            {
                points.Add(new Point(0, 0));            // Top left
                points.Add(new Point(size, 0));         // Top right
                points.Add(new Point(size / 2, size));  // Bottom
            }

            return new Polygon { Points = points };
        }

        // --- Voronoi and Rules pattern preview methods ---

        /// <summary>
        /// Draws a Voronoi pattern preview with actual cell structure
        /// </summary>
        private void DrawVoronoiPatternPreview()
        {
            // Without the canvas there is nowhere to draw, so the method quits before reading any
            // control.
            if (_patternPreview == null) return;

            try
            {
                // Clearing first makes each call redraw the Voronoi preview from scratch rather
                // than layering on the previous one.
                _patternPreview.Children.Clear();
                // Voronoi pattern has no rotation
                double patternRotation = 0; // Always no rotation for Voronoi
                // Null-conditional reads let the preview run before every control exists; a
                // missing control means fading off, fill mode rather than voids, and intensity 1.
                bool enableFading = _fadeToggle?.IsChecked ?? false;
                bool isVoidsMode = _createHolesCheckbox?.IsChecked ?? false;
                double intensity = _fadeIntensitySlider?.Value ?? 1.0;
                int voronoiSeeds = 25; // default matches generator/UI
                int voronoiScale = 42; // default seed
                // The slider wins when present, and its value is truncated to int without
                // clamping; only the textbox fallback is clamped to 5..100, so text "3" gives 5
                // and "250" gives 100, while unparsable text keeps the default 25.
                if (_voronoiSeedCountSlider != null)
                {
                    voronoiSeeds = (int)_voronoiSeedCountSlider.Value;
                }
                else if (_voronoiSeedCountTextbox != null && int.TryParse(_voronoiSeedCountTextbox.Text, out var seedValue))
                {
                    voronoiSeeds = Math.Max(5, Math.Min(100, seedValue));
                }
                // The scale slider value, truncated to int, is what goes into the last argument of
                // GenerateRandomSeeds below; with no slider that argument stays 42.
                if (_scaleSlider != null)
                {
                    voronoiScale = (int)_scaleSlider.Value;
                }
                // The origin is the text of the selected ComboBoxItem; a selection that is not a
                // ComboBoxItem, or has no content, falls back to "Center".
                string fadeOrigin = "Center";
                if (_fadeOriginCb?.SelectedItem != null)
                    fadeOrigin = (_fadeOriginCb.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Center";
                // Seed bounds and the diagram both use the canvas's set Width and Height, so the
                // diagram covers exactly the preview area.
                double previewWidth = _patternPreview.Width;
                double previewHeight = _patternPreview.Height;
                // Generate Voronoi seeds
                var seeds = VoronoiGenerator.GenerateRandomSeeds(
                    voronoiSeeds,
                    0, previewWidth,
                    0, previewHeight,
                    voronoiScale);
                // Generate Voronoi diagram
                var voronoiResult = VoronoiGenerator.GenerateVoronoi(
                    seeds, 0, previewWidth, 0, previewHeight);
                // Draw each Voronoi cell as its own polygon (show all cells, even if boundary)
                foreach (var cell in voronoiResult.Cells)
                {
                    // Cells with fewer than three vertices enclose no area, so they are skipped;
                    // their seed dot is still drawn in the loop below.
                    if (cell.Vertices.Count < 3)
                    {
                        continue;
                    }
                    // Calculate center of cell
                    double cellCenterX = cell.Vertices.Average(v => v.U);
                    double cellCenterY = cell.Vertices.Average(v => v.V);
                    // Calculate fade factor based on cell center if fade is enabled
                    double fadeFactor = 1.0;
                    // Fading is judged at the plain mean of the cell's vertices, which is not the
                    // area centroid; the shrink below uses the same point.
                    if (enableFading)
                    {
                        fadeFactor = CalculateFadeFactor(
                            cellCenterX, cellCenterY,
                            previewWidth, previewHeight,
                            fadeOrigin, intensity,
                            GetFadeAngle());
                    }
                    // Optionally, calculate cellSize for future use (not used for shrinking)
                    double minX2 = cell.Vertices.Min(v => v.U);
                    double maxX2 = cell.Vertices.Max(v => v.U);
                    double minY2 = cell.Vertices.Min(v => v.V);
                    double maxY2 = cell.Vertices.Max(v => v.V);
                    double cellWidth = maxX2 - minX2;
                    double cellHeight = maxY2 - minY2;
                    double cellSize = (cellWidth + cellHeight) / 2;
                    // Apply uniform scaling matrix to all vertices about the cell's center (reduced for visibility)
                    double scale = 0.6 * fadeFactor;
                    // Each vertex moves toward the center by the factor 0.6 times the fade factor:
                    // a vertex 10 units right of center ends 6 units right at fade 1, or 3 units
                    // at fade 0.5, which opens gaps between neighbouring cells.
                    var scaledVertices = new List<Point>();
                    foreach (var v in cell.Vertices)
                    {
                        double scaledX = cellCenterX + (v.U - cellCenterX) * scale;
                        double scaledY = cellCenterY + (v.V - cellCenterY) * scale;
                        scaledVertices.Add(new Point(scaledX, scaledY));
                    }
                    // The fill comes from CreatePreviewFillBrush but the stroke from
                    // CreateStrokeBrush, both chosen by voids mode.
                    Polygon cellPolygon = new Polygon
                    {
                        Points = new PointCollection(scaledVertices),
                        Fill = CreatePreviewFillBrush(isVoidsMode),
                        Stroke = CreateStrokeBrush(isVoidsMode),
                        StrokeThickness = 1
                    };
                    if (patternRotation != 0)
                    {
                        cellPolygon.RenderTransform = new RotateTransform(
                            patternRotation, cellCenterX, cellCenterY);
                    }
                    _patternPreview.Children.Add(cellPolygon);
                }
                // Draw seed points
                foreach (var seed in seeds)
                {
                    // Draw seed point
                    Ellipse seedPoint = new Ellipse
                    {
                        Width = 2,
                        Height = 2,
                        Fill = System.Windows.Media.Brushes.Red,
                        Stroke = System.Windows.Media.Brushes.Red
                    };
                    // Canvas.SetLeft and SetTop place the ellipse's top-left corner, so
                    // subtracting 1 centers the 2-by-2 dot on the seed.
                    Canvas.SetLeft(seedPoint, seed.U - 1);
                    Canvas.SetTop(seedPoint, seed.V - 1);
                    _patternPreview.Children.Add(seedPoint);
                }
            }
            catch (Exception ex)
            {
                // On any failure, whatever shapes were already added stay, and a red message with
                // the exception text is added on top of them.
                var errorText = new TextBlock
                {
                    Text = "Voronoi preview error: " + ex.Message,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = System.Windows.Media.Brushes.Red
                };
                _patternPreview.Children.Add(errorText);
            }
        }

        /// <summary>
        /// Draws a Fillet Rectangle pattern preview - rectangles that can be randomized
        /// </summary>
        private void DrawFilletRectanglePatternPreview()
        {
            // This method adds rectangles to the canvas without clearing it first.
            if (_patternPreview == null) return;
            
            try
            {
                bool enableFading = _fadeToggle?.IsChecked ?? false;
                bool isVoidsMode = _createHolesCheckbox?.IsChecked ?? false;
                string fadeOrigin = (_fadeOriginCb?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Center";
                bool randomizeEnabled = _randomizeArrangementCheckbox?.IsChecked ?? false;
                // Dividing by 100 turns the slider value into a fraction; a missing slider counts
                // as 50, giving 0.5.
                double randomizeIntensity = (_randomizeArrangementSlider?.Value ?? 50) / 100.0; // Convert to 0-1
                
                double scale = ClassicPreviewScale();
                double rotation = 0;
                // Rotation text that fails to parse leaves rotation at 0, which also skips the
                // wider gap and the render transforms below.
                if (double.TryParse(ClassicPreviewRotationText(), out double patternRotation))
                {
                    rotation = patternRotation;
                }
                
                double intensity = _fadeIntensitySlider?.Value ?? 1.0;
                
                double previewWidth = _patternPreview.Width;
                double previewHeight = _patternPreview.Height;
                
                // Calculate pattern dimensions
                double rectangleSize = Math.Max(8, 8 + (scale * 4)); // Grid spacing
                double gapSize = 2; // Gap between rectangles
                
                // Account for rotation increasing effective size
                if (rotation != 0)
                {
                    // A square turned 45 degrees spans about 1.41 times its side, so a gap of 0.8
                    // of the side covers that extra 0.41 and leaves space between neighbours.
                    gapSize = Math.Max(gapSize, rectangleSize * 0.8); // Increase gap for rotated rectangles
                }
                
                // Pitch is size plus gap, and the counts truncate: scale 2 gives size 16 and pitch
                // 18, so a 300-wide canvas holds 16 columns; with rotation the gap becomes 12.8,
                // the pitch 28.8, and only 10 columns fit. The Math.Max above keeps the size at
                // least 8 when scale is negative.
                int patternColumns = (int)(previewWidth / (rectangleSize + gapSize));
                int patternRows = (int)(previewHeight / (rectangleSize + gapSize));
                
                var rectanglePositions = new List<(double x, double y, double size)>();
                
                // Generate positions with grid
                for (int row = 0; row < patternRows; row++)
                {
                    for (int col = 0; col < patternColumns; col++)
                    {
                        // Centers start half a size in from the origin, so the first shape touches
                        // the top-left corner and any leftover space falls at the right and
                        // bottom.
                        double x = (col * (rectangleSize + gapSize)) + (rectangleSize / 2);
                        double y = (row * (rectangleSize + gapSize)) + (rectangleSize / 2);
                        rectanglePositions.Add((x, y, rectangleSize));
                    }
                }
                
                // Apply randomization if enabled
                if (randomizeEnabled)
                {
                    // RandomizePreviewPositions returns a replacement list, and that list is what
                    // gets drawn.
                    rectanglePositions = RandomizePreviewPositions(rectanglePositions, previewWidth, previewHeight, randomizeIntensity);
                }
                
                // Draw rectangles
                foreach (var (x, y, size) in rectanglePositions)
                {
                    // Calculate fade factor based on rectangle center if fade is enabled
                    double fadeFactor = 1.0;
                    // Fade is measured at each grid or randomized center and then scales both
                    // sides of the square equally.
                    if (enableFading)
                    {
                        fadeFactor = CalculateFadeFactor(
                            x, y,
                            previewWidth, previewHeight,
                            fadeOrigin, intensity,
                            GetFadeAngle());
                    }
                    
                    // Apply fade factor to size
                    double fadedSize = size * fadeFactor;
                    
                    var rectangle = new Rectangle
                    {
                        Width = fadedSize,
                        Height = fadedSize,
                        RadiusX = fadedSize * 0.2, // 20% corner radius for visibility
                        RadiusY = fadedSize * 0.2,
                        Fill = CreatePreviewFillBrush(isVoidsMode),
                        Stroke = CreateStrokeBrush(isVoidsMode),
                        StrokeThickness = isVoidsMode ? 2 : 1
                    };
                    
                    // Calculate bounding box to keep rectangle within canvas bounds
                    double rectLeft = Math.Max(0, Math.Min(previewWidth - fadedSize, x - fadedSize / 2));
                    double rectTop = Math.Max(0, Math.Min(previewHeight - fadedSize, y - fadedSize / 2));
                    
                    // The clamps above keep each rectangle fully inside the canvas: with size 16,
                    // a center at x 5 gives left = max(0, min(W−16, −3)) = 0, so edge shapes shift
                    // inward instead of being cut; a shape wider than the canvas gets left 0.
                    Canvas.SetLeft(rectangle, rectLeft);
                    Canvas.SetTop(rectangle, rectTop);
                    
                    // Apply rotation if any
                    if (rotation != 0)
                    {
                        // A RotateTransform with no center turns about the top-left corner, so
                        // RenderTransformOrigin (0.5,0.5) makes the shape spin about its own
                        // middle; as a render transform it leaves the layout position unchanged.
                        rectangle.RenderTransform = new RotateTransform(rotation);
                        rectangle.RenderTransformOrigin = new Point(0.5, 0.5);
                    }
                    
                    _patternPreview.Children.Add(rectangle);
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Draws a parallelogram pattern preview with optional randomization
        /// </summary>
        private void DrawParallelogramPatternPreview()
        {
            if (_patternPreview == null) return;
            
            try
            {
                bool enableFading = _fadeToggle?.IsChecked ?? false;
                bool isVoidsMode = _createHolesCheckbox?.IsChecked ?? false;
                string fadeOrigin = (_fadeOriginCb?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Center";
                bool randomizeEnabled = _randomizeArrangementCheckbox?.IsChecked ?? false;
                double randomizeIntensity = (_randomizeArrangementSlider?.Value ?? 50) / 100.0;
                
                double scale = ClassicPreviewScale();
                double rotation = 0;
                if (double.TryParse(ClassicPreviewRotationText(), out double patternRotation))
                {
                    rotation = patternRotation;
                }
                
                double intensity = _fadeIntensitySlider?.Value ?? 1.0;
                
                double previewWidth = _patternPreview.Width;
                double previewHeight = _patternPreview.Height;
                
                // Calculate pattern dimensions
                double parallelogramWidth = Math.Max(8, 8 + (scale * 4));
                // Height is 0.6 of the width, so scale 2 gives a 16 by 9.6 parallelogram.
                double parallelogramHeight = parallelogramWidth * 0.6; // Aspect ratio
                double skewAngle = Math.PI / 6; // 30 degrees
                double gapSize = 2;
                
                // Account for rotation increasing effective size
                if (rotation != 0)
                {
                    gapSize = Math.Max(gapSize, parallelogramWidth * 0.8);
                }
                
                // Columns step by width plus gap, but rows step by height plus gap, so rows pack
                // closer than columns; with rotation, the gap is widened from the width and
                // applied to both.
                int patternColumns = (int)(previewWidth / (parallelogramWidth + gapSize));
                int patternRows = (int)(previewHeight / (parallelogramHeight + gapSize));
                
                var parallelogramPositions = new List<(double x, double y, double width, double height)>();
                
                // Generate positions with grid
                for (int row = 0; row < patternRows; row++)
                {
                    for (int col = 0; col < patternColumns; col++)
                    {
                        double x = (col * (parallelogramWidth + gapSize)) + (parallelogramWidth / 2);
                        double y = (row * (parallelogramHeight + gapSize)) + (parallelogramHeight / 2);
                        parallelogramPositions.Add((x, y, parallelogramWidth, parallelogramHeight));
                    }
                }
                
                // Apply randomization if enabled
                if (randomizeEnabled)
                {
                    // One seeded Random serves every attempt in order, so changing the attempt
                    // count, the grid size or the order of draws shifts every later position and
                    // size.
                    var random = new Random(42); // Fixed seed for consistent preview
                    var randomizedPositions = new List<(double x, double y, double width, double height)>();
                    // This threshold goes to CheckParallelogramPreviewCollision together with only
                    // the shapes already placed, so each candidate is tested against earlier
                    // shapes, never later ones.
                    double minDistance = 4.0; // Minimum distance between centers
                    
                    foreach (var pos in parallelogramPositions)
                    {
                        int maxAttempts = 50;
                        int attempts = 0;
                        bool validPosition = false;
                        double newX = pos.x, newY = pos.y, newWidth = pos.width, newHeight = pos.height;
                        
                        // Up to 50 tries, each drawing a new offset and size; the first candidate
                        // the collision check clears is kept.
                        while (!validPosition && attempts < maxAttempts)
                        {
                            // Moderate repositioning and resizing
                            double offsetRange = Math.Min(Math.Max(parallelogramWidth, parallelogramHeight) * 0.5, 20); 
                            // The offset range is half the larger side, capped at 20: width 16
                            // gives 8, so at intensity 0.5 each center moves by at most ±2 on each
                            // axis.
                            double offsetX = (random.NextDouble() - 0.5) * offsetRange * randomizeIntensity;
                            double offsetY = (random.NextDouble() - 0.5) * offsetRange * randomizeIntensity;
                            
                            // Keep parallelograms within bounds
                            newX = Math.Max(parallelogramWidth / 2, Math.Min(previewWidth - parallelogramWidth / 2, pos.x + offsetX));
                            // Centers are clamped half a shape in from every edge, using the
                            // unrandomized size.
                            newY = Math.Max(parallelogramHeight / 2, Math.Min(previewHeight - parallelogramHeight / 2, pos.y + offsetY));
                            
                            // Moderate size variation but preserve parallelogram aspect ratio
                            double sizeVariation = (random.NextDouble() - 0.5) * randomizeIntensity * 0.2; // 20% max variation
                            // sizeVariation stays within ±0.1 even at full intensity, so the
                            // 0.9–1.1 clamps hold it in that band; width and height share one
                            // factor, which keeps their 0.6 ratio.
                            double scaleFactor = 1.0 + sizeVariation;
                            newWidth = Math.Max(pos.width * 0.9, Math.Min(pos.width * 1.1, pos.width * scaleFactor));
                            newHeight = Math.Max(pos.height * 0.9, Math.Min(pos.height * 1.1, pos.height * scaleFactor));
                            
                            // Check distance from all already placed parallelograms
                            validPosition = !CheckParallelogramPreviewCollision(newX, newY, newWidth, newHeight, 
                                randomizedPositions, minDistance);
                            attempts++;
                        }
                        
                        // If we couldn't find a valid position, use original
                        if (!validPosition)
                        {
                            // After 50 failures, the shape goes back to its grid center with a
                            // smaller jitter of at most ±2.5% at full intensity; width and height
                            // draw separate random numbers here, so their ratio can drift
                            // slightly.
                            newX = pos.x;
                            newY = pos.y;
                            newWidth = pos.width * (1.0 + (random.NextDouble() - 0.5) * randomizeIntensity * 0.05); // 5% max variation
                            newHeight = pos.height * (1.0 + (random.NextDouble() - 0.5) * randomizeIntensity * 0.05);
                        }
                        
                        // Every placed shape, whether it passed the check or fell back, joins the
                        // list that later candidates are checked against.
                        randomizedPositions.Add((newX, newY, newWidth, newHeight));
                    }
                    
                    parallelogramPositions = randomizedPositions;
                }
                
                // Draw parallelograms
                foreach (var (x, y, width, height) in parallelogramPositions)
                {
                    // Calculate fade factor based on parallelogram center if fade is enabled
                    double fadeFactor = 1.0;
                    if (enableFading)
                    {
                        fadeFactor = CalculateFadeFactor(
                            x, y,
                            previewWidth, previewHeight,
                            fadeOrigin, intensity,
                            GetFadeAngle());
                    }
                    
                    // Apply fade factor to dimensions
                    double fadedWidth = width * fadeFactor;
                    // Both dimensions use the same fade factor, so the faded shape keeps its
                    // proportions.
                    double fadedHeight = height * fadeFactor;
                    
                    // Create parallelogram using polygon for proper skewing
                    var parallelogram = CreateParallelogramPolygon(fadedWidth, fadedHeight, skewAngle);
                    
                    // For Fill mode, draw a dark blue background first, then a white parallelogram shape
                    if (!isVoidsMode)
                    {
                        // Create larger dark blue background rectangle (#16264B)
                        var background = new Rectangle
                        {
                            Width = Math.Max(fadedWidth, fadedHeight) / 0.8, // Larger background
                            Height = Math.Max(fadedWidth, fadedHeight) / 0.8, // Larger background
                            Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 38, 75)), // #16264B
                            Stroke = CreateStrokeBrush(false),
                            StrokeThickness = 1
                        };
                        
                        // Calculate background bounds within canvas
                        double bgSize = Math.Max(fadedWidth, fadedHeight) / 0.8;
                        // The backing square is 1.25 times the larger side, so a 16-wide shape
                        // gets a 20 square; it is clamped and positioned apart from the
                        // parallelogram and added first, so the white parallelogram draws over it.
                        double bgLeft = Math.Max(0, Math.Min(previewWidth - bgSize, x - bgSize / 2));
                        double bgTop = Math.Max(0, Math.Min(previewHeight - bgSize, y - bgSize / 2));
                        
                        Canvas.SetLeft(background, bgLeft);
                        Canvas.SetTop(background, bgTop);
                        _patternPreview.Children.Add(background);
                    }
                    
                    // Set parallelogram colors and position
                    parallelogram.Fill = isVoidsMode ? System.Windows.Media.Brushes.Transparent : System.Windows.Media.Brushes.White;
                    parallelogram.Stroke = CreateStrokeBrush(isVoidsMode);
                    parallelogram.StrokeThickness = isVoidsMode ? 2 : 1;
                    
                    // Position the parallelogram at the correct location (convert from center to top-left)
                    double polyLeft = Math.Max(0, Math.Min(previewWidth - fadedWidth, x - fadedWidth / 2));
                    double polyTop = Math.Max(0, Math.Min(previewHeight - fadedHeight, y - fadedHeight / 2));
                    Canvas.SetLeft(parallelogram, polyLeft);
                    Canvas.SetTop(parallelogram, polyTop);
                    
                    // Only the parallelogram is rotated; its backing square stays axis-aligned.
                    if (rotation != 0)
                    {
                        parallelogram.RenderTransform = new RotateTransform(rotation);
                        parallelogram.RenderTransformOrigin = new Point(0.5, 0.5);
                    }
                    
                    _patternPreview.Children.Add(parallelogram);
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Creates a parallelogram polygon with proper skew
        /// </summary>
        private Polygon CreateParallelogramPolygon(double width, double height, double skewAngle)
        {
            // Returns an unstyled polygon whose box starts at (0,0); the caller sets its colors
            // and position.
            var polygon = new Polygon();
            
            // Calculate skew offset - limit to reasonable bounds
            double skewOffset = Math.Min(width * 0.25, Math.Abs(height * Math.Tan(skewAngle)) * 0.5);
            
            // Parallelogram points: top-left, top-right, bottom-right, bottom-left
            var points = new PointCollection();
            // The horizontal shift is the smaller of a quarter of the width and half of height
            // times tan(angle): for 16 by 9.6 at 30 degrees, 9.6 × 0.577 × 0.5 ≈ 2.77 beats 4,
            // giving (2.77,0), (16,0), (13.23,9.6), (0,9.6), so the top and bottom edges both span
            // 13.23 and the shape leans right.
            points.Add(new System.Windows.Point(skewOffset, 0));                    // Top-left (offset)
            points.Add(new System.Windows.Point(width, 0));                         // Top-right 
            points.Add(new System.Windows.Point(width - skewOffset, height));       // Bottom-right (opposite skew)
            points.Add(new System.Windows.Point(0, height));                        // Bottom-left
            
            polygon.Points = points;
            return polygon;
        }
        
        /// <summary>
        /// Draws a rounded rhombus pattern preview
        /// </summary>
        private void DrawRoundedRhombusPatternPreview()
        {
            if (_patternPreview == null) return;
            
            try
            {
                // This preview reads no randomization controls, so every shape stays on its
                // staggered grid position.
                bool enableFading = _fadeToggle?.IsChecked ?? false;
                bool isVoidsMode = _createHolesCheckbox?.IsChecked ?? false;
                string fadeOrigin = (_fadeOriginCb?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Center";
                
                double scale = ClassicPreviewScale();
                double rotation = 0;
                if (double.TryParse(ClassicPreviewRotationText(), out double patternRotation))
                {
                    rotation = patternRotation;
                }
                
                double intensity = _fadeIntensitySlider?.Value ?? 1.0;
                
                double previewWidth = _patternPreview.Width;
                double previewHeight = _patternPreview.Height;
                
                // Calculate pattern dimensions based on scale
                double rhombusSize = 0.8 * scale * 7;
                double rowHeight = rhombusSize * 0.5;
                double squareHeight = rowHeight * 0.4;
                double columnWidth = rhombusSize * 1.3;
                
                // Size is 5.6 times scale with no lower bound here: scale 5 gives 28 and a pitch
                // of 36.4. The same pitch spaces both rows and columns, and two extra rows and
                // columns are generated so the staggered rows still reach the edges. A 200-high
                // canvas yields 5 + 2 = 7 candidate rows.
                int patternRows = (int)(previewHeight / columnWidth) + 2;
                int patternColumns = (int)(previewWidth / columnWidth) + 2;
                
                // Draw grid of rounded rhombuses
                for (int row = 0; row < patternRows; row++)
                {
                    for (int col = 0; col < patternColumns; col++)
                    {
                        // Offset odd rows by half column width
                        double xOffset = row % 2 == 1 ? columnWidth / 2 : 0;
                        
                        // Odd rows shift right by half the pitch (18.2 at scale 5) to stagger the
                        // grid, and each center starts half a shape in from the origin.
                        double x = col * columnWidth + xOffset + (rhombusSize / 2);
                        double y = row * columnWidth + (rhombusSize / 2);
                        
                        // Check if position is within bounds
                        if (x >= rhombusSize / 2 && x <= previewWidth - rhombusSize / 2 && 
                            y >= rhombusSize / 2 && y <= previewHeight - rhombusSize / 2)
                        {
                            // Calculate fade factor if fading is enabled
                            double fadeFactor = 1.0;
                        // Only positions whose full unfaded shape fits inside the canvas pass the
                        // check above, which drops the overflow from the extra rows and columns.
                        if (enableFading)
                        {
                            fadeFactor = CalculateFadeFactor(
                                x, y,
                                previewWidth, previewHeight,
                                fadeOrigin, intensity,
                                GetFadeAngle());
                        }
                        
                        // Apply fade factor to size
                        double fadedSize = rhombusSize * fadeFactor;
                        
                        // Create four-corner star shape
                        var star = CreateFourCornerStar(fadedSize);
                        // The returned polygon is styled like the other previews: its fill brush
                        // and stroke brush are chosen by voids mode, and voids mode gets a 2-wide
                        // stroke.
                        star.Fill = CreatePreviewFillBrush(isVoidsMode);
                        star.Stroke = CreateStrokeBrush(isVoidsMode);
                        star.StrokeThickness = isVoidsMode ? 2 : 1;
                            
                            // Calculate bounding box to keep star within canvas bounds
                            double starLeft = Math.Max(0, Math.Min(previewWidth - fadedSize, x - fadedSize / 2));
                            double starTop = Math.Max(0, Math.Min(previewHeight - fadedSize, y - fadedSize / 2));
                            
                            // The clamps treat the shape's box as fadedSize by fadedSize when
                            // keeping it inside the canvas.
                            Canvas.SetLeft(star, starLeft);
                            Canvas.SetTop(star, starTop);
                            
                            if (rotation != 0)
                            {
                                // Turned about its own center, like the rectangles and
                                // parallelograms.
                                star.RenderTransform = new RotateTransform(rotation);
                                star.RenderTransformOrigin = new Point(0.5, 0.5);
                            }
                            
                            _patternPreview.Children.Add(star);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
} 
