using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PetCompanion.Core.Ai;
using PetCompanion.Wpf;
using Tortabex.PatternLab;
using Tortabex.Preview;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Grid = System.Windows.Controls.Grid;

namespace Tortabex
{
    public partial class PatternUI : Window
    {

        private Document _doc;
        private UIDocument _uidoc;
        private List<(string Name, ElementId Id)> _petMaterials = new();
        private List<ElementId> _sessionCreatedElements = new();
        private Dictionary<string, string> _faceTags = new Dictionary<string, string>();

        public List<FaceSelectionItem> SelectedFaces { get; private set; } = new List<FaceSelectionItem>();

        // COMPATIBILITY PROPERTIES: Forwards old single-face calls to the new List
        public Element SelectedElement
        {
            // Old single-face callers see the first selected face, or null when the selection is
            // empty.
            get => SelectedFaces.Count > 0 ? SelectedFaces[0].HostElement : null;
            // Assigning null clears the whole selection; any non-null value is ignored.
            set { if (value == null) SelectedFaces.Clear(); }
        }
        public Reference SelectedFaceRef
        {
            get => SelectedFaces.Count > 0 ? SelectedFaces[0].FaceReference : null;
            set { /* Ignore setter attempts from old code */ }
        }


        public PatternOptions SelectedOptions { get; private set; }

        private ExternalEvent _exEvent;
        private ExternalEventHandler _handler;
        private StraightPatternWindowState _initialState;
        private ElementId _selectedMaterialId = ElementId.InvalidElementId;

        private Button _selectWallBtn;
        private TextBlock _wallStatus;
        private ComboBox _patternTypeCb;
        private Label _scaleLabel;
        private Slider _scaleSlider;
        private TextBox _scaleTextbox;
        private Label _spacingLabel;
        private TextBox _spacingTextbox;
        private TextBox _thicknessTextbox;
        private Canvas _patternPreview;
        private CheckBox _livePreviewToggle;
        private TextBlock _livePreviewStatus;
        private DispatcherTimer _previewDebounce;
        private CheckBox _fadeToggle;
        private ComboBox _fadeOriginCb;
        private Slider _fadeIntensitySlider;
        private TextBox _fadeAngleTextbox;
        private CheckBox _fadeReverseCheckbox;
        private Button _generateBtn;
        private CheckBox _createHolesCheckbox;
        private CheckBox _preferFamily;
        private CheckBox _createSolidsCheckbox;
        private CheckBox _randomizeArrangementCheckbox;
        private Slider _randomizeArrangementSlider;
        private CheckBox _randomizeThicknessCheckbox;
        private Slider _randomizeThicknessSlider;
        private Label _thicknessLabel;
        private Slider _voronoiSeedCountSlider;
        private TextBox _voronoiSeedCountTextbox;
        private Button _materialBtn;
        private Border _patternSettingsCard;
        private Border _previewCard;

        private Border _fadeCardBorder;
        private Border _randomCardBorder;
        private CheckBox _softEdgesToggle;
        private Slider _edgeRoundnessSlider;
        private Slider _edgeSoftnessSlider;
        private StackPanel _softEdgesSection;
        private StackPanel _softEdgesBody;
        private FrameworkElement _edgeSoftnessRow;
        private bool _restoringSoftEdgeArch;
        private bool _isUpdatingVoronoiSeedCount;

        private StackPanel _labPanel;
        private TextBox _labCellTb;
        private TextBox _labRibTb;
        private TextBox _labXTb;
        private TextBox _labYTb;
        private TextBox _labAngleTb;
        private TextBox _labTextTb;
        private TextBox _labImageTb;
        private TextBox _labDepthTb;
        private TextBox _labSeedTb;
        private Slider _labVarSlider;
        private Slider _labReachSlider;
        private Slider _labFadeSlider;
        private FrameworkElement _labFadeRow;
        private ComboBox _labDriverCb;
        private ComboBox _labMotifGridCb;
        private ComboBox _labMotifCb;
        private ComboBox _labMotifDriveCb;
        private FrameworkElement _labMotifRow;
        private FrameworkElement _labMotifDriveRow;
        private CheckBox _labInvertCb;
        private FrameworkElement _labDriverPosRow;
        private FrameworkElement _labReachRow;
        private FrameworkElement _labTextRow;
        private FrameworkElement _labImageRow;
        private FrameworkElement _labDepthRow;
        private FrameworkElement _labDriverRow;
        private Grid _scaleGrid;
        private Border _labDriverCard;
        private Border _labOptionsCard;
        private bool _labSuppressEvents;
        private CheckBox _openAreaToggle;
        private ComboBox _openAreaZonesCb;
        private StackPanel _openAreaBody;

