/*
 * Builds the static settings schema for the tool keyed "element-filler": eighteen entries under a
 * title, subtitle and section label whose text comes from calls on bva.epy.
 */
using static bva.epy;
namespace Tortabex.Pet.ToolSettings
{
    internal static class FillerToolSettings
    {
        public const string ToolId = "element-filler";

        /// <summary>
        /// The integer passing null, 0 and 999999 matches one in the face editor schema. The other
        /// integer takes 5 and 500. Two numbers take 0 and 360 rather than a symmetric pair. The
        /// six-option choice opens with bAW(), the same first call as the array schema's last
        /// choice.
        /// </summary>
        public static readonly ToolSchema Schema = new(
            title: akL(), subtitle: Ym(), sectionLabel: bAF(),
            settings: new[]
            {
                SettingDef.Choice(sZ(), Pj(), bAf(),
                    on(), qj(), BMh()),
                SettingDef.Number(BrD(), Nn(), Pk(), 0, 100000, bAG()),
                SettingDef.Integer(bAg(), BMi(), bAH(), 5, 500, bAh()),
                SettingDef.Number(ajr(), BwS(), Pk(), 0, 100000, bAI()),
                SettingDef.Toggle(bAi(), BMj(), bAJ()),
                SettingDef.Number(bAj(), bAK(), Pk(), 0, 100000, bAk()),
                SettingDef.Toggle(bAL(), BML(), bAl()),
                SettingDef.Number(bAM(), BMl(), bAm(), 0, 1, bAN()),
                SettingDef.Integer(agR(), NS(), null, 0, 999999, bAn()),
                SettingDef.Toggle(bAO(), ain(), bAo()),
                SettingDef.Number(bAP(), bAp(), aBz(), 0, 360, bAQ()),
                SettingDef.Number(bAq(), bAR(), aBz(), 0, 360, bAr()),
                SettingDef.Toggle(bAS(), BMN(), bAs()),
                SettingDef.Number(bAT(), bAt(), dI(), 0.2, 3, bAU()),
                SettingDef.Number(bAu(), bAV(), dI(), 0.2, 3, bAv()),
                SettingDef.Choice(bAW(), oK(), bAw(),
                    Ps(), BjF(), Bjf(), BjG(), aII(), Bjg()),
                SettingDef.Toggle(bAX(), BMO(), bAx()),
                SettingDef.Toggle(fS(), BxA(), bAY())
            });
    }
}
