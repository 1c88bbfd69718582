// The add-in's shared string table (PixyStrings), built only so that its callers compile.
// The original text of these strings is not had here: nothing is decoded, no text stands in
// their place and there is no decoder. Each member returns its own name as an opaque token
// (as bva.epy does), so keys and comparisons against stored data never match.
namespace Tortabex
{
    internal static class PixyStrings
    {
        internal static string Add => nameof(Add);
        internal static string AlertOk => nameof(AlertOk);
        internal static string BimFaceKey => nameof(BimFaceKey);
        internal static string BimRoleMember => nameof(BimRoleMember);
        internal static string BimRoleNode => nameof(BimRoleNode);
        internal static string BimRolePanel => nameof(BimRolePanel);
        internal static string Circular => nameof(Circular);
        internal static string CrossBrace => nameof(CrossBrace);
        internal static string Diamond => nameof(Diamond);
        internal static string ExploreCaption => nameof(ExploreCaption);
        internal static string FacadePanelPrefix => nameof(FacadePanelPrefix);
        internal static string GU() => nameof(GU);
        internal static string Geodesic => nameof(Geodesic);
        internal static string HC() => nameof(HC);
        internal static string Herringbone => nameof(Herringbone);
        internal static string HexTiling => nameof(HexTiling);
        internal static string IslamicStar => nameof(IslamicStar);
        internal static string LamellaDome => nameof(LamellaDome);
        internal static string NoMaterial => nameof(NoMaterial);
        internal static string Ot() => nameof(Ot);
        internal static string PatternHex => nameof(PatternHex);
        internal static string Quad => nameof(Quad);
        internal static string RQ() => nameof(RQ);
        internal static string RadialFan => nameof(RadialFan);
        internal static string Rectangular => nameof(Rectangular);
        internal static string RibbedDome => nameof(RibbedDome);
        internal static string SchwedlerDome => nameof(SchwedlerDome);
        internal static string SpaceFrame => nameof(SpaceFrame);
        internal static string SpaceFrameCylPrefix => nameof(SpaceFrameCylPrefix);
        internal static string SpaceFrameMmSuffix => nameof(SpaceFrameMmSuffix);
        internal static string SpaceFrameNodeCylPrefix => nameof(SpaceFrameNodeCylPrefix);
        internal static string SpaceFrameNodeCylTag => nameof(SpaceFrameNodeCylTag);
        internal static string SpaceFrameNodeSphPrefix => nameof(SpaceFrameNodeSphPrefix);
        internal static string SpaceFrameNodeSphereTag => nameof(SpaceFrameNodeSphereTag);
        internal static string SpaceFrameRectPrefix => nameof(SpaceFrameRectPrefix);
        internal static string ThreeWay => nameof(ThreeWay);
        internal static string Title => nameof(Title);
        internal static string TrialCountCompact => nameof(TrialCountCompact);
        internal static string TrialCountFull => nameof(TrialCountFull);
        internal static string TrialNoCharactersRemaining => nameof(TrialNoCharactersRemaining);
        internal static string TrialRemainingCharacters => nameof(TrialRemainingCharacters);
        internal static string TrialTokenPoolExhaustedTooltip => nameof(TrialTokenPoolExhaustedTooltip);
        internal static string TrialTooltipFormat => nameof(TrialTooltipFormat);
        internal static string Triangular => nameof(Triangular);
        internal static string Tw() => nameof(Tw);
        internal static string VariantsEmpty => nameof(VariantsEmpty);
        internal static string Voronoi => nameof(Voronoi);
        internal static string aBQ() => nameof(aBQ);
        internal static string aED() => nameof(aED);
        internal static string aEE() => nameof(aEE);
        internal static string aEF() => nameof(aEF);
        internal static string aEG() => nameof(aEG);
        internal static string aEH() => nameof(aEH);
        internal static string aEI() => nameof(aEI);
        internal static string aEJ() => nameof(aEJ);
        internal static string aEK() => nameof(aEK);
        internal static string aEL() => nameof(aEL);
        internal static string aEM() => nameof(aEM);
        internal static string aEN() => nameof(aEN);
        internal static string aEc() => nameof(aEc);
        internal static string aEd() => nameof(aEd);
        internal static string aEe() => nameof(aEe);
        internal static string aEf() => nameof(aEf);
        internal static string aEg() => nameof(aEg);
        internal static string aEh() => nameof(aEh);
        internal static string aEi() => nameof(aEi);
        internal static string aEj() => nameof(aEj);
        internal static string aEk() => nameof(aEk);
        internal static string aEl() => nameof(aEl);
        internal static string aEm() => nameof(aEm);
        internal static string adI() => nameof(adI);
        internal static string adi() => nameof(adi);
        internal static string hX() => nameof(hX);
        internal static string iT() => nameof(iT);
        internal static string jF() => nameof(jF);
        internal static string nc() => nameof(nc);
    }
}
