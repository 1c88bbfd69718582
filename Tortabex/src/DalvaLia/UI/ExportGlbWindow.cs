using System;
using System.Linq;
using DalvaLia.Core;
using DalvaLia.Publishing;
using DalvaLia.Revit;
using Tortabex;

using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace DalvaLia.UI;

/// <summary>
/// The GLB / glTF export options window.
///
/// Two ways to summon it: the full export window, with source scope and
/// compression; and the options-only mode, which hides the source and
/// compression sections and keeps the incoming compression regime.
/// </summary>
public partial class ExportGlbWindow : Window
{
    private int _selectionCount;
    private bool _optimizerAvailable;
    private GlbCompression _incomingCompression;
    private bool _suppressOptimizerReload;
    private double? _typicalTileFeet;
    private bool _loading;

    private static readonly (GlbUnit, string)[] Units =
    {
        (GlbUnit.Meters, "Metres (m)"), (GlbUnit.Centimeters, "Centimetres (cm)"),
        (GlbUnit.Millimeters, "Millimetres (mm)"), (GlbUnit.Feet, "Feet"),
        (GlbUnit.Inches, "Inches"),
    };

    private static readonly (GlbDetail, string)[] Details =
    {
        (GlbDetail.Coarse, "Coarse — faster to write, rougher curves"),
        (GlbDetail.Medium, "Medium — a sensible middle ground"),
        (GlbDetail.Fine, "Fine — smoother curves"),
        (GlbDetail.Maximum, "Maximum — densest, largest file"),
    };

	/// <summary>The Draco optimizer's root folder, as entered.</summary>
	public string OptimizerRoot =>
		(OptimizerRootBox?.Text ?? string.Empty).Trim();

	public ExportGlbWindow(GlbExportSettings settings, int selectionCount, bool optimizerAvailable,
		double? typicalTileFeet = null, bool optionsOnly = false)
    {
        InitializeComponent();
        TortabexWindowChrome.Apply(this, "Export GLB", false, false, false, true, true);
        // Seeds the "From selection (N)" label; UpdateSelectionCount refreshes it later.
        _selectionCount = selectionCount;
        _optimizerAvailable = optimizerAvailable;
        // The entry size the main dialog is set to — a sensible seed for the texture scale.
        _typicalTileFeet = typicalTileFeet;
        // Options-only: no selection panel and no compression section.
        _optionsOnly = optionsOnly;
        if (!optionsOnly)
        {
            var chip = new PixelBalanceChip();
            PixelChipHost.Visibility = Visibility.Collapsed;
            chip.AttachToTitleBar(this, () => "GLB export");
        }
        if (optionsOnly)
        {
            Title = "DalvaLia · Graphite — glTF options";
            SourceSection.Visibility = Visibility.Collapsed;
            CompressionSection.Visibility = Visibility.Collapsed;
            ExportButton.Content = "OK";
        }
        // Apply waits for Loaded so every named control exists before it is filled. A null
        // settings object falls back to defaults. Apply writes into the object it is given: it can
        // change the UV scale and the override flag.
        Loaded += (s, e) => Apply(settings ?? new GlbExportSettings());
    }

    /// <summary>
    /// (Re)fill the "From selection (N)" label, keeping the SELECTION radio enabled when the set is
    /// non-empty and falling back to the View scope when it empties.
    /// </summary>
    public void UpdateSelectionCount(int count)
    {
	_selectionCount = count;
	RefreshSelectionUi();
    }

    private void RefreshSelectionUi()
    {
	// This can be called before the named controls exist, and then it does nothing.
	if (SourceSelectionRadio == null) return;
	if (_selectionCount > 0)
	{
		SourceSelectionRadio.Content = $"From selection ({_selectionCount} element{(_selectionCount == 1 ? "" : "s")})";
		SourceSelectionRadio.IsEnabled = true;
		// A non-empty selection always re-checks the selection scope, even if the user had picked
		// View.
		SourceSelectionRadio.IsChecked = true;
		SourceNote.Text = "Exports only the highlighted elements — and the links they live in.";
	}
	else
	{
		SourceSelectionRadio.Content = "From selection (no selection)";
		SourceSelectionRadio.IsEnabled = false;
		SourceViewRadio.IsChecked = true;
		SourceNote.Text = "Nothing is selected — the View scope or the whole project.";
	}
	// Select in Revit stays available so the selection can change while the window is open.
	if (SelectInRevitButton != null)
	{
		SelectInRevitButton.Visibility = Visibility.Visible;
		SelectInRevitButton.IsEnabled = true;
	}
    }
	private readonly bool _optionsOnly;

