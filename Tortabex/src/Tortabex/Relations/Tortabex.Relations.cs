/*
 * Shows a window for managing the saved presets of one tool. A list of preset names sits above a
 * read-only grid that shows the selected preset's values. Each value is described through the
 * tool's schema with its label, its unit, its allowed range and a tooltip. The apply, delete,
 * export and import buttons each read the stored presets again through ToolPresets.Load, and
 * delete and import write them back with Save. Reload then rebuilds the list and selects the first
 * entry, which raises SelectionChanged and fills the grid through ShowSelected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Autodesk.Revit.UI;
using Tortabex.Pet;
using Tortabex.Pet.ToolSettings;

namespace Tortabex.Relations;

internal sealed class PresetsWindow : Window
{
    private readonly string _toolId;
    private readonly Window _tool;
    private readonly ListBox _list = new();
    private readonly DataGrid _grid = new();
    private readonly TextBlock _status = new();

    public PresetsWindow(Window tool, string toolId)
    {
        _tool = tool;
        _toolId = toolId;
        Title = PixyToolSettings.ToolName(toolId) + " - " + PixyLocalizer.T("Pixy 工具");
        Width = 480;
        Height = 560;
        MinWidth = 420;
        MinHeight = 360;
        Owner = tool;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = PixyStyles.BackgroundBrush;

        var root = new Grid { Margin = new Thickness(2) };
        // The list takes row 0 by default and the grid takes row 1, sharing the height 42/58 with
        // minimum heights. Buttons and the status line take rows 2 and 3.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.42, GridUnitType.Star), MinHeight = 110 });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.58, GridUnitType.Star), MinHeight = 120 });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _list.Margin = new Thickness(0, 0, 0, 8);
        _list.SelectionChanged += (_, _) => ShowSelected();
        _list.BorderBrush = PixyStyles.CardBorderBrush;
        root.Children.Add(_list);

        PixyStyles.StyleDataGrid(_grid);
        _grid.AutoGenerateColumns = false;
        _grid.IsReadOnly = true;
        _grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        _grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        foreach (var (header, binding, width) in new[]
                 {
                     ("Setting", nameof(Row.Setting), 1.3),
                     ("Value", nameof(Row.Value), 1.0),
                     ("范围", nameof(Row.Range), 1.1)
                 })
        {
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(binding),
                Width = new DataGridLength(width, DataGridLengthUnitType.Star)
            });
        }

        // The new style is based on the grid's existing row style, so that styling is kept while
        // each row gets its setting's meaning as a tooltip.
        var rowStyle = new Style(typeof(DataGridRow), _grid.RowStyle);
        rowStyle.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding(nameof(Row.Meaning))));
        _grid.RowStyle = rowStyle;
        Grid.SetRow(_grid, 1); root.Children.Add(_grid);

        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        Grid.SetRow(buttons, 2);
        // The async lambda becomes an async void Action, so Btn's try/catch only covers the part
        // before the first await. This inner try/catch is what reports later failures in the
        // status line.
        buttons.Children.Add(Btn("应用当前工具", true, async () =>
        {
            try
            {
                var item = Selected();
                if (item != null) _status.Text = await ToolPresets.ApplyAsync(_tool, _toolId, item);
            }
            catch (Exception ex) { _status.Text = ex.Message; }
        }));
        buttons.Children.Add(Btn("删除", false, () =>
        {
            var item = Selected();
            if (item == null) return;
            var rows = ToolPresets.Load(_toolId);
            // Every stored preset with the selected name is removed, not just one. The status text
            // is set after Reload so that it replaces any empty-list message.
            rows.RemoveAll(x => x.Name == item.Name);
            ToolPresets.Save(_toolId, rows);
            Reload(); _status.Text = PixyLocalizer.T("已删除");
        }));
        buttons.Children.Add(Btn("导出", false, () =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = _toolId + "-presets.json", Filter = "Pixy 预设 JSON|*.json" };
            if (dialog.ShowDialog(PixyPageHost.DialogOwner(this)) != true) return;
            // Serializes the presets as currently stored, not the list on screen, as indented
            // JSON.
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(ToolPresets.Load(_toolId), new JsonSerializerOptions { WriteIndented = true }));
            _status.Text = PixyLocalizer.T("已导出");
        }));
        buttons.Children.Add(Btn("导入", false, () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Pixy 预设 JSON|*.json" };
            if (dialog.ShowDialog(PixyPageHost.DialogOwner(this)) != true) return;
            try
            {
                // A file containing JSON null gives an empty list, so nothing is imported.
                var imported = JsonSerializer.Deserialize<List<ToolPreset>>(File.ReadAllText(dialog.FileName)) ?? new List<ToolPreset>();
                var schema = ToolSchemas.All[_toolId];
                var rows = ToolPresets.Load(_toolId);
                var count = 0;
                foreach (var p in imported.Where(p => !string.IsNullOrWhiteSpace(p.Name) && p.Values != null))
                {
                    // Only keys the schema knows are kept. For example, a preset with three keys
                    // of which one is unknown is imported with two. A preset left with none is
                    // skipped and not counted, and a kept preset replaces any stored one of the
                    // same name.
                    p.Values = p.Values.Where(v => schema.Find(v.Key) != null).ToDictionary(v => v.Key, v => v.Value);
                    if (p.Values.Count == 0) continue;
                    rows.RemoveAll(x => x.Name == p.Name);
                    rows.Add(p);
                    count++;
                }
                // Saves even when nothing was imported.
                ToolPresets.Save(_toolId, rows);
                Reload();
                _status.Text = string.Format(PixyLocalizer.T("已导入 {0} 个预设"), count);
            }
            catch (Exception ex)
            {
                _status.Text = PixyLocalizer.T("导入失败：") + ex.Message;
            }
        }));
        root.Children.Add(buttons);
        _status.Foreground = PixyStyles.TextPrimaryBrush;
        _status.TextWrapping = TextWrapping.Wrap;
        _status.Margin = new Thickness(0, 6, 0, 0);
        Grid.SetRow(_status, 3);
        root.Children.Add(_status);
        Content = root;
        Reload();
        PixyWindowChrome.Apply(this, Title, true, true, false, true, true);
    }

    private Button Btn(string text, bool accent, Action click)
    {
        var b = accent
            ? PixyStyles.CreateStyledButton(text, true, height: 34, fontSize: 12)
            : PixyStyles.CreateSecondaryButton(text, false);
        b.MinWidth = 90;
        b.Margin = new Thickness(0, 0, 6, 6);
        // Synchronous exceptions from a button's action show in the status line instead of
        // escaping the click handler.
        b.Click += (_, _) =>
        {
            try { click(); }
            catch (Exception ex) { _status.Text = ex.Message; }
        };
        return b;
    }

    private ToolPreset? Selected() => (_list.SelectedItem as ListBoxItem)?.Tag as ToolPreset;

    private void Reload()
    {
        _list.Items.Clear();
        foreach (var p in ToolPresets.Load(_toolId))
            _list.Items.Add(new ListBoxItem { Content = p.Name, Tag = p, ToolTip = p.Saved.ToString("s") });
        // Setting the index raises SelectionChanged, which fills the grid through ShowSelected.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        else { _grid.ItemsSource = null; _status.Text = PixyLocalizer.T("暂无预设"); }
    }

    private void ShowSelected()
    {
        var p = Selected();
        if (p == null) { _grid.ItemsSource = null; return; }
        var schema = ToolSchemas.All[_toolId];
        _grid.ItemsSource = p.Values.Select(v =>
        {
            var d = schema.Find(v.Key);
            var unit = d?.Unit != null ? " " + d.Unit : "";
            // Numeric kinds show "min - max unit", with "..." for a missing bound, so a Min with
            // no Max and unit "mm" reads "<min> - ... mm". Toggles show "true/false", and choice
            // lists show the first six choices followed by "..." when there are more. Keys the
            // schema does not know show the raw key and an empty range.
            var range = d == null ? "" :
                d.Kind is SettingKind.Integer or SettingKind.Number ? (d.Min == null && d.Max == null ? "" : (d.Min == null ? "..." : PixyToolSettings.Format(d.Min.Value)) + " - " + (d.Max == null ? "..." : PixyToolSettings.Format(d.Max.Value)) + unit) :
                d.Kind == SettingKind.Toggle ? "true/false" : d.Choices?.Count > 0 ? string.Join(", ", d.Choices.Take(6)) + (d.Choices.Count > 6 ? "..." : "") : "";
            // The unit is appended to the value only for numeric kinds.
            return new Row { Setting = d?.Label ?? v.Key, Value = v.Value + (d?.Kind is SettingKind.Integer or SettingKind.Number ? unit : ""), Range = range, Meaning = d?.Meaning };
        }).ToList();
    }

    /// <summary>
    /// A display-only projection of one preset value, whose properties the grid columns and row
    /// tooltip bind to by name.
    /// </summary>
    private sealed class Row
    {
        public string Setting { get; set; } = "";
        public string Value { get; set; } = "";
        public string Range { get; set; } = "";
        public string Meaning { get; set; } = "";
    }
}
