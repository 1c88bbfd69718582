/*
 * Draws pixel-space previews of the hexagon, circle and triangle patterns as WPF shapes on the
 * _patternPreview canvas. Each draw method reads the same controls: fade toggle, cutout checkbox,
 * fade origin, fade intensity and preview scale. It then lays out a grid of centers and, when
 * fading is on, shrinks each shape by the factor CalculateFadeFactor returns for its position.
 * Only the hexagon and circle previews honour the randomize option and the rotation text. These
 * methods only add children; none of them clears the canvas. Drawing errors are swallowed, so a
 * failure can leave a partly drawn preview without any message. The rectangle, diagonal-bar and
 * triangle-opening helpers each add one shape inside a given square box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using WpfBrush = System.Windows.Media.Brush;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfPoint = System.Windows.Point;
using WpfPointCollection = System.Windows.Media.PointCollection;
using WpfPolygon = System.Windows.Shapes.Polygon;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfRotateTransform = System.Windows.Media.RotateTransform;
using WpfSlider = System.Windows.Controls.Slider;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfCheckBox = System.Windows.Controls.CheckBox;

namespace Tortabex;

// Pixy — preview actions for the Pattern form.
// Part of the PatternUI partial class.

public partial class PatternUI
{
    private void DrawHexagonalPatternPreview()
    {
        // With no canvas there is nothing to draw into, so the method returns before reading any
        // control.
        if (_patternPreview == null) return;
        try
        {
            var fadeEnabled = _fadeToggle?.IsChecked ?? false;
            var createCutouts = _createHolesCheckbox?.IsChecked ?? false;
            // When no fade origin is selected, or the combo box is missing, a fixed default string
            // is passed to CalculateFadeFactor instead.
            var fadeOriginSelection = (_fadeOriginCb?.SelectedItem as WpfComboBoxItem)?.Content?.ToString() ?? bva.epy.nV();
            var randomizePattern = _randomizeArrangementCheckbox?.IsChecked ?? false;
            // Maps the 0 to 100 slider onto 0 to 1; a missing slider counts as 50, giving 0.5.
            var randomizationValue = (_randomizeArrangementSlider?.Value ?? 50) / 100.0;

            // Apply scale from slider
            var scale = ClassicPreviewScale();

            var rotationDeg = 0.0;
            // Rotation text that does not parse leaves the angle at 0, and at 0 no rotation
            // transform is attached to any shape.
            if (double.TryParse(ClassicPreviewRotationText(), out var rotTmp))
            {
                rotationDeg = rotTmp;
            }

            // Get fade intensity
            var intensity = _fadeIntensitySlider?.Value ?? 1.0;

            // Base values for preview (in pixels)
            double canvasWidth = _patternPreview.Width;
            double canvasHeight = _patternPreview.Height;

            // Calculate hexagon dimensions based on scale
            double hexRadius = 0.6 * scale * 7; // Scale the hexagon size
            double hexSpacing = 0.2 * scale * 7;
            double hexHeight = hexRadius * Math.Sqrt(3);
            double hexWidth = hexRadius * 2;

            // Calculate the hexagonal grid dimensions
            double horizontalSpacing = hexWidth + hexSpacing;
            double verticalSpacing = hexHeight + hexSpacing;

            // Calculate number of columns and rows needed to cover the canvas
            int columns = (int)(canvasWidth / horizontalSpacing) + 3;
            int rows = (int)(canvasHeight / verticalSpacing) + 3;

            // Create list of hexagons with positions
            var hexagons = new List<(double x, double y, double size)>();

            // Generate all hexagon positions
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    double hexX = col * horizontalSpacing + hexWidth / 2;
                    double hexY = row * verticalSpacing + hexHeight / 2;

                    // Offset every other column
                    if (col % 2 == 1)
                    {
                        hexY += verticalSpacing / 2;
                    }

                    // Skip hexagons that are completely outside the canvas
                    if (hexX < hexWidth / 2 || hexX > canvasWidth - hexWidth / 2 ||
                        hexY < hexHeight / 2 || hexY > canvasHeight - hexHeight / 2)
                        continue;

                    // Add hexagon data
                    hexagons.Add((hexX, hexY, hexRadius));
                }
            }

            // Apply randomization if needed
            if (randomizePattern)
            {
                // Randomization runs before fading, so the fade factor is computed from the moved
                // positions.
                hexagons = RandomizePreviewPositions(hexagons, canvasWidth, canvasHeight, randomizationValue);
            }

            // Now draw the hexagons
            foreach (var hex in hexagons)
            {
                double hexX = hex.x;
                double hexY = hex.y;
                double size = hex.size;

                // Calculate fade factor if enabled
                double factor = 1.0;

                if (fadeEnabled)
                {
                    factor = CalculateFadeFactor(
                        hexX, hexY, canvasWidth, canvasHeight,
                        fadeOriginSelection,
                        intensity,
                        GetFadeAngle());
                }

                // Apply fade factor to size
                double finalSize = size * factor;

                // Create hexagon with adjusted fade factor
                var hexagon = CreateHexagon(finalSize);

                // Set colors based on pattern mode
                hexagon.Fill = CreatePreviewFillBrush(createCutouts);
                hexagon.Stroke = CreateStrokeBrush(createCutouts);
                hexagon.StrokeThickness = createCutouts ? 2 : 1;

                // Position the hexagon - adjust top-left to ensure centers align
                double left = Math.Max(0, Math.Min(canvasWidth - finalSize * 2, hexX - finalSize));
                double top = Math.Max(0, Math.Min(canvasHeight - finalSize * 2, hexY - finalSize));

                Canvas.SetLeft(hexagon, left);
                Canvas.SetTop(hexagon, top);

                // Optional rotation
                if (rotationDeg != 0)
                {
                    // Each shape turns about its own center, not about the canvas, so the grid
                    // layout itself is not rotated.
                    hexagon.RenderTransform = new WpfRotateTransform(rotationDeg);
                    hexagon.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                }

                _patternPreview.Children.Add(hexagon);
            }
        }
        catch (Exception)
        {
            // Silently handle any rendering errors
        }
    }

    /// <summary>
    /// Places six vertices at 0°, 60° … 300° around a circle of radius size, which gives a hexagon
    /// with vertices at left and right and flat top and bottom edges. Every point is shifted by
    /// size on both axes so the polygon's local coordinates start at zero, and the callers position
    /// that 2·size box with SetLeft and SetTop.
    /// </summary>
    private Polygon CreateHexagon(double size)
    {
        var points = new PointCollection();

        // Create standard hexagon (regular polygon with 6 equal sides)
        for (int i = 0; i < 6; i++)
        {
            double angle = i * Math.PI / 3; // 60 degrees in radians
            double x = size * Math.Cos(angle);
            double y = size * Math.Sin(angle);

            // Add point (centered)
            points.Add(new WpfPoint(x + size, y + size));
        }

        return new Polygon { Points = points };
    }

    private void DrawCirclePatternPreview()
    {
        // Same early exit as the hexagon preview when there is no canvas.
        if (_patternPreview == null) return;
        try
        {
            var fadeEnabled = _fadeToggle?.IsChecked ?? false;
            var createCutouts = _createHolesCheckbox?.IsChecked ?? false;
            var fadeOriginSelection = (_fadeOriginCb?.SelectedItem as WpfComboBoxItem)?.Content?.ToString() ?? bva.epy.nV();
            var randomizePattern =_randomizeArrangementCheckbox?.IsChecked ?? false;
            var randomizationValue = (_randomizeArrangementSlider?.Value ?? 50) / 100.0;

            // Apply scale from slider
            var scale = ClassicPreviewScale();

            var rotationDeg = 0.0;
            if (double.TryParse(ClassicPreviewRotationText(), out var rotTmp))
            {
                rotationDeg = rotTmp;
            }

            var intensity = _fadeIntensitySlider?.Value ?? 1.0;

            // Base values for preview (in pixels)
            double canvasWidth = _patternPreview.Width;
            double canvasHeight = _patternPreview.Height;

            // Circle properties
            double baseCircleSize = 0.4 * scale * 7;
            double horizontalSpacing = scale * 7;
            double verticalSpacing = scale * 7;

            // Calculate grid dimensions
            int circlesPerRow = (int)(canvasWidth / horizontalSpacing) + 1;
            int rows = (int)(canvasHeight / verticalSpacing) + 1;

            var circles = new List<(double x, double y, double size)>();

            // Create grid of circles in a triangular pattern (offset rows)
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < circlesPerRow; col++)
                {
                    // The first center sits one radius in from the top-left corner, so the
                    // top-left circle just touches both edges.
                    double baseX = col * horizontalSpacing + baseCircleSize;
                    double baseY = row * verticalSpacing + baseCircleSize;

                    // Offset every other row
                    if (row % 2 == 1)
                    {
                        baseX += horizontalSpacing / 2;
                    }

                    // Skip circles that are completely outside the canvas
                    if (baseX < baseCircleSize || baseX > canvasWidth - baseCircleSize ||
                        baseY < baseCircleSize || baseY > canvasHeight - baseCircleSize)
                        continue;

                    circles.Add((baseX, baseY, baseCircleSize));
                }
            }

            // Apply randomization if needed
            if (randomizePattern)
            {
                circles = RandomizePreviewPositions(circles, canvasWidth, canvasHeight, randomizationValue);
            }

            // Draw circles
            foreach (var circle in circles)
            {
                double circleX = circle.x;
                double circleY = circle.y;
                double circleSize = circle.size;

                // Calculate fade factor if enabled
                double factor = 1.0;

                if (fadeEnabled)
                {
                    factor = CalculateFadeFactor(
                        circleX, circleY, canvasWidth, canvasHeight,
                        fadeOriginSelection,
                        intensity,
                        GetFadeAngle());
                }

                // Apply fade factor to size
                double finalSize = circleSize * factor;

                // Create the circle ellipse
                var ellipse = new System.Windows.Shapes.Ellipse
                {
                    Width = finalSize * 2,
                    Height = finalSize * 2,
                    Fill = CreatePreviewFillBrush(createCutouts),
                    Stroke = CreateStrokeBrush(createCutouts),
                    StrokeThickness = createCutouts ? 2 : 1
                };

                // Position the circle - adjust so it stays within canvas bounds
                double left = Math.Max(0, Math.Min(canvasWidth - finalSize * 2, circleX - finalSize));
                double top = Math.Max(0, Math.Min(canvasHeight - finalSize * 2, circleY - finalSize));

                Canvas.SetLeft(ellipse, left);
                Canvas.SetTop(ellipse, top);

                if (rotationDeg != 0)
                {
                    ellipse.RenderTransform = new WpfRotateTransform(rotationDeg);
                    ellipse.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                }

                // Add to canvas
                _patternPreview.Children.Add(ellipse);
            }
        }
        catch (Exception)
        {
            // Silently handle any rendering errors
        }
    }

    private void DrawTrianglePatternPreview()
    {
        // The triangle preview reads neither the randomize settings nor the rotation text, so
        // those options have no effect on it.
        if (_patternPreview == null) return;
        try
        {
            var fadeEnabled = _fadeToggle?.IsChecked ?? false;
            var createCutouts = _createHolesCheckbox?.IsChecked ?? false;
            var fadeOriginSelection = (_fadeOriginCb?.SelectedItem as WpfComboBoxItem)?.Content?.ToString() ?? bva.epy.nV();
            // Apply scale from slider
            var scale = ClassicPreviewScale();
            var intensity = _fadeIntensitySlider?.Value ?? 1.0;

            double canvasWidth = _patternPreview.Width;
            double canvasHeight = _patternPreview.Height;

            // The side length never drops below 8 px; at scale 1 it is 12 px, with a height of
            // about 10.39 px. Triangles are drawn at 85% of that, about 10.2 by 8.83 px.
            double triangleSize = Math.Max(8, 8 + scale * 4);
            double triangleHeight = triangleSize * (Math.Sqrt(3) / 2);
            double maximumTriangleWidth = triangleSize * 0.85;
            double maximumTriangleHeight = triangleHeight * 0.85;

            // The step is half a side, so upward and downward triangles alternate along a row and
            // share slanted edges, as in a tessellation.
            double horizontalStep = triangleSize * 0.5;
            double verticalStep = triangleHeight;

            // Splits the leftover space evenly on both sides; on a 200 px canvas with a 6 px step,
            // 200 % 6 = 2, so the grid starts 1 px in.
            double offsetX = (canvasWidth % horizontalStep) / 2.0;
            double offsetY = (canvasHeight % verticalStep) / 2.0;

            // Ceiling plus one row or column lets the grid run past the far edge, and Math.Max
            // keeps at least one even for a zero-sized canvas.
            int rowCount = Math.Max(1, (int)Math.Ceiling(canvasHeight / verticalStep) + 1);
            int columnCount = Math.Max(1, (int)Math.Ceiling(canvasWidth / horizontalStep) + 1);

            for (int row = 0; row < rowCount; row++)
            {
                for (int column = 0; column < columnCount; column++)
                {
                    double centerX = offsetX + column * horizontalStep;
                    double centerY = offsetY + row * verticalStep;
                    // Unlike the hexagon and circle previews, these tests allow centers up to one
                    // triangle beyond the canvas, so edge triangles may be cut off rather than
                    // pushed inward.
                    if (centerX < -triangleSize) continue;
                    if (centerX > canvasWidth + triangleSize) continue;
                    if (centerY < -triangleHeight) continue;
                    if (centerY > canvasHeight + triangleHeight) continue;

                    double fadeFactor = 1.0;
                    if (fadeEnabled)
                    {
                        fadeFactor = CalculateFadeFactor(
                            centerX, centerY, canvasWidth, canvasHeight,
                            fadeOriginSelection,
                            intensity,
                            GetFadeAngle());
                    }

                    double width = maximumTriangleWidth * fadeFactor;
                    double height = maximumTriangleHeight * fadeFactor;
                    // (row + column) being even picks an upward triangle, so orientation
                    // alternates along each row and flips from one row to the next.
                    bool candidateUp = (row + column) % 2 == 0;
                    AddPreviewUpDownTriangle(centerX, centerY, width, height, candidateUp, createCutouts);
                }
            }
        }
        catch (Exception)
        {
            // Silently handle any rendering errors in preview
        }
    }

    /// <summary>
    /// Builds the triangle in absolute canvas coordinates instead of using SetLeft and SetTop. For
    /// an upward triangle centered at (50, 50) with width 10 and height 8, the base runs from (45,
    /// 54) to (55, 54) and the apex is at (50, 46). The stroke comes from CreatePreviewStrokeBrush
    /// rather than the mode-dependent CreateStrokeBrush used for hexagons and circles.
    /// </summary>
    private void AddPreviewUpDownTriangle(double centerX, double centerY, double width, double height, bool pointUp, bool isVoidsMode)
    {
        var polygon = new Polygon
        {
            Stroke = CreatePreviewStrokeBrush(),
            StrokeThickness = isVoidsMode ? 2 : 1,
            Fill = CreatePreviewFillBrush(isVoidsMode)
        };

        if (pointUp)
        {
            polygon.Points = new PointCollection
            {
                new Point(centerX - width / 2.0, centerY + height / 2.0),
                new Point(centerX + width / 2.0, centerY + height / 2.0),
                new Point(centerX, centerY - height / 2.0)
            };
        }
        else
        {
            polygon.Points = new PointCollection
            {
                new Point(centerX - width / 2.0, centerY - height / 2.0),
                new Point(centerX + width / 2.0, centerY - height / 2.0),
                new Point(centerX, centerY + height / 2.0)
            };
        }

        _patternPreview.Children.Add(polygon);
    }

    /// <summary>
    /// Fill and stroke width are fixed and do not depend on the cutout mode.
    /// </summary>
    private void AddPreviewRect(double x, double y, double width, double height)
    {
        var rect = new WpfRectangle
        {
            Width = width,
            Height = height,
            Fill = new WpfSolidColorBrush(WpfColor.FromRgb(19, 38, 75)), // Gap color (darker blue)
            Stroke = CreatePreviewStrokeBrush(),
            StrokeThickness = 0.5
        };

        WpfCanvas.SetLeft(rect, x);
        WpfCanvas.SetTop(rect, y);
        _patternPreview.Children.Add(rect);
    }

    /// <summary>
    /// Draws a four-point strip across the size-by-size box. With flip set it runs from top-left to
    /// bottom-right, otherwise from bottom-left to top-right. bar insets both ends from the
    /// corners, and the 1.7 multiplier sets the strip's width. For x = y = 0, size 20, bar 2 and
    /// flip set, the points are (2, 3.4), (3.4, 2), (18, 16.6) and (16.6, 18), a band between the
    /// lines y − x = ±1.4.
    /// </summary>
    private void AddPreviewDiagonalBar(double x, double y, double size, double bar, bool flip)
    {
        var line = new WpfPolygon
        {
            Fill = new WpfSolidColorBrush(WpfColor.FromRgb(19, 38, 75)), // Gap color (darker blue)
            Stroke = CreatePreviewStrokeBrush(),
            StrokeThickness = 0.5
        };

        if (flip)
        {
            line.Points = new WpfPointCollection
            {
                new WpfPoint(x + bar, y + bar * 1.7),
                new WpfPoint(x + bar * 1.7, y + bar),
                new WpfPoint(x + size - bar, y + size - bar * 1.7),
                new WpfPoint(x + size - bar * 1.7, y + size - bar)
            };
        }
        else
        {
            line.Points = new WpfPointCollection
            {
                new WpfPoint(x + bar, y + size - bar * 1.7),
                new WpfPoint(x + bar * 1.7, y + size - bar),
                new WpfPoint(x + size - bar, y + bar * 1.7),
                new WpfPoint(x + size - bar * 1.7, y + bar)
            };
        }

        _patternPreview.Children.Add(line);
    }

    /// <summary>
    /// Fills half of the box inset by inset on every side with a right triangle. flip chooses the
    /// diagonal, top-left to bottom-right when set, matching AddPreviewDiagonalBar's flip, and
    /// first chooses which side of it is filled. With flip set, first puts the right angle at
    /// top-right and otherwise at bottom-left. Without flip, first puts it at top-left and
    /// otherwise at bottom-right. The fill always uses the non-cutout brush.
    /// </summary>
    private void AddPreviewTriangleOpening(double x, double y, double size, double inset, bool flip, bool first)
    {
        double left = x + inset;
        double right = x + size - inset;
        double top = y + inset;
        double bottom = y + size - inset;

        var triangle = new WpfPolygon
        {
            Fill = CreatePreviewFillBrush(false),
            Stroke = CreatePreviewStrokeBrush(),
            StrokeThickness = 1
        };

        if (flip)
        {
            triangle.Points = !first
                ? new WpfPointCollection
                {
                    new WpfPoint(left, top),
                    new WpfPoint(right, bottom),
                    new WpfPoint(left, bottom)
                }
                : new WpfPointCollection
                {
                    new WpfPoint(left, top),
                    new WpfPoint(right, top),
                    new WpfPoint(right, bottom)
                };
        }
        else
        {
            triangle.Points = !first
                ? new WpfPointCollection
                {
                    new WpfPoint(right, top),
                    new WpfPoint(right, bottom),
                    new WpfPoint(left, bottom)
                }
                : new WpfPointCollection
                {
                    new WpfPoint(left, top),
                    new WpfPoint(right, top),
                    new WpfPoint(left, bottom)
                };
        }

        _patternPreview.Children.Add(triangle);
    }
}
