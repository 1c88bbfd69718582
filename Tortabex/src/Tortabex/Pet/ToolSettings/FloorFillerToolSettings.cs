/*
 * Defines the static settings schema for the tool keyed "floor-filler": one choice with no fixed
 * options, followed by four numbers.
 */
using static bva.epy;
namespace Tortabex.Pet.ToolSettings
{
    internal static class FloorFillerToolSettings
    {
        public const string ToolId = "floor-filler";

        /// <summary>
        /// Three numbers share aDW(), with the pairs 0.005 and 300 twice and then 0 and 10. The
        /// last takes -360 and 360.
        /// </summary>
        public static readonly ToolSchema Schema = new(
            title: aYZ(), subtitle: tZ(), sectionLabel: bbY(),
            settings: new[]
            {
                SettingDef.Choice(aYB(), bby(), bbZ(), System.Array.Empty<string>()),
                SettingDef.Number(bbz(), bCA(), aDW(), 0.005, 300, bCa()),
                SettingDef.Number(bCB(), bCb(), aDW(), 0.005, 300, bCC()),
                SettingDef.Number(BrD(), Nn(), aDW(), 0, 10, bCc()),
                SettingDef.Number(bCD(), aiw(), aBz(), -360, 360, bCd())
            });
    }
}
