/*
 * Builds the Image to Block dialog entirely in code and connects its controls to the rest of the
 * partial class. InitializeWindow lays out three auto-height rows: a header, a settings card and
 * an action bar. The controls it creates are stored in fields that other parts of the class read.
 * Setting changes reach the preview by two routes: RequestPreviewRefresh for placement and size
 * settings, and UpdateGridOverlay for the background mode and invert switch. Every slider built by
 * AddCompactHorizontalSlider calls both. Most handlers are attached only after the controls exist,
 * and the placement combo is filled and the overlay drawn at the very end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Tortabex.Animation;

namespace Tortabex
{
    public partial class ImageToBlocksWindow : Window
    {
        /// <summary>
        /// Sets the window properties first, then builds the visual tree from top to bottom. The
        /// card's StackPanel is both the card's child and _controlPanel, so later additions such as
        /// the live-preview footer still land inside the card.
        /// </summary>
        private void InitializeWindow()
        {
            Title = "Image to Block";
            Width = 440;
            // With a fixed Width of 440 and SizeToContent.Height, the window grows vertically to
            // fit its rows while the width stays put. NoResize below keeps the user from changing
            // either.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            Background = PixyStyles.BackgroundBrush;

            // The three Auto rows hold the header (row 0), the card (row 1) and the action bar
            // (row 2). The window height is therefore the sum of their content heights.
            var mainGrid = new Grid { Margin = new Thickness(12, 12, 12, 8) };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // === HEADER ===
            var headerPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            headerPanel.Children.Add(new TextBlock
            {
                Text = "Image to Block",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Foreground = PixyStyles.PrimaryBlueBrush
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = "Convert and place images as Revit floors. Works with edges.",
                FontSize = 11,
                Foreground = PixyStyles.TextSecondaryBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetRow(headerPanel, 0);
            mainGrid.Children.Add(headerPanel);

            // === IMAGE + CONTROLS CARD ===
            var card = PixyStyles.CreateCard(cornerRadius: 8, padding: new Thickness(12, 12, 12, 6));
            card.Margin = new Thickness(0);
            var cardContent = new StackPanel();

            cardContent.Children.Add(new TextBlock
            {
                Text = "Source Image",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = PixyStyles.TextPrimaryBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // The image and the overlay canvas share the single cell of this grid. The canvas is
            // added second, so it renders above the image, and both use a 4-unit margin so the
            // canvas covers the same slot as the image.
            var imageContainer = new Grid { Background = Brushes.White, Width = 120, Height = 120 };
            _imageDisplay = new Image
            {
                Source = _processedImage,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(4),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The hover tooltip shows a separate Image capped at 400 by 400, so the picture can
            // appear larger than the 120 by 120 thumbnail. Its Source is not set here.
            _previewHoverImage = new Image { Stretch = Stretch.Uniform, MaxWidth = 400, MaxHeight = 400 };
            var imageTooltip = new System.Windows.Controls.ToolTip
            {
                Content = _previewHoverImage,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
                Padding = new Thickness(8),
                Background = Brushes.White,
                BorderBrush = PixyStyles.CardBorderBrush,
                BorderThickness = new Thickness(1)
            };
            _gridOverlay = new Canvas { Margin = new Thickness(4) };
            imageContainer.Children.Add(_imageDisplay);
            imageContainer.Children.Add(_gridOverlay);
            var imageBorder = new Border
            {
                BorderBrush = PixyStyles.CardBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Background = Brushes.White,
                Child = imageContainer,
                Width = 120,
                Height = 120,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The tooltip opens after 350 ms of hovering and stays up for as long as 60000 ms (60
            // s). It is attached to the border, so hovering anywhere inside the framed thumbnail
            // shows it.
            ToolTipService.SetShowDuration(imageBorder, 60000);
            ToolTipService.SetInitialShowDelay(imageBorder, 350);
            imageBorder.ToolTip = imageTooltip;
            cardContent.Children.Add(imageBorder);
            PixyToolExplore.MarkPreview(imageBorder, UpdateGridOverlay);

            // Stats
            _statsText = new TextBlock
            {
                FontSize = 11,
                Foreground = PixyStyles.TextSecondaryBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            cardContent.Children.Add(_statsText);

            // Select Face button
            var faceButtonsGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // Two equal star columns with a 6-unit gap between them. Select Face spans all three
            // columns, so on its own it fills the row. Change Face sits only in the right column
            // and starts collapsed.
            faceButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            faceButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            faceButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _selectFaceButton = PixyStyles.CreateStyledButton("Select Face", isAccent: true, height: 32, fontSize: 12);
            _selectFaceButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            _selectFaceButton.ToolTip = "Select the first planar face — the FloorType/profile previews on it, so even on a curved wall the dims below map to the face's high/low ends";
            _selectFaceButton.Click += SelectPlanarFace_Click;
            Grid.SetColumn(_selectFaceButton, 0);
            Grid.SetColumnSpan(_selectFaceButton, 3);
            faceButtonsGrid.Children.Add(_selectFaceButton);

            _changeFaceButton = PixyStyles.CreateStyledButton("Change Face", isAccent: true, height: 32, fontSize: 12);
            _changeFaceButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            _changeFaceButton.Visibility = Visibility.Collapsed;
            _changeFaceButton.ToolTip = "Replace the selected face with a new pick — the FloorType/profile previews on the newly selected face";
            _changeFaceButton.Click += ChangeFace_Click;
            Grid.SetColumn(_changeFaceButton, 2);
            faceButtonsGrid.Children.Add(_changeFaceButton);

            // Overrides the 6-unit bottom margin given at construction, so the grid has no margin
            // when PixyToolHeader.Pick wraps it.
            faceButtonsGrid.Margin = new Thickness(0);

            // This status text is never added to the card directly. It is passed with the buttons
            // to PixyToolHeader.Pick, and the header built from them is what goes into the card.
            _faceSelectionStatusText = new TextBlock
            {
                Text = "Scale mode only — Select Face for Stretch-to-Face / any placement method"
            };
            cardContent.Children.Add(PixyToolHeader.Create(
                PixyToolHeader.Pick(faceButtonsGrid, _faceSelectionStatusText),
                out var faceHeaderBorder,
                subtitle: "Edit"));

            // Placement Mode: Scale vs Stretch
            cardContent.Children.Add(new TextBlock
            {
                Text = "Placement Mode",
                FontSize = 12,
                Foreground = PixyStyles.TextPrimaryBrush,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // The out parameters assign the two radio fields. Their Checked handlers are attached
            // near the end of the method, so any initial checking done while the toggle is built
            // cannot trigger a preview refresh.
            var scaleStretchToggle = PixyStyles.CreateSegmentedToggle(
                "Scale to Fit", "Stretch to Face", out _radioScaleToFit, out _radioStretchToFace,
                "Scale: full image fits within face bounds. Stretch: image conforms exactly to the full face area.");
            scaleStretchToggle.Margin = new Thickness(0, 0, 0, 8);
            scaleStretchToggle.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            cardContent.Children.Add(scaleStretchToggle);

            // Placement method
            cardContent.Children.Add(new TextBlock
            {
                Text = "Placement Method",
                FontSize = 12,
                Foreground = PixyStyles.TextPrimaryBrush,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // No items are added here. RefreshPlacementCombo fills the combo at the end of the
            // method, after its SelectionChanged handler is attached.
            _placementMethodCombo = new ComboBox
            {
                Margin = new Thickness(0, 0, 0, 8),
                ToolTip = "User Defined: user-selected profile only. Auto-Selected: analyzes the image and places appropriately."
            };
            PixyStyles.StyleComboBoxModern(_placementMethodCombo, height: 26);
            _placementMethodCombo.FontSize = 11;
            cardContent.Children.Add(_placementMethodCombo);

            // Block Size runs from 0.05 to 1.0 in 0.05 steps with a default of 0.2. Its tick is
            // under 0.1, so the readout shows two decimals, as 0.20". Threshold runs from -1 to
            // 255 in whole steps, starts at -1, and is shown as a plain integer with no unit.
            AddCompactHorizontalSlider(cardContent, "Block Size", out _blockSizeSlider, 0.05, 1.0, 0.2, 0.05, "\"", false, "Size of individual blockss (inches)");
            AddCompactHorizontalSlider(cardContent, "Threshold", out _thresholdSlider, -1, 255, -1, 1, "", true, "Color detection - lower captures more (-1 auto)");
            AddThicknessSliderWithRandomize(cardContent);
            AddDepthFromImageRow(cardContent);
            AddColorMaterialsRow(cardContent);
            // Width and Height share the range 0.5 to 20 in 0.5 steps with a default of 3. Their
            // tick is not under 0.1, so the readout uses one decimal, as 3.0".
            AddCompactHorizontalSlider(cardContent, "Width", out _widthSlider, 0.5, 20, 3, 0.5, "\"", false, "Width of the generated block in inches");
            AddCompactHorizontalSlider(cardContent, "Height", out _heightSlider, 0.5, 20, 3, 0.5, "\"", false, "Height of the generated block in inches");

            // Uses the same 108 / star / 50 columns as the slider rows, so the Background label
            // lines up with the slider labels. The mode panel goes in the middle column and the
            // third column is left empty.
            var bottomRow = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
            bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            bottomRow.Children.Add(new TextBlock { Text = "Background", FontSize = 12, Foreground = PixyStyles.TextPrimaryBrush, VerticalAlignment = VerticalAlignment.Center });

            var modeInvertPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            modeInvertPanel.VerticalAlignment = VerticalAlignment.Center;

            _modeComboBox = new ComboBox
            {
                ToolTip = "How blocks are placed on the host face to form the image — relative to each element's own bbox.",
                MinWidth = 100,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            PixyStyles.StyleComboBoxModern(_modeComboBox, height: 26);
            _modeComboBox.FontSize = 11;
            // The item order fixes what each index means: 0 is black, 1 is white, 2 is as-is. The
            // default index 2 is set before SelectionChanged is subscribed at the end of the
            // method, so it does not trigger UpdateGridOverlay.
            _modeComboBox.Items.Add("Black (Remove White)");
            _modeComboBox.Items.Add("White (Remove Black)");
            _modeComboBox.Items.Add("As-is (Solid Image)");
            _modeComboBox.SelectedIndex = 2;
            modeInvertPanel.Children.Add(_modeComboBox);

            modeInvertPanel.Children.Add(new TextBlock
            {
                Text = "Inverted",
                FontSize = 12,
                Foreground = PixyStyles.TextPrimaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });

            _invertColorsCheckBox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            PixyStyles.StyleToggleSwitch(_invertColorsCheckBox);
            modeInvertPanel.Children.Add(_invertColorsCheckBox);

            Grid.SetColumn(modeInvertPanel, 1);
            bottomRow.Children.Add(modeInvertPanel);

            cardContent.Children.Add(bottomRow);

            _infoText = new TextBlock { Text = "", Visibility = Visibility.Collapsed };

            // _controlPanel refers to the same StackPanel used as the card's content, not to a
            // copy.
            _controlPanel = cardContent;
            card.Child = cardContent;

            Grid.SetRow(card, 1);
            mainGrid.Children.Add(card);

            // === LIVE PREVIEW TOGGLE ===
            var footerPanel = PixyStyles.CreateLivePreviewRow(out _livePreviewToggle, out _previewStatusText, "Show the image immediately when the setting changes");
            // Turning live preview on asks for a refresh. Turning it off raises RequestPreview
            // instead, which does nothing when it has no subscribers.
            _livePreviewToggle.Checked += (_, __) => RequestPreviewRefresh();
            _livePreviewToggle.Unchecked += (_, __) => RequestPreview?.Invoke();
            // The footer is added to cardContent rather than mainGrid, so it appears inside the
            // card below the Background row.
            cardContent.Children.Add(footerPanel);

            // ArrangeCompact receives the grid, header, card and card content only after every
            // card row, including the footer, has been added.
            ArrangeCompact(mainGrid, headerPanel, card, cardContent);

            // Bottom action bar
            var actionBar = new StackPanel { Margin = new Thickness(0) };

            // Generation progress panel
            var generateProgressPanel = new StackPanel { Margin = new Thickness(0), Visibility = Visibility.Collapsed };
            _generationStatusText = new TextBlock
            {
                FontSize = 11,
                Foreground = PixyStyles.TextSecondaryBrush,
                Margin = new Thickness(0),
                Visibility = Visibility.Collapsed
            };
            generateProgressPanel.Children.Add(_generationStatusText);
            // Value is on a 0 to 100 scale and starts at 0.
            _progressBar = new ProgressBar
            {
                Height = 4,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Visibility = Visibility.Collapsed
            };
            generateProgressPanel.Children.Add(_progressBar);
            actionBar.Children.Add(generateProgressPanel);

            // Button row: [Material] [Create Blocks + Edit] [Close, hidden]
            var buttonGrid = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                  // 0  Material
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 1  Create (flex)
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.45, GridUnitType.Star) }); // 2  Close

            // The button has empty text and a fixed 36-unit width with zero padding. Its content
            // is replaced by an 18-unit white brush icon.
            _materialButton = PixyStyles.CreateStyledButton("", isAccent: true, height: 36, fontSize: 13);
            _materialButton.Width = 36;
            _materialButton.MinWidth = 36;
            _materialButton.Padding = new Thickness(0);
            _materialButton.Content = PixyIcons.Icon(PixyIcons.Brush, Brushes.White, 18);
            PixyMotion.ExpandLabel(_materialButton, "Material");
            _materialButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _materialButton.Margin = new Thickness(0, 0, 6, 0);
            _materialButton.ToolTip = "Choose which Revit material's color the generated blocks should use.";
            _materialButton.Click += (s, e) =>
            {
                // RunInRevitContext reports whether the callback could be run; when it returns
                // false, the user sees a retry message. Exceptions thrown by Rebind or Pick inside
                // the callback are caught there and shown through SetPreviewStatus rather than
                // escaping. ActiveUIDocument?.Document passes null when there is no active
                // document.
                bool ran = ToolManager.RunInRevitContext(app =>
                {
                    try
                    {
                        Rebind(app.ActiveUIDocument, app.ActiveUIDocument?.Document);
                        // Rebind is called before _doc is passed, so the picker receives the
                        // field's value after rebinding.
                        PixyMaterialLibrary.Pick(this, _doc, _selectedMaterialId, (id, name) =>
                        {
                            _selectedMaterialId = id;
                            _materialButton.ToolTip = "Material: " + name;
                            // Any existing entry with the same id is removed before the pair is
                            // appended. This keeps one entry per material id from this path and
                            // moves it to the end with its latest name. For example, picking the
                            // same material twice leaves a single pair.
                            _materialChoices.RemoveAll(p => p.Value == id);
                            _materialChoices.Add(new KeyValuePair<string, Autodesk.Revit.DB.ElementId>(name, id));
                            RequestPreviewRefresh();
                        });
                    }
                    catch (Exception ex) { SetPreviewStatus(ex.Message); }
                });
                if (!ran) SetPreviewStatus("Couldn't reach Revit — please retry");
            };
            Grid.SetColumn(_materialButton, 0);
            buttonGrid.Children.Add(_materialButton);

            _createBlocksButton = PixyStyles.CreateStyledButton("Create Blocks", isAccent: true, height: 36, fontSize: 13);
            // NaN is WPF's Auto width. It clears any fixed width, so Stretch can fill the star
            // column.
            _createBlocksButton.Width = double.NaN;
            _createBlocksButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            _createBlocksButton.Margin = new Thickness(0, 0, 6, 0);
            _createBlocksButton.ToolTip = "Generate Revit floor blocks in the picked rectangular slot, conforming to its rectangular edges (requires Select Face first).";
            _createBlocksButton.Click += CreateBlocksButton_Click;
            // A single-column grid holds Create Blocks and, when one is created, the Edit button.
            // The Edit button's click opens ImageToBlocksAnimation for this window. When
            // AnimateButton.Create returns null, nothing is added and Create Blocks fills the
            // column alone.
            var cutDirectlyBlocksGrid = new Grid();
            cutDirectlyBlocksGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cutDirectlyBlocksGrid.Children.Add(_createBlocksButton);

            ImageToBlocksAnimation.Register();
            var editBtn = AnimateButton.Create("Edit", 36, () => ImageToBlocksAnimation.Open(this));
            if (editBtn != null)
            {
                editBtn.Margin = new Thickness(0, 0, 6, 0);
                AnimateButton.AddToRow(cutDirectlyBlocksGrid, editBtn, 0);
            }
            Grid.SetColumn(cutDirectlyBlocksGrid, 1);
            buttonGrid.Children.Add(cutDirectlyBlocksGrid);

            var closeButton = PixyStyles.CreateStyledButton("Close", isAccent: false, height: 36, fontSize: 13);
            closeButton.Width = double.NaN;
            closeButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            closeButton.Click += (s, e) => Close();
            buttonGrid.ColumnDefinitions[2].Width = new GridLength(0);

            actionBar.Children.Add(buttonGrid);
            PixyTrialBadge.AttachToTitleBar(this, "Image to Block", "Create Blocks");
            Grid.SetRow(actionBar, 2);
            mainGrid.Children.Add(actionBar);

            // These handlers are attached only after every control exists and its default is set.
            // Building the window therefore fires no overlay updates or preview refreshes from
            // these controls.
            _modeComboBox.SelectionChanged += (s, e) => UpdateGridOverlay();
            _invertColorsCheckBox.Checked += (s, e) => UpdateGridOverlay();
            _invertColorsCheckBox.Unchecked += (s, e) => UpdateGridOverlay();
            _randomizeThicknessCheckBox.Checked += (_, __) => RequestPreviewRefresh();
            _randomizeThicknessCheckBox.Unchecked += (_, __) => RequestPreviewRefresh();
            _radioScaleToFit.Checked += (s, e) => RequestPreviewRefresh();
            _radioStretchToFace.Checked += (s, e) => RequestPreviewRefresh();
            // UpdatePlacementControls runs before RequestPreviewRefresh, so the dependent controls
            // are adjusted before the preview is requested.
            _placementMethodCombo.SelectionChanged += (_, __) => { UpdatePlacementControls(); RequestPreviewRefresh(); };
            // On close, stops the debounce timer and cancels any running analysis. The
            // null-conditional calls cover the case where neither object was ever created.
            Closed += (_, __) => { _previewDebounce?.Stop(); _analysisCancellation?.Cancel(); };
            Content = mainGrid;
            PixyWindowChrome.Apply(this, "Image to Block", false);

            // Runs after the SelectionChanged handler is attached, so any selection
            // RefreshPlacementCombo makes also passes through that handler.
            // UpdatePlacementControls then runs once more regardless.
            RefreshPlacementCombo();
            UpdatePlacementControls();

            // Queued at Input priority, which is below Loaded and Render. The overlay is therefore
            // drawn after the layout and rendering work pending when the window first loads.
            Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(UpdateGridOverlay), DispatcherPriority.Input);
        }
        /// <summary>
        /// Compact horizontal slider: Label | [slider] | value, with a per-control tooltip.
        /// unit appended on the readout (e.g. "\"" or ""). `intDisplay` formats as integer.
        /// </summary>
        private void AddCompactHorizontalSlider(StackPanel parent, string label, out Slider slider,
                                                double min, double max, double defaultVal, double tick,
                                                string unit, bool intDisplay, string toolTip)
        {
            // A fixed 108-unit label column, a star column that gives the slider the rest of the
            // row, and a 50-unit column for the right-aligned readout.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });

            grid.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = PixyStyles.TextPrimaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            // With snapping on, the value moves from Minimum in TickFrequency steps. Width, for
            // example, takes 0.5, 1.0, 1.5 and so on up to 20.
            var valueSlider = new Slider
            {
                Minimum = min,
                Maximum = max,
                Value = defaultVal,
                TickFrequency = tick,
                IsSnapToTickEnabled = true,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                ToolTip = toolTip
            };
            // The slider is kept in a local before being assigned to the out parameter, because C#
            // lambdas and local functions cannot capture out parameters. The nested UpdateTb and
            // the ValueChanged handler capture valueSlider instead.
            slider = valueSlider;
            PixyStyles.StyleSlider(valueSlider, false);
            Grid.SetColumn(valueSlider, 1);
            grid.Children.Add(valueSlider);

            var valTb = new TextBlock
            {
                FontSize = 12,
                Foreground = PixyStyles.TextSecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            Grid.SetColumn(valTb, 2);
            grid.Children.Add(valTb);

            // Integer mode truncates with a cast and shows no unit. Otherwise the value is shown
            // with one decimal (two when the tick is finer than 0.1) plus the unit, for example
            // 3.5 becomes 3.5".
            void UpdateTb() { valTb.Text = intDisplay ? ((int)valueSlider.Value).ToString() : valueSlider.Value.ToString(tick < 0.1 ? "F2" : "F1") + unit; }
            // Called once before the handler is attached, so the readout shows the default at
            // once. ValueChanged never fired for the initializer value because no handler existed
            // yet.
            UpdateTb();
            // Every change updates the readout, requests a preview refresh and redraws the
            // overlay, in that order.
            valueSlider.ValueChanged += (s, e) =>
            {
                UpdateTb();
                RequestPreviewRefresh();
                UpdateGridOverlay();
            };
            // The row is appended to the parent last, so rows appear in the order the helper is
            // called.
            parent.Children.Add(grid);
        }
    }
}