    private void Apply(GlbExportSettings settings)
    {
        // While _loading is set, the change handlers leave the user's values alone. They do not
        // reset the move fields or reseed the scale fields while the window is being filled.
        _loading = true;

        UnitCombo.Items.Clear();
        DetailCombo.Items.Clear();
        foreach (var (_, label) in Units) UnitCombo.Items.Add(label);
        foreach (var (_, label) in Details) DetailCombo.Items.Add(label);

        UnitCombo.SelectedIndex = IndexOfUnit(settings.Unit);
        DetailCombo.SelectedIndex = IndexOfDetail(settings.Detail);

        FormatGlbRadio.IsChecked = settings.Format == GlbFormat.Glb;
        FormatGltfRadio.IsChecked = settings.Format == GlbFormat.Gltf;
        FlipYzCheck.IsChecked = settings.FlipYz;
        NormalsCheck.IsChecked = settings.ExportNormals;
        RelocateCheck.IsChecked = settings.RelocateToOrigin;

        MatTexturesRadio.IsChecked = settings.MaterialMode == GlbMaterialMode.Textures;
        MatColorsRadio.IsChecked = settings.MaterialMode == GlbMaterialMode.Colors;
        MatNoneRadio.IsChecked = settings.MaterialMode == GlbMaterialMode.None;

        UvSquareCheck.IsChecked = settings.UvSquareTiles;
	// An override left at 1 x 1 carries no real choice: seed it from the entry
	// size when one is known, otherwise drop the override.
	bool noOp = settings.UvOverrideScale
		&& settings.UvScaleU == 1.0 && settings.UvScaleV == 1.0;
        // Example: the override is on at 1 x 1 and the entry size is 2 ft, so both UV scales
        // become 2. With no entry size the override is switched off instead.
        if (noOp && _typicalTileFeet != null)
        {
            settings.UvScaleU = _typicalTileFeet.Value;
            settings.UvScaleV = _typicalTileFeet.Value;
        }
        else if (noOp)
        {
            settings.UvOverrideScale = false;
        }
        UvOverrideCheck.IsChecked = settings.UvOverrideScale;
        UvMoveCheck.IsChecked = settings.UvOffsetU != 0 || settings.UvOffsetV != 0
                                || settings.UvRotationDegrees != 0 || settings.UvFlipV;
        // With the override off, the dimmed boxes still show the entry size, or 1, so that ticking
        // the override later starts from a sensible value.
        double seed = settings.UvOverrideScale ? settings.UvScaleU : (_typicalTileFeet ?? 1.0);
        UvScaleUBox.Text = Format(settings.UvOverrideScale ? settings.UvScaleU : seed);
        UvScaleVBox.Text = Format(settings.UvOverrideScale ? settings.UvScaleV : seed);
        UvOffsetUBox.Text = Format(settings.UvOffsetU);
        UvOffsetVBox.Text = Format(settings.UvOffsetV);
        UvRotationBox.Text = Format(settings.UvRotationDegrees);
        UvFlipVCheck.IsChecked = settings.UvFlipV;

        SplitCheck.IsChecked = settings.SplitByElement;
        PropertiesCheck.IsChecked = settings.ExportProperties;
        LinksCheck.IsChecked = settings.IncludeLinks;

        // Keep the regime it came in on; Draco shows checked only when an
        // optimizer is available, or in the options-only mode.
        _incomingCompression = settings.Compression;
        CompNoneRadio.IsChecked = settings.Compression == GlbCompression.None;
        // An incoming Draco setting stays checked only if the optimizer can run, or if the
        // compression section is hidden anyway. Otherwise neither compression radio may start
        // checked until the probe below runs.
        CompDracoRadio.IsChecked = settings.Compression == GlbCompression.Draco && (_optimizerAvailable || _optionsOnly);

        if (!_optionsOnly)
        {
        // Setting the text would fire OnOptimizerRootChanged and probe the tool a second time. The
        // flag blocks that, and the probe runs once right after.
        _suppressOptimizerReload = true;
OptimizerRootBox.Text = Core.Settings.Load().OptimizerRoot ?? string.Empty;
        _suppressOptimizerReload = false;
        RefreshCompressionAvailability();
        }

        RefreshSelectionUi();

        // These run while _loading is still set, so the enabled states match the boxes that were
        // just filled and their values are kept.
        OnUvMoveChanged(null, null);            // start with the move controls dimmed
        OnUvOverrideChanged(null, null);        // and the scale boxes
        OnSplitChanged(null, null);             // start with Object properties dimmed (split off)
        _loading = false;
    }
    private void OnUvMoveChanged(object? sender, RoutedEventArgs e)
    {
        // Checked and Unchecked can fire while the XAML is still loading, before the later
        // controls are created.
        if (UvOffsetUBox == null) return;
        bool on = UvMoveCheck.IsChecked == true;
        UvOffsetUBox.IsEnabled = on;
        UvOffsetVBox.IsEnabled = on;
        UvRotationBox.IsEnabled = on;
        UvFlipVCheck.IsEnabled = on;
        // Unticking the move group clears its values, so a hidden offset, rotation or flip is
        // never exported.
        if (!on && !_loading)                   // leaving the move group resets it to nothing
        {
            UvOffsetUBox.Text = UvOffsetVBox.Text = UvRotationBox.Text = "0";
            UvFlipVCheck.IsChecked = false;
        }
    }

