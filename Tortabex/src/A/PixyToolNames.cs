// The licence client's tool-name table (names, aliases, key prefixes, bundle codes), built from
// its callers. Its text is hidden and not had here: nothing is decoded and no text stands in its
// place. Each entry is its own name as an opaque token, so it matches no stored or server value
// and the checks that need it fail closed; the two entries the code states elsewhere point there.
namespace A
{
    internal static class PixyToolNames
    {
        internal const string AddDoubleDim = nameof(AddDoubleDim);
        internal const string AddTagDim = nameof(AddTagDim);
        internal const string AllToolsBundleCode = nameof(AllToolsBundleCode);
        internal const string AllToolsBundleLegacyCode = nameof(AllToolsBundleLegacyCode);
        internal const string AllToolsBundleType = nameof(AllToolsBundleType);
        internal const string DimDouble = nameof(DimDouble);
        internal const string DimDoubleAlign = nameof(DimDoubleAlign);
        internal const string DimDoubleDimAlias = nameof(DimDoubleDimAlias);
        internal const string DimDoubleNoText = nameof(DimDoubleNoText);
        internal const string DimDoubleWithText = nameof(DimDoubleWithText);
        internal const string DimDoubleWithoutText = nameof(DimDoubleWithoutText);
        internal const string DimLeader = nameof(DimLeader);
        internal const string DimTag = nameof(DimTag);
        internal const string DimTagAlias = nameof(DimTagAlias);
        internal const string DimTagKeyPrefix = nameof(DimTagKeyPrefix);
        internal const string DimTagKeyPrefix2 = nameof(DimTagKeyPrefix2);
        internal const string DimTagKeyword = nameof(DimTagKeyword);
        internal const string DoubleDim = nameof(DoubleDim);
        internal const string GenerateBundleCode = nameof(GenerateBundleCode);
        internal const string GenerateBundleLegacyCode = nameof(GenerateBundleLegacyCode);
        internal const string GenerateBundleType = nameof(GenerateBundleType);
        internal const string ModifyBundleCode = nameof(ModifyBundleCode);
        internal const string ModifyBundleLegacyCode = nameof(ModifyBundleLegacyCode);
        internal const string ModifyBundleLegacyType = nameof(ModifyBundleLegacyType);
        internal const string ModifyBundleType = nameof(ModifyBundleType);
        internal const string PanelRebar = nameof(PanelRebar);
        internal const string PanelRebarAlias = nameof(PanelRebarAlias);
        internal const string PanelRebarKeyPrefix = nameof(PanelRebarKeyPrefix);
        internal const string PanelRebarKeyPrefix2 = nameof(PanelRebarKeyPrefix2);
        internal const string PatternGenerator = A.PatternGeneratorToolName;
        internal const string PatternGenerator6 = nameof(PatternGenerator6);
        internal const string PatternGeneratorAlias = nameof(PatternGeneratorAlias);
        internal const string PatternGeneratorKeyMarker = nameof(PatternGeneratorKeyMarker);
        internal const string PatternGeneratorKeyPrefix = nameof(PatternGeneratorKeyPrefix);
        internal const string PatternGeneratorKeyPrefix2 = nameof(PatternGeneratorKeyPrefix2);
        internal const string PatternGeneratorKeyPrefix3 = nameof(PatternGeneratorKeyPrefix3);
        internal const string PatternRebar = nameof(PatternRebar);
        internal const string PatternRebarAlias = nameof(PatternRebarAlias);
        internal const string PatternRebarKeyPrefix = nameof(PatternRebarKeyPrefix);
        internal const string PatternRebarKeyPrefix2 = nameof(PatternRebarKeyPrefix2);
        internal const string PatternRemove = nameof(PatternRemove);
        internal const string RebarTagText = nameof(RebarTagText);
        internal const string RebarTagText5 = nameof(RebarTagText5);
        internal const string RebarTagTextAlias = nameof(RebarTagTextAlias);
        internal const string RebarTagTextKeyword = nameof(RebarTagTextKeyword);
        internal const string RemoveCurvedPetternRebar = nameof(RemoveCurvedPetternRebar);
        internal const string RemoveDoubleDim = nameof(RemoveDoubleDim);
        internal const string RemoveDoubleDimAlias = nameof(RemoveDoubleDimAlias);
        internal const string TagDim = nameof(TagDim);
        internal const string TransferView = nameof(TransferView);
        internal const string TransferView6 = nameof(TransferView6);
        internal const string TransferViewAlias = nameof(TransferViewAlias);
        internal const string TransferViewKeyword = nameof(TransferViewKeyword);
        internal const string TrialPlanType = Tortabex.PixyEnv.cOI;
        internal const string UiDoubleDim = nameof(UiDoubleDim);
    }
}
