// The Image to Blocks tool's and the material swatch's message resources (Tortabex.Strings, the
// name their callers use). Their text is not had here: nothing is decoded, no text stands in its
// place and there is no decoder. Each member returns its own name as an opaque token; a format
// member returns its name joined with its arguments.
namespace Tortabex
{
    internal static class Strings
    {
        internal static string MaterialBrush => nameof(MaterialBrush);
        internal static string MaterialMeasured => nameof(MaterialMeasured);
        internal static string MaterialPrefix => nameof(MaterialPrefix);

        internal static class modImageToBlocks
        {
            internal static string ErrorImportImage_a_d7 => nameof(ErrorImportImage_a_d7);
            internal static string FailedLoadSelectedImage_23c => nameof(FailedLoadSelectedImage_23c);
            internal static string FailedProcessImageFormat_d7d => nameof(FailedProcessImageFormat_d7d);
            internal static string Filter118_f14 => nameof(Filter118_f14);
            internal static string FilterAllFiles_c34 => nameof(FilterAllFiles_c34);
            internal static string FilterStar_d19 => nameof(FilterStar_d19);
            internal static string NoActiveModelDoc_8c8 => nameof(NoActiveModelDoc_8c8);
            internal static string No_geometry_generated_43f => nameof(No_geometry_generated_43f);
            internal static string PreviewFailed_1be => nameof(PreviewFailed_1be);
            internal static string RevitBusyGeneration_a69 => nameof(RevitBusyGeneration_a69);
            internal static string RevitBusyPreview_c92 => nameof(RevitBusyPreview_c92);
            internal static string RevitBusyTryAgain_693 => nameof(RevitBusyTryAgain_693);
            internal static string Title26_b2c => nameof(Title26_b2c);
            internal static string TitleIdeationMode_r2 => nameof(TitleIdeationMode_r2);
            internal static string Updating_52e => nameof(Updating_52e);
            internal static string _element_2a4 => nameof(_element_2a4);
            internal static string _elements_20d => nameof(_elements_20d);
            internal static string _showing_first_elements_ebe => nameof(_showing_first_elements_ebe);
            internal static string _0_d0_1_2_7e0(params object[] args) => string.Join(" ", nameof(_0_d0_1_2_7e0), string.Join(" ", args));
            internal static string _0_d0_1_2d0_full_d_0_d0_1_e54(params object[] args) => string.Join(" ", nameof(_0_d0_1_2d0_full_d_0_d0_1_e54), string.Join(" ", args));
        }
    }
}
