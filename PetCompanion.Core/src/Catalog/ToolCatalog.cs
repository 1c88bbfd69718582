using System.IO;
using System.Text.Json;
using PetCompanion.Core.Assets;

namespace PetCompanion.Core.Catalog;

/// <summary>One Pixy tool as the catalogue (pet-tools.json) records it.</summary>
public sealed class ToolEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Summary { get; set; } = "";
    public string? Details { get; set; }

    /// <summary>Where the button is, e.g. "Pixy › Patterns".</summary>
    public string RibbonPath { get; set; } = "";

    /// <summary>The ribbon item the host clicks to open the tool.</summary>
    public string RibbonId { get; set; } = "";

    public List<string> Aliases { get; set; } = new();

    /// <summary>Type names of the windows the tool opens; empty for a tool without one.</summary>
    public List<string> Windows { get; set; } = new();

    public List<ToolFact> Facts { get; set; } = new();

    /// <summary>The tool starts an interactive pick in Revit instead of opening a window.</summary>
    public bool InteractiveLaunch { get; set; }

    /// <summary>Whether the pet can open the tool for the user: it has a window or an interactive start.</summary>
    public bool CanLaunch => RibbonId.Length > 0 && (Windows.Count > 0 || InteractiveLaunch);

    /// <summary>What the tool needs before it runs, from its recorded facts; null when none is recorded.</summary>
    public string? RequirementsSentence()
    {
        var needs = new List<string>();
        if (Facts.Contains(ToolFact.ToolGate)) needs.Add("an open project and a licence that covers it");
        if (Facts.Contains(ToolFact.UsesCloud)) needs.Add("you signed in, with a connection");
        return needs.Count == 0 ? null : "It needs " + string.Join(" and ", needs) + ".";
    }

    /// <summary>What the tool leaves in the model, from its recorded facts; null when none is recorded.</summary>
    public string? OutcomeSentence() =>
        Facts.Contains(ToolFact.CreatesDirectShape) ? "It creates DirectShape geometry in your project." : null;

    /// <summary>The text as one sentence: trimmed, with a full stop when it has no end mark. Empty for none.</summary>
    public static string Sentence(string? text)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return "";
        return trimmed[^1] is '.' or '!' or '?' ? trimmed : trimmed + ".";
    }
}

/// <summary>The tools Pixy knows, loaded from pet-tools.json and checked before use.</summary>
public sealed class ToolCatalog
{
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    private readonly Dictionary<string, ToolEntry> _byId;

    public ToolCatalog(IEnumerable<ToolEntry> tools)
    {
        Tools = tools.ToList();
        _byId = Tools.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
        Categories = Tools.Select(t => t.Category).Distinct(StringComparer.Ordinal).ToList();
    }

    public static ToolCatalog Empty { get; } = new(Array.Empty<ToolEntry>());

    public IReadOnlyList<ToolEntry> Tools { get; }

    /// <summary>The categories in the order their first tool appears.</summary>
    public IReadOnlyList<string> Categories { get; }

    public bool IsEmpty => Tools.Count == 0;

    /// <summary>The tool with this id, compared case-insensitively; null for none.</summary>
    public ToolEntry? Find(string? id) => id != null && _byId.TryGetValue(id, out var tool) ? tool : null;

    public IReadOnlyList<ToolEntry> InCategory(string category) =>
        Tools.Where(t => string.Equals(t.Category, category, StringComparison.Ordinal)).ToList();

