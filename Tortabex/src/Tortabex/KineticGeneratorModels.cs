/*
 * Holds the settings for one kinetic panel generation run and the report that the run fills in.
 * KineticGeneratorOptions carries the engine labels, combo tables and defaults; TryValidate checks
 * the values in a fixed order and stops at the first failing group, returning its message.
 * KineticGenerationReport gathers counters and up to twelve distinct warnings. From those it
 * builds either a one-line summary or the most specific failure message it can.
 * KineticGeneratorResult is the same report under another name.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex
{
    public class KineticGeneratorOptions
    {
        // Panel types by the engine's family labels: the rigid hinged ones, the plates a family can
        // carry, and the two whose opening angle differs (scissor 55°, folding 180°).
        internal static readonly string PanelTypeLouver = FamilyPanelTypeLabels.RotatingRect;
        internal static readonly string PanelTypeVelum = FamilyPanelTypeLabels.DiscFlip;
        internal static readonly string PanelTypeFin = FamilyPanelTypeLabels.SwingFins;
        internal static readonly string PanelTypeWall = FamilyPanelTypeLabels.BrickPixels;
        /// <summary>
        /// These aliases reuse labels already assigned above (for example PanelTpEp and
        /// PanelTypeLouver both hold RotatingRect), so comparing by value cannot tell them apart.
        /// </summary>
        internal static readonly string PanelTpEp = FamilyPanelTypeLabels.RotatingRect;
        internal static readonly string PanelTpMypo = FamilyPanelTypeLabels.DiscFlip;
        internal static readonly string PanelMpMypo = FamilyPanelTypeLabels.HexPanel;
        internal static readonly string PanelScissor = FamilyPanelTypeLabels.AlBahar;
        internal static readonly string PanelFolding = FamilyPanelTypeLabels.HexPanel;
        /// <summary>
        /// Equals one of the two BrickMotion values that TryValidate accepts.
        /// </summary>
        internal const string BrickMotionAngle = "Randomized";

        // The window's panel and bond combos, index for index: the engine's label for each panel
        // (KineticGeneratorUI.PanelKeys) and the motion for each bond.
        public static readonly string[] PanelKeys = new[] { FamilyPanelTypeLabels.RotatingRect, FamilyPanelTypeLabels.AlBahar, FamilyPanelTypeLabels.DiscFlip, FamilyPanelTypeLabels.SwingFins, FamilyPanelTypeLabels.HexPanel, FamilyPanelTypeLabels.BrickPixels, FamilyPanelTypeLabels.FacetedPyramid, FamilyPanelTypeLabels.CrystalAperture };
        internal static readonly string[] BrickMotions = { KineticGeneratorEngine.BrickMotion.Rotate, KineticGeneratorEngine.BrickMotion.Randomized };

        // Output roles: one melted DirectShape per face, or one module per panel.
        internal const string LconSingleMelt = nameof(LconSingleMelt);
        internal const string LconModular = nameof(LconModular);

        // The window's alignments: U follows the host face's own U (its XVector, the angle the
        // engine reads for AlignHost); UV turns the grid by the window's rotation; V lays it unturned.
        internal static readonly string AlignHost = Wizards.Pong.AlignU;
        internal static readonly string AlignManual = Wizards.Pong.AlignUV;

        internal const string OriginBottomLeft = nameof(OriginBottomLeft);
        internal const string OriginBottomRight = nameof(OriginBottomRight);
        internal const string OriginTopLeft = nameof(OriginTopLeft);
        internal const string OriginTopRight = nameof(OriginTopRight);

        // The fade drivers, by the hidden tokens of KineticGeneratorEngine.DriverNames (same order as
        // the Lab's drivers; the fourth, Ripple, is the Kinetic's own).
        internal static string DriverPoint => KineticGeneratorEngine.UsualSun;
        internal static string DriverLine => KineticGeneratorEngine.UsualWind;
        internal static string DriverWaveBand => KineticGeneratorEngine.UsualRain;
        internal static string DriverRipple => KineticGeneratorEngine.UsualTemp;
        internal static string DriverNoise => KineticGeneratorEngine.UsualNoise;
        internal static string DriverImageName => KineticGeneratorEngine.UsualOccupancy;
        internal static string DriverTextName => KineticGeneratorEngine.UsualUser;
        internal static string DriverStudioSequence => KineticGeneratorEngine.UsualParameter;

        /// <summary>
        /// Must hold at least one face, or TryValidate fails first with the surface message.
        /// </summary>
        public List<KineticGeneratorFaceSelection> Faces { get; set; } = new();
        /// <summary>
        /// Must exactly match one of the eight literal names checked in TryValidate; PanelTypeIdx
        /// is not checked there.
        /// </summary>
        public string PanelType { get; set; } = "Hex Panel";
        public int PanelTypeIdx { get; set; } = 0;
        public double Scale { get; set; } = 1.0;
        /// <summary>
        /// Alignment and GridOrigin are not checked by TryValidate, so any string passes
        /// validation.
        /// </summary>
        public string Alignment { get; set; } = "Align Corner";
        public string GridOrigin { get; set; } = "Top-Left";
        public double GridRotation { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public bool PreferFamilies { get; set; }

        public bool FadeEnabled { get; set; }
        public string FadeOrigin { get; set; } = "Point";
        public double FadeIntensity { get; set; } = 1.0;
        /// <summary>
        /// Must appear in KineticGeneratorEngine.DriverNames by exact, case-sensitive match. It is
        /// checked even when FadeEnabled is false.
        /// </summary>
        public string Driver { get; set; } = "Insolation";
        public double DriverX { get; set; } = 50;
        public double DriverY { get; set; } = 50;
        public double DriverAngle { get; set; }
        public double DriverReach { get; set; } = 60;
        public bool DriverInvert { get; set; }
        public string DriverText { get; set; } = "PIXY";
        public string DriverImage { get; set; }
        /// <summary>
        /// Valid range is 2 to 500 cm; BrickGapPercent is valid from 0 to 60.
        /// </summary>
        public double DepthCm { get; set; } = 40;
        public double BrickGapPercent { get; set; } = 25;
        public FinSunSettings Sun { get; set; } = new FinSunSettings();

        public string CageData { get; set; }
        public bool CageEnabled { get; set; }
        /// <summary>
        /// A fraction from 0 to 1, which the validation message shows as a percent (0.35 is 35%).
        /// </summary>
        public double Irregularity { get; set; }
        public int VariationSeed { get; set; } = 1;
        public string BrickMotion { get; set; } = "Rotate";
        /// <summary>
        /// Valid from 0 to 60.
        /// </summary>
        public double PocketPercent { get; set; }

        /// <summary>
        /// Both start as InvalidElementId, Revit's value for no element.
        /// </summary>
        public ElementId FrameMaterialId { get; set; } = ElementId.InvalidElementId;
        public ElementId PanelMaterialId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Returns false with the message of the first failing group, in order: faces, grid
        /// numbers, panel type, variation, depth and gap, then fade driver.
        /// </summary>
        public bool TryValidate(out string message)
        {
            if (Faces == null || Faces.Count == 0)
            {
                message = "Select at least one exterior surface.";
                return false;
            }

            // IsFinite rejects NaN and both infinities. Scale must also be strictly positive, so a
            // Scale of 0 fails here even though it is finite.
            if (!double.IsFinite(Scale) || Scale <= 0 ||
                !double.IsFinite(GridRotation) ||
                !double.IsFinite(OffsetX) ||
                !double.IsFinite(OffsetY))
            {
                message = "Generator numeric values must be finite and Scale must be greater than zero.";
                return false;
            }

            // Plain != comparisons are ordinal and case-sensitive, so "hex panel" is rejected.
            if (PanelType != "Hex Panel" && PanelType != "Al Bahar" &&
                PanelType != "Fin Panel" && PanelType != "Rotating Rect" &&
                PanelType != "Disc Flip" && PanelType != "Faceted Pyramid" &&
                PanelType != "Brick Panel" && PanelType != "Crystal Aperture")
            {
                message = "Choose a supported panel type.";
                return false;
            }

            // BrickMotion is checked even for panel types other than bricks.
            if (!double.IsFinite(Irregularity) || Irregularity < 0 || Irregularity > 1 ||
                !double.IsFinite(PocketPercent) || PocketPercent < 0 || PocketPercent > 60 ||
                (BrickMotion != "Rotate" && BrickMotion != "Randomized"))
            {
                message = "Irregularity must be 0–100%, pocket depth 0–60%, and brick motion supported.";
                return false;
            }

            if (!double.IsFinite(DepthCm) || DepthCm < 2 || DepthCm > 500 ||
                !double.IsFinite(BrickGapPercent) || BrickGapPercent < 0 || BrickGapPercent > 60)
            {
                message = "Panel depth or brick gap is outside the geometry-safe range.";
                return false;
            }

            // Sun values are checked only when Sun is non-null and Enabled; a null Sun passes.
            // FadeIntensity and the driver values are checked whether or not FadeEnabled is set.
            if (!double.IsFinite(FadeIntensity) ||
                (Sun?.Enabled == true && (!double.IsFinite(Sun.DesignHour) || !double.IsFinite(Sun.ViewPriority))) ||
                System.Array.IndexOf(KineticGeneratorEngine.DriverNames, Driver) < 0 ||
                !double.IsFinite(DriverX) || !double.IsFinite(DriverY) ||
                !double.IsFinite(DriverAngle) || !double.IsFinite(DriverReach))
            {
                message = "Fade driver values must be finite and from the native driver list.";
                return false;
            }

            // Success leaves an empty message rather than null.
            message = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Counters and messages collected during one run. Fields are written directly, while Summary
    /// and SkippedModules are recomputed on every read.
    /// </summary>
    public class KineticGenerationReport
    {
        /// <summary>
        /// Bounded to twelve entries by SetError; the set drops duplicate texts.
        /// </summary>
        internal readonly HashSet<string> Warnings = new();
        public int BatchRetries;
        public int ProtectedOutputs;
        public int OmittedTrimFragments;
        public int RequestedModules;
        public int ClippedModules;
        public int OpeningIntersections;
        public int InvalidPolygons;
        public int CreatedFamilies;
        public int FamilyInstances;
        public int DirectShapes;
        public int FamilyFallbacks;
        public int MaterialFailures;
        public int EdgeFallbacks;
        public string FirstEdgeFallback;
        public long DurationMs;

        /// <summary>
        /// Clamped at zero: 10 requested and 12 created gives 0, not -2.
        /// </summary>
        public int SkippedModules => System.Math.Max(0, RequestedModules - CreatedPanels);
        /// <summary>
        /// The first sentence always appears. Each later clause is added only when its flag or
        /// counter is set, so a clean run with 40 panels reads "40 panels created, 0 clipped, 0
        /// skipped, 0 solid failures, 0 faces without panels."
        /// </summary>
        public string Summary => string.Concat(
            $"{CreatedPanels} panels created, {ClippedModules} clipped, {SkippedModules} skipped, {SolidFailures} solid failures, {FacesWithoutPanels} faces without panels.",
            PanelsCapped ? " Creation capped at 5,000 panels." : "",
            FamilyFallbacks > 0 ? " Native family loading fell back." : "",
            ProtectedOutputs > 0 ? $" {ProtectedOutputs} conflicting model outputs were preserved." : "",
            MaterialFailures > 0 ? " Material assignment failed for some panels." : "",
            OmittedTrimFragments > 0 ? " Funny Boundary omitted trim fallback fragments." : "");
        public int PlannedPanels { get; set; }
        public int CreatedPanels { get; set; }
        public int SolidFailures { get; set; }
        public int ClippedCellFallbacks { get; set; }
        public int FacesWithoutPanels { get; set; }
        public bool PanelsCapped { get; set; }
        public string LastError { get; set; }

        /// <summary>
        /// Blank or whitespace-only errors are ignored entirely and do not set LastError.
        /// </summary>
        public void SetError(string error)
        {
            if (string.IsNullOrWhiteSpace(error)) return;
            // The count check comes first, so once twelve warnings are stored, new errors are
            // neither added nor traced. A repeated error is not traced a second time.
            if (Warnings.Count < 12 && Warnings.Add(error)) System.Diagnostics.Trace.TraceWarning("[KINETIC] " + error);
            // Keeps the first error ever recorded, even when it arrived after the warning set was
            // full.
            LastError ??= error;
        }

        /// <summary>
        /// Checks in priority order. Any created panel returns the summary, even if errors were
        /// recorded. Otherwise the first recorded error wins, then clipped-cell fallbacks, then
        /// solid failures, then the generic message.
        /// </summary>
        public string BuildFailureMessage()
        {
            if (CreatedPanels > 0) return Summary;
            if (!string.IsNullOrEmpty(LastError)) return LastError;
            if (ClippedCellFallbacks > 0) return $"Funny Boundary added {ClippedCellFallbacks} clipped-cell fallback fragments, but Revit could not create a watertight solid for that trimmed geometry. Try a larger Scale or Irregularity 0%.";
            if (SolidFailures > 0) return "Kinetic panels were identified, but Revit rejected the generated geometry. Try a larger scale or wider face.";
            return "No manufacturable kinetic panels were generated. The feature is not wired to a real panel-family API yet.";
        }
    }

    /// <summary>
    /// Adds no members, so it behaves exactly like KineticGenerationReport.
    /// </summary>
    public class KineticGeneratorResult : KineticGenerationReport { }
}
