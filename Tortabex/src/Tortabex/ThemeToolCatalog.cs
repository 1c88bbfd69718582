namespace Tortabex
{
    /// <summary>The tool names the Theme and presentation commands run under (ToolManager's tool key).</summary>
    internal static class PixyToolCatalog
    {
        internal const string ThemeGenerator = "ThemeGenerator";
    }
}
