using Xunit;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Assets;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Guidance;

namespace PetCompanion.Core.Tests;

/// <summary>The catalogues as the add-in loads them: the data files shipped inside the core library.</summary>
internal static class Shipped
{
    public static string File(string name) => Path.Combine(PetAssets.DefaultDirectory, name);

    public static (ToolCatalog Tools, FeatureGuide Features, GuidanceCatalog Guidance, TroubleshootingCatalog Troubleshooting) Load()
    {
        var problems = new List<string>();
        var tools = ToolCatalog.Load(File("pet-tools.json"), problems);
        var guidance = GuidanceCatalog.Load(File("pet-guidance.json"), tools, problems);
        var features = FeatureGuide.Load(File("pet-features.json"), tools, problems);
        var troubleshooting = TroubleshootingCatalog.Load(File("pet-troubleshooting.json"), tools, problems);
        Assert.Empty(problems);
        return (tools, features, guidance, troubleshooting);
    }

    /// <summary>The brain as PetSession builds it: SmartPet over the shipped catalogues and product knowledge, a fresh model store.</summary>
    public static (ProductBrain Brain, SmartPet Pet) Brain()
    {
        var (tools, features, guidance, troubleshooting) = Load();
        var product = ProductKnowledge.Load(File("tortabex-product-knowledge.json"));
        var knowledge = new PetKnowledge(tools, features, guidance, troubleshooting) { Product = product };
        var store = Path.Combine(Path.GetTempPath(), "pixy-store-" + Guid.NewGuid().ToString("N"));
        var pet = new SmartPet(() => new PetPreferences(), knowledge, () => "Pixy", new ListLog(), new AiStore(store), new HardwareInfo(0, 0, ""));
        return (new ProductBrain(pet, product, knowledge), pet);
    }
}

/// <summary>Keeps what was logged, for the assertions.</summary>
internal sealed class ListLog : IPetLog
{
    public List<string> Lines { get; } = new();
    public void Info(string message) => Lines.Add("info: " + message);
    public void Warn(string message) => Lines.Add("warn: " + message);
    public void Error(string message, Exception ex = null!) => Lines.Add("error: " + message);
}
