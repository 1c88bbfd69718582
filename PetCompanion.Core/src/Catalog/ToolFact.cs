namespace PetCompanion.Core.Catalog
{
    /// <summary>A fact a tool may have.</summary>
    public enum ToolFact { ToolGate, PicksElements, CreatesDirectShape, OpensTransaction, UsesCloud }
}
