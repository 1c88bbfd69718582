using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Tortabex.Tools.GeometryBender;

/// <summary>
/// The Geometry Bender panel: the pick buttons, the bend settings, the in-memory preview and the
/// status line. It only collects input and shows results; every button sends its action name to
/// <see cref="Request"/>, which the controller runs on Revit's side.
/// </summary>
internal sealed class BenderWindow : Window
{
    private readonly TextBlock _model = new() { Text = "No model selected" }, _path = new() { Text = "Path not ready" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly ProgressBar _progress = new() { Height = 4, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
    private readonly Viewport3D _viewport = new() { Height = 220, ClipToBounds = true };
    private readonly ModelVisual3D _visual = new();
    private readonly Button _generate;
    private readonly CheckBox _live = new() { Content = "Live preview", IsChecked = true };
    private readonly CheckBox _overlay = new() { Content = "Wireframe in the 3D view", IsChecked = true };
    private readonly CheckBox _native = new() { Content = "Keep native elements where the bend is rigid", IsChecked = true };
    private readonly CheckBox _savedPath = new() { Content = "Use the saved path" };
    private readonly Dictionary<string, TextBox> _numbers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CheckBox> _switches = new(StringComparer.Ordinal);
    private readonly ComboBox _upAxis = new() { ItemsSource = new[] { "X", "Y", "Z" } };
    private bool _applying, _inputReady, _busy;

    /// <summary>Runs a named action: pick-sources, pick-guide, basis, preview, generate and the rest.</summary>
    internal Action<string> Request { get; set; }

    /// <summary>Called when a bend setting changes.</summary>
    internal Action ParametersChanged { get; set; }

    /// <summary>The controller's revision at the last cancel, so late input can be told apart.</summary>
    internal string InputStamp { get; set; }

    internal bool Live => _live.IsChecked == true;
    internal bool Overlay => _overlay.IsChecked == true;
    internal bool PreferNative => _native.IsChecked == true;
    internal bool SavedPath => _savedPath.IsChecked == true;

    internal bool InputReady
    {
        set { _inputReady = value; _generate.IsEnabled = value && !_busy; }
    }

    internal BenderWindow()
    {
        Title = "Geometry Bender";
        Width = 380;
        Height = 760;

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(Row(ActionButton("Select model", "pick-sources"), ActionButton("Selected result", "select-result")));
        panel.Children.Add(_model);
        panel.Children.Add(Row(ActionButton("Pick path", "pick-guide"), ActionButton("Clear path", "clear-path")));
        panel.Children.Add(_path);
        panel.Children.Add(Row(ActionButton("Pick front side", "basis"), ActionButton("Automatic sides", "picked-auto-sides")));

        foreach (var (key, label) in new[]
        {
            (nameof(BendSettings.Start), "Start (0–1)"), (nameof(BendSettings.End), "End (0–1)"),
            (nameof(BendSettings.LengthScale), "Length scale"), (nameof(BendSettings.ScaleStart), "Scale at start"),
            (nameof(BendSettings.ScaleEnd), "Scale at end"), (nameof(BendSettings.TwistDegrees), "Twist (°)"),
            (nameof(BendSettings.RotationDegrees), "Rotation (°)"), (nameof(BendSettings.Along), "Shift along"),
            (nameof(BendSettings.Horizontal), "Shift sideways"), (nameof(BendSettings.Vertical), "Shift up"),
            (nameof(BendSettings.Intensity), "Intensity (0–1)"), (nameof(BendSettings.Segments), "Segments"),
        })
        {
            var box = new TextBox { Width = 90 };
            box.LostFocus += (_, _) => Changed();
            _numbers[key] = box;
            panel.Children.Add(Row(new TextBlock { Text = label, Width = 150, VerticalAlignment = VerticalAlignment.Center }, box));
        }
        _upAxis.SelectionChanged += (_, _) => Changed();
        panel.Children.Add(Row(new TextBlock { Text = "Up axis", Width = 150 }, _upAxis));
        foreach (var (key, label) in new[]
        {
            (nameof(BendSettings.FitToPath), "Fit to path"), (nameof(BendSettings.FixedOrientation), "Fixed orientation"),
            (nameof(BendSettings.CompensateStretch), "Keep the section area when stretched"), (nameof(BendSettings.Independent), "Bend each part on its own"),
            (nameof(BendSettings.ReversePath), "Reverse path"), (nameof(BendSettings.ReverseSource), "Reverse model"),
        })
        {
            var box = new CheckBox { Content = label };
            box.Click += (_, _) => Changed();
            _switches[key] = box;
            panel.Children.Add(box);
        }
        panel.Children.Add(_live);
        panel.Children.Add(_overlay);
        panel.Children.Add(_native);
        panel.Children.Add(_savedPath);

        _viewport.Camera = new PerspectiveCamera(new Point3D(0, -3.2, 1.6), new Vector3D(0, 3.2, -1.6), new Vector3D(0, 0, 1), 45);
        _viewport.Children.Add(_visual);
        panel.Children.Add(new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 8, 0, 8), Child = _viewport });

        _generate = ActionButton("Generate", "generate");
        _generate.IsEnabled = false;
        panel.Children.Add(Row(ActionButton("Preview", "preview"), _generate, ActionButton("Clear preview", "clear-scene")));
        panel.Children.Add(Row(ActionButton("Reset settings", "reset-settings"), ActionButton("New run", "new-run"), ActionButton("Source model", "select-model")));
        panel.Children.Add(_progress);
        panel.Children.Add(_status);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        Apply(new BendSettings(), true, false);
    }