    private static int IndexOfUnit(GlbUnit unit)
    {
	    for (int i = 0; i < Units.Length; i++)
		    if (Units[i].Item1 == unit) return i;
	    // An unknown unit falls back to Metres, the first entry.
	    return 0;
    }

    private static int IndexOfDetail(GlbDetail detail)
    {
	    for (int i = 0; i < Details.Length; i++)
		    if (Details[i].Item1 == detail) return i;
	    // An unknown detail level falls back to Medium, the second entry.
	    return 1;
    }

    private void OnUvOverrideChanged(object? sender, RoutedEventArgs e)
    {
        // Same guard as above: the handler can fire before the controls it touches exist.
        if (UvScaleLabel == null) return;
        bool on = UvOverrideCheck.IsChecked == true;
        UvScaleUBox.IsEnabled = on;
        UvScaleVBox.IsEnabled = on;
        if (on)
        {
            // Checking the override fills the fields with the entry size, when known.
            if (!_loading && _typicalTileFeet != null)
            {
                UvScaleUBox.Text = Format(_typicalTileFeet.Value);
                UvScaleVBox.Text = Format(_typicalTileFeet.Value);
            }
            UvScaleLabel.Text = _typicalTileFeet != null
                ? "Repeats per ft · entered at " + Format(_typicalTileFeet.Value) + " ft — override if you re-entered the size."
                : "Repeats per ft · one material tile each.";
        }
        else
        {
            UvScaleLabel.Text = "Set the texture scale to write once per face.";
        }
    }

    /// <summary>Object properties only apply per element — dim it while One file is chosen.</summary>
    private void OnSplitChanged(object? sender, RoutedEventArgs e)
    {
        if (PropertiesCheck == null) return;
        bool split = SplitCheck.IsChecked == true;
        PropertiesCheck.IsEnabled = split;
        // Clearing the box as well as dimming it keeps ExportProperties false whenever split is
        // off.
        if (!split) PropertiesCheck.IsChecked = false;
    }

    private void RefreshCompressionAvailability()
    {
        var root = (OptimizerRootBox.Text ?? string.Empty).Trim();

        // Offer Draco only when the configured folder holds a usable tool.
        var probe = Core.Settings.Load();
        // The probe is the stored settings with only the optimizer root swapped for the typed
        // folder.
        probe.OptimizerRoot = root;
        var candidate = Publishing.PublishService.ConfigureOptimizer(probe);
        // A passthrough optimizer does no compression, so it counts as unavailable just as a null
        // one does.
        _optimizerAvailable = candidate is not null
                              && candidate is not PassthroughOptimizer
                              && candidate.IsAvailable;

        CompDracoRadio.IsEnabled = _optimizerAvailable;

        // With no folder, or a folder that does not work, None is forced even when Draco came in
        // checked.
        if (string.IsNullOrEmpty(root))
        {
            CompNoneRadio.IsChecked = true;
            CompressionNote.Text = "Choose your gltf-pipeline folder to enable Draco compression.";
        }
        else if (!_optimizerAvailable)
        {
            CompNoneRadio.IsChecked = true;
            CompressionNote.Text = candidate?.UnavailableReason
                                   ?? "The optimizer is not available — check the folder you chose.";
        }
        else
        {
            CompressionNote.Text = "Compression is applied when the file is written.";
        }
    }

