/*
 * Collects the choices for publishing a model: the source (a new export from Revit or a cached or
 * browsed .glb file), a display name, a size budget, real scale, an optimizer folder and the
 * export detail. OnLoaded fills the controls from the Settings object. Handlers write edits
 * straight back into that same object and save it. Publish and Cancel leave a PublishRequest or
 * null in Request, then either call RequestPublish when the window is used modelessly or set
 * DialogResult when it is shown as a dialog. Select in Revit follows the same two paths through
 * RequestPick or the RequestPickInRevit flag. The static ChoosePublicationRecovery moves a
 * Yes/No/Cancel prompt onto the application dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DalvaLia.Core;
using DalvaLia.Publishing;
using DalvaLia.Revit;
using Tortabex;

namespace DalvaLia.UI
{
    public partial class PublishWindow : Window
    {
        /// <summary>
        /// OnPublish fills this with the built request, and Cancel or a Revit pick sets it back to
        /// null, so a caller reads it only after RequestPublish fires or the dialog returns.
        /// </summary>
        public PublishRequest Request { get; private set; }
        /// <summary>
        /// Becomes true only when Select in Revit is used with no RequestPick callback, and the
        /// dialog then closes with DialogResult false.
        /// </summary>
        public bool RequestPickInRevit { get; private set; }

        /// <summary>
        /// Invoked instead of setting DialogResult, so the window can stay modeless.
        /// </summary>
        public Action RequestPublish { get; set; }
        /// <summary>
        /// When set, Select in Revit calls this and the window stays open; when null, the dialog
        /// closes instead.
        /// </summary>
        public Action RequestPick { get; set; }
        /// <summary>
        /// Either the instance the caller passed in or a freshly loaded one; handlers mutate and
        /// save it in place, so EditedSettings hands back that same object with the edits.
        /// </summary>
        private readonly Settings _settings;
        public Settings EditedSettings { get { return _settings; } }
        private readonly bool _hasActiveThreeDView;
        private readonly bool _canPickInRevit;
        /// <summary>
        /// Can change after construction through UpdateSelectionCount.
        /// </summary>
        private int _selectionCount;
        /// <summary>
        /// The cached or browsed .glb currently chosen; its existence is checked again in
        /// UpdateFooter and OnPublish because the file may vanish.
        /// </summary>
        private string _pickedPath;
        private string _prefillName;
        /// <summary>
        /// True while LoadDetailCombo sets the selection from code, so OnDetailChanged does not
        /// write that value back into the settings.
        /// </summary>
        private bool _loadingDetail;

        public PublishWindow(Settings settings, bool hasActiveThreeDView, int selectionCount = 0,
            bool canPickInRevit = true, string prefillName = null)
        {
            InitializeComponent();
            PixyWindowChrome.Apply(this, UiText.Publish_Title);
            _settings = settings ?? Settings.Load();
            _hasActiveThreeDView = hasActiveThreeDView;
            _selectionCount = selectionCount;
            _canPickInRevit = canPickInRevit;
            _prefillName = prefillName;

            // Controls are filled in OnLoaded rather than here, because the cache list and the
            // prefill depend on the order of steps taken there.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Yes maps to Resume and No to StartNew; any other result, such as closing the box, maps
        /// to Cancel.
        /// </summary>
        public static PublicationRecoveryChoice ChoosePublicationRecovery(string displayName)
        {
            System.Func<PublicationRecoveryChoice> ask = () => ModernMessageBox.Show(
                UiText.Publish_RecoveryPrompt + displayName + UiText.Publish_RecoveryPromptEnd,
                UiText.Publish_RecoveryTitle, MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question) switch
            {
                MessageBoxResult.Yes => PublicationRecoveryChoice.Resume,
                MessageBoxResult.No => PublicationRecoveryChoice.StartNew,
                _ => PublicationRecoveryChoice.Cancel,
            };

            // With no running WPF application there is no dispatcher, so the method answers Cancel
            // without asking; from another thread Invoke blocks until the user answers.
            Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return PublicationRecoveryChoice.Cancel;
            return dispatcher.CheckAccess() ? ask() : dispatcher.Invoke(ask);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Selecting the newest cached file raises OnCachedSelectionChanged, which sets
            // _pickedPath and fills the name box if it is empty.
            PopulateCache();
            ApplySourceAvailability();
            BudgetBox.Text = _settings.PublishMaxSizeMb.ToString(UiText.FmtSizeMb);
            RealScaleCheck.IsChecked = _settings.PublishRealScale;
            // The prefill runs after the cache list is filled, so it replaces any name taken from
            // the newest cached file.
            if (!string.IsNullOrWhiteSpace(_prefillName)) NameBox.Text = _prefillName;
            OptimizerRootBox.Text = _settings.OptimizerRoot ?? string.Empty;
            CostNote.Text = UiText.Publish_CostNotePrefix + PixyCosts.Describe(5) + UiText.Publish_CostNoteSuffix;
            RefreshOptimizerNote();
            PixelBalanceChip pixelChip = new PixelBalanceChip();
            // The in-window host stays collapsed because the chip is attached to the title bar,
            // and the lambda supplies its cost text.
            PixelChipHost.Visibility = Visibility.Collapsed;
            pixelChip.AttachToTitleBar(this,
                () => UiText.Publish_Cost + PixyCosts.Describe(5)
                    + UiText.Publish_CostEnd);
            RefreshAccountUi();
            LoadDetailCombo();
            RefreshAdvancedSummary();
            UpdateFooter();
        }

        private void LoadDetailCombo()
        {
            if (DetailCombo == null) return;
            _loadingDetail = true;
            try
            {
                // Enum names are added only once; later calls just reselect the current setting.
                if (DetailCombo.Items.Count == 0)
                {
                    foreach (GlbDetail d in System.Enum.GetValues(typeof(GlbDetail)))
                        DetailCombo.Items.Add(d.ToString());
                }
                // Selects by enum name, and falls back to the first entry when the stored value is
                // not in the list.
                DetailCombo.SelectedItem = _settings.GlbExport.Detail.ToString();
                if (DetailCombo.SelectedIndex < 0) DetailCombo.SelectedIndex = 0;
            }
            finally { _loadingDetail = false; }
        }

        private void OnDetailChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingDetail) return;
            string label = DetailCombo?.SelectedItem as string;
            if (label == null) return;
            GlbDetail parsed;
            // The items are enum names, so parsing the label gives back the selected GlbDetail
            // value.
            if (System.Enum.TryParse(label, out parsed))
            {
                _settings.GlbExport.Detail = parsed;
                RefreshAdvancedSummary();
            }
        }

        private void RefreshAccountUi()
        {
        }

        /// <summary>
        /// Lists the .glb files in the cache directory, newest by creation time first, and selects
        /// the newest; a missing directory leaves the list empty, and an exception stops the fill
        /// silently.
        /// </summary>
        private void PopulateCache()
        {
            CachedCombo.Items.Clear();
            try
            {
                if (!Directory.Exists(Settings.CacheDirectory)) return;
                foreach (string file in Directory
                             .GetFiles(Settings.CacheDirectory, "*.glb")
                             .OrderByDescending(f => File.GetCreationTimeUtc(f))
                             .ToList())
                {
                    CachedCombo.Items.Add(new CacheEntry(file));
                }
                if (CachedCombo.Items.Count > 0) CachedCombo.SelectedIndex = 0;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// With no active 3D view the cached source is forced. With one, a selection count above
        /// zero forces the Revit source, while a count of zero picks Revit only if cached is not
        /// already checked, so a rerun from UpdateSelectionCount keeps the user's cached choice.
        /// </summary>
        private void ApplySourceAvailability()
        {
            if (!_hasActiveThreeDView)
            {
                SourceRevitRadio.IsEnabled = false;
                SourceRevitRadio.IsChecked = false;
                SourceCachedRadio.IsChecked = true;
                SelectInRevitButton.Visibility = _canPickInRevit ? Visibility.Visible : Visibility.Collapsed;
                // When picking is allowed but there is no 3D view, the button stays visible but
                // disabled.
                SelectInRevitButton.IsEnabled = false;
                RevitSourceNote.Text = UiText.Publish_NoThreeDHint;
                SourceRevitRadio.ToolTip = UiText.Publish_NoReexportTooltip;
                return;
            }

            SelectInRevitButton.Visibility = _canPickInRevit ? Visibility.Visible : Visibility.Collapsed;
            SelectInRevitButton.IsEnabled = true;
            if (_selectionCount > 0)
            {
                RevitSourceTitle.Text = UiText.Publish_ElementsSelected + _selectionCount.ToString(UiText.FmtCount) + UiText.Publish_ElementsSelectedEnd;
                RevitSourceNote.Text = UiText.Publish_ElementsSelectedNote;
                SourceRevitRadio.ToolTip = UiText.Publish_ExportThisTooltip;
                SourceRevitRadio.IsChecked = true;
            }
            else
            {
                RevitSourceTitle.Text = UiText.Publish_ExportThis;
                RevitSourceNote.Text = UiText.Publish_ExportThisNote;
                SourceRevitRadio.ToolTip = UiText.Publish_ExportThisTooltipEmpty;
                if (!SourceCachedRadio.IsChecked.GetValueOrDefault()) SourceRevitRadio.IsChecked = true;
            }
        }

        private void OnAdvancedOptions(object sender, RoutedEventArgs e)
        {
            // Edits the current GlbExport; on OK with a result it replaces the settings, reloads
            // the detail combo so the combo matches, and saves. The summary is refreshed either
            // way.
            ExportGlbWindow win = new ExportGlbWindow(_settings.GlbExport, 0, false, null, true)
            {
                Owner = this
            };
            if (win.ShowDialog() == true && win.Result != null)
            {
                _settings.GlbExport = win.Result;
                LoadDetailCombo();
                _settings.Save();
            }
            RefreshAdvancedSummary();
        }

        /// <summary>
        /// Lists only the options that differ from the values tested here. For example,
        /// MaterialMode Colors, UvSquareTiles false and Detail High give three parts joined by the
        /// separator, with the last one written as "high" in lowercase; when nothing differs, the
        /// default text is shown.
        /// </summary>
        private void RefreshAdvancedSummary()
        {
            GlbExportSettings e = _settings.GlbExport;
            if (e == null) { AdvancedSummary.Text = string.Empty; return; }
            List<string> bits = new List<string>();
            if (e.MaterialMode != GlbMaterialMode.Textures)
                bits.Add(e.MaterialMode == GlbMaterialMode.Colors ? UiText.Publish_Footprint_Colors : UiText.Publish_Footprint_Flat);
            if (!e.UvSquareTiles) bits.Add(UiText.Publish_Footprint_Stretch);
            // Only the U scale appears in the summary.
            if (e.UvOverrideScale) bits.Add(UiText.Glb_Tile + e.UvScaleU.ToString(UiText.FmtShortScale) + UiText.Publish_Footprint_Ft);
            if (e.UvOffsetU != 0 || e.UvOffsetV != 0) bits.Add(UiText.Publish_Footprint_Offset + e.UvOffsetU.ToString(UiText.FmtShortScale) + UiText.Publish_Footprint_CommaSep + e.UvOffsetV.ToString(UiText.FmtShortScale) + UiText.Publish_Footprint_Ft);
            if (e.UvRotationDegrees != 0) bits.Add(UiText.Publish_Footprint_Rotate + e.UvRotationDegrees.ToString(UiText.FmtSizeMb) + UiText.Publish_Footprint_Degrees);
            if (e.UvFlipV) bits.Add(UiText.Publish_Footprint_FlipV);
            if (e.Detail != GlbDetail.Medium) bits.Add(UiText.Publish_Footprint_Detail + e.Detail.ToString().ToLowerInvariant());
            if (e.SplitByElement) bits.Add(UiText.Publish_Footprint_SplitByElem);
            if (!e.IncludeLinks) bits.Add(UiText.Publish_Footprint_NoLinks);
            if (!e.ExportNormals) bits.Add(UiText.Publish_Footprint_NoNormals);
            if (!e.RelocateToOrigin) bits.Add(UiText.Publish_Footprint_NoMove);
            if (!e.FlipYz) bits.Add(UiText.Publish_Footprint_BIM);
            AdvancedSummary.Text = bits.Count == 0
                ? UiText.Publish_Footprint_Default
                : UiText.Publish_Footprint_Bind + string.Join(UiText.Publish_Footprint_Separator, bits);
        }

        private void OnSelectInRevit(object sender, RoutedEventArgs e)
        {
            // Saves the form before handing control to Revit so the values survive the window
            // closing; the budget is clamped to 1–500 MB.
            _settings.PublishMaxSizeMb = ParseDouble(BudgetBox.Text, _settings.PublishMaxSizeMb, 1, 500);
            _settings.PublishRealScale = RealScaleCheck.IsChecked == true;
            _settings.OptimizerRoot = (OptimizerRootBox.Text ?? string.Empty).Trim();
            _settings.Save();
            if (RequestPick != null) { RequestPick(); return; }
            RequestPickInRevit = true;
            Request = null;
            DialogResult = false;
        }

        private void OnCachedSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CacheEntry entry = CachedCombo.SelectedItem as CacheEntry;
            if (entry != null)
            {
                _pickedPath = entry.Path;
                // The name is filled only when it is empty, so a name the user typed is kept.
                if (string.IsNullOrWhiteSpace(NameBox.Text)) NameBox.Text = entry.DisplayName;
            }
            UpdateFooter();
        }

        private void RefreshOptimizerNote()
        {
            // Writes the trimmed root into the settings without saving, then asks PublishService
            // which optimizer that gives; PassthroughOptimizer means none is set up.
            _settings.OptimizerRoot = (OptimizerRootBox.Text ?? string.Empty).Trim();
            IGlbOptimizer optimizer = PublishService.ConfigureOptimizer(_settings);
            if (optimizer is PassthroughOptimizer)
            {
                OptimizerNote.Text = UiText.Publish_OptSetupOptional;
            }
            else
            {
                OptimizerNote.Text = optimizer.IsAvailable
                    ? UiText.Publish_OptReady + optimizer.Name + UiText.Publish_OptOk
                    : optimizer.Name + UiText.Publish_OptUnavailable + optimizer.UnavailableReason;
            }
        }

        private void OnBrowseOptimizer(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = UiText.Publish_FolderHint,
                Filter = UiText.Publish_OptFilter,
                CheckFileExists = true
            };
            if (!string.IsNullOrWhiteSpace(OptimizerRootBox.Text) && Directory.Exists(OptimizerRootBox.Text))
                dialog.InitialDirectory = OptimizerRootBox.Text;
            if (dialog.ShowDialog(this) != true) return;
            // RootOf maps the chosen file to its root folder, and a null result clears the box.
            OptimizerRootBox.Text = DracoFixOptimizer.RootOf(dialog.FileName) ?? string.Empty;
            RefreshOptimizerNote();
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = UiText.Publish_ImportGlb,
                Filter = UiText.Publish_GlbFilter,
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true) return;
            CacheEntry entry = new CacheEntry(dialog.FileName);
            // The browsed file goes to the top of the list without being copied; setting
            // SelectedIndex raises OnCachedSelectionChanged, and the name is then overwritten even
            // if the user had typed one.
            CachedCombo.Items.Insert(0, entry);
            CachedCombo.SelectedIndex = 0;
            _pickedPath = entry.Path;
            NameBox.Text = entry.DisplayName;
            SourceCachedRadio.IsChecked = true;
            UpdateFooter();
        }

        private void UpdateFooter()
        {
            if (SourceCachedRadio.IsChecked == true)
            {
                if (string.IsNullOrEmpty(_pickedPath) || !File.Exists(_pickedPath))
                {
                    FooterNote.Text = UiText.Publish_NoModelHint;
                    return;
                }
                long bytes = new FileInfo(_pickedPath).Length;
                // The size is shown in MB; for example, 3,145,728 bytes / 1,048,576 gives 3.0.
                FooterNote.Text = Path.GetFileName(_pickedPath) + UiText.Publish_FooterDot
                    + (bytes / (1024.0 * 1024.0)).ToString(UiText.FmtHeightMeters) + UiText.Publish_FooterMb + UiText.Publish_Footer1Credit;
            }
            else
            {
                FooterNote.Text = UiText.Publish_FooterRevitHint;
            }
        }

        private void OnPublish(object sender, RoutedEventArgs e)
        {
            bool cached = SourceCachedRadio.IsChecked == true;
            // Only the cached source needs a file that exists now; the Revit source exports later.
            if (cached && (string.IsNullOrEmpty(_pickedPath) || !File.Exists(_pickedPath)))
            {
                ModernMessageBox.Show(UiText.Publish_NoModelHint, UiText.Pub_Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string typed = (NameBox.Text ?? string.Empty).Trim();
            // An empty name falls back to the file name without its extension, so "tower.glb"
            // gives "tower"; for a Revit export the this-view text is used.
            if (typed.Length == 0)
                typed = cached && _pickedPath != null
                    ? Path.GetFileNameWithoutExtension(_pickedPath) : UiText.UploadBrowser_ThisView;

            _settings.PublishMaxSizeMb = ParseDouble(BudgetBox.Text, _settings.PublishMaxSizeMb, 1, 500);
            _settings.PublishRealScale = RealScaleCheck.IsChecked == true;
            _settings.OptimizerRoot = (OptimizerRootBox.Text ?? string.Empty).Trim();
            PublishService.ConfigureOptimizer(_settings);
            _settings.Save();

            // Sign-in is skipped when the token comes from the environment; a cancelled sign-in
            // ends without building a Request, although the settings above are already saved.
            if (!_settings.PublishTokenIsFromEnvironment && !PixyCloudAuth.IsSignedIn(_settings))
            {
                CloudSignInWindow signIn = new CloudSignInWindow(_settings) { Owner = this };
                if (signIn.ShowDialog() != true) return;
                RefreshAccountUi();
            }
            // When the environment variable is blank, a stored endpoint that differs from the
            // default is reset to the default and saved.
            if (string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable(UiText.PublishEnvVar))
                && !string.Equals(_settings.PublishEndpoint, UiText.Publish_DefaultEndpoint, StringComparison.OrdinalIgnoreCase))
            {
                _settings.PublishEndpoint = UiText.Publish_DefaultEndpoint;
                _settings.Save();
            }

            Request = new PublishRequest
            {
                Source = cached ? PublishSource.CachedGlb : PublishSource.NewExport,
                GlbPath = cached ? _pickedPath : null,
                DisplayName = typed,
                RealScale = _settings.PublishRealScale,
                TargetBytes = (long)(_settings.PublishMaxSizeMb * 1024 * 1024),
                Project = Settings.ActiveProjectName
            };
            // In modeless use the callback runs and the window is not closed here.
            if (RequestPublish != null) { RequestPublish(); return; }
            DialogResult = true;
        }

        /// <summary>
        /// Before the window has loaded, the count is only stored, and OnLoaded applies it later.
        /// </summary>
        public void UpdateSelectionCount(int count)
        {
            _selectionCount = count;
            if (IsLoaded) ApplySourceAvailability();
        }

        public string TypedDisplayName { get { return (NameBox?.Text ?? string.Empty).Trim(); } }
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Request = null;
            // A window shown modelessly cannot take a DialogResult, so it is closed directly
            // instead.
            if (RequestPublish != null) { Close(); return; }
            DialogResult = false;
        }

        /// <summary>
        /// Parses with the current culture. On failure it returns the fallback without clamping; on
        /// success it clamps, so "800" gives 500 and "0.5" gives 1.
        /// </summary>
        private static double ParseDouble(string text, double fallback, double low, double high)
        {
            double v;
            if (!double.TryParse((text ?? string.Empty).Trim(), out v)) return fallback;
            return Math.Max(low, Math.Min(high, v));
        }

        /// <summary>
        /// A combo item for a .glb file; ToString reads the file size each time it is drawn and
        /// shows just the name if that read throws.
        /// </summary>
        private sealed class CacheEntry
        {
            public string Path { get; }
            public string DisplayName { get; }
            public CacheEntry(string path)
            {
                Path = path;
                DisplayName = System.IO.Path.GetFileNameWithoutExtension(path);
            }
            public override string ToString()
            {
                try
                {
                    return DisplayName + UiText.Publish_CacheEntrySep
                        + (new FileInfo(Path).Length / (1024.0 * 1024.0)).ToString(UiText.FmtHeightMeters)
                        + UiText.Publish_CacheEntryUnit;
                }
                catch (Exception) { return DisplayName; }
            }
        }
    }

    /// <summary>
    /// A plain data holder for a row: a title, detail text and a background brush.
    /// </summary>
    internal sealed class ResultRow
    {
        public string Title { get; set; }
        public string Detail { get; set; }
        public System.Windows.Media.Brush Background { get; set; }
    }
}
