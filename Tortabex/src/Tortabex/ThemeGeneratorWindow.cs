/*
 * Lets the user pick four colours (walls, roofs, floors, highlights) from preset themes, an
 * imported reference image or hand-typed hex values, map categories to rule groups, and hand the
 * result to the caller as PresentationSettings. The caller owns all document work: it fills the
 * Request* delegates and answers through Compare, Report, SetScope, EnableRevert and SetBusy.
 * Every edit goes through SchedulePreview, which re-checks the colours and restarts a 600 ms
 * debounce timer. A preview is tagged with _previewRevision, and any later clear, busy change or
 * apply bumps that counter so a stale reply can be rejected with CurrentPreview. The same state is
 * also exposed as named companion settings whose setters report whether the value took effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Tortabex.Pet.ToolSettings;
using Tortabex.Relations;

namespace Tortabex;

/// <summary>
/// Preview, apply, revert and target changes are not performed here. The window only raises the
/// Request* delegates and then shows whatever the caller sends back.
/// </summary>
public class ThemeGeneratorWindow : Window
{
    /// <summary>
    /// Set through SetBusy. While it is true, the Targets and Revert clicks are ignored, the
    /// debounce timer is not started, BeginPreview does nothing and BtnApply_Click returns early.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Holds at most one before/after pair from Compare. It is collapsed whenever ClearComparison
    /// empties it.
    /// </summary>
    StackPanel comparison;
    TextBlock scope;
    CheckBox gradient;
    CheckBox projectLines;
    Button revert;
    ComboBox referenceChoice;
    Image referenceImage;
    /// <summary>
    /// File name of the last imported reference image. The candidate picker puts it in front of the
    /// palette key when it writes the theme description.
    /// </summary>
    string referenceFile;
    /// <summary>
    /// Snapshot of the Custom colours, assignments, details and description. It is taken when the
    /// user leaves the Custom category with valid colours and is restored when Custom is selected
    /// again.
    /// </summary>
    ThemeWindowState customDraft;
    private const string CustomCategory = "Custom";
    /// <summary>
    /// Per-category overrides keyed by category name; ExportLegend lets them override a rule's line
    /// weights and transparency. The companion setter accepts a new map only when every key already
    /// sits in some assignment group.
    /// </summary>
    internal Dictionary<string, PresentationDetail> CategoryDetails { get; private set; } = new();
    internal string StyleDescription => lblThemeDescription.Text;
    internal bool BackgroundSelected => gradient?.IsChecked == true;
    internal bool ProjectLinesSelected => projectLines?.IsChecked == true;
    /// <summary>
    /// Raised by the Revert button unless busy. The button stays disabled until the caller calls
    /// EnableRevert(true).
    /// </summary>
    internal Action RequestRevert { get; set; }
    internal void EnableRevert(bool enabled) => revert.IsEnabled = enabled;
    internal Action RequestTargets { get; set; }
    /// <summary>
    /// Called with the current revision. The caller should pass that number back through
    /// CurrentPreview before showing its result.
    /// </summary>
    internal Action<int> RequestPreview { get; set; }

    /// <summary>
    /// Reads the current colours and mappings as a Style, or reports why they are not yet usable
    /// and answers false.
    /// </summary>
    internal bool TryReadStyle(out PresentationSettings style)
    {
        // Only InvalidOperationException and ArgumentException become a reported message and a
        // false result. Any other exception escapes to the caller.
        try
        {
            style = ReadStyle();
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            style = null;
            Report(exception.Message);
            return false;
        }
    }

    PresentationSettings ReadStyle()
    {
        // ColorsValid is false while any hex box holds unparseable text, or before any colours are
        // loaded.
        if (!ColorsValid)
            throw new InvalidOperationException("Enter Walls, Roofs, Floors and Highlights as three-digit #RGB or #RRGGBB colours.");
        // While the Advanced window is open, its unsaved assignments are used in place of the
        // stored ones. The copy keeps the returned style from sharing lists with either source,
        // and any InvalidOperationException or ArgumentException from validation is reported by
        // TryReadStyle.
        var assignments = CopyAssignments(_advancedWindow?.GetAssignments() ?? CategoryAssignments);
        ThemePresets.ValidateAssignments(assignments);
        var look = PresentationLooks.For(SelectedThemeName);
        // The order matters: Walls, Roofs, Floors and Highlight become indices 0 to 3 of Colors,
        // followed by the look's natural colours. ExportLegend resolves rule.Ink and rule.Surface
        // against these indices. The arrays are cloned so later edits cannot change an already
        // returned style.
        var colors = new[] { WallsColor, RoofsColor, FloorsColor, HighlightColor }
            .Select(c => (byte[])c.Clone()).ToArray();
        return new PresentationSettings(
            SelectedThemeName,
            colors.Concat(PresentationLooks.Naturals(SelectedThemeName)).ToArray(),
            assignments,
            new(_advancedWindow?.Details ?? CategoryDetails),
            gradient.IsChecked == true,
            projectLines.IsChecked == true,
            look);
    }

    /// <summary>Rejects a reply whose window is gone or whose preview revision has since changed.</summary>
    internal bool CurrentPreview(int revision)
        => IsLoaded && revision == _previewRevision;

    /// <summary>
    /// The path is shown only as the tooltip of the preview status text.
    /// </summary>
    internal void SetDiagnostics(string path)
    {
        if (_previewStatus != null) _previewStatus.ToolTip = path;
    }

    internal void Report(string message) => SetPreviewStatus(message);

    /// <summary>
    /// Bumping the revision first invalidates any preview reply still in flight, so every caller of
    /// this method also cancels outstanding previews.
    /// </summary>
    internal void ClearComparison()
    {
        _previewRevision++;
        comparison?.Children.Clear();
        if (comparison != null) comparison.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Goes through the full SchedulePreview path, so an invalid colour set still stops the timer
    /// and shows the warning.
    /// </summary>
    internal void RefreshTarget() => SchedulePreview();

    /// <summary>
    /// The timer is stopped so a pending preview cannot run against the new document. Nothing is
    /// rescheduled; the user has to preview again.
    /// </summary>
    internal void InvalidateTarget()
    {
        _previewTimer.Stop();
        ClearComparison();
        Report("The active document changed. Preview it again.");
    }

    /// <summary>
    /// The name doubles as the tooltip because the label trims long text with an ellipsis. Pass
    /// invalidate false to change only the label.
    /// </summary>
    internal void SetScope(string name, bool invalidate = true)
    {
        scope.Text = name;
        scope.ToolTip = name;
        if (invalidate) SchedulePreview();
    }

    /// <summary>
    /// Replaces any earlier pair. The one-row grid puts Before on the left and After on the right,
    /// each scaled uniformly into a 120-pixel-high image.
    /// </summary>
    internal void Compare(string view, System.Windows.Media.Imaging.BitmapSource before,
        System.Windows.Media.Imaging.BitmapSource after)
    {
        comparison.Children.Clear();
        var pair = new UniformGrid { Rows = 1 };
        void Panel(string label, System.Windows.Media.Imaging.BitmapSource bitmap)
        {
            var stack = new StackPanel { Margin = new Thickness(2) };
            stack.Children.Add(new TextBlock { Text = label, Foreground = TortabexStyles.TextSecondaryBrush });
            stack.Children.Add(new Image { Source = bitmap, Height = 120, Stretch = Stretch.Uniform });
            pair.Children.Add(stack);
        }
        Panel("Before", before);
        Panel("After", after);
        comparison.Children.Add(pair);
        comparison.Visibility = Visibility.Visible;
        Report("Read-only preview of " + view);
    }

    /// <summary>
    /// The scope label and the comparison panel go straight into content. The action buttons,
    /// reference picker, Revert button and the two tint toggles are added to options, which already
    /// holds the colours card, and options is then wrapped in a collapsed expander appended to
    /// content.
    /// </summary>
    void AddPresentationOptions(StackPanel content, StackPanel options)
    {
        scope = new TextBlock
        {
            Text = "Applies to the active view",
            Foreground = TortabexStyles.TextSecondaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 6)
        };
        content.Children.Add(scope);

        comparison = new StackPanel { Visibility = Visibility.Collapsed };
        content.Children.Add(comparison);

        var actions = new UniformGrid { Columns = 2 };
        // The grid has two columns, so the four buttons added below form a two-by-two block.
        Button Action(string title, RoutedEventHandler handler) {
            var b = TortabexStyles.CreateStyledButton(title, false, 32, 11);
            b.Margin = new Thickness(2);
            b.Click += handler;
            actions.Children.Add(b);
            return b;
        }
        Action("Advanced", BtnAdvanced_Click);
        Action("Targets", (_, _) => { if (!_busy) RequestTargets?.Invoke(); });
        Action("Import reference", ImportReference);
        Action("Legend", ExportLegend);
        options.Children.Add(actions);
        referenceImage = new Image { Height = 64, Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
        options.Children.Add(referenceImage);
        referenceChoice = new ComboBox { Visibility = Visibility.Collapsed, ToolTip = "Candidate styles from the imported image. Change the swatches to create a custom style." };
        TortabexStyles.StyleComboBoxModern(referenceChoice, 30);
        // Choosing a candidate switches to the Custom category first, because the candidate
        // colours are not a stored preset. The category switch runs the combo handlers, which can
        // load the saved Custom draft before the candidate colours overwrite it.
        referenceChoice.SelectionChanged += (_, _) =>
        {
            // Returns on a cleared selection, which happens when Apply or
            // ThemeCombo_SelectionChanged sets SelectedIndex to -1.
            if (referenceChoice.SelectedItem is not StyleItem preset) return;
            PetSelectCategory(CustomCategory);
            // Restores the candidate should the category switch have cleared the selection.
            referenceChoice.SelectedItem = preset;
            var color = preset.Preset;
            // The colour properties are set directly rather than through the hex boxes.
            // UpdatePreviews then writes the boxes under _isUpdatingHex, so Apply does not clear
            // this picker or overwrite the description.
            WallsColor = (byte[])color.Walls.Clone();
            RoofsColor = (byte[])color.Roofs.Clone();
            FloorsColor = (byte[])color.Floors.Clone();
            HighlightColor = (byte[])color.Accent.Clone();
            // For example, a candidate keyed "Warm" from facade.png is described as "facade.png ·
            // Warm".
            lblThemeDescription.Text = referenceFile + " · " + preset.PaletteKey; UpdatePreviews();
        };
        options.Children.Add(referenceChoice);

        // Stays disabled until the caller reports something to revert through EnableRevert.
        var ActionResult = TortabexStyles.CreateStyledButton("Revert", false, 30, 11);
        revert = ActionResult;
        revert.IsEnabled = false;
        revert.Click += (_, _) => { if (!_busy) RequestRevert?.Invoke(); };
        options.Children.Add(revert);

        // Both Checked and Unchecked reschedule the preview, because either state changes the
        // style that ReadStyle builds.
        CheckBox Option(string title) {
            var box = new CheckBox { Content = title, Margin = new Thickness(2, 6, 0, 0), Foreground = TortabexStyles.TextPrimaryBrush };
            TortabexStyles.StyleToggleSwitch(box);
            box.Checked += (_, _) => SchedulePreview();
            box.Unchecked += (_, _) => SchedulePreview();
            options.Children.Add(box);
            return box;
        }

        gradient = Option("Surface tint");
        projectLines = Option("Detail-line tint");
        var expander = new System.Windows.Controls.Expander
        {
            Header = "Presentation options",
            Content = options,
            IsExpanded = false
        };
        TortabexStyles.StyleExpander(expander);
        content.Children.Add(expander);
    }

    /// <summary>
    /// Stops the timer and clears the comparison, which bumps the revision, then remembers that
    /// revision. If the window unloads or any edit bumps the revision during the background decode,
    /// the result is discarded.
    /// </summary>
    async void ImportReference(object sender, RoutedEventArgs args)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Image files (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp"
        };
        if (dialog.ShowDialog(this) != true) return;
        var path = dialog.FileName;
        // Disabling the clicked button keeps a second import from overlapping this one. The
        // finally block turns it back on on every path.
        var button = (Button)sender;
        button.IsEnabled = false;
        _previewTimer.Stop();
        ClearComparison();
        var revision = _previewRevision;
        try
        {
            (BitmapImage bitmap, List<ColorPreset> presets) = await System.Threading.Tasks.Task.Run(() =>
            {
                // The first frame is created with DelayCreation only to learn the pixel size; the
                // stream is then rewound and decoded again. OnLoad caching reads the whole image
                // before the using block disposes the stream, and Freeze lets the bitmap cross
                // from the worker thread to the UI thread.
                using var stream = File.OpenRead(path);
                var background = System.Windows.Media.Imaging.BitmapFrame.Create(stream,
                    System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                    System.Windows.Media.Imaging.BitmapCacheOption.None);
                // Only the longer side is limited to 256 pixels, and WPF keeps the aspect ratio.
                // For example, 4000×3000 decodes to 256×192 and 1000×2000 to 128×256. A square
                // image counts as horizontal.
                bool horizontal = background.PixelWidth >= background.PixelHeight;
                stream.Position = 0;
                var decoded = new System.Windows.Media.Imaging.BitmapImage();
                decoded.BeginInit();
                if (horizontal) decoded.DecodePixelWidth = 256;
                else decoded.DecodePixelHeight = 256;
                decoded.CacheOption = BitmapCacheOption.OnLoad;
                decoded.StreamSource = stream;
                decoded.EndInit();
                decoded.Freeze();
                // Colour extraction runs on the worker thread together with the decode.
                return (decoded, PresentationStyles.FromImage(decoded));
            });
            if (!IsLoaded || revision != _previewRevision) return;
            referenceFile = Path.GetFileName(path);
            referenceImage.Source = bitmap;
            referenceImage.ToolTip = referenceFile;
            referenceImage.Visibility = Visibility.Visible;
            // Each candidate is keyed by its own Description. Setting index 0 raises the picker's
            // SelectionChanged handler, which applies the first candidate straight away.
            referenceChoice.ItemsSource = presets.Select(p => new StyleItem(p.Description, p)).ToList();
            referenceChoice.Visibility = Visibility.Visible;
            referenceChoice.SelectedIndex = 0;
        }
        catch (Exception exception)
        {
            // Covers file, decode and extraction failures. A message is shown only if no newer
            // edit has superseded this import.
            if (CurrentPreview(revision)) Report("Could not import image: " + exception.Message);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Asks for the target file first, then builds the style with ReadStyle, so invalid colours end
    /// in the catch block as a reported message. The SVG is 680 wide, with a title and then one
    /// block per rule group that has categories.
    /// </summary>
    void ExportLegend(object sender, RoutedEventArgs args)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "SVG files (*.svg)|*.svg",
            FileName = "Tortabex colour legend.svg"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var style = ReadStyle();
            var ns = System.Xml.Linq.XNamespace.Get("http://www.w3.org/2000/svg");
            // Groups with no categories are left out of the legend.
            var used = style.Assignments.Where(group => group.Value.Count > 0).ToList();
            var root = new System.Xml.Linq.XElement(ns + "svg", new System.Xml.Linq.XAttribute("width", 680));
            // Vertical cursor in SVG units. Each group adds 34 and each category line adds 17. For
            // one group with two categories it goes 30, 64, 81, 98, and the final height is 118.
            int y = 30;
            // Captures y by reference, so each label is placed at the cursor's value when Label is
            // called.
            void Label(string value, int w, int size) => root.Add(new System.Xml.Linq.XElement(ns + "text",
                new System.Xml.Linq.XAttribute("x", w),
                new System.Xml.Linq.XAttribute("y", y),
                new System.Xml.Linq.XAttribute("font-size", size),
                new System.Xml.Linq.XText(value)));
            // Convert.ToHexString gives uppercase hex, so a three-byte colour {189,221,255}
            // becomes "#BDDDFF".
            string HexAt(int index) => "#" + Convert.ToHexString(style.Colors[index]);
            Label(style.Name, 15, 20);
            foreach (var group in used)
            {
                y += 34;
                var rule = PresentationRule.ForStyle(group.Key, style.Name);
                // The swatch is drawn only when the group has a rule for this style. Its top sits
                // 14 above the text baseline, it is filled with the ink colour and outlined with
                // the surface colour or nothing.
                if (rule != null) root.Add(new System.Xml.Linq.XElement(ns + "rect",
                    new System.Xml.Linq.XAttribute("x", 16),
                    new System.Xml.Linq.XAttribute("y", y - 14),
                    new System.Xml.Linq.XAttribute("width", 36),
                    new System.Xml.Linq.XAttribute("height", 16),
                    new System.Xml.Linq.XAttribute("fill", HexAt(rule.Ink)),
                    new System.Xml.Linq.XAttribute("stroke", rule.Surface == null ? "none" : HexAt(rule.Surface.Value))));
                Label(ThemePresets.RuleNameOf(group.Key), 65, 15);
                foreach (string category in group.Value.OrderBy(c => c))
                {
                    y += 17;
                    string line = category;
                    if (rule != null)
                    {
                        // A category without an entry leaves detail null, so the rule's defaults
                        // are used for every value.
                        style.Details.TryGetValue(category, out PresentationDetail detail);
                        // A category's own value wins over the rule default. For example, with no
                        // projection override and a rule LineWeight of 3, the line gains "; proj
                        // 3". When both are null the part is omitted.
                        int? v = detail?.Projection ?? rule.LineWeight;
                        if (v.HasValue) line += $"; proj {v.Value}";
                        v = detail?.Cut ?? rule.CutWeight;
                        if (v.HasValue) line += $"; cut {v.Value}";
                        v = detail?.Transparency ?? rule.Transparency;
                        if (v.HasValue) line += $"; {v.Value}% transparent";
                        if (detail?.PreserveHatch == true) line += "; hatch kept";
                        // Halftone comes only from the rule. Hatch preservation comes only from
                        // the category detail.
                        if (rule.Halftone == true) line += "; halftone";
                    }
                    Label(line, 65, 12);
                }
            }
            // The height can be set only after every row has moved the cursor.
            root.SetAttributeValue("height", y + 20);
            new System.Xml.Linq.XDocument(root).Save(dialog.FileName);
            Report("Exported colour legend.");
        }
        catch (Exception exception)
        {
            Report("Could not export legend: " + exception.Message);
        }
    }

    public byte[] WallsColor { get; private set; }
    public byte[] RoofsColor { get; private set; }
    public byte[] FloorsColor { get; private set; }
    public byte[] HighlightColor { get; private set; }
    public string SelectedThemeName { get; private set; }
    public Dictionary<string, List<string>> CategoryAssignments { get; private set; }
    /// <summary>
    /// Both conditions are needed: an empty invalid set alone is also true before the first theme
    /// has loaded any colours.
    /// </summary>
    internal bool ColorsValid => invalidColors.Count == 0 && WallsColor != null;
    
    /// <summary>
    /// Tracks the category key last chosen. The theme handler also sets it to a preset's own
    /// category or to Custom.
    /// </summary>
    private string _currentCategory = CustomCategory;
    
    private ComboBox cmbCategory;
    private ComboBox cmbTheme;
    private TextBlock lblThemeDescription;
    
    private Border wallsPreview;
    private Border roofsPreview;
    private Border floorsPreview;
    private Border highlightPreview;
    
    private TextBlock lblWallsRgb;
    private TextBlock lblRoofsRgb;
    private TextBlock lblFloorsRgb;
    private TextBlock lblHighlightRgb;

    private TextBox txtWallsHex;
    private TextBox txtRoofsHex;
    private TextBox txtFloorsHex;
    private TextBox txtHighlightHex;
    
    /// <summary>
    /// Set while code rewrites the hex boxes, so their TextChanged handlers skip Apply. Without it,
    /// UpdatePreviews would clear the reference picker and rewrite the description.
    /// </summary>
    private bool _isUpdatingHex = false;

    /// <summary>Whether the live preview runs — remembered between windows, off by default</summary>
    static bool s_livePreviewOn;
    private CheckBox _livePreviewToggle;
    private TextBlock _previewStatus;

    /// <summary>Debounce timer — one preview run, not one per colour change</summary>
    readonly System.Windows.Threading.DispatcherTimer _previewTimer;
    /// <summary>
    /// Token handed to RequestPreview. It is incremented by ClearComparison and BtnApply_Click, so
    /// a reply carrying an older number fails CurrentPreview.
    /// </summary>
    int _previewRevision;
    /// <summary>
    /// Non-null only while the Advanced dialog is open. During that time ReadStyle reads its live
    /// data and BtnApply_Click refuses to apply.
    /// </summary>
    AdvancedCategoryWindow _advancedWindow;
    /// <summary>
    /// Static, captured on Closing, so the next window opened with the state constructor reopens at
    /// the same place.
    /// </summary>
    public static WindowPlacementState LastPlacement { get; private set; }
    public WindowPlacementState CapturePlacement() => new()
    {
        Left = Left, Top = Top, Width = Width, Height = Height, WindowState = WindowState
    };

    /// <summary>
    /// The saved size is kept and the position is clamped into the current work area. For example,
    /// a work area right edge of 1920, a Width of 500 and a saved Left of 1600 give Left 1420. The
    /// right and bottom clamps run last, so a window larger than the work area ends up aligned to
    /// the right and bottom edges.
    /// </summary>
    private void RestorePlacement(WindowPlacementState state)
    {
        if (state == null) return;
        Width = state.Width;
        Height = state.Height;
        double left = state.Left;
        double top = state.Top;
        var work = SystemParameters.WorkArea;
        if (left < work.Left) left = work.Left;
        if (top < work.Top) top = work.Top;
        if (left + Width > work.Right) left = work.Right - Width;
        if (top + Height > work.Bottom) top = work.Bottom - Height;
        Left = left;
        Top = top;
        WindowState = state.WindowState;
    }
    
    Button _applyBtn;
    public Action RequestApply { get; set; }
    /// <summary>
    /// Entering busy stops the timer and clears the comparison, which also invalidates in-flight
    /// previews, and disables the whole content. Leaving busy re-enables Apply only when the
    /// colours are valid.
    /// </summary>
    public void SetBusy(bool busy)
    {
        _busy = busy;
        if (busy) { _previewTimer.Stop(); ClearComparison(); }
        if (Content is UIElement t) t.IsEnabled = !busy;
        if (_applyBtn != null) _applyBtn.IsEnabled = !busy && ColorsValid;
    }
    
    /// <summary>
    /// The timer is created before the UI because UI handlers reach SchedulePreview.
    /// PopulateCategoryCombo must run after InitializeUI: selecting the first category cascades
    /// through both combo handlers and loads that category's first theme.
    /// </summary>
    public ThemeGeneratorWindow()
    {
        Title = "Theme Generator";
        Width = 500;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ResizeMode = ResizeMode.NoResize;
        Background = TortabexStyles.BackgroundBrush;
        TortabexStyles.ApplyPixyScrollStyle(this);

        CategoryAssignments = CopyAssignments(ThemePresets.DefaultCategoryAssignments);

        _previewTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(600) };
        // The timer is stopped on its first tick, so it acts as a one-shot until SchedulePreview
        // starts it again.
        _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); RunPreview(); };

        ImportLegacyPresets();
        AttachPetSettings();
        InitializeUI();
        PopulateCategoryCombo();
        Loaded += (s, e) =>
        {
            // A Left of NaN or 0 means no placement was restored, so the window is centred in the
            // work area. For example, a 1920-wide work area at 0 and a Width of 500 give Left 710.
            if (double.IsNaN(Left) || Left == 0)
            {
                Left = (SystemParameters.WorkArea.Width - Width) / 2 + SystemParameters.WorkArea.Left;
                Top = (SystemParameters.WorkArea.Height - Height) / 2 + SystemParameters.WorkArea.Top;
            }
            // Scheduling has to wait for Loaded because SchedulePreview does not start the timer
            // before IsLoaded is true.
            if (_livePreviewToggle?.IsChecked == true) SchedulePreview();
        };
        Closing += (_, _) => LastPlacement = CapturePlacement();
        // Clearing on close bumps the revision, so a reply arriving after the window is gone is
        // ignored.
        Closed += (_, _) => { _previewTimer.Stop(); ClearComparison(); };
    }
    
    /// <summary>
    /// Copies one level deep: a null source gives an empty map and a null list becomes an empty
    /// list, so edits to the copy never reach the source. The copy uses the default case-sensitive
    /// key comparer, whatever the source used.
    /// </summary>
    static Dictionary<string, List<string>> CopyAssignments(Dictionary<string, List<string>> source)
    {
        var result = new Dictionary<string, List<string>>();
        if (source == null) return result;
        foreach (var pair in source)
            result[pair.Key] = pair.Value == null ? new List<string>() : new List<string>(pair.Value);
        return result;
    }

    /// <summary>Carries forward presets saved in the earlier preset file</summary>
    static void ImportLegacyPresets()
    {
        // The legacy file is checked only for existence, and the actual loading goes through
        // ThemePresets.LoadUserPresets. Entries missing a colour, or with fewer than three
        // components, are skipped. Roofs and accent are cloned before normalising so the loaded
        // presets are left unchanged.
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RevitPreset", "presets.json");
            if (!File.Exists(path)) return;
            var legacy = ThemePresets.LoadUserPresets();
            if (legacy.Count == 0) return;
            var existing = new List<KeyValuePair<string, Dictionary<string, string>>>();
            foreach (var pair in legacy)
            {
                var p = pair.Value;
                if (p?.Walls == null || p.Roofs == null || p.Floors == null || p.Accent == null
                    || p.Walls.Length < 3 || p.Roofs.Length < 3 || p.Floors.Length < 3
                    || p.Accent.Length < 3) continue;
                var roofs = (byte[])p.Roofs.Clone();
                var highlight = (byte[])p.Accent.Clone();
                ThemePresets.NormalizeSurfaceLightAndHighlightDarker(roofs, highlight);
                var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["category"] = CustomCategory,
                    ["walls"] = Hex(p.Walls),
                    ["roofs"] = Hex(roofs),
                    ["floors"] = Hex(p.Floors),
                    ["highlight"] = Hex(highlight)
                };
                // Assignments are stored only when the legacy preset has some, so an empty map
                // adds no key.
                if (p.CategoryAssignments != null && p.CategoryAssignments.Count > 0)
                    settings["assignments"] = ThemePresets.EncodeAssignments(p.CategoryAssignments);
                existing.Add(new KeyValuePair<string, Dictionary<string, string>>(pair.Key, settings));
            }
            // Uses the same tool key that AttachPetSettings registers under.
            ToolPresets.ImportLegacy("theme-generator", existing);
        }
        catch (Exception ex)
        {
            // Failures are only traced as a warning, so a bad legacy file never stops the window
            // from opening.
            System.Diagnostics.Trace.TraceWarning("Theme preset import failed: " + ex.Message);
        }
    }

    /// <summary>#RRGGBB for a three-byte colour, or empty when there is none</summary>
    static string Hex(byte[] c)
        => c is { Length: >= 3 } ? $"#{c[0]:X2}{c[1]:X2}{c[2]:X2}" : "";

    /// <summary>The companion's setting keys for this tool, as its schema (ThemeToolSettings) names them.</summary>
    static class PetKeys
    {
        /// <summary>
        /// Each key is computed once, when PetKeys is first used, and is then reused for every
        /// window.
        /// </summary>
        internal static readonly string TgCategory = Global.sr.epy.arh();
        internal static readonly string TgPalette = Global.sr.epy.arZ();
        internal static readonly string TgWalls = Global.sr.epy.arI();
        internal static readonly string TgRoofs = Global.sr.epy.ari();
        internal static readonly string TgFloors = Global.sr.epy.arJ();
        internal static readonly string TgHighlights = Global.sr.epy.arj();
        internal static readonly string TgAssignments = Global.sr.epy.arK();
        internal static readonly string TgDetails = Global.sr.epy.arz();
        internal static readonly string TgBackground = Global.sr.epy.aSA();
        internal static readonly string TgProjectLines = Global.sr.epy.aSa();
    }

    /// <summary>
    /// Each setting pairs a getter with a setter that answers whether the new value actually took
    /// effect. Most setters check this by reading the state back after going through the same UI
    /// path a user edit would take.
    /// </summary>
    void AttachPetSettings()
    {
        Pet.ToolSettings.PixyToolSettings.Attach(this, "theme-generator", b =>
        {
            // The getters tolerate null controls and return empty text instead.
            b.Custom(PetKeys.TgCategory, () => _currentCategory ?? "", PetSelectCategory)
             .Custom(PetKeys.TgPalette, () => SelectedThemeName ?? "", PetSelectPalette)
             .Custom(PetKeys.TgWalls, () => txtWallsHex?.Text ?? "", v => PetSetHexColor(txtWallsHex, () => WallsColor, v))
             .Custom(PetKeys.TgRoofs, () => txtRoofsHex?.Text ?? "", v => PetSetHexColor(txtRoofsHex, () => RoofsColor, v))
             .Custom(PetKeys.TgFloors, () => txtFloorsHex?.Text ?? "", v => PetSetHexColor(txtFloorsHex, () => FloorsColor, v))
             .Custom(PetKeys.TgHighlights, () => txtHighlightHex?.Text ?? "", v => PetSetHexColor(txtHighlightHex, () => HighlightColor, v));
            // One setting per styled category: the getter gives the category's rule name and the
            // setter moves it into another group.
            foreach (var (key, category) in ThemeToolSettings.StyledCategories)
                b.Custom(key, () => StyleOf(category), v => SetStyle(category, v));
            b.Custom(PetKeys.TgAssignments, () => ThemePresets.EncodeAssignments(CategoryAssignments), SetAllStyles)
             .Custom(PetKeys.TgDetails, () => System.Text.Json.JsonSerializer.Serialize(CategoryDetails),
                 json =>
                 {
                     // The whole map is rejected, and nothing changes, if it does not parse or
                     // names a category that no assignment group contains.
                     if (!PresentationDetail.TryRead(json, out var detail)
                         || detail.Keys.Any(c => !CategoryAssignments.Values.Any(group => group.Contains(c))))
                         return false;
                     CategoryDetails = detail;
                     SchedulePreview();
                     return true;
                 })
             .Custom(PetKeys.TgBackground, () => BackgroundSelected ? "True" : "False",
                 v => SetCheckBoxValue(gradient, v))
             .Custom(PetKeys.TgProjectLines, () => ProjectLinesSelected ? "True" : "False",
                 v => SetCheckBoxValue(projectLines, v))
             .Context(StyleSummary)
             .Generate("Apply",
                 () => ColorsValid ? null : "Enter Walls, Roofs, Floors and Highlights as #RGB or #RRGGBB.",
                 () => BtnApply_Click(this, new RoutedEventArgs()),
                 () => _applyBtn != null && !_applyBtn.IsEnabled);
        });
    }

    /// <summary>
    /// Matches category keys case-insensitively. If the wanted entry is already selected, the
    /// selection is cleared and set again so the combo handlers run and rebuild the theme list.
    /// Success is judged by _currentCategory afterwards, not by the index.
    /// </summary>
    private bool PetSelectCategory(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || cmbCategory == null) return false;
        if (string.Equals(_currentCategory, name, StringComparison.OrdinalIgnoreCase)) return true;
        for (int i = 0; i < cmbCategory.Items.Count; i++)
        {
            string key = ((CollectionItem)cmbCategory.Items[i]).Key;
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            {
                if (cmbCategory.SelectedIndex == i) cmbCategory.SelectedIndex = -1;
                cmbCategory.SelectedIndex = i;
                return string.Equals(_currentCategory, key, StringComparison.OrdinalIgnoreCase);
            }
        }
        return false;
    }

    /// <summary>
    /// Custom is handled by selecting its category. Any other name must be a known preset: its
    /// category is selected first, which rebuilds the theme list through the combo events, and then
    /// the matching theme is reselected. This answers true only when SelectedThemeName ends up
    /// equal to the requested name.
    /// </summary>
    private bool PetSelectPalette(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (name == CustomCategory) return PetSelectCategory(CustomCategory);
        if (!ThemePresets.Presets.TryGetValue(name, out var preset)) return false;
        string targetCategory = preset.Category;
        for (int ci = 0; ci < cmbCategory.Items.Count; ci++)
        {
            if (((CollectionItem)cmbCategory.Items[ci]).Key != targetCategory) continue;
            if (cmbCategory.SelectedIndex != ci) cmbCategory.SelectedIndex = ci; // also populates cmbTheme via event
            break;
        }
        for (int ti = 0; ti < cmbTheme.Items.Count; ti++)
        {
            var item = cmbTheme.Items[ti] as StyleItem;
            // StyleItem entries compare by palette key; any other entry compares by its ToString
            // text.
            if ((item != null ? item.PaletteKey : cmbTheme.Items[ti]?.ToString()) != name) continue;
            if (cmbTheme.SelectedIndex == ti) cmbTheme.SelectedIndex = -1;
            cmbTheme.SelectedIndex = ti;
            return SelectedThemeName == name;
        }
        return false;
    }

    /// <summary>
    /// Fails before any colours are loaded. A parsed value is written into the box as #RRGGBB,
    /// which runs the box's TextChanged handler. Success means the stored colour now equals the
    /// parsed bytes.
    /// </summary>
    private bool PetSetHexColor(TextBox box, Func<byte[]> current, string value)
    {
        if (box == null || !PresentationEvaluation.TryRgb(value?.Trim(), out var rgb))
            return false;
        if (current() == null) return false;
        box.Text = Hex(rgb);
        return current().SequenceEqual(rgb);
    }

    /// <summary>
    /// Answers the rule name of the first group containing the category, or empty text when no
    /// group has it.
    /// </summary>
    private string StyleOf(string category)
    {
        if (CategoryAssignments == null) return "";
        foreach (var pair in CategoryAssignments)
            if (pair.Value != null && pair.Value.Contains(category))
                return ThemePresets.RuleNameOf(pair.Key) ?? "";
        return "";
    }

    /// <summary>
    /// Works on a copy and then swaps the whole map in. Removing the category from every group
    /// before adding it means it ends up in exactly one group. The destination group is created
    /// when the map lacks it.
    /// </summary>
    private bool SetStyle(string category, string value)
    {
        var key = ThemePresets.RuleKeyOf(value);
        if (key == null || string.IsNullOrEmpty(category)) return false;
        var map = CopyAssignments(CategoryAssignments);
        foreach (var group in map.Values) group.RemoveAll(c => c == category);
        if (!map.TryGetValue(key, out var destination)) map[key] = destination = new List<string>();
        destination.Add(category);
        CategoryAssignments = map;
        SchedulePreview();
        return StyleOf(category) == ThemePresets.RuleNameOf(key);
    }

    /// <summary>Replaces all assignments from their encoded form</summary>
    private bool SetAllStyles(string code)
    {
        // An unparseable code leaves the current assignments untouched.
        if (!ThemePresets.TryDecodeAssignments(code, out var parsed))
            return false;
        CategoryAssignments = parsed;
        SchedulePreview();
        return true;
    }
    
    /// <summary>
    /// The parameterless constructor has already built the UI and loaded the first category's first
    /// theme. The saved palette is selected when it still names a known preset, and otherwise
    /// Custom is selected. Saved colours then override the selection's colours, and the description
    /// is applied last because the combo handlers overwrite it.
    /// </summary>
    public ThemeGeneratorWindow(ThemeWindowState lastState) : this()
    {
        if (LastPlacement != null)
            RestorePlacement(LastPlacement);
        if (lastState != null)
        {
            string lastStyle = lastState.SelectedThemeName;
            bool usableStyle = !string.IsNullOrEmpty(lastStyle)
                && lastStyle != CustomCategory
                && ThemePresets.Presets.ContainsKey(lastStyle);
            if (usableStyle) PetSelectPalette(lastStyle);
            else PetSelectCategory(CustomCategory);
            // Forced after selecting, so a missing, Custom or unknown saved name always ends up as
            // Custom.
            SelectedThemeName = usableStyle ? lastStyle : CustomCategory;

            var saved = new[] { lastState.WallsColor, lastState.RoofsColor, lastState.FloorsColor, lastState.HighlightColor };
            // All four saved colours must be three-byte arrays, or none of them is used and the
            // selected theme's colours remain. The saved arrays are used directly, not copied.
            if (saved.All(c => c != null && c.Length == 3))
            {
                WallsColor = lastState.WallsColor;
                RoofsColor = lastState.RoofsColor;
                FloorsColor = lastState.FloorsColor;
                HighlightColor = lastState.HighlightColor;
            }
            if (lastState.CategoryAssignments != null)
                CategoryAssignments = CopyAssignments(lastState.CategoryAssignments);
            CategoryDetails = lastState.CategoryDetails == null ? new() : new(lastState.CategoryDetails);
            
            // Setting these raises Checked or Unchecked, which schedules a preview.
            gradient.IsChecked = lastState.Background;
            projectLines.IsChecked = lastState.ProjectLines;
            
            UpdatePreviews();
            if (!string.IsNullOrEmpty(lastState.Description)) lblThemeDescription.Text = lastState.Description;
        }
    }
    
    /// <summary>
    /// The window grid has a header, the content stack and the action bar. The content stack holds
    /// the theme card, the live-preview row, then the scope label, comparison panel and collapsed
    /// options expander from AddPresentationOptions. The colour swatches live inside that expander.
    /// </summary>
    private void InitializeUI()
    {
        var mainGrid = new Grid();
        mainGrid.Margin = new Thickness(20);
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = PixyToolHeader.Create(new TextBlock
        {
            Text = "",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = TortabexStyles.TextPrimaryBrush
        }, out _, new Thickness(0, 0, 0, 12), "theme-generator");
        Grid.SetRow(header, 0);
        mainGrid.Children.Add(header);

        var content = new StackPanel();
        Grid.SetRow(content, 1);
        mainGrid.Children.Add(content);
        
        var themeCard = TortabexStyles.CreateCard(8);
        themeCard.Margin = new Thickness(0, 0, 0, 12);
        var themeCardGrid = new Grid();
        themeCardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The 10-pixel rows are spacers. The header sits in row 0, the category row in 2, the
        // theme row in 4 and the description in 5.
        themeCardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        themeCardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        themeCardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        themeCardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        themeCardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        themeCardGrid.Children.Add(TortabexStyles.CreateCardHeader("THEME STYLE DEFINITION", 13));

        var catGrid = new Grid();
        catGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        catGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(catGrid, 2);
        
        var catLbl = new TextBlock { Text = "Category:", VerticalAlignment = VerticalAlignment.Center, Foreground = TortabexStyles.TextPrimaryBrush };
        Grid.SetColumn(catLbl, 0);
        catGrid.Children.Add(catLbl);
        
        cmbCategory = new ComboBox { Height = 32 };
        TortabexStyles.StyleComboBoxModern(cmbCategory, 32);
        cmbCategory.SelectionChanged += CategoryCombo_SelectionChanged;
        Grid.SetColumn(cmbCategory, 1);
        catGrid.Children.Add(cmbCategory);
        
        themeCardGrid.Children.Add(catGrid);
        
        var themeGrid = new Grid();
        themeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        themeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(themeGrid, 4);
        
        var themeLbl = new TextBlock { Text = "Theme:", VerticalAlignment = VerticalAlignment.Center, Foreground = TortabexStyles.TextPrimaryBrush };
        Grid.SetColumn(themeLbl, 0);
        themeGrid.Children.Add(themeLbl);
        
        cmbTheme = new ComboBox { Height = 32 };
        TortabexStyles.StyleComboBoxModern(cmbTheme, 32);
        cmbTheme.SelectionChanged += ThemeCombo_SelectionChanged;
        Grid.SetColumn(cmbTheme, 1);
        themeGrid.Children.Add(cmbTheme);
        
        themeCardGrid.Children.Add(themeGrid);
        
        lblThemeDescription = new TextBlock
        {
            FontSize = 11,
            FontStyle = FontStyles.Italic,
            Foreground = TortabexStyles.TextSecondaryBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(80, 8, 0, 0)
        };
        Grid.SetRow(lblThemeDescription, 5);
        lblThemeDescription.Visibility = Visibility.Visible;
        themeCardGrid.Children.Add(lblThemeDescription);
        
        themeCard.Child = themeCardGrid;
        content.Children.Add(themeCard);
        
        var colorsCard = TortabexStyles.CreateCard(8);
        colorsCard.Margin = new Thickness(0, 0, 0, 12);
        var colorsCardGrid = new Grid();
        colorsCardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        colorsCardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(15) });
        colorsCardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        
        colorsCardGrid.Children.Add(TortabexStyles.CreateCardHeader("ACTIVE VIEW COLOURS (0-255)", 13));
        
        var swatchGrid = new Grid();
        swatchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        swatchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        swatchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        swatchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(swatchGrid, 2);
        
        // Each swatch is built first so its out parameters fill the fields. BindColor then ties
        // the box to its colour property through get and set lambdas.
        var wallsCol = CreateColorSwatch("Walls", out wallsPreview, out lblWallsRgb, out txtWallsHex);
        BindColor(txtWallsHex, wallsPreview, lblWallsRgb, () => WallsColor, rgb => WallsColor = rgb);
        Grid.SetColumn(wallsCol, 0);
        swatchGrid.Children.Add(wallsCol);
        
        var roofsCol = CreateColorSwatch("Roofs", out roofsPreview, out lblRoofsRgb, out txtRoofsHex);
        BindColor(txtRoofsHex, roofsPreview, lblRoofsRgb, () => RoofsColor, rgb => RoofsColor = rgb);
        Grid.SetColumn(roofsCol, 1);
        swatchGrid.Children.Add(roofsCol);
        
        var floorsCol = CreateColorSwatch("Floors", out floorsPreview, out lblFloorsRgb, out txtFloorsHex);
        BindColor(txtFloorsHex, floorsPreview, lblFloorsRgb, () => FloorsColor, rgb => FloorsColor = rgb);
        Grid.SetColumn(floorsCol, 2);
        swatchGrid.Children.Add(floorsCol);
        
        var highlightCol = CreateColorSwatch("Highlights", out highlightPreview, out lblHighlightRgb, out txtHighlightHex);
        BindColor(txtHighlightHex, highlightPreview, lblHighlightRgb, () => HighlightColor, rgb => HighlightColor = rgb);
        Grid.SetColumn(highlightCol, 3);
        swatchGrid.Children.Add(highlightCol);
        
        colorsCardGrid.Children.Add(swatchGrid);
        TortabexToolExplore.MarkPreview(swatchGrid);
        colorsCard.Child = colorsCardGrid;
        
        var options = new StackPanel();
        options.Children.Add(colorsCard);

        var liveRow = TortabexStyles.CreateLivePreviewRow(out _livePreviewToggle, out _previewStatus, "Active-view preview");
        liveRow.HorizontalAlignment = HorizontalAlignment.Stretch;
        liveRow.Margin = new Thickness(2, 0, 2, 8);
        // Starts from the remembered static state. The Checked handler does not run for this
        // initial value.
        _livePreviewToggle.IsChecked = s_livePreviewOn;
        _livePreviewToggle.ToolTip = "Show the actual result in an independent read-only 3D image and the selected view.";
        _livePreviewToggle.Checked   += (_, _) => { s_livePreviewOn = true;  SchedulePreview(); };
        // Turning the toggle off cancels the pending run, drops the shown comparison, invalidates
        // in-flight replies and blanks the status.
        _livePreviewToggle.Unchecked += (_, _) =>
        {
            s_livePreviewOn = false;
            _previewTimer.Stop();
            ClearComparison();
            SetPreviewStatus("");
        };
        content.Children.Add(liveRow);
        AddPresentationOptions(content, options);

        var actionBar = new UniformGrid { Rows = 1 };
        actionBar.Margin = new Thickness(0, 10, 0, 0);
        Grid.SetRow(actionBar, 2);
        
        var clearBtn = TortabexStyles.CreateStyledButton("Preview", false, 36, 12);
        // Previews at once, skipping the debounce, and works whether or not the live toggle is on.
        clearBtn.Click += (_, _) => { _previewTimer.Stop(); BeginPreview(); };
        actionBar.Children.Add(clearBtn);
        
        _applyBtn = TortabexStyles.CreateStyledButton("Apply", true, 36, 12);
        _applyBtn.Margin = new Thickness(6, 0, 0, 0);
        _applyBtn.Click += BtnApply_Click;
        actionBar.Children.Add(_applyBtn);
        
        mainGrid.Children.Add(actionBar);
        PixyTrialBadge.AttachToTitleBar(this, ToolFileIo.PetToolKey, "Apply");

        // Caps the height at 92% of the work area; for example, a 1040-pixel work area gives
        // 956.8. The scroll viewer takes over when the content is taller.
        MaxHeight = SystemParameters.WorkArea.Height * 0.92;
        Content = new ScrollViewer { Content = mainGrid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        TortabexWindowChrome.Apply(this, ToolFileIo.PetToolKey, false, true, false, true, true);
    }
    
    /// <summary>
    /// Seven rows: the swatch, a gap, the name, a gap, the RGB text, a gap and the hex box. The RGB
    /// text is created collapsed but is still kept up to date.
    /// </summary>
    private Grid CreateColorSwatch(string label, out Border preview, out TextBlock rgbLabel, out TextBox hexInput)
    {
        var col = new Grid();
        col.Margin = new Thickness(5);
        col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        col.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        col.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3) });
        col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        col.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        
        preview = new Border
        {
            Width = 80,
            Height = 60,
            BorderBrush = TortabexStyles.CardBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Click to open the " + label + " colour picker",
            Background = Brushes.LightGray,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        TortabexTheme.SetPreserveColors(preview, true);
        Grid.SetRow(preview, 0);
        col.Children.Add(preview);
        
        var lblText = new TextBlock
        {
            Text = label,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = TortabexStyles.TextPrimaryBrush
        };
        Grid.SetRow(lblText, 2);
        col.Children.Add(lblText);
        
        rgbLabel = new TextBlock
        {
            Text = "000,000,000",
            FontSize = 9,
            FontFamily = new FontFamily("Consolas"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = TortabexStyles.TextSecondaryBrush
        };
        Grid.SetRow(rgbLabel, 4);
        rgbLabel.Visibility = Visibility.Collapsed;
        col.Children.Add(rgbLabel);
        
        hexInput = new TextBox
        {
            Width = 80,
            Height = 24,
            FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            TextAlignment = TextAlignment.Center,
            ToolTip = "Three or six hex digits (#BDD or #BBDDFF)",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        TortabexStyles.StyleTextBoxRounded(hexInput, 32);
        Grid.SetRow(hexInput, 6);
        col.Children.Add(hexInput);
        
        return col;
    }
    
    /// <summary>
    /// Clicking the swatch opens the colour dialog and writes the choice into the box, so every
    /// change, typed or picked, goes through Apply via TextChanged.
    /// </summary>
    private void BindColor(TextBox box, Border swatch, TextBlock label, Func<byte[]> get, Action<byte[]> set)
    {
        swatch.MouseLeftButtonDown += (s, e) =>
        {
            var chosen = ShowColorDialog(get());
            if (chosen != null) box.Text = Hex(chosen);
        };

        // A valid value is stored, painted and drops the box from invalidColors. It also clears
        // the reference candidate and marks the description as custom or modified. An invalid
        // value adds the box to invalidColors and gives it a red border. Either way
        // SchedulePreview runs, and with an invalid box it stops the timer and shows a warning.
        void Apply()
        {
            if (_isUpdatingHex) return;
            if (PresentationEvaluation.TryRgb(box.Text, out var rgb))
            {
                invalidColors.Remove(box);
                box.ClearValue(Control.BorderBrushProperty);
                box.ToolTip = "Swatch or #RGB / #RRGGBB";
                set(rgb);
                swatch.Background = new SolidColorBrush(Color.FromRgb(rgb[0], rgb[1], rgb[2]));
                // Joined without padding, for example "189,221,255".
                label.Text = string.Join(",", rgb);
                if (referenceChoice?.SelectedIndex >= 0) referenceChoice.SelectedIndex = -1;
                // A preset's description gains " (modified)". A name that is neither Custom nor a
                // known preset leaves the description as it is.
                if (SelectedThemeName == CustomCategory) lblThemeDescription.Text = "Custom colour mix.";
                else if (SelectedThemeName != null && ThemePresets.Presets.TryGetValue(SelectedThemeName, out var original))
                    lblThemeDescription.Text = original.Description + " (modified)";
            }
            else
            {
                invalidColors.Add(box);
                box.BorderBrush = System.Windows.Media.Brushes.Firebrick;
                box.ToolTip = "Use three or six hexadecimal digits";
            }

            SchedulePreview();
        }

        // Runs on focus loss or Enter. Invalid text only reports a message. Valid text is
        // rewritten in the #RRGGBB form that Hex produces, under the guard so Apply does not run
        // again.
        void Commit() { if (invalidColors.Contains(box)) Report("Enter a three- or six-hex-digit colour."); else if (get() != null) { _isUpdatingHex = true; try { box.Text = Hex(get()); } finally { _isUpdatingHex = false; } } }
        box.TextChanged += (a,b) => { Apply(); };
        box.LostKeyboardFocus += (a,b) => Commit();
        // Marking Enter handled stops the key from being processed any further after the commit.
        box.KeyDown += (a,e) => { if (e.Key == System.Windows.Input.Key.Return) { Commit(); box.SelectAll(); e.Handled = true; } };
    }

    /// <summary>
    /// bool.TryParse accepts "True" or "false" in any letter case. SetCurrentValue changes the
    /// value without replacing any binding, and the Checked or Unchecked handler then schedules a
    /// preview.
    /// </summary>
    internal static bool SetCheckBoxValue(CheckBox control, string value)
    {
        if (control == null || !bool.TryParse(value, out var parsed)) return false;
        control.SetCurrentValue(ToggleButton.IsCheckedProperty, parsed);
        return control.IsChecked == parsed;
    }

    /// <summary>
    /// Plain-text context handed to the companion, one CRLF-terminated line per item. The preview
    /// line is added only while the live toggle is on.
    /// </summary>
    string StyleSummary() => string.Concat(
        !string.IsNullOrEmpty(SelectedThemeName)
            ? $"Style: {SelectedThemeName}\r\nDescription: {lblThemeDescription?.Text ?? ""}\r\n"
            : "No style selected.\r\n",
        "Scope: ",
        scope?.Text ?? "active view",
        "\r\n",
        ProjectLinesSelected ? "Surface tint: on\r\n" : "",
        _livePreviewToggle?.IsChecked == true ? "Preview: on" : "");

    /// <summary>
    /// A missing colour opens the dialog on mid grey (128,128,128). Cancelling returns null so the
    /// caller leaves the box alone.
    /// </summary>
    private byte[] ShowColorDialog(byte[] currentColor)
    {
        if (currentColor == null) currentColor = new byte[] { 128, 128, 128 };
        using var dlg = new System.Windows.Forms.ColorDialog()
        {
            FullOpen = true,
            Color = System.Drawing.Color.FromArgb(currentColor[0], currentColor[1], currentColor[2])
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            return new byte[] { dlg.Color.R, dlg.Color.G, dlg.Color.B };
        }
        return null;
    }
    
    /// <summary>
    /// The "All" entry is left out. Selecting index 0 starts the chain that loads the first theme.
    /// </summary>
    private void PopulateCategoryCombo()
    {
        cmbCategory.Items.Clear();
        foreach (var kvp in ThemePresets.ThemeCategories)
        {
            if (kvp.Key == "All") continue;
            cmbCategory.Items.Add(new CollectionItem(kvp.Key, kvp.Value.Description));
        }
        cmbCategory.SelectedIndex = 0;
    }
    
    /// <summary>
    /// Leaving Custom with valid colours saves a draft through ThemeGeneratorCommand.CaptureState,
    /// so switching back restores the mix. Rebuilding the theme list then selects and applies its
    /// first theme.
    /// </summary>
    private void CategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cmbCategory.SelectedItem is not CollectionItem item) return;
        if (SelectedThemeName == CustomCategory && ColorsValid && item.Key != CustomCategory)
            customDraft = ThemeGeneratorCommand.CaptureState(this);
        string name = item.Key;
        _currentCategory = name;
        PopulateThemeCombo(name);
    }
    
    /// <summary>
    /// Custom gets a single tagged entry. Any other category lists the presets whose Category
    /// matches exactly. Selecting the first entry applies it, and an empty list leaves the colours
    /// unchanged.
    /// </summary>
    private void PopulateThemeCombo(string categoryName)
    {
        cmbTheme.Items.Clear();
        if (categoryName == CustomCategory)
        {
            cmbTheme.Items.Add(new ComboBoxItem { Content = "Custom Selection", Tag = CustomCategory });
        }
        else
        {
            foreach (var p in ThemePresets.Presets.Where(p => p.Value.Category == categoryName))
            {
                cmbTheme.Items.Add(new StyleItem(p.Key, p.Value));
            }
        }
        
        if (cmbTheme.Items.Count > 0) cmbTheme.SelectedIndex = 0;
    }
    
    /// <summary>
    /// The key comes from a StyleItem, or from the Tag of the Custom entry. Custom restores the
    /// saved draft if there is one and otherwise keeps the current colours. A preset replaces the
    /// colours, assignments and details.
    /// </summary>
    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cmbTheme.SelectedItem == null) return;
        
        string kvKey;
        if (cmbTheme.SelectedItem is StyleItem item) kvKey = item.PaletteKey;
        else kvKey = (cmbTheme.SelectedItem as ComboBoxItem)?.Tag as string;
        // Any non-Custom category drops the reference candidate, because a preset is now in charge
        // of the colours.
        if (_currentCategory != CustomCategory && referenceChoice != null) referenceChoice.SelectedIndex = -1;
        
        if (kvKey == CustomCategory)
        {
            SelectedThemeName = CustomCategory;
            _currentCategory = CustomCategory;
            lblThemeDescription.Text = "Create a custom color palette.";
            if (customDraft != null)
            {
                WallsColor = customDraft.WallsColor;
                RoofsColor = customDraft.RoofsColor;
                FloorsColor = customDraft.FloorsColor;
                HighlightColor = customDraft.HighlightColor;
                CategoryAssignments = CopyAssignments(customDraft.CategoryAssignments);
                CategoryDetails = new(customDraft.CategoryDetails);
                lblThemeDescription.Text = customDraft.Description;
            }
            UpdatePreviews();
        }
        else if (ThemePresets.Presets.TryGetValue(kvKey, out var preset))
        {
            _currentCategory = preset.Category;
            SelectedThemeName = kvKey;
            lblThemeDescription.Text = preset.Description;
            // Cloned so that editing the swatches never changes the shared preset.
            WallsColor = (byte[])preset.Walls.Clone();
            RoofsColor = (byte[])preset.Roofs.Clone();
            FloorsColor = (byte[])preset.Floors.Clone();
            HighlightColor = (byte[])preset.Accent.Clone();
            // Roof and highlight values are adjusted only for themes without a presentation look.
            if (PresentationLooks.For(kvKey) is null) ThemePresets.NormalizeSurfaceLightAndHighlightDarker(RoofsColor, HighlightColor);
            if (preset.CategoryAssignments != null && preset.CategoryAssignments.Count > 0)
                CategoryAssignments = CopyAssignments(preset.CategoryAssignments);
            else
                CategoryAssignments = CopyAssignments(ThemePresets.DefaultCategoryAssignments);
            // Cleared in place, so per-category overrides never carry from one preset to another.
            CategoryDetails.Clear();
            UpdatePreviews();
        }
    }
    
    /// <summary>
    /// Does nothing until WallsColor is set and assumes the other three are set with it. The boxes
    /// are rewritten only when no rewrite is already running. Because they then hold valid text,
    /// every box leaves invalidColors and loses its red border.
    /// </summary>
    private void UpdatePreviews()
    {
        if (WallsColor == null) return;
        
        wallsPreview.Background = new SolidColorBrush(Color.FromRgb(WallsColor[0], WallsColor[1], WallsColor[2]));
        roofsPreview.Background = new SolidColorBrush(Color.FromRgb(RoofsColor[0], RoofsColor[1], RoofsColor[2]));
        floorsPreview.Background = new SolidColorBrush(Color.FromRgb(FloorsColor[0], FloorsColor[1], FloorsColor[2]));
        highlightPreview.Background = new SolidColorBrush(Color.FromRgb(HighlightColor[0], HighlightColor[1], HighlightColor[2]));
        
        lblWallsRgb.Text = $"{WallsColor[0]},{WallsColor[1]},{WallsColor[2]}";
        lblRoofsRgb.Text = $"{RoofsColor[0]},{RoofsColor[1]},{RoofsColor[2]}";
        lblFloorsRgb.Text = $"{FloorsColor[0]},{FloorsColor[1]},{FloorsColor[2]}";
        lblHighlightRgb.Text = $"{HighlightColor[0]},{HighlightColor[1]},{HighlightColor[2]}";
        
        if (!_isUpdatingHex)
        {
            _isUpdatingHex = true;
            txtWallsHex.Text = ToHexString(WallsColor);
            txtRoofsHex.Text = ToHexString(RoofsColor);
            txtFloorsHex.Text = ToHexString(FloorsColor);
            txtHighlightHex.Text = ToHexString(HighlightColor);
            _isUpdatingHex = false;
            foreach (var box in invalidColors)
            {
                box.ClearValue(Control.BorderBrushProperty);
                box.ToolTip = "Swatch or #RGB / #RRGGBB";
            }
            invalidColors.Clear();
        }
        
        // Runs even when the boxes were not rewritten, so every colour change reaches the preview
        // and the Apply button state.
        SchedulePreview();
    }
    
    /// <summary>
    /// Same #RRGGBB format as Hex.
    /// </summary>
    private string ToHexString(byte[] color)
    {
        if (color == null || color.Length < 3) return "";
        return $"#{color[0]:X2}{color[1]:X2}{color[2]:X2}";
    }
    
    /// <summary>Colour boxes currently holding something that is not a colour</summary>
    readonly HashSet<TextBox> invalidColors = new();

    /// <summary>
    /// While the modal page is open, its edits trigger previews through AssignmentsChanged and
    /// ReadStyle reads its live data. Only a true result copies the assignments and details back,
    /// and the preview is rescheduled however the page closes.
    /// </summary>
    private void BtnAdvanced_Click(object sender, RoutedEventArgs e)
    {
        var advancedWindow = new AdvancedCategoryWindow(CategoryAssignments, CategoryDetails);
        advancedWindow.AssignmentsChanged += SchedulePreview;
        _advancedWindow = advancedWindow;
        TortabexPageHost.ShowModal(this, advancedWindow, "Advanced assignment",
            result => {
                // The reference check keeps the closing of an older page from clearing the field
                // for a newer one.
                if (ReferenceEquals(_advancedWindow, advancedWindow)) _advancedWindow = null;
                advancedWindow.AssignmentsChanged -= SchedulePreview;
                if (result == true) { CategoryAssignments = advancedWindow.GetAssignments(); CategoryDetails = new(advancedWindow.Details); }
                SchedulePreview();
            }, TortabexPageFit.None);
    }

    /// <summary>
    /// Drops any shown comparison, re-checks the colours and restarts the debounce timer when the
    /// live preview is on.
    /// </summary>
    void SchedulePreview()
    {
        // Also decides whether Apply is enabled. Stopping and restarting the timer is the
        // debounce, and a run starts only when not busy, the toggle is on and the window is
        // loaded.
        ClearComparison();
        Report("");
        if (_applyBtn != null) _applyBtn.IsEnabled = !_busy && ColorsValid;
        if (!ColorsValid)
        {
            _previewTimer?.Stop();
            Report("Enter a valid four-colour theme before previewing it.");
            return;
        }
        if (!_busy && _previewTimer != null && _livePreviewToggle?.IsChecked == true && IsLoaded)
        {
            _previewTimer.Stop();
            _previewTimer.Start();
        }
    }

    /// <summary>Timer entry: preview only when the toggle is on</summary>
    void RunPreview()
    {
        // Checked again at tick time because the toggle may have been turned off after the timer
        // started.
        if (_livePreviewToggle?.IsChecked != true) return;
        BeginPreview();
    }

    /// <summary>Asks the host for a preview tagged with the current revision.</summary>
    void BeginPreview()
    {
        // ClearComparison does not touch the status text, so "Previewing…" stays visible. It bumps
        // the revision, so the caller receives a fresh token.
        if (!ColorsValid || _busy) return;
        if (RequestPreview == null) { Report("Reopen Theme Generator to preview safely."); return; }
        Report("Previewing…");
        ClearComparison();
        RequestPreview(_previewRevision);
    }

    private void SetPreviewStatus(string message)
    {
        if (_previewStatus != null) _previewStatus.Text = message ?? "";
    }
    
    /// <summary>
    /// The timer is stopped and the revision bumped before the busy check, so any preview in flight
    /// is ignored even when the click changes nothing. Applying is refused while the Advanced page
    /// is open.
    /// </summary>
    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        if (!ColorsValid)
        {
            ModernMessageBox.Show("Enter Walls, Roofs, Floors and Highlights as #RGB or #RRGGBB colours.", "Theme Generator",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _previewTimer?.Stop();
        _previewRevision++;
        if (_busy) return;
        if (_advancedWindow != null)
        {
            Report("Finish or cancel Advanced assignment before changing the view.");
            return;
        }
        if (RequestApply == null) { Report("Reopen Theme Generator to apply safely."); return; }
        RequestApply();
    }
    
    /// <summary>
    /// Shows one chip per preset colour before the name, so every preset colour needs at least
    /// three bytes. ToString returns "name · description".
    /// </summary>
    sealed class StyleItem : ComboBoxItem
    {
        readonly string kvKey;
        readonly ColorPreset preset;
        internal string PaletteKey => kvKey;
        internal ColorPreset Preset => preset;
        readonly string label;

        internal StyleItem(string name, ColorPreset preset)
        {
            kvKey = name;
            this.preset = preset;
            label = name + " · " + preset.Description;
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (byte[] c in new[] { preset.Walls, preset.Roofs, preset.Floors, preset.Accent })
                content.Children.Add(new Border
                {
                    Width = 11, Height = 14,
                    Background = new SolidColorBrush(Color.FromRgb(c[0], c[1], c[2]))
                });
            content.Children.Add(new TextBlock
            {
                Text = name, Margin = new Thickness(8, 0, 0, 0),
                Foreground = TortabexStyles.TextPrimaryBrush
            });
            Content = content;
            ToolTip = preset.Description;
        }

        public override string ToString() => label;
    }
    
    /// <summary>
    /// Key is the category name that the handlers compare against. ToString gives "key ·
    /// description".
    /// </summary>
    sealed record CollectionItem(string Key, string Description)
    {
        public override string ToString() => Key + " · " + Description;
    }
}
