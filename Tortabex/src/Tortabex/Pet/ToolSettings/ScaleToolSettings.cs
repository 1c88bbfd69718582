/*
 * Defines the static settings schema for the tool keyed "scale": a toggle, three numbers, a
 * three-option choice and two more toggles.
 */
using static bva.epy;
namespace Tortabex.Pet.ToolSettings
{
    internal static class ScaleToolSettings
    {
        public const string ToolId = "scale";

        /// <summary>
        /// The title and subtitle calls, tL() and NP(), are the first two calls of a number in the
        /// kinetic schema. The three numbers share dI() and the pair 0.1 and 5, as two numbers in
        /// the array schema do.
        /// </summary>
        public static readonly ToolSchema Schema = new(
            title: tL(), subtitle: NP(), sectionLabel: bay(),
            settings: new[]
            {
                SettingDef.Toggle(baZ(), BkV(), baz()),
                SettingDef.Number(bBA(), bBa(), dI(), 0.1, 5, bBB()),
                SettingDef.Number(bBb(), bBC(), dI(), 0.1, 5, bBc()),
                SettingDef.Number(bBD(), bBd(), dI(), 0.1, 5, bBE()),
                SettingDef.Choice(bBe(), Bkx(), bBF(),
                    BkY(), Bky(), BkZ()),
                SettingDef.Toggle(bBf(), Bkw(), bBG()),
                SettingDef.Toggle(fS(), BxA(), bBg())
            });
    }
}
