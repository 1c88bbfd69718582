using PetCompanion.Core.Catalog;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Guidance;

namespace PetCompanion.Core.Ai;

/// <summary>Everything the pet knows about the product: the catalogues, the handbook and the product articles.</summary>
public sealed class PetKnowledge
{
    private IReadOnlyDictionary<string, ToolProfile>? _profiles;

    public PetKnowledge(ToolCatalog tools, FeatureGuide features, GuidanceCatalog guidance, TroubleshootingCatalog troubleshooting)
    {
        Tools = tools;
        Features = features;
        Guidance = guidance;
        Troubleshooting = troubleshooting;
    }

    public ToolCatalog Tools { get; }
    public FeatureGuide Features { get; }
    public GuidanceCatalog Guidance { get; }
    public TroubleshootingCatalog Troubleshooting { get; }
    public ProductKnowledge Product { get; init; } = ProductKnowledge.Empty;
    public PixyHandbook Handbook { get; init; } = PixyHandbook.Empty;

    /// <summary>The pet's written instructions; empty when none shipped.</summary>
    public string Instructions { get; init; } = "";

    /// <summary>Where each knowledge file was read from, by file name.</summary>
    public IReadOnlyDictionary<string, string> SourcePaths { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Each catalogued tool with its handbook section split into parts, by tool id.</summary>
    public IReadOnlyDictionary<string, ToolProfile> Profiles => _profiles ??=
        Tools.Tools.ToDictionary(t => t.Id, t => ToolProfile.From(t, Handbook.Find(t.Id)), StringComparer.OrdinalIgnoreCase);

    /// <summary>What the knowledge set lacks: empty catalogues and tools nothing writes up.</summary>
    public IEnumerable<string> Gaps()
    {
        if (Tools.IsEmpty) yield return "the tool catalog is empty";
        if (Product.Articles.Count == 0) yield return "no product articles";
        foreach (var tool in Tools.Tools)
            if (Features.For(tool.Id) == null && Handbook.Find(tool.Id) == null)
                yield return $"{tool.Id} has neither a feature guide nor a handbook section";
    }
}
