/*
 * Saves and restores the window's settings through an ImageToBlocksWindowState, builds the depth
 * and materials-by-color option rows, and keeps the per-run bookkeeping for color materials. In a
 * color run, BeginColorRun resets the caches and the count array. CellColorIndex and ColorIndex
 * then pick a palette index per grid cell, and MaterialFor turns that index into a document
 * material, creating one if needed. EndColorRun summarizes whatever _colorCounts and _quantityRows
 * hold into on-screen text and CSV, which SaveColorCounts writes to disk. The static helpers
 * Holding, Take, Stack and CardOf move existing controls into cards.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AdMaterial = Autodesk.Revit.DB.Material;
using Autodesk.Revit.DB.Structure;
using Tortabex.Core;

namespace Tortabex;

/// <summary>
/// UI class that provides functionality to convert images to building blocks.
/// </summary>
public partial class ImageToBlocksWindow : Window
{
    /// <summary>
    /// Snapshots the controls into a state object, falling back to fixed defaults (block size 0.2,
    /// thickness 0.1, four colors, 3 by 3 output) for any control not built yet. A combo with
    /// SelectedIndex -1 stores mode 0. UsePlanarFace is true exactly when a face reference is held,
    /// and an empty image path is stored as null.
    /// </summary>
    private ImageToBlocksWindowState CaptureWindowState()
    {
        var state = new ImageToBlocksWindowState
        {
            BlockSize = _blockSizeSlider?.Value ?? 0.2,
            PixelThickness = _pixelThicknessSlider?.Value ?? 0.1,
            RandomizeThickness = _randomizeThicknessCheckBox?.IsChecked == true,
            DepthFromImage = _depthFromImageToggle?.IsChecked == true,
            MaterialsByColor = _colorToggle?.IsChecked == true,
            ColorCount = (int)(_colorSlider?.Value ?? 4),
            LivePreview = LivePreviewEnabled,
            OutputWidth = _widthSlider?.Value ?? 3,
            OutputHeight = _heightSlider?.Value ?? 3,
            Threshold = ThresholdValue,
            InvertColors = _invertColorsCheckBox?.IsChecked == true,
            Mode = (BlockMode)(_modeComboBox != null && _modeComboBox.SelectedIndex >= 0 ? _modeComboBox.SelectedIndex : 0),
            UsePlanarFace = _selectedFaceReference != null,
            LastImageSourcePath = string.IsNullOrEmpty(_loadedImagePath) ? null : _loadedImagePath,
            PlacementMethodIndex = _placementMethodCombo?.SelectedIndex ?? 0,
            SelectedMaterialId = _selectedMaterialId ?? ElementId.InvalidElementId,
            SelectedFaceReference = _selectedFaceReference,
            FaceUvBasis = _faceUvBasis,
            DocumentSession = _docSession,
            FaceStable = _faceStable,
            Resolution = Resolution,
            IsStretchToFace = _radioStretchToFace?.IsChecked == true,
            WindowLeft = Left,
            WindowTop = Top,
        };
        return state;
    }

    /// <summary>
    /// Pushes a saved state back into the controls; a null state leaves the window unchanged.
    /// </summary>
    private void ApplyWindowState(ImageToBlocksWindowState s)
    {
        if (s == null)
        {
            return;
        }

        // An empty saved path keeps whatever image path the window already has.
        if (!string.IsNullOrEmpty(s.LastImageSourcePath))
        {
            _loadedImagePath = s.LastImageSourcePath;
        }

        if (_blockSizeSlider != null)
            _blockSizeSlider.Value = s.BlockSize;
        if (_pixelThicknessSlider != null)
            _pixelThicknessSlider.Value = s.PixelThickness;
        if (_randomizeThicknessCheckBox != null)
            _randomizeThicknessCheckBox.IsChecked = s.RandomizeThickness;
        if (_depthFromImageToggle != null)
            _depthFromImageToggle.IsChecked = s.DepthFromImage;
        _colorSlider.Value = s.ColorCount;
        _colorToggle.IsChecked = s.MaterialsByColor;
        // LivePreview is nullable, and null leaves the toggle as it is.
        if (s.LivePreview.HasValue)
        {
            _livePreviewToggle.IsChecked = s.LivePreview;
        }
        if (_widthSlider != null)
            _widthSlider.Value = s.OutputWidth;
        if (_heightSlider != null)
            _heightSlider.Value = s.OutputHeight;
        _thresholdSlider.Value = s.Threshold;
        if (_invertColorsCheckBox != null)
            _invertColorsCheckBox.IsChecked = s.InvertColors;
        // Saved indexes are clamped to the current item count, so a saved mode of 5 with three
        // items selects index 2.
        if (_modeComboBox != null && _modeComboBox.Items.Count > 0)
            _modeComboBox.SelectedIndex = Math.Clamp((int)s.Mode, 0, _modeComboBox.Items.Count - 1);
        if (_placementMethodCombo != null && _placementMethodCombo.Items.Count > 0)
            _placementMethodCombo.SelectedIndex = Math.Clamp(s.PlacementMethodIndex, 0, _placementMethodCombo.Items.Count - 1);
        // A null saved id becomes InvalidElementId, which makes the material button show its
        // choose prompt.
        _selectedMaterialId = s.SelectedMaterialId ?? ElementId.InvalidElementId;
        UpdateMaterialButtonLabel();
        // Both radios are set explicitly, so exactly one ends up checked whichever one was checked
        // before.
        if (_radioStretchToFace != null && _radioScaleToFit != null)
        {
            if (s.IsStretchToFace)
            {
                _radioStretchToFace.IsChecked = true;
                _radioScaleToFit.IsChecked = false;
            }
            else
            {
                _radioScaleToFit.IsChecked = true;
                _radioStretchToFace.IsChecked = false;
            }
        }

        // Face mode: re-validate via ParseFromStableRepresentation only.
        _selectedFaceReference = null;
        // The face selection is cleared before the restore is attempted, so any failure path
        // leaves no stale reference and the mapping buttons disabled.
        _faceUvBasis = null;
        SetFaceMappingButtonsHaveSelection(false);
        Resolution = s.Resolution;

        // A face is restored only when the saved DocumentSession equals the current one and a
        // stable string exists; otherwise the status reads as no face.
        if (s.UsePlanarFace && s.DocumentSession == _docSession && !string.IsNullOrWhiteSpace(s.FaceStable))
        {
            try
            {
                // Parsing or geometry lookup can throw for a stale string; the catch below turns
                // that into the no-face status instead of an error.
                var resolved = Reference.ParseFromStableRepresentation(_doc, s.FaceStable);
                var host = _doc.GetElement(resolved.ElementId);
                var face = host?.GetGeometryObjectFromReference(resolved) as Autodesk.Revit.DB.Face;
                if (face != null)
                {
                    _selectedFaceReference = resolved;
                    _faceStable = s.FaceStable;
                    // A non-planar face is still kept as the selection, but with a null UV basis.
                    _faceUvBasis = face is PlanarFace pf ? FaceUvBasis.FromPlanarFace(pf) : null;
                    if (_faceSelectionStatusText != null)
                    {
                        _faceSelectionStatusText.Text = $"{Chrome.PlacementFace}{host.Id.Value}";
                    }
                    SetFaceMappingButtonsHaveSelection(true);
                }
                else if (_faceSelectionStatusText != null)
                {
                    _faceSelectionStatusText.Text = Chrome.PlacementNoFaceRef;
                }
            }
            catch
            {
                if (_faceSelectionStatusText != null)
                {
                    _faceSelectionStatusText.Text = Chrome.PlacementNoFace;
                }
            }
        }
        else if (_faceSelectionStatusText != null)
        {
            _faceSelectionStatusText.Text = Chrome.PlacementNoFace;
        }

        // Restore position only after the window’s other settings.
        if (s.WindowLeft >= 0 && s.WindowTop >= 0)
        {
            // Negative coordinates mean no saved position. Manual startup location is needed
            // because CenterScreen or CenterOwner would override the Left and Top set here.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = s.WindowLeft;
            Top = s.WindowTop;
        }

        // Queued at Loaded priority so the grid overlay is redrawn after layout has applied the
        // restored slider values.
        Dispatcher.BeginInvoke(
            new System.Action(UpdateGridOverlay),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Shows the choose prompt for a null or invalid id, otherwise the prefix followed by the
    /// chosen material's name.
    /// </summary>
    private void UpdateMaterialButtonLabel()
    {
        if (_materialButton == null)
            return;
        if (_selectedMaterialId == null || _selectedMaterialId == ElementId.InvalidElementId)
        {
            _materialButton.Content = Chrome.MaterialChoose;
            return;
        }
        _materialButton.Content = $"{Chrome.MaterialPrefix}{MaterialChoiceName()}";
    }


    /// <summary>Depth opt-in toggle row.</summary>
    private void AddDepthFromImageRow(StackPanel parent)
    {
        _depthFromImageToggle = new CheckBox
        {
            Content = Chrome.BlocksDepthFromImage,
            FontSize = 11,
            Foreground = PixyStyles.TextPrimaryBrush,
            Margin = new Thickness(108, 0, 0, 6),
            ToolTip = Chrome.BlocksDepthFromImageTooltip,
        };
        PixyStyles.StyleToggleSwitch(_depthFromImageToggle);
        // Both check states refresh the preview, since either one changes the generated geometry.
        _depthFromImageToggle.Checked += (_, __) => RequestPreviewRefresh();
        _depthFromImageToggle.Unchecked += (_, __) => RequestPreviewRefresh();
        parent.Children.Add(_depthFromImageToggle);
    }

    // Memoized by source bitmap (reference equality) and the invert option it reads.
    private ImageDepthMap CaptureDepthMap()
    {
        // No depth map is produced when the toggle is off or no image is loaded.
        if (_depthFromImageToggle?.IsChecked != true || _originalImage == null)
        {
            return null;
        }

        // The map is rebuilt when there is no cache, when the bitmap is a different instance, or
        // when the invert flag changed. All three cache fields are then updated together, so the
        // next identical call is a hit.
        if (_depthCache == null || _depthCacheSource != _originalImage || _depthCacheInvert != GenInvertColors)
        {
            _depthCache = ImageDepthMap.From(_originalImage, GenInvertColors);
            _depthCacheSource = _originalImage;
            _depthCacheInvert = GenInvertColors;
        }

        return _depthCache;
    }

    /// <summary>Materials-by-color toggle with its color-count slider, counts text and save button.</summary>
    private void AddColorMaterialsRow(StackPanel parent)
    {
        _colorToggle = new CheckBox
        {
            Content = Chrome.BlocksMaterialsByColor,
            FontSize = 11,
            Foreground = PixyStyles.TextPrimaryBrush,
            Margin = new Thickness(108, 0, 0, 4),
            ToolTip = Chrome.BlocksMaterialsByColorTooltip,
        };
        PixyStyles.StyleToggleSwitch(_colorToggle);
        parent.Children.Add(_colorToggle);

        // The body starts collapsed; the toggle's handlers below call OnColorToggle on every state
        // change.
        _colorBody = new StackPanel
        {
            Margin = new Thickness(108, 0, 0, 6),
            Visibility = Visibility.Collapsed,
        };
        _colorBody.Children.Add(PixyStyles.CreateInlineSlider(Chrome.BlocksColorCount, out _colorSlider, 2, 8, 4, 1, Chrome.CellEmpty, true, 60, false));
        _colorCountsText = new TextBlock
        {
            FontSize = 11,
            Foreground = PixyStyles.TextSecondaryBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        _colorBody.Children.Add(_colorCountsText);
        _colorSaveBtn = PixyStyles.CreateSecondaryButton(Chrome.BlocksSaveCounts, false);
        _colorSaveBtn.Height = 26;
        _colorSaveBtn.Margin = new Thickness(0, 4, 0, 0);
        _colorSaveBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Hidden until EndColorRun has produced CSV text to save.
        _colorSaveBtn.Visibility = Visibility.Collapsed;
        _colorSaveBtn.Click += (_, __) => SaveColorCounts();
        _colorBody.Children.Add(_colorSaveBtn);
        parent.Children.Add(_colorBody);

        _colorToggle.Checked += (_, __) => OnColorToggle();
        _colorToggle.Unchecked += (_, __) => OnColorToggle();
        // A new color count changes the palette, so both the palette preview and the block preview
        // are refreshed.
        _colorSlider.ValueChanged += (_, __) =>
        {
            ShowPalettePreview();
            RequestPreviewRefresh();
        };
    }

    private ImageColorMap CaptureColorMap()
    {
        // Returns null when materials-by-color is off, which is how callers skip color work.
        if (_colorToggle?.IsChecked != true)
        {
            return null;
        }

        // Reuses the live-preview result if settings have not moved since; otherwise waits for a fresh run.
        return ColorWork(GenInvertColors, GenThreshold).GetAwaiter().GetResult();
    }

    private void BeginColorRun()
    {
        // Bumping the revision and clearing both material caches makes this run look materials up
        // against the document's current contents. The count array gets one slot per palette
        // color, or is null when there is no color map.
        _paletteRevision++;
        _quantityRows.Clear();
        _documentMaterials = null;
        _colorMaterials = null;
        _colorCounts = GenColorMap == null ? null : new int[GenColorMap.Palette.Count];
    }

    private int ColorIndex(double fx0, double fy0, double fx1, double fy1)
    {
        // Returns -1 when there is no color map, which MaterialFor treats as the UI-chosen
        // material.
        return GenColorMap == null ? -1 : GenColorMap.Dominant(fx0, fy0, fx1, fy1);
    }

    private int CellColorIndex(int gx, int gy, int bx, int by)
    {
        // Converts a grid cell to a fractional rectangle of the image. For example, gx = 2 and bx
        // = 4 give x from 0.5 to 0.75.
        return ColorIndex(
            (double)gx / bx, (double)gy / by,
            (double)(gx + 1) / bx, (double)(gy + 1) / by);
    }

    /// <summary>
    /// Resolves the palette color to a color-matched document material, or to the material
    /// chosen in the UI for an unoccupied cell (negative index). Matched by both name and color
    /// settings, so an existing material of that name but another look is never reused.
    /// </summary>
    private ElementId MaterialFor(int index)
    {
        // A negative index is an unoccupied cell and uses the material picked in the UI.
        if (index < 0)
        {
            return GenMaterialId;
        }

        // Per-run cache indexed by palette position, so each color is resolved against the
        // document only once.
        _colorMaterials ??= new ElementId[GenColorMap.Palette.Count];
        if (_colorMaterials[index] != null)
        {
            return _colorMaterials[index];
        }

        // All document materials are loaded once per run into a name lookup that ignores letter
        // case.
        _documentMaterials ??= new FilteredElementCollector(_doc).OfClass(typeof(AdMaterial))
            .Cast<AdMaterial>().ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase);

        System.Windows.Media.Color color = GenColorMap.Palette[index];
        string hex = Chrome.BlocksColorMaterialPrefix + ImageColorMap.Hex(color);

        // Tries the bare name, then the name with a counter starting at 2 (attempt 1 gives counter
        // 2). A name held by a material with another look moves on to the next attempt. A free
        // name gets a new material with exactly the settings checked below, so it matches and the
        // loop ends.
        for (int attempt = 0; ; attempt++)
        {
            string name = attempt == 0 ? hex : $"{hex}{Chrome.NameCounterOpen}{attempt + 1}{Chrome.NameCounterClose}";
            if (!_documentMaterials.TryGetValue(name, out AdMaterial material))
            {
                material = (AdMaterial)_doc.GetElement(AdMaterial.Create(_doc, name));
                material.UseRenderAppearanceForShading = false;
                material.Color = new Autodesk.Revit.DB.Color(color.R, color.G, color.B);
                material.Shininess = 32;
                material.Smoothness = 40;
                // The new material is recorded so later palette indexes in this run see the name
                // as taken.
                _documentMaterials[name] = material;
            }

            Autodesk.Revit.DB.Color current = material.Color;
            bool settingsMatch = !material.UseRenderAppearanceForShading && material.Transparency == 0
                && material.Shininess == 32 && material.Smoothness == 40;
            if (settingsMatch && current.Red == color.R && current.Green == color.G && current.Blue == color.B)
            {
                return _colorMaterials[index] = material.Id;
            }
        }
    }

    private void EndColorRun()
    {
        // Wraps a value in double quotes, replacing any inner quote with the row marker; null
        // becomes the empty-cell text.
        string Quote(string value) => Chrome.DoubleQuote + (value ?? Chrome.CellEmpty).Replace(Chrome.DoubleQuote, Chrome.RowMarker) + Chrome.DoubleQuote;

        // With no color map, no counts, a zero total or no text block, the CSV is cleared and the
        // save button hidden.
        if (GenColorMap == null || _colorCounts == null || System.Linq.Enumerable.Sum(_colorCounts) == 0 || _colorCountsText == null)
        {
            _lastCountsCsv = null;
            _colorSaveBtn.Visibility = Visibility.Collapsed;
            return;
        }

        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Only palette entries with a nonzero count are listed, each with its material name, hex
        // and count.
        var lines = System.Linq.Enumerable.Select(
                       System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, _colorCounts.Length), i => _colorCounts[i] > 0),
                       i => (
                             Mats: _doc.GetElement(_colorMaterials[i]).Name,
                             Hex: ImageColorMap.Hex(GenColorMap.Palette[i]),
                             Count: _colorCounts[i]))
                    .ToList();

        // Totals are formatted with invariant N0, so 12345 shows as 12,345 regardless of the
        // user's locale.
        _colorCountsText.Text = $"{Chrome.BlocksThisView}{System.Linq.Enumerable.Sum(_colorCounts).ToString("N0", inv)}{Chrome.BlocksCells}"
                                + string.Join(Chrome.Separator, System.Linq.Enumerable.Select(lines, r => $"{r.Mats} {r.Count:N0}"));

        var sb = new StringBuilder(Chrome.BlocksCsvHeader);
        // One CSV row per quantity entry. Item3 is the palette index, used for both the hex and
        // the material.
        foreach (var row in _quantityRows)
        {
            string hex = ImageColorMap.Hex(GenColorMap.Palette[row.Item3]);
            var mat = _doc.GetElement(_colorMaterials[row.Item3]);
            sb.AppendLine(string.Join(Chrome.DetailSeparator, new[] {
                hex, Quote(mat.Name), Chrome.DefaultText, GenMode.ToString(), Quote(row.Item1), Quote(row.Item2), Quote(row.Item4),
                row.Item5.HasValue ? (row.Item5.Value * 0.3048).ToString(Chrome.HeightFormat, inv) : Chrome.CellEmpty
            }));
        }

        _lastCountsCsv = sb.ToString();
        _colorSaveBtn.Visibility = Visibility.Visible;
    }

    private void SaveColorCounts()
    {
        // Does nothing until EndColorRun has produced CSV text; a cancelled dialog also returns
        // without writing.
        if (string.IsNullOrEmpty(_lastCountsCsv))
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Chrome.TabularFileFilter,
            FileName = Chrome.BlocksCountsFileName,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Write failures are reported in a warning box rather than propagated to the caller.
            System.IO.File.WriteAllText(dialog.FileName, _lastCountsCsv, System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show(Chrome.BlocksCountsSaveFailedPrefix + ex.Message, Chrome.BlocksWindowTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Which of container's children holds inner: inner itself, or the card, row, or
    /// label grouping it.</summary>
    private static FrameworkElement Holding(System.Windows.Controls.Panel container, DependencyObject inner)
    {
        // Walks logical parents upward from inner and returns the first node whose parent is
        // container. For a slider inside a row grid inside container, the result is the row grid;
        // the result is null when inner is not under container.
        for (DependencyObject node = inner; node != null; node = LogicalTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(LogicalTreeHelper.GetParent(node), container))
            {
                return node as FrameworkElement;
            }
        }

        return null;
    }

    // Detaches e from container when it is a direct child; the same control is reused, not cloned.
    private static FrameworkElement Take(System.Windows.Controls.Panel container, FrameworkElement e)
    {
        // Only a direct child is removed. A WPF element may have just one logical parent, so it
        // must be detached before being added to another panel.
        if (e != null && ReferenceEquals(LogicalTreeHelper.GetParent(e), container))
        {
            container.Children.Remove(e);
        }

        return e;
    }

    private static StackPanel Stack(params FrameworkElement[] items)
    {
        var panel = new StackPanel();
        // Null items are skipped, so results of Holding or Take that found nothing can be passed
        // straight in.
        foreach (FrameworkElement item in items)
        {
            if (item != null)
            {
                panel.Children.Add(item);
            }
        }

        return panel;
    }

    private static Border CardOf(UIElement child, Thickness? margin = null)
    {
        // Defaults to an 8-unit bottom margin with 10 units of padding around the child.
        var card = PixyStyles.CreateCard(8, null, null);
        card.Margin = margin ?? new Thickness(0, 0, 0, 8);
        card.Padding = new Thickness(10);
        card.Child = child;
        return card;
    }
}
