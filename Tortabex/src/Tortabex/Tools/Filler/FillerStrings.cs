namespace Tortabex.Tools.Filler
{
    // The Filler's localizer tables: their text is not in the repo, so each entry is its own name.
    internal static class UiText
    {
        internal static string Animate_FillerTip => nameof(Animate_FillerTip);
        internal static string Filler_AllowOverlapField => nameof(Filler_AllowOverlapField);
        internal static string Filler_AllowOverlapLabel => nameof(Filler_AllowOverlapLabel);
        internal static string Filler_AllowOverlapTooltip => nameof(Filler_AllowOverlapTooltip);
        internal static string Filler_BoundaryEmpty => nameof(Filler_BoundaryEmpty);
        internal static string Filler_BoundarySelected => nameof(Filler_BoundarySelected);
        internal static string Filler_ConvertField => nameof(Filler_ConvertField);
        internal static string Filler_ConvertLabel => nameof(Filler_ConvertLabel);
        internal static string Filler_ConvertTooltip => nameof(Filler_ConvertTooltip);
        internal static string Filler_CopiesPlural => nameof(Filler_CopiesPlural);
        internal static string Filler_CopySingular => nameof(Filler_CopySingular);
        internal static string Filler_DiagramTitle => nameof(Filler_DiagramTitle);
        internal static string Filler_ElementEmpty => nameof(Filler_ElementEmpty);
        internal static string Filler_ElementSelected => nameof(Filler_ElementSelected);
        internal static string Filler_JitterField => nameof(Filler_JitterField);
        internal static string Filler_JitterLabel => nameof(Filler_JitterLabel);
        internal static string Filler_LayoutSection => nameof(Filler_LayoutSection);
        internal static string Filler_LimitsSection => nameof(Filler_LimitsSection);
        internal static string Filler_LivePreviewHelp => nameof(Filler_LivePreviewHelp);
        internal static string Filler_MarginField => nameof(Filler_MarginField);
        internal static string Filler_MarginLabel => nameof(Filler_MarginLabel);
        internal static string Filler_MinDistanceField => nameof(Filler_MinDistanceField);
        internal static string Filler_MinDistanceLabel => nameof(Filler_MinDistanceLabel);
        internal static string Filler_NoBoundary => nameof(Filler_NoBoundary);
        internal static string Filler_NoElement => nameof(Filler_NoElement);
        internal static string Filler_NoPreview => nameof(Filler_NoPreview);
        internal static string Filler_PatternField => nameof(Filler_PatternField);
        internal static string Filler_PatternGrid => nameof(Filler_PatternGrid);
        internal static string Filler_PatternHex => nameof(Filler_PatternHex);
        internal static string Filler_PatternScatter => nameof(Filler_PatternScatter);
        internal static string Filler_PickBoundaryBtn => nameof(Filler_PickBoundaryBtn);
        internal static string Filler_PickElementBtn => nameof(Filler_PickElementBtn);
        internal static string Filler_PrecisaElemento => nameof(Filler_PrecisaElemento);
        internal static string Filler_PrecisaGravar => nameof(Filler_PrecisaGravar);
        internal static string Filler_RandomRotationField => nameof(Filler_RandomRotationField);
        internal static string Filler_RandomRotationLabel => nameof(Filler_RandomRotationLabel);
        internal static string Filler_RandomScaleField => nameof(Filler_RandomScaleField);
        internal static string Filler_RandomScaleLabel => nameof(Filler_RandomScaleLabel);
        internal static string Filler_RandomScaleTooltip => nameof(Filler_RandomScaleTooltip);
        internal static string Filler_RandomizeField => nameof(Filler_RandomizeField);
        internal static string Filler_RandomizeSection => nameof(Filler_RandomizeSection);
        internal static string Filler_RotMaxDegField => nameof(Filler_RotMaxDegField);
        internal static string Filler_RotMaxLabel => nameof(Filler_RotMaxLabel);
        internal static string Filler_RotMinDegField => nameof(Filler_RotMinDegField);
        internal static string Filler_RotMinLabel => nameof(Filler_RotMinLabel);
        internal static string Filler_ScaleMaxField => nameof(Filler_ScaleMaxField);
        internal static string Filler_ScaleMaxLabel => nameof(Filler_ScaleMaxLabel);
        internal static string Filler_ScaleMinField => nameof(Filler_ScaleMinField);
        internal static string Filler_ScaleMinLabel => nameof(Filler_ScaleMinLabel);
        internal static string Filler_ScatterCountLabel => nameof(Filler_ScatterCountLabel);
        internal static string Filler_ScatterField => nameof(Filler_ScatterField);
        internal static string Filler_SeedField => nameof(Filler_SeedField);
        internal static string Filler_SeedLabel => nameof(Filler_SeedLabel);
        internal static string Filler_SeedTooltip => nameof(Filler_SeedTooltip);
        internal static string Filler_SpacingField => nameof(Filler_SpacingField);
        internal static string Filler_SpacingLabel => nameof(Filler_SpacingLabel);
        internal static string Filler_Title => nameof(Filler_Title);
        internal static string Filler_VaryField => nameof(Filler_VaryField);
        internal static string Filler_VaryTooltip => nameof(Filler_VaryTooltip);
        internal static string Filler_WindowTitle => nameof(Filler_WindowTitle);
        internal static string LivePreview_Field => nameof(LivePreview_Field);
        internal static string Nivel_ApplyBtn => nameof(Nivel_ApplyBtn);
        internal static string S_CopyOrder => nameof(S_CopyOrder);
        internal static string S_F_None => nameof(S_F_None);
        internal static string S_OpenSeparator => nameof(S_OpenSeparator);
        internal static string S_VisibleSeg => nameof(S_VisibleSeg);
        internal static string TabFiller_Fill => nameof(TabFiller_Fill);
        internal static string TabFiller_FillTip => nameof(TabFiller_FillTip);
        internal static string TabFiller_Random => nameof(TabFiller_Random);
        internal static string TabFiller_RandomTip => nameof(TabFiller_RandomTip);
        internal static string Variants_PickFirst => nameof(Variants_PickFirst);
        internal static string Variants_Title => nameof(Variants_Title);
    }

    internal static class AppText
    {
        internal static string S_Deg => nameof(S_Deg);
        internal static string S_Empty => nameof(S_Empty);
        internal static string S_FilSeedDefault => nameof(S_FilSeedDefault);
        internal static string S_GuardSepChar => nameof(S_GuardSepChar);
        internal static string S_MultSuffix => nameof(S_MultSuffix);
        internal static string S_Spacing100 => nameof(S_Spacing100);
        internal static string S_Spacing50 => nameof(S_Spacing50);
        internal static string S_Zero => nameof(S_Zero);
    }

    /// <summary>The Filler's tab icons, drawn from the shared option glyphs.</summary>
    internal static class PetIconPath
    {
        internal const string Fill = PixyIcons.Shape;
        internal const string Shuffle = PixyIcons.Random;
    }
}
