/*
 * Rebuilds the window's option controls into a compact tabbed panel, and turns the loaded image
 * into Revit solids. A background analysis turns the original image into a mask for a given invert
 * flag and threshold. The mask is cached and reused until one of those inputs changes, and active
 * grid cells are cached by block counts and mode. Region outlines become extruded polygon solids,
 * which are swapped for arc-fitted solids when that succeeds. Cells become square or circular
 * extrusions. Tone and level sampling, and polling for Escape to cancel, support the block
 * creation loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using Slider = System.Windows.Controls.Slider;

namespace Tortabex
{
    public partial class ImageToBlocksWindow : Window
    {
        /// <summary>
        /// Moves the known controls out of content, clears whatever else remains, and builds a new
        /// StackPanel in row 1 of the grid. That panel holds the face status, an area card, a mode
        /// card, an icon tab strip with its host, and then the remaining controls. The new panel is
        /// stored in _controlPanel.
        /// </summary>
        private void ArrangeCompact(Grid grid, UIElement titlePanel, Border card, StackPanel content)
        {
            titlePanel.Visibility = Visibility.Collapsed;
            grid.Children.Remove(card);
            FrameworkElement faceStatusItem = Take(content, Holding(content, _faceSelectionStatusText));
            // The returned element is not kept, so none of the placements below uses it by name.
            Take(content, Notice("Tell Pixy which faces to create blocks on."));
            FrameworkElement gridOverlayItem = Take(content, Holding(content, _gridOverlay));
            FrameworkElement statsItem = Take(content, _statsText);
            FrameworkElement fitNoticeItem = Take(content, Notice("Tell Pixy how the image fits on the surface."));
            FrameworkElement scaleToFitItem = Take(content, Holding(content, _radioScaleToFit));
            FrameworkElement applyOrderNoticeItem = Take(content, Notice(PixyText.Get("area.applyOrder", "This must not move blocks on the surface.")));
            FrameworkElement placementItem = Take(content, _placementMethodCombo);
            FrameworkElement blockSizeItem = Take(content, Holding(content, _blockSizeSlider));
            FrameworkElement thresholdItem = Take(content, Holding(content, _thresholdSlider));
            FrameworkElement pixelThicknessItem = Take(content, Holding(content, _pixelThicknessSlider));
            FrameworkElement depthToggleItem = Take(content, _depthFromImageToggle);
            FrameworkElement colorToggleItem = Take(content, _colorToggle);
            FrameworkElement colorBodyItem = Take(content, _colorBody);
            FrameworkElement widthItem = Take(content, Holding(content, _widthSlider));
            FrameworkElement heightItem = Take(content, Holding(content, _heightSlider));
            FrameworkElement modeItem = Take(content, Holding(content, _modeComboBox));
            FrameworkElement livePreviewItem = Take(content, Holding(content, _livePreviewToggle));
            // Copies the remaining children into a list first, so that removing them does not
            // change the collection being iterated.
            List<UIElement> leftovers = Enumerable.ToList(Enumerable.OfType<UIElement>(content.Children));
            Grid planGrid;
            TextBlock header;
            // Each leftover must leave content before it is added to stackPanel below, because a
            // WPF element can have only one parent.
            foreach (UIElement leftover in leftovers)
            {
                content.Children.Remove(leftover);
            }
            StackPanel stackPanel = new StackPanel();
            Grid.SetRow(stackPanel, 1);
            grid.Children.Add(stackPanel);
            if (faceStatusItem != null)
            {
                faceStatusItem.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
                stackPanel.Children.Add(faceStatusItem);
            }
            // Two columns, one sized to content and one filling the rest. Only the header is
            // added, so it sits in column 0 by default.
            planGrid = new Grid();
            planGrid.Margin = new Thickness(0.0, 0.0, 0.0, 5.0);
            planGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            planGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            header = PixyStyles.CreateCardHeader(PixyText.Text("area.title", "Area"), 12.0);
            header.Margin = new Thickness(0.0);
            header.VerticalAlignment = VerticalAlignment.Center;
            planGrid.Children.Add(header);
            if (livePreviewItem != null)
            {
                livePreviewItem.HorizontalAlignment = HorizontalAlignment.Left;
                livePreviewItem.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
            }
            if (statsItem != null)
            {
                statsItem.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
            }
            Border areaCard = CardOf(Stack(planGrid, gridOverlayItem, livePreviewItem, statsItem), default(Thickness?));
            areaCard.Padding = new Thickness(8.0);
            stackPanel.Children.Add(areaCard);
            if (modeItem != null)
            {
                modeItem.Margin = new Thickness(0.0);
                stackPanel.Children.Add(CardOf(modeItem, default(Thickness?)));
            }
            // Gives these controls a 6-unit bottom gap inside their tab cards. Null entries are
            // skipped, as with every optional item here.
            FrameworkElement[] spacedItems = new FrameworkElement[6] { blockSizeItem, pixelThicknessItem, widthItem, heightItem, scaleToFitItem, placementItem };
            foreach (FrameworkElement spacedItem in spacedItems)
            {
                if (spacedItem != null)
                {
                    spacedItem.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
                }
            }
            if (depthToggleItem != null)
            {
                depthToggleItem.Margin = new Thickness(0.0, 2.0, 0.0, 0.0);
            }
            if (colorToggleItem != null)
            {
                colorToggleItem.Margin = new Thickness(0.0, 0.0, 0.0, 4.0);
            }
            if (colorBodyItem != null)
            {
                colorBodyItem.Margin = new Thickness(0.0);
            }
            // Four tabs are added. Layout and Color pass a callback that reads the depth toggle or
            // the color toggle, while Faces and Surface pass null. placementItem and
            // scaleToFitItem go into the Surface card.
            _imageTabs = new PixyIconTabs();
            _imageTabs.Add(PixyText.Text("faces.title", "Faces"), Faces(), CardOf(Stack(blockSizeItem, widthItem, heightItem, thresholdItem), new Thickness(0.0)), null, PixyText.Notice("faces.hint", "Block size and threshold decide how the image is split into blocks."));
            _imageTabs.Add(PixyText.Text("layout.title", "Layout"), Layout(), CardOf(Stack(pixelThicknessItem, depthToggleItem), new Thickness(0.0)), () => _depthFromImageToggle?.IsChecked == true, PixyText.Notice("layout.forcedBlocks", "Blocks are placed on flat sections first. Force Blocks also allows slightly curved sections."));
            _imageTabs.Add(PixyText.Text("color.title", "Color"), Color(), CardOf(Stack(colorToggleItem, colorBodyItem), new Thickness(0.0)), () => _colorToggle?.IsChecked == true, PixyText.Notice("color.hint", "Blocks take the closest color from the palette."));
            _imageTabs.Add(PixyText.Text("surface.title", "Surface"), Surface(), CardOf(Stack(fitNoticeItem, scaleToFitItem, applyOrderNoticeItem, placementItem), new Thickness(0.0)), null, PixyText.Notice("surface.hint", "Choose how the image is placed on the selected surface."));
            stackPanel.Children.Add(_imageTabs.Strip);
            _imageTabs.Host.Margin = new Thickness(0.0, 0.0, 0.0, 2.0);
            stackPanel.Children.Add(_imageTabs.Host);
            // Controls that were not picked out by name are appended after the tabs, in their
            // original order.
            foreach (UIElement leftover in leftovers)
            {
                stackPanel.Children.Add(leftover);
            }
            _controlPanel = stackPanel;
        }

        private string _previewNotes;

        internal string PreviewNotes
        {
            get
            {
                return _previewNotes;
            }
            private set
            {
                _previewNotes = value;
            }
        }

        /// <summary>
        /// Recomputes only when the mask reference or the (bx, by, mode) key differs from the last
        /// call, and otherwise returns the same cached list instance to every caller. The stride of
        /// PixelWidth * 4 treats the mask as four bytes per pixel, and the cutoff is fixed at 128
        /// without inversion.
        /// </summary>
        private List<(int X, int Y)> ActiveCells(BitmapSource mask, int bx, int by, BlockMode mode)
        {
            (int, int, BlockMode) cellKey = _cellKey;
            if (_cellMask != mask || cellKey.Item1 != bx || cellKey.Item2 != by || cellKey.Item3 != mode)
            {
                _cells = ImageToBlocksPixelAnalyzer.CollectActiveCells(ImageToBlocksVision.Pixels(mask), mask.PixelWidth, mask.PixelHeight, mask.PixelWidth * 4, bx, by, 128, invert: false, mode);
                _cellKey = (bx, by, mode);
                _cellMask = mask;
            }
            return _cells;
        }

        /// <summary>
        /// Returns the existing task when source is the same reference and invert and threshold
        /// match, whether that task is still running or already finished. Any other input cancels
        /// the previous run and starts a new thread-pool analysis.
        /// </summary>
        private Task<BitmapSource> Analysis(BitmapSource source, bool invert, int threshold)
        {
            if (_analysis != null)
            {
                (BitmapSource, bool, int) analysisInput = _analysisInput;
                if (analysisInput.Item1 == source && analysisInput.Item2 == invert && analysisInput.Item3 == threshold)
                {
                    return _analysis;
                }
            }
            // The previous task may still be running. Cancelling its token lets it stop, and
            // disposing the source prevents each new request from leaking one.
            _analysisCancellation?.Cancel();
            _analysisCancellation?.Dispose();
            _analysisCancellation = new CancellationTokenSource();
            CancellationToken token = _analysisCancellation.Token;
            // An unfrozen BitmapSource can only be read on the thread that created it, so the
            // worker gets a frozen instance.
            BitmapSource frozenSource = (source.IsFrozen ? source : ((BitmapSource)source.GetAsFrozen()));
            // The key stores the caller's source rather than the frozen copy, so the reference
            // check above matches on the next call with the same image.
            _analysisInput = (source, invert, threshold);
            return _analysis = Task.Run(() => ImageToBlocksPixelAnalyzer.Analyze(frozenSource, invert, threshold, 0.75, token), token);
        }

        /// <summary>
        /// Stores the mask together with the inputs that produced it. Clearing _bluePreview forces
        /// any preview built from an older mask to be rebuilt. If the same mask reference arrives
        /// again, nothing is updated.
        /// </summary>
        private void CacheMask(BitmapSource image, bool invert, int threshold, BitmapSource mask)
        {
            if (_processedCache != mask)
            {
                _processedCache = mask;
                _processedCacheSource = image;
                _processedCacheInvert = invert;
                _processedThreshold = threshold;
                _bluePreview = null;
            }
        }

        /// <summary>
        /// Works synchronously. When the cached mask is missing or was made from another image,
        /// invert flag or threshold, it blocks on the analysis task. Any failure or cancellation of
        /// that task is rethrown here.
        /// </summary>
        private BitmapSource Mask(bool invert, int threshold)
        {
            if (_processedCacheSource != _originalImage || _processedCacheInvert != invert || _processedThreshold != threshold || _processedCache == null)
            {
                CacheMask(_originalImage, invert, threshold, Analysis(_originalImage, invert, threshold).GetAwaiter().GetResult());
            }
            return _processedCache;
        }

        /// <summary>
        /// Keeps only the vertices where the direction changes, visiting the ring cyclically with
        /// modulo. A vertex is dropped when the cross product of its incoming and outgoing edges is
        /// zero. For example, (0,0)-&gt;(1,0)-&gt;(2,0) gives 1*0 == 0*1, so (1,0) is dropped.
        /// (1,0)-&gt;(2,0)-&gt;(2,1) gives 1*1 != 0*0, so (2,0) is kept. An empty ring, fewer than
        /// three corners, or any repeated corner throws.
        /// </summary>
        private static List<ImageToBlocksVision.Pt> Corners(List<ImageToBlocksVision.Pt> raw)
        {
            List<ImageToBlocksVision.Pt> corners = new List<ImageToBlocksVision.Pt>();
            for (int i = 0; i < raw.Count; i++)
            {
                ImageToBlocksVision.Pt previous = raw[(i + raw.Count - 1) % raw.Count];
                ImageToBlocksVision.Pt current = raw[i];
                ImageToBlocksVision.Pt next = raw[(i + 1) % raw.Count];
                if ((current.X - previous.X) * (next.Y - current.Y) != (current.Y - previous.Y) * (next.X - current.X))
                {
                    corners.Add(current);
                }
            }
            if (corners.Count < 3 || corners.Select((ImageToBlocksVision.Pt p) => (p.X, p.Y)).Distinct().Count() != corners.Count)
            {
                throw new System.InvalidOperationException(PixyText.Get("image.tooDetailed", "The selected surface region is too detailed to create reliable blocks."));
            }
            return corners;
        }

        /// <summary>
        /// Joins each point to the next and wraps the last back to the first, so the loop is
        /// closed. Revit rejects a zero-length line, which distinct corners avoid.
        /// </summary>
        private static CurveLoop Polygon(IList<XYZ> points)
        {
            CurveLoop curveLoop = new CurveLoop();
            for (int i = 0; i < points.Count; i++)
            {
                curveLoop.Append(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
            }
            return curveLoop;
        }

        /// <summary>
        /// Maps each contour segment from pixel space into model space. Arcs are built from their
        /// two ends plus the mapped mid point. Append throws when a curve does not start where the
        /// previous one ended. A loop that is still open, or that has fewer than two curves, is
        /// rejected.
        /// </summary>
        private static CurveLoop Fitted(IEnumerable<ImageToBlocksVision.ContourSegment> segments, Func<ImageToBlocksVision.Pt, XYZ> map)
        {
            CurveLoop curveLoop = new CurveLoop();
            foreach (ImageToBlocksVision.ContourSegment segment in segments)
            {
                XYZ p = map(segment.Start);
                XYZ q = map(segment.End);
                Curve segmentCurve;
                if (segment.Kind != ImageToBlocksVision.SegKind.Arc)
                {
                    segmentCurve = Line.CreateBound(p, q);
                }
                else
                {
                    segmentCurve = Arc.Create(p, q, map(segment.Mid));
                }
                curveLoop.Append(segmentCurve);
            }
            if (curveLoop.IsOpen() || curveLoop.NumberOfCurves() < 2)
            {
                throw new System.InvalidOperationException(PixyText.Get("image.outline", "The selected surface outline could not be converted into valid geometry."));
            }
            return curveLoop;
        }

        /// <summary>
        /// The material goes into the solid options, with no graphics style.
        /// </summary>
        private static Solid Extrude(IList<CurveLoop> loops, XYZ normal, double depth, ElementId material)
        {
            return GeometryCreationUtilities.CreateExtrusionGeometry(loops, normal, depth, new SolidOptions(material, ElementId.InvalidElementId));
        }

        /// <summary>
        /// Keeps planar faces whose normal is within about 8 degrees of the given direction, since
        /// a dot product above 0.99 is required. The result is evaluated lazily.
        /// </summary>
        private static IEnumerable<PlanarFace> Bases(Solid solid, XYZ normal)
        {
            return Enumerable.Where(Enumerable.OfType<PlanarFace>(solid.Faces), face => face.FaceNormal.DotProduct(normal) > .99);
        }

        /// <summary>
        /// Always builds a polygon solid from the corner rings. When any loop contains an arc, it
        /// also tries an arc-fitted solid. The fitted solid is returned only if subtracting the
        /// polygon solid from it leaves nothing, meaning no faces or a volume near zero. Otherwise,
        /// or after a geometry error, the polygon solid is returned.
        /// </summary>
        private Solid RegionSolid(ImageToBlocksVision.Region region, ImageBlockSurface surface, int w, int h, double depth, ElementId material)
        {
            Solid Build(IList<CurveLoop> loops, double offset)
            {
                return Extrude(loops, surface.Normal, depth + offset, material);
            }
            // Outer ring first, then holes. Corners runs outside the try block, so a too-detailed
            // ring throws to the caller.
            List<List<ImageToBlocksVision.Pt>> rings = Enumerable.ToList(Enumerable.Select(Enumerable.Prepend(region.InnerPoints, region.OuterPoints), Corners));
            // The area of one pixel on the surface: the cross product of one-pixel steps along u
            // and v, projected onto the normal.
            double unit = System.Math.Abs((surface.Point(1.0 / w, 0.0) - surface.Point(0.0, 0.0)).CrossProduct(surface.Point(0.0, 1.0 / h) - surface.Point(0.0, 0.0)).DotProduct(surface.Normal));
            // Extrudes to depth plus a tiny margin that grows with pixel count, and never drops
            // below 1e-10.
            Solid solid = Build(Enumerable.ToList(Enumerable.Select(rings, (List<ImageToBlocksVision.Pt> ring) => Polygon(ring.Select((ImageToBlocksVision.Pt p) => surface.Point(p.X / w, p.Y / h)).ToList()))), System.Math.Max(1e-10, region.PixelCount * unit * 1E-07));
            if (Enumerable.Any(Enumerable.Prepend(region.Holes, region.Outer), (List<ImageToBlocksVision.ContourSegment> loop) => Enumerable.Any(loop, (ImageToBlocksVision.ContourSegment s) => s.Kind == ImageToBlocksVision.SegKind.Arc)))
            {
                try
                {
                    // The fitted margin is min(PixelCount * 0.015, 1) * unit. For example, 40
                    // pixels gives 0.6 * unit, and 100 or more pixels gives 1 * unit.
                    Solid fittedSolid = Build(Enumerable.ToList(Enumerable.Select(Enumerable.Prepend(region.Holes, region.Outer), (List<ImageToBlocksVision.ContourSegment> loop) => Fitted(loop, (ImageToBlocksVision.Pt p) => surface.Point(p.X / w, p.Y / h)))), System.Math.Min(region.PixelCount * 0.015, 1.0) * unit);
                    using Solid difference = BooleanOperationsUtils.ExecuteBooleanOperation(fittedSolid, solid, BooleanOperationsType.Difference);
                    if (difference.Faces.Size == 0 || System.Math.Abs(difference.Volume) <= 1E-12)
                    {
                        return fittedSolid;
                    }
                }
                catch (Exception ex) when (GeometryError(ex))
                {
                    Trace.TraceInformation("Image Pixels fitted geometry fallback: " + ex.Message);
                }
            }
            return solid;
        }

        /// <summary>
        /// Maps cell (x, y) of a bx by by grid to surface parameters. For example, x = 3 with bx =
        /// 10 spans u from 0.3 to 0.4. The shape depends on GenMode, not on a parameter.
        /// </summary>
        private Solid CellSolid(ImageBlockSurface s, int x, int y, int bx, int by, double depth, ElementId material)
        {
            XYZ corner00 = s.Point((double)x / (double)bx, (double)y / (double)by);
            XYZ corner10 = s.Point((double)(x + 1) / (double)bx, (double)y / (double)by);
            XYZ corner11 = s.Point((double)(x + 1) / (double)bx, (double)(y + 1) / (double)by);
            XYZ corner01 = s.Point((double)x / (double)bx, (double)(y + 1) / (double)by);
            CurveLoop loop;
            if (GenMode == BlockMode.Circles)
            {
                // A circle centred on the cell's diagonal midpoint, with a radius of half the
                // shorter side, fits inside the cell.
                XYZ center = (corner00 + corner11) / 2.0;
                double radius = System.Math.Min(corner00.DistanceTo(corner10), corner00.DistanceTo(corner01)) / 2.0;
                XYZ halfAlongX = (corner10 - corner00).Normalize() * radius;
                XYZ halfAlongY = (corner01 - corner00).Normalize() * radius;
                loop = new CurveLoop();
                // Two half circles, one through +Y and one through -Y. Each starts where the other
                // ends, so together they close the loop.
                loop.Append(Arc.Create(center + halfAlongX, center - halfAlongX, center + halfAlongY));
                loop.Append(Arc.Create(center - halfAlongX, center + halfAlongX, center - halfAlongY));
            }
            else
            {
                loop = Polygon(new XYZ[4] { corner00, corner10, corner11, corner01 });
            }
            return Extrude(new CurveLoop[1] { loop }, s.Normal, depth, material);
        }

        /// <summary>
        /// Decides which exceptions the fitted-geometry fallback absorbs. Revit regeneration
        /// failures and Revit cancellations are excluded, and the System cancellation thrown by
        /// CheckCancel is not matched either, so all of these propagate.
        /// </summary>
        private static bool GeometryError(Exception ex)
        {
            return (ex is System.ArgumentException || ex is System.InvalidOperationException || ex is Autodesk.Revit.Exceptions.ApplicationException) && !(ex is Autodesk.Revit.Exceptions.RegenerationFailedException) && !(ex is Autodesk.Revit.Exceptions.OperationCanceledException);
        }

        /// <summary>
        /// Reads the original image's pixels once per image reference. Without a color map, the
        /// sampler gets a palette size of 0 and no closest-color function. The tone is normalized
        /// through the depth map, or becomes 0 when there is none.
        /// </summary>
        private (double Tone, int Level) Sample(ImageToBlocksVision.Region region, int width)
        {
            if (_sampledImage != _originalImage)
            {
                _samplePixels = ImageToBlocksVision.Pixels(_originalImage);
                _sampledImage = _originalImage;
            }
            (double, int) tuple = ImageToBlocksVision.Sample(region, _samplePixels, width, GenColorMap?.Palette.Count ?? 0, (GenColorMap == null) ? ((System.Func<byte, byte, byte, int>)null) : new System.Func<byte, byte, byte, int>(GenColorMap.Closest));
            return (GenDepthMap?.NormalizeTone(tuple.Item1) ?? 0.0, tuple.Item2);
        }

        /// <summary>
        /// Polls the Win32 key state for virtual-key 27, which is Escape. The high bit means the
        /// key is down at the moment of the call, so a key press that has already ended is not
        /// seen.
        /// </summary>
        private static void CheckCancel()
        {
            if ((GetAsyncKeyState(27) & 0x8000) != 0)
            {
                throw new OperationCanceledException(PixyText.Get("image.cancel", "Image import was cancelled."));
            }
        }
    }
}
