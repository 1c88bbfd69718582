/*
 * A Revit window that turns a bitmap into blocks, holding the dialog's controls, the settings
 * committed for a generation run, and caches keyed by the source image and invert flag. The host
 * supplies callbacks for face picking, generation and preview, and the window fires them as the
 * user acts. Control changes go through a debounced refresh that is held back while a generation
 * is queued, and SetBusy both queues the run and pauses previews. Material choices come from the
 * document's named materials and are exposed to a shared settings panel by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using Microsoft.Win32;
using Tortabex.Bim;
using TortabexIconTabs = Tortabex.PixyIconTabs;

namespace Tortabex
{
    public partial class ImageToBlocksWindow : System.Windows.Window
    {
        /// <summary>
        /// Both images start as the bitmap passed to the constructor.
        /// </summary>
        private BitmapSource _originalImage;
        private BitmapSource _processedImage;
        /// <summary>
        /// Taken from the SessionId that DocumentSessions yields for the constructor's document,
        /// and readonly, so Rebind never changes it.
        /// </summary>
        private readonly System.Guid _docSession;
        internal string Resolution;
        private string _faceStable;
        private Autodesk.Revit.DB.Document _doc;
        private UIDocument _uidoc;

        private Image _imageDisplay;
        private Slider _blockSizeSlider;
        private Slider _widthSlider;
        private Slider _heightSlider;
        private Slider _thresholdSlider;
        /// <summary>
        /// InvalidElementId means no material is chosen, which MaterialChoiceName reports as the
        /// "(None)" entry.
        /// </summary>
        private ElementId _selectedMaterialId = ElementId.InvalidElementId;
        private int _processedThreshold;
        private BitmapSource _bluePreview;
        private CheckBox _invertColorsCheckBox;
        private Button _createBlocksButton;
        private Button _materialButton;
        private TextBlock _infoText;
        private Canvas _gridOverlay;
        private ComboBox _modeComboBox;
        private Slider _pixelThicknessSlider;
        private CheckBox _randomizeThicknessCheckBox;
        private StackPanel _controlPanel;
        private Button _selectFaceButton;
        private Button _changeFaceButton;
        private Image _previewHoverImage;
        private TextBlock _faceSelectionStatusText;
        private RadioButton _radioScaleToFit;
        private RadioButton _radioStretchToFace;
        private ComboBox _placementMethodCombo;
        private ProgressBar _progressBar;
        private TextBlock _generationStatusText;
        private TextBlock _statsText;
        private Reference _selectedFaceReference;
        private FaceUvBasis _faceUvBasis;

        // Committed generation state
        internal double GenBlockSize;
        internal double GenPixelThickness;
        internal bool GenRandomizeThickness;
        internal double GenOutputWidth;
        internal double GenOutputHeight;
        internal int GenThreshold;
        internal bool GenInvertColors;
        internal BlockMode GenMode;
        internal bool GenUseFace;
        internal int GenPlacementIdx;
        internal Reference GenFaceRef;
        internal FaceUvBasis GenFaceBasis;
        internal ElementId GenFamilySymId = ElementId.InvalidElementId;
        internal ElementId GenMaterialId = ElementId.InvalidElementId;
        internal ImageToBlocksMappingMode GenMappingMode;
        /// <summary>
        /// Empty rather than null when no path is known, so BimLayoutDigest and the settings
        /// context text can use it directly; the context shows "None loaded" in that case.
        /// </summary>
        private string _loadedImagePath = string.Empty;
        private BimRun _bim;
        private ImageToBlocksWindowState _lastSessionState;
        private readonly System.Collections.Generic.List<(string Category, string Family, int TotalCount, string SizeInches, double? CostUsd)> _quantityRows
            = new System.Collections.Generic.List<(string Category, string Family, int TotalCount, string SizeInches, double? CostUsd)>();
        private System.Action _requestPickFace;
        private System.Action _requestGenerate;
        private System.Action _requestPreview;
        private CheckBox _livePreviewToggle;
        private TextBlock _previewStatusText;
        /// <summary>
        /// Created on first use by RequestPreviewRefresh and reused, so only one Tick handler is
        /// ever attached.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _previewDebounce;
        /// <summary>
        /// Raised on every preview request and on entering busy state, so a revision read earlier
        /// no longer matches after either event.
        /// </summary>
        private int _previewRevision;
        /// <summary>
        /// While true, RequestPreviewRefresh returns before scheduling anything, so no live preview
        /// runs during a queued generation.
        /// </summary>
        private bool _generationQueued;

        /// <summary>
        /// The processed cache is tied to the source bitmap and invert flag it was built from.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource _processedCacheSource;
        private bool _processedCacheInvert;
        private System.Windows.Media.Imaging.BitmapSource _processedCache;

        /// <summary>Bumped when the window is set busy.</summary>
        private int _overlayRevision;

        /// <summary>Per-pixel depth map used for generation.</summary>
        internal ImageDepthMap GenDepthMap;

        private System.Windows.Controls.CheckBox _depthFromImageToggle;
        /// <summary>
        /// The depth cache is tied to its source bitmap and invert flag in the same way.
        /// </summary>
        private ImageDepthMap _depthCache;
        private System.Windows.Media.Imaging.BitmapSource _depthCacheSource;
        private bool _depthCacheInvert;

        /// <summary>Multi-color Tiled state.</summary>
        internal ImageColorMap GenColorMap;
        private System.Windows.Controls.CheckBox _colorToggle;
        private System.Windows.Controls.Slider _colorSlider;
        private System.Windows.Controls.StackPanel _colorBody;
        private System.Windows.Controls.TextBlock _colorCountsText;
        private System.Windows.Controls.Button _colorSaveBtn;
        private System.Threading.Tasks.Task<ImageColorMap> _colorWork;
        /// <summary>
        /// The tuple stores the bitmap, a flag and two ints for the colour map computed by
        /// _colorWork.
        /// </summary>
        private System.ValueTuple<BitmapSource, bool, int, int> _colorKey;
        private int _paletteRevision;
        private ElementId[] _colorMaterials;
        private int[] _colorCounts;
        private string _lastCountsCsv;
        private System.Collections.Generic.Dictionary<string, global::Autodesk.Revit.DB.Material> _documentMaterials;

        // ---- Image/Cells/Regions tabs ---------------------------------------

        private TortabexIconTabs _imageTabs;
        private BitmapSource _cellMask;
        private BitmapSource _regionMask;
        private BitmapSource _sampledImage;
        private System.Collections.Generic.List<(int col, int row)> _cells;
        private (int, int, BlockMode) _cellKey;
        private System.Collections.Generic.List<ImageToBlocksVision.Region> _regions;
        private double _fitTolerance;
        private byte[] _samplePixels;
        private string _samplePixelsDigest;
        private System.Threading.CancellationTokenSource _analysisCancellation;
        private System.Threading.Tasks.Task<BitmapSource> _analysis;
        private (BitmapSource image, bool invert, int analysisSize) _analysisInput;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);

        // ---- Helpers ---------------------------------------------------------

        /// <summary>Returns the current threshold as an int, or -1 if the slider is unavailable.</summary>
        private int ThresholdValue => (int)(_thresholdSlider?.Value ?? -1);

        /// <summary>
        /// Any earlier run held in _bim is replaced by the new run for this document.
        /// </summary>
        private void BeginBim() =>
            _bim = BimRun.Begin(_doc, BimTool.ImageToBlocks);

        /// <summary>
        /// The threshold is passed in rather than read from GenThreshold, so callers choose which
        /// value is digested. Lengths are rounded to six decimals so values such as
        /// 0.30000000000000004 and 0.3 give the same digest. The family symbol id becomes a
        /// nullable long, null when GenFamilySymId is null.
        /// </summary>
        private string BimLayoutDigest(int threshold) =>
            PixyIdentity.SettingsDigest(new object[]
            {
                _loadedImagePath,
                GenMode,
                threshold,
                GenInvertColors,
                Math.Round(GenBlockSize, 6),
                Math.Round(GenOutputWidth, 6),
                Math.Round(GenOutputHeight, 6),
                GenMappingMode,
                GenPlacementIdx,
                (long?)(GenFamilySymId as ElementId)?.Value
            });

        /// <summary>
        /// Null when no face has been committed, so face-less runs have no face key.
        /// </summary>
        private string BimFaceKey() => GenFaceRef != null
            ? PixyIdentity.FaceKey(_doc, GenFaceRef)
            : null;

        /// <summary>
        /// Snapshot of the settings from the last session, used as defaults
        /// the next time the modeless window opens.
        /// </summary>
        public ImageToBlocksWindowState LastSessionState
        {
            get => _lastSessionState;
            // Private setter, so outside code can read the snapshot but not replace it.
            private set => _lastSessionState = value;
        }

        /// <summary>
        /// Requests the Revit face picker.
        /// </summary>
        public Action RequestPickFace
        {
            get => _requestPickFace;
            set => _requestPickFace = value;
        }

        /// <summary>
        /// Requests element generation with the committed settings.
        /// </summary>
        public Action RequestGenerate
        {
            get => _requestGenerate;
            set => _requestGenerate = value;
        }

        /// <summary>
        /// Requests a debounced preview rebuild with the committed settings.
        /// </summary>
        public Action RequestPreview
        {
            get => _requestPreview;
            set => _requestPreview = value;
        }

        /// <summary>
        /// The comparison with true makes a missing toggle or an unchecked box count as disabled.
        /// </summary>
        public bool LivePreviewEnabled =>
            _livePreviewToggle?.IsChecked.GetValueOrDefault() == true;

        public void SetPreviewStatus(string text)
        {
            // Does nothing before the status text exists, and shows null as empty text.
            if (_previewStatusText != null)
                _previewStatusText.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Bumps the preview revision, restarts the debounce, and runs a live
        /// preview after the user stops adjusting controls.
        /// </summary>
        private void RequestPreviewRefresh()
        {
            // The revision is raised before the early return, so it counts every change even when
            // no preview gets scheduled.
            _previewRevision++;
            if (!LivePreviewEnabled || _generationQueued)
                return;
            if (_previewDebounce == null)
            {
                _previewDebounce = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(360)
                };
                // The handler stops the timer before invoking the callback, so each burst of edits
                // fires the preview once rather than every 360 ms.
                _previewDebounce.Tick += (_, _) =>
                {
                    _previewDebounce.Stop();
                    _requestPreview?.Invoke();
                };
            }
            // Stop then Start restarts the full interval. For example, with changes at 0, 200 and
            // 400 ms, the preview fires once at about 760 ms.
            _previewDebounce.Stop();
            _previewDebounce.Start();
        }

        /// <summary>
        /// Points the already-loaded window at a different UI document of the
        /// same live Revit document.
        /// </summary>
        /// <param name="uidoc">Live UI document of the new selection.</param>
        /// <param name="doc">Live document of the new selection.</param>
        /// <exception cref="InvalidOperationException">
        /// Thrown when <paramref name="doc"/> is not the document this window was loaded on.
        /// </exception>
        public void Rebind(UIDocument uidoc, Autodesk.Revit.DB.Document doc)
        {
            // Throws if the window is not loaded, doc is null, the stored document is no longer
            // valid, or doc is a different document. Only the UI document is swapped, so _doc and
            // _docSession stay as they were. uidoc itself is not checked for null.
            if (!IsLoaded || doc is null || !_doc.IsValidObject || !_doc.Equals(doc))
                throw new System.InvalidOperationException(
                    "Rebind can only update a loaded modeless window with its same live Revit document.");

            _uidoc = uidoc;
        }

        internal int PreviewRevision
        {
            get => _previewRevision;
            private set => _previewRevision = value;
        }

        internal bool GenerationQueued
        {
            get => _generationQueued;
            private set => _generationQueued = value;
        }

        /// <summary>
        /// Entering busy state blocks previews through GenerationQueued, disables the create button
        /// and control panel, stops any pending debounce, and raises both revisions. Leaving it
        /// only re-enables the controls and clears the flag. It schedules no preview, and the
        /// "Preview paused" text stays until something else sets it.
        /// </summary>
        public void SetBusy(bool busy)
        {
            GenerationQueued = busy;
            if (_createBlocksButton != null)
                _createBlocksButton.IsEnabled = !busy;
            if (_controlPanel != null)
                _controlPanel.IsEnabled = !busy;
            if (busy)
            {
                PreviewRevision++;
                _overlayRevision++;
                _previewDebounce?.Stop();
                SetPreviewStatus("Preview paused");
            }
        }

        public void PickFaceInRevitContext()
        {
            // Always passes false to PickPlanarFace.
            PickPlanarFace(false);
        }

        /// <summary>
        /// The constructor stores the image, document and path before InitializeWindow runs. The
        /// material list is filled before AttachPetSettings, whose Material entry reads it.
        /// AttachPetSettings also passes the control fields, so it comes last.
        /// </summary>
        public ImageToBlocksWindow(BitmapSource image, Autodesk.Revit.DB.Document doc, UIDocument uidoc, string imageSourcePath)
        {
            _originalImage = image;
            _processedImage = image;
            _doc = doc;
            _docSession = DocumentSessions
                .GetValue(doc, _ => new SessionId()).Id;
            _uidoc = uidoc;
            _loadedImagePath = imageSourcePath ?? string.Empty;
            InitializeWindow();
            PixyStyles.ApplyPixyScrollStyle(this);
            RefreshMaterialChoices();
            AttachPetSettings();
        }

        /// <param name="state">
        /// Optional remembered settings from the previous session.
        /// </param>
        public ImageToBlocksWindow(BitmapSource image, Autodesk.Revit.DB.Document doc, UIDocument uidoc, ImageToBlocksWindowState state)
        {
            _originalImage = image;
            _processedImage = image;
            _doc = doc;
            _docSession = DocumentSessions
                .GetValue(doc, _ => new SessionId()).Id;
            _uidoc = uidoc;
            // A null state gives an empty path, the same as a fresh window with no image source.
            _loadedImagePath = state?.LastImageSourcePath ?? string.Empty;
            InitializeWindow();
            PixyStyles.ApplyPixyScrollStyle(this);
            // The remembered state is applied before materials are listed. A material it selects
            // is therefore matched by id against the list only when its name is needed.
            ApplyWindowState(state);
            RefreshMaterialChoices();
            AttachPetSettings();
        }

        private void AttachPetSettings()
        {
            // Each control is registered under the "ITB" prefix with an optional condition lambda,
            // or null where none is given. The conditions depend on fit mode, face selection,
            // tiled mode and multi-colour mode. The context text strips " blocks" from the stats
            // and turns "Blocks to create: $" into a line break. Generate reports "Load an image
            // first" when no image is loaded, reuses the create button's click handler, and treats
            // a disabled button as busy.
            Pet.ToolSettings.PixyToolSettings.Attach(this, "ITB", b => b
                .Combo("Mode", _modeComboBox, null)
                .Slider("BlockSize", _blockSizeSlider, () => !IsScaleToFitSelected())
                .Slider("PixelThickness", _pixelThicknessSlider, () => !IsStretchToFaceSelected())
                .Check("Randomize", _randomizeThicknessCheckBox, () => !IsStretchToFaceSelected() && !IsTiledSelected())
                .Check("DepthFromImage", _depthFromImageToggle, () => !IsStretchToFaceSelected())
                .Slider("Width", _widthSlider, () => !IsFaceSelected() || !IsScaleToFitSelected())
                .Slider("Height", _heightSlider, () => !IsFaceSelected() || !IsScaleToFitSelected())
                .Slider("Threshold", _thresholdSlider, null)
                .Check("InvertColors", _invertColorsCheckBox, null)
                .Radio("Fit", () => IsFaceSelected(),
                    ("Scale to fit", _radioScaleToFit),
                    ("Stretch to face", _radioStretchToFace))
                .Combo("PlacementMethod", _placementMethodCombo,
                    () => IsFaceSelected())
                .Custom("Material",
                    () => MaterialChoiceName(),
                    SetMaterialByName,
                    () => !IsMultiColorSelected(),
                    () => MaterialChoices())
                .Check("ColorOverlay", _colorToggle, null)
                .Slider("ColorCount", _colorSlider, () => IsMultiColorSelected())
                .Check("LivePreview", _livePreviewToggle, null)
                .Context(() =>
                    $"Image: {(string.IsNullOrEmpty(_loadedImagePath) ? "None loaded" : System.IO.Path.GetFileName(_loadedImagePath))}" +
                    $"{Environment.NewLine}{_faceSelectionStatusText?.Text ?? "No face selected"}" +
                    $"{Environment.NewLine}{(_statsText?.Text ?? string.Empty).Replace(" blocks", "").Replace("Blocks to create: $", Environment.NewLine)}")
                .Generate("Generate Blocks",
                    () => _originalImage is null ? "Load an image first" : null,
                    () => CreateBlocksButton_Click(this, new RoutedEventArgs()),
                    () => _createBlocksButton != null && !_createBlocksButton.IsEnabled)
                .OnApplied(() => { UpdateGridOverlay(); ShowPalettePreview(); }));
        }

        /// <summary>
        /// The first entry in the Material choice list, mapped to InvalidElementId in both
        /// directions.
        /// </summary>
        private const string NoMaterialChoice = "(None)";
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, ElementId>> _materialChoices;

        /// <summary>
        /// Lists every document material with a non-blank name as a name and id pair, sorted by
        /// name ignoring case. Duplicate names are kept. Any exception is swallowed and the list
        /// built so far is stored. With no document the list is empty but not null.
        /// </summary>
        private void RefreshMaterialChoices()
        {
            var list = new System.Collections.Generic
                .List<System.Collections.Generic.KeyValuePair<string, ElementId>>();
            try
            {
                if (_doc != null)
                {
                    foreach (var m in new FilteredElementCollector(_doc)
                                 .OfClass(typeof(global::Autodesk.Revit.DB.Material))
                                 .Cast<global::Autodesk.Revit.DB.Material>())
                    {
                        if (!string.IsNullOrWhiteSpace(m.Name))
                            list.Add(new System.Collections.Generic
                                .KeyValuePair<string, ElementId>(m.Name, m.Id));
                    }
                }
                list.Sort((x, y) =>
                    string.Compare(x.Key, y.Key, System.StringComparison.OrdinalIgnoreCase));
            }
            catch { /* best effort */ }
            _materialChoices = list;
        }

        /// <summary>Names for the Material choice, starting with the none entry.</summary>
        private System.Collections.Generic.IReadOnlyList<string> MaterialChoices()
        {
            // Created empty if still null, so the list can be read before RefreshMaterialChoices
            // has run.
            if (_materialChoices == null)
                _materialChoices = new System.Collections.Generic
                    .List<System.Collections.Generic.KeyValuePair<string, ElementId>>();
            var names = new System.Collections.Generic.List<string>
            {
                NoMaterialChoice
            };
            // Names follow the stored order, which is sorted after a successful refresh, with
            // "(None)" always first.
            names.AddRange(_materialChoices.Select(m => m.Key));
            return names;
        }

        private string MaterialChoiceName()
        {
            // Both a null id and InvalidElementId map to "(None)".
            if (_selectedMaterialId == (ElementId)null
                || _selectedMaterialId == ElementId.InvalidElementId)
                return NoMaterialChoice;
            if (_materialChoices == null)
                _materialChoices = new System.Collections.Generic
                    .List<System.Collections.Generic.KeyValuePair<string, ElementId>>();
            // The first entry whose id equals the selection wins. An id missing from the list, for
            // example a material added after the last refresh, also falls back to "(None)".
            foreach (var kv in _materialChoices)
                if (kv.Value.Equals(_selectedMaterialId))
                    return kv.Key;
            return NoMaterialChoice;
        }

        /// <summary>
        /// Returns true only when the name was applied. Blank input and unknown names return false
        /// and leave the selection, tooltip and preview untouched.
        /// </summary>
        private bool SetMaterialByName(string name)
        {
            name = (name ?? string.Empty).Trim();
            if (name.Length == 0)
                return false;
            // "(None)" is checked first and ignoring case, so "(none)" also clears the material.
            if (string.Equals(name, NoMaterialChoice, System.StringComparison.OrdinalIgnoreCase))
            {
                _selectedMaterialId = ElementId.InvalidElementId;
                if (_materialButton != null)
                    _materialButton.ToolTip =
                        "No material selected. Generated blocks use the family's parameter values.";
                RequestPreviewRefresh();
                return true;
            }

            if (_materialChoices == null)
                _materialChoices = new System.Collections.Generic
                    .List<System.Collections.Generic.KeyValuePair<string, ElementId>>();
            // Matching ignores case and takes the first hit, so "brick" selects "Brick". With
            // duplicate names, the earlier entry in the list wins.
            foreach (var kv in _materialChoices)
            {
                if (string.Equals(kv.Key, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    _selectedMaterialId = kv.Value;
                    if (_materialButton != null)
                        _materialButton.ToolTip = "Material controls color: " + kv.Key;
                    // A successful change requests a debounced preview, which is skipped while
                    // live preview is off or a generation is queued.
                    RequestPreviewRefresh();
                    return true;
                }
            }

            return false;
        }
    }
}
