namespace PetCompanion.Core.Config;

/// <summary>
/// Reference-pixel metrics of the stable 2K POSE_BLOCK.
/// </summary>
public sealed record PoseMetrics(double BodyCenterX, double FeetY, double CharacterHeight)
{
    /// <summary>
    /// Scale to DIPs is CompanionSettings.CharacterHeight / CharacterHeight, so 140 / 1114 is about
    /// 0.126.
    /// </summary>
    public static readonly PoseMetrics Default = new(BodyCenterX: 626.5, FeetY: 1180, CharacterHeight: 1114);
}
