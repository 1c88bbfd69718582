/*
 * Describes, as static data, the settings for the tool keyed "element-boolean": five toggles, two
 * choices and two numbers under one title, subtitle and section label.
 */
using static bva.epy;
namespace Tortabex.Pet.ToolSettings
{
    internal static class BooleanToolSettings
    {
        public const string ToolId = "element-boolean";

        /// <summary>
        /// The first number takes the literal pair 0.1 and 100000, while the second takes -10000
        /// and 10000, making it the only entry here with a negative literal.
        /// </summary>
        public static readonly ToolSchema Schema = new(
            title: BKp(), subtitle: YK(), sectionLabel: BzV(),
            settings: new[]
            {
                SettingDef.Choice(Bzv(), BKI(), BzW(),
                    BKQ(), BKq(), BKR(), BKr(), BKS()),
                SettingDef.Toggle(Bzw(), BKZ(), BzX()),
                SettingDef.Toggle(Bzx(), BKz(), BzY()),
                SettingDef.Toggle(Bzy(), BkA(), BzZ()),
                SettingDef.Choice(Bzz(), bAA(), bAa(),
                    BKW(), BKw()),
                SettingDef.Number(bAB(), pu(), Pk(), 0.1, 100000, bAb()),
                SettingDef.Number(bAC(), bAc(), Pk(), -10000, 10000, bAD()),
                SettingDef.Toggle(bAd(), BKy(), bAE()),
                SettingDef.Toggle(fS(), BxA(), bAe())
            });
    }
}
