/*
 * Hosts a WPF window that previews snapshot rows as configurable schedules and lets the user edit
 * their columns, sorting, grouping, units, filters and presets. It then either creates schedules
 * through TortabexScheduleManager or writes them to files through StudioExport. AcceptSnapshot
 * supplies rows, fields and schedule definitions, and Bind pushes the chosen schedule's layout
 * into the editors. Each editor change calls Preview, which debounces into BuildPreview and then
 * DrawGrid. The flags _binding, _syncSelection, _busy, _loading, _active and _closed gate the
 * handlers so that programmatic updates don't loop back as user edits. Document work goes through
 * StudioHost callbacks, and a companion caller can request Make through MakeForCompanionAsync,
 * whose pending result CompleteCompanion completes at most once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;
using Microsoft.Win32;
using Tortabex.Bim;

namespace Tortabex.ScheduleStudio;

/// <summary>
/// Owns one StudioSession and builds its whole visual tree in code; the private fields below hold
/// the controls and the state their handlers share.
/// </summary>
internal sealed class StudioWindow : Window
{
    /// <summary>Why Make would refuse right now, or null.</summary>
    internal string? CompanionBlocker =>
        _closed || !_active ? "Studio is not the visible document."
        : _loading || _busy ? "Studio is busy."
        : _rows.Count == 0 ? MigratePetCompanion.CompanionText.StudioNoSnapshot
        : Targets().Count == 0 ? MigratePetCompanion.CompanionText.StudioNoTargets : null;

    /// <summary>What Make would actually build.  Changes when layouts do.</summary>
    internal string CompanionSignature => JsonSerializer.Serialize(new
    {
        targets = Targets(), runs = _session.Runs.OrderBy(s => s).ToArray(),
        filters = _session.Candidates.OrderBy(s => s).ToArray()
    });

    /// <summary>
    /// Builds each target's presentation synchronously on the calling thread, without a
    /// cancellation token, only to count its rows. Each target becomes its name, row count and
    /// visible headers; the parts are joined by the Semi constant and end with the Period constant.
    /// </summary>
    internal string CompanionSummary =>
        string.Join(MigratePetCompanion.CompanionText.Semi, Targets().Select(s =>
            s.Name + " — " + StudioPresentation.Build(s, _rows, _fields).Rows.Count
                + MigratePetCompanion.CompanionText.Rows
                + string.Join(MigratePetCompanion.CompanionText.Comma, s.Layout.Columns.Where(c => c.Visible).Select(c => c.Header))))
        + MigratePetCompanion.CompanionText.Period;

    /// <summary>
    /// The pending companion request, non-null only between MakeForCompanionAsync and
    /// CompleteCompanion. Make copies it so its queued work can tell whether it still belongs to
    /// the live request.
    /// </summary>
    private TaskCompletionSource<CapabilityResult>? _companionMake;
    /// <summary>
    /// The token and signature are recorded with the request and rechecked by Make's queued
    /// callback before any schedule is created.
    /// </summary>
    private CancellationToken _companionCancel;
    private string? _companionSignature;

    /// <summary>
    /// Rejects at once with the blocker text, or with the selection-changed text when the caller's
    /// signature no longer matches. Otherwise it records the request and runs the normal Make path.
    /// The returned task completes when CompleteCompanion runs, which happens from Make's callback,
    /// ActionFailed or the Closed handler.
    /// </summary>
    internal Task<CapabilityResult> MakeForCompanionAsync(string signature, CancellationToken cancel)
    {
        var blocker = CompanionBlocker;
        if (blocker is not null) return Task.FromResult(CapabilityResult.Fail(blocker));
        if (signature != CompanionSignature)
            return Task.FromResult(CapabilityResult.Fail(MigratePetCompanion.CompanionText.SelectionChanged));
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
        // inline inside TrySetResult, which is called from UI handlers and from queued document
        // work.
        var completion = new TaskCompletionSource<CapabilityResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // All three fields must be set before Make() runs, because Make copies them into its
        // queued callback.
        _companionMake = completion;
        _companionCancel = cancel;
        _companionSignature = signature;
        // A synchronous throw from Make goes to ActionFailed, which also fails the pending task so
        // the caller gets a result.
        try { Make(); }
        catch (Exception exception) { ActionFailed(exception.Message); }
        return completion.Task;
    }

    /// <summary>
    /// Clears the pending fields before setting the result, so a later call, such as Closed after
    /// ActionFailed, finds null and does nothing.
    /// </summary>
    private void CompleteCompanion(CapabilityResult result)
    {
        var completion = _companionMake;
        _companionMake = null;
        _companionSignature = null;
        completion?.TrySetResult(result);
    }

    /// <summary>
    /// The session is passed to StudioHost and TortabexScheduleManager, and it supplies the
    /// document, the start time, the runs and the candidate filters.
    /// </summary>
    private readonly StudioSession _session;
    /// <summary>
    /// _grid shows the preview rows, while _columns is the editor listing the bound layout's
    /// columns, each with a visibility toggle and an editable header.
    /// </summary>
    private readonly DataGrid _grid = new(), _columns = new();
    private readonly ListBox _navigation = new();
    private readonly TextBox _search = new();
    private readonly TextBlock _context = new(), _summary = new(), _status = new(), _validation = new();
    private readonly ComboBox _scope = new(), _format = new(), _group = new(), _filterColumn = new(), _filterOperator = new();
    private readonly TextBox _filterValue = new(), _presetName = new();
    private readonly ComboBox _preset = new(), _length = new(), _area = new(), _volume = new(), _precision = new();
    private readonly CheckBox _totals = new() { Content = MigratePetCompanion.CompanionText.StudioShowTotals }, _toolPreset = new() { Content = MigratePetCompanion.CompanionText.StudioToolPreset };
    private readonly Button _make, _export, _cancel, _customize;
    /// <summary>
    /// Width 0, together with the collapsed scroll viewer, keeps the inspector hidden until
    /// ShowCustomize opens it at 300 pixels.
    /// </summary>
    private readonly ColumnDefinition _optionsColumn = new() { Width = new GridLength(0) };
    private readonly ScrollViewer _optionsScroll = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _empty = new();
    private readonly TextBlock _batchHint = new();
    private readonly StackPanel _filterList = new();
    private readonly Expander _columnPanel = new(), _presetPanel = new(), _validationPanel = new();
    private readonly StackPanel _inspector = new();
    /// <summary>
    /// Both timers debounce: each restart pushes the tick 180 ms further out, so a burst of edits
    /// or row selections produces one preview build or one Revit selection.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    private readonly System.Windows.Threading.DispatcherTimer _selectionTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    /// <summary>
    /// DrawGrid adds a width listener per grid column, and UnhookWidths removes every one of them
    /// before columns are discarded or the window closes.
    /// </summary>
    private readonly List<(DataGridColumn Column, System.ComponentModel.DependencyPropertyDescriptor Descriptor, EventHandler Handler)> _widthHooks = [];
    /// <summary>
    /// UpdateActions enables these buttons only while the document is active and nothing is loading
    /// or busy.
    /// </summary>
    private readonly List<Button> _documentButtons = [];
    /// <summary>
    /// _rows is replaced by AcceptSnapshot and not modified in this class, so a background build
    /// can keep using the reference it captured.
    /// </summary>
    private List<StudioRow> _rows = [];
    private List<StudioField> _fields = [];
    /// <summary>
    /// _available holds the schedules offered in the navigation cards, and _current is the one
    /// bound to the editors.
    /// </summary>
    private List<StudioSchedule> _available = [];
    private List<StudioPreset> _savedPresets = [];
    private StudioSchedule? _current;
    /// <summary>
    /// The most recent finished preview, read by Highlight, ShowValidation and the group totals.
    /// </summary>
    private StudioOutput? _output;
    private string? _project;
    /// <summary>
    /// _binding marks programmatic control updates so change handlers skip writing back to the
    /// layout. _syncSelection stops the selection timer while code changes the grid selection.
    /// _active tracks whether the studio's document is the visible one.
    /// </summary>
    private bool _binding, _syncSelection, _loading, _busy, _active = true, _closed;
    /// <summary>
    /// Each Preview call and the Closed handler increment this counter, and BuildPreview compares
    /// its captured value to drop superseded results.
    /// </summary>
    private long _previewRevision;
    private CancellationTokenSource? _exportCancellation, _previewCancellation;
    /// <summary>
    /// Notices from the last Make. Preview resets them to null, so a new preview shows no stale
    /// notices.
    /// </summary>
    private List<string>? _nativeWarnings;
    /// <summary>
    /// Warnings from reading the snapshot, merged into the health section and appended to every
    /// exported output.
    /// </summary>
    private List<string> _readWarnings = [];

    /// <summary>
    /// The header is docked top and the summary area with health, status and output actions is
    /// docked bottom. The center grid and the optional inspector are added last, so the DockPanel
    /// gives them the remaining space.
    /// </summary>
    public StudioWindow(StudioSession session)
    {
        _session = session;
        Title = MigratePetCompanion.CompanionText.StudioTitle;
        Width = 1080; Height = 740; MinWidth = 820; MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = PixyStyles.BackgroundBrush;
        FontFamily = new FontFamily("Segoe UI Variable Text");
        FontSize = 12; Foreground = PixyStyles.TextPrimaryBrush;
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        _context.FontSize = 14; _context.FontWeight = FontWeights.SemiBold; _context.Margin = new Thickness(0, 0, 0, 8);
        header.Children.Add(_context);
        ConfigureNavigation();
        header.Children.Add(_navigation);
        _batchHint.Text = MigratePetCompanion.CompanionText.StudioBatchApply;
        _batchHint.Foreground = PixyStyles.TextSecondaryBrush;
        _batchHint.Visibility = Visibility.Collapsed;
        _batchHint.Margin = new Thickness(0, 4, 0, 6);
        header.Children.Add(_batchHint);
        var actionRows = new DockPanel { Margin = new Thickness(0, 8, 0, 10) };
        header.Children.Add(actionRows);
        var editActions = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(editActions, Dock.Right);
        actionRows.Children.Add(editActions);
        // The lambda reads the current visibility, so the one button both opens and closes the
        // inspector.
        _customize = Button(editActions, MigratePetCompanion.CompanionText.StudioCustomize, () => ShowCustomize(_optionsScroll.Visibility != Visibility.Visible));
        var contentActions = new WrapPanel();
        actionRows.Children.Add(contentActions);
        contentActions.Children.Add(new TextBlock
        {
            Text = MigratePetCompanion.CompanionText.TortabexRailSearch, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0), Foreground = PixyStyles.TextSecondaryBrush
        });
        _search.Width = 230;
        _search.ToolTip = MigratePetCompanion.CompanionText.TortabexRailSearch;
        PixyStyles.StyleTextBoxRounded(_search);
        AutomationProperties.SetName(_search, MigratePetCompanion.CompanionText.TortabexRailSearch);
        // The search text is stored in the layout, so it travels with clones and presets. The
        // _binding guard stops Bind's own assignment of the text from counting as an edit.
        _search.TextChanged += (_, _) =>
        {
            if (!_binding && _current is not null) { _current.Layout.Search = _search.Text; Preview(); }
        };
        contentActions.Children.Add(_search);
        var summaryArea = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(summaryArea, Dock.Bottom);
        root.Children.Add(summaryArea);
        _summary.TextWrapping = TextWrapping.Wrap;
        _summary.TextTrimming = TextTrimming.CharacterEllipsis;
        _summary.MaxHeight = 42;
        _summary.Margin = new Thickness(0, 0, 0, 4);
        summaryArea.Children.Add(_summary);
        // Warnings and result are separate sections.
        _validation.TextWrapping = TextWrapping.Wrap;
        _validationPanel.Header = MigratePetCompanion.CompanionText.StudioHealth;
        PixyStyles.StyleExpander(_validationPanel);
        _validationPanel.Content = new ScrollViewer
        {
            Content = _validation, MaxHeight = 100,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        summaryArea.Children.Add(_validationPanel);
        _status.TextWrapping = TextWrapping.Wrap;
        _status.Foreground = PixyStyles.TextSecondaryBrush;
        _status.Margin = new Thickness(0, 4, 0, 6);
        summaryArea.Children.Add(_status);

        var outputActions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        summaryArea.Children.Add(outputActions);
        outputActions.Children.Add(new TextBlock
        {
            Text = MigratePetCompanion.CompanionText.StudioSelected, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0), Foreground = PixyStyles.TextSecondaryBrush
        });
        // Scope index 0 targets the bound schedule, index 1 the schedules whose Chosen flag is
        // set, and index 2 every available schedule. Targets and the card trigger in
        // ConfigureNavigation depend on this order.
        AddCombo(outputActions, _scope, [MigratePetCompanion.CompanionText.StudioCurrentView, MigratePetCompanion.CompanionText.StudioSelectedOnly, MigratePetCompanion.CompanionText.StudioAllSchedules], 155);
        // Index 1 is the batch scope; the per-card Chosen toggle appears through a separate
        // trigger.
        _scope.SelectionChanged += (_, _) => _batchHint.Visibility = _scope.SelectedIndex == 1
            ? Visibility.Visible : Visibility.Collapsed;
        outputActions.Children.Add(new TextBlock
        {
            Text = MigratePetCompanion.CompanionText.StudioFormat, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 6, 0), Foreground = PixyStyles.TextSecondaryBrush
        });
        AddCombo(outputActions, _format, StudioExport.Formats, 85);
        _export = Button(outputActions, MigratePetCompanion.CompanionText.IssueExport, Export);
        // Make is the accent button, and the Button helper routes any exception from its action to
        // ActionFailed.
        _make = Button(outputActions, MigratePetCompanion.CompanionText.StudioMake, Make, true);
        // ExportSnapshot is the only method that creates _exportCancellation and shows this
        // button, and its finally block hides the button again.
        _cancel = Button(outputActions, MigratePetCompanion.CompanionText.MigratePetCompanionStatsCancel, () => _exportCancellation?.Cancel());
        _cancel.Visibility = Visibility.Collapsed;

        // The grid has two columns: the preview card, and the inspector whose width is held by
        // _optionsColumn.
        var center = new Grid();
        center.ColumnDefinitions.Add(new ColumnDefinition());
        center.ColumnDefinitions.Add(_optionsColumn);
        root.Children.Add(center);
        var grid = new DockPanel();
        var gridActions = new WrapPanel { Margin = new Thickness(4, 0, 4, 8) };
        DockPanel.SetDock(gridActions, Dock.Top);
        grid.Children.Add(gridActions);
        // Registered as a document button, so it is disabled together with Make whenever the
        // document is inactive, loading or busy.
        _documentButtons.Add(Button(gridActions, MigratePetCompanion.CompanionText.StudioSelectInRevit, () => Select(true)));
        gridActions.Children.Add(new TextBlock { Text = MigratePetCompanion.CompanionText.StudioDoubleClickCustomize, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Foreground = PixyStyles.TextSecondaryBrush });
        var surface = new Grid();
        grid.Children.Add(surface);
        // DrawGrid creates the columns from the layout. The grid is read-only, and row and column
        // virtualization with recycling stays on even when rows are grouped.
        _grid.AutoGenerateColumns = false;
        _grid.IsReadOnly = true;
        _grid.CanUserAddRows = false; _grid.CanUserDeleteRows = false;
        _grid.CanUserReorderColumns = true; _grid.CanUserResizeColumns = true;
        _grid.EnableRowVirtualization = true; _grid.EnableColumnVirtualization = true;
        VirtualizingStackPanel.SetVirtualizationMode(_grid, VirtualizationMode.Recycling);
        VirtualizingPanel.SetIsVirtualizingWhenGrouping(_grid, true);
        _grid.SelectionMode = DataGridSelectionMode.Extended; _grid.SelectionUnit = DataGridSelectionUnit.FullRow;
        PixyStyles.StyleDataGrid(_grid);
        surface.Children.Add(_grid);
        _empty.Text = MigratePetCompanion.CompanionText.StudioEmptySurface;
        _empty.TextWrapping = TextWrapping.Wrap; _empty.TextAlignment = TextAlignment.Center;
        _empty.MaxWidth = 340; _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.Foreground = PixyStyles.TextSecondaryBrush;
        // The overlay lies over the grid, so it must not take mouse input.
        _empty.IsHitTestVisible = false;
        surface.Children.Add(_empty);
        // Sorting is taken over from the DataGrid: the key and direction go into the layout, and
        // the next preview build applies them.
        _grid.Sorting += (_, e) =>
        {
            e.Handled = true;
            if (_current is null) return;
            // This line is evaluated before SortKey is overwritten, so a second click on the same
            // column flips the direction and a click on another column resets it to ascending.
            // Example: sorted by key "a" ascending, a click on a gives descending, and a click on
            // b gives b ascending.
            _current.Layout.Descending = _current.Layout.SortKey == e.Column.SortMemberPath && !_current.Layout.Descending;
            _current.Layout.SortKey = e.Column.SortMemberPath;
            Preview();
        };
        // Rebuilds the layout order from the grid's display order. The grid only has columns for
        // visible layout columns, so hidden ones are appended after them in their previous order.
        // Example: a layout A, B (hidden), C displayed as C, A becomes C, A, B.
        _grid.ColumnReordered += (_, _) =>
        {
            if (_binding || _current is null) return;
            // SortMemberPath holds the layout column key, set in DrawGrid.
            var keys = _grid.Columns.OrderBy(c => c.DisplayIndex).Select(c => c.SortMemberPath!).ToList();
            _current.Layout.Columns = keys.Select(k => _current.Layout.Columns.First(c => c.Key == k))
                .Concat(_current.Layout.Columns.Where(c => !keys.Contains(c.Key))).ToList();
            // Assigning the new list object makes the column editor show the reordered columns.
            _columns.ItemsSource = _current.Layout.Columns;
            Preview();
        };
        // The timer coalesces per-row selection notifications into one Revit
        // selection.
        _grid.SelectionChanged += (_, _) =>
        {
            // Ignored while code changes the selection or while loading or busy, so only user
            // selections are sent to Revit by the timer.
            if (_syncSelection || _loading || _busy) return;
            _selectionTimer.Stop();
            _selectionTimer.Start();
        };
        var surfaceBorder = PixyStyles.CreateCard(8, new Thickness(8));
        surfaceBorder.Child = grid;
        center.Children.Add(surfaceBorder);

        _optionsScroll.Content = _inspector; _optionsScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; _optionsScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _inspector.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(_optionsScroll, 1);
        center.Children.Add(_optionsScroll);

        // The Visible toggle writes to its column on each click through the PropertyChanged
        // trigger, while the header text commits only on lost focus. CommitEditors forces that
        // pending header edit through before saving, making or exporting.
        _columnPanel.Header = MigratePetCompanion.CompanionText.StudioColumnsFilter; _columnPanel.IsExpanded = true;
        _columns.AutoGenerateColumns = false; _columns.CanUserAddRows = false; _columns.CanUserDeleteRows = false; _columns.Height = 220;
        _columns.HeadersVisibility = DataGridHeadersVisibility.Column;
        PixyStyles.StyleDataGrid(_columns);
        var visible = new FrameworkElementFactory(typeof(CheckBox)); visible.SetValue(Control.TemplateProperty, ToggleTemplate()); visible.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center); visible.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        visible.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("Visible") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        _columns.Columns.Add(new DataGridTemplateColumn { Header = MigratePetCompanion.CompanionText.StudioShow, Width = 65, CellTemplate = new System.Windows.DataTemplate { VisualTree = visible } });
        // This header column is index 1 in _columns, which is the cell that a double-click on a
        // grid heading begins editing.
        _columns.Columns.Add(new DataGridTextColumn { Header = MigratePetCompanion.CompanionText.StudioHeader, Width = new DataGridLength(1, DataGridLengthUnitType.Star), ElementStyle = (Style)_columns.Resources[typeof(TextBlock)], EditingElementStyle = (Style)_columns.Resources[typeof(TextBox)], Binding = new System.Windows.Data.Binding("Header") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus } });
        var columnHost = new StackPanel(); columnHost.Children.Add(_columns);
        Label(columnHost, MigratePetCompanion.CompanionText.StudioRename);
        _columnPanel.Content = columnHost;
        AddSection(_inspector, _columnPanel);

        var layout = new StackPanel();
        var layoutPanel = new Expander { Header = MigratePetCompanion.CompanionText.StudioLayout, Content = layout };
        AddSection(_inspector, layoutPanel);
        // The group choices are display labels. The handler maps the Mark label to
        // StudioFields.Type, the Phase label to StudioFields.Phase and None to null, and passes
        // the other labels, including "Workset", through unchanged as the group key.
        Label(layout, MigratePetCompanion.CompanionText.StudioSort); AddCombo(layout, _group, [MigratePetCompanion.CompanionText.StudioNone, MigratePetCompanion.CompanionText.StudioCategory, MigratePetCompanion.CompanionText.StudioLevel, MigratePetCompanion.CompanionText.StudioMark, "Workset", MigratePetCompanion.CompanionText.StudioPhase], 235);
        _group.SelectionChanged += (_, _) =>
        {
            if (_binding || _current is null) return;
            var group = _group.SelectedItem as string;
            _current.Layout.GroupKey = group == MigratePetCompanion.CompanionText.StudioNone ? null
                : group == MigratePetCompanion.CompanionText.StudioMark ? StudioFields.Type : group == MigratePetCompanion.CompanionText.StudioPhase ? StudioFields.Phase : group;
            Preview();
        };
        Label(layout, MigratePetCompanion.CompanionText.StudioLengthAreaVolumeUnits);
        var units = new WrapPanel();
        layout.Children.Add(units);
        // The unit combos store the displayed names themselves in the layout, and Bind reselects
        // items by those same strings.
        AddCombo(units, _length, ["Auto", "Millimeters", "Meters", "Centimeters", "Feet and inches"], 70);
        AddCombo(units, _area, ["Square meters", "Square millimeters", "Square feet"], 70);
        AddCombo(units, _volume, ["Cubic meters", "Cubic millimeters", "Cubic feet"], 70);
        // One handler per combo, but each one writes all three units, so the layout matches the
        // three current selections whichever combo changed.
        foreach (var combo in new[] { _length, _area, _volume })
        {
            combo.SelectionChanged += (_, _) =>
            {
                if (_binding || _current is null) return;
                _current.Layout.LengthUnit = (string)_length.SelectedItem;
                _current.Layout.AreaUnit = (string)_area.SelectedItem;
                _current.Layout.VolumeUnit = (string)_volume.SelectedItem;
                Preview();
            };
        }
        Label(layout, MigratePetCompanion.CompanionText.StudioDecimalPlaces);
        // The items are "0" to "6", so the selected index equals the number of decimal places
        // stored in Precision and later used as the N format in DrawGrid.
        AddCombo(layout, _precision, Enumerable.Range(0, 7).Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray(), 235);
        _precision.SelectionChanged += (_, _) =>
        {
            if (_binding || _current is null) return;
            _current.Layout.Precision = _precision.SelectedIndex;
            Preview();
        };
        PixyStyles.StyleToggleSwitch(_totals);
        _totals.Margin = new Thickness(0, 8, 0, 8);
        layout.Children.Add(_totals);
        // Checked and Unchecked both write the flag, and the _binding guard stops Bind's IsChecked
        // assignment from counting as an edit.
        _totals.Checked += (_, _) =>
        {
            if (!_binding && _current is not null) { _current.Layout.ShowTotals = true; Preview(); }
        };
        _totals.Unchecked += (_, _) =>
        {
            if (!_binding && _current is not null) { _current.Layout.ShowTotals = false; Preview(); }
        };

        var filters = new StackPanel();
        var filterPanel = new Expander { Header = MigratePetCompanion.CompanionText.StudioFilters, Content = filters };
        AddSection(_inspector, filterPanel);
        // Shows field headers. Bind fills it with every snapshot field, not just the layout's
        // visible columns.
        Label(filters, MigratePetCompanion.CompanionText.StudioColumn); _filterColumn.DisplayMemberPath = "Header"; _filterColumn.Margin = new Thickness(3); PixyStyles.StyleComboBoxModern(_filterColumn, 32); filters.Children.Add(_filterColumn);
        // The labels follow Enum.GetValues order, so AddFilter can index the enum by
        // SelectedIndex.
        Label(filters, MigratePetCompanion.CompanionText.StudioRule); AddCombo(filters, _filterOperator, Enum.GetValues<StudioFilterOperator>().Select(FilterLabel).ToArray(), 235);
        Label(filters, MigratePetCompanion.CompanionText.StudioValue); PixyStyles.StyleTextBoxRounded(_filterValue); _filterValue.ToolTip = MigratePetCompanion.CompanionText.StudioUseSourceUnits; filters.Children.Add(_filterValue);
        // Indices 5 and above disable the value box, which ties this check to the enum's
        // declaration order.
        _filterOperator.SelectionChanged += (_, _) => _filterValue.IsEnabled = _filterOperator.SelectedIndex < 5;
        Button(filters, MigratePetCompanion.CompanionText.StudioAdd, AddFilter);
        filters.Children.Add(_filterList);

        var presets = new StackPanel();
        _presetPanel.Header = MigratePetCompanion.CompanionText.StudioPresetsHeader;
        _presetPanel.Content = presets;
        AddSection(_inspector, _presetPanel);
        Label(presets, MigratePetCompanion.CompanionText.StudioPreset); PixyStyles.StyleComboBoxModern(_preset, 32); presets.Children.Add(_preset);
        var presetActions = new WrapPanel();
        presets.Children.Add(presetActions);
        Button(presetActions, MigratePetCompanion.CompanionText.StudioLoad, LoadPreset);
        Button(presetActions, MigratePetCompanion.CompanionText.StudioDuplicate, () => SavePreset(true));
        Label(presets, MigratePetCompanion.CompanionText.StudioName); PixyStyles.StyleTextBoxRounded(_presetName); presets.Children.Add(_presetName);
        PixyStyles.StyleToggleSwitch(_toolPreset);
        _toolPreset.Margin = new Thickness(0, 8, 0, 8);
        presets.Children.Add(_toolPreset);
        var presetFiles = new WrapPanel();
        presets.Children.Add(presetFiles);
        Button(presetFiles, MigratePetCompanion.CompanionText.StudioSaveTitle, () => SavePreset(false));
        Button(presetFiles, MigratePetCompanion.CompanionText.CommonRename, RenamePreset);

        var schedules = new StackPanel();
        var schedulePanel = new Expander { Header = MigratePetCompanion.CompanionText.StudioSchedulesHeader, Content = schedules };
        AddSection(_inspector, schedulePanel);
        // Both buttons select the grid's rows in Revit, and the second one also zooms; they count
        // as document buttons.
        _documentButtons.Add(Button(schedules, MigratePetCompanion.CompanionText.StudioSave, () => Select(false)));
        _documentButtons.Add(Button(schedules, MigratePetCompanion.CompanionText.StudioSaveAndZoom, () => Select(true)));

        // Reset replaces the layout with StudioPresets.Default. The old column handlers are
        // removed first because Bind only unhooks the columns it finds on _current.Layout, which
        // is already the new layout by then.
        Button(_inspector, MigratePetCompanion.CompanionText.MigrateProjectsReset, () =>
        {
            if (_current is null) return;
            UnhookColumns();
            _current.Layout = StudioPresets.Default(_current.Tool, ContextTool, _fields);
            Bind(_current);
        });
        // Refresh marks the window busy and gives StudioHost.Refresh a callback that clears busy.
        _documentButtons.Add(Button(_inspector, MigratePetCompanion.CompanionText.EnvironmentRefresh, () =>
        {
            SetBusy(true);
            StudioHost.Refresh(_session, () => SetBusy(false));
        }));
        Label(_inspector, MigratePetCompanion.CompanionText.StudioCopyPasteHint);

        // Each tick stops its own timer, so it fires once per burst of restarts.
        _previewTimer.Tick += (_, _) =>
        {
            _previewTimer.Stop();
            BuildPreview();
        };
        _selectionTimer.Tick += (_, _) =>
        {
            _selectionTimer.Stop();
            Select(false);
        };
        // Fails any pending companion request, then marks the window closed. Incrementing the
        // revision makes an in-flight BuildPreview discard its result. It then stops both timers,
        // cancels background work and detaches column and width handlers.
        Closed += (_, _) =>
        {
            CompleteCompanion(CapabilityResult.Fail(MigratePetCompanion.CompanionText.StudioClosedWithPending));
            _closed = true;
            _previewRevision++;
            _previewTimer.Stop(); _selectionTimer.Stop();
            _exportCancellation?.Cancel();
            _previewCancellation?.Cancel();
            UnhookColumns();
            UnhookWidths();
        };
        // Presets are loaded once here, and SavePreset and RenamePreset reload them after writing.
        ReloadPresets();
        PixyWindowChrome.Apply(this, Title, true, true, false, true, true);
    }

    /// <summary>
    /// Takes the template that StyleToggleSwitch gives a throwaway CheckBox, so that CheckBoxes
    /// built from factories in cell and card templates look like toggle switches.
    /// </summary>
    private static ControlTemplate ToggleTemplate()
    {
        var toggle = new CheckBox();
        PixyStyles.StyleToggleSwitch(toggle);
        return toggle.Template;
    }

    private static void AddSection(Panel panel, Expander expander)
    {
        // "Collapsible" must look like a separate surface. Without a card the
        // content, chevron, and rail all resolve to the same pixels in Revit.
        PixyStyles.StyleExpander(expander);
        var border = PixyStyles.CreateCard(8, new Thickness(3), new Thickness(0, 0, 0, 8));
        border.Child = expander;
        panel.Children.Add(border);
    }

    /// <summary>
    /// Pending column edits are committed first, so hiding the inspector doesn't leave a header
    /// edit unsaved.
    /// </summary>
    private void ShowCustomize(bool visible)
    {
        CommitEditors();
        _optionsScroll.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _optionsColumn.Width = new GridLength(visible ? 300 : 0);
        _customize.Content = visible ? MigratePetCompanion.CompanionText.StudioDone : MigratePetCompanion.CompanionText.StudioCustomize;
    }

    /// <summary>
    /// Operators not listed here are labelled with their enum name.
    /// </summary>
    private static string FilterLabel(StudioFilterOperator op) => op switch
    {
        StudioFilterOperator.NotEquals => "Does not equal",
        StudioFilterOperator.GreaterThan => "Greater than",
        StudioFilterOperator.LessThan => "Less than",
        StudioFilterOperator.Empty => "Is empty",
        StudioFilterOperator.NotEmpty => "Is not empty",
        _ => op.ToString()
    };

    private void ConfigureNavigation()
    {
        // Card selector: icon, name and count; the checkbox only appears
        // while the selected-schedules scope is active.
        PixyStyles.StyleCardSelector(_navigation);
        var glyph = new FrameworkElementFactory(typeof(StackPanel));
        glyph.SetValue(FrameworkElement.WidthProperty, 150d);
        var accent = new FrameworkElementFactory(typeof(TextBlock));
        accent.SetValue(TextBlock.TextProperty, MigratePetCompanion.CompanionText.StudioIconGlyph);
        accent.SetValue(TextBlock.FontSizeProperty, 21d);
        accent.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(PixyStyles.BimAccent));
        accent.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        glyph.AppendChild(accent);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        name.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        glyph.AppendChild(name);
        var count = new FrameworkElementFactory(typeof(TextBlock));
        count.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("CountLabel"));
        count.SetValue(TextBlock.FontSizeProperty, 11d);
        count.SetValue(TextBlock.ForegroundProperty, PixyStyles.TextSecondaryBrush);
        count.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        glyph.AppendChild(count);
        var check = new FrameworkElementFactory(typeof(CheckBox), MigratePetCompanion.CompanionText.StudioSelected);
        check.SetValue(Control.TemplateProperty, ToggleTemplate());
        check.SetValue(ContentControl.ContentProperty, MigratePetCompanion.CompanionText.StudioSelected);
        check.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 0));
        check.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        check.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        check.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("Chosen") { Mode = System.Windows.Data.BindingMode.TwoWay });
        glyph.AppendChild(check);
        var row = new System.Windows.DataTemplate { VisualTree = glyph };
        // The trigger binds to _scope.SelectedIndex itself, so every card shows its Chosen toggle
        // while scope index 1 is selected, with no code touching the cards. The toggle writes
        // Chosen back two-way, and Targets reads it.
        var batchTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding("SelectedIndex") { Source = _scope }, Value = 1 };
        batchTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, MigratePetCompanion.CompanionText.StudioSelected));
        row.Triggers.Add(batchTrigger);
        _navigation.ItemTemplate = row;
        // AcceptSnapshot sets _binding while it swaps the card list, so this handler doesn't bind
        // during the swap; AcceptSnapshot then calls Bind once itself.
        _navigation.SelectionChanged += (_, _) =>
        {
            if (_binding) return;
            if (_navigation.SelectedItem is StudioSchedule schedule) Bind(schedule);
        };
    }

    private static void Label(Panel panel, string text) => panel.Children.Add(new TextBlock
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4),
        Foreground = PixyStyles.TextSecondaryBrush
    });

    /// <summary>
    /// Exceptions from the action are reported through ActionFailed on the StudioWindow that
    /// contains the button, found with Window.GetWindow when the click happens.
    /// </summary>
    private static Button Button(Panel panel, string text, Action action, bool accent = false)
    {
        var button = accent ? PixyStyles.CreateStyledButton(text) : PixyStyles.CreateSecondaryButton(text);
        button.Padding = new Thickness(10, 0, 10, 0);
        button.Margin = new Thickness(3);
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exception) { (Window.GetWindow(button) as StudioWindow)?.ActionFailed(exception.Message); }
        };
        panel.Children.Add(button);
        return button;
    }

    /// <summary>
    /// The first value is selected at once; handlers attached afterwards don't see this initial
    /// selection.
    /// </summary>
    private static void AddCombo(Panel panel, ComboBox combo, string[] values, double width)
    {
        combo.ItemsSource = values; combo.SelectedIndex = 0; combo.Width = width; combo.Margin = new Thickness(3);
        PixyStyles.StyleComboBoxModern(combo, 34);
        panel.Children.Add(combo);
    }

    /// <summary>
    /// Replaces the snapshot and rebuilds the schedule cards, keeping the previously bound schedule
    /// when one with the same Key is still offered. Calls after close are ignored.
    /// </summary>
    public void AcceptSnapshot(string project, List<StudioRow> rows, List<StudioField> fields,
        List<StudioSchedule> schedules, IReadOnlyList<string> warnings)
    {
        if (_closed) return;
        _project = project;
        _rows = rows;
        _fields = fields;
        _readWarnings = [.. warnings];
        // A tool-specific schedule is offered only when the snapshot spans more than one tool and
        // has rows for that tool; tool-less schedules are always offered. Example: rows from tools
        // A and B give the tool-less schedules plus A's and B's, while rows only from A give just
        // the tool-less ones.
        var tools = rows.Select(r => r.Tool).Distinct().ToHashSet();
        _available = [.. schedules.Where(s => s.Tool is null || (tools.Count > 1 && tools.Contains(s.Tool)))];
        _context.Text = $"{project}{MigratePetCompanion.CompanionText.StudioGroupQuotedLeft}{rows.Count:N0}{MigratePetCompanion.CompanionText.StudioGroupQuotedRight}";
        _context.ToolTip = $"Snapshot {_session.Started:g}{MigratePetCompanion.CompanionText.StudioGroupQuotedLeft}{tools.Count}{MigratePetCompanion.CompanionText.StudioQuotedTools}{rows.Select(r => r.RunId).Distinct().Count()}{MigratePetCompanion.CompanionText.StudioQuotedRuns}";
        // Tool-less schedules count every row, and tool schedules count only their own tool's
        // rows.
        foreach (var schedule in _available)
            schedule.EntryCount = rows.Count(r => schedule.Tool is null || r.Tool == schedule.Tool);
        _binding = true;  // Silential setting assignment must not run one-frame defaults.
        _navigation.ItemsSource = _available;
        // Prefers the schedule whose Key matches the previous _current, so a refresh keeps the
        // user's place; otherwise it takes the first one.
        var first = _available.FirstOrDefault(s => s.Key == _current?.Key) ?? _available.FirstOrDefault();
        _navigation.SelectedItem = first;
        _binding = false;
        if (first is not null) Bind(first);
        // Read warnings take precedence over the empty-snapshot message. With neither, the status
        // line keeps its previous text.
        if (warnings.Count > 0)
            _status.Text = string.Join(MigratePetCompanion.CompanionText.LineBreak, warnings);
        else if (rows.Count == 0)
            _status.Text = MigratePetCompanion.CompanionText.StudioNoElements;
    }

    /// <summary>
    /// Detaches ColumnChanged from the bound layout's columns. It must run before _current or its
    /// Layout is replaced, because the old columns can't be reached from here afterwards.
    /// </summary>
    private void UnhookColumns()
    {
        if (_current is null) return;
        foreach (var column in _current.Layout.Columns)
            column.PropertyChanged -= ColumnChanged;
    }

    /// <summary>
    /// Any column property change other than the one whose name equals the StudioQuotedWidth
    /// constant queues a preview; changes made while _binding is set are ignored.
    /// </summary>
    private void ColumnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!_binding && e.PropertyName != MigratePetCompanion.CompanionText.StudioQuotedWidth) Preview();
    }

    /// <summary>
    /// Detaches handlers from the previous layout and normalizes the new one against the current
    /// fields. It pushes the layout's values into the editors under _binding, then reattaches
    /// column handlers, redraws the filter list and requests one preview.
    /// </summary>
    private void Bind(StudioSchedule schedule)
    {
        UnhookColumns();
        _current = schedule;
        _current.Layout.Normalize(_fields);
        _binding = true;
        _search.Text = schedule.Layout.Search;
        // This is the reverse of the group handler's mapping: Type shows the Mark label, Phase
        // shows the Phase label, null shows None, and any other key is selected as its own label.
        _group.SelectedItem = schedule.Layout.GroupKey == StudioFields.Type ? MigratePetCompanion.CompanionText.StudioMark
            : schedule.Layout.GroupKey == StudioFields.Phase ? MigratePetCompanion.CompanionText.StudioPhase : schedule.Layout.GroupKey ?? MigratePetCompanion.CompanionText.StudioNone;
        _length.SelectedItem = schedule.Layout.LengthUnit;
        _area.SelectedItem = schedule.Layout.AreaUnit; _volume.SelectedItem = schedule.Layout.VolumeUnit;
        _precision.SelectedIndex = schedule.Layout.Precision;
        _totals.IsChecked = schedule.Layout.ShowTotals;
        _columns.ItemsSource = schedule.Layout.Columns;
        _filterColumn.ItemsSource = _fields;
        _filterColumn.SelectedIndex = 0;
        // The tool preset toggle only has meaning when ContextTool resolves. Otherwise it is
        // disabled and cleared, so SavePreset stores a general preset.
        _toolPreset.IsEnabled = ContextTool is not null;
        if (ContextTool is null) _toolPreset.IsChecked = false;
        _binding = false;
        foreach (var column in schedule.Layout.Columns)
            column.PropertyChanged += ColumnChanged;
        RenderFilters();
        Preview();
    }

    /// <summary>
    /// This is only a request. It clears native notices, cancels any running build, increments the
    /// revision and restarts the 180 ms timer; the work happens in BuildPreview on the tick.
    /// </summary>
    private void Preview()
    {
        if (_binding || _closed || _current is null) return;
        _nativeWarnings = null;  // A new preview cannot inherit the old native result.
        // Rebuild only after the user has stopped typing.
        _previewCancellation?.Cancel();
        _previewRevision++;
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    // Projection runs off the UI thread; a result from an older revision is
    // discarded.
    private async void BuildPreview()
    {
        if (_current is null || _closed) return;
        // The revision is captured before awaiting, so any Preview call or close during the build
        // changes it and the result is dropped.
        var revision = _previewRevision;
        _previewCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        _previewCancellation = cancellation;
        // The name, tool and a cloned layout are copied, and so is the field list, so that edits
        // on the UI thread during the build don't reach the background work.
        var schedule = new StudioSchedule
        {
            Name = _current.Name, Tool = _current.Tool, Layout = _current.Layout.Clone()
        };
        var rows = _rows;
        var fields = _fields.ToList();
        try
        {
            StudioOutput output;
            // OperationCanceledException means a newer request or the close cancelled this build,
            // so it returns without touching the UI.
            try { output = await Task.Run(() => StudioPresentation.Build(schedule, rows, fields, cancellation.Token)); }
            catch (OperationCanceledException) { return; }
            catch (Exception exception)
            {
                // Errors are reported only for the latest revision, so a superseded build fails
                // silently.
                if (revision == _previewRevision) ActionFailed(exception.Message);
                return;
            }
            if (_closed || revision != _previewRevision) return;
            _output = output;
            DrawGrid(output);
            // Counts rows, distinct tools and distinct runs in the filtered output; the first
            // totals line is added below when one exists, and all totals go into the tooltip.
            _summary.Text = output.Rows.Count.ToString("N0") + MigratePetCompanion.CompanionText.StudioElements
                + output.Rows.Select(r => r.Source.Tool).Distinct().Count() + MigratePetCompanion.CompanionText.StudioQuotedTools
                + output.Rows.Select(r => r.Source.RunId).Distinct().Count() + MigratePetCompanion.CompanionText.StudioQuotedRuns + (output.Totals.Count > 0 ? MigratePetCompanion.CompanionText.LineBreak + output.Totals[0] : string.Empty);
            _summary.ToolTip = string.Join(MigratePetCompanion.CompanionText.LineBreak, output.Totals);
            // The empty overlay tells an empty snapshot apart from filters or search that matched
            // nothing.
            _empty.Visibility = output.Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _empty.Text = _rows.Count == 0 ? MigratePetCompanion.CompanionText.StudioEmptySurface
                : MigratePetCompanion.CompanionText.StudioNoMatch;
            ShowValidation(output.Validation);
        }
        finally
        {
            // The field is cleared only if no newer build has replaced it; the using declaration
            // disposes this source when the method exits.
            if (ReferenceEquals(_previewCancellation, cancellation)) _previewCancellation = null;
        }
    }

    private void ShowValidation(IEnumerable<string> messages)
    {
        // Native warnings are explanations, not generic model issues. Keep their
        // exact match in the same section but do not double count them.
        var nativeWarnings = _nativeWarnings ?? [];
        // Distinct removes repeats across the three sources. Example: native [a], read [b] and
        // validation [a, c] give [a, b, c] and a header count of 3.
        var all = nativeWarnings.Concat(_readWarnings).Concat(messages).Distinct().ToList();
        _validationPanel.Header = all.Count == 0
            ? MigratePetCompanion.CompanionText.StudioHealth
            : MigratePetCompanion.CompanionText.StudioHealth + MigratePetCompanion.CompanionText.SemiSpace + all.Count;
        // Totals lines from the last preview come first, and when there are no messages the ready
        // text takes their place.
        var totals = _output?.Totals ?? [];
        _validation.Text = string.Join(MigratePetCompanion.CompanionText.LineBreak,
            totals.Concat(all.Count == 0 ? (IEnumerable<string>)[MigratePetCompanion.CompanionText.StudioValidationReady] : all));
    }

    /// <summary>
    /// Uses the bound schedule's tool if it has one; otherwise the snapshot's tool, but only when
    /// all rows share a single tool. Take(2) with the one-element pattern tells one tool from
    /// several: [A] gives A, while [A, B] and an empty snapshot give null.
    /// </summary>
    private string? ContextTool => _current?.Tool ?? (_rows.Select(r => r.Tool).Distinct().Take(2).ToArray() is [var tool] ? tool : null);

    /// <summary>Width handlers must be detached before the grid columns are
    /// cleared.</summary>
    private void UnhookWidths()
    {
        foreach (var (column, descriptor, handler) in _widthHooks) descriptor.RemoveValueChanged(column, handler);
        _widthHooks.Clear();
    }

    /// <summary>
    /// Rebuilds columns, grouping and the item source from a finished preview, then restores the
    /// previous selection. _binding and _syncSelection stay set for the whole rebuild, so width
    /// changes are not written back and selection changes are not sent to Revit.
    /// </summary>
    private void DrawGrid(StudioOutput output)
    {
        // The selection is remembered by UniqueId because the new output holds new row objects.
        var selected = _grid.SelectedItems.OfType<StudioDisplayRow>().Select(r => r.Source.UniqueId).ToHashSet();
        _binding = true;
        _syncSelection = true;
        _selectionTimer.Stop();
        // The width hooks are removed before Clear, so no handler stays attached to discarded
        // columns.
        UnhookWidths();
        _grid.Columns.Clear();
        foreach (var column in output.Layout.Columns.Where(c => c.Visible))
        {
            var field = output.Fields.First(f => f.Key == column.Key);
            var heading = new TextBlock { Text = StudioPresentation.Heading(column, field, output.Layout), Padding = new Thickness(4), ToolTip = field.ParameterName };
            // A double-click on a heading opens the inspector, selects that layout column and
            // begins editing its header. The editing steps are queued on the dispatcher so they
            // run after the inspector's layout change has been processed.
            heading.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ClickCount != 2) return;
                ShowCustomize(true);
                _columnPanel.IsExpanded = true;
                _columns.SelectedItem = _current!.Layout.Columns.First(c => c.Key == column.Key);
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    _columns.ScrollIntoView(_columns.SelectedItem);
                    _columns.Focus();
                    _columns.CurrentCell = new DataGridCellInfo(_columns.SelectedItem, _columns.Columns[1]);
                    _columns.BeginEdit();
                }));
                e.Handled = true;
            };
            // Binds through the row indexer to the cell's Display value, and a null shows the
            // em-dash constant. For numeric Display values of dimensions other than Text and
            // Integer, the N format uses the layout precision. Example: Precision 2 gives "N2", so
            // 1234.5 shows as 1,234.50 in an en-US culture.
            var binding = new System.Windows.Data.Binding($"[{column.Key}].Display") { Mode = System.Windows.Data.BindingMode.OneWay, TargetNullValue = MigratePetCompanion.CompanionText.StudioEmDash };
            if (field.Dimension != StudioDimension.Text && field.Dimension != StudioDimension.Integer)
                binding.StringFormat = "N" + output.Layout.Precision;
            var alignment = new Style(typeof(TextBlock)) { BasedOn = (Style)_grid.Resources[typeof(TextBlock)] };
            alignment.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, field.Dimension == StudioDimension.Text ? TextAlignment.Left : TextAlignment.Right));
            // SortMemberPath carries the layout key that the Sorting and ColumnReordered handlers
            // read back, and SortDirection draws the arrow for the layout's sort key.
            var display = new DataGridTextColumn { Header = heading, Binding = binding, ElementStyle = alignment, Width = column.Width, SortMemberPath = column.Key, SortDirection = output.Layout.SortKey == column.Key ? output.Layout.Descending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending : null };
            _grid.Columns.Add(display);
            var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn));
            // Only absolute widths are stored back into the layout column, so Auto or star sizing
            // isn't saved; the handler does nothing during the rebuild because _binding is set.
            EventHandler handler = (_, _) =>
            {
                if (!_binding && _current is not null && display.Width.IsAbsolute)
                    _current.Layout.Columns.First(c => c.Key == column.Key).Width = display.Width.Value;
            };
            descriptor.AddValueChanged(display, handler);
            _widthHooks.Add((display, descriptor, handler));
        }
        // A new view over the output rows; grouping uses the property named by the
        // StudioGroupLabel constant, and the group style is rebuilt only when a group key is set.
        var view = new System.Windows.Data.ListCollectionView(output.Rows);
        _grid.GroupStyle.Clear();
        if (!string.IsNullOrEmpty(output.Layout.GroupKey))
        {
            view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(MigratePetCompanion.CompanionText.StudioGroupLabel));
            var headerText = new FrameworkElementFactory(typeof(TextBlock));
            // Two converter instances share the same output: one renders the group name and count,
            // the other the optional totals line.
            headerText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding { Converter = new GroupLabelConverter(output, false) });
            headerText.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            headerText.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(PixyStyles.BimAccent));
            var headerSummary = new FrameworkElementFactory(typeof(TextBlock));
            headerSummary.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding { Converter = new GroupLabelConverter(output, true) });
            headerSummary.SetValue(TextBlock.FontSizeProperty, 11d);
            headerSummary.SetValue(TextBlock.ForegroundProperty, PixyStyles.TextSecondaryBrush);
            headerSummary.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            var stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.AppendChild(headerText);
            stack.AppendChild(headerSummary);
            var expander = new Expander();
            PixyStyles.StyleExpander(expander);
            // Groups render as expanded Expanders that reuse a styled Expander's template, each
            // wrapped in a card border with a bottom rule.
            var factory = new FrameworkElementFactory(typeof(Expander));
            factory.SetValue(Control.TemplateProperty, expander.Template);
            factory.SetValue(Expander.IsExpandedProperty, true);
            factory.SetBinding(HeaderedContentControl.HeaderProperty, new System.Windows.Data.Binding());
            factory.SetValue(HeaderedContentControl.HeaderTemplateProperty, new DataTemplate { VisualTree = stack });
            factory.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            var card = new FrameworkElementFactory(typeof(Border));
            card.SetValue(Border.BackgroundProperty, new SolidColorBrush(PixyStyles.BimActiveCardBackground));
            card.SetValue(Border.BorderBrushProperty, PixyStyles.CardBorderBrush);
            card.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));
            card.AppendChild(factory);
            var style = new Style(typeof(GroupItem));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(GroupItem)) { VisualTree = card }));
            _grid.GroupStyle.Add(new GroupStyle { ContainerStyle = style });
        }
        _grid.ItemsSource = view;
        // Re-adds rows whose UniqueId was selected before the rebuild.
        foreach (var row in output.Rows.Where(r => selected.Contains(r.Source.UniqueId)))
            _grid.SelectedItems.Add(row);
        _syncSelection = false;
        _binding = false;
    }

    /// <summary>
    /// For a non-text field, operators other than Equals, Empty and NotEmpty need a finite number.
    /// The value is parsed in the current culture with thousands separators allowed, so "1,200.5"
    /// passes in en-US, while "abc" or an overflowing "1e400", which parses as infinity, is
    /// rejected with a status message.
    /// </summary>
    private void AddFilter()
    {
        if (_current is not { } schedule || _filterColumn.SelectedItem is not StudioField field) return;
        var op = Enum.GetValues<StudioFilterOperator>()[_filterOperator.SelectedIndex];
        if (field.Dimension != StudioDimension.Text
            && op is not StudioFilterOperator.Empty and not StudioFilterOperator.NotEmpty and not StudioFilterOperator.Equals
            && (!double.TryParse(_filterValue.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var filterNumber)
                || !double.IsFinite(filterNumber)))
        {
            _status.Text = MigratePetCompanion.CompanionText.StudioFilterNeedsNumber;
            return;
        }
        // The raw text is stored, not the parsed number.
        schedule.Layout.Filters.Add(new StudioFilter { Key = field.Key, Operator = op, Value = _filterValue.Text });
        RenderFilters();
        Preview();
    }

    /// <summary>
    /// Redraws one row per filter of the bound layout. Each row's delete button removes that filter
    /// object, redraws and requests a preview, and the label falls back to the key when no field
    /// matches.
    /// </summary>
    private void RenderFilters()
    {
        _filterList.Children.Clear();
        if (_current is null) return;
        foreach (var filter in _current.Layout.Filters.ToList())
        {
            var row = new DockPanel();
            _filterList.Children.Add(row);
            DockPanel.SetDock(Button(row, MigratePetCompanion.CompanionText.ProjectDelete, () =>
            {
                _current.Layout.Filters.Remove(filter);
                RenderFilters();
                Preview();
            }), Dock.Right);
            row.Children.Add(new TextBlock { Text = (_fields.FirstOrDefault(f => f.Key == filter.Key)?.Header ?? filter.Key) + MigratePetCompanion.CompanionText.ArrowText + FilterLabel(filter.Operator) + MigratePetCompanion.CompanionText.ArrowText + filter.Value, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        }
    }

    /// <summary>
    /// Turns a CollectionViewGroup into header text. With totals false it gives the group name and
    /// item count. With totals true, and ShowTotals on, it gives sums for the visible Length, Width
    /// and Area columns.
    /// </summary>
    private sealed class GroupLabelConverter(StudioOutput output, bool totals) : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not System.Windows.Data.CollectionViewGroup g) return string.Empty;
            if (!totals)
                return $"{g.Name}{MigratePetCompanion.CompanionText.StudioGroupQuotedLeft}{g.ItemCount.ToString("N0", CultureInfo.CurrentCulture)}{MigratePetCompanion.CompanionText.StudioGroupQuotedRight}";
            if (!output.Layout.ShowTotals) return string.Empty;
            var rows = g.Items.OfType<StudioDisplayRow>().ToList();
            var parts = new List<string>();
            foreach (var field in output.Fields.Where(f => f.Key == StudioFields.Length || f.Key == StudioFields.Width || f.Key == StudioFields.Area))
            {
                var column = output.Layout.Columns.FirstOrDefault(c => c.Visible && c.Key == field.Key);
                if (column is null) continue;
                // Only rows whose value is a double and that StudioPresentation.EligibleTotal
                // accepts are summed.
                var values = rows.Where(r => r[field.Key] is double && StudioPresentation.EligibleTotal(r.Source, field)).ToList();
                if (values.Count == 0) continue;
                // Length and Width are summed only when all contributing rows share one Family and
                // Type pair; otherwise the column shows the multiple-values text, while Area is
                // always summed. Example: three rows of one family and type with lengths 2, 3 and
                // 4 give a length total of 9 followed by the unit.
                if ((field.Key == StudioFields.Length || field.Key == StudioFields.Width)
                    && values.Select(r => (r.Source.Text("Family"), r.Source.Text("Type"))).Distinct().Count() > 1)
                {
                    parts.Add(column.Header + MigratePetCompanion.CompanionText.StudioMultipleValues);
                    continue;
                }
                var total = values.Sum(r => System.Convert.ToDouble(r[field.Key], CultureInfo.InvariantCulture));
                // A non-finite sum is left out.
                if (double.IsFinite(total))
                    parts.Add(column.Header + MigratePetCompanion.CompanionText.SemiSpace + StudioPresentation.Text(total, output.Layout) + MigratePetCompanion.CompanionText.ArrowText + StudioPresentation.Unit(field, output.Layout));
            }
            return string.Join(MigratePetCompanion.CompanionText.Other, parts);
        }
        /// <summary>
        /// The bindings using this converter are one-way, so converting back is not supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Returns copies with cloned layouts, so later edits in the window don't change work already
    /// handed to Make or Export. With scope index 0 and no bound schedule, the list is empty.
    /// </summary>
    private List<StudioSchedule> Targets()
    {
        CommitEditors();
        IEnumerable<StudioSchedule> schedules = _scope.SelectedIndex == 1 ? _available.Where(s => s.Chosen)
            : _scope.SelectedIndex == 2 ? _available : _current is null ? [] : [_current];
        return schedules.Select(s => new StudioSchedule { Key = s.Key, Name = s.Name, Tool = s.Tool, Layout = s.Layout.Clone() }).ToList();
    }

    /// <summary>
    /// Commits a pending cell edit and then the row edit in the column editor, so a half-typed
    /// header reaches the layout.
    /// </summary>
    private void CommitEditors()
    {
        _columns.CommitEdit(DataGridEditingUnit.Cell, true);
        _columns.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>
    /// Refuses while busy or inactive. The target list is built on the UI thread before any
    /// document work, so later edits can't change what gets created.
    /// </summary>
    private void Make()
    {
        if (_busy || !_active) return;
        var selected = Targets();
        if (selected.Count == 0) { _status.Text = MigratePetCompanion.CompanionText.StudioNothingSelected; return; }
        // The companion state is copied now, and the callback compares these copies with the live
        // fields to detect a replaced, cancelled or changed request.
        var companion = _companionMake;
        var companionCancel = _companionCancel;
        var companionSignature = _companionSignature;
        SetBusy(true);
        _status.Text = MigratePetCompanion.CompanionText.StudioCreating;
        // The document work is queued through StudioHost.Queue from inside the callback given to
        // StudioHost.Refresh.
        StudioHost.Refresh(_session, () => StudioHost.Queue(_session, application =>
        {
            // A newer companion request has replaced this one, so the callback exits and leaves
            // the outcome to that request.
            if (companion is not null && !ReferenceEquals(companion, _companionMake)) return;
            // Cancellation, closing or a changed signature stops the work before anything is
            // created and fails the request.
            if (companion is not null && (companionCancel.IsCancellationRequested || _closed || companionSignature != CompanionSignature))
            {
                SetBusy(false);
                CompleteCompanion(CapabilityResult.Fail(MigratePetCompanion.CompanionText.SelectionChanged));
                return;
            }
            // After creation, the status lists the created names, notices feed the health section,
            // and the companion succeeds only if at least one schedule was created.
            var result = TortabexScheduleManager.Make(_session.Document, _session, selected);
            SetBusy(false);
            _status.Text = MigratePetCompanion.CompanionText.CreatedSchedulesPrefix
                + string.Join(MigratePetCompanion.CompanionText.Comma, result.Created) + (result.Notices.Count > 0 ? MigratePetCompanion.CompanionText.StudioNativeNotices : string.Empty);
            // The notices are kept for ShowValidation until the next Preview clears them.
            _nativeWarnings = result.Notices;
            ShowValidation(_output?.Validation ?? []);
            CompleteCompanion(result.Created.Count > 0
                ? new CapabilityResult("Schedule Studio", MigratePetCompanion.CompanionText.StudioCreatedSchedule
                    + string.Join(MigratePetCompanion.CompanionText.Comma, result.Created) + MigratePetCompanion.CompanionText.Period, true, null, null)
                : CapabilityResult.Fail(MigratePetCompanion.CompanionText.StudioScheduleCreationFailed));
        }));
    }

    /// <summary>
    /// Captures the targets the same way Make does, then asks for a file; closing the dialog
    /// without a file leaves the window idle. The extension depends on the format and the number of
    /// targets.
    /// </summary>
    private void Export()
    {
        if (_busy || !_active) return;
        var selected = Targets();
        if (selected.Count == 0) { _status.Text = MigratePetCompanion.CompanionText.StudioNothingSelected; return; }
        var format = _format.SelectedItem as string ?? StudioExport.Formats[0];
        var extension = StudioExport.Extension(format, selected.Count);
        var dialog = new SaveFileDialog { FileName = MigratePetCompanion.CompanionText.StudioExportFileName + extension, DefaultExt = extension, Filter = format + MigratePetCompanion.CompanionText.StudioExportSourceFilesFilter + extension, OverwritePrompt = true };
        if (dialog.ShowDialog(this) != true) return;
        SetBusy(true);
        _status.Text = MigratePetCompanion.CompanionText.StudioUpdatingCopy;
        // ExportSnapshot runs as the callback given to StudioHost.Refresh, with the targets
        // captured before the dialog opened.
        StudioHost.Refresh(_session, () => ExportSnapshot(dialog.FileName, format, selected));
    }

    /// <summary>
    /// Copies rows, fields, warnings and the project before leaving the UI thread, then builds and
    /// writes in Task.Run, adding the read warnings to each output's validation. Cancel or close
    /// triggers the token, which is reported as a cancelled status. The finally block disposes the
    /// source, hides Cancel and clears busy unless the window has closed.
    /// </summary>
    private async void ExportSnapshot(string path, string format, List<StudioSchedule> selected)
    {
        if (_closed) return;
        _exportCancellation = new CancellationTokenSource();
        _cancel.Visibility = Visibility.Visible;
        var rows = _rows; var fields = _fields.ToList(); var warnings = _readWarnings.ToArray();
        var project = _project; var cancellation = _exportCancellation;
        try
        {
            _status.Text = MigratePetCompanion.CompanionText.StudioExportingFiles;
            var outputs = await Task.Run(() =>
            {
                // Building and writing receive the same token, so the Cancel button reaches both
                // stages.
                var built = selected.Select(s => StudioPresentation.Build(s, rows, fields, cancellation.Token)).ToList();
                foreach (var output in built) output.Validation.AddRange(warnings);
                StudioExport.Write(path, format, project, built, cancellation.Token);
                return built;
            });
            if (!_closed)
            {
                _status.Text = MigratePetCompanion.CompanionText.StudioExportSavedPrefix + path;
                ShowValidation(outputs.SelectMany(o => o.Validation));
            }
        }
        catch (OperationCanceledException) { if (!_closed) _status.Text = MigratePetCompanion.CompanionText.StudioExportCancelled; }
        catch (Exception exception) { if (!_closed) ActionFailed(exception.Message); }
        finally
        {
            cancellation.Dispose(); _exportCancellation = null;
            if (!_closed) { _cancel.Visibility = Visibility.Collapsed; SetBusy(false); }
        }
    }

    /// <summary>
    /// Sends the selected rows' UniqueIds to StudioHost.Select, with zoom when asked. It does
    /// nothing with no rows selected, or while inactive, busy or closed; the selection timer calls
    /// it without zoom.
    /// </summary>
    private void Select(bool zoom)
    {
        if (!_active || _busy || _closed) return;
        var ids = _grid.SelectedItems.OfType<StudioDisplayRow>().Select(r => r.Source.UniqueId).ToArray();
        if (ids.Length > 0) StudioHost.Select(_session, ids, zoom);
    }

    /// <summary>
    /// Mirrors a selection made outside the window into the grid, matching rows by ElementId. It is
    /// skipped while the grid has keyboard focus, so the user's own selection there isn't replaced.
    /// _syncSelection keeps these changes from being sent back through the timer.
    /// </summary>
    public void Highlight(long[] ids)
    {
        if (_closed || _busy || _output is null || _grid.IsKeyboardFocusWithin) return;
        var selected = ids.ToHashSet();
        _syncSelection = true;
        _selectionTimer.Stop();
        _grid.SelectedItems.Clear();
        foreach (var row in _output.Rows.Where(r => selected.Contains(r.Source.ElementId))) _grid.SelectedItems.Add(row);
        _syncSelection = false;
    }

    /// <summary>
    /// Built-in entries come first, followed by saved presets, so index 0 is a built-in after every
    /// reload. A load failure leaves only the built-ins and shows the message.
    /// </summary>
    private void ReloadPresets()
    {
        try { _savedPresets = StudioPresets.Load(); }
        catch (Exception exception) { _savedPresets = []; _status.Text = MigratePetCompanion.CompanionText.StudioCouldNotLoadPresets + exception.Message; }
        _preset.ItemsSource = StudioPresets.BuiltIns.Cast<object>().Concat(_savedPresets).ToList();
        _preset.SelectedIndex = 0;
    }

    /// <summary>
    /// A saved preset bound to a tool is refused unless that tool equals ContextTool. A built-in is
    /// just a name: the Default name uses StudioPresets.Default, and any other name uses
    /// StudioPresets.Create. Handlers are detached before the layout is swapped, for the reason
    /// given at UnhookColumns.
    /// </summary>
    private void LoadPreset()
    {
        if (_current is null) return;
        if (_preset.SelectedItem is StudioPreset stored)
        {
            if (stored.Tool is not null && stored.Tool != ContextTool) { _status.Text = MigratePetCompanion.CompanionText.StudioStoredPresetTool + stored.Tool + MigratePetCompanion.CompanionText.StudioStoredPresetToolEnd; return; }
            UnhookColumns();
            _current.Layout = stored.Layout.Clone(); _presetName.Text = stored.Name;
        }
        else
        {
            UnhookColumns();
            var name = _preset.SelectedItem as string ?? MigratePetCompanion.CompanionText.CommonDefault;
            _current.Layout = name == MigratePetCompanion.CompanionText.CommonDefault ? StudioPresets.Default(_current.Tool, ContextTool, _fields)
                : StudioPresets.Create(name, _current.Tool, _fields);
        }
        Bind(_current);
    }

    /// <summary>
    /// Saves the bound layout under the name box's text; Duplicate with an empty name builds one
    /// from the selected preset and the copy suffix. Presets are told apart by name and tool
    /// together, so one name can exist once as a general preset and once per tool.
    /// </summary>
    private void SavePreset(bool duplicate)
    {
        if (_current is null) return;
        CommitEditors();
        var name = _presetName.Text.Trim();
        if (duplicate && name.Length == 0) name = (_preset.SelectedItem?.ToString() ?? MigratePetCompanion.CompanionText.CommonLayout) + MigratePetCompanion.CompanionText.CommonCopy;
        if (name.Length == 0) { _status.Text = MigratePetCompanion.CompanionText.StudioAskPresetName; _presetName.Focus(); return; }
        var tool = _toolPreset.IsChecked == true ? ContextTool : null;
        var stored = StudioPresets.Load();
        if (duplicate)
        {
            // Duplicate never overwrites: it appends the separator constant and a counter starting
            // at 2 until the name and tool pair is free. Example: with base and base-plus-2 both
            // taken, the new copy gets counter 3.
            var baseName = name; var counter = 2;
            while (stored.Any(p => p.Name == name && p.Tool == tool)) { name = baseName + MigratePetCompanion.CompanionText.ArrowText + counter; counter++; }
        }
        // A normal save overwrites the layout of a preset with the same name and tool, or adds a
        // new preset when there is none.
        var existing = duplicate ? null : stored.FirstOrDefault(p => p.Name == name && p.Tool == tool);
        if (existing is null) { existing = new StudioPreset { Name = name, Tool = tool }; stored.Add(existing); }
        // The stored list was loaded fresh just above, so presets written since the last reload
        // are kept when saving.
        existing.Layout = _current.Layout.Clone(); StudioPresets.Save(stored);
        ReloadPresets(); _presetName.Text = name; _status.Text = MigratePetCompanion.CompanionText.StudioPresetSaved;
    }

    /// <summary>
    /// Only saved presets can be renamed. The new name must be unique among presets with the same
    /// tool, checked against a fresh load, and the entry is found by Id.
    /// </summary>
    private void RenamePreset()
    {
        if (_preset.SelectedItem is not StudioPreset preset) { _status.Text = MigratePetCompanion.CompanionText.StudioBuiltInsNotRenamed; return; }
        var name = _presetName.Text.Trim();
        if (name.Length == 0) { _status.Text = MigratePetCompanion.CompanionText.StudioAskPresetName; return; }
        var stored = StudioPresets.Load();
        if (stored.Any(p => p.Id != preset.Id && p.Tool == preset.Tool && p.Name == name))
        { _status.Text = MigratePetCompanion.CompanionText.StudioPresetExists; return; }
        var target = stored.FirstOrDefault(p => p.Id == preset.Id);
        if (target is null) return;
        target.Name = name; StudioPresets.Save(stored); ReloadPresets(); _status.Text = MigratePetCompanion.CompanionText.StudioSaved;
    }

    /// <summary>
    /// Every change of busy state also refreshes which controls are enabled.
    /// </summary>
    private void SetBusy(bool value) { _busy = value; UpdateActions(); }

    /// <summary>
    /// The status text changes only when not busy, so a loading signal doesn't overwrite a Make or
    /// Export message.
    /// </summary>
    public void SetLoading(bool value)
    {
        _loading = value;
        if (!_busy) _status.Text = value ? MigratePetCompanion.CompanionText.StudioRefreshing : MigratePetCompanion.CompanionText.StudioCurrentSnapshot;
        UpdateActions();
    }

    /// <summary>A native document event invalidates foreground selection and
    /// schedule placement.</summary>
    public void SetDocumentActive(bool active)
    {
        // Repeated calls with the same value return early, so the status line is not rewritten.
        if (_active == active) return;
        _active = active;
        UpdateActions();
        _status.Text = active ? MigratePetCompanion.CompanionText.StudioDocumentChangedWait : MigratePetCompanion.CompanionText.StudioOtherDocumentOpen;
    }

    /// <summary>
    /// Make, Export and the document buttons need an active document with no loading or busy work.
    /// Editors, cards, search, scope, format, and grid reordering and sorting are blocked only
    /// while busy, so layouts stay editable during a refresh.
    /// </summary>
    private void UpdateActions()
    {
        var enabled = _active && !_loading && !_busy;
        _make.IsEnabled = enabled; _export.IsEnabled = enabled;
        _customize.IsEnabled = !_busy; _inspector.IsEnabled = !_busy;
        _navigation.IsEnabled = !_busy;
        _search.IsEnabled = !_busy; _scope.IsEnabled = !_busy; _format.IsEnabled = !_busy;
        _grid.CanUserReorderColumns = !_busy; _grid.CanUserSortColumns = !_busy;
        foreach (var button in _documentButtons) button.IsEnabled = enabled;
    }

    /// <summary>
    /// Fails any pending companion request before the closed check, so a caller still gets a result
    /// after the window is gone. Otherwise it shows the message and clears both busy and loading.
    /// </summary>
    public void ActionFailed(string message)
    {
        CompleteCompanion(CapabilityResult.Fail(message));
        if (_closed) return;
        _status.Text = MigratePetCompanion.CompanionText.StudioUnableCompletePrefix + message;
        SetBusy(false); _loading = false; UpdateActions();
    }
}
