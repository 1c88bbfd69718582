namespace Tortabex.Tools.FaceExtrude
{
    // The Face Editor's localizer tables: their text is not in the repo, so each entry is its own name.
    internal static class Strings
    {
        internal static string Common_AdoptDefaultMaterial => nameof(Common_AdoptDefaultMaterial);
        internal static string Common_LivePreview => nameof(Common_LivePreview);
        internal static string Common_Material => nameof(Common_Material);
        internal static string Common_PickSomething => nameof(Common_PickSomething);
        internal static string Common_Working => nameof(Common_Working);
        internal static string FaceExtrude_Apply_Split => nameof(FaceExtrude_Apply_Split);
        internal static string FaceExtrude_Cap_Bevel => nameof(FaceExtrude_Cap_Bevel);
        internal static string FaceExtrude_Cap_Flat => nameof(FaceExtrude_Cap_Flat);
        internal static string FaceExtrude_Cap_Point => nameof(FaceExtrude_Cap_Point);
        internal static string FaceExtrude_Card_Detail => nameof(FaceExtrude_Card_Detail);
        internal static string FaceExtrude_Card_Extrude => nameof(FaceExtrude_Card_Extrude);
        internal static string FaceExtrude_Card_Outline => nameof(FaceExtrude_Card_Outline);
        internal static string FaceExtrude_Card_Segments => nameof(FaceExtrude_Card_Segments);
        internal static string FaceExtrude_Character => nameof(FaceExtrude_Character);
        internal static string FaceExtrude_ColorMode => nameof(FaceExtrude_ColorMode);
        internal static string FaceExtrude_Generate => nameof(FaceExtrude_Generate);
        internal static string FaceExtrude_MaterialTooltip => nameof(FaceExtrude_MaterialTooltip);
        internal static string FaceExtrude_Origin_Bottom => nameof(FaceExtrude_Origin_Bottom);
        internal static string FaceExtrude_Origin_BottomLeft => nameof(FaceExtrude_Origin_BottomLeft);
        internal static string FaceExtrude_Origin_BottomRight => nameof(FaceExtrude_Origin_BottomRight);
        internal static string FaceExtrude_Origin_Center => nameof(FaceExtrude_Origin_Center);
        internal static string FaceExtrude_Origin_Left => nameof(FaceExtrude_Origin_Left);
        internal static string FaceExtrude_Origin_Right => nameof(FaceExtrude_Origin_Right);
        internal static string FaceExtrude_Origin_Top => nameof(FaceExtrude_Origin_Top);
        internal static string FaceExtrude_Origin_TopLeft => nameof(FaceExtrude_Origin_TopLeft);
        internal static string FaceExtrude_Origin_TopRight => nameof(FaceExtrude_Origin_TopRight);
        internal static string FaceExtrude_Pattern_Diamonds => nameof(FaceExtrude_Pattern_Diamonds);
        internal static string FaceExtrude_Pattern_Hexagons => nameof(FaceExtrude_Pattern_Hexagons);
        internal static string FaceExtrude_Pattern_Squares => nameof(FaceExtrude_Pattern_Squares);
        internal static string FaceExtrude_Pattern_Triangles => nameof(FaceExtrude_Pattern_Triangles);
        internal static string FaceExtrude_Preview_Tooltip => nameof(FaceExtrude_Preview_Tooltip);
        internal static string FaceExtrude_Settings_Bevel => nameof(FaceExtrude_Settings_Bevel);
        internal static string FaceExtrude_Settings_Cap => nameof(FaceExtrude_Settings_Cap);
        internal static string FaceExtrude_Settings_Chamfer => nameof(FaceExtrude_Settings_Chamfer);
        internal static string FaceExtrude_Settings_Chamfer_Height => nameof(FaceExtrude_Settings_Chamfer_Height);
        internal static string FaceExtrude_Settings_Chamfer_Width => nameof(FaceExtrude_Settings_Chamfer_Width);
        internal static string FaceExtrude_Settings_Depth => nameof(FaceExtrude_Settings_Depth);
        internal static string FaceExtrude_Settings_Extrude => nameof(FaceExtrude_Settings_Extrude);
        internal static string FaceExtrude_Settings_FlipDirection => nameof(FaceExtrude_Settings_FlipDirection);
        internal static string FaceExtrude_Settings_Gap => nameof(FaceExtrude_Settings_Gap);
        internal static string FaceExtrude_Settings_Horizontal => nameof(FaceExtrude_Settings_Horizontal);
        internal static string FaceExtrude_Settings_Inset => nameof(FaceExtrude_Settings_Inset);
        internal static string FaceExtrude_Settings_InsetDistance => nameof(FaceExtrude_Settings_InsetDistance);
        internal static string FaceExtrude_Settings_MergeBlocks => nameof(FaceExtrude_Settings_MergeBlocks);
        internal static string FaceExtrude_Settings_Outline => nameof(FaceExtrude_Settings_Outline);
        internal static string FaceExtrude_Settings_OutlineSize => nameof(FaceExtrude_Settings_OutlineSize);
        internal static string FaceExtrude_Settings_PartialSegments => nameof(FaceExtrude_Settings_PartialSegments);
        internal static string FaceExtrude_Settings_Pattern => nameof(FaceExtrude_Settings_Pattern);
        internal static string FaceExtrude_Settings_Rotate => nameof(FaceExtrude_Settings_Rotate);
        internal static string FaceExtrude_Settings_RotateAngle => nameof(FaceExtrude_Settings_RotateAngle);
        internal static string FaceExtrude_Settings_Smooth => nameof(FaceExtrude_Settings_Smooth);
        internal static string FaceExtrude_Settings_ThinOut => nameof(FaceExtrude_Settings_ThinOut);
        internal static string FaceExtrude_Settings_ThinOutAmount => nameof(FaceExtrude_Settings_ThinOutAmount);
        internal static string FaceExtrude_Settings_Tilt => nameof(FaceExtrude_Settings_Tilt);
        internal static string FaceExtrude_Settings_TiltAngle => nameof(FaceExtrude_Settings_TiltAngle);
        internal static string FaceExtrude_Settings_Variation => nameof(FaceExtrude_Settings_Variation);
        internal static string FaceExtrude_Settings_VariationMode => nameof(FaceExtrude_Settings_VariationMode);
        internal static string FaceExtrude_Settings_VariationOrigin => nameof(FaceExtrude_Settings_VariationOrigin);
        internal static string FaceExtrude_Settings_VariationScale => nameof(FaceExtrude_Settings_VariationScale);
        internal static string FaceExtrude_Settings_VariationSeed => nameof(FaceExtrude_Settings_VariationSeed);
        internal static string FaceExtrude_Settings_VariationShape => nameof(FaceExtrude_Settings_VariationShape);
        internal static string FaceExtrude_Settings_VaryDepth => nameof(FaceExtrude_Settings_VaryDepth);
        internal static string FaceExtrude_Settings_VaryRotation => nameof(FaceExtrude_Settings_VaryRotation);
        internal static string FaceExtrude_Settings_VarySize => nameof(FaceExtrude_Settings_VarySize);
        internal static string FaceExtrude_Settings_VaryTilt => nameof(FaceExtrude_Settings_VaryTilt);
        internal static string FaceExtrude_Settings_Vertical => nameof(FaceExtrude_Settings_Vertical);
        internal static string FaceExtrude_Status_FacePlural => nameof(FaceExtrude_Status_FacePlural);
        internal static string FaceExtrude_Status_FaceSingular => nameof(FaceExtrude_Status_FaceSingular);
        internal static string FaceExtrude_Status_NoCap => nameof(FaceExtrude_Status_NoCap);
        internal static string FaceExtrude_Tab_Detail => nameof(FaceExtrude_Tab_Detail);
        internal static string FaceExtrude_Tab_Detail_Tooltip => nameof(FaceExtrude_Tab_Detail_Tooltip);
        internal static string FaceExtrude_Tab_Extrude => nameof(FaceExtrude_Tab_Extrude);
        internal static string FaceExtrude_Tab_Extrude_Tooltip => nameof(FaceExtrude_Tab_Extrude_Tooltip);
        internal static string FaceExtrude_Tab_Outline => nameof(FaceExtrude_Tab_Outline);
        internal static string FaceExtrude_Tab_Outline_Tooltip => nameof(FaceExtrude_Tab_Outline_Tooltip);
        internal static string FaceExtrude_Tab_Variation_Tooltip => nameof(FaceExtrude_Tab_Variation_Tooltip);
        internal static string FaceExtrude_Variation_Gradient => nameof(FaceExtrude_Variation_Gradient);
        internal static string FaceExtrude_Variation_None => nameof(FaceExtrude_Variation_None);
        internal static string FaceExtrude_Variation_Random => nameof(FaceExtrude_Variation_Random);
        internal static string FaceExtrude_Variation_WhatChanges => nameof(FaceExtrude_Variation_WhatChanges);
    }

    internal static class Lang
    {
        internal static string ANFaceColor => nameof(ANFaceColor);
        internal static string ANParts => nameof(ANParts);
        internal static string ANSegments => nameof(ANSegments);
        internal static string APPop => nameof(APPop);
        internal static string APPopDesc => nameof(APPopDesc);
        internal static string FEPickFirst => nameof(FEPickFirst);
        internal static string FaceEditor => nameof(FaceEditor);
        internal static string FaceExtrude => nameof(FaceExtrude);
        internal static string FaceUnit => nameof(FaceUnit);
    }
}
