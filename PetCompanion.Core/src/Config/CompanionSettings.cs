using PetCompanion.Core.Animation;

namespace PetCompanion.Core.Config;

/// <summary>Behavioral settings for the companion window and character.</summary>
public sealed record CompanionSettings
{
    /// <summary>Height of the 2K POSE_BLOCK in DIPs.</summary>
    public double CharacterHeight { get; init; } = 140;

    /// <summary>
    /// Width of the speech bubble in DIPs, on the same scale as CharacterHeight.
    /// </summary>
    public double BubbleWidth { get; init; } = 190;

    public double HomeMargin { get; init; } = 48;

    public double GlideSpeed { get; init; } = 650;

    public PetState ClickReaction { get; init; } = PetState.Greeting;

    public bool ContextMenu { get; init; } = true;

    /// <summary>
    /// Distance the character walks when a walk is chosen from the context menu.
    /// </summary>
    public double MenuWalkDistance { get; init; } = 300;
}
