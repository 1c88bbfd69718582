namespace Tortabex.Bim;

/// <summary>
/// Optional IFC interpretation metadata.
/// </summary>
internal sealed class BimIfcClass
{
    public BimIfcClass(string? entity, string? predefinedType = null)
    {
        Entity = entity;
        PredefinedType = predefinedType;
    }

    public string? Entity { get; }
    public string? PredefinedType { get; }
    /// <summary>
    /// True when the classification was copied from the host's own IFC parameters.
    /// </summary>
    public bool FromSource { get; set; }
    /// <summary>
    /// A null or empty entity means no explicit class: the exporter's category mapping decides.
    /// </summary>
    public bool ByCategory => string.IsNullOrEmpty(Entity);
    /// <summary>
    /// Shows "Entity/PredefinedType", e.g. "IfcStructuralMember/BEAM", or only the entity when
    /// there is no predefined type.
    /// </summary>
    public override string ToString() => ByCategory ? "po Revit kategoriji"
        : string.IsNullOrEmpty(PredefinedType) ? Entity! : Entity + "/" + PredefinedType;
}
