namespace Tortabex.Bim;

/// <summary>The Pixy tool that made a BIM element; BimTools.DisplayName gives its recorded name.</summary>
internal enum BimTool
{
    Pattern,
    ImageToBlocks,
    SpaceFrame,
    Fin,
    Kinetic,
    Boolean,
    Filler,
    Array,
    Scale,
    SubdivisionSurface,
    GeometryBender,
    FaceEditor,
    AiModeler,
    AiLibrary,
    Frame,
    Spaces,
    Ceiling,
    Facade,
    Wall
}

/// <summary>
/// How BimQuantities reads an element's area and volume: None only fingerprints it, Native leaves
/// the quantities to Revit's own parameters, every other mode measures them from the geometry.
/// </summary>
internal enum BimQuantityMode
{
    DirectShape,
    Detailed,
    Instance,
    Mapped,
    UnsupportedCategory,
    Native,
    None
}
