namespace Tortabex.Bim;

/// <summary>
/// Markers, separators and warning texts of the BIM quantity and material reads.
/// </summary>
internal static class QuantityExtractor
{
    /// <summary>Stands in a fingerprint for an element without a bounding box.</summary>
    public const string IsNA = "N/A";

    public const string FormulaListSeparator = "; ";
    public const string DiagnosticSeparator = " | ";
    public const string WarningCollectionSeparator = " | ";

    public const string InvalidElement = "The element is missing or no longer valid.";
    public const string GeometryUnavailable = "Geometry could not be read: ";
    public const string GeometryWalkFailed = "Reading the geometry failed: ";
    public const string InventoryFailed = "Reading the material inventory failed: ";
    public const string AggregateMaterialScope = "materials counted for the whole element";
    public const string InvalidReferenceObserved = "an invalid material reference was found";
    public const string RequestedMaterialNotObserved = "The requested material was not found on the element.";
    public const string NoBoundingBox = "The element has no bounding box.";
    public const string BoundsInvariantFailed = "The bounding box minimum lies above its maximum.";
    public const string NonFiniteWorldCorner = "A bounding box corner is not a finite point.";
    public const string BoundingBoxReadFailed = "The bounding box could not be read: ";
}