        private const double RowCaption = 66;

        private PixyIconTabs _patternTabs;
        private int _tabShape;
        private int _tabFade;
        private int _tabDriver;
        private int _tabOptions;
        private int _tabOpen;
        private int _tabRandom;
        private FrameworkElement _modeGridElement;
        private FrameworkElement _livePreviewRowElement;
        private FrameworkElement _cageRowElement;
        private FrameworkElement _openAreaSectionElement;
        private readonly Slider[] _openAreaSliders = new Slider[3];
        private readonly FrameworkElement[] _openAreaRows = new FrameworkElement[3];

        private readonly Dictionary<string, Border> _pickerTiles = new();
        private Border _pickerButton;
        private Canvas _pickerThumb;
        private TextBlock _pickerName;
        private TextBlock _pickerFamily;
        private System.Windows.Controls.Primitives.Popup _pickerPopup;
        private bool _labThumbnail;
        private bool _motionApplied;

        private object _generateIdleContent;
        private FrameworkElement _generateShimmer;
        private FrameworkElement _previewSpinner;

        private StackPanel _compactBody;

        private TortabexPageHost _pages;
        private AiSuggestionsPage _aiPage;
        private List<KeyValuePair<string, string>> _aiGuard;
        private TextBlock _exploreEntryText;
        private TextBlock _exploreSparkle;
        private bool _exploreWasAi;
        private Border _exploreEntryPill;
        private StackPanel _exploreEntryStack;
        private Border _exploreEntryBorder;
        private TextBlock _exploreEntryTitle;
        private TextBlock _exploreEntryStatus;
        private SmartPet _watchedAi;
        private List<KeyValuePair<string, string>> _beforeAiDirection;

        private ComboBox _depthStyleCb, _softDetailCb;
        private TextBox _softDepthTb, _softRoundTb, _softGapTb, _softFlutesTb, _softFluteTb, _softTileTb, _softJointTb;
        private FrameworkElement _softRow3, _softRow4;
        private TextBlock _softDepthLabel;
        private FrameworkElement _softRow1, _softRow2;
        private bool _softSuppress;

        private System.Windows.FrameworkElement _depthStyleGroup;
        private const double RowLabelWidth = 100;

        private int _fastPreviewVersion;
        private bool _cageOn;
        private bool _labSkipCage;
        private Canvas _mainPatternPreview;
        private CheckBox _cageToggle;
        private TextBlock _cageStatus;

        private string _lineStamp;
        private int _lineVersion;
        private bool _linesClosed;
        private System.Threading.CancellationTokenSource _lineWork;
        private bool _watchingDrawing;
        private LabResult _lineLayout;
        private double _lineFrameWidth, _lineFrameHeight;

        private CustomPatternDefinition _customDef;
        private string _customLibraryId;
        private StackPanel _customPanel;
        private TextBlock _customSummary, _customWarning;
        private ComboBox _customLibraryCb;
        private bool _customSyncing;

        private Window _explorer;

        private PatternCage _cage = new PatternCage(4, 4);
        private List<string> _lineSources = new List<string>();
        private List<string> _boundarySources = new List<string>();
        private readonly HashSet<ElementId> _drawingIds = new HashSet<ElementId>();
        private readonly List<Action> _syncFields = new List<Action>();


