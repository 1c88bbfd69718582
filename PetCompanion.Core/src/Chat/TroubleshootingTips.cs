using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PetCompanion.Core.Assets;
using PetCompanion.Core.Catalog;

namespace PetCompanion.Core.Chat;

/// <summary>One grounded troubleshooting suggestion. Every tip carries the
/// knowledge base's own basis (official tool documentation, or the caveat the
/// tool's facts state); the pet leads from the user's symptom, and tips are
/// listed as suggestions to try, never as the tool's verdict on the cause.
/// At most one scope: either a specific ToolId (alternative or workaround
/// advice for that tool) or a shared Fact (limitations inherent in the shape
/// of every tool of that kind); a tip with neither applies to any tool.</summary>
public sealed partial class TroubleshootingTip
{
    public string? ToolId { get; set; }
    public ToolFact? Fact { get; set; }

    public bool AppliesTo(ToolEntry? tool, ProblemKind problem)
    {
        // ProblemKind.General passes any problem filter, so a general request still sees
        // problem-specific tips.
        if (Problems.Count > 0 && !Problems.Contains(problem) && problem != ProblemKind.General) return false;
        if (ToolId is not null)
            return tool is not null && string.Equals(tool.Id, ToolId, StringComparison.OrdinalIgnoreCase);
        // A fact-scoped tip needs a known tool carrying that fact; a null tool never matches it.
        if (Fact is { } f) return tool?.Facts.Contains(f) == true;
        return true;
    }

    /// <summary>Problems this tip targets (empty = any). A tool-scoped tip
    /// with a problem set only surfaces for that request — it must never
    /// lead an unrelated bubble (a pet troubleshooting the size field).</summary>
    public List<ProblemKind> Problems { get; set; } = new();
    public string Tip { get; set; } = "";
    public string Basis { get; set; } = "";

    /// <summary>How narrowly the tip is scoped: a tool's own tip 2, a fact's tip 1, a general tip 0.</summary>
    [JsonIgnore]
    public int Specificity => ToolId is not null ? 2 : Fact is not null ? 1 : 0;
}

/// <summary>Validated troubleshooting tips. Deliberately separate from the
/// tool catalog: a malformed troubleshooting file must never stop a valid
/// tool catalog from running pets (mirrors ReactionCatalog).</summary>
public sealed class TroubleshootingCatalog
{
    public const string FileName = "pet-troubleshooting.json";

    public TroubleshootingCatalog(IEnumerable<TroubleshootingTip> tips) => Tips = tips.ToList();

    public IReadOnlyList<TroubleshootingTip> Tips { get; }

    /// <summary>Applicable tips for a specific tool + problem, tool-scoped and
    /// problem-matching tips first. Bounded by the built-in knowledge only.</summary>
    public IReadOnlyList<TroubleshootingTip> For(ToolEntry? tool, ProblemKind problem, int limit = 4) =>
        Tips.Where(t => t.AppliesTo(tool, problem))
            .OrderByDescending(t => t.Problems.Contains(problem) ? 1 : 0)
            .ThenByDescending(t => t.Specificity)
            .Take(limit)
            .ToList();

    public static TroubleshootingCatalog Empty { get; } = new(Array.Empty<TroubleshootingTip>());

    /// <summary>
    /// Comments, trailing commas and any property-name case are tolerated in the hand-edited file;
    /// enums are read by name, not number.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>Load and validate. A missing file is the normal no-tips case;
    /// anything unreadable returns Empty so pets run unchanged.</summary>
    public static TroubleshootingCatalog Load(string path, ToolCatalog tools, ICollection<string>? problems = null)
    {
        Document? doc = null;
        try
        {
            // A missing file yields Empty and a note, never an exception.
            if (!PetAssets.Exists(path))
            {
                problems?.Add($"Troubleshooting file not found: {Path.GetFileName(path)}");
                return Empty;
            }
            doc = JsonSerializer.Deserialize<Document>(PetAssets.ReadAllText(path), ReadOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            problems?.Add($"Troubleshooting file unreadable ({Path.GetFileName(path)}): {ex.Message}");
        }
        // A file holding "null" or "tips": null also ends here as Empty.
        if (doc?.Tips is null) return Empty;

        var kept = new List<TroubleshootingTip>();
        foreach (var t in doc.Tips)
        {
            // A tip without a basis is dropped because every shown tip must cite one.
            if (string.IsNullOrWhiteSpace(t.Tip) || string.IsNullOrWhiteSpace(t.Basis))
            {
                problems?.Add("A troubleshooting tip without text or a recorded basis was dropped.");
                continue;
            }
            // Tips for tools absent from the catalog are dropped one by one; the rest still load.
            if (t.ToolId is not null && tools.Find(t.ToolId) is null)
            {
                problems?.Add($"Troubleshooting tip for unknown tool '{t.ToolId}' was dropped.");
                continue;
            }
            // JSON "problems": null would leave the list null; an empty list means the tip applies
            // to any problem.
            t.Problems ??= new();
            kept.Add(t);
        }
        return new TroubleshootingCatalog(kept);
    }

    private sealed class Document
    {
        public List<TroubleshootingTip> Tips { get; set; } = new();
    }
}
