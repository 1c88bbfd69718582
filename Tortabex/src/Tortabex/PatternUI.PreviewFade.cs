/*
 * Keeps the pattern window's preview canvas in step with the randomize, thickness and fade
 * controls, and draws the rectangle-grid preview. Each change handler reads the pattern type
 * combo's selected item text and passes it to UpdatePatternPreview, so every redraw goes through
 * that one method. DrawRectanglePatternPreview lays out a grid of square centres and can pass them
 * through RandomizePreviewPositions. It then scales each square by CalculateFadeFactor before
 * adding a Rectangle to the canvas. The fade factor depends on the direction name chosen in the
 * fade origin combo, and the two adjustable-angle cases are handed to the line and curve helpers.
 * The randomizers reseed on every call, so the same input gives the same layout on each redraw,
 * and their collision checks compare centre distances against a spacing rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Runtime.CompilerServices;
using PetCompanion.Wpf;

namespace Tortabex
{
    public partial class PatternUI : Window
    {
        /// <summary>
        /// Fires when the arrangement randomization slider moves; DrawRectanglePatternPreview reads
        /// the slider's value itself, so this handler only triggers a redraw.
        /// </summary>
        private void RandomizeArrangementSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Update the pattern preview when slider value changes
            var selectedItem = _patternTypeCb?.SelectedItem as ComboBoxItem;
            // The null-conditional chain gives null when nothing is selected or the combo is not
            // built yet, and that null is passed on to UpdatePatternPreview as is.
            string patternName = selectedItem?.Content?.ToString();
            UpdatePatternPreview(patternName);
        }

        /// <summary>
        /// Brings the thickness slider, its label and the random card in line with the checkbox,
        /// then redraws.
        /// </summary>
        private void RandomizeThicknessCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            // The slider is enabled only when both randomize-thickness and create-solids are
            // checked; because of the == true comparison, an indeterminate (null) check state
            // counts as unchecked.
            if (_randomizeThicknessSlider != null)
                _randomizeThicknessSlider.IsEnabled = _randomizeThicknessCheckbox.IsChecked == true && _createSolidsCheckbox.IsChecked == true;
            
            // Change the random description when randomization is checked
            if (_thicknessLabel != null)
            {
                // The label text comes from a different call depending on whether thickness
                // randomization is checked.
                if (_randomizeThicknessCheckbox.IsChecked == true)
                {
                    _thicknessLabel.Content = pony.fetch.BTRV(); 
                }
                else
                {
                    _thicknessLabel.Content = pony.fetch.Btrv();
                }
            }

            // Update randomize card state per type
            UpdateRandomCardState();

            // Update the preview when randomization state changes
            var selectedItem = _patternTypeCb?.SelectedItem as ComboBoxItem;
            string patternName = selectedItem?.Content?.ToString();
            UpdatePatternPreview(patternName);
        }

        /// <summary>
        /// Fires when the thickness slider moves and only redraws the preview.
        /// </summary>
        private void RandomizeThicknessSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Update the pattern preview when slider value changes
            var selectedItem = _patternTypeCb?.SelectedItem as ComboBoxItem;
            string patternName = selectedItem?.Content?.ToString();
            UpdatePatternPreview(patternName);
        }

        /// <summary>
        /// The new fade origin is not passed along here; the draw method reads the combo again when
        /// it computes fade factors.
        /// </summary>
        private void FadeOriginCb_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Update the pattern preview when fade origin changes
            var selectedItem = _patternTypeCb?.SelectedItem as ComboBoxItem;
            string patternName = selectedItem?.Content?.ToString();
            UpdatePatternPreview(patternName);
        }

        /// <summary>
        /// Appends one Rectangle per grid cell to _patternPreview and does not remove existing
        /// children itself; it returns at once when the canvas does not exist.
        /// </summary>
        private void DrawRectanglePatternPreview()
        {
            if (_patternPreview == null) return;
            
            // An exception from reading the controls or building shapes stops the drawing and
            // keeps the shapes added up to that point.
            try
            {
                bool isFadeEnabled = _fadeToggle?.IsChecked == true;
                bool isHolesEnabled = _createHolesCheckbox?.IsChecked == true;
                // When no fade origin is selected, the direction string comes from pony.fetch.no()
                // instead.
                string fadeDirection = (_fadeOriginCb?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? pony.fetch.no();
                bool isRandomizingPositions = _randomizeArrangementCheckbox?.IsChecked == true;
                // The slider value is treated as a percentage: 50, which is also used when the
                // slider is absent, becomes a strength of 0.5.
                double randomizationStrength = (_randomizeArrangementSlider?.Value ?? 50) / 100.0;
                
                double scale = ClassicPreviewScale();
                double rotation = 0;
                // Unparsable rotation text leaves rotation at 0, which skips both the wider
                // spacing and the RotateTransform below.
                if (double.TryParse(ClassicPreviewRotationText(), out double parsedRotation))
                {
                    rotation = parsedRotation;
                }

                double fadeIntensity = _fadeIntensitySlider?.Value ?? 1.0;

                double canvasWidth = _patternPreview.Width;
                double canvasHeight = _patternPreview.Height;
                
                // Calculate grid parameters
                double shapeSize = Math.Max(8, 8 + scale * 4);
                // The shape size above grows 4 units per scale step, with a floor of 8 (scale 2
                // gives 16). Rotated squares get spacing of at least 80% of their size, so the
                // pitch (1.8 × size) is larger than a square's diagonal and neighbours can turn
                // without touching.
                double spacing = 2;
                if (rotation != 0)
                {
                    spacing = Math.Max(spacing, shapeSize * 0.8);
                }
                
                // Cell counts truncate: a 200-wide canvas with size 16 and spacing 2 gives 200 /
                // 18 ≈ 11.1, so 11 columns. A canvas smaller than one cell yields no shapes.
                int hColumns = (int)(canvasWidth / (shapeSize + spacing));
                int hRows = (int)(canvasHeight / (shapeSize + spacing));
                
                var positions = new List<(double x, double y, double size)>();
                
                for (int row = 0; row < hRows; row++)
                {
                    for (int col = 0; col < hColumns; col++)
                    {
                        // Centres sit half a shape in from each cell's top-left corner, so with
                        // size 16 the first centre is at (8, 8) and the next column's is at x =
                        // 26.
                        double x = col * (shapeSize + spacing) + shapeSize / 2;
                        double y = row * (shapeSize + spacing) + shapeSize / 2;
                        positions.Add((x, y, shapeSize));
                    }
                }

                // Randomizing returns a new list with the same count and order, so each grid cell
                // still maps to one shape.
                if (isRandomizingPositions)
                {
                    positions = RandomizePreviewPositions(positions, canvasWidth, canvasHeight, randomizationStrength);
                }

                foreach (var position in positions)
                {
                    double x = position.x;
                    double y = position.y;
                    double baseSize = position.size;
                    
                    // Calculate fade factor
                    double fadeFactor = 1.0;
                    if (isFadeEnabled)
                    {
                        // The fade is sampled at the shape's centre, and the angle textbox is
                        // parsed again for every shape.
                        fadeFactor = CalculateFadeFactor(x, y, canvasWidth, canvasHeight, fadeDirection, fadeIntensity, GetFadeAngle());
                    }
                    
                    // Scale size based on fade factor
                    double size = baseSize * fadeFactor;
                    
                    // The fade factor is between 0 and 1, so shapes can only shrink. A factor of 0
                    // still adds a zero-size rectangle.
                    var shape = new Rectangle
                    {
                        Width = size,
                        Height = size,
                        Fill = CreatePreviewFillBrush(isHolesEnabled),
                        Stroke = CreateStrokeBrush(isHolesEnabled),
                        StrokeThickness = isHolesEnabled ? 2 : 1
                    };
                    // Clamping keeps the rectangle inside the canvas. With width 200, size 16 and
                    // a centre at x = 5, left = max(0, min(184, -3)) = 0. A shape wider than the
                    // canvas is pinned at 0.
                    double left = Math.Max(0, Math.Min(canvasWidth - size, x - size / 2));
                    double top = Math.Max(0, Math.Min(canvasHeight - size, y - size / 2));
                    Canvas.SetLeft(shape, left);
                    Canvas.SetTop(shape, top);
                    if (rotation != 0)
                    {
                        // An origin of (0.5, 0.5) makes each square turn about its own centre
                        // instead of its top-left corner.
                        shape.RenderTransform = new RotateTransform(rotation);
                        shape.RenderTransformOrigin = new Point(0.5, 0.5);
                    }
                    _patternPreview.Children.Add(shape);
                }
            }
            catch (Exception ex)
            {
            }
        }

        // Helper method returning the preview fill brush
        private Brush CreateGradientBrush(bool isHolesEnabled, double x, double y, double canvasWidth, double canvasHeight)
        {
            // The position and canvas arguments are ignored; the result is the same as
            // CreatePreviewFillBrush.
            return CreatePreviewFillBrush(isHolesEnabled);
        }
        /// <summary>
        /// Holes mode leaves the interior transparent so only the stroke outline shows; otherwise
        /// each call returns a new solid brush in the stroke colour.
        /// </summary>
        private Brush CreatePreviewFillBrush(bool isVoidsMode)
        {
            if (isVoidsMode)
            {
                return Brushes.Transparent;
            }

            return new SolidColorBrush(Color.FromRgb(19, 38, 75));
        }

        private Brush CreatePreviewStrokeBrush()
        {
            return new SolidColorBrush(Color.FromRgb(19, 38, 75));
        }

        /// <summary>
        /// The flag is ignored, so the stroke colour is the same in both modes; holes mode only
        /// changes the stroke thickness at the draw site.
        /// </summary>
        private Brush CreateStrokeBrush(bool isHolesEnabled)
        {
            return CreatePreviewStrokeBrush();
        }

        // Helper method to calculate fade factor based on position and direction
        private double CalculateFadeFactor(double x, double y, double width, double height, string fadeDirection, double fadeIntensity, double fadeAngle = 0)
        {
            // Returns a size multiplier from 0 to 1. Each case turns the point's distance from a
            // reference point or line into 1 at the reference, falling towards 0 further away. An
            // unrecognised name gives 1, which means no fade.
            double factor = 1.0;
            
            switch (fadeDirection)
            {
                // Distance is measured from the top-left corner with each axis normalised. The far
                // corner gives √2 / √2 = 1, so the factor is 0; the canvas centre gives 1 − 0.707
                // / 1.414 = 0.5.
                case "Radial Out": // Radial Out
                    factor = 1.0 - (Math.Sqrt(x * x / (width * width) + y * y / (height * height)) / Math.Sqrt(2));
                    break;
                // Same normalised measure as Radial Out, but taken from the top-right corner
                // (width, 0).
                case "Radial In": // Radial In
                    factor = 1.0 - (Math.Sqrt((width - x) * (width - x) / (width * width) + y * y / (height * height)) / Math.Sqrt(2));
                    break;
                // The maximum is the half-diagonal, so corners reach 0. On a 200×100 canvas, the
                // point (150, 50) is 50 from the centre, the maximum is ≈ 111.8, and the factor is
                // ≈ 0.55.
                case "Center Circle": // Center Circle
                    double centerX = width / 2;
                    double centerY = height / 2;
                    double distFromCenter = Math.Sqrt((x - centerX) * (x - centerX) + (y - centerY) * (y - centerY));
                    double maxDist = Math.Sqrt(centerX * centerX + centerY * centerY);
                    factor = 1.0 - (distFromCenter / maxDist);
                    break;
                // The reference is the middle of the top edge; the maximum is its distance to a
                // bottom corner, so those corners reach 0.
                case "Top Circle": // Top Circle
                    double topCenterX = width / 2;
                    double topCenterY = 0;
                    double distFromTop = Math.Sqrt((x - topCenterX) * (x - topCenterX) + (y - topCenterY) * (y - topCenterY));
                    double maxTopDist = Math.Sqrt(topCenterX * topCenterX + height * height);
                    factor = 1.0 - (distFromTop / maxTopDist);
                    break;
                // The reference is the middle of the right edge; the maximum is its distance to
                // the left corners.
                case "Right Circle": // Right Circle
                    double rightCenterX = width;
                    double rightCenterY = height / 2;
                    double distFromRight = Math.Sqrt((x - rightCenterX) * (x - rightCenterX) + (y - rightCenterY) * (y - rightCenterY));
                    double maxRightDist = Math.Sqrt(width * width + rightCenterY * rightCenterY);
                    factor = 1.0 - (distFromRight / maxRightDist);
                    break;
                // Uses a horizontal line at half height, so the top and bottom edges reach 0.
                case "Middle Line": // Middle Line
                    double middleY = height / 2;
                    double distFromMiddle = Math.Abs(y - middleY);
                    double maxDistFromMiddle = height / 2;
                    factor = 1.0 - (distFromMiddle / maxDistFromMiddle);
                    break;
                // Uses a vertical line at half width, so the left and right edges reach 0.
                case "Center Line": // Center Line
                    double centerLineX = width / 2;
                    double distFromCenterLine = Math.Abs(x - centerLineX);
                    double maxDistFromCenterLine = width / 2;
                    factor = 1.0 - (distFromCenterLine / maxDistFromCenterLine);
                    break;
                // Uses a sine wave one period wide with amplitude 0.35 of the height. The −0.25
                // phase puts its low point at x = 0 (0.15 of the height) and its high point at
                // mid-width (0.85). Points half the height away from the wave reach 0, and
                // anything beyond is clamped below.
                case "Waviness": // Waviness
                    double normalizedX = x / width;
                    double normalizedY = y / height;
                    double waveHeight = 0.5 + 0.35 * Math.Sin((normalizedX - 0.25) * Math.PI * 2);
                    double distFromWave = Math.Abs(normalizedY - waveHeight);
                    double maxDistFromWave = 0.5;
                    factor = 1.0 - (distFromWave / maxDistFromWave);
                    break;
                // Uses the angle from GetFadeAngle, passed down from the draw loop.
                case "Adjustable Angle": // Adjustable Angle (Line)
                    factor = CalculateLineFade(x, y, width, height, fadeAngle);
                    break;
                case "Adjustable Angle (Curve)": // Adjustable Angle (Curve)
                    factor = CalculateCurveFade(x, y, width, height, fadeAngle);
                    break;
                default:
                    factor = 1.0;
                    break;
            }
            
            // Clamping before the reverse check means the reverse always flips a value that is
            // already between 0 and 1.
            factor = Math.Max(0, Math.Min(1, factor));
            if (_fadeReverseCheckbox?.IsChecked == true)
            {
                factor = 1.0 - factor;
            }
            // Intensity divides the factor: an intensity of 2 halves it (0.8 becomes 0.4), and an
            // intensity below 1 enlarges it up to the cap of 1.
            return Math.Max(0, Math.Min(1, factor * (1.0 / fadeIntensity)));
        }

        /// <summary>
        /// Returns 0 when the textbox is missing or its text does not parse; for the line fade, 0
        /// means a horizontal line.
        /// </summary>
        private double GetFadeAngle()
        {
            if (_fadeAngleTextbox != null && double.TryParse(_fadeAngleTextbox.Text, out double angle))
            {
                return angle;
            }
            return 0;
        }

        // Calculate fade factor for a straight line at a specific angle
        private double CalculateLineFade(double x, double y, double width, double height, double angleDegrees)
        {
            // Converts degrees to radians, so 90 becomes π/2.
            double angleRad = angleDegrees * Math.PI / 180.0;
            double centerX = width / 2.0;
            double centerY = height / 2.0;
            
            // Calculate distance from center line
            // The line passes through the center with the specified angle
            double dx = x - centerX;
            double dy = y - centerY;
            
            // With angle θ, the expression below equals −dx·sinθ + dy·cosθ, the perpendicular
            // distance to a line through the centre with direction (cosθ, sinθ). At 0° it is |dy|;
            // at 90° it is |dx|, a vertical line. Because canvas y grows downward, positive angles
            // turn the line clockwise on screen.
            double cosAngle = Math.Cos(-angleRad);
            double sinAngle = Math.Sin(-angleRad);
            
            // Distance from center line (perpendicular distance)
            double distFromLine = Math.Abs(dx * sinAngle + dy * cosAngle);
            
            // Max distance is half the larger side
            double maxDist = Math.Max(width, height) / 2.0;
            
            // The maximum is half the larger side, so on a 200×100 canvas at 0° the top and bottom
            // edges (dy = 50) only fall to 0.5. Min keeps the factor from going negative.
            double factor = 1.0 - Math.Min(1.0, distFromLine / maxDist);
            return factor;
        }

        // Calculate fade factor for a curved line at a specific angle
        private double CalculateCurveFade(double x, double y, double width, double height, double angleDegrees)
        {
            double angleRad = angleDegrees * Math.PI / 180.0;
            double centerX = width / 2.0;
            double centerY = height / 2.0;
            
            // Rotate coordinates to the angle specified
            double dx = x - centerX;
            double dy = y - centerY;
            
            // Rotate to align with angle direction
            double rotX = dx * Math.Cos(-angleRad) - dy * Math.Sin(-angleRad);
            // These are the offset's coordinates along and across the angle's direction: rotX =
            // dx·cosθ + dy·sinθ and rotY = −dx·sinθ + dy·cosθ.
            double rotY = dx * Math.Sin(-angleRad) + dy * Math.Cos(-angleRad);
            
            // Normalize coordinates
            double nx = rotX / width + 0.5;
            // At 0°, nx and ny reduce to x/width and y/height, so the result matches the Waviness
            // case. Rotated points can leave the 0 to 1 range.
            double ny = rotY / height + 0.5;
            
            // Calculate curve position - same as Waviness but at an angle
            double waveHeight = 0.5 + 0.35 * Math.Sin((nx - 0.25) * Math.PI * 2);
            
            // Distance from curve
            double distFromWave = Math.Abs(ny - waveHeight);
            double maxDistFromWave = 0.5;
            
            // This value is not clamped and can be negative far from the curve;
            // CalculateFadeFactor clamps it afterwards.
            double factor = 1.0 - (distFromWave / maxDistFromWave);
            return factor;
        }

        /// <summary>
        /// Shapes are placed in order, so each one only has to avoid the shapes already accepted
        /// before it. Each gets up to 50 jittered tries, and if none is clear it falls back to its
        /// original centre, which may overlap a neighbour. Reseeding with 42 on each call restarts
        /// the random sequence, so the same input gives the same arrangement on every redraw.
        /// </summary>
        private List<(double x, double y, double size)> RandomizePreviewPositions(
            List<(double x, double y, double size)> positions,
            double canvasWidth,
            double canvasHeight,
            double strength)
        {
            // A null or empty list is returned unchanged as the same reference.
            if (positions == null || positions.Count == 0) return positions;

            // Use a fixed seed for consistent random placement during preview
            var random = new Random(42);
            var arranged = new List<(double x, double y, double size)>();
            double minSpacing = 4.0; // Minimum space between shapes

            foreach (var position in positions)
            {
                double x = position.x;
                double y = position.y;
                double size = position.size;

                // Find a non-overlapping position
                int attempts = 50;
                int attempt = 0;
                bool positionFound = false;
                double newX = x;
                double newY = y;
                double newSize = size;

                while (!positionFound && attempt < attempts)
                {
                    // Calculate offset based on maximum distance from original center
                    double maxOffsetX = Math.Min(size * 0.8, 20); // Limit movement to reasonable range
                    double maxOffsetY = Math.Min(size * 0.8, 20);

                    // The offset range is 80% of the size, capped at 20. For size 16 that is 12.8,
                    // so at strength 0.5 each axis moves within about ±3.2.
                    double offsetX = (random.NextDouble() - 0.5) * maxOffsetX * strength;
                    double offsetY = (random.NextDouble() - 0.5) * maxOffsetY * strength;

                    // Calculate new position with boundary limits
                    newX = Math.Max(size / 2, Math.Min(canvasWidth - size / 2, x + offsetX));
                    // The centre is kept half a size from each edge, using the original size
                    // rather than newSize.
                    newY = Math.Max(size / 2, Math.Min(canvasHeight - size / 2, y + offsetY));

                    // Add some randomness to size (small scaling changes)
                    double sizeScale = (random.NextDouble() - 0.5) * strength * 0.2; // Max 10% size change
                    // sizeScale lies within ±0.1 × strength, so strength 1 gives up to ±10%. The
                    // 0.9 to 1.1 bounds only take effect when strength is above 1.
                    newSize = Math.Max(size * 0.9, Math.Min(size * 1.1, size * (1 + sizeScale)));

                    // Check for collisions with existing arranged shapes
                    positionFound = !CheckPreviewCollision(newX, newY, newSize, arranged, minSpacing);
                    // The candidate is tested only against shapes already in arranged, never
                    // against ones still waiting in the input list.
                    attempt++;
                }

                // If we couldn't find a position, use original position
                if (!positionFound)
                {
                    newX = x;
                    newY = y;
                    // The fallback size varies by up to ±2.5% at strength 1. It draws from the
                    // same random sequence, which shifts the offsets of all later shapes.
                    newSize = size * (1 + (random.NextDouble() - 0.5) * strength * 0.05); // Minimal change
                }

                // Accepted or fallback, every input yields exactly one output entry.
                arranged.Add((newX, newY, newSize));
            }

            return arranged;
        }

        /// <summary>
        /// Treats each shape as a circle whose diameter is the average of its width and height. For
        /// two 20×10 shapes the threshold is (15 + 15) / 2 + minSpacing.
        /// </summary>
        private bool CheckParallelogramPreviewCollision(double x, double y, double width, double height,
            List<(double x, double y, double width, double height)> existingShapes, double minSpacing)
        {
            foreach (var shape in existingShapes)
            {
                double distance = Math.Sqrt(Math.Pow(x - shape.x, 2) + Math.Pow(y - shape.y, 2));
                double minDistance = ((width + height) / 2 + (shape.width + shape.height) / 2) / 2 + minSpacing;

                if (distance < minDistance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Treats each shape as a circle of diameter size. Two size-16 shapes with spacing 4
        /// collide below a distance of 20, so untouched neighbours in the unrotated grid (18 apart)
        /// count as colliding.
        /// </summary>
        private bool CheckPreviewCollision(double x, double y, double size,
            List<(double x, double y, double size)> existingShapes, double minSpacing)
        {
            foreach (var shape in existingShapes)
            {
                double distance = Math.Sqrt(Math.Pow(x - shape.x, 2) + Math.Pow(y - shape.y, 2));
                double minDistance = (size + shape.size) / 2 + minSpacing;

                if (distance < minDistance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works like RandomizePreviewPositions, but with 30 tries, a spacing of 8, and offsets
        /// scaled by the canvas rather than the shape. A 200-wide canvas at strength 0.5 gives
        /// maxOffsetX = 15, a range of ±7.5.
        /// </summary>
        private List<(double x, double y, double size, bool isRight)> RandomizeTrianglePreviewPositions(
            List<(double x, double y, double size, bool isRight)> positions,
            double canvasWidth,
            double canvasHeight,
            double strength)
        {
            if (positions == null || positions.Count == 0) return positions;

            // Use a fixed seed for consistent random placement during preview
            var random = new Random(42);
            var arranged = new List<(double x, double y, double size, bool isRight)>();
            double minSpacing = 8.0; // Minimum space between triangles

            foreach (var position in positions)
            {
                double x = position.x;
                double y = position.y;
                double size = position.size;
                bool isRight = position.isRight;

                // Find a non-overlapping position
                int attempts = 30;
                int attempt = 0;
                bool positionFound = false;
                double newX = x;
                double newY = y;
                double newSize = size;

                while (!positionFound && attempt < attempts)
                {
                    // Calculate offset based on maximum distance from original center
                    double maxOffsetX = canvasWidth * strength * 0.15; // Limit movement for triangles
                    double maxOffsetY = canvasHeight * strength * 0.15;

                    double offsetX = (random.NextDouble() - 0.5) * maxOffsetX;
                    double offsetY = (random.NextDouble() - 0.5) * maxOffsetY;

                    // Calculate new position with boundary limits
                    newX = Math.Max(size / 2, Math.Min(canvasWidth - size / 2, x + offsetX));
                    newY = Math.Max(size / 2, Math.Min(canvasHeight - size / 2, y + offsetY));

                    // Add some randomness to size (small scaling changes)
                    double sizeScale = (random.NextDouble() - 0.5) * strength * 0.3; // Max 15% size change for triangles
                    // sizeScale lies within ±0.15 × strength, and the bounds allow 70% to 130% of
                    // the original size.
                    newSize = Math.Max(size * 0.7, Math.Min(size * 1.3, size * (1 + sizeScale)));

                    // Check for collisions with existing arranged shapes
                    positionFound = !CheckTrianglePreviewCollision(newX, newY, newSize, arranged, minSpacing);
                    attempt++;
                }

                // If we couldn't find a position, use original position
                if (!positionFound)
                {
                    newX = x;
                    newY = y;
                    newSize = size * (1 + (random.NextDouble() - 0.5) * strength * 0.05); // Minimal change
                }

                // The isRight flag is carried through unchanged; only the position and size vary.
                arranged.Add((newX, newY, newSize, isRight));
            }

            return arranged;
        }

        /// <summary>
        /// Uses the same centre-distance rule as CheckPreviewCollision on the four-field tuples;
        /// isRight plays no part in the test.
        /// </summary>
        private bool CheckTrianglePreviewCollision(double x, double y, double size,
            List<(double x, double y, double size, bool isRight)> existingShapes, double minSpacing)
        {
            foreach (var shape in existingShapes)
            {
                double distance = Math.Sqrt(Math.Pow(x - shape.x, 2) + Math.Pow(y - shape.y, 2));
                double minDistance = (size + shape.size) / 2 + minSpacing;

                if (distance < minDistance)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