    private void OnOptimizerRootChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // In options-only mode the compression section is hidden, so the folder is never probed.
        if (_suppressOptimizerReload || _optionsOnly)
            return;
        RefreshCompressionAvailability();
    }

    private void OnBrowseOptimizer(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose your gltf-pipeline folder",
            Filter = "gltf-pipeline (*.cmd;*.bat;*.ps1;*.js)|"
                     + "gltf-pipeline.cmd;gltf-pipeline.bat;gltf-pipeline.ps1;bin/gltf-pipeline.js;gltf-pipeline.js|"
                     + "All files (*.*)|*.*",
            CheckFileExists = true,
        };

        // Open the picker at the current folder when it exists.
        var current = (OptimizerRootBox.Text ?? string.Empty).Trim();
        // InitialDirectory is set only for an existing folder, so the picker is never pointed at a
        // path that is not there.
        if (current.Length > 0 && Directory.Exists(current))
            dlg.InitialDirectory = current;

        if (dlg.ShowDialog(this) != true)
            return;

        OptimizerRootBox.Text = Publishing.DracoFixOptimizer.RootOf(dlg.FileName) ?? string.Empty;
    }

    private void OnSelectInRevit(object sender, RoutedEventArgs e)
    {
	    // With a pick hook the caller handles it; otherwise close and flag the request.
	    if (RequestPick != null) { RequestPick(); return; }

	    // The flag tells the caller that the window closed to pick elements, not to cancel.
	    RequestPickInRevit = true;
	    Result = null;
	    DialogResult = false;
    }

    private void OnReset(object sender, RoutedEventArgs e)
        => Apply(new GlbExportSettings());

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Result = null;
	// With an export hook just close; otherwise close with no result.
	if (RequestExport != null) { Close(); return; }
        DialogResult = false;
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
	    // A combo with nothing selected has index -1, which is clamped to the first entry. Scale
	    // boxes that cannot be parsed fall back to 1, and move boxes to 0.
	    var settings = new GlbExportSettings
	    {
		    Format = FormatGltfRadio.IsChecked == true ? GlbFormat.Gltf : GlbFormat.Glb,
		    FlipYz = FlipYzCheck.IsChecked == true,
		    ExportNormals = NormalsCheck.IsChecked == true,
		    RelocateToOrigin = RelocateCheck.IsChecked == true,

		    Unit = Units[Math.Max(0, UnitCombo.SelectedIndex)].Item1,
		    Detail = Details[Math.Max(0, DetailCombo.SelectedIndex)].Item1,

		    MaterialMode = MatNoneRadio.IsChecked == true ? GlbMaterialMode.None
			    : MatColorsRadio.IsChecked == true ? GlbMaterialMode.Colors
			    : GlbMaterialMode.Textures,
		    UvSquareTiles = UvSquareCheck.IsChecked == true,
		    UvOverrideScale = UvOverrideCheck.IsChecked == true,
		    UvScaleU = UvOverrideCheck.IsChecked == true ? Parse(UvScaleUBox.Text, 1) : 1,
		    UvScaleV = UvOverrideCheck.IsChecked == true ? Parse(UvScaleVBox.Text, 1) : 1,

		    UvOffsetU = UvMoveCheck.IsChecked == true ? Parse(UvOffsetUBox.Text, 0) : 0,
		    UvOffsetV = UvMoveCheck.IsChecked == true ? Parse(UvOffsetVBox.Text, 0) : 0,
		    UvRotationDegrees = UvMoveCheck.IsChecked == true ? Parse(UvRotationBox.Text, 0) : 0,
		    UvFlipV = UvMoveCheck.IsChecked == true && UvFlipVCheck.IsChecked == true,

		    SplitByElement = SplitCheck.IsChecked == true,
		    ExportProperties = PropertiesCheck.IsChecked == true,
		    IncludeLinks = LinksCheck.IsChecked == true,

		    // Options-only mode keeps the incoming regime; otherwise the radios decide.
		    Compression = _optionsOnly ? _incomingCompression
			    : CompDracoRadio.IsChecked == true ? GlbCompression.Draco
			    : GlbCompression.None,
	    };
	    // Normalise runs before the result is published, so the caller only ever sees normalised
	    // settings.
	    settings.Normalise();

	    if (_optionsOnly)
	    {
		    Result = settings;
		    // Options-only mode has no source section, so the result never asks for the selection.
		    UseSelection = false;
		    if (RequestExport != null) { RequestExport(); return; }
		    DialogResult = true;
		    return;
	    }

	    Result = settings;
	    UseSelection = SourceSelectionRadio.IsChecked == true;

	    // With an export hook the caller takes over; otherwise close with OK.
	    if (RequestExport != null) { RequestExport(); return; }
	    DialogResult = true;
    }

    // Hooks for a modeless caller; when null the window closes with a dialog result.
    public System.Action? RequestExport { get; set; }
    public System.Action? RequestPick { get; set; }
    // Outputs, read once ShowDialog returns.

    // "Select in Revit" asked to go pick elements in the 3D view.
    public bool RequestPickInRevit { get; private set; }
    public GlbExportSettings? Result { get; private set; }
    public bool UseSelection { get; private set; }
	private static double Parse(string text, double fallback)
	{
		// The invariant culture makes a decimal point the only separator. "1,5" does not parse, so
		// the fallback is used. Surrounding spaces are trimmed first.
		return double.TryParse((text ?? string.Empty).Trim(),
			NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
			? v : fallback;
	}

	/// <summary>
	/// Keeps at most four decimals and drops trailing zeros. Example: 0.3048 stays 0.3048, 1.23456
	/// becomes 1.2346, and 2.0 becomes 2.
	/// </summary>
	private static string Format(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

}
