namespace Tortabex
{
    /// <summary>The Space frame tool's window: its frame settings and the frame solids they give.</summary>
    public partial class SpaceFrameGeneratorWindow
    {
        public sealed class FrameSettings
        {
        }
    }
}
