using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Tortabex.Pet.ToolSettings;

/// <summary>A named set of a tool's settings values, saved by the user.</summary>
internal sealed class ToolPreset
{
    public string Name { get; set; } = "";
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public DateTime Saved { get; set; } = DateTime.Now;
}

/// <summary>The saved presets of every tool: load, save, apply, coerce to a tool's schema.</summary>
internal static class ToolPresets
{
    /// <summary>One JSON file per tool, beside the pet's other local state.</summary>
    internal static string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pixy", "Presets");

    // A tool named by its panel's constant and by its schema id keeps one file.
    private static string FileOf(string toolId)
        => Path.Combine(Folder, string.Concat(ToolSchemas.IdOf(toolId).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".json");

    /// <summary>The tool's saved presets; a missing or unreadable file reads as none.</summary>
    public static List<ToolPreset> Load(string toolId)
    {
        try
        {
            var path = FileOf(toolId);
            if (!File.Exists(path)) return new List<ToolPreset>();
            return (JsonSerializer.Deserialize<List<ToolPreset>>(File.ReadAllText(path)) ?? new List<ToolPreset>())
                .Where(p => !string.IsNullOrWhiteSpace(p.Name) && p.Values != null).ToList();
        }
        catch { return new List<ToolPreset>(); }
    }

    public static void Save(string toolId, List<ToolPreset> presets)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FileOf(toolId), JsonSerializer.Serialize(presets, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Presets kept by a tool's earlier own store, taken over once: a name already saved is left as it is.</summary>
    public static void ImportLegacy(string toolId, List<KeyValuePair<string, Dictionary<string, string>>> existing)
    {
        var rows = Load(toolId);
        var added = false;
        foreach (var pair in existing)
        {
            if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value == null || rows.Any(p => p.Name == pair.Key)) continue;
            rows.Add(new ToolPreset { Name = pair.Key, Values = new Dictionary<string, string>(pair.Value, StringComparer.OrdinalIgnoreCase) });
            added = true;
        }
        if (added) Save(toolId, rows);
    }

    /// <summary>
    /// A value for a choice setting matched to one of the choices: the exact choice ignoring case, else the one
    /// choice it names in part. Null when it matches none (or the setting is no choice), so nothing is guessed.
    /// </summary>
    public static string? Coerce(SettingDef def, List<string> choices, string value)
    {
        if (def.Kind != SettingKind.Choice || string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        var exact = choices.FirstOrDefault(c => string.Equals(c, text, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        var partial = choices.Where(c => c.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
            || (c.Length >= 3 && text.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        return partial.Count == 1 ? partial[0] : null;
    }

    /// <summary>Writes a preset into the open tool through the same proposal and apply path the pet uses; the answer is the status line.</summary>
    public static async Task<string> ApplyAsync(Window tool, string toolId, ToolPreset preset)
    {
        var proposal = await PixyToolSettings.ProposeAsync(toolId, preset.Values, CancellationToken.None);
        if (!proposal.HasChanges)
            return proposal.Problems.Count > 0 ? string.Join(" ", proposal.Problems) : PixyToolSettings.NothingNew;
        var result = await PixyToolSettings.ApplyAsync(proposal.ProposalId, CancellationToken.None);
        return result.Applied ? string.Join("\n", result.Changes) : result.Problem ?? "";
    }

    /// <summary>A presets button in the tool's title bar, opening the tool's preset list.</summary>
    public static void AttachButton(Window window, string toolId)
    {
        if (!ToolSchemas.All.ContainsKey(toolId)) return;
        var button = PixyStyles.CreateSecondaryButton("Presets", false);
        button.Click += (_, _) => new Tortabex.Relations.PresetsWindow(window, toolId).Show();
        PixyWindowChrome.AddTitleAccessory(window, button);
    }
}
