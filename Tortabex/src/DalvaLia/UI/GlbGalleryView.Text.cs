namespace DalvaLia.UI
{
    /// <summary>
    /// The gallery's letter-by-letter labels: the characters are the text, in the order given.
    /// </summary>
    internal static class Loc
    {
        internal static string Lbl(params char[] letters) => new string(letters);
    }

    // The gallery's hidden string table, built only so that its callers compile. The original
    // text is not had here: nothing is decoded and no text stands in its place. Each member is
    // its own name as an opaque token.
    internal static class R
    {
        internal const string EnumGlb = nameof(EnumGlb);
        internal const string EnumRender = nameof(EnumRender);
        internal const string EnumPanorama = nameof(EnumPanorama);
        internal const string CaptureFolder = nameof(CaptureFolder);
        internal const string HintOpen = nameof(HintOpen);
        internal const string HintImport = nameof(HintImport);
        internal const string Free = nameof(Free);
        internal const string ComboSeparator = nameof(ComboSeparator);
    }
}
