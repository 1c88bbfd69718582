namespace PetCompanion.Wpf.Companion;

/// <summary>
/// Where the companion is in her tour.
/// </summary>
public enum TourPhase
{
    AtRibbon,
    InTool,
    AtClose,
    Finished,
}
