/*
 * Lets the user choose a generation model, detail level, colour mode, category, numeric options
 * and a list of image files, then writes those choices back into the Settings object it was given.
 * The constructor fills the combo boxes, copies the saved settings into the controls, and only
 * then turns on the refresh methods. After that, selection and collection changes keep three
 * things current: the model note, the per-model prices and the footer with its cost. Generate runs
 * Validate, then CollectSettings, then Save, and finally hands off either to RequestGenerate or to
 * DialogResult.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using DalvaLia.Core;
using Tortabex;


namespace DalvaLia.UI;

/// <summary>
/// The window the command opens: pick model, detail level, options and
/// images. Generate and Cancel hand control back through
/// <see cref="SelectedFiles"/> and <see cref="DalvaLia.Core.Settings"/>.
/// </summary>
public partial class OptionsWindow : Window
{
    /// <summary>
    /// Bound as the list's ItemsSource, and its CollectionChanged event reruns RefreshFooter, so
    /// every add, remove or clear updates the count, the cost and the Generate button.
    /// </summary>
    private readonly ObservableCollection<ImageEntry> _images = new();
    /// <summary>
    /// Stays false until the constructor has filled and applied every control, so the refresh
    /// methods return early if a selection change raised during that setup reaches them.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Categories the user can pick. The first entry is the fallback when the
    /// saved category is not in the list.
    /// </summary>
    private static readonly CategoryOption[] Categories =
    {
        new CategoryOption { Display = bva.epy.jn(), EnumName = bva.epy.jm() },
        new CategoryOption { Display = bva.epy.Bb(), EnumName = bva.epy.jO() },
        new CategoryOption { Display = bva.epy.jo(), EnumName = bva.epy.jP() },
        new CategoryOption { Display = bva.epy.jp(), EnumName = bva.epy.jQ() },
        new CategoryOption { Display = bva.epy.jq(), EnumName = bva.epy.jR() },
        new CategoryOption { Display = bva.epy.jr(), EnumName = bva.epy.jS() },
        new CategoryOption { Display = bva.epy.js(), EnumName = bva.epy.jT() },
        new CategoryOption { Display = bva.epy.jt(), EnumName = bva.epy.jU() },
        new CategoryOption { Display = bva.epy.@do(), EnumName = bva.epy.ju() },
        new CategoryOption { Display = bva.epy.jV(), EnumName = bva.epy.jv() }
    };

    /// <summary>The pixel chip shown in the title bar.</summary>
    private readonly PixelBalanceChip _pixelChip = new();

    /// <summary>The picked options, filled in when Generate is clicked.</summary>
    public Settings Settings { get; private set; } = null!;

    /// <summary>
    /// Called when Generate is clicked, instead of closing the window. When it
    /// is null the window sets DialogResult and closes.
    /// </summary>
    public Action? RequestGenerate { get; set; }

    /// <summary>The images the user picked, as full paths.</summary>
    public List<string> SelectedFiles { get; private set; } = new();

    public OptionsWindow(Settings settings)
    {
        InitializeComponent();
        PixyWindowChrome.Apply(this, bva.epy.JY(), false, false, true, true, true);
        Settings = settings;
        ImageList.ItemsSource = _images;
        // Hooked up before ApplySettings, so any list change from then on refreshes the footer,
        // which returns early until setup is done.
        _images.CollectionChanged += (_, _) => RefreshFooter();
        PopulateChoices();
        ApplySettings(settings);
        // Set only after all controls hold their saved values; the three calls after it do the
        // first real refresh.
        _loaded = true;
        RefreshModelPrices();
        UpdateModelNote();
        RefreshFooter();

        PixelChipHost.Visibility = Visibility.Collapsed;
        // The callback builds the chip text when it is needed: local models get fixed text, and
        // other models show the cost for the model and detail selected at that moment.
        _pixelChip.AttachToTitleBar(this, () => CurrentModel.Local
            ? bva.epy.jX()
            : bva.epy.jW() + ModelRegistry.PixelCost(CurrentModel, CurrentDetail) + bva.epy.jw());
    }

    private void PopulateChoices()
    {
        foreach (FalModel model in ModelRegistry.Models)
            ModelCombo.Items.Add(new ModelOption { Model = model });
        foreach (object level in Enum.GetValues(typeof(DetailLevel)))
            DetailCombo.Items.Add(level);
        // Items are added in index order, because ApplySettings and CollectSettings convert
        // ColorMode to and from SelectedIndex.
        ColorModeCombo.Items.Add(bva.epy.Jy());
        ColorModeCombo.Items.Add(bva.epy.JZ());
        ColorModeCombo.Items.Add(bva.epy.Jz());
        ColorModeCombo.Items.Add(bva.epy.jA());
        foreach (CategoryOption c in Categories) CategoryCombo.Items.Add(c);
    }

    private void ApplySettings(Settings settings)
    {
        // Matches the saved label first and falls back to the default model's id; if neither
        // matches, chosen is null and CurrentModel still gives the default model.
        ModelOption? chosen = ModelCombo.Items.Cast<ModelOption>()
            .FirstOrDefault(o => o.Model.Label == settings.ModelLabel)
            ?? ModelCombo.Items.Cast<ModelOption>()
                .FirstOrDefault(o => o.Model.ModelId == ModelRegistry.Default.ModelId);
        ModelCombo.SelectedItem = chosen;
        DetailCombo.SelectedItem = settings.Detail;
        // The enum value is used as the index, so the ColorMode values must line up with the four
        // items added in PopulateChoices.
        ColorModeCombo.SelectedIndex = (int)settings.ColorMode;
        CategoryCombo.SelectedItem = Categories.FirstOrDefault(c => c.EnumName == settings.Category)
            ?? Categories[0];
        // These numbers are read back with int.Parse and double.Parse without a culture argument,
        // and Validate checks the same text before CollectSettings parses it.
        TriangleBox.Text = settings.TargetTriangles.ToString();
        FitSizeBox.Text = settings.FitSizeMm.ToString(bva.epy.ja());
        PaletteBox.Text = settings.PaletteSize.ToString();
        RotateBox.Text = settings.RotateZDegrees.ToString(bva.epy.ja());
        FitSizeCheck.IsChecked = settings.FitSize;
        PickPointCheck.IsChecked = settings.PickPoint;
        TrySolidCheck.IsChecked = settings.TrySolid;
        KeepGlbCheck.IsChecked = settings.KeepGlb;
        // Run after the check box and colour mode are set, so the fit-size and palette boxes start
        // enabled or disabled to match them.
        UpdateEnabledState();
    }

    /// <summary>The currently selected fal model, or the default when none.</summary>
    private FalModel CurrentModel => (ModelCombo.SelectedItem as ModelOption)?.Model ?? ModelRegistry.Default;

    /// <summary>Shows the selected model's cost and notes, and the matching image hint.</summary>
    private void UpdateModelNote()
    {
        if (!_loaded) return;
        FalModel m = CurrentModel;
        var lines = new List<string>();
        // Local models have no pixel cost, so only their notes appear.
        if (!m.Local)
            lines.Add($"{ModelRegistry.PixelCost(m, CurrentDetail)}{bva.epy.jB()}");
        if (!string.IsNullOrEmpty(m.Notes)) lines.Add(m.Notes!);
        ModelNote.Text = string.Join(bva.epy.CY(), lines);
        if (m.Local) ImagesHint.Text = bva.epy.jb();
        else if (m.MultiImage) ImagesHint.Text = bva.epy.jC();
        else ImagesHint.Text = bva.epy.jc();
    }

    /// <summary>The footer line: image count, request count and pixel cost.</summary>
    private void RefreshFooter()
    {
        if (!_loaded) return;
        FalModel model = CurrentModel;
        int count = _images.Count;
        if (count == 0)
        {
            FooterText.Text = model.Local
                ? bva.epy.jd()
                : bva.epy.jD();
            GenerateButton.IsEnabled = false;
            return;
        }
        GenerateButton.IsEnabled = true;
        // A remote multi-image model sends all images in one request, while any other model sends
        // one request per image. For example, with 3 images at 4 pixels each, a single-image model
        // makes 3 requests costing 12, and a multi-image model makes 1 request costing 4.
        int requests = model.MultiImage && !model.Local ? 1 : count;
        string requestPart = requests == 1
            ? bva.epy.gw()
            : bva.epy.jE();
        int perModel = ModelRegistry.PixelCost(model, CurrentDetail);
        int pixelCost = perModel * requests;
        // A plural suffix is added unless the cost is 1, and the per-request breakdown appears
        // only when there is more than one request.
        string costPart = model.Local ? bva.epy.jf()
            : $"{pixelCost}{bva.epy.je()}{(pixelCost == 1 ? string.Empty : bva.epy.Jh())}"
              + (requests > 1 ? bva.epy.hS() + requests + bva.epy.jF() + perModel + bva.epy.GL() : string.Empty);
        FooterText.Text = count + bva.epy.jG()
            + (count == 1 ? string.Empty : bva.epy.Jh()) + bva.epy.CY()
            + bva.epy.jg() + requests + bva.epy.CY() + requestPart
            + bva.epy.jH() + costPart;
    }

    /// <summary>
    /// Falls back to Standard when nothing is selected.
    /// </summary>
    private DetailLevel CurrentDetail => DetailCombo.SelectedItem is DetailLevel d ? d : DetailLevel.Standard;

    /// <summary>Shows each model's pixel cost at the chosen detail level.</summary>
    private void RefreshModelPrices()
    {
        if (!_loaded) return;
        // Each option stores the detail level so its display can show the price; the items are
        // refreshed to redraw them, and the selection is restored afterwards so the visible choice
        // is kept.
        object? selected = ModelCombo.SelectedItem;
        foreach (ModelOption option in ModelCombo.Items.OfType<ModelOption>())
            option.Detail = CurrentDetail;
        ModelCombo.Items.Refresh();
        ModelCombo.SelectedItem = selected;
    }

    private void UpdateEnabledState()
    {
        FitSizeBox.IsEnabled = FitSizeCheck.IsChecked == true;
        // The palette size is editable only for the first colour mode.
        PaletteBox.IsEnabled = ColorModeCombo.SelectedIndex == 0;
    }

    private void OnModelChanged(object? sender, EventArgs e)
    {
        UpdateModelNote();
        RefreshFooter();
    }

    /// <summary>
    /// Detail changes the cost of every model, so the prices, the note and the footer are all
    /// recomputed.
    /// </summary>
    private void OnDetailChanged(object? sender, EventArgs e)
    {
        RefreshModelPrices();
        UpdateModelNote();
        RefreshFooter();
    }

    private void OnColorModeChanged(object? sender, EventArgs e) => UpdateEnabledState();
    private void OnFitSizeToggled(object sender, RoutedEventArgs e) => UpdateEnabledState();

    private void OnAddImages(object sender, RoutedEventArgs e)
    {
        bool local = CurrentModel.Local;
        // The dialog title and file filter depend on whether the current model is local.
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Title = local ? bva.epy.jI() : bva.epy.jh(),
            Filter = local ? bva.epy.jJ() : bva.epy.ji()
        };
        if (dialog.ShowDialog(this) == true) AddFiles(dialog.FileNames);
    }

    private void OnRemoveImages(object sender, RoutedEventArgs e)
    {
        // Copied with ToList first, because removing entries changes SelectedItems while it is
        // being enumerated.
        foreach (ImageEntry entry in ImageList.SelectedItems.Cast<ImageEntry>().ToList())
            _images.Remove(entry);
    }

    private void OnClearImages(object sender, RoutedEventArgs e) => _images.Clear();

    private void OnImagesDragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; anything else is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnImagesDropped(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            AddFiles(paths);
    }

    /// <summary>Adds the given files, ignoring anything that is not an image.</summary>
    private void AddFiles(IEnumerable<string> paths)
    {
        // Read once per call, so entries already in the list are not checked again if the model
        // changes later.
        bool local = CurrentModel.Local;
        foreach (string path in paths)
        {
            // Skips paths already in the list, ignoring case.
            if (_images.Any(i => string.Equals(i.FullPath, path, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Local models accept only files ending with one fixed extension, while other models
            // accept whatever ImageLoader.IsSupported accepts.
            if (local ? !path.EndsWith(bva.epy.gW(), StringComparison.OrdinalIgnoreCase)
                    : !DalvaLia.Imaging.ImageLoader.IsSupported(path)) continue;

            _images.Add(new ImageEntry
            {
                FullPath = path,
                Detail = DescribeFile(path),
                Thumbnail = local ? null : MakeThumbnail(path)
            });
        }
    }

    /// <summary>Small thumbnail for the row; decoded and frozen once.</summary>
    private static BitmapImage? MakeThumbnail(string path)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file at EndInit so the file is not left open, and decoding at
            // 88 pixels wide keeps memory small.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 88;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            // A frozen bitmap cannot be changed and can be used from any thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // Any load failure leaves the row without a thumbnail instead of stopping the add.
            return null;
        }
    }

    /// <summary>Shown under the filename so the user can tell the images apart.</summary>
    private static string DescribeFile(string path)
    {
        try
        {
            double kb = new FileInfo(path).Length / 1024.0;
            // For example, 512,000 bytes is 500 KB and shows as 500 plus the KB suffix, while
            // 3,145,728 bytes is 3072 KB and shows as 3.0 MB.
            return kb < 1024 ? $"{kb:0}{bva.epy.Iq()}" : $"{kb / 1024.0:0.0} MB";
        }
        catch
        {
            // An unreadable file gets an empty detail line.
            return string.Empty;
        }
    }

    /// <summary>Closes without generating.</summary>
    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnGenerate(object sender, RoutedEventArgs e)
    {
        // On failure the warning is shown and Settings is left unchanged.
        if (!Validate(out string? problem))
        {
            Tortabex.ModernMessageBox.Show(problem!, bva.epy.JY(),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // CollectSettings must run before Save, and its Parse calls rely on Validate having
        // already accepted the same text.
        CollectSettings();
        SelectedFiles = _images.Select(i => i.FullPath).ToList();
        Settings.Save();
        // With a callback set, the window stays open and the callback takes over.
        if (RequestGenerate != null) RequestGenerate();
        else { DialogResult = true; Close(); }
    }

    private bool Validate(out string? problem)
    {
        problem = null;
        if (_images.Count == 0) { problem = bva.epy.jK(); return false; }
        // The triangle count must be between 500 and 2,000,000 inclusive.
        if (!int.TryParse(TriangleBox.Text, out int tris) || tris < 500 || tris > 2_000_000)
            { problem = bva.epy.jk(); return false; }
        // The fit size is checked only when the box is ticked, and it must be positive.
        if (FitSizeCheck.IsChecked == true
            && (!double.TryParse(FitSizeBox.Text, out double size) || size <= 0))
            { problem = bva.epy.jL(); return false; }
        // The palette size must be 1 to 256, and it is checked even when its box is disabled.
        if (!int.TryParse(PaletteBox.Text, out int palette) || palette < 1 || palette > 256)
            { problem = bva.epy.jl(); return false; }
        // Any number is accepted as a rotation.
        if (!double.TryParse(RotateBox.Text, out _))
            { problem = bva.epy.jM(); return false; }
        return true;
    }

    private void CollectSettings()
    {
        Settings.ModelLabel = CurrentModel.Label;
        Settings.Detail = (DetailLevel)(DetailCombo.SelectedItem ?? DetailLevel.Standard);
        // When nothing is selected, SelectedIndex is -1, and Math.Max turns it into the first
        // mode.
        Settings.ColorMode = (ColorMode)Math.Max(0, ColorModeCombo.SelectedIndex);
        // Falls back to the same call that gives the first category's enum name.
        Settings.Category = (CategoryCombo.SelectedItem as CategoryOption)?.EnumName ?? bva.epy.jm();
        Settings.TargetTriangles = int.Parse(TriangleBox.Text);
        Settings.PaletteSize = int.Parse(PaletteBox.Text);
        Settings.RotateZDegrees = double.Parse(RotateBox.Text);
        Settings.FitSize = FitSizeCheck.IsChecked == true;
        // When fit size is off, the stored millimetre value keeps its previous value.
        if (Settings.FitSize)
            Settings.FitSizeMm = double.Parse(FitSizeBox.Text);
        Settings.PickPoint = PickPointCheck.IsChecked == true;
        Settings.TrySolid = TrySolidCheck.IsChecked == true;
        Settings.KeepGlb = KeepGlbCheck.IsChecked == true;
    }
}
