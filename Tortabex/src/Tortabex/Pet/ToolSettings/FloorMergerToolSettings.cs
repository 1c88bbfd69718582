/*
 * Defines the static settings schema for the tool keyed "floor-merger": a choice with no fixed
 * options that opens with aYB(), as the floor filler's does, and one toggle.
 */
using static bva.epy;
namespace Tortabex.Pet.ToolSettings
{
    internal static class FloorMergerToolSettings
    {
        public const string ToolId = "floor-merger";

        public static readonly ToolSchema Schema = new(
            title: axx(), subtitle: yC(), sectionLabel: bbv(),
            settings: new[]
            {
                SettingDef.Choice(aYB(), bbW(), bbw(), System.Array.Empty<string>()),
                SettingDef.Toggle(aYb(), bbX(), bbx())
            });
    }
}
