namespace Tortabex.Tools.Booleans
{
    /// <summary>How deep a Boolean cut goes: through to the nearest wall, a fixed depth, or the measured span of the targets.</summary>
    public enum CutDepthMode { ToNearestWall, Fixed, True }
}
