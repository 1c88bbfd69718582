namespace Tortabex.Pet.ToolSettings
{
    /// <summary>
    /// Floor splitter: it runs straight from its command and binds no settings window, so its
    /// schema holds no settings and the catalogue leaves it out.
    /// </summary>
    internal static class FloorSplitterToolSettings
    {
        public const string ToolId = "floor-splitter";

        public static readonly ToolSchema Schema = new(
            title: ToolId, subtitle: "Floor Splitter", sectionLabel: null);
    }
}
