namespace PetCompanion.Core.Chat;

/// <summary>The ids of the AI tools and of the pet in access observations. The real ids are not in
/// the source: each is its own name as an opaque token, so it matches no id it was not given
/// by this table.</summary>
public static class ToolAccessSemantics
{
    public const string AiModeler = nameof(AiModeler);
    public const string AiMaterial = nameof(AiMaterial);
    public const string AiExplorer = nameof(AiExplorer);
    public const string Pet = nameof(Pet);
}