        public PatternUI(Document doc, UIDocument uidoc, StraightPatternWindowState state = null)
        {
            _doc = doc;
            _uidoc = uidoc;
            _initialState = state;
            _handler = new ExternalEventHandler();
            _exEvent = ExternalEvent.Create(_handler);

            InitializeUI();

            // Saved state is applied after the controls exist, since it writes into them.
            if (_initialState != null)
            {
                ApplyState(_initialState);
            }

            // Draws the 2D preview for whichever pattern type is selected after any state restore.
            if (_patternTypeCb != null)
            {
                var firstItem = _patternTypeCb.SelectedItem as ComboBoxItem;
                if (firstItem != null)
                    UpdatePatternPreview(firstItem.Content.ToString());
            }

            AttachPetSettings();

            AttachExplorer();

        }

        /// <summary>
        /// Points the window at the active document and reloads its materials.
        /// </summary>
        private void RebindToActiveDocument(UIApplication app)
        {
            UIDocument active = app?.ActiveUIDocument;

            // With no active document the window keeps its current bindings unchanged.
            if (active?.Document == null) return;

            // Line sources belong to one document, so they are dropped only when switching to a
            // different document, not on rebinding to the same one.
            if (_doc != null && !_doc.Equals(active.Document))
            {
                ForgetLineSources();
            }

            _uidoc = active;
            _doc = active.Document;

            // Materials are always reloaded, even for the same document, so newly added materials
            // appear.
            LoadPetMaterials();

        }

        private void LoadPetMaterials()
        {
            try
            {
                if (_doc == null) return;

                // Entries without a valid id or with a blank name are dropped so the list holds
                // only selectable materials. On any exception the previous list is kept.
                _petMaterials = MaterialPicker.Load(_doc)
                    .Where(m => m.Id != null
                        && m.Id != ElementId.InvalidElementId
                        && !string.IsNullOrWhiteSpace(m.Name))
                    .ToList();
            }
            catch
            {
            }
        }

        public Action RequestPreview
        {
            get => _requestPreview;
            set => _requestPreview = value;
        }

        public bool LivePreviewEnabled => _livePreviewToggle?.IsChecked == true;

        public void SetLivePreviewStatus(string text)
        {
            // Set re-checks the field because it may run later on the dispatcher; a null text
            // shows as empty.
            void Set() { if (_livePreviewStatus != null) _livePreviewStatus.Text = text ?? string.Empty; }
            if (_livePreviewStatus == null) return;
            // Called from the Revit-context callback as well as the UI thread, so off-thread calls
            // are sent to the dispatcher.
            if (Dispatcher.CheckAccess()) Set();
            else Dispatcher.Invoke((Action)Set);
        }

        private Action _requestPreview;

        // All property changes coalesce into one deferred refresh.
        private void RequestPreviewRefresh()
        {
            // Nothing is scheduled while live preview is off or no face is selected, so a pending
            // tick never runs against an empty selection.
            if (!LivePreviewEnabled) return;

            if (SelectedFaces == null || SelectedFaces.Count == 0) return;

            if (_previewDebounce == null)
            {
                // The timer is created once and reused; later calls only restart it, so a burst of
                // edits within 350 ms yields a single refresh.
                _previewDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                _previewDebounce.Tick += (_, __) =>
                {
                    // The timer is stopped on its first tick so each burst of changes triggers
                    // exactly one preview, not a repeating one.
                    _previewDebounce.Stop();
                     // A host-supplied RequestPreview takes over; the built-in model preview runs
                     // only when none is set.
                     if (RequestPreview != null) RequestPreview();
                     else RefreshModelPreview();
                };
            }
            // Stopping before starting resets the countdown, so the refresh fires 350 ms after the
            // last change rather than the first.
            _previewDebounce.Stop();
            _previewDebounce.Start();
        }

