/*
 * Code-behind helpers for the panel: saving and loading presets, the image preview and its
 * thumbnail strip, and the builders that make themed controls. Presets are JSON files in PresetDir
 * that are read back into the panel's controls. Generated images are PNGs in _outputDir; they feed
 * the thumbnail strip, and choosing a thumbnail runs ShowImage, which decodes the file, recomposes
 * the preview and re-checks which AI models can take the current input. The control builders
 * attach OnParameterChanged to every slider, checkbox and material box they create, so editing any
 * of them goes through one change path, and LoadSelectedPreset quiets that path with _suppress
 * while it writes many values at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace RevitPano.UI;

/// <summary>
/// The Pixy panel. A non-modal WPF window opened from the Revit Add-Ins tab.
/// It works on the active 3D view: "Render" captures the Revit window behind
/// it and builds an architectural-render prompt for the AI model to restyle,
/// "Make 360" clues the result into a view-centred equirectangular panorama.
/// </summary>
public partial class PanoWindow : Window
{
    private void LoadSelectedPreset()
    {
        // Does nothing if no preset name is selected, or if the matching "<name>.json" file is
        // gone from PresetDir.
        if (_presetList.SelectedItem is not string name)
            return;
        string path = Path.Combine(PresetDir, name + ".json");
        if (!File.Exists(path))
            return;
        try
        {
            // A file that holds the JSON literal null deserializes to null and is skipped; a
            // malformed file throws and is reported by the catch below.
            var data = JsonSerializer.Deserialize<PresetData>(File.ReadAllText(path));
            if (data is null)
                return;
            // Each assignment below would fire its control's change handler, so _suppress is
            // raised for the whole batch and OnModeChanged runs once at the end.
            _suppress = true;
            // Numeric values are clamped before they are applied, so a hand-edited file cannot
            // push a control out of range: a stored Mode of 9 with 4 modes selects index 3, and a
            // Time of 30 becomes 24. Values passed to Select are not clamped here.
            _mode.Select(Math.Clamp(data.Mode, 0, Modes.Length - 1));
            _selectedPresetName = data.PresetName;
            _time.Value = Math.Clamp(data.Time, 0, 24);
            _clouds.Value = Math.Clamp(data.Clouds, 0, 100);
            _season.Select(data.Season);
            _style.Select(data.Style);
            _people.Value = Math.Clamp(data.People, 0, 100);
            _fog.IsChecked = data.Fog;
            _rain.IsChecked = data.Rain;
            _snow.IsChecked = data.Snow;
            _context.Select(data.Context);
            _ground.Select(data.Ground);
            _siteContext.Select(data.SiteContext);
            _green.Value = Math.Clamp(data.Green, 0, 100);
            _plantTheme.Select(data.PlantTheme);
            _treeMaturity.Value = Math.Clamp(data.TreeMaturity, 0, 100);
            _flowering.Value = Math.Clamp(data.Flowering, 0, 100);
            _flowerColor.Select(data.FlowerColor);
            _lawn.Value = Math.Clamp(data.Lawn, 0, 100);
            _carAmount.Select(data.CarAmount);
            _carStyle.Select(data.CarStyle);
            _peopleKind.Select(data.PeopleKind);
            _streetFurnKind.Select(data.StreetFurnKind);
            _furnKind.Select(data.FurnKind);
            _lightFixtures.Select(data.LightFixtures);
            _textiles.Value = Math.Clamp(data.Textiles, 0, 100);
            _artwork.Value = Math.Clamp(data.Artwork, 0, 100);
            _artStyle.Select(data.ArtStyle);
            _streetFurniture.Value = Math.Clamp(data.StreetFurniture, 0, 100);
            _weathering.Value = Math.Clamp(data.Weathering, 0, 100);
            _intStyle.Select(data.IntStyle);
            _furnishing.Value = Math.Clamp(data.Furnishing, 0, 100);
            _decor.Value = Math.Clamp(data.Decor, 0, 100);
            _artLight.Value = Math.Clamp(data.ArtLight, 0, 100);
            _warmth.Select(data.Warmth);
            _windowView.Select(data.WindowView);
            _materialOv.Value = Math.Clamp(data.MaterialOv, 0, 100);
            _geometryOv.Value = Math.Clamp(data.GeometryOv, 0, 100);
            // A missing negative prompt clears the box instead of keeping the previous preset's
            // text.
            _negative.Text = data.Negative ?? "";
            // Material rows are matched by element name. Rows with no saved entry, and every row
            // when the file has no overrides, are set to empty, so text never carries over from an
            // earlier preset.
            foreach (var (elementName, box) in _materials)
                box.Text = data.MaterialOverrides != null
                    && data.MaterialOverrides.TryGetValue(elementName, out var md) ? md : "";
            _suppress = false;
            OnModeChanged();
            SetStatus("Loaded preset '" + name + "'.");
        }
        catch (Exception ex)
        {
            // Reset here as well, or a failure partway through would leave _suppress set and every
            // later edit would be ignored.
            _suppress = false;
            SetStatus("Load failed: " + ex.Message, true);
        }
    }

    /// <summary>Populate the preset dropdown from the saves directory.</summary>
    private void RefreshPresetList()
    {
        // Cleared first, so a missing PresetDir leaves an empty list instead of stale names.
        _presetList.Items.Clear();
        if (!Directory.Exists(PresetDir))
            return;
        // Sorted by name without the extension, and shown without ".json", which is the form
        // LoadSelectedPreset adds the extension back to.
        foreach (string preset in Directory.GetFiles(PresetDir, "*.json").OrderBy(Path.GetFileNameWithoutExtension))
            _presetList.Items.Add(Path.GetFileNameWithoutExtension(preset));
        if (_presetList.Items.Count > 0)
            _presetList.SelectedIndex = 0;
    }

    /// <summary>Tiny modal text prompt, styled like the panel. Null when cancelled.</summary>
    private string PromptForName()
    {
        // The text box, button and dialog are built in code and given the panel's brushes, so the
        // prompt matches the panel's look.
        TextBox box = new()
        {
            Background = FieldBg,
            Foreground = Fg,
            BorderBrush = FieldBorder,
            CaretBrush = Fg,
            Margin = new Thickness(12),
            Padding = new Thickness(6, 4, 6, 4),
        };
        Button ok = new()
        {
            Content = "OK",
            Width = 90,
            Height = 30,
            Background = Accent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(12),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            IsDefault = true,
        };
        // Owner plus CenterOwner places the dialog over the panel and keeps it in front while
        // ShowDialog blocks.
        Window dialog = new()
        {
            Title = "Save preset",
            Width = 320,
            Height = 170,
            Background = Bg,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Content = new StackPanel
            {
                Background = Bg,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Preset name:",
                        Foreground = Fg,
                        Margin = new Thickness(12, 12, 12, 0),
                    },
                    box,
                    ok,
                },
            },
        };
        // The dialog owns its styles; merge the theme so TextBox/Button
        // pick up their templates (square, accent colours).
        dialog.Resources.MergedDictionaries.Add(Theme.Dictionary);
        // Setting DialogResult closes the dialog and makes ShowDialog return true. IsDefault also
        // lets Enter do this, and closing the window any other way returns false.
        ok.Click += (_, _) => dialog.DialogResult = true;
        box.Focus();
        // Cancel gives null, while OK gives the trimmed text, which can be an empty string if
        // nothing was typed.
        return dialog.ShowDialog() == true ? box.Text.Trim() : null;
    }

    /// <summary>
    /// Decodes the file for the preview at a width of 2048 pixels. If decoding fails, the status
    /// line says so and the current image, path and preview stay as they were.
    /// </summary>
    private void ShowImage(string path)
    {
        BitmapImage bmp;
        try
        {
            bmp = LoadBitmap(path, 2048);
        }
        catch (Exception)
        {
            SetStatus("Can't open that image.");
            return;
        }
        // _currentPath is set before Recompose and UpdateModelAvailability, so both see the new
        // image. It is also what RefreshThumbnails uses to highlight the matching tile.
        _currentPath = path;
        _preview.Source = _current = bmp;
        _previewHint.Visibility = Visibility.Collapsed;
        Recompose();
        UpdateModelAvailability();
        _notifyImageShown?.Invoke();
    }

    /// <summary>
    /// Steps through the thumbnails: +1 next, -1 previous, or int.MinValue /
    /// int.MaxValue for the first / last one.
    /// </summary>
    private void StepThumb(int delta)
    {
        // The strip's order is the list order: each cell's Tag holds its file path, and children
        // without a string Tag are left out.
        List<string> paths = _thumbStrip.Children.OfType<FrameworkElement>()
            .Select(c => c.Tag as string).Where(p => p != null).ToList();
        if (paths.Count == 0)
            return;
        // If nothing is shown, or the shown file is not in the strip, current is -1 and stepping
        // counts from the first tile.
        int current = _currentPath != null ? paths.IndexOf(_currentPath) : -1;
        // The extremes are checked before any addition, so int.MinValue and int.MaxValue are never
        // added to an index. Example with 5 tiles: at index 3, +1 gives 4; at index 4, +1 clamps
        // to 4, which equals current and returns early; -1 from index 0 clamps to 0.
        int target = delta == int.MinValue ? 0
            : delta == int.MaxValue ? paths.Count - 1
            : Math.Clamp((current < 0 ? 0 : current) + delta, 0, paths.Count - 1);
        if (target == current)
            return;
        try
        {
            ShowImage(paths[target]);
            // The strip is rebuilt so the highlight border moves to the new path.
            RefreshThumbnails();   // scrolls the new selection into view
            _thumbScroll.Focus();
        }
        catch (Exception)
        {
            SetStatus("Can't open that image.");
        }
    }

    /// <summary>
    /// Greys the AI models that can't take 360 photos and panoramas.
    /// Re-evaluated whenever the render input changes, so 360 photos and
    /// panoramas restrict what you can pick.
    /// </summary>
    private void UpdateModelAvailability()
    {
        // The input counts as panoramic when ResolveRenderInput returns something and IsStillFile
        // says it is not a still. With no input at all, every model stays enabled.
        bool panoInput = ResolveRenderInput() is { } input && !IsStillFile(input);
        for (int i = 0; i < _aiModel.Items.Count; i++)
            ((ComboBoxItem)_aiModel.Items[i]).IsEnabled = !panoInput || AiModelPanoAllowed[i];
        // Greying an item does not change a choice already made, so a selected model that is not
        // allowed is swapped here for the first item.
        if (panoInput && _aiModel.SelectedIndex >= 0 && !AiModelPanoAllowed[_aiModel.SelectedIndex])
        {
            _aiModel.SelectedIndex = 0;
            SetStatus("That model cannot take 360 photos and panoramas - switched to Google.");
        }
    }

    /// <summary>Opens the folder with the file selected, in Explorer.</summary>
    private static void RevealInFolder(string path)
    {
        try
        {
            // When the file is missing, its folder is opened plainly if that folder still exists;
            // with no usable path nothing opens.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                string dir = string.IsNullOrWhiteSpace(path) ? null : Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo { FileName = dir, UseShellExecute = true });
                return;
            }
            // /select,"path" - Explorer opens the containing folder with
            // the file highlighted.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + path + "\"",
                    UseShellExecute = true,
                });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Rebuilds the thumbnail strip from the output folder each time, with a highlight on the tile
    /// whose path equals _currentPath.
    /// </summary>
    private void RefreshThumbnails()
    {
        _thumbStrip.Children.Clear();
        if (!Directory.Exists(_outputDir))
            return;

        // Newest first, only the 60 most recent (stills are "render-*.png";
        // panoramas are "pano-*.png") - loading the whole folder would slow
        // the panel down as images pile up. Scanning the folder also means
        // renders from earlier sessions are picked up by just opening the panel.
        IEnumerable<string> recent = Directory
            .GetFiles(_outputDir, "render-*.png")
            .Concat(Directory.GetFiles(_outputDir, "pano-*.png"))
            .Distinct()
            .OrderByDescending(File.GetLastWriteTime)
            .Take(60);

        // Records the tile for the image being shown, so it can be scrolled into view after the
        // loop.
        Border selected = null;
        foreach (string path in recent)
        {
            Border cell;
            try
            {
                // Thumbnails are decoded 256 pixels wide and drawn into a 148x74 box, a 2:1 shape
                // that fits equirectangular panoramas.
                Grid tile = new() { Width = 148, Height = 74 };
                tile.Children.Add(new Image
                {
                    Source = LoadBitmap(path, 256),
                    Width = 148,
                    Height = 74,
                    Stretch = Stretch.Uniform,
                });
                string name = Path.GetFileName(path);
                Border openBtn = new()
                {
                    Background = new SolidColorBrush(Color.FromArgb(200, 19, 38, 75)),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 1, 6, 1),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(3, 3, 0, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Open original full-resolution image in Explorer",
                    Child = new TextBlock
                    {
                        Text = "open",
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                string revealPath = path;
                // Marking the event handled stops it from bubbling up to the cell, whose own
                // MouseLeftButtonUp would otherwise also open the image in the preview.
                openBtn.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; RevealInFolder(revealPath); };
                // A Z index of 2 keeps the button above the thumbnail image in the same Grid cell.
                Panel.SetZIndex(openBtn, 2);
                tile.Children.Add(openBtn);
                // The GPano button appears only when the file name contains "-pano", in any letter
                // case. This test is separate from the "pano-*.png" pattern used to collect files.
                if (name.IndexOf("-pano", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string panoPath = path;
                    Border metaBtn = new()
                    {
                        Background = new SolidColorBrush(Color.FromRgb(235, 30, 40)),
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(6, 1, 6, 1),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 3, 3, 0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        ToolTip = "Write GPano XMP so apps recognize it as a 360 photo",
                        Child = new TextBlock
                        {
                            Text = "GPano",
                            FontSize = 10,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = Brushes.White,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    };
                    metaBtn.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; InjectGPano(panoPath); };
                    Panel.SetZIndex(metaBtn, 2);
                    tile.Children.Add(metaBtn);
                }
                cell = new Border
                {
                    Margin = new Thickness(6),
                    CornerRadius = new CornerRadius(4),
                    BorderThickness = new Thickness(2),
                    BorderBrush = path == _currentPath ? Accent : FieldBorder,
                    Child = tile,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = name,
                    Tag = path,
                };
            }
            catch (Exception)
            {
                continue;  // a half-written or unreadable file - skip it
            }
            // Clicking the tile shows the image but does not rebuild the strip; StepThumb does the
            // rebuild on keyboard stepping.
            cell.MouseLeftButtonUp += (_, _) => ShowImage(path);
            _thumbStrip.Children.Add(cell);
            if (path == _currentPath)
                selected = cell;
        }

        // Bring the selected thumbnail into view. Also hooked to Loaded -
        // before layout the strip can't scroll yet.
        if (selected != null)
        {
            selected.Loaded += (_, _) => selected.BringIntoView();
            if (selected.IsLoaded)
                selected.BringIntoView();
        }
        else
        {
            // When the shown image is not in the strip, the strip scrolls back to its start, where
            // the newest renders are.
            _thumbScroll.ScrollToHorizontalOffset(0);
        }
    }

    /// <summary>
    /// Adds a themed checkbox to parent and returns it to the caller to keep as a field.
    /// </summary>
    private CheckBox Toggle(Panel parent, string text)
    {
        var box = new CheckBox
        {
            Content = text,
            Foreground = Fg,
            FontSize = 12,
            Margin = new Thickness(0, 4, 16, 4),
        };
        // Both Checked and Unchecked are hooked, so a change in either direction reaches
        // OnParameterChanged.
        box.Checked += (_, _) => OnParameterChanged();
        box.Unchecked += (_, _) => OnParameterChanged();
        parent.Children.Add(box);
        return box;
    }

    /// <summary>Rebuild the per-element prompt box for the current render.</summary>
    private void SetMaterials(IList<string> names)
    {
        // Keep what's been typed for elements that are still listed.
        var previous = _materials.ToDictionary(m => m.Item1, m => m.Item2.Text,
            StringComparer.OrdinalIgnoreCase);
        // The old rows and their text boxes are dropped. Only the text saved above is kept, keyed
        // case-insensitively, so "Wall" and "wall" share a description.
        _materials.Clear();
        _materialRows.Children.Clear();
        foreach (string element in names)
        {
            var field = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var label = new TextBlock
            {
                Text = element,
                Foreground = FgDim,
                FontSize = 11,
                Width = 130,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = element,
            };
            // Each box is stored with its element name in _materials. That pairing is what
            // LoadSelectedPreset matches against the saved material overrides.
            var box = new TextBox
            {
                Background = FieldBg,
                Foreground = Fg,
                BorderBrush = FieldBorder,
                CaretBrush = Fg,
                FontSize = 11,
                Padding = new Thickness(4, 2, 4, 2),
                ToolTip = "Describe how this element should look",
            };
            if (previous.TryGetValue(element, out string value))
                box.Text = value;
            box.TextChanged += (_, _) => OnParameterChanged();
            field.Children.Add(label);
            field.Children.Add(box);
            _materialRows.Children.Add(field);
            _materials.Add((element, box));
        }
        // A placeholder line appears in the section when the list is empty. It is never added to
        // _materials.
        if (names.Count == 0)
            _materialRows.Children.Add(new TextBlock
            {
                Text = "No numbered elements in this view.",
                Foreground = FgDim,
                FontSize = 11,
            });
    }

    /// <summary>
    /// Adds a caption row with a live value readout above a themed slider, puts both on parent, and
    /// returns the slider.
    /// </summary>
    private Slider AddSlider(Panel parent, string label, double initial, Func<double, string> readout = null)
    {
        // The default readout cuts the value down to an integer, so 37.6 shows as "37". With
        // snapping to multiples of 5, values are normally whole numbers anyway.
        readout ??= v => ((int)v).ToString();
        var header = new DockPanel { Margin = new Thickness(0, 14, 0, 2) };
        var value = new TextBlock
        {
            Text = readout(initial),
            Foreground = Fg,
            FontSize = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        DockPanel.SetDock(value, Dock.Right);
        header.Children.Add(value);
        header.Children.Add(new TextBlock { Text = label, Foreground = FgDim, FontSize = 12 });
        parent.Children.Add(header);

        // Every slider built here runs from 0 to 100 and snaps in steps of 5, which gives 21
        // positions.
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = initial,
            IsSnapToTickEnabled = true,
            TickFrequency = 5,
            Foreground = Accent,
        };
        // Whenever the value changes, the readout is refreshed before OnParameterChanged runs.
        slider.ValueChanged += (_, ev) =>
        {
            value.Text = readout(ev.NewValue);
            OnParameterChanged();
        };
        parent.Children.Add(slider);
        return slider;
    }

    /// <summary>
    /// Shows one message on the status line; error messages use the Danger brush and others use the
    /// dimmed foreground.
    /// </summary>
    private void SetStatus(string text, bool error = false)
    {
        _status.Text = text;
        _status.Foreground = error ? Danger : FgDim;
    }

    /// <summary>
    /// Checks the process environment first and falls back to the user-level variable, which covers
    /// values set after the host process started.
    /// </summary>
    private static string GetEnv(string name) =>
        Environment.GetEnvironmentVariable(name) ?? Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);

    /// <summary>A timestamp-free filename: base.png, then base_2.png, _3...</summary>
    private static string NextFreePath(string dir, string baseName)
    {
        // n starts at 1 and is pre-incremented, so the first clash gives "_2": base.png, then
        // base_2.png, base_3.png, up to the first free name.
        string path = Path.Combine(dir, baseName + ".png");
        int n = 1;
        while (File.Exists(path))
            path = Path.Combine(dir, $"{baseName}_{++n}.png");
        return path;
    }

    /// <summary>
    /// Decodes an image to a frozen BitmapImage, loaded fully up front
    /// (OnLoad) so the file isn't held open afterwards.
    /// </summary>
    private static BitmapImage LoadBitmap(string path, int decodeWidth = 2048)
    {
        // With OnLoad caching, the image is decoded during EndInit while the stream is still open,
        // so the using block can dispose the stream right after.
        var bmp = new BitmapImage();
        bmp.BeginInit();
        using (Stream stream = Tortabex.PixyAssets.OpenRead(path))
        {
            bmp.StreamSource = stream;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is given, so WPF scales the height to keep the aspect ratio. Decoding
            // at a smaller size saves memory on large renders.
            bmp.DecodePixelWidth = decodeWidth;
            bmp.EndInit();
            // A truncated file can decode to an empty bitmap; reject it here.
            EnsureDrawable(bmp, path);
            // A frozen bitmap cannot be changed afterwards and can be shared across threads.
            bmp.Freeze();
            return bmp;
        }
    }

    /// <summary>
    /// Throws when a finished bitmap has no pixels (a truncated or corrupt
    /// file).
    /// </summary>
    private static void EnsureDrawable(System.Windows.Media.Imaging.BitmapSource bmp, string path)
    {
        // Throws InvalidDataException with the file name and the decoded size, so callers that
        // catch exceptions can treat an empty image like any unreadable file.
        if (bmp.PixelWidth <= 0 || bmp.PixelHeight <= 0)
            throw new InvalidDataException(
                $"Image decoded to {bmp.PixelWidth}x{bmp.PixelHeight} (corrupt or truncated): {Path.GetFileName(path)}");
    }

    /// <summary>
    /// Decodes an image from an in-memory copy of the file, so the file
    /// itself is never held open.
    /// </summary>
    private static BitmapImage LoadBitmapNoCache(string path, int decodeWidth)
    {
        // The whole file is read into memory first, so the file is closed before decoding starts.
        byte[] data = File.ReadAllBytes(path);
        using var stream = new MemoryStream(data);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = stream;
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.DecodePixelWidth = decodeWidth;
        bmp.EndInit();
        EnsureDrawable(bmp, path);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Parses a colour string such as "#1E2A3A" into a new brush; a string it cannot parse throws.
    /// </summary>
    private static Brush Hex(string hex) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);

    /// <summary>
    /// Re-renders the model combo's labels for the selected size: each model
    /// shows the render's credit cost next to its name.
    /// </summary>
    private void RebuildAiModelItems()
    {
        // Costs are worked out for the selected size. If the size combo does not exist yet or has
        // no string selection, the first entry in SizeNames is used.
        string pick = _size is { SelectedItem: string s } ? s : SizeNames[0];
        // Math.Max turns a missing selection (-1) into 0, so the rebuilt list always ends up with
        // some item selected.
        int keep = _aiModel.Items.Count > 0 ? Math.Max(0, _aiModel.SelectedIndex) : 0;
        _aiModel.Items.Clear();
        for (int i = 0; i < AiModelNames.Length; i++)
        {
            // Each row shows the model name, a spacer and the credit cost for that model at the
            // chosen size.
            int pixels = PixelCostFor(i, pick);
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = AiModelNames[i], Foreground = Fg });
            row.Children.Add(new TextBlock { Text = "   ", Foreground = FgDim });
            row.Children.Add(new TextBlock
            {
                Text = $"{pixels} credit",
                Foreground = PixelGreen,
                FontWeight = FontWeights.SemiBold,
            });
            _aiModel.Items.Add(new ComboBoxItem { Content = row });
        }
        // Clamp so a shrunken model list keeps a valid pick.
        _aiModel.SelectedIndex = keep < _aiModel.Items.Count ? keep : 0;
    }

    /// <summary>Soft drop shadow for cards and groups in an open window.</summary>
    private static System.Windows.Media.Effects.DropShadowEffect CardShadow() =>
        new()
        {
            Color = Colors.Black,
            BlurRadius = 12,
            ShadowDepth = 2,
            Direction = 270,
            Opacity = 0.10,
        };

    /// <summary>Lighter drop shadow for nested groups inside cards.</summary>
    private static System.Windows.Media.Effects.DropShadowEffect GroupShadow() =>
        new()
        {
            Color = Colors.Black,
            BlurRadius = 6,
            ShadowDepth = 1,
            Direction = 270,
            Opacity = 0.15,
        };

    /// <summary>
    /// Wraps the children in a rounded, padded panel. It gets a heading only when title is not
    /// empty, and it uses the lighter GroupShadow.
    /// </summary>
    private static Border Card(string title, params UIElement[] children)
    {
        var stack = new StackPanel();
        if (!string.IsNullOrEmpty(title))
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Fg,
                Margin = new Thickness(0, 0, 0, 8),
            });
        foreach (var child in children)
            stack.Children.Add(child);
        return new Border
        {
            Background = PanelBg,
            BorderBrush = FieldBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 10, 0, 0),
            Effect = GroupShadow(),
            Child = stack,
        };
    }

    /// <summary>
    /// Dimmed caption text; first drops the 14-pixel top margin so the first label in a group sits
    /// flush with the top.
    /// </summary>
    private static TextBlock Label(string text, bool first = false) =>
        new()
        {
            Text = text,
            Foreground = FgDim,
            FontSize = 12,
            Margin = new Thickness(0, first ? 0 : 14, 0, 2),
        };
}
