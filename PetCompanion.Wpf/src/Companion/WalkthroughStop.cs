using PetCompanion.Core.Placement;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// One thing on screen that Pixy can be pointed at: an element and what it says the element is.
/// Carried as a value and read back in reading order, then refreshed with <see cref="CurrentRect"/>
/// at the moment the bubble opens — the window may have moved since it was collected.
/// </summary>
public readonly record struct WalkthroughStop(System.Windows.FrameworkElement Element, string Description)
{
    /// <summary>
    /// Re-measured on every call rather than cached, so it returns null once the element is
    /// collapsed, too small or no longer connected to a presentation source.
    /// </summary>
    public ScreenRect? CurrentRect() => ControlWalkthrough.ScreenRectOf(Element);
}
