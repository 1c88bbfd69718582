/*
 * Builds the pattern window's bound form controls and the entry point to the pattern explorer.
 * Each control factory reads its initial value through a getter and adds a refresh closure to
 * _syncFields. It writes user edits back through a setter unless _customSyncing is set, so
 * SyncDrawingControls can push model values into every control without echoing them back.
 * LoadDrawing and ApplyCustomVisibility switch the form to a saved custom drawing and show or hide
 * the rows that do not apply to it. The explorer side adds a title-bar pill that opens the
 * explorer, applies candidate setting values through the tool-settings binder to capture a
 * per-face PatternOptions snapshot, and generates and scores layouts for candidates inside the
 * Revit context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Globalization;
using Tortabex.PatternLab;
using Tortabex.Pet.ToolSettings;
using Path = System.IO.Path;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfMediaBrush = System.Windows.Media.Brush;

namespace Tortabex
{
    public partial class PatternUI : Window
    {
        /// <summary>
        /// Only the displayed captions are localized; the stored value is the list index, so the
        /// order of names must match the integers that get returns and set receives. The combo is
        /// also handed out through the out parameter so callers can keep it, and the labelled field
        /// gets a 6-unit right and bottom margin.
        /// </summary>
        private FrameworkElement ChoiceField(string label, string[] names, Func<int> get, Action<int> set,
            out WpfComboBox combo, string tip = null)
        {
            var cb = new WpfComboBox
            {
                ItemsSource = names.Select(n => PixyLocalizer.T(n)).ToArray(),
                SelectedIndex = get()
            };
            ApplyComboBoxStyle(cb);
            if (tip != null) cb.ToolTip = PixyLocalizer.T(tip);
            _syncFields.Add(() => cb.SelectedIndex = get());
            // SyncDrawingControls assigns SelectedIndex, which raises SelectionChanged; the
            // _customSyncing check keeps that refresh from being written straight back through
            // set.
            cb.SelectionChanged += delegate { if (!_customSyncing) set(cb.SelectedIndex); };
            combo = cb;
            var field = LabFieldNarrow(label, cb);
            field.Margin = new Thickness(0, 0, 6, 6);
            return field;
        }

        /// <summary>
        /// Reuses Number by building into a throwaway panel and taking out the labelled field it
        /// added. The text box's sync closure stays registered in _syncFields.
        /// </summary>
        private FrameworkElement NumberField(string label, Func<double> get, Action<double> set, double min, double max)
        {
            var host = new StackPanel();
            Number(host, label, get, set, min, max);
            var el = host.Children[0] as FrameworkElement;
            // Clearing the host detaches the field from its parent, because a WPF element can have
            // only one logical parent and the caller adds it elsewhere.
            host.Children.Clear();
            el.Margin = new Thickness(0, 0, 6, 6);
            return el;
        }

        /// <summary>
        /// Unlike ChoiceField, the names are shown as given, without localization, and the labelled
        /// field goes straight into the supplied panel.
        /// </summary>
        private WpfComboBox Choice(Panel panel, string label, string[] names, Func<int> get, Action<int> set)
        {
            var combo = new WpfComboBox
            {
                ItemsSource = names,
                SelectedIndex = get()
            };
            ApplyComboBoxStyle(combo);
            panel.Children.Add(LabField(label, combo));
            _syncFields.Add(() => combo.SelectedIndex = get());
            combo.SelectionChanged += delegate { if (!_customSyncing) set(combo.SelectedIndex); };
            return combo;
        }

        /// <summary>
        /// The box's text is only set by its sync closure, so it stays empty until
        /// SyncDrawingControls runs. Edits are committed when keyboard focus leaves the box, not on
        /// each keystroke.
        /// </summary>
        private void Number(Panel panel, string label, Func<double> get, Action<double> set, double min, double max)
        {
            TextBox box = new TextBox();
            ApplyTextBoxStyle(box);
            panel.Children.Add(LabField(label, box));
            _syncFields.Add(() => box.Text = get().ToString("0.0#", CultureInfo.CurrentCulture));
            box.LostKeyboardFocus += delegate
            {
                double value;
                // Text that does not parse falls back to the current value, and out-of-range input
                // is clamped. For example, with min 0 and max 10, typing 12 commits 10 and the box
                // shows "10.0"; the "0.0#" format also turns 2.345 into "2.35". Parsing and
                // display both use the current culture, so a comma decimal separator is expected
                // where the culture uses one.
                if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) value = get();
                if (value < min) value = min;
                if (value > max) value = max;
                if (!_customSyncing) set(value);
                // The box is refilled from get rather than from the parsed value, so it shows
                // whatever the setter actually stored.
                box.Text = get().ToString("0.0#", CultureInfo.CurrentCulture);
            };
        }

        /// <summary>
        /// The finally block clears the flag even if a sync closure throws; otherwise every control
        /// would keep ignoring user edits.
        /// </summary>
        private void SyncDrawingControls()
        {
            _customSyncing = true;
            try { foreach (var a in _syncFields) a(); }
            finally { _customSyncing = false; }
        }

        /// <summary>
        /// Order matters: line sources are dropped before the definition and library id are swapped
        /// in, and the controls are refreshed from the new definition before the library list is
        /// refilled and the change is announced.
        /// </summary>
        private void LoadDrawing(CustomPatternLibrary.Entry entry)
        {
            ForgetLineSources();
            _customDef = entry.Definition;
            _customLibraryId = entry.Id;
            SyncDrawingControls();
            FillCustomLibrary();
            DrawingSettingsChanged();
        }

        /// <summary>
        /// Does nothing until the custom panel exists. The lab cell, rib and variation controls are
        /// hidden through their parent element, which is the wrapper holding each control's
        /// caption. The mode grid, cage row and depth-style group are hidden only for custom
        /// drawings that use native lines.
        /// </summary>
        private void ApplyCustomVisibility(string type)
        {
            if (_customPanel == null) return;
            bool custom = IsCustomType(type);
            _customPanel.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            FrameworkElement[] grids = { _labCellTb, _labRibTb, _labVarSlider };
            foreach (var g in grids)
            {
                var label = g != null ? g.Parent as FrameworkElement : null;
                if (label != null) label.Visibility = custom ? Visibility.Collapsed : Visibility.Visible;
            }

            bool nativeCustom = custom && CustomDef.NativeLines;
            FrameworkElement[] rows = { _modeGridElement, _cageRowElement, _depthStyleGroup };
            foreach (var r in rows) if (r != null) r.Visibility = nativeCustom ? Visibility.Collapsed : Visibility.Visible;

            if (custom && _labOptionsCard != null)
            {
                _labOptionsCard.Visibility = Visibility.Collapsed;
            }

            if (custom)
            {
                // An empty or missing warning text is passed to the summary as null, not as an
                // empty string.
                string w = _customWarning != null && _customWarning.Text != null
                    ? _customWarning.Text : null;
                UpdateCustomSummary(string.IsNullOrEmpty(w) ? null : w);
            }
        }


        /// <summary>
        /// Builds a rounded pill with a caption and a sparkle glyph, adds it as a title-bar
        /// accessory, and opens the explorer on click. In compact chrome only the glyph stays
        /// visible, with its left margin removed.
        /// </summary>
        private void AttachExplorer()
        {
            var text = new TextBlock
            {
                Text = PixyLocalizer.T("Preview flow"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = TortabexStyles.TextPrimaryBrush
            };
            _exploreSparkle = new TextBlock
            {
                Text = "\u2728",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = TortabexStyles.TextPrimaryBrush,
                Margin = new Thickness(4, 0, 0, 0),
                RenderTransformOrigin = new WpfPoint(0.5, 0.55)
            };
            var inner = new StackPanel { Orientation = WpfOrientation.Horizontal };
            inner.Children.Add(text);
            inner.Children.Add(_exploreSparkle);
            var pill = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 2, 9, 2),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = inner,
                Background = TortabexStyles.CardBackgroundBrush,
                BorderBrush = TortabexStyles.CardBorderBrush,
                Cursor = WpfCursors.Hand,
                ToolTip = PixyLocalizer.T("Interactively refine the finished pattern on the cage. For one face at a time — applies to just that face.")
            };
            pill.MouseLeftButtonUp += delegate { OpenExplorer(); };
            pill.MouseEnter += delegate
            {
                PixyMotion.AnimateBrush(pill, Border.BackgroundProperty,
                    TortabexStyles.CardBackgroundBrush, TortabexStyles.CardHoverBackgroundBrush);
                PixyMotion.AnimateBrush(pill, Border.BorderBrushProperty,
                    TortabexStyles.CardBorderBrush, TortabexStyles.ContainerBorderBrush);
            };
            PixyMotion.AttachPress(pill, 1.04, 0.96);
            // The sparkle is copied to a local so the compact callback always targets the glyph
            // built here.
            var sparkle = _exploreSparkle;
            TortabexWindowChrome.SetCompactAction(pill, compact =>
            {
                text.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                sparkle.Margin = compact ? new Thickness(0) : new Thickness(4, 0, 0, 0);
            });
            TortabexWindowChrome.AddTitleAccessory(this, pill);
            _exploreEntryText = text;
            _exploreEntryPill = pill;
            // Once the window has loaded, an owned window switches its startup location to Manual
            // and the sparkle plays; each later activation replays it with start set to false.
            this.Loaded += delegate
            {
                if (Owner != null)
                    this.WindowStartupLocation = WindowStartupLocation.Manual;
                RefreshAISparkle();
            };
            this.Activated += delegate
            {
                var s = _exploreSparkle;
                if (s != null && !ShouldStopSparkle())
                    PixyMotion.Sparkle(s, start: false);
            };
        }

        /// <summary>
        /// The explorer needs at least one selected face to preview on. Any exception while
        /// building the explore page is shown as an error box, with the exception message appended
        /// to the localized prefix.
        /// </summary>
        private void OpenExplorer()
        {
            if (SelectedFaces.Count == 0)
            {
                ModernMessageBox.Show(PixyLocalizer.T("Select at least one pattern guide first, so the explorer knows which surface to preview."),
                    "Preview flow", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try { ShowExplorePage(null, null); }
            catch (Exception ex)
            {
                ModernMessageBox.Show(PixyLocalizer.T("Failed to open the pattern explorer:") + ex.Message,
                    "Preview flow", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Returns an empty list when the window has no settings binder or the pattern tool's
        /// schema is not registered. Otherwise it returns the settings flagged Explorable, in
        /// schema order.
        /// </summary>
        internal List<SettingDef> ExplorableSettings()
        {
            var binder = PixyToolSettings.BinderOf(this);
            ToolSchema schema;
            if (binder == null || !ToolSchemas.All.TryGetValue(PatternToolSettings.Schema.ToolId, out schema))
                return new List<SettingDef>();
            return schema.Settings.Where(d => d.Explorable).ToList();
        }

        /// <summary>
        /// Turns any exception from the predicate into false.
        /// </summary>
        private static bool Safe(Func<bool> f) { try { return f(); } catch { return false; } }

        /// <summary>
        /// Returns the binding's current text with numeric values re-rendered through
        /// PixyToolSettings.Format, so equal numbers yield the same text. An unknown key, a missing
        /// binder or a throwing getter gives an empty string.
        /// </summary>
        internal string CurrentText(string key)
        {
            var binder = PixyToolSettings.BinderOf(this);
            SettingBinding binding;
            if (binder == null || !binder.Map.TryGetValue(key, out binding))
                return string.Empty;
            try
            {
                string text = binding.Get?.Invoke() ?? string.Empty;
                double number;
                return PixyToolSettings.TryNumber(text, out number) ? PixyToolSettings.Format(number) : text;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Temporarily writes each supplied value into its bound control, takes a per-face clone of
        /// the resulting options, then restores the earlier values in the finally block. Keys with
        /// no binding are skipped, and a missing binder gives null.
        /// </summary>
        internal PatternOptions OptionsWith(IReadOnlyDictionary<string, string> values)
        {
            var binder = PixyToolSettings.BinderOf(this);
            if (binder == null) return null;
            var saved = new Dictionary<string, string>();
            try
            {
                foreach (var kv in values)
                {
                    SettingBinding binding;
                    if (!binder.Map.TryGetValue(kv.Key, out binding)) continue;
                    // The old text is saved before Set, so a Set that throws part-way still leaves
                    // every key already changed to be restored.
                    saved[kv.Key] = binding.Get?.Invoke() ?? string.Empty;
                    double number;
                    // Incoming values are invariant-culture text. Culture-aware bindings get
                    // numbers re-rendered in the current culture with round-trip precision; for
                    // example, "0.5" becomes "0,5" under a comma-decimal culture. Other values
                    // pass through unchanged.
                    binding.Set(binding.CultureText &&
                        double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                            ? number.ToString("R", CultureInfo.CurrentCulture)
                            : kv.Value);
                }
                // The clone is taken while the candidate values are applied, so it reflects them
                // even after the restore; a null GetOptions result yields null.
                return GetOptions()?.CloneForFace();
            }
            finally
            {
                foreach (var kv in saved)
                {
                    try { binder.Map[kv.Key].Set(kv.Value); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Uses only the first selected face. Inside the Revit context, each candidate tries the
        /// face frames in turn and keeps the first layout that generates without throwing; a
        /// failure leaves that candidate without a layout and goes on. The done callback is invoked
        /// from the Revit callback, or directly when the context cannot run, in which case every
        /// candidate gets an error message instead.
        /// </summary>
        internal void ComputeLayouts(List<ExplorerCandidate> candidates, Action done)
        {
            var item = SelectedFaces.FirstOrDefault();
            bool ok = ToolManager.RunInRevitContext(uiApp =>
            {
                Autodesk.Revit.DB.Document doc = uiApp.ActiveUIDocument.Document;
                Autodesk.Revit.DB.Element host = doc.GetElement(item.HostElement.Id);
                var edges = GetFaceEdges(host, item.FaceReference);
                foreach (var cand in candidates)
                    foreach (var edge in edges)
                        try
                        {
                            // Any pattern other than the hexagonal or circular one takes the Voronoi
                            // path.
                            switch (cand.Options.Pattern)
                            {
                                // The guards compare the pattern name against the hexagonal and
                                // circular names in order, so only those two names avoid the
                                // Voronoi generator.
                                case var _ when cand.Options.Pattern == PatternTypeNames.HEXAGONAL:
                                    cand.HexagonLayout = PatternGenerator.GenerateHexPattern(edge, cand.Options.HoleSize, cand.Options.Spacing);
                                    break;
                                case var _ when cand.Options.Pattern == PatternTypeNames.CIRCULAR:
                                    cand.CircleLayout = PatternGenerator.GenerateCircularPattern(edge,
                                        cand.Options.HoleBias, cand.Options.Spacing,
                                        cand.Options.DistanceBetweenCircles, cand.Options.StarburstCenterLift);
                                    break;
                                default:
                                    var layout = PatternGenerator.GenerateVoronoiPattern(edge, cand.Options);
                                    cand.Path      = layout.Path;
                                    cand.Labels    = layout.Labels?.ToList();
                                    cand.PartNumbers = layout.PartNumbers;
                                    break;
                            }
                            // The face the layout was made on frames the candidate's card and score.
                            cand.W = edge.W; cand.H = edge.H; cand.Outer = edge.Outer; cand.Openings = edge.Openings;
                            // Holes come from the candidate's own options, not from the window's
                            // current state.
                            cand.Holes = cand.Options.CreateHoles;
                            ExplorerScoring.Measure(cand);
                            // The break leaves only the frame loop, so the outer loop moves on to
                            // the next candidate once one frame has succeeded.
                            break;
                        }
                        catch { }
                done();
            });
            if (!ok)
            {
                foreach (var c in candidates) c.Error = "select a surface first";
                done();
            }
        }

        /// <summary>
        /// The path is resolved once per process, under the user's roaming application-data folder.
        /// </summary>
        private static readonly string SoftEdgeArchPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PatternApp", "soft-edge-arch.json");

        private static readonly System.Windows.Media.Color LabNavy =
            System.Windows.Media.Color.FromRgb(19, 38, 75);
        private static readonly System.Windows.Media.Brush LabNavyBrush =
            Frozen(LabNavy);
        /// <summary>
        /// The soft and faint brushes reuse the navy RGB with alpha 70 and 110 out of 255.
        /// </summary>
        private static readonly System.Windows.Media.Brush LabNavySoft =
            Frozen(System.Windows.Media.Color.FromArgb(70, 19, 38, 75));
        private static readonly System.Windows.Media.Brush LabNavyFaint =
            Frozen(System.Windows.Media.Color.FromArgb(110, 19, 38, 75));

        /// <summary>
        /// Each row is a set of zone captions; the rows hold one, two, three and two names.
        /// </summary>
        private static readonly string[][] ZoneNames = {
            new[] { "Cheap" },
            new[] { "Dull", "Hot" },
            new[] { "Dull", "Plain", "Hot" },
            new[] { "Flame", "Flame2" }
        };

        private static readonly Color HoverEdge = Color.FromRgb(180, 191, 212);

        /// <summary>
        /// Static, so it is shared by every window in the process; the sparkle stays still until
        /// this UTC time, and MinValue means no rest is in effect.
        /// </summary>
        private static DateTime s_aiRestUntil = DateTime.MinValue;

        private static readonly WpfMediaBrush CageRed =
            FrozenBrush(Color.FromRgb(200, 16, 46));
        private static readonly WpfMediaBrush CageRedFaint =
            FrozenBrush(Color.FromArgb(150, 200, 16, 46));

        /// <summary>
        /// The freed tint and edge share one RGB, with alpha 38 for the fill and 160 for the
        /// outline.
        /// </summary>
        private static readonly WpfMediaBrush FreedTint =
            FrozenBrush(Color.FromArgb(38, 0, 120, 215));
        private static readonly WpfMediaBrush FreedEdge =
            FrozenBrush(Color.FromArgb(160, 0, 120, 215));

        // Walks the logical tree for the arrangement radio button whose caption equals the label.
        private static void FindRadioByLabel(object node, string label, ref RadioButton found)
        {
            // Once a match is set, every remaining call returns at once, so the first match in
            // depth-first logical order wins. Logical children that are not dependency objects,
            // such as string content, end the search on that branch.
            if (found != null || !(node is DependencyObject dep)) return;
            // The button must belong to the "pz_rbArr" group and its content must be a string
            // equal to the label under ordinal comparison; buttons with non-string content never
            // match.
            if (dep is RadioButton rb && rb.GroupName == "pz_rbArr" &&
                string.Equals(rb.Content as string, label, StringComparison.Ordinal))
            {
                found = rb;
                return;
            }
            foreach (var c in LogicalTreeHelper.GetChildren(dep)) FindRadioByLabel(c, label, ref found);
        }

        // Reads a toggle's state, false when it is not present.
        private bool IsFadeOn()
        {
            var t = _fadeToggle;
            return t != null && t.IsChecked == true;
        }

        private bool IsOpenAreaOn()
        {
            var t = _openAreaToggle;
            return t != null && t.IsChecked == true;
        }

        // True when either randomization toggle is on (shape or thickness).
        private bool IsRandomizationOn()
        {
            var a = _randomizeArrangementCheckbox;
            var t = _randomizeThicknessCheckbox;
            // An indeterminate (null) check state counts as off for both boxes.
            return (a != null && a.IsChecked == true) || (t != null && t.IsChecked == true);
        }

        /// <summary>Plays the explore pill's sparkle once the window is up, unless it should stay still.</summary>
        private void RefreshAISparkle()
        {
            if (_exploreSparkle != null && !ShouldStopSparkle()) PixyMotion.Sparkle(_exploreSparkle, start: true);
        }

        /// <summary>The sparkle stays still with reduced motion, or while the local AI is resting.</summary>
        private bool ShouldStopSparkle() => PixyMotion.Reduced || DateTime.UtcNow < s_aiRestUntil;

        /// <summary>The referenced face of the host as the explorer's layout frame (one per face).</summary>
        private static List<PatternGenerator.SurfaceLabFrame> GetFaceEdges(Autodesk.Revit.DB.Element host, Autodesk.Revit.DB.Reference faceRef)
        {
            var frames = new List<PatternGenerator.SurfaceLabFrame>();
            // Gives an empty list when the host is null or the reference does not resolve to a
            // face. The three extra outputs of FastPreviewFrame are discarded.
            if (host?.GetGeometryObjectFromReference(faceRef) is Autodesk.Revit.DB.Face face)
                frames.Add(PatternGenerator.FastPreviewFrame(face, out _, out _, out _));
            return frames;
        }

        // A tab counts as in use while its section's toggle is on.
        private bool FadeTabInUse() => IsFadeOn();
        private bool OpenAreaTabInUse() => IsOpenAreaOn();
        private bool RandomTabInUse() => IsRandomizationOn();

        /// <summary>
        /// Stacks the caption above the control, with 6 units of space above and 4 to the right.
        /// </summary>
        internal static FrameworkElement LabeledField(TextBlock label, FrameworkElement control)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 6, 4, 0) };
            panel.Children.Add(label);
            panel.Children.Add(control);
            return panel;
        }

        /// <summary>
        /// Converts the point into the cage's unit square with y flipped so that 0 is at the
        /// bottom, applies the map, and converts back. For example, with origin (10,20), size
        /// 100×50 and point (60,30): u = 50/100 = 0.5 and v = 1 − 10/50 = 0.8. An identity map then
        /// returns (60,30).
        /// </summary>
        private static WpfPoint MapThroughCage(WpfPoint p, Func<double, double, (double, double)> map,
            double ox, double oy, double w, double h)
        {
            var (u, v) = map((p.X - ox) / w, 1 - (p.Y - oy) / h);
            return new WpfPoint(ox + u * w, oy + (1 - v) * h);
        }

        public class FaceSelectionItem
        {
            public Autodesk.Revit.DB.Element HostElement { get; set; }
            public Autodesk.Revit.DB.Reference FaceReference { get; set; }

            // The host's document, id and picked face under the names the suggestions read.
            public Autodesk.Revit.DB.Document Doc => HostElement?.Document;
            public Autodesk.Revit.DB.ElementId ElementId => HostElement?.Id;
            /// <summary>
            /// A new list is built on each read; it is empty when no face reference is set, and
            /// otherwise holds just that one face.
            /// </summary>
            public List<Autodesk.Revit.DB.Reference> SelectedFaceReferences =>
                FaceReference == null ? new List<Autodesk.Revit.DB.Reference>() : new List<Autodesk.Revit.DB.Reference> { FaceReference };
        }

        /// <summary>
        /// Plain settings holder. Its non-zero defaults are scale 2.5, fade intensity 1, vertical
        /// fade, 25 Voronoi seeds and random seed 42.
        /// </summary>
        public sealed class PatternPreviewSettings
        {
            public double Scale { get; set; } = 2.5;
            public double RotationAngle { get; set; }
            public bool FadeEnabled { get; set; }
            public bool HolesEnabled { get; set; }
            public string FadeDirection { get; set; } = "Vertical";
            public double FadeIntensity { get; set; } = 1;
            public double FadeAngle { get; set; }
            public bool ReverseFade { get; set; }
            public bool RandomizeArrangement { get; set; }
            public double RandomizationStrength { get; set; }
            public int VoronoiSeedCount { get; set; } = 25;
            public int VoronoiRandomSeed { get; set; } = 42;
        }

        private sealed partial class LabUiState
        {
            /// <summary>
            /// Most lab values are kept as text, while Variation, Reach and Fade are numbers,
            /// Invert and CageOn are flags, and SoftDetail is an integer.
            /// </summary>
            public string Cell { get; set; }
            public string Rib { get; set; }
            public double Variation { get; set; }
            public string Driver { get; set; }
            public string X { get; set; }
            public string Y { get; set; }
            public string Angle { get; set; }
            public double Reach { get; set; }
            public double Fade { get; set; }
            public string Text { get; set; }
            public string Image { get; set; }
            public string Depth { get; set; }
            public string Seed { get; set; }
            public bool Invert { get; set; }
            public string Cage { get; set; }
            public bool CageOn { get; set; }
            public string MotifGrid { get; set; }
            public string Motif { get; set; }
            public string MotifDrive { get; set; }
            public string DepthStyle { get; set; }
            public string SoftDepth { get; set; }
            public string SoftRound { get; set; }
            public string SoftGap { get; set; }
            private int _softDetail;
            /// <summary>
            /// The setter stores the value as given, with no range check.
            /// </summary>
            public int SoftDetail
            {
                get { return _softDetail; }
                set { _softDetail = value; }
            }
            public string SoftFlutes { get; set; }
            public string SoftFluteW { get; set; }
            public string SoftTile { get; set; }
        }
    }
}
