namespace DalvaLia.Core
{
    // Credit weights.
    public static class PixyCosts
    {
        public const int Publish = 5;
        public const int GlbExport = 0;

        // Readable cost for a number of pixels
        public static string Describe(int pixels)
            => pixels == 0 ? DalvaLia.UI.CloudMessages.FreeExportCost : (pixels + (pixels == 1 ? " pixel" : " pixels"));
    }
}
