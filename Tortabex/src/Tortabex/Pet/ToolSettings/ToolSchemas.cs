/*
 * Declares the settings each Pet tool accepts and gathers them into one lookup. Each per-tool
 * class pairs a ToolId constant with a Schema that is built once, at type initialization, from
 * SettingDef factory calls. In those calls, Under nests a control beneath the toggle whose key it
 * names. ToolSchemas.All reads every listed Schema and drops null or empty ones. It rebuilds the
 * schemas SupportsBim accepts with the shared BIM toggle appended last, then keys them on each
 * schema's own ToolId, ignoring case; ids that collide this way make ToDictionary throw during
 * initialization. Callers holding a panel's ToolId constant map it through IdOf before looking up
 * All.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tortabex.Pet.ToolSettings
{
    /// <summary>
    /// Single source of truth for the settings every Pet C# tool accepts.
    ///
    /// A toggle hosts the controls it governs as children (see Under).
    ///
    /// Tools that support BIM export also get the shared bim_output_enabled toggle,
    /// appended below.
    /// </summary>
    internal static class ToolSchemas
    {
        /// <summary>
        /// Key of the toggle that All appends to each kept schema that SupportsBim accepts, so code
        /// reading that setting must use exactly this name. SupportsBim returns false for null and
        /// compares with string ==, which is ordinal and case-sensitive, while All's dictionary
        /// ignores case. An id that differs from a checked one only in letter case therefore gets
        /// false from SupportsBim even though All would still find its schema.
        /// </summary>
        internal const string BimKey = "bim_output_enabled";

        // Only these tools offer BIM export; every other tool leaves the toggle out.
        internal static bool SupportsBim(string id) => id != null && (
            id == Global.sr.epy.uD() || id == Global.sr.epy.NY() || id == Global.sr.epy.ub()
            || id == Global.sr.epy.uC() || id == Global.sr.epy.ud() || id == Global.sr.epy.BKp()
            || id == Global.sr.epy.Bnc() || id == Global.sr.epy.tk() || id == Global.sr.epy.tL()
            || id == Global.sr.epy.akL() || id == Global.sr.epy.akl());

        /// <summary>
        /// The schema id a panel's own ToolId constant stands for: tool windows and their command
        /// boxes name themselves by the constant, while All keys each schema on the id it supplies.
        /// Any other id is returned as it is.
        /// </summary>
        internal static string IdOf(string toolId) => toolId switch
        {
            FinToolSettings.ToolId => FinToolSettings.Schema.ToolId,
            PatternToolSettings.ToolId => PatternToolSettings.Schema.ToolId,
            ThemeToolSettings.ToolId => ThemeToolSettings.Schema.ToolId,
            ImageToBlocksToolSettings.ToolId => ImageToBlocksToolSettings.Schema.ToolId,
            SpaceFrameToolSettings.ToolId => SpaceFrameToolSettings.Schema.ToolId,
            KineticToolSettings.ToolId => KineticToolSettings.Schema.ToolId,
            SelectionFilterToolSettings.ToolId => SelectionFilterToolSettings.Schema.ToolId,
            BooleanToolSettings.ToolId => BooleanToolSettings.Schema.ToolId,
            FillerToolSettings.ToolId => FillerToolSettings.Schema.ToolId,
            ArrayToolSettings.ToolId => ArrayToolSettings.Schema.ToolId,
            ScaleToolSettings.ToolId => ScaleToolSettings.Schema.ToolId,
            FaceEditorToolSettings.ToolId => FaceEditorToolSettings.Schema.ToolId,
            FloorMergerToolSettings.ToolId => FloorMergerToolSettings.Schema.ToolId,
            FloorFillerToolSettings.ToolId => FloorFillerToolSettings.Schema.ToolId,
            _ => toolId,
        };

        /// <summary>
        /// Schemas without settings are left out.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, ToolSchema> All =
            new[]
            {
                FinToolSettings.Schema,
                PatternToolSettings.Schema,
                ThemeToolSettings.Schema,
                ImageToBlocksToolSettings.Schema,
                SpaceFrameToolSettings.Schema,
                KineticToolSettings.Schema,
                SelectionFilterToolSettings.Schema,
                BooleanToolSettings.Schema,
                FillerToolSettings.Schema,
                ArrayToolSettings.Schema,
                ScaleToolSettings.Schema,
                BenderToolSettings.Schema,
                FaceEditorToolSettings.Schema,
                FloorSplitterToolSettings.Schema,
                FloorTracerToolSettings.Schema,
                FloorMergerToolSettings.Schema,
                FloorFillerToolSettings.Schema,
            }
                .Where(s => s != null && s.Settings.Count > 0)
                .Select(s => SupportsBim(s.ToolId)   // append the shared BIM toggle
                    ? new ToolSchema(s.ToolId, s.ToolName, s.Notes,
                        s.Settings.Concat(new[] { SettingDef.Toggle(BimKey, Global.sr.epy.aGb(), Global.sr.epy.btx()) }).ToArray())
                    : s)
                .ToDictionary(s => s.ToolId, StringComparer.OrdinalIgnoreCase);
    }

    // -------------------------------------------------------------------------
    // Per-tool schemas.
    // -------------------------------------------------------------------------

    internal static class FinToolSettings
    {
        /// <summary>
        /// Name the Fin tool window and command box use for themselves. All is keyed on
        /// Schema.ToolId rather than on this constant, which is why IdOf has an arm translating one
        /// into the other.
        /// </summary>
        public const string ToolId = "fin-generator";

        /// <summary>
        /// Built the first time FinToolSettings is touched, which evaluating ToolSchemas.All
        /// forces. Its id comes from a call that SupportsBim checks, so All stores a rebuilt schema
        /// whose 44 entries here gain the BIM toggle as a 45th. Every Under argument repeats the
        /// key of a Toggle declared just above it in this array. A nested entry may itself be a
        /// toggle: the one keyed by ajT sits under ajS. The toggle keyed by aKb governs the ten
        /// entries that follow it.
        /// </summary>
        public static readonly ToolSchema Schema = new ToolSchema(
            Global.sr.epy.uD(), Global.sr.epy.Tx(),
            Global.sr.epy.BwP(),
            new[]
            {
                SettingDef.Number(Global.sr.epy.ajQ(), Global.sr.epy.Bwp(), Global.sr.epy.Pk(), 1, 1000, Global.sr.epy.BwQ()),
                SettingDef.Number(Global.sr.epy.ajq(), Global.sr.epy.Nn(), Global.sr.epy.Pk(), 0, 2000, Global.sr.epy.Bwq()),
                SettingDef.Number(Global.sr.epy.ajR(), Global.sr.epy.BwR(), Global.sr.epy.Pk(), 1, 1000, Global.sr.epy.Bwr()),
                SettingDef.Number(Global.sr.epy.ajr(), Global.sr.epy.BwS(), Global.sr.epy.Pk(), 0, 1000, Global.sr.epy.Bws()),
                SettingDef.Toggle(Global.sr.epy.ajS(), Global.sr.epy.BwT(), Global.sr.epy.Bwt()),
                SettingDef.Text(Global.sr.epy.ajs(), Global.sr.epy.BwU(), Global.sr.epy.Bwu(), 200, false).Under(Global.sr.epy.ajS()),
                SettingDef.Toggle(Global.sr.epy.ajT(), Global.sr.epy.BwV(), Global.sr.epy.Bwv()).Under(Global.sr.epy.ajS()),
                SettingDef.Toggle(Global.sr.epy.ajt(), Global.sr.epy.aiw(), Global.sr.epy.BwW()),
                SettingDef.Choice(Global.sr.epy.ajU(), Global.sr.epy.aio(), Global.sr.epy.Bww(), Global.sr.epy.ED(), Global.sr.epy.alr(), Global.sr.epy.akP(), Global.sr.epy.als(), Global.sr.epy.alT(), Global.sr.epy.Ps(), Global.sr.epy.alt(), Global.sr.epy.alS()).Under(Global.sr.epy.ajt()),
                SettingDef.Number(Global.sr.epy.aju(), Global.sr.epy.BwX(), Global.sr.epy.aBz(), 0, 90, Global.sr.epy.Bwx()).Under(Global.sr.epy.ajt()),
                SettingDef.Integer(Global.sr.epy.agR(), Global.sr.epy.NS(), Global.sr.epy.cD(), 0, 99, Global.sr.epy.BwY()).Under(Global.sr.epy.ajt()),
                SettingDef.Toggle(Global.sr.epy.ajV(), Global.sr.epy.aiP(), Global.sr.epy.Bwy()),
                SettingDef.Number(Global.sr.epy.ajv(), Global.sr.epy.BwZ(), Global.sr.epy.aBz(), 0, 90, Global.sr.epy.Bwz()).Under(Global.sr.epy.ajV()),
                SettingDef.Toggle(Global.sr.epy.ajW(), Global.sr.epy.BXA(), Global.sr.epy.BXa()).Under(Global.sr.epy.ajV()),
                SettingDef.Toggle(Global.sr.epy.ajw(), Global.sr.epy.NP(), Global.sr.epy.BXB()),
                SettingDef.Number(Global.sr.epy.ajX(), Global.sr.epy.BXb(), Global.sr.epy.dI(), 0.1, 5, Global.sr.epy.BXC()).Under(Global.sr.epy.ajw()),
                SettingDef.Number(Global.sr.epy.ajx(), Global.sr.epy.BXc(), Global.sr.epy.dI(), 0.1, 5, Global.sr.epy.BXD()).Under(Global.sr.epy.ajw()),
                SettingDef.Toggle(Global.sr.epy.ajY(), Global.sr.epy.BXd(), Global.sr.epy.BXE()).Under(Global.sr.epy.ajw()),
                SettingDef.Choice(Global.sr.epy.ahd(), Global.sr.epy.aJQ(), Global.sr.epy.BXe(), Global.sr.epy.aIm(), Global.sr.epy.ajO(), Global.sr.epy.ajo(), Global.sr.epy.ajP()),
                SettingDef.Choice(Global.sr.epy.ajy(), Global.sr.epy.aJR(), Global.sr.epy.BXF(), Global.sr.epy.aIN(), Global.sr.epy.ajp(), Global.sr.epy.aIz()),
                SettingDef.Toggle(Global.sr.epy.ajZ(), Global.sr.epy.aJc(), Global.sr.epy.BXf()),
                SettingDef.Number(Global.sr.epy.ajz(), Global.sr.epy.BXG(), Global.sr.epy.Pk(), 0, 300, Global.sr.epy.BXg()).Under(Global.sr.epy.ajZ()),
                SettingDef.Number(Global.sr.epy.aKA(), Global.sr.epy.BXH(), Global.sr.epy.cD(), 0.25, 6, Global.sr.epy.BXh()).Under(Global.sr.epy.ajZ()),
                SettingDef.Number(Global.sr.epy.aKa(), Global.sr.epy.BXI(), Global.sr.epy.cD(), 0, 1, Global.sr.epy.BXi()).Under(Global.sr.epy.ajZ()),
                SettingDef.Toggle(Global.sr.epy.aKb(), Global.sr.epy.air(), Global.sr.epy.BXJ()),
                SettingDef.Choice(Global.sr.epy.aKC(), Global.sr.epy.BXj(), Global.sr.epy.BXK(), Global.sr.epy.aIH(), Global.sr.epy.aIh(), Global.sr.epy.aII(), Global.sr.epy.aIi(), Global.sr.epy.aIJ(), Global.sr.epy.aId(), Global.sr.epy.aIj()).Under(Global.sr.epy.aKb()),
                SettingDef.Choice(Global.sr.epy.aKc(), Global.sr.epy.BXk(), Global.sr.epy.BXL(), Global.sr.epy.ED(), Global.sr.epy.aIH(), Global.sr.epy.aIh(), Global.sr.epy.aII(), Global.sr.epy.aIi(), Global.sr.epy.aIJ(), Global.sr.epy.aId(), Global.sr.epy.aIj()).Under(Global.sr.epy.aKb()),
                SettingDef.Number(Global.sr.epy.aKD(), Global.sr.epy.BXl(), Global.sr.epy.cD(), 0, 1, Global.sr.epy.BXM()).Under(Global.sr.epy.aKb()),
                SettingDef.Number(Global.sr.epy.aKd(), Global.sr.epy.BXm(), Global.sr.epy.cD(), 0.5, 8, Global.sr.epy.BXN()).Under(Global.sr.epy.aKb()),
                SettingDef.Number(Global.sr.epy.aKE(), Global.sr.epy.BXn(), Global.sr.epy.Pk(), 1, 200, Global.sr.epy.BXO()).Under(Global.sr.epy.aKb()),
                SettingDef.Number(Global.sr.epy.aKe(), Global.sr.epy.BXo(), Global.sr.epy.Pk(), 2, 300, Global.sr.epy.BXP()).Under(Global.sr.epy.aKb()),
                SettingDef.Integer(Global.sr.epy.aKF(), Global.sr.epy.BXp(), Global.sr.epy.cD(), 1, 99, Global.sr.epy.BXQ()).Under(Global.sr.epy.aKb()),
                SettingDef.Number(Global.sr.epy.aKf(), Global.sr.epy.BXq(), Global.sr.epy.cD(), 0, 1, Global.sr.epy.BXR()).Under(Global.sr.epy.aKb()),
                SettingDef.Toggle(Global.sr.epy.aKG(), Global.sr.epy.BXr(), Global.sr.epy.BXS()).Under(Global.sr.epy.aKb()),
                SettingDef.Toggle(Global.sr.epy.aKg(), Global.sr.epy.BXs(), Global.sr.epy.BXT()).Under(Global.sr.epy.aKb()),
                SettingDef.Toggle(Global.sr.epy.aKH(), Global.sr.epy.ait(), Global.sr.epy.BXt()),
                SettingDef.Integer(Global.sr.epy.aKh(), Global.sr.epy.BXU(), Global.sr.epy.cD(), 1, 12, Global.sr.epy.BXu()).Under(Global.sr.epy.aKH()),
                SettingDef.Integer(Global.sr.epy.aKI(), Global.sr.epy.BXV(), Global.sr.epy.cD(), 1, 31, Global.sr.epy.BXv()).Under(Global.sr.epy.aKH()),
                SettingDef.Number(Global.sr.epy.aKi(), Global.sr.epy.BXW(), Global.sr.epy.BXw(), 5, 20, Global.sr.epy.BXX()).Under(Global.sr.epy.aKH()),
                SettingDef.Number(Global.sr.epy.aKJ(), Global.sr.epy.BXx(), Global.sr.epy.cD(), 0, 1, Global.sr.epy.BXY()).Under(Global.sr.epy.aKH()),
                SettingDef.Number(Global.sr.epy.aKj(), Global.sr.epy.BXy(), Global.sr.epy.Pk(), 0, 20, Global.sr.epy.BXZ()),
                SettingDef.Toggle(Global.sr.epy.aKB(), Global.sr.epy.QI(), Global.sr.epy.BXz()),
                SettingDef.Toggle(Global.sr.epy.fS(), Global.sr.epy.BxA(), Global.sr.epy.Bxa()),
                SettingDef.Choice(Global.sr.epy.aFH(), Global.sr.epy.HT(), Global.sr.epy.BxB()),
            });
    }

    /// <summary>
    /// Holds the largest flat schema: no entry calls Under, so every control sits at top level and
    /// none depends on a toggle.
    /// </summary>
    internal static class PatternToolSettings
    {
        /// <summary>
        /// Translated by IdOf to Schema.ToolId, the key under which All stores this tool's schema.
        /// </summary>
        public const string ToolId = "pattern-generator";

        /// <summary>
        /// Its id comes from a call that SupportsBim checks, so the stored schema ends with the BIM
        /// toggle after the closing Choice. The first Choice takes its whole option list inline
        /// across three lines. The last three entries reuse the keys of Fin's last three (aKB, fS,
        /// aFH), and fS and aFH also close the ImageToBlocks and SpaceFrame schemas. The Number
        /// keyed by aBE is the only entry here whose numeric pair reaches below zero, at -360, 360.
        /// </summary>
        public static readonly ToolSchema Schema = new ToolSchema(
            Global.sr.epy.NY(), Global.sr.epy.nC(),
            Global.sr.epy.Bxb(),
            new[]
            {
                SettingDef.Choice(Global.sr.epy.pf(), Global.sr.epy.BxC(), Global.sr.epy.Bxc(),
                    Global.sr.epy.NN(), Global.sr.epy.nf(), Global.sr.epy.nG(), Global.sr.epy.ng(), Global.sr.epy.nH(), Global.sr.epy.nh(), Global.sr.epy.nI(), Global.sr.epy.ni(), Global.sr.epy.nJ(), Global.sr.epy.zV(),
                    Global.sr.epy.BIN(), Global.sr.epy.PH(), Global.sr.epy.BIP(), Global.sr.epy.BIQ(), Global.sr.epy.Pf(), Global.sr.epy.aBa(), Global.sr.epy.BIp(), Global.sr.epy.BIq(), Global.sr.epy.BIn(), Global.sr.epy.BIO(),
                    Global.sr.epy.PF(), Global.sr.epy.BIr(), Global.sr.epy.PG(), Global.sr.epy.BIR(), Global.sr.epy.BIo(), Global.sr.epy.Pd(), Global.sr.epy.Ol()),
                SettingDef.Number(Global.sr.epy.aax(), Global.sr.epy.BxD(), Global.sr.epy.Pk(), 2, 300, Global.sr.epy.Bxd()),
                SettingDef.Number(Global.sr.epy.aBc(), Global.sr.epy.BxE(), Global.sr.epy.Pk(), 0.5, 50, Global.sr.epy.Bxe()),
                SettingDef.Number(Global.sr.epy.aaY(), Global.sr.epy.oK(), Global.sr.epy.Oo(), 0, 100, Global.sr.epy.BxF()),
                SettingDef.Choice(Global.sr.epy.aaP(), Global.sr.epy.oQ(), Global.sr.epy.Bxf(), Global.sr.epy.ED(), Global.sr.epy.Rf(), Global.sr.epy.nx(), Global.sr.epy.aBB(), Global.sr.epy.aBb(), Global.sr.epy.oZ(), Global.sr.epy.ox(), Global.sr.epy.aBC(), Global.sr.epy.BiB()),
                SettingDef.Number(Global.sr.epy.aBD(), Global.sr.epy.BxG(), Global.sr.epy.Oo(), 0, 100, Global.sr.epy.Bxg()),
                SettingDef.Number(Global.sr.epy.aBd(), Global.sr.epy.BxH(), Global.sr.epy.Oo(), 0, 100, Global.sr.epy.Bxh()),
                SettingDef.Number(Global.sr.epy.aBE(), Global.sr.epy.BxI(), Global.sr.epy.aBz(), -360, 360, Global.sr.epy.Bxi()),
                SettingDef.Number(Global.sr.epy.aBe(), Global.sr.epy.oV(), Global.sr.epy.Oo(), 0, 100, Global.sr.epy.BxJ()),
                SettingDef.Number(Global.sr.epy.Bxj(), Global.sr.epy.Pn(), Global.sr.epy.Oo(), 0, 100, Global.sr.epy.BxK()),
                SettingDef.Text(Global.sr.epy.Bxk(), Global.sr.epy.ox(), Global.sr.epy.BxL(), 200, false),
                SettingDef.Text(Global.sr.epy.Bxl(), Global.sr.epy.oZ(), Global.sr.epy.BxM(), 200, false),
                SettingDef.Choice(Global.sr.epy.Bxm(), Global.sr.epy.BxN(), Global.sr.epy.Bxn(), Global.sr.epy.BiY(), Global.sr.epy.Biy(), Global.sr.epy.aIb(), Global.sr.epy.ok(), Global.sr.epy.ng(), Global.sr.epy.BiZ(), Global.sr.epy.Biz()),
                SettingDef.Choice(Global.sr.epy.BxO(), Global.sr.epy.oO(), Global.sr.epy.Bxo(), Global.sr.epy.qB(), Global.sr.epy.BJA(), Global.sr.epy.ol(), Global.sr.epy.Bir(), Global.sr.epy.aIC(), Global.sr.epy.Bis(), Global.sr.epy.BiT(), Global.sr.epy.BiR(), Global.sr.epy.Biq(), Global.sr.epy.Bit(), Global.sr.epy.BiS(), Global.sr.epy.aeU(), Global.sr.epy.aIb()),
                SettingDef.Choice(Global.sr.epy.BxP(), Global.sr.epy.oo(), Global.sr.epy.Bxp(), Global.sr.epy.aEV(), Global.sr.epy.PE(), Global.sr.epy.Bib(), Global.sr.epy.om(), Global.sr.epy.BJa()),
                SettingDef.Number(Global.sr.epy.aBF(), Global.sr.epy.BxQ(), Global.sr.epy.Pk(), 1, 200, Global.sr.epy.Bxq()),
                SettingDef.Integer(Global.sr.epy.aBf(), Global.sr.epy.NS(), Global.sr.epy.cD(), 0, 99999, Global.sr.epy.BxR()),
                SettingDef.Toggle(Global.sr.epy.Bxr(), Global.sr.epy.PD(), Global.sr.epy.BxS()),
                SettingDef.Choice(Global.sr.epy.pG(), Global.sr.epy.Bxs(), Global.sr.epy.BxT(), Global.sr.epy.NX(), Global.sr.epy.Nx()),
                SettingDef.Number(Global.sr.epy.tL(), Global.sr.epy.Bxt(), Global.sr.epy.dI(), 0.1, 5, Global.sr.epy.BxU()),
                SettingDef.Integer(Global.sr.epy.aaX(), Global.sr.epy.Bxu(), Global.sr.epy.cD(), 1, 9999, Global.sr.epy.BxV()),
                SettingDef.Number(Global.sr.epy.aaW(), Global.sr.epy.aiw(), Global.sr.epy.aBz(), 0, 360, Global.sr.epy.Bxv()),
                SettingDef.Integer(Global.sr.epy.aaw(), Global.sr.epy.BxW(), Global.sr.epy.cD(), 3, 500, Global.sr.epy.Bxw()),
                SettingDef.Number(Global.sr.epy.aFc(), Global.sr.epy.BxX(), Global.sr.epy.Pk(), 0.5, 500, Global.sr.epy.Bxx()),
                SettingDef.Choice(Global.sr.epy.BxY(), Global.sr.epy.Bxy(), Global.sr.epy.BxZ(), Global.sr.epy.pR(), Global.sr.epy.BJB(), Global.sr.epy.Qc()),
                SettingDef.Number(Global.sr.epy.Bxz(), Global.sr.epy.BYA(), Global.sr.epy.Pk(), 0.5, 100, Global.sr.epy.BYa()),
                SettingDef.Number(Global.sr.epy.BYB(), Global.sr.epy.OO(), Global.sr.epy.Pk(), 0.3, 50, Global.sr.epy.BYb()),
                SettingDef.Number(Global.sr.epy.BYC(), Global.sr.epy.pw(), Global.sr.epy.Pk(), 0, 200, Global.sr.epy.BYc()),
                SettingDef.Choice(Global.sr.epy.BYD(), Global.sr.epy.pX(), Global.sr.epy.BYd(), Global.sr.epy.pv(), Global.sr.epy.MM(), Global.sr.epy.pW()),
                SettingDef.Integer(Global.sr.epy.BYE(), Global.sr.epy.pZ(), Global.sr.epy.cD(), 0, 40, Global.sr.epy.BYe()),
                SettingDef.Number(Global.sr.epy.BYF(), Global.sr.epy.pz(), Global.sr.epy.Pk(), 0.4, 20, Global.sr.epy.BYf()),
                SettingDef.Text(Global.sr.epy.BYG(), Global.sr.epy.BYg(), Global.sr.epy.BYH(), 200, false),
                SettingDef.Number(Global.sr.epy.BYh(), Global.sr.epy.QC(), Global.sr.epy.Pk(), 0.2, 20, Global.sr.epy.BYI()),
                SettingDef.Toggle(Global.sr.epy.alG(), Global.sr.epy.BYi(), Global.sr.epy.BYJ()),
                SettingDef.Choice(Global.sr.epy.BwM(), Global.sr.epy.BYj(), Global.sr.epy.BYK(), Global.sr.epy.nV(), Global.sr.epy.nv(), Global.sr.epy.nW(), Global.sr.epy.nw(), Global.sr.epy.nX(), Global.sr.epy.nx(), Global.sr.epy.nY()),
                SettingDef.Number(Global.sr.epy.alk(), Global.sr.epy.BYk(), Global.sr.epy.cD(), 0.1, 2, Global.sr.epy.BYL()),
                SettingDef.Number(Global.sr.epy.Bwm(), Global.sr.epy.BYl(), Global.sr.epy.aBz(), 0, 360, Global.sr.epy.BYM()),
                SettingDef.Toggle(Global.sr.epy.BwN(), Global.sr.epy.BYm(), Global.sr.epy.BYN()),
                SettingDef.Toggle(Global.sr.epy.Bwn(), Global.sr.epy.BYn(), Global.sr.epy.BYO()),
                SettingDef.Number(Global.sr.epy.BwO(), Global.sr.epy.BYo(), Global.sr.epy.Oo(), 0, 100, Global.sr.epy.BYP()),
                SettingDef.Toggle(Global.sr.epy.aFD(), Global.sr.epy.BYp(), Global.sr.epy.BYQ()),
                SettingDef.Integer(Global.sr.epy.Bwo(), Global.sr.epy.BYq(), Global.sr.epy.cD(), 0, 100, Global.sr.epy.BYR()),
                SettingDef.Toggle(Global.sr.epy.BYr(), Global.sr.epy.PI(), Global.sr.epy.BYS()),
                SettingDef.Choice(Global.sr.epy.BYs(), Global.sr.epy.BYT(), Global.sr.epy.BYt(), Global.sr.epy.PJ(), Global.sr.epy.aAP(), Global.sr.epy.aAO(), Global.sr.epy.aAo()),
                SettingDef.Number(Global.sr.epy.BYU(), Global.sr.epy.BYu(), Global.sr.epy.Oo(), 2, 80, Global.sr.epy.BYV()),
                SettingDef.Number(Global.sr.epy.BYv(), Global.sr.epy.BYW(), Global.sr.epy.Oo(), 2, 80, Global.sr.epy.BYw()),
                SettingDef.Number(Global.sr.epy.BYX(), Global.sr.epy.BYx(), Global.sr.epy.Oo(), 2, 80, Global.sr.epy.BYY()),
                SettingDef.Toggle(Global.sr.epy.BYy(), Global.sr.epy.ON(), Global.sr.epy.BYZ()),
                SettingDef.Number(Global.sr.epy.BYz(), Global.sr.epy.OO(), Global.sr.epy.Oo(), 5, 100, Global.sr.epy.ByA()),
                SettingDef.Number(Global.sr.epy.Bya(), Global.sr.epy.Op(), Global.sr.epy.Oo(), 0, 100, Global.sr.epy.ByB()),
                SettingDef.Toggle(Global.sr.epy.aKB(), Global.sr.epy.QI(), Global.sr.epy.Byb()),
                SettingDef.Toggle(Global.sr.epy.fS(), Global.sr.epy.BxA(), Global.sr.epy.ByC()),
                SettingDef.Choice(Global.sr.epy.aFH(), Global.sr.epy.HT(), Global.sr.epy.Byc()),
            });
    }

    /// <summary>
    /// Unlike the other tools, this one builds its settings in code. Its option lists come from
    /// ThemePresets, and one Choice is generated for each StyledCategories pair.
    /// ThemeCategoryChoices filters one key out of ThemePresets.ThemeCategories, keeping the
    /// remaining keys in their dictionary order, and returns a new array on each call.
    /// </summary>
    internal static class ThemeToolSettings
    {
        /// <summary>
        /// Name the theme panel uses for itself; IdOf maps it to Schema.ToolId before any lookup in
        /// All.
        /// </summary>
        public const string ToolId = "theme-generator";
        public const string CategoryStylesKey = "category_styles";

        /// <summary>Categories the add/edit any-category pickers offer (the palette preset bank only).</summary>
        public static string[] ThemeCategoryChoices() =>
            ThemePresets.ThemeCategories.Keys.Where(k => k != Global.sr.epy.arT()).ToArray();

        /// <summary>
        /// Called only from the Schema initializer below, which also causes ThemePresets to
        /// initialize if it has not already. Build assembles 6 fixed entries, then one Choice per
        /// StyledCategories pair, then 4 more, so with the 13 pairs listed the schema holds 23
        /// settings. Static field initializers run in textual order, so StyledCategories must stay
        /// above Schema. If Schema moved above it, the foreach would read a still-null array and
        /// the type initializer would throw.
        /// </summary>
        private static SettingDef[] Build()
        {
            // The rule names are read once, and the same array is handed to every per-category
            // Choice. Each category therefore offers identical rule options, in the order
            // ThemePresets.CategoryRuleOptions yields them.
            var ruleChoices = ThemePresets.CategoryRuleOptions.Select(o => o.Name).ToArray();
            // Appended to the end of every per-category description built in the loop below.
            string defaultScheme = Global.sr.epy.ByD();

            // The first Choice offers ThemeCategoryChoices. The second lists every preset name,
            // and OrderByDescending on a bool moves presets whose Category matches one value to
            // the front. The sort is stable, so for presets A, B, C, D where only B and D match,
            // the order becomes B, D, A, C. The four Text calls pass only three arguments, so they
            // use SettingDef.Text's shorter form rather than the 200, false passed in other
            // schemas.
            var defs = new List<SettingDef>
            {
                SettingDef.Choice(Global.sr.epy.arh(), Global.sr.epy.Byd(), Global.sr.epy.ByE(), ThemeCategoryChoices()),
                SettingDef.Choice(Global.sr.epy.arZ(), Global.sr.epy.Bye(), Global.sr.epy.ByF(),
                    ThemePresets.Presets.Keys.OrderByDescending(name => ThemePresets.Presets[name].Category == Global.sr.epy.aRe()).ToArray()),
                SettingDef.Text(Global.sr.epy.arI(), Global.sr.epy.Byf(), Global.sr.epy.ByG()),
                SettingDef.Text(Global.sr.epy.ari(), Global.sr.epy.Byg(), Global.sr.epy.ByH()),
                SettingDef.Text(Global.sr.epy.arJ(), Global.sr.epy.Byh(), Global.sr.epy.ByI()),
                SettingDef.Text(Global.sr.epy.arj(), Global.sr.epy.Byi(), Global.sr.epy.ByJ()),
            };
            // Each pair's Key becomes the setting key and its Label is used twice. It appears once
            // in the control's label with a fixed suffix. It appears again inside the description,
            // between two fixed pieces and before defaultScheme.
            foreach (var (category, label) in StyledCategories)
                defs.Add(SettingDef.Choice(category, label + Global.sr.epy.Byj(),
                    Global.sr.epy.ByK() + label + Global.sr.epy.Byk() + defaultScheme, ruleChoices));
            // Added after the loop, so these four settings follow the whole block of generated
            // category choices in the final array.
            defs.Add(SettingDef.Text(Global.sr.epy.arK(), Global.sr.epy.ByL(), Global.sr.epy.Byl()));
            defs.Add(SettingDef.Text(Global.sr.epy.arz(), Global.sr.epy.ByM(), Global.sr.epy.Bym()));
            // The two closing toggles have no entries nested under them, since nothing in Build
            // calls Under.
            defs.Add(SettingDef.Toggle(Global.sr.epy.aSA(), Global.sr.epy.ByN(), Global.sr.epy.Byn()));
            defs.Add(SettingDef.Toggle(Global.sr.epy.aSa(), Global.sr.epy.ByO(), Global.sr.epy.Byo()));
            // The list is turned into an array for the ToolSchema constructor, matching the array
            // form the other schemas pass inline.
            return defs.ToArray();
        }

        /// <summary>
        /// The order of pairs here sets the order of the generated category choices in Build's
        /// output, and each added pair adds exactly one setting. Keys must not repeat, since each
        /// becomes a setting key inside the same schema.
        /// </summary>
        public static readonly (string Key, string Label)[] StyledCategories =
        {
            (Global.sr.epy.ByP(), Global.sr.epy.aPR()),
            (Global.sr.epy.Byp(), Global.sr.epy.aPr()),
            (Global.sr.epy.ByQ(), Global.sr.epy.aPm()),
            (Global.sr.epy.Byq(), Global.sr.epy.aPO()),
            (Global.sr.epy.ByR(), Global.sr.epy.aPx()),
            (Global.sr.epy.Byr(), Global.sr.epy.aPS()),
            (Global.sr.epy.ByS(), Global.sr.epy.aPP()),
            (Global.sr.epy.Bys(), Global.sr.epy.aPY()),
            (Global.sr.epy.ByT(), Global.sr.epy.aPt()),
            (Global.sr.epy.Byt(), Global.sr.epy.aPU()),
            (Global.sr.epy.ByU(), Global.sr.epy.Bb()),
            (Global.sr.epy.Byu(), Global.sr.epy.aPo()),
            (Global.sr.epy.ByV(), Global.sr.epy.js()),
        };

        /// <summary>
        /// Must stay below StyledCategories, because Build reads that array. The settings are
        /// non-empty, so All keeps this schema. Its id comes from a call SupportsBim does not list,
        /// so it gains the BIM toggle only if that value equals one SupportsBim does check.
        /// </summary>
        public static readonly ToolSchema Schema = new ToolSchema(
            Global.sr.epy.uB(), Global.sr.epy.tB(), Global.sr.epy.Byv(), Build());
    }

    /// <summary>
    /// A flat schema of 15 entries with no Under calls. Its id comes from a call that SupportsBim
    /// checks, so the stored schema ends with the BIM toggle as entry 16.
    /// </summary>
    internal static class ImageToBlocksToolSettings
    {
        /// <summary>
        /// Name the image-to-blocks panel uses for itself; IdOf maps it to Schema.ToolId, the key
        /// All uses.
        /// </summary>
        public const string ToolId = "image-to-blocks";

        /// <summary>
        /// The Integer entries keyed by aFF and aFI pass null as their third argument, where every
        /// other numeric entry in this array passes a value. The closing order also differs from
        /// Fin and Pattern: the aFH Choice comes before the toggles, and fS is last.
        /// </summary>
        public static readonly ToolSchema Schema = new ToolSchema(
            Global.sr.epy.ub(), Global.sr.epy.BHC(),
            Global.sr.epy.ByW(),
            new[]
            {
                SettingDef.Choice(Global.sr.epy.aFb(), Global.sr.epy.PK(), Global.sr.epy.Byw(), Global.sr.epy.aEA(), Global.sr.epy.aEa(), Global.sr.epy.aEB()),
                SettingDef.Number(Global.sr.epy.aFC(), Global.sr.epy.ByX(), Global.sr.epy.aDW(), 0.05, 1, Global.sr.epy.Byx()),
                SettingDef.Number(Global.sr.epy.aFc(), Global.sr.epy.Ot(), Global.sr.epy.aDW(), 0.01, 0.5, Global.sr.epy.ByY()),
                SettingDef.Toggle(Global.sr.epy.aFD(), Global.sr.epy.BYp(), Global.sr.epy.Byy()),
                SettingDef.Toggle(Global.sr.epy.aFd(), Global.sr.epy.aEO(), Global.sr.epy.ByZ()),
                SettingDef.Number(Global.sr.epy.aFE(), Global.sr.epy.adx(), Global.sr.epy.aDW(), 0.5, 20, Global.sr.epy.Byz()),
                SettingDef.Number(Global.sr.epy.aFe(), Global.sr.epy.ady(), Global.sr.epy.aDW(), 0.5, 20, Global.sr.epy.BZA()),
                SettingDef.Integer(Global.sr.epy.aFF(), Global.sr.epy.adw(), null, -1, 255, Global.sr.epy.BZa()),
                SettingDef.Toggle(Global.sr.epy.aFf(), Global.sr.epy.PD(), Global.sr.epy.BZB()),
                SettingDef.Choice(Global.sr.epy.aFG(), Global.sr.epy.ads(), Global.sr.epy.BZb(), Global.sr.epy.adT(), Global.sr.epy.adt()),
                SettingDef.Choice(Global.sr.epy.aFg(), Global.sr.epy.adu(), Global.sr.epy.BZC()),
                SettingDef.Choice(Global.sr.epy.aFH(), Global.sr.epy.HT(), Global.sr.epy.BZc()),
                SettingDef.Toggle(Global.sr.epy.aFh(), Global.sr.epy.aEP(), Global.sr.epy.BZD()),
                SettingDef.Integer(Global.sr.epy.aFI(), Global.sr.epy.aEQ(), null, 2, 8, Global.sr.epy.BZd()),
                SettingDef.Toggle(Global.sr.epy.fS(), Global.sr.epy.BxA(), Global.sr.epy.BZE()),
            });
    }

    /// <summary>
    /// Space-frame settings: a flat list of 15 entries in which no control is nested under a
    /// toggle.
    /// </summary>
    internal static class SpaceFrameToolSettings
    {
        /// <summary>
        /// Translated by IdOf into Schema.ToolId; a lookup in All with this constant directly would
        /// use a different key than the one the dictionary holds.
        /// </summary>
        public const string ToolId = "spaceframe-generator";

        /// <summary>
        /// Its id comes from a call that SupportsBim checks, so All stores 16 entries, with the BIM
        /// toggle last. The ahd key also names a Choice in Fin's schema, but each passes its own
        /// option list. The Number keyed by ahH is the only entry here whose numeric pair goes
        /// below zero, at -5000, 5000. The two Integer entries share the same third argument.
        /// </summary>
        public static readonly ToolSchema Schema = new ToolSchema(
            Global.sr.epy.uC(), Global.sr.epy.aHP(),
            Global.sr.epy.BZe(),
            new[]
            {
                SettingDef.Choice(Global.sr.epy.sZ(), Global.sr.epy.BZF(), Global.sr.epy.BZf(), Global.sr.epy.aHh(), Global.sr.epy.aHI(), Global.sr.epy.aHA(), Global.sr.epy.aHi(), Global.sr.epy.aHJ(),
                    Global.sr.epy.aHj(), Global.sr.epy.aHK(), Global.sr.epy.nJ(), Global.sr.epy.aHk(), Global.sr.epy.aHL(), Global.sr.epy.aHl(), Global.sr.epy.aHM(), Global.sr.epy.aHm(), Global.sr.epy.aHN(),
                    Global.sr.epy.aHn(), Global.sr.epy.aHO()),
                SettingDef.Integer(Global.sr.epy.aha(), Global.sr.epy.aHr(), Global.sr.epy.BZG(), 1, 50, Global.sr.epy.BZg()),
                SettingDef.Integer(Global.sr.epy.ahb(), Global.sr.epy.aHS(), Global.sr.epy.BZG(), 1, 50, Global.sr.epy.BZH()),
                SettingDef.Number(Global.sr.epy.ahc(), Global.sr.epy.BZh(), Global.sr.epy.aDv(), 1, 20000, Global.sr.epy.BZI()),
                SettingDef.Choice(Global.sr.epy.ahd(), Global.sr.epy.BZi(), Global.sr.epy.BZJ(), Global.sr.epy.zD(), Global.sr.epy.agx()),
                SettingDef.Number(Global.sr.epy.ahF(), Global.sr.epy.adx(), Global.sr.epy.aDv(), 1, 2000, Global.sr.epy.BZj()),
                SettingDef.Number(Global.sr.epy.ahG(), Global.sr.epy.pu(), Global.sr.epy.aDv(), 1, 2000, Global.sr.epy.BZK()),
                SettingDef.Number(Global.sr.epy.ahE(), Global.sr.epy.BdY(), Global.sr.epy.aDv(), 1, 1000, Global.sr.epy.BZk()),
                SettingDef.Number(Global.sr.epy.ahH(), Global.sr.epy.BZL(), Global.sr.epy.aDv(), -5000, 5000, Global.sr.epy.BZl()),
                SettingDef.Toggle(Global.sr.epy.ahI(), Global.sr.epy.BZM(), Global.sr.epy.BZm()),
                SettingDef.Number(Global.sr.epy.ahi(), Global.sr.epy.BZN(), Global.sr.epy.aDv(), 1, 2000, Global.sr.epy.BZn()),
                SettingDef.Toggle(Global.sr.epy.ahj(), Global.sr.epy.BZO(), Global.sr.epy.BZo()),
                SettingDef.Number(Global.sr.epy.ahK(), Global.sr.epy.BZP(), Global.sr.epy.aDv(), 1, 500, Global.sr.epy.BZp()),
                SettingDef.Choice(Global.sr.epy.aFH(), Global.sr.epy.HT(), Global.sr.epy.BZQ()),
                SettingDef.Toggle(Global.sr.epy.fS(), Global.sr.epy.BxA(), Global.sr.epy.BZq()),
            });
    }
}
