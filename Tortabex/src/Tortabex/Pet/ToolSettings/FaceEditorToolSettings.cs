/*
 * Defines the static settings schema for the tool keyed "face-editor". At thirty-six entries it is
 * the longest list in these files, mixing choices, toggles, integers and numbers under a title,
 * subtitle and section label taken from bva.epy calls.
 */
using static bva.epy;
namespace Tortabex.Pet.ToolSettings
{
    internal static class FaceEditorToolSettings
    {
        public const string ToolId = "face-editor";

        /// <summary>
        /// The choice built with System.Array.Empty&lt;string&gt;() carries no fixed options, while
        /// another choice lists nine. The integer that passes null where the other integers pass a
        /// third call, with 0 and 999999, appears in the same form in the filler schema. The first
        /// two integers share the pair 1 and 40, and the numbers range from 0.05 and 0.9 to 0 and
        /// 10000. The choice built from aFH() and HT() comes just before the closing fS() toggle,
        /// which is the reverse of the kinetic schema's order.
        /// </summary>
        public static readonly ToolSchema Schema = new(
            title: akl(), subtitle: wn(), sectionLabel: bBH(),
            settings: new[]
            {
                SettingDef.Choice(sZ(), Pj(), bBh(),
                    BLS(), BLs(), BLT(), BLt()),
                SettingDef.Integer(bBI(), BjG(), Blh(), 1, 40, bBi()),
                SettingDef.Integer(bBJ(), BLU(), Blh(), 1, 40, bBj()),
                SettingDef.Number(bBK(), BZL(), Pk(), 0, 10000, bBk()),
                SettingDef.Toggle(bBL(), BLV(), bBl()),
                SettingDef.Toggle(bBM(), BLv(), bBm()),
                SettingDef.Number(bBN(), bBn(), dI(), 0.1, 1, bBO()),
                SettingDef.Toggle(bBo(), BLW(), bBP()),
                SettingDef.Number(bBp(), bBQ(), Pk(), 0, 10000, bBq()),
                SettingDef.Toggle(bBR(), ain(), bBr()),
                SettingDef.Number(bBS(), bBs(), aBz(), -90, 90, bBT()),
                SettingDef.Number(bBt(), abC(), Pk(), 0, 25, bBU()),
                SettingDef.Toggle(bBu(), BLP(), bBV()),
                SettingDef.Number(ahO(), pu(), Pk(), 0.1, 100000, bBv()),
                SettingDef.Choice(bBW(), bBw(), bBX(),
                    BLX(), BLx(), BLY()),
                SettingDef.Number(bBx(), bBY(), Pk(), 0, 10000, bBy()),
                SettingDef.Toggle(bBZ(), BLZ(), bBz()),
                SettingDef.Number(bbA(), bba(), aBz(), -60, 60, bbB()),
                SettingDef.Toggle(bbb(), BLz(), bbC()),
                SettingDef.Toggle(bbc(), BlA(), bbD()),
                SettingDef.Number(bbd(), bbE(), Pk(), 0, 10000, bbe()),
                SettingDef.Number(bbF(), bbf(), Pk(), 0, 10000, bbG()),
                SettingDef.Toggle(bbg(), Blb(), bbH()),
                SettingDef.Number(bbh(), BlC(), bbI(), 0.05, 0.9, bbi()),
                SettingDef.Toggle(bbJ(), Blc(), bbj()),
                SettingDef.Choice(bbK(), oK(), bbk(),
                    BlD(), Bld(), Ps()),
                SettingDef.Choice(bbL(), bbl(), bbM(),
                    Ra(), BlE(), Ble(), BlF(),
                    Blf(), RA(), qz(), RB(), Rb()),
                SettingDef.Integer(agR(), NS(), null, 0, 999999, bbm()),
                SettingDef.Number(bbN(), az(), bbI(), 0, 1, bbn()),
                SettingDef.Number(bbO(), BlG(), dI(), 0.2, 3, bbo()),
                SettingDef.Toggle(bbP(), bbp(), bbQ()),
                SettingDef.Toggle(bbq(), bbR(), bbr()),
                SettingDef.Toggle(bbS(), bbs(), bbT()),
                SettingDef.Toggle(bbt(), bbU(), bbu()),
                SettingDef.Choice(aFH(), HT(), bbV(), System.Array.Empty<string>()),
                SettingDef.Toggle(fS(), BxA(), bAe())
            });
    }
}
