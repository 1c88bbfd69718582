namespace Tortabex
{
    /// <summary>How a hosted page is scaled to its host: not at all, to the width, or to width and height.</summary>
    public enum PixyPageFit { None, Width, Both }
}
