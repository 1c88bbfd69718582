namespace Tortabex.Pet.ToolSettings
{
    /// <summary>
    /// Floor tracer: its one choice is asked in its own dialog, which binds no settings, so its
    /// schema holds no settings and the catalogue leaves it out.
    /// </summary>
    internal static class FloorTracerToolSettings
    {
        public const string ToolId = "floor-tracer";

        public static readonly ToolSchema Schema = new(
            title: ToolId, subtitle: "Floor Tracer", sectionLabel: null);
    }
}
