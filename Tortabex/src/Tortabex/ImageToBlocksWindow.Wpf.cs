/*
 * Builds and drives part of a WPF window that turns an image into a grid of blocks, with optional
 * placement on a Revit face. The thickness row and the placement combo feed control state, and a
 * Revit face pick sets the face fields and switches the select button between picking a face and
 * loading an image. UpdateGridOverlay masks the loaded image off the UI thread and then calls
 * DrawGridOverlay, which fits a cell grid over the letterboxed preview and marks active cells.
 * CaptureGenerationInputs copies control values, converted from metres to feet, into the Gen*
 * properties. Generation either goes to the RequestGenerate callback or closes the dialog with a
 * true result.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DB = Autodesk.Revit.DB;
using Microsoft.Win32;
using Grid = System.Windows.Controls.Grid;
using Line = System.Windows.Shapes.Line;
using Ellipse = System.Windows.Shapes.Ellipse;
using Color = System.Windows.Media.Color;

namespace Tortabex
{
    public partial class ImageToBlocksWindow
    {
        /// <summary>
        /// Adds one four-column row: a 108-wide label, a star-width slider, a 50-wide value readout
        /// and an auto-width randomize toggle. The slider and checkbox are kept in fields because
        /// UpdatePlacementControls enables or disables them and CaptureGenerationInputs reads them.
        /// </summary>
        void AddThicknessSliderWithRandomize(StackPanel parent)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock
            {
                Text = PixyStrings.Ot(), FontSize = 12,
                Foreground = PixyStyles.TextPrimaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            grid.Children.Add(label);

            // Snapping to 0.01 steps keeps values at whole centimetres from 0.01 to 0.5 metres.
            var slider = new Slider
            {
                Minimum = 0.01, Maximum = 0.5, Value = 0.1,
                TickFrequency = 0.01, IsSnapToTickEnabled = true,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            _pixelThicknessSlider = slider;
            PixyStyles.StyleSlider(_pixelThicknessSlider, false);
            Grid.SetColumn(_pixelThicknessSlider, 1);
            grid.Children.Add(_pixelThicknessSlider);

            var valueText = new TextBlock
            {
                FontSize = 12, Foreground = PixyStyles.TextSecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(valueText, 2);
            grid.Children.Add(valueText);

            var randomizeCheck = new CheckBox
            {
                Content = PixyStrings.aEc(), FontSize = 11,
                Foreground = PixyStyles.TextPrimaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            _randomizeThicknessCheckBox = randomizeCheck;
            PixyStyles.StyleToggleSwitch(_randomizeThicknessCheckBox);
            Grid.SetColumn(_randomizeThicknessCheckBox, 3);
            grid.Children.Add(_randomizeThicknessCheckBox);

            // Slider value is in metres and the label shows it in inches with one decimal, so the
            // default 0.1 reads as 3.9″.
            void UpdateValueText() => valueText.Text = $"{(slider.Value / 0.0254):F1}″";
            // Called once here so the readout is filled before the first ValueChanged event fires.
            UpdateValueText();
            slider.ValueChanged += (s, e) => UpdateValueText();

            parent.Children.Add(grid);
        }

        /// <summary>
        /// Rebuilds the placement list from the allowed family symbols in the current document.
        /// Item 0 always carries InvalidElementId and means no family; each later item carries a
        /// symbol Id in its Tag, which CaptureGenerationInputs reads.
        /// </summary>
        void RefreshPlacementCombo()
        {
            try
            {
                // Returns quietly if the combo has not been built yet or there is no document.
                if (_placementMethodCombo == null || _doc == null) return;
                // The previous index is saved before Clear so the selection can be restored by
                // position.
                int previousIdx = _placementMethodCombo.SelectedIndex;
                _placementMethodCombo.Items.Clear();
                _placementMethodCombo.Items.Add(new ComboBoxItem { Content = PixyStrings.aED(), Tag = ElementId.InvalidElementId });
                foreach (var symbol in ImageToBlocksFamilyCollector.GetAllowedFamilySymbols(_doc))
                {
                    var categoryName = symbol.Category?.Name ?? PixyStrings.hX();
                    _placementMethodCombo.Items.Add(new ComboBoxItem
                    {
                        Content = $"{PixyStrings.RQ()}{categoryName}{PixyStrings.aEd()}{symbol.Family.Name}{PixyStrings.aEE()}{symbol.Name}",
                        Tag     = symbol.Id
                    });
                }
                // The old index is restored only if it is still in range after the rebuild,
                // otherwise the selection falls back to item 0. For example, index 3 with only 2
                // symbols left (3 items) becomes 0.
                _placementMethodCombo.SelectedIndex = previousIdx >= 0 && previousIdx < _placementMethodCombo.Items.Count ? previousIdx : 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// A family can be chosen only after a face is picked. Once a family is chosen, the
        /// thickness, randomize and depth-from-image controls are disabled, which matches
        /// CaptureGenerationInputs dropping the depth map in that case.
        /// </summary>
        void UpdatePlacementControls()
        {
            bool hasFace = _selectedFaceReference != null;
            _placementMethodCombo.IsEnabled = hasFace;
            bool usingFamily = hasFace && _placementMethodCombo.SelectedIndex > 0;
            _pixelThicknessSlider.IsEnabled = !usingFamily;
            _randomizeThicknessCheckBox.IsEnabled = !usingFamily;
            _depthFromImageToggle.IsEnabled = !usingFamily;
            _placementMethodCombo.ToolTip = hasFace
                ? PixyStrings.aEF()
                : PixyStrings.aEe();
        }

        /// <summary>
        /// Order matters: the preview refresh is requested first, then button layout and text
        /// change, and then UpdatePlacementControls re-reads the face state.
        /// </summary>
        void SetFaceMappingButtonsHaveSelection(bool hasFace)
        {
            RequestPreviewRefresh();
            SetFaceMappingButtonsHaveSelectionCore(hasFace);
            UpdatePlacementControls();
        }

        /// <summary>
        /// Null checks let this run before the face buttons exist.
        /// </summary>
        void SetFaceMappingButtonsHaveSelectionCore(bool hasFace)
        {
            if (_changeFaceButton != null)
                _changeFaceButton.Visibility = hasFace ? Visibility.Visible : Visibility.Collapsed;
            if (_selectFaceButton != null)
            {
                // The text set here is the same value SelectPlanarFace_Click compares against to
                // decide whether a click loads an image or picks a face.
                _selectFaceButton.Content = hasFace ? PixyStrings.aEf() : PixyStrings.nc();
                if (hasFace)
                {
                    // Shrink back to normal width when face is selected
                    Grid.SetColumnSpan(_selectFaceButton, 1);
                    Grid.SetColumn(_selectFaceButton, 0);
                }
                else
                {
                    // With no face picked, the select button spans all three columns and the
                    // change button is collapsed.
                    Grid.SetColumn(_selectFaceButton, 0);
                    Grid.SetColumnSpan(_selectFaceButton, 3); // Span all columns
                }
            }
        }

        /// <summary>
        /// A host-supplied RequestPickFace callback takes priority; otherwise the pick runs inline
        /// and the window hides and reshows itself.
        /// </summary>
        void PickPlanarFaceInteractive()
        {
            if (RequestPickFace != null) RequestPickFace();
            else PickPlanarFace(reshowSelf: true);
        }

        /// <summary>
        /// Lets the user pick a face in Revit. Planar, cylindrical and ruled faces are accepted. On
        /// success it stores the reference, its stable string form and, for planar faces only, a UV
        /// basis, then updates the buttons. Cancelling the pick is silently ignored, and any other
        /// error is shown as a warning.
        /// </summary>
        void PickPlanarFace(bool reshowSelf)
        {
            bool reshowedInline = false;
            try
            {
                if (reshowSelf)
                {
                    // The window is hidden during PickObject so the user can click in the Revit
                    // view, and the flag records that it must be shown again.
                    Hide();
                    reshowedInline = true;
                }

                Reference pickedRef = _uidoc.Selection.PickObject(ObjectType.Face, PixyStrings.aEG());
                Element selectedElement = _doc.GetElement(pickedRef.ElementId);
                if (selectedElement == null)
                    throw new InvalidOperationException(PixyStrings.aEg());

                // A reference that does not resolve to a Face, or resolves to another face type,
                // is rejected through the same warning path as a missing element.
                if (!(selectedElement.GetGeometryObjectFromReference(pickedRef) is Face selectedFace) ||
                    !(selectedFace is PlanarFace || selectedFace is CylindricalFace || selectedFace is RuledFace))
                    throw new InvalidOperationException(PixyStrings.aEH());

                _faceStable = pickedRef.ConvertToStableRepresentation(_doc);
                _selectedFaceReference = pickedRef;
                // Cylindrical and ruled faces get a null basis, so GenFaceBasis is null for them.
                _faceUvBasis = selectedFace is PlanarFace pf ? FaceUvBasis.FromPlanarFace(pf) : null;
                if (_faceSelectionStatusText != null)
                    _faceSelectionStatusText.Text = PixyStrings.aEh() + selectedElement.Id.Value;

                SetFaceMappingButtonsHaveSelection(true);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception exc)
            {
                ModernMessageBox.Show(exc.Message, PixyStrings.aEI(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The finally block reopens the window modally after success, cancellation or
                // error, but only when this call hid it.
                if (reshowedInline) ShowDialog();
            }
        }

        /// <summary>
        /// One button serves two roles: once a face is selected its text equals the compared string
        /// and a click loads an image; otherwise a click starts a face pick.
        /// </summary>
        void SelectPlanarFace_Click(object sender, RoutedEventArgs e)
        {
            if ((_selectFaceButton?.Content?.ToString() ?? string.Empty) == PixyStrings.aEf())
            {
                OpenFileDialog ofd = new OpenFileDialog
                {
                    Title = PixyStrings.adI(),
                    Filter = PixyStrings.adi()
                };

                if (ofd.ShowDialog() != true)
                {
                    return;
                }

                try
                {
                    // The image is converted to frozen Bgra32 before anything stores it, so
                    // UpdateGridOverlay can read it from a background task.
                    var img = EnsureBgra32(ImageToBlocksApplication.LoadImage(ofd.FileName, out string resolution));
                    if (img == null)
                    {
                        ModernMessageBox.Show(PixyStrings.aEi(), PixyStrings.Tw(), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Original and processed images are both set to the new bitmap.
                    // UpdateGridOverlay then replaces the processed image with the masked result.
                    _originalImage = img;
                    _processedImage = img;
                    _loadedImagePath = ofd.FileName;
                    Resolution = resolution;
                    if (_imageDisplay != null)
                    {
                        _imageDisplay.Source = img;
                    }
                    UpdateGridOverlay();
                }
                catch (Exception ex)
                {
                    ModernMessageBox.Show(ex.Message, PixyStrings.aEJ(), MessageBoxButton.OK, MessageBoxImage.Error);
                }

                return;
            }

            // Otherwise pick planar face
            PickPlanarFaceInteractive();
        }

        void ChangeFace_Click(object sender, RoutedEventArgs e)
        {
            PickPlanarFaceInteractive();
        }

        /// <summary>
        /// Snapshots every control into the Gen* properties for generation or preview. Sliders hold
        /// metres, and dividing by 0.3048 gives feet; for example, 0.1 m becomes about 0.328 ft.
        /// </summary>
        void CaptureGenerationInputs()
        {
            GenBlockSize = _blockSizeSlider.Value / 0.3048;
            GenPixelThickness = _pixelThicknessSlider.Value / 0.3048;
            GenRandomizeThickness = _randomizeThicknessCheckBox?.IsChecked ?? false;
            GenOutputWidth = _widthSlider.Value / 0.3048;
            GenOutputHeight = _heightSlider.Value / 0.3048;
            GenThreshold = ThresholdValue;
            GenInvertColors = _invertColorsCheckBox.IsChecked == true;
            // A picked face plus a chosen family (index above 0) gives no depth map, matching the
            // depth toggle being disabled in that state.
            GenDepthMap = (_selectedFaceReference != null && _placementMethodCombo.SelectedIndex > 0)
                ? null
                : CaptureDepthMap();
            GenColorMap = CaptureColorMap();
            // The mode is a direct cast of the combo index, so the combo items must stay in
            // BlockMode declaration order.
            GenMode = (BlockMode)_modeComboBox.SelectedIndex;
            GenMaterialId = _selectedMaterialId ?? ElementId.InvalidElementId;

            // Placement fields are reset first so a run without a face never keeps a family or
            // face from an earlier capture. GenFaceBasis and GenMappingMode are not reset and keep
            // their last values when no face is selected.
            GenPlacementIdx = 0;
            GenFamilySymId = ElementId.InvalidElementId;
            GenFaceRef = null;
            GenUseFace = _selectedFaceReference != null;
            if (GenUseFace)
            {
                var placementItem = _placementMethodCombo?.SelectedItem as ComboBoxItem;
                // GenPlacementIdx becomes 1 only when the selected item's Tag is a real symbol Id;
                // the placeholder item leaves it at 0.
                if (placementItem != null && placementItem.Tag is ElementId symId && symId != ElementId.InvalidElementId)
                {
                    GenFamilySymId = symId;
                    GenPlacementIdx = 1;
                }
                GenFaceRef = _selectedFaceReference;
                GenFaceBasis = _faceUvBasis;
                GenMappingMode = _radioStretchToFace.IsChecked == true
                    ? ImageToBlocksMappingMode.Stretch
                    : ImageToBlocksMappingMode.ScaleToFit;
            }
        }

        public void CapturePreviewInputs()
        {
            CaptureGenerationInputs();
        }

        /// <summary>
        /// Window state is saved before either path. The host callback, when set, takes over
        /// generation. Otherwise the inputs are captured and the dialog closes with a true result,
        /// which WPF only allows when the window was opened with ShowDialog.
        /// </summary>
        void CreateBlocksButton_Click(object sender, RoutedEventArgs e)
        {
            LastSessionState = CaptureWindowState();
            if (RequestGenerate != null)
            {
                RequestGenerate();
            }
            else
            {
                CaptureGenerationInputs();
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Returns null for null input, and otherwise a frozen Bgra32 bitmap. Freezing is what lets
        /// the result be read off the UI thread.
        /// </summary>
        static BitmapSource EnsureBgra32(BitmapSource source)
        {
            if (source == null)
                return null;
            if (source.Format == PixelFormats.Bgra32)
            {
                source.Freeze();
                return source;
            }
            FormatConvertedBitmap converted = new FormatConvertedBitmap();
            converted.BeginInit();
            converted.Source = source;
            converted.DestinationFormat = PixelFormats.Bgra32;
            converted.EndInit();
            converted.Freeze();
            return converted;
        }

        /// <summary>
        /// Turns a mask into a two-colour preview. Pixels whose three colour bytes are all 0 become
        /// opaque primary blue, and every other pixel becomes opaque white; the input alpha is
        /// ignored. On any failure it returns the Bgra32 input unchanged.
        /// </summary>
        static BitmapSource ToPixyBlueWhitePreview(BitmapSource bw)
        {
            if (bw == null)
                return null;
            try
            {
                if (bw.Format != PixelFormats.Bgra32)
                {
                    FormatConvertedBitmap c = new FormatConvertedBitmap();
                    c.BeginInit();
                    c.Source = bw;
                    c.DestinationFormat = PixelFormats.Bgra32;
                    c.EndInit();
                    c.Freeze();
                    bw = c;
                }

                int w = bw.PixelWidth;
                int h = bw.PixelHeight;
                // Bgra32 uses 4 bytes per pixel, so a 10-pixel-wide image has a stride of 40 and
                // the buffer is height × 40 bytes.
                int stride = w * 4;
                byte[] buf = new byte[h * stride];
                bw.CopyPixels(buf, stride, 0);
                // The local names are crossed, but the writes below still put the brush's blue,
                // green and red components into the B, G and R bytes of each BGRA pixel.
                byte blueB = PixyStyles.PrimaryBlue.R;
                byte blueG = PixyStyles.PrimaryBlue.G;
                byte blueR = PixyStyles.PrimaryBlue.B;
                for (int i = 0; i < buf.Length; i += 4)
                {
                    if (buf[i] == 0 && buf[i + 1] == 0 && buf[i + 2] == 0)
                    {
                        buf[i] = blueR;
                        buf[i + 1] = blueG;
                        buf[i + 2] = blueB;
                        buf[i + 3] = 255;
                    }
                    else
                    {
                        buf[i] = buf[i + 1] = buf[i + 2] = 255;
                        buf[i + 3] = 255;
                    }
                }

                var outImg = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, buf, stride);
                outImg.Freeze();
                return outImg;
            }
            catch
            {
                return bw;
            }
        }

        /// <summary>
        /// Snapshots the invert and threshold settings on the UI thread, runs Mask and
        /// BuildRedMaskReferenceSmall on a worker thread, then updates the display and redraws the
        /// grid on the UI thread. As an async void method, its caller cannot await it.
        /// </summary>
        async void UpdateGridOverlay() 
        {
            if (_originalImage == null) return;

            // Controls are read here because WPF controls cannot be accessed from inside Task.Run.
            bool invert = _invertColorsCheckBox?.IsChecked == true;
            int th = ThresholdValue;
            
            await System.Threading.Tasks.Task.Run(() => {
                _processedImage = Mask(invert, th);
                if (_processedImage != null) {
                    _previewMaskSmall = BuildRedMaskReferenceSmall(_processedImage);
                }
            });

            this.Dispatcher.Invoke(() => {
                // The blue preview is built only while the field is null and is reused otherwise.
                if (_bluePreview == null && _processedImage != null)
                    _bluePreview = ToPixyBlueWhitePreview(_processedImage);
                if (_processedImage != null)
                {
                    var display = _bluePreview;
                    _imageDisplay.Source = display;
                    if (_previewHoverImage != null)
                        _previewHoverImage.Source = display;
                }
                DrawGridOverlay();
            });
        }

        /// <summary>
        /// Clears the canvas and recomputes the mask, then fits the image into the parent grid with
        /// letterboxing. It lays a grid of totalWidth/blockSize by totalHeight/blockSize cells over
        /// the image area only, then draws circles or filled cells plus grid lines and writes the
        /// stats text.
        /// </summary>
        void DrawGridOverlay()
        {
            _gridOverlay.Children.Clear();
            if (_originalImage == null) return;

            bool invert = _invertColorsCheckBox?.IsChecked == true;
            _processedImage = Mask(invert, ThresholdValue);
            if (_bluePreview == null)
                _bluePreview = ToPixyBlueWhitePreview(_processedImage);

            if (_processedImage != null)
            {
                var display = _bluePreview;
                _imageDisplay.Source = display;
                if (_previewHoverImage != null)
                    _previewHoverImage.Source = display;
            }

            double blockSize = _blockSizeSlider.Value;
            double totalWidth = _widthSlider.Value;
            double totalHeight = _heightSlider.Value;
            // Truncating gives whole cells only; for example, a 3.0 m width with 0.25 m blocks
            // gives 12 columns, and 3.1 m still gives 12.
            int gridCellsX = (int)(totalWidth / blockSize);
            int gridCellsY = (int)(totalHeight / blockSize);

            double canvasWidth = _imageDisplay.ActualWidth;
            double canvasHeight = _imageDisplay.ActualHeight;
            var gridParent = _imageDisplay.Parent as Grid;
            // The parent grid's size is used as the viewport when present, and the image control's
            // own size otherwise.
            double viewportWidth = gridParent?.ActualWidth ?? canvasWidth;
            double viewportHeight = gridParent?.ActualHeight ?? canvasHeight;

            // Without a mask, or with less than one cell on either axis, only a preview refresh is
            // requested and the canvas stays empty.
            if (_processedImage == null || gridCellsX < 1 || gridCellsY < 1)
            {
                RequestPreviewRefresh();
                return;
            }

            double imageAspect = (double)_processedImage.PixelWidth / _processedImage.PixelHeight;
            double viewportAspect = viewportWidth / viewportHeight;

            double imageDisplayWidth, imageDisplayHeight, offsetX, offsetY;

            // Uniform fit: a 200×100 image (aspect 2) in a 400×400 viewport (aspect 1) takes the
            // full 400 width and 200 height, with offsetY = (400 − 200) / 2 = 100.
            if (imageAspect > viewportAspect)
            {
                imageDisplayWidth = viewportWidth;
                imageDisplayHeight = viewportWidth / imageAspect;
                offsetX = 0;
                offsetY = (viewportHeight - imageDisplayHeight) / 2;
            }
            else
            {
                imageDisplayHeight = viewportHeight;
                imageDisplayWidth = viewportHeight * imageAspect;
                offsetX = (viewportWidth - imageDisplayWidth) / 2;
                offsetY = 0;
            }

            // This also returns before layout has run, when the actual sizes are still 0.
            if (imageDisplayWidth <= 0 || imageDisplayHeight <= 0) return;

            double cellWidth = imageDisplayWidth / gridCellsX;
            double cellHeight = imageDisplayHeight / gridCellsY;

            BlockMode mode = (BlockMode)(_modeComboBox?.SelectedIndex ?? (int)BlockMode.Average);
            RequestPreviewRefresh();

            // Exact mode, or more than 2500 cells (50×50 is allowed, 51×50 is not), gets only a
            // stats message and no shapes. The long cast keeps the product from overflowing int.
            if (mode == BlockMode.Exact || gridCellsX < 1 || gridCellsY < 1 || (long)gridCellsX * gridCellsY > 2500)
            {
                _statsText.Text = mode == BlockMode.Exact
                    ? Resolution + PixyStrings.aEk()
                    : PixyStrings.aEj() + gridCellsX + PixyStrings.jF() + gridCellsY + PixyStrings.aEK();
                return;
            }
            var activeCells = ActiveCells(_processedImage, gridCellsX, gridCellsY, mode);

            // The list of active cells is turned into an [x, y] lookup table so each cell test in
            // the drawing loops is a direct index.
            var activeSet = new bool[gridCellsX, gridCellsY];
            foreach (var (cx, cy) in activeCells)
                activeSet[cx, cy] = true;
            int activeCount = activeCells.Count;

            // One frozen, semi-transparent primary-blue brush (alpha 100 of 255) is shared by
            // every filled shape.
            var grayBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(100, PixyStyles.PrimaryBlue.R, PixyStyles.PrimaryBlue.G, PixyStyles.PrimaryBlue.B));
            grayBrush.Freeze();

            // Circles mode draws an outline for every cell and fills only the active ones. The
            // diameter is the smaller cell side, so circles stay round in cells that are not
            // square.
            if (mode == BlockMode.Circles)
            {
                for (int y = 0; y < gridCellsY; y++)
                {
                    for (int x = 0; x < gridCellsX; x++)
                    {
                        double centerX = offsetX + (x + 0.5) * cellWidth;
                        double centerY = offsetY + (y + 0.5) * cellHeight;
                        double radius = Math.Min(cellWidth, cellHeight) / 2;

                        bool isActive = activeSet != null && x < activeSet.GetLength(0) && y < activeSet.GetLength(1) && activeSet[x, y];

                        Ellipse circle = new Ellipse
                        {
                            Width = radius * 2,
                            Height = radius * 2,
                            Stroke = PixyStyles.GetGridOverlayBrush(0.4),
                            StrokeThickness = 1.5,
                            Fill = isActive ? grayBrush : null
                        };

                        Canvas.SetLeft(circle, centerX - radius);
                        Canvas.SetTop(circle, centerY - radius);
                        _gridOverlay.Children.Add(circle);
                    }
                }
            }
            else
            {
                // Other modes draw filled rectangles only for active cells, then draw lines over
                // them.
                for (int y = 0; y < gridCellsY; y++)
                {
                    for (int x = 0; x < gridCellsX; x++)
                    {
                        if (activeSet != null && x < activeSet.GetLength(0) && y < activeSet.GetLength(1) && activeSet[x, y])
                        {
                            Rectangle fillRect = new Rectangle
                            {
                                Width = cellWidth,
                                Height = cellHeight,
                                Fill = grayBrush
                            };
                            Canvas.SetLeft(fillRect, offsetX + x * cellWidth);
                            Canvas.SetTop(fillRect, offsetY + y * cellHeight);
                            _gridOverlay.Children.Add(fillRect);
                        }
                    }
                }

                // gridCellsX + 1 vertical lines are needed to close both edges; 12 columns need 13
                // lines.
                for (int i = 0; i <= gridCellsX; i++)
                {
                    double x = offsetX + i * cellWidth;
                    Line line = new Line
                    {
                        X1 = x,
                        Y1 = offsetY,
                        X2 = x,
                        Y2 = offsetY + imageDisplayHeight,
                        Stroke = PixyStyles.GetGridOverlayBrush(0.35),
                        StrokeThickness = 1
                    };
                    _gridOverlay.Children.Add(line);
                }

                for (int i = 0; i <= gridCellsY; i++)
                {
                    double y = offsetY + i * cellHeight;
                    Line line = new Line
                    {
                        X1 = offsetX,
                        Y1 = y,
                        X2 = offsetX + imageDisplayWidth,
                        Y2 = y,
                        Stroke = PixyStyles.GetGridOverlayBrush(0.35),
                        StrokeThickness = 1
                    };
                    _gridOverlay.Children.Add(line);
                }
            }

            // The summary lists the resolution, mode, grid size, active cell count, output size
            // and block size.
            if (_statsText != null)
            {
                _statsText.Text = $"{Resolution}{PixyStrings.aEL()}{mode}{PixyStrings.aEl()}{gridCellsX}{PixyStrings.HC()}{gridCellsY}{PixyStrings.aEM()}{activeCount}{PixyStrings.aEm()}{totalWidth.ToString(PixyStrings.GU())}{PixyStrings.HC()}{totalHeight.ToString(PixyStrings.GU())}{PixyStrings.aEN()}{blockSize.ToString(PixyStrings.iT())}{PixyStrings.HC()}{blockSize.ToString(PixyStrings.iT())}{PixyStrings.aBQ()}";
            }
        }
    }
}