    /// <summary>
    /// Never throws for a missing, unreadable or malformed file: it notes why in problems and
    /// returns Empty. Entries without an id, name, category or summary, and repeated ids, are dropped.
    /// </summary>
    public static ToolCatalog Load(string path, ICollection<string>? problems = null)
    {
        List<ToolEntry>? entries = null;
        try
        {
            if (!PetAssets.Exists(path))
            {
                problems?.Add("Tool catalog not found: " + Path.GetFileName(path));
                return Empty;
            }
            entries = JsonSerializer.Deserialize<Document>(PetAssets.ReadAllText(path), ReadOptions)?.Tools;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            problems?.Add("Tool catalog unreadable (" + Path.GetFileName(path) + "): " + ex.Message);
        }
        if (entries == null) return Empty;
        var kept = new List<ToolEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in entries)
        {
            if (string.IsNullOrWhiteSpace(t.Id) || string.IsNullOrWhiteSpace(t.Name)
                || string.IsNullOrWhiteSpace(t.Category) || string.IsNullOrWhiteSpace(t.Summary))
            {
                problems?.Add("Tool '" + t.Id + "' is missing an id, name, category or summary; dropped.");
                continue;
            }
            if (!seen.Add(t.Id))
            {
                problems?.Add("Duplicate tool id '" + t.Id + "'; the later one was dropped.");
                continue;
            }
            kept.Add(t);
        }
        return new ToolCatalog(kept);
    }

    private sealed class Document
    {
        public List<ToolEntry> Tools { get; set; } = new();
    }
}

/// <summary>One control inside a tool's window, as the feature guide describes it.</summary>
public sealed class ToolFeature
{
    public string Name { get; set; } = "";

    /// <summary>What the control does, in plain words.</summary>
    public string Says { get; set; } = "";

    /// <summary>The control's name in the window, for pointing at it; null to use <see cref="Name"/>.</summary>
    public string? Anchor { get; set; }
}

/// <summary>The inside of one tool: what it is for and its controls.</summary>
public sealed class ToolGuide
{
    public string ToolId { get; set; } = "";
    public string Intro { get; set; } = "";
    public List<ToolFeature> Features { get; set; } = new();
}

/// <summary>The written-up insides of the tools (pet-features.json), checked against the catalogue.</summary>
public sealed class FeatureGuide
{
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly Dictionary<string, ToolGuide> _byTool;

    public FeatureGuide(IEnumerable<ToolGuide> guides)
    {
        _byTool = guides.ToDictionary(g => g.ToolId, StringComparer.OrdinalIgnoreCase);
    }

    public static FeatureGuide Empty { get; } = new(Array.Empty<ToolGuide>());

    /// <summary>How many tools are written up.</summary>
    public int Count => _byTool.Count;

    /// <summary>The guide for this tool; null when it is not written up.</summary>
    public ToolGuide? For(string? toolId) => toolId != null && _byTool.TryGetValue(toolId, out var g) ? g : null;

    /// <summary>Whether the tool is written up with at least one feature.</summary>
    public bool Covers(string? toolId) => For(toolId)?.Features.Count > 0;

    /// <summary>
    /// Never throws for a missing, unreadable or malformed file: it notes why in problems and
    /// returns Empty. A guide for a tool the catalogue lacks, or a repeated one, is dropped.
    /// </summary>
    public static FeatureGuide Load(string path, ToolCatalog tools, ICollection<string>? problems = null)
    {
        List<ToolGuide>? guides = null;
        try
        {
            if (!PetAssets.Exists(path))
            {
                problems?.Add("Feature guide not found: " + Path.GetFileName(path));
                return Empty;
            }
            guides = JsonSerializer.Deserialize<Document>(PetAssets.ReadAllText(path), ReadOptions)?.Tools;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            problems?.Add("Feature guide unreadable (" + Path.GetFileName(path) + "): " + ex.Message);
        }
        if (guides == null) return Empty;
        var kept = new List<ToolGuide>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in guides)
        {
            if (tools.Find(g.ToolId) == null)
            {
                problems?.Add("Feature guide for unknown tool '" + g.ToolId + "'; dropped.");
                continue;
            }
            if (!seen.Add(g.ToolId))
            {
                problems?.Add("Duplicate feature guide for '" + g.ToolId + "'; the later one was dropped.");
                continue;
            }
            g.Features = g.Features.Where(f => !string.IsNullOrWhiteSpace(f.Name) && !string.IsNullOrWhiteSpace(f.Says)).ToList();
            kept.Add(g);
        }
        return new FeatureGuide(kept);
    }

    private sealed class Document
    {
        public List<ToolGuide> Tools { get; set; } = new();
    }
}