    /// <summary>Shows settings, for example those of a reopened result.</summary>
    internal void Apply(BendSettings settings, bool preferNative, bool useSavedPath)
    {
        _applying = true;
        try
        {
            foreach (var (key, box) in _numbers)
                box.Text = Convert.ToString(typeof(BendSettings).GetProperty(key)!.GetValue(settings), CultureInfo.CurrentCulture);
            foreach (var (key, box) in _switches)
                box.IsChecked = (bool)typeof(BendSettings).GetProperty(key)!.GetValue(settings)!;
            _upAxis.SelectedIndex = Math.Clamp(settings.UpAxis, 0, 2);
            _native.IsChecked = preferNative;
            _savedPath.IsChecked = useSavedPath;
        }
        finally { _applying = false; }
    }

    /// <summary>The settings as entered; text that is not a number keeps the default.</summary>
    internal BendSettings Settings()
    {
        var settings = new BendSettings();
        foreach (var (key, box) in _numbers)
        {
            var property = typeof(BendSettings).GetProperty(key)!;
            if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)) continue;
            property.SetValue(settings, property.PropertyType == typeof(int) ? (object)(int)Math.Round(value) : value);
        }
        foreach (var (key, box) in _switches)
            typeof(BendSettings).GetProperty(key)!.SetValue(settings, box.IsChecked == true);
        settings.UpAxis = Math.Max(0, _upAxis.SelectedIndex);
        return settings;
    }

    internal void Status(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? Brushes.Firebrick : Brushes.DimGray;
    }

    internal void Busy(bool busy, int progress = -1)
    {
        _busy = busy;
        _generate.IsEnabled = _inputReady && !busy;
        _progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        _progress.IsIndeterminate = progress < 0;
        if (progress >= 0) _progress.Value = progress;
    }

    internal void SelectionStatus(string model, string path)
    {
        _model.Text = model;
        _path.Text = path;
    }

    /// <summary>With face references the saved polyline does not apply.</summary>
    internal void FaceMode(bool faces) => _savedPath.IsEnabled = !faces;

    /// <summary>The shown preview no longer matches the model or the settings.</summary>
    internal void Stale() => _viewport.Opacity = 0.4;

    internal void ShowScene(BendPreviewScene scene)
    {
        _visual.Content = scene.Model;
        _viewport.Opacity = 1;
    }

    internal void ClearScene() => _visual.Content = null;

    internal void Succeeded() => _viewport.Opacity = 1;

    private void Changed()
    {
        if (!_applying && Live) ParametersChanged?.Invoke();
    }

    private Button ActionButton(string text, string action)
    {
        var button = new Button { Content = text, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 2, 6, 2) };
        button.Click += (_, _) => Request?.Invoke(action);
        return button;
    }

    private static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }
}
