using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Tortabex.PatternLab;
using UIDocument = Autodesk.Revit.UI.UIDocument;
using Grid = System.Windows.Controls.Grid;

namespace Tortabex;

/// <summary>
/// The modeless Fin Exchanger window: the fin settings, the painted surfaces picked in the model,
/// a sketch of the layout on the largest surface, and the buttons the command wires to Revit
/// (pick, generate, preview, animate). It opens on one document and accepts only that one.
/// </summary>
public sealed class FinGeneratorUI : Window
{
    private readonly UIDocument _uidoc;
    private readonly string _documentKey;
    private readonly List<(string Name, ElementId Id)> _materials;
    private List<FinGeneratorFaceSelection> _faces = new();
    private bool _measurementsStale;
    private bool _building;
    private readonly DispatcherTimer _previewDebounce;
    private PatternCage _cage;
    private bool _cageOn;
    private FinReliefSettings _relief;
    private List<FinGeneratorControlHandle> _handles;
    private int _limit;

    private ComboBox _direction, _profile, _rotationPreset, _reliefShape, _materialCb;
    private Slider _width, _spacing, _depth, _margin, _rotationAngle, _twistAngle, _scaleMin, _scaleMax,
        _swayAmplitude, _swayWaves, _swayPhase, _snap, _sunMonth, _sunDay, _sunHour, _sunView;
    private CheckBox _rotation, _twist, _clockwise, _scale, _scaleWidth, _height, _areaBelow, _reliefOn, _sun, _livePreview;
    private Button _pickButton, _generateButton, _animateButton, _cageButton;
    private TextBlock _faceStatus, _previewStatus;
    private Canvas _sketch;

    public Action RequestSelectFaces;
    public Action RequestGenerate;
    public Action RequestPreview;
    public Action RequestAnimate;

    /// <summary>Bumped on every change of settings or surfaces; a preview or generate queued before it is stale.</summary>
    public int PreviewRevision { get; private set; }
    /// <summary>The settings and surfaces the shown preview was built from.</summary>
    public string PreviewKey { get; set; }
    public bool LivePreviewEnabled => _livePreview?.IsChecked == true;

