// The Kinetic generator window's string table (Wizards.Pong, and the few Wizards.Fin strings it
// shares), built only so that its callers compile. Its text is not had here: nothing is decoded, no
// text stands in its place and there is no decoder. Each member returns its own name as an opaque
// token (like bva.epy), except the keys Pet drives the window by: those are the hidden tokens of
// KineticToolSettings' schema (same order as the window's binder), so a setting the companion names
// finds its control. A value that can't be had fails closed.
namespace Tortabex
{
    internal static class Wizards
    {
        internal static class Pong
        {
            internal static readonly string KineticT = Tortabex.Pet.ToolSettings.KineticToolSettings.ToolId;
            internal static readonly string AlignU = bva.epy.akY();
            internal static readonly string AlignUV = bva.epy.akZ();
            internal static readonly string AlignV = bva.epy.aky();
            internal static readonly string Alignment = bva.epy.ala();
            internal static readonly string AskPongFace = nameof(AskPongFace);
            internal static readonly string Bond = nameof(Bond);
            internal static readonly string BondCommon = nameof(BondCommon);
            internal static readonly string BondHelp = nameof(BondHelp);
            internal static readonly string BondRunning = nameof(BondRunning);
            internal static readonly string BrickGap = bva.epy.alF();
            internal static readonly string BrickMotion = bva.epy.ale();
            internal static readonly string CageCaption = nameof(CageCaption);
            internal static readonly string CageFreed = nameof(CageFreed);
            internal static readonly string CageGrid = nameof(CageGrid);
            internal static readonly string CageIdentity = nameof(CageIdentity);
            internal static readonly string CageLabel = bva.epy.aKB();
            internal static readonly string CageOff = nameof(CageOff);
            internal static readonly string CageToggleHelp = nameof(CageToggleHelp);
            internal static readonly string CellsCapped = nameof(CellsCapped);
            internal static readonly string Day = bva.epy.aKI();
            internal static readonly string Degrees = nameof(Degrees);
            internal static readonly string Depth = bva.epy.ahO();
            internal static readonly string DepthHelp = nameof(DepthHelp);
            internal static readonly string Driver = bva.epy.alg();
            internal static readonly string DriverAngle = bva.epy.alI();
            internal static readonly string DriverAngleHelp = nameof(DriverAngleHelp);
            internal static readonly string DriverImage = bva.epy.alj();
            internal static readonly string DriverImageFilter = nameof(DriverImageFilter);
            internal static readonly string DriverImageHelp = nameof(DriverImageHelp);
            internal static readonly string DriverInvert = bva.epy.alK();
            internal static readonly string DriverInvertHelp = nameof(DriverInvertHelp);
            internal static readonly string DriverNames0 = bva.epy.Rf();
            internal static readonly string DriverReach = bva.epy.ali();
            internal static readonly string DriverText = bva.epy.alJ();
            internal static readonly string DriverTextHelp = nameof(DriverTextHelp);
            internal static readonly string DriverType = nameof(DriverType);
            internal static readonly string DriverTypeHelp = nameof(DriverTypeHelp);
            internal static readonly string DriverX = bva.epy.alH();
            internal static readonly string DriverXHelp = nameof(DriverXHelp);
            internal static readonly string DriverY = bva.epy.alh();
            internal static readonly string DriverYHelp = nameof(DriverYHelp);
            internal static readonly string Edit = nameof(Edit);
            internal static readonly string EditCageHelp = nameof(EditCageHelp);
            internal static readonly string FaceCellsSuffix = nameof(FaceCellsSuffix);
            internal static readonly string Fade = nameof(Fade);
            internal static readonly string FadeEnabled = bva.epy.alG();
            internal static readonly string FadeIntensity = bva.epy.alk();
            internal static readonly string FadeIntensityHelp = nameof(FadeIntensityHelp);
            internal static readonly string FirstFaceCellsSuffix = nameof(FirstFaceCellsSuffix);
            internal static readonly string Gap = nameof(Gap);
            internal static readonly string GapHelp = nameof(GapHelp);
            internal static readonly string GenerateHelp = nameof(GenerateHelp);
            internal static readonly string GenerateLabel = nameof(GenerateLabel);
            internal static readonly string GridOrigin = bva.epy.alB();
            internal static readonly string GridRotation = bva.epy.alb();
            internal static readonly string Hour = bva.epy.aKi();
            internal static readonly string HourHelp = nameof(HourHelp);
            internal static readonly string ImagePath = nameof(ImagePath);
            internal static readonly string Invert = nameof(Invert);
            internal static readonly string Irregularity = bva.epy.ald();
            internal static readonly string IrregularityHelp = nameof(IrregularityHelp);
            internal static readonly string KineticGeneratorUi = nameof(KineticGeneratorUi);
            internal static readonly string LivePreview = bva.epy.fS();
            internal static readonly string Material = bva.epy.aFH();
            internal static readonly string Module = nameof(Module);
            internal static readonly string Month = bva.epy.aKh();
            internal static readonly string OffsetX = bva.epy.alC();
            internal static readonly string OffsetY = bva.epy.alc();
            internal static readonly string OpenMotion = nameof(OpenMotion);
            internal static readonly string OpenMotionHelp = nameof(OpenMotionHelp);
            internal static readonly string Opening = bva.epy.aBr();
            internal static readonly string Openings = nameof(Openings);
            internal static readonly string OpeningsHelp = nameof(OpeningsHelp);
            internal static readonly string OriginCenter = bva.epy.nV();
            internal static readonly string OriginEnd = bva.epy.aLa();
            internal static readonly string OriginStart = bva.epy.qg();
            internal static readonly string Panel = nameof(Panel);
            internal static readonly string PanelType = bva.epy.alA();
            internal static readonly string Percent = nameof(Percent);
            internal static readonly string PocketPercent = bva.epy.alf();
            internal static readonly string PreferFamilies = bva.epy.alD();
            internal static readonly string Preview = nameof(Preview);
            internal static readonly string Priority = bva.epy.aKJ();
            internal static readonly string PriorityHelp = nameof(PriorityHelp);
            internal static readonly string Reach = nameof(Reach);
            internal static readonly string ReachHelp = nameof(ReachHelp);
            internal static readonly string Scale = bva.epy.tL();
            internal static readonly string SunHourHelp = nameof(SunHourHelp);
            internal static readonly string SurfaceGridSettings = nameof(SurfaceGridSettings);
            internal static readonly string Text = nameof(Text);
            internal static readonly string Tile = nameof(Tile);
            internal static readonly string TileHelp = nameof(TileHelp);
            internal static readonly string UnitCm = nameof(UnitCm);
            internal static readonly string VariationSeed = bva.epy.alE();
            internal static readonly string VariationSeedHelp = nameof(VariationSeedHelp);
        }

        internal static class Fin
        {
            internal static readonly string ApplyOption = bva.epy.oQ();
            internal static readonly string BothOption = bva.epy.aLz();
            internal static readonly string Ellipsis = nameof(Ellipsis);
            internal static readonly string Image = nameof(Image);
            internal static readonly string Preview = nameof(Preview);
        }
    }
}
