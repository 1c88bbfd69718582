/*
 * Builds a Revit pattern tool window entirely in code and links its settings to both a canvas
 * sketch and a live preview inside the model. The constructor creates an external event, builds
 * the control tree, applies any saved state, draws the canvas for the selected pattern type, and
 * then attaches the pet settings and the explorer. Property edits go through
 * RequestPreviewRefresh, which waits on a 350 ms timer and then calls either the RequestPreview
 * callback or RefreshModelPreview. RefreshModelPreview generates curves for each picked face
 * inside ToolManager.RunInRevitContext and hands them to ModelPreview. The document fields and
 * SelectedFaces are shared by all of these steps, and RebindToActiveDocument can swap the document
 * while the window is open.
 */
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

        /// <summary>
        /// Document used for material loading and pattern generation; RebindToActiveDocument
        /// replaces it together with _uidoc.
        /// </summary>
        private Document _doc;
        private UIDocument _uidoc;
        /// <summary>
        /// Filled by LoadPetMaterials, which keeps only entries with a usable id and a non-blank
        /// name.
        /// </summary>
        private List<(string Name, ElementId Id)> _petMaterials = new();
        private List<ElementId> _sessionCreatedElements = new();
        private Dictionary<string, string> _faceTags = new Dictionary<string, string>();

        /// <summary>
        /// Picked faces in pick order. The compatibility properties below read only the first
        /// entry, and the model preview skips entries that lack a host element or a face reference.
        /// </summary>
        public List<FaceSelectionItem> SelectedFaces { get; private set; } = new List<FaceSelectionItem>();

        // COMPATIBILITY PROPERTIES: Forwards old single-face calls to the new List
        public Element SelectedElement
        {
            // Returns null when nothing is picked.
            get => SelectedFaces.Count > 0 ? SelectedFaces[0].HostElement : null;
            // Assigning null clears every picked face; a non-null assignment changes nothing.
            set { if (value == null) SelectedFaces.Clear(); }
        }
        public Reference SelectedFaceRef
        {
            // Reads the first pick only, so callers that use this property see one face even when
            // several are selected.
            get => SelectedFaces.Count > 0 ? SelectedFaces[0].FaceReference : null;
            set { /* Ignore setter attempts from old code */ }
        }


        public PatternOptions SelectedOptions { get; private set; }

        /// <summary>
        /// The handler and its ExternalEvent are created together in the constructor and live as
        /// long as the window.
        /// </summary>
        private ExternalEvent _exEvent;
        private ExternalEventHandler _handler;
        private StraightPatternWindowState _initialState;
        /// <summary>
        /// Starts as InvalidElementId until a material is chosen.
        /// </summary>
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
        /// <summary>
        /// Created lazily on the first refresh request and reused for every later request.
        /// </summary>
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
        /// <summary>
        /// Fixed to three entries, so one slider and one row per open-area slot.
        /// </summary>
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

        /// <summary>
        /// Starts as a 4 by 4 PatternCage.
        /// </summary>
        private PatternCage _cage = new PatternCage(4, 4);
        private List<string> _lineSources = new List<string>();
        private List<string> _boundarySources = new List<string>();
        /// <summary>
        /// A set, so an id added twice is stored once.
        /// </summary>
        private readonly HashSet<ElementId> _drawingIds = new HashSet<ElementId>();
        private readonly List<Action> _syncFields = new List<Action>();


        public PatternUI(Document doc, UIDocument uidoc, StraightPatternWindowState state = null)
        {
            _doc = doc;
            _uidoc = uidoc;
            _initialState = state;
            // The handler must exist before ExternalEvent.Create, which wraps it.
            _handler = new ExternalEventHandler();
            _exEvent = ExternalEvent.Create(_handler);

            // Controls are built before ApplyState so that the restored values have controls to
            // write into.
            InitializeUI();

            if (_initialState != null)
            {
                ApplyState(_initialState);
            }

            // Runs after ApplyState, so the canvas shows the restored pattern type rather than the
            // default first item; if the selection is not a ComboBoxItem, no initial sketch is
            // drawn.
            if (_patternTypeCb != null)
            {
                var firstItem = _patternTypeCb.SelectedItem as ComboBoxItem;
                if (firstItem != null)
                    UpdatePatternPreview(firstItem.Content.ToString());
            }

            // Pet settings and the explorer are attached last because both come after the full
            // control tree and the initial preview.
            AttachPetSettings();

            AttachExplorer();

        }

        /// <summary>
        /// Builds the window's controls: the face pick row; the pattern card (type, scale, spacing,
        /// Voronoi density, gap, voids/solids, relief style, soft edges, lab and custom rows, open
        /// area, material); the fade and randomness cards; the preview card with live preview and
        /// cage rows, the lab driver and options cards; and Generate. The compact arrangement then
        /// moves them into their pages.
        /// </summary>
        private void InitializeUI()
        {
            Title = PixyLocalizer.T(Loc.Tool.PixyName);
            // An 820 by 780 window that cannot be shrunk below 640 by 560.
            Width = 820; Height = 780; MinWidth = 640; MinHeight = 560;
            Background = PixyStyles.BackgroundBrush;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Gives the window its own name scope, so the RegisterName calls below have a scope to
            // register into.
            System.Windows.NameScope.SetNameScope(this, new System.Windows.NameScope());
            // The radios helper holds a back-reference to the window so its event handlers can
            // reach the window's controls; it is also stored in _fillRadios.
            var radios = new FillRadios { window = this };
            _fillRadios = radios;

            var mainGrid = new Grid { Margin = new Thickness(12) };
            // Four rows: the title (row 0 by default), the face pick row, the stretching content
            // row, and the Generate button.
            foreach (var h in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = h });

            var title = new TextBlock { Text = Title, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
            mainGrid.Children.Add(title);

            // ---- faces ----
            var pickRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            pickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _selectWallBtn = PixyStyles.CreateStyledButton(PixyLocalizer.T("Select faces"), true, 30, 12);
            _selectWallBtn.Click += SelectWall_Click;
            pickRow.Children.Add(_selectWallBtn);
            _wallStatus = new TextBlock { Text = bva.epy.OL(), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(_wallStatus, 1);
            pickRow.Children.Add(_wallStatus);
            Grid.SetRow(pickRow, 1);
            mainGrid.Children.Add(pickRow);

            // ---- pattern card ----
            var columns = new Grid();
            // A stretching left column for settings, a 12 px gutter, and a fixed 300 px right
            // column for the preview.
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            Grid.SetRow(columns, 2);
            mainGrid.Children.Add(columns);
            var left = new StackPanel();
            columns.Children.Add(left);

            var shape = new StackPanel();
            _patternSettingsCard = PixyStyles.CreateCard(8, new Thickness(10), new Thickness(0, 0, 0, 8));
            _patternSettingsCard.Child = shape;
            left.Children.Add(_patternSettingsCard);

            _patternTypeCb = new ComboBox { Height = 26, FontSize = 12 };
            ApplyComboBoxStyle(_patternTypeCb);
            // The built-in types are added first and the lab items are appended after them, so
            // index 0 is always the first built-in type.
            foreach (string name in new[] { Rectangle, Circle, Hexagonal, Triangle, Voronoi, Parallelogram, RoundedRhombus, StarBurst, FilletRectangle })
                _patternTypeCb.Items.Add(new ComboBoxItem { Content = name });
            AddLabPatternItems();
            // Setting index 0 here does not reach UpdateVoronoiUI, because that handler is wired
            // further down; the explicit UpdateVoronoiUI call near the end covers the initial
            // state.
            _patternTypeCb.SelectedIndex = 0;
            shape.Children.Add(LabField(PixyLocalizer.T("Pattern"), _patternTypeCb));

            _scaleLabel = new Label { Content = OptionScale, FontSize = 12, Padding = new Thickness(0, 4, 0, 2) };
            // The range runs from 0.1 to 5, and the default of 2.5 matches the textbox text;
            // handlers wired below keep the slider and textbox in step.
            _scaleSlider = new Slider { Minimum = 0.1, Maximum = 5, Value = 2.5, VerticalAlignment = VerticalAlignment.Center };
            PixyStyles.StyleSlider(_scaleSlider);
            _scaleTextbox = new TextBox { Text = "2.5", Width = 60, Margin = new Thickness(8, 0, 0, 0) };
            ApplyTextBoxStyle(_scaleTextbox);
            _scaleGrid = new Grid();
            _scaleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _scaleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _scaleGrid.Children.Add(_scaleSlider);
            Grid.SetColumn(_scaleTextbox, 1);
            _scaleGrid.Children.Add(_scaleTextbox);
            shape.Children.Add(_scaleLabel);
            shape.Children.Add(_scaleGrid);

            _spacingLabel = new Label { Content = OptionArcSeed, FontSize = 12, Padding = new Thickness(0, 4, 0, 2) };
            _spacingTextbox = new TextBox { Text = "0.0" };
            ApplyTextBoxStyle(_spacingTextbox);
            shape.Children.Add(_spacingLabel);
            shape.Children.Add(_spacingTextbox);

            // Point density of Voronoi, shown only for it.
            var seedLabel = new Label { Content = PixyLocalizer.T("Point density"), FontSize = 12, Padding = new Thickness(0, 4, 0, 2), Visibility = Visibility.Collapsed };
            var seedGroup = new Grid { Visibility = Visibility.Collapsed };
            seedGroup.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            seedGroup.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // From 5 to 500 points, defaulting to 25, which matches the textbox text.
            _voronoiSeedCountSlider = new Slider { Minimum = 5, Maximum = 500, Value = 25, VerticalAlignment = VerticalAlignment.Center };
            PixyStyles.StyleSlider(_voronoiSeedCountSlider);
            _voronoiSeedCountTextbox = new TextBox { Text = "25", Width = 60, Margin = new Thickness(8, 0, 0, 0) };
            ApplyTextBoxStyle(_voronoiSeedCountTextbox);
            seedGroup.Children.Add(_voronoiSeedCountSlider);
            Grid.SetColumn(_voronoiSeedCountTextbox, 1);
            seedGroup.Children.Add(_voronoiSeedCountTextbox);
            // Registered by name so other code can find these two elements through the window's
            // name scope instead of through fields.
            RegisterName("VoronoiSeedCountLabel", seedLabel);
            RegisterName("VoronoiSeedCountGroup", seedGroup);
            shape.Children.Add(seedLabel);
            shape.Children.Add(seedGroup);

            _thicknessLabel = new Label { Content = OptionThickness, FontSize = 12, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
            _thicknessTextbox = new TextBox { Text = "20" };
            ApplyTextBoxStyle(_thicknessTextbox);
            var gapRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            // The label column uses RowLabelWidth, the same as the mode row, so both labels line
            // up.
            gapRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RowLabelWidth) });
            gapRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gapRow.Children.Add(_thicknessLabel);
            Grid.SetColumn(_thicknessTextbox, 1);
            gapRow.Children.Add(_thicknessTextbox);
            shape.Children.Add(gapRow);

            // Voids or solids: the segments drive the two hidden checkboxes.
            _createHolesCheckbox = new CheckBox { IsChecked = true };
            // These two checkboxes are never placed in the visual tree; the start values (voids
            // on, solids off) agree with the voids segment checked below.
            _createSolidsCheckbox = new CheckBox { IsChecked = false };
            var segments = PixyStyles.CreateSegmentedToggle(PixyLocalizer.T("Voids"), PixyLocalizer.T("Solids"),
                out radios.voidsRadio, out radios.solidsRadio, "PatternFillMode");
            // The segment is checked before its Checked handler is attached, so setting the start
            // state does not call VoidsChecked.
            radios.voidsRadio.IsChecked = true;
            radios.voidsRadio.Checked += radios.VoidsChecked;
            radios.solidsRadio.Checked += radios.SolidsChecked;
            var modeGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            modeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RowLabelWidth) });
            modeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            modeGrid.Children.Add(new TextBlock { Text = PixyLocalizer.T("Mode"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(segments, 1);
            modeGrid.Children.Add(segments);
            _modeGridElement = modeGrid;
            shape.Children.Add(modeGrid);

            // Order matters here: relief style, soft edges, the lab panel and the open area appear
            // in the pattern card in this sequence, ahead of the material row.
            shape.Children.Add(BuildDepthStyleRow());
            shape.Children.Add(BuildSoftEdgesSection());
            shape.Children.Add(BuildLabPanel());
            shape.Children.Add(BuildOpenAreaSection());

            _materialBtn = PixyStyles.CreateStyledButton(bva.epy.HT(), false, 28, 12);
            _materialBtn.Click += OnChooseMaterialClick;
            shape.Children.Add(LabField(PixyLocalizer.T("Material"), _materialBtn));

            // ---- fade card ----
            var fade = new StackPanel();
            _fadeCardBorder = PixyStyles.CreateCard(8, new Thickness(10), new Thickness(0, 0, 0, 8));
            _fadeCardBorder.Child = fade;
            fade.Children.Add(SwitchHeader(PixyLocalizer.T("Fade"), PixyLocalizer.T("Pieces shrink away from the chosen origin."), out _fadeToggle));
            var fadeBody = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            fade.Children.Add(fadeBody);
            _fadeOriginCb = new ComboBox { Height = 26, FontSize = 12 };
            ApplyComboBoxStyle(_fadeOriginCb);
            foreach (string origin in new[] { General, BottomToTop, LeftRight, BottomCorner, LateralSides, Diagonal })
                _fadeOriginCb.Items.Add(new ComboBoxItem { Content = origin });
            // Selected before any handler is attached, so choosing the start origin raises no
            // preview event.
            _fadeOriginCb.SelectedIndex = 0;
            fadeBody.Children.Add(LabField(PixyLocalizer.T("Origin"), _fadeOriginCb));
            // Intensity runs from 0 to 100 with a start value of 50; the randomness sliders below
            // use the same range and start value.
            _fadeIntensitySlider = LabSlider(0, 100, 50, "How strongly the pieces fade");
            fadeBody.Children.Add(LabField(PixyLocalizer.T("Intensity"), _fadeIntensitySlider));
            _fadeAngleTextbox = LabBox(OptionDefaultAngle, "Fade direction in degrees");
            fadeBody.Children.Add(LabField(PixyLocalizer.T("Angle"), _fadeAngleTextbox));
            _fadeReverseCheckbox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            fadeBody.Children.Add(LabField(PixyLocalizer.T("Reverse"), _fadeReverseCheckbox));
            left.Children.Add(_fadeCardBorder);

            // ---- randomness card ----
            var random = new StackPanel();
            _randomCardBorder = PixyStyles.CreateCard(8, new Thickness(10), new Thickness(0, 0, 0, 8));
            _randomCardBorder.Child = random;
            _randomizeArrangementCheckbox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            _randomizeArrangementSlider = LabSlider(0, 100, 50, "How far the pieces move");
            // The amount sliders and the thickness checkbox start disabled, and the randomness
            // card starts unbordered because both of its checkboxes start unchecked.
            _randomizeArrangementSlider.IsEnabled = false;
            random.Children.Add(LabField(PixyLocalizer.T("Random positions"), _randomizeArrangementCheckbox));
            random.Children.Add(LabField(PixyLocalizer.T("Amount"), _randomizeArrangementSlider));
            _randomizeThicknessCheckbox = new CheckBox { VerticalAlignment = VerticalAlignment.Center, IsEnabled = false };
            _randomizeThicknessSlider = LabSlider(0, 100, 50, "How much the piece thickness varies");
            _randomizeThicknessSlider.IsEnabled = false;
            random.Children.Add(LabField(PixyLocalizer.T("Random thickness"), _randomizeThicknessCheckbox));
            random.Children.Add(LabField(PixyLocalizer.T("Amount"), _randomizeThicknessSlider));
            left.Children.Add(_randomCardBorder);

            // ---- preview card ----
            var right = new StackPanel();
            Grid.SetColumn(right, 2);
            columns.Children.Add(right);
            var preview = new StackPanel();
            _previewCard = PixyStyles.CreateCard(8, new Thickness(10), new Thickness(0, 0, 0, 8));
            _previewCard.Child = preview;
            // Clipping keeps pattern shapes that extend past the 260 by 260 sketch area from
            // drawing over the nearby controls.
            _patternPreview = new Canvas { Width = 260, Height = 260, Background = System.Windows.Media.Brushes.White, ClipToBounds = true };
            preview.Children.Add(_patternPreview);
            _livePreviewRowElement = PixyStyles.CreateLivePreviewRow(out _livePreviewToggle, out _livePreviewStatus, PixyLocalizer.T("pattern"));
            preview.Children.Add(_livePreviewRowElement);
            // The cage row sits below the live preview row inside the same card; the lab driver
            // and options cards follow under it in the right column.
            preview.Children.Add(BuildCageRow());
            right.Children.Add(_previewCard);
            right.Children.Add(BuildLabDriverCard());
            right.Children.Add(BuildLabOptionsCard());

            // ---- generate ----
            _generateBtn = PixyStyles.CreateStyledButton(bva.epy.OF(), true, 36, 13);
            _generateBtn.Margin = new Thickness(0, 8, 0, 0);
            _generateBtn.Click += GeneratePattern_Click;
            Grid.SetRow(_generateBtn, 3);
            mainGrid.Children.Add(_generateBtn);

            // ---- events ----
            _patternTypeCb.SelectionChanged += UpdateVoronoiUI;
            // The slider and textbox update each other in both directions, and each also has a
            // separate preview-change handler.
            _scaleSlider.ValueChanged += UpdateScaleTextbox;
            _scaleSlider.ValueChanged += ScaleSlider_Changed;
            _scaleTextbox.TextChanged += UpdateScaleSlider;
            _scaleTextbox.TextChanged += ScaleTextbox_Changed;
            // Spacing, gap thickness and fade angle text edits all go through the shared radios
            // text handler.
            _spacingTextbox.TextChanged += radios.PreviewOnTextChanged;
            _thicknessTextbox.TextChanged += radios.PreviewOnTextChanged;
            _voronoiSeedCountSlider.ValueChanged += UpdateVoronoiSeedCountTextbox;
            _voronoiSeedCountTextbox.TextChanged += UpdateVoronoiSeedCountSlider;
            _fadeToggle.Checked += FadeToggle_Changed;
            _fadeToggle.Unchecked += FadeToggle_Changed;
            _fadeToggle.Checked += UpdateFadeControls;
            _fadeToggle.Unchecked += UpdateFadeControls;
            _fadeOriginCb.SelectionChanged += FadeOriginCb_Changed;
            _fadeIntensitySlider.ValueChanged += FadeIntensitySlider_Changed;
            _fadeAngleTextbox.TextChanged += radios.PreviewOnTextChanged;
            // Reverse redraws the canvas sketch directly with the current type name instead of
            // going through the debounced model refresh.
            _fadeReverseCheckbox.Checked += (_, __) => UpdatePatternPreview(CurrentPatternTypeName());
            _fadeReverseCheckbox.Unchecked += (_, __) => UpdatePatternPreview(CurrentPatternTypeName());
            _randomizeArrangementCheckbox.Checked += RandomizeArrangementCheckbox_Changed;
            _randomizeArrangementCheckbox.Unchecked += RandomizeArrangementCheckbox_Changed;
            _randomizeArrangementSlider.ValueChanged += RandomizeArrangementSlider_Changed;
            _randomizeThicknessCheckbox.Checked += RandomizeThicknessCheckbox_Changed;
            _randomizeThicknessCheckbox.Unchecked += RandomizeThicknessCheckbox_Changed;
            _randomizeThicknessSlider.ValueChanged += RandomizeThicknessSlider_Changed;
            // Turning live preview on schedules a refresh; turning it off removes the preview
            // geometry from the model.
            _livePreviewToggle.Checked += (_, __) => RequestPreviewRefresh();
            _livePreviewToggle.Unchecked += (_, __) => ClearModelPreview();
            // Closing ends any drawing-line work and stops watching the drawing.
            Closed += (_, __) => CloseDrawing();

            // These calls bring dependent controls into line with the defaults built above; the
            // handlers are called with null sender and args.
            LoadPetMaterials();
            RestoreSoftEdgeAndArch();
            UpdateFadeControls(null, null);
            UpdateFadeCardState();
            UpdateRandomCardState();
            UpdateVoronoiUI(null, null);

            // ArrangeCompact has to move the controls into their pages before BuildPages wraps the
            // grid and it becomes the window content.
            ArrangeCompact(mainGrid, title, columns);
            Content = BuildPages(mainGrid);
        }

        /// <summary>
        /// Points the window at the active document and reloads its materials.
        /// </summary>
        private void RebindToActiveDocument(UIApplication app)
        {
            // A null application or a null active document returns early and keeps the current
            // binding.
            UIDocument active = app?.ActiveUIDocument;

            if (active?.Document == null) return;

            // Line sources are forgotten only when switching from one document to a different one;
            // the first bind, when _doc is null, keeps them.
            if (_doc != null && !_doc.Equals(active.Document))
            {
                ForgetLineSources();
            }

            _uidoc = active;
            _doc = active.Document;

            // Materials are reloaded so the picker lists the new document's materials instead of
            // the old one's.
            LoadPetMaterials();

        }

        private void LoadPetMaterials()
        {
            try
            {
                // With no document, the previous list is left unchanged.
                if (_doc == null) return;

                // Entries with a null id, an invalid id, or a blank name are dropped. If loading
                // throws, the catch below leaves _petMaterials as it was.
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

        /// <summary>
        /// When set, the debounce tick calls this callback instead of RefreshModelPreview.
        /// </summary>
        public Action RequestPreview
        {
            get => _requestPreview;
            set => _requestPreview = value;
        }

        /// <summary>
        /// True only when the toggle exists and is checked, so it is false while the UI is still
        /// being built.
        /// </summary>
        public bool LivePreviewEnabled => _livePreviewToggle?.IsChecked == true;

        /// <summary>
        /// Callers such as the Revit-context callback in RefreshModelPreview may not run on the
        /// window's thread, so the write is sent to the dispatcher when needed.
        /// </summary>
        public void SetLivePreviewStatus(string text)
        {
            // A null text clears the status instead of showing nothing changed.
            void Set() { if (_livePreviewStatus != null) _livePreviewStatus.Text = text ?? string.Empty; }
            if (_livePreviewStatus == null) return;
            if (Dispatcher.CheckAccess()) Set();
            else Dispatcher.Invoke((Action)Set);
        }

        private Action _requestPreview;

        // All property changes coalesce into one deferred refresh.
        private void RequestPreviewRefresh()
        {
            // Does nothing while live preview is off or before any face is picked, so no timer is
            // started in those cases.
            if (!LivePreviewEnabled) return;

            if (SelectedFaces == null || SelectedFaces.Count == 0) return;

            if (_previewDebounce == null)
            {
                // A 350 ms quiet period; the tick stops the timer first, so each burst of edits
                // produces one refresh.
                _previewDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                _previewDebounce.Tick += (_, __) =>
                {
                    _previewDebounce.Stop();
                     if (RequestPreview != null) RequestPreview();
                     else RefreshModelPreview();
                };
            }
            // Stop then Start resets the wait. For example, three edits 100 ms apart restart the
            // timer each time, and the one refresh fires 350 ms after the third edit.
            _previewDebounce.Stop();
            _previewDebounce.Start();
        }

        private void RefreshModelPreview()
        {
            // If the toggle was switched off while waiting, the refresh becomes a clear.
            if (!LivePreviewEnabled) { ClearModelPreview(); return; }

            PatternOptions baseOptions;
            // If option parsing throws, the refresh is skipped silently and the previous preview
            // stays in place.
            try { baseOptions = GetOptions(); } catch { return; }
            if (baseOptions == null) return;

            // The filtered list is built on the UI thread before the Revit-context callback runs,
            // so later edits to SelectedFaces do not affect this pass.
            var selection = SelectedFaces
                .Where(s => s?.HostElement != null && s.FaceReference != null)
                .ToList();
            if (selection.Count == 0) return;

            SetLivePreviewStatus("Previewing pattern...");

            void Background(UIApplication app)
            {
                try
                {
                    // The previous preview is removed before any face is drawn, so the model shows
                    // only the faces from this pass.
                    ModelPreview.Clear(app, this);
                    int ok = 0;
                    foreach (var sel in selection)
                    {
                        // Each face gets its own clone, so setting the custom pattern or other
                        // per-face changes never touch baseOptions.
                        var opts = baseOptions.Clone();
                        if (opts.PatternType == PatternManager.PatternType.Custom
                            && _customDef != null)
                            opts.CustomPattern = _customDef;

                        List<CurveLoop> boundary = null;
                        if (PatternHints.NeedsBoundary(opts.PatternType))
                        {
                            // The element's boundary loops are tried first and the planar face's
                            // loops second; a face with neither is skipped, but the other faces
                            // are still drawn.
                            boundary = StraightPatternCommand.GetElementBoundaryLoops(_doc, sel.HostElement)
                                ?? StraightPatternCommand.TryGetPlanarFaceBoundaryLoops(_doc, sel.FaceReference);
                            if (boundary == null || boundary.Count == 0) continue;
                        }

                        var loops = PatternManager.Generate(_doc, sel.FaceReference, boundary, opts);
                        if (loops == null || loops.Count == 0) continue;

                        // The face is null when the reference does not resolve to a Face; it is
                        // still passed to the offset step.
                        Face face = _doc.GetElement(sel.FaceReference)
                            ?.GetGeometryObjectFromReference(sel.FaceReference) as Face;
                        var curves = StraightPatternCommand.OffsetLoopsToFaceSurface(
                            _doc, face, sel.FaceReference, loops);
                        // Curves offset onto the face surface are used when there are any;
                        // otherwise the raw generated loops are drawn. ok counts only faces whose
                        // Add returned true.
                        if (ModelPreview.Add(app, this, curves != null && curves.Count > 0 ? curves : loops))
                            ok++;
                    }
                    // For example, with three faces picked and one skipped for lacking a boundary,
                    // the status reads "2 face(s)".
                    if (ok > 0) SetLivePreviewStatus($"● Live preview · {ok} face(s). Changes update here automatically.");
                    else SetLivePreviewStatus("Live preview: no drawable pattern yet.");
                }
                catch (Exception ex)
                {
                    LogManager.Log("RefreshModelPreview Error: " + ex.Message);
                    SetLivePreviewStatus("Live preview failed: " + ex.Message);
                }
            }

            // When RunInRevitContext returns false, nothing is queued here, so the preview waits
            // for the next RequestPreviewRefresh.
            if (!ToolManager.RunInRevitContext(Background))
                SetLivePreviewStatus("Preview busy - will refresh on the next change.");
        }

        internal void ClearModelPreview()
        {
            // The result of RunInRevitContext is not checked here, and any error inside the clear
            // is swallowed.
            ToolManager.RunInRevitContext(app =>
            {
                try { ModelPreview.Clear(app, this); }
                catch { }
            });
        }

        // A card stays bordered while Fade and/or Randomize is switched on,
        // and clears again when both are switched off.
        private void UpdateFadeCardState()
        {
            // Only the fade switch decides this card's border; the randomness card is judged on
            // its own below.
            bool active = _fadeToggle?.IsChecked == true;
            TortabexStyles.SetCardActive(_fadeCardBorder, active);
        }

        private void UpdateRandomCardState()
        {
            // Either randomness checkbox being on is enough to keep the card bordered.
            bool active = _randomizeArrangementCheckbox?.IsChecked == true
                || _randomizeThicknessCheckbox?.IsChecked == true;
            TortabexStyles.SetCardActive(_randomCardBorder, active);
        }

        private void ApplySwitchStyle(CheckBox checkBox)
        {
            // Toggle switches share TortabexStyles' switch look.
            TortabexStyles.StyleToggleSwitch(checkBox);
        }

        private void ApplySegmentedButtonStyle(RadioButton rb, CornerRadius corners, bool isLeft)
        {
            // A null button is ignored; otherwise its template is replaced with the shared
            // segment-tab template.
            if (rb == null) return;
            rb.Template = TortabexStyles.SegmentTabTemplate();
        }
    }
}
