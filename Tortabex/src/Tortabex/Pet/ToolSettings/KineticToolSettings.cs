/*
 * Holds two static settings schemas, one for the tool keyed "kinetic-generator" and one for the
 * tool keyed "selection-filter". Each is a title, subtitle, section label and ordered entry list,
 * built by its class's type initializer.
 */
using static bva.epy;
namespace Tortabex.Pet.ToolSettings
{
    internal static class KineticToolSettings
    {
        public const string ToolId = "kinetic-generator";

        /// <summary>
        /// Two numbers here take -100000 and 100000. The integer opening with NS() passes cD(), 1
        /// and 999 rather than the null, 0 and 999999 used in the face editor and filler schemas.
        /// Its two Text entries differ in both their trailing literal and their boolean: 40 with
        /// false, and 260 with true. Unlike the face editor, this schema places the fS() toggle
        /// before the empty-option choice built from aFH() and HT().
        /// </summary>
        public static readonly ToolSchema Schema = new(
            title: ud(), subtitle: TY(), sectionLabel: BZR(),
            settings: new[]
            {
                SettingDef.Choice(alA(), BZr(), BZS(),
                    aLT(), aLt(), aLU(), aLu(),
                    aLV(), aLv(), aLW(), aLw()),
                SettingDef.Choice(ala(), BZs(), BZT(),
                    akY(), aky(), akZ()),
                SettingDef.Choice(alB(), aLA(), BZt(),
                    qg(), nV(), aLa()),
                SettingDef.Number(alb(), BZU(), KR(), -360, 360, BZu()),
                SettingDef.Number(alC(), BZV(), Pk(), -100000, 100000, BZv()),
                SettingDef.Number(alc(), BZW(), Pk(), -100000, 100000, BZw()),
                SettingDef.Toggle(alD(), aLC(), BZX()),
                SettingDef.Number(tL(), NP(), dI(), 0.25, 30, BZx()),
                SettingDef.Toggle(aKB(), QI(), BZY()),
                SettingDef.Number(ald(), akV(), cD(), 0, 1, BZy()),
                SettingDef.Integer(alE(), NS(), cD(), 1, 999, BZZ()),
                SettingDef.Number(ahO(), pu(), Pk(), 2, 300, BZz()),
                SettingDef.Choice(ale(), BzA(), Bza(), ain(), akt()),
                SettingDef.Number(alF(), BzB(), Oo(), 0, 60, Bzb()),
                SettingDef.Number(alf(), BzC(), Oo(), 0, 60, Bzc()),
                SettingDef.Choice(aBr(), aLD(), BzD(),
                    aLZ(), oQ(), ais(), aLz()),
                SettingDef.Toggle(alG(), Bzd(), BzE()),
                SettingDef.Choice(alg(), oQ(), Bze(),
                    Rf(), nx(), aBB(), aII(), aBb(), oZ(), ox(), aBC()),
                SettingDef.Number(alH(), BxG(), Oo(), 0, 100, BzF()),
                SettingDef.Number(alh(), BxH(), Oo(), 0, 100, Bzf()),
                SettingDef.Number(alI(), BxI(), KR(), -180, 180, BzG()),
                SettingDef.Number(ali(), Bzg(), Oo(), 0, 100, BzH()),
                SettingDef.Text(alJ(), Bzh(), BzI(), 40, false),
                SettingDef.Text(alj(), Bzi(), BzJ(), 260, true),
                SettingDef.Toggle(alK(), Bzj(), BzK()),
                SettingDef.Number(alk(), aLm(), cD(), 0, 1, Bzk()),
                SettingDef.Integer(aKh(), BXU(), cD(), 1, 12, BzL()),
                SettingDef.Integer(aKI(), BXV(), cD(), 1, 31, Bzl()),
                SettingDef.Number(aKi(), BXW(), BXw(), 5, 20, BzM()),
                SettingDef.Number(aKJ(), BXx(), cD(), 0, 1, Bzm()),
                SettingDef.Toggle(fS(), BxA(), BzN()),
                SettingDef.Choice(aFH(), HT(), Bzn(), System.Array.Empty<string>())
            });
    }

    /// <summary>
    /// Describes the settings for the tool keyed "selection-filter": one choice with no fixed
    /// options, six Text entries and a closing toggle.
    /// </summary>
    internal static class SelectionFilterToolSettings
    {
        public const string ToolId = "selection-filter";

        /// <summary>
        /// The two Text entries with the boolean true take the larger trailing literals, 131072 and
        /// 4096, while the four with false all take 200.
        /// </summary>
        public static readonly ToolSchema Schema = new(
            title: abK(), subtitle: TE(), sectionLabel: BzO(),
            settings: new[]
            {
                SettingDef.Choice(aCe(), Bzo(), BzP(), System.Array.Empty<string>()),
                SettingDef.Text(aCF(), aYM(), Bzp(), 200, false),
                SettingDef.Text(aCf(), BzQ(), Bzq(), 200, false),
                SettingDef.Text(aCG(), acM(), BzR(), 131072, true),
                SettingDef.Text(aCg(), Bzr(), BzS(), 200, false),
                SettingDef.Text(aCH(), Bzs(), BzT(), 200, false),
                SettingDef.Text(aCh(), Bzt(), BzU(), 4096, true),
                SettingDef.Toggle(aCI(), abV(), Bzu())
            });
    }
}