        private void RefreshModelPreview()
        {
            // Turning live preview off between scheduling and running clears any curves already
            // drawn instead of leaving stale ones.
            if (!LivePreviewEnabled) { ClearModelPreview(); return; }

            PatternOptions baseOptions;
            // Options that fail to build abort the refresh silently; the previous preview stays
            // until the next valid change.
            try { baseOptions = GetOptions(); } catch { return; }
            if (baseOptions == null) return;

            // The selection is copied to a list here, on the UI thread, so later edits to
            // SelectedFaces do not affect the pass that runs in Revit context.
            var selection = SelectedFaces
                .Where(s => s?.HostElement != null && s.FaceReference != null)
                .ToList();
            if (selection.Count == 0) return;

            SetLivePreviewStatus("Previewing pattern...");

            // Runs inside the Revit API context, where model reads and preview drawing are
            // allowed; the status is set through SetLivePreviewStatus, which marshals to the UI
            // thread.
            void Background(UIApplication app)
            {
                try
                {
                    // The old preview is cleared once before the loop so the result shows only
                    // this pass, one set of curves per drawable face.
                    ModelPreview.Clear(app, this);
                    int ok = 0;
                    foreach (var sel in selection)
                    {
                        // Each face gets its own clone so assigning the custom pattern never
                        // changes the shared base options.
                        var opts = baseOptions.Clone();
                        if (opts.PatternType == PatternManager.PatternType.Custom
                            && _customDef != null)
                            opts.CustomPattern = _customDef;

                        List<CurveLoop> boundary = null;
                        if (PatternHints.NeedsBoundary(opts.PatternType))
                        {
                            // Element boundary loops are tried first; the planar-face loops are
                            // the fallback. A face with neither is skipped, not failed.
                            boundary = StraightPatternCommand.GetElementBoundaryLoops(_doc, sel.HostElement)
                                ?? StraightPatternCommand.TryGetPlanarFaceBoundaryLoops(_doc, sel.FaceReference);
                            if (boundary == null || boundary.Count == 0) continue;
                        }

                        var loops = PatternManager.Generate(_doc, sel.FaceReference, boundary, opts);
                        // Faces that produce no loops are skipped, so ok counts only faces that
                        // actually drew something.
                        if (loops == null || loops.Count == 0) continue;

                        Face face = _doc.GetElement(sel.FaceReference)
                            ?.GetGeometryObjectFromReference(sel.FaceReference) as Face;
                        var curves = StraightPatternCommand.OffsetLoopsToFaceSurface(
                            _doc, face, sel.FaceReference, loops);
                        // The loops offset onto the face surface are preferred; when the offset
                        // gives nothing, the raw generated loops are drawn instead.
                        if (ModelPreview.Add(app, this, curves != null && curves.Count > 0 ? curves : loops))
                            ok++;
                    }
                    if (ok > 0) SetLivePreviewStatus($"● Live preview · {ok} face(s). Changes update here automatically.");
                    else SetLivePreviewStatus("Live preview: no drawable pattern yet.");
                }
                catch (Exception ex)
                {
                    LogManager.Log("RefreshModelPreview Error: " + ex.Message);
                    SetLivePreviewStatus("Live preview failed: " + ex.Message);
                }
            }

            // If the Revit context cannot take the request now, this refresh is dropped and the
            // user is told the next change will retry.
            if (!ToolManager.RunInRevitContext(Background))
                SetLivePreviewStatus("Preview busy - will refresh on the next change.");
        }

        internal void ClearModelPreview()
        {
            ToolManager.RunInRevitContext(app =>
            {
                // Clearing is best effort; a failure here must not disturb closing or toggling
                // off.
                try { ModelPreview.Clear(app, this); }
                catch { }
            });
        }

        // A card stays bordered while Fade and/or Randomize is switched on,
        // and clears again when both are switched off.
        private void UpdateFadeCardState()
        {
            bool active = _fadeToggle?.IsChecked == true;
            TortabexStyles.SetCardActive(_fadeCardBorder, active);
        }

        private void UpdateRandomCardState()
        {
            // The randomize card counts as active while either randomize option is on.
            bool active = _randomizeArrangementCheckbox?.IsChecked == true
                || _randomizeThicknessCheckbox?.IsChecked == true;
            TortabexStyles.SetCardActive(_randomCardBorder, active);
        }

        private void ApplySwitchStyle(CheckBox checkBox)
        {
            TortabexStyles.StyleToggleSwitch(checkBox);
        }

        private void ApplySegmentedButtonStyle(RadioButton rb, CornerRadius corners, bool isLeft)
        {
            if (rb == null) return;
            rb.Template = TortabexStyles.SegmentTabTemplate();
        }
    }
}
