/*
 * Declares the settings schema for the tool keyed "array" as static data: a title, subtitle and
 * section label plus an ordered list of choice, toggle, integer and number entries. The text
 * arguments come from parameterless calls on the statically imported bva.epy class, and the type
 * initializer builds the whole schema once.
 */
using static bva.epy;
namespace Tortabex.Pet.ToolSettings
{
    internal static class ArrayToolSettings
    {
        public const string ToolId = "array";

        /// <summary>
        /// The first nine entries after the opening choice form three toggle, integer and number
        /// groups. Each integer in them takes 2 and 100, and each number takes 0.1 and 100000.
        /// After a second two-option choice, the integer's upper literal rises to 200. Two later
        /// numbers share the symmetric pair -180 and 180, and two more take 0.1 and 5. The closing
        /// choice lists seven options.
        /// </summary>
        public static readonly ToolSchema Schema = new(
            title: tk(), subtitle: tN(), sectionLabel: bAy(),
            settings: new[]
            {
                SettingDef.Choice(aFb(), PK(), bAZ(),
                    Bmn(), BmO()),
                SettingDef.Toggle(bAz(), baA(), baa()),
                SettingDef.Integer(baB(), bab(), bAH(), 2, 100, baC()),
                SettingDef.Number(BrS(), bac(), Pk(), 0.1, 100000, baD()),
                SettingDef.Toggle(bad(), baE(), bae()),
                SettingDef.Integer(baF(), baf(), bAH(), 2, 100, baG()),
                SettingDef.Number(Brq(), bag(), Pk(), 0.1, 100000, baH()),
                SettingDef.Toggle(bah(), baI(), bai()),
                SettingDef.Integer(baJ(), baj(), bAH(), 2, 100, baK()),
                SettingDef.Number(bak(), baL(), Pk(), 0.1, 100000, bal()),
                SettingDef.Choice(baM(), bam(), baN(),
                    BmQ(), Bmq()),
                SettingDef.Integer(ban(), baO(), bAH(), 2, 200, bao()),
                SettingDef.Number(baP(), bap(), Pk(), 0.1, 100000, baQ()),
                SettingDef.Toggle(baq(), Bmr(), baR()),
                SettingDef.Toggle(ajt(), aiw(), bar()),
                SettingDef.Number(baS(), bas(), aBz(), -180, 180, baT()),
                SettingDef.Number(bat(), baU(), aBz(), -180, 180, bau()),
                SettingDef.Toggle(ajw(), NP(), baV()),
                SettingDef.Number(ajX(), bav(), dI(), 0.1, 5, baW()),
                SettingDef.Number(ajx(), baw(), dI(), 0.1, 5, baX()),
                SettingDef.Choice(bAW(), BmT(), bax(),
                    azS(), BjD(), als(), Bjd(), BjE(), Bje(), Ps()),
                SettingDef.Toggle(fS(), BxA(), baY())
            });
    }
}