    public FinGeneratorUI(UIDocument uidoc, Document doc, FinGeneratorOptions initial)
    {
        _uidoc = uidoc;
        _documentKey = FinGeneratorFaceSelection.Key(doc);
        _materials = MaterialPicker.Load(doc);
        initial ??= new FinGeneratorOptions();
        _cage = PatternCage.Parse(initial.CageData) ?? new PatternCage();
        _cageOn = initial.CageEnabled && PatternCage.Active(initial.CageData) != null;
        _relief = (initial.Relief ?? new FinReliefSettings()).Clone();
        _handles = FinGeneratorEngine.OrderedHandles(initial.Handles);
        _limit = initial.Limit;

        Title = "Fin Exchanger";
        Width = 460;
        Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _previewDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _previewDebounce.Tick += (_, __) =>
        {
            _previewDebounce.Stop();
            if (LivePreviewEnabled) RequestPreview?.Invoke();
        };
        _building = true;
        Content = BuildUi(initial);
        _building = false;
        Loaded += (_, __) => RedrawSketch();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>True for the document this window was opened on.</summary>
    public bool Accepts(Document doc) => doc != null && FinGeneratorFaceSelection.Key(doc) == _documentKey;

    /// <summary>A model edit in this document may have moved the surfaces; they are measured again on the next refresh.</summary>
    public void InvalidateMeasurements(Document doc)
    {
        if (!Accepts(doc) || _faces.Count == 0) return;
        _measurementsStale = true;
        Changed();
    }

    /// <summary>Measures the picked surfaces again after model edits (on Revit's thread).</summary>
    public void RefreshMeasurements(Document doc)
    {
        if (!_measurementsStale || !Accepts(doc)) return;
        _measurementsStale = false;
        var height = new FinGeneratorOptions { EdgeMarginCm = 0 };
        var run = new FinGeneratorOptions { EdgeMarginCm = 0, Direction = FinDir.Run };
        foreach (var face in _faces)
        {
            Face resolved = FinGeneratorEngine.TryResolveFace(doc, face);
            if (resolved == null) continue;
            face.VerticalHeightCm = FinGeneratorEngine.GetFaceSpanCm(resolved, height);
            face.VerticalRunCm = FinGeneratorEngine.GetFaceSpanCm(resolved, run);
            face.FaceArea = resolved.Area;
        }
        OnUi(RedrawSketch);
    }

    public void ApplyPickedFaces(List<FinGeneratorFaceSelection> faces)
    {
        _faces = faces?.ToList() ?? new List<FinGeneratorFaceSelection>();
        UpdateFaceStatus();
        Changed();
    }

    public void SetPreviewStatus(string text) => OnUi(() => _previewStatus.Text = text ?? "");

    public void SetBusy(bool busy) => OnUi(() =>
    {
        _generateButton.IsEnabled = !busy;
        _pickButton.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : null;
    });

    /// <summary>The options the controls show, with the picked surfaces and the material.</summary>
    public FinGeneratorOptions BuildOptions()
    {
        var relief = _relief.Clone();
        relief.Enabled = _reliefOn.IsChecked == true;
        relief.Shape = _reliefShape.SelectedItem as string ?? relief.Shape;
        return new FinGeneratorOptions
        {
            Faces = _faces.ToList(),
            Direction = _direction.SelectedIndex == 1 ? FinGeneratorOptions.DirVertical : FinGeneratorOptions.DirHorizontal,
            PanelWidthCm = _width.Value,
            PanelSpacingCm = _spacing.Value,
            PanelDepthCm = _depth.Value,
            EdgeMarginCm = _margin.Value,
            Limit = _limit,
            EnableHeight = _height.IsChecked == true,
            GeneratingAreaBelow = _areaBelow.IsChecked == true,
            Handles = _handles.Select(h => new FinGeneratorControlHandle
            {
                Position = h.Position, Height = h.Height, Rotation = h.Rotation,
                Twist = h.Twist, Scale = h.Scale, IsEndpoint = h.IsEndpoint
            }).ToList(),
            EnableRotation = _rotation.IsChecked == true,
            RotationPreset = _rotationPreset.SelectedItem as string ?? "Linear",
            RotationMaxAngleDeg = _rotationAngle.Value,
            EnableTwist = _twist.IsChecked == true,
            TwistMaxAngleDeg = _twistAngle.Value,
            TwistClockwise = _clockwise.IsChecked == true,
            EnableScale = _scale.IsChecked == true,
            ScaleMin = _scaleMin.Value,
            ScaleMax = _scaleMax.Value,
            ScaleAffectsWidth = _scaleWidth.IsChecked == true,
            SwayAmplitudeCm = _swayAmplitude.Value,
            SwayWaves = _swayWaves.Value,
            SwayPhaseShift = _swayPhase.Value,
            Profile = _profile.SelectedItem as string ?? "Flat",
            Relief = relief,
            Sun = new FinSunSettings
            {
                Enabled = _sun.IsChecked == true,
                Month = (int)_sunMonth.Value,
                Day = (int)_sunDay.Value,
                DesignHour = _sunHour.Value,
                ViewPriority = _sunView.Value,
            },
            SnapCm = _snap.Value,
            CageEnabled = _cageOn && !_cage.IsIdentity,
            CageData = _cage.IsIdentity ? null : _cage.Serialize(),
            MaterialId = MaterialPicker.SelectedId(_materialCb, _materials),
        };
    }

    // ---- Material combo helpers, shared with the kinetic window ------------------------------

    /// <summary>The text of the combo's selected material, or null.</summary>
    public static string MaterialItemText(ComboBox combo) => combo?.SelectedItem?.ToString();

    /// <summary>Selects the material named text (case-insensitive); false when the combo has none of that name.</summary>
    public static bool SelectMaterialItem(ComboBox combo, string text)
    {
        if (combo == null || string.IsNullOrWhiteSpace(text)) return false;
        for (int i = 0; i < combo.Items.Count; i++)
            if (string.Equals(combo.Items[i]?.ToString(), text.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return true;
            }
        return false;
    }

    public static IReadOnlyList<string> MaterialChoices(ComboBox combo) =>
        combo == null ? Array.Empty<string>() : combo.Items.Cast<object>().Select(i => i?.ToString()).Where(s => s != null).ToList();

    /// <summary>Lays the elements out two to a row.</summary>
    public static Grid TwoColumns(params UIElement[] cells)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < cells.Length; i++)
        {
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (cells[i] is FrameworkElement element && i % 2 == 0) element.Margin = new Thickness(0, 0, 6, 0);
            Grid.SetRow(cells[i], i / 2);
            Grid.SetColumn(cells[i], i % 2);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }

    // ---- Layout -------------------------------------------------------------------------------

    private UIElement BuildUi(FinGeneratorOptions o)
    {
        var stack = new StackPanel { Margin = new Thickness(12) };

        _faceStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        _pickButton = new Button { Content = "Or pick surfaces in the model…", Padding = new Thickness(8, 4, 8, 4) };
        _pickButton.Click += (_, __) => RequestSelectFaces?.Invoke();
        stack.Children.Add(_faceStatus);
        stack.Children.Add(_pickButton);

        _sketch = new Canvas { Height = 200, Margin = new Thickness(0, 8, 0, 8), ClipToBounds = true };
        _sketch.SizeChanged += (_, __) => RedrawSketch();
        stack.Children.Add(_sketch);

        _direction = Combo(new[] { "Fins stand up the face", "Fins run across the face" },
            o.Direction == FinGeneratorOptions.DirVertical ? 1 : 0);
        stack.Children.Add(Row("Direction", _direction));
        stack.Children.Add(TwoColumns(
            SliderRow("Width (cm)", out _width, 0.5, 200, o.PanelWidthCm, 0.5),
            SliderRow("Spacing (cm)", out _spacing, 0, 300, o.PanelSpacingCm, 0.5),
            SliderRow("Depth (cm)", out _depth, 0.2, 50, o.PanelDepthCm, 0.1),
            SliderRow("Edge margin (cm)", out _margin, 0, 100, o.EdgeMarginCm, 0.5)));
        _profile = Combo(new[] { "Flat", "Arch", "Cupped", "Teardrop" }, 0);
        _profile.SelectedItem = o.Profile ?? "Flat";
        stack.Children.Add(Row("Section", _profile));

        _height = Check("Shape by height profile", o.EnableHeight);
        _areaBelow = Check("Generating area below", o.GeneratingAreaBelow);
        stack.Children.Add(TwoColumns(_height, _areaBelow));

        _rotation = Check("Rotation", o.EnableRotation);
        _rotationPreset = Combo(FinGeneratorEngine.RotationPresets, 0);
        _rotationPreset.SelectedItem = o.RotationPreset;
        stack.Children.Add(TwoColumns(_rotation, _rotationPreset));
        stack.Children.Add(SliderRow("Max angle (°)", out _rotationAngle, 0, 180, o.RotationMaxAngleDeg, 1));

        _twist = Check("Twist", o.EnableTwist);
        _clockwise = Check("Clockwise", o.TwistClockwise);
        stack.Children.Add(TwoColumns(_twist, _clockwise));
        stack.Children.Add(SliderRow("Twist angle (°)", out _twistAngle, 0, 180, o.TwistMaxAngleDeg, 1));

        _scale = Check("Size ramp", o.EnableScale);
        _scaleWidth = Check("Ramp the width too", o.ScaleAffectsWidth);
        stack.Children.Add(TwoColumns(_scale, _scaleWidth));
        stack.Children.Add(TwoColumns(
            SliderRow("Start size", out _scaleMin, 0.1, 3, o.ScaleMin, 0.05),
            SliderRow("End size", out _scaleMax, 0.1, 3, o.ScaleMax, 0.05)));

        stack.Children.Add(TwoColumns(
            SliderRow("Sway (cm)", out _swayAmplitude, 0, 100, o.SwayAmplitudeCm, 0.5),
            SliderRow("Waves", out _swayWaves, 0.25, 6, o.SwayWaves, 0.25)));
        stack.Children.Add(SliderRow("Phase shift", out _swayPhase, 0, 1, o.SwayPhaseShift, 0.05));

        _reliefOn = Check("Relief", _relief.Enabled);
        _reliefShape = Combo(FinReliefSettings.Shapes, 0);
        _reliefShape.SelectedItem = _relief.Shape;
        stack.Children.Add(TwoColumns(_reliefOn, _reliefShape));

        var sun = o.Sun ?? new FinSunSettings();
        _sun = Check("Track the sun", sun.Enabled);
        stack.Children.Add(_sun);
        stack.Children.Add(TwoColumns(
            SliderRow("Month", out _sunMonth, 1, 12, sun.Month, 1),
            SliderRow("Day", out _sunDay, 1, 31, sun.Day, 1),
            SliderRow("Hour", out _sunHour, 5, 20, sun.DesignHour, 0.25),
            SliderRow("View priority", out _sunView, 0, 1, sun.ViewPriority, 0.05)));

        stack.Children.Add(SliderRow("Snap (cm, 0 = off)", out _snap, 0, 50, o.SnapCm, 0.5));
        _cageButton = new Button { Content = "Cage…", Padding = new Thickness(8, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left };
        _cageButton.Click += (_, __) => OpenCageEditor();
        stack.Children.Add(_cageButton);

        _materialCb = new ComboBox();
        foreach (var m in _materials) _materialCb.Items.Add(m.Name);
        _materialCb.SelectedIndex = Math.Max(0, MaterialPicker.IndexOf(_materials, o.MaterialId ?? ElementId.InvalidElementId));
        _materialCb.SelectionChanged += (_, __) => Changed();
        stack.Children.Add(Row("Material", _materialCb));

        _livePreview = Check("Live preview", true);
        _livePreview.Checked += (_, __) => RequestPreview?.Invoke();
        _livePreview.Unchecked += (_, __) => RequestPreview?.Invoke();
        stack.Children.Add(_livePreview);
        _previewStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
        stack.Children.Add(_previewStatus);

        _generateButton = new Button { Content = "Generate", Padding = new Thickness(12, 6, 12, 6) };
        _generateButton.Click += (_, __) => RequestGenerate?.Invoke();
        _animateButton = new Button { Content = "Build and turn…", Padding = new Thickness(12, 6, 12, 6) };
        _animateButton.Click += (_, __) => RequestAnimate?.Invoke();
        stack.Children.Add(TwoColumns(_animateButton, _generateButton));

        foreach (var combo in new[] { _direction, _profile, _rotationPreset, _reliefShape })
            combo.SelectionChanged += (_, __) => Changed();
        foreach (var check in new[] { _rotation, _twist, _clockwise, _scale, _scaleWidth, _height, _areaBelow, _reliefOn, _sun })
        {
            check.Checked += (_, __) => Changed();
            check.Unchecked += (_, __) => Changed();
        }
        UpdateFaceStatus();
        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private static ComboBox Combo(IEnumerable<string> items, int selected)
    {
        var combo = new ComboBox();
        foreach (string item in items) combo.Items.Add(item);
        combo.SelectedIndex = selected;
        return combo;
    }

    private static CheckBox Check(string text, bool value) =>
        new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };

    private static UIElement Row(string label, UIElement control)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var text = new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(text, Dock.Left);
        panel.Children.Add(text);
        panel.Children.Add(control);
        return panel;
    }

    private UIElement SliderRow(string label, out Slider slider, double min, double max, double value, double step)
    {
        var s = new Slider
        {
            Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)),
            TickFrequency = step, IsSnapToTickEnabled = true,
        };
        var text = new TextBlock();
        void Show() => text.Text = $"{label}: {s.Value.ToString("0.##", CultureInfo.CurrentCulture)}";
        Show();
        s.ValueChanged += (_, __) => { Show(); Changed(); };
        slider = s;
        var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
        panel.Children.Add(text);
        panel.Children.Add(s);
        return panel;
    }

    // ---- Behaviour ----------------------------------------------------------------------------

    private void Changed()
    {
        if (_building) return;
        PreviewRevision++;
        RedrawSketch();
        _previewDebounce.Stop();
        if (LivePreviewEnabled) _previewDebounce.Start();
    }

    private void UpdateFaceStatus()
    {
        _faceStatus.Text = _faces.Count == 0
            ? "No surfaces yet — pick the painted surfaces for the fins."
            : $"{_faces.Count} surface(s), {_faces.Sum(f => f.FaceArea) * 0.09290304:0.#} m²";
    }

    private void RedrawSketch()
    {
        if (_sketch == null || _sketch.ActualWidth < 8) return;
        FinGeneratorOptions options;
        try { options = BuildOptions(); }
        catch { return; }
        var (width, height) = FinSketch.FaceSize(_faces);
        FinSketch.DrawPreview(_sketch, options, width, height, _sketch.ActualWidth, _sketch.ActualHeight, cageOverlay: _cageOn);
    }

    private void OpenCageEditor()
    {
        var backup = _cage.Clone();
        bool wasOn = _cageOn;
        var editor = new CageEditorWindow(_cage.Clone(), target =>
        {
            var (width, height) = FinSketch.FaceSize(_faces);
            FinSketch.DrawForCageEditor(target, BuildOptions(), width, height);
        }, false);
        editor.Changed = c =>
        {
            _cage = c.Clone();
            _cageOn = true;
            Changed();
        };
        editor.Owner = this;
        if (editor.ShowDialog() == true)
        {
            _cage = editor.Cage.Clone();
            _cageOn = true;
        }
        else
        {
            _cage = backup;
            _cageOn = wasOn;
        }
        Changed();
    }

    private void OnUi(Action action)
    {
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(action);
    }
}
