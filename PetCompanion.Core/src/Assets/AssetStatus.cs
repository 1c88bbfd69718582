namespace PetCompanion.Core.Assets
{
    /// <summary>Result of checking an asset file.</summary>
    public enum AssetStatus { Ok, Missing, NotPng, NoAlpha }
}
