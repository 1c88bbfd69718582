namespace DalvaLia;

/// <summary>User-facing texts of the generation pipeline (Msg…) and of its windows (S).</summary>
public static class Strings
{
    public const string Gen = "Generated";
    public const string HiVersionFormat = "Not a Hi3D model id (provider:ratio:quality): ";
    public const string MsgPreparing = "preparing...";
    public const string MsgUsingExistingGlb = "using the existing GLB";
    public const string MsgDecodingModel = "reading the model...";
    public const string MsgDownloading = "downloading the model...";
    public const string MsgUploadingImage = "uploading the image...";
    public const string MsgUploadingImageOfCountFormat = "uploading image {0} of {1}...";
    public const string MsgNoUsableImages = "No usable images for this job.";
    public const string MsgNoGlbInResultFormat = "The service returned no GLB. Reply: ";
    public const string MsgSingleViewModelOverride = "this model takes one view; only the first image is used";
    public const string MsgEveryPartFilteredOut = "Every part of the model was filtered out.";
    public const string MsgCancelled = "Cancelled.";
    public const string MsgProcessingPixelsDepleted = "Out of pixels.";

    public static class S
    {
        public const string ProgressTitle = "Tortabex — working";
        public const string CancelRequested = "Cancelling...";
        public const string ResultTitle = "Published";
        public const string ResultFor = "Published '";
        public const string SizeLabel = "Size: ";
        public const string CopiedOk = "Copied";
        public const string CopyFailed = "Copy failed";
        public const string BrowserOpenFailed = "The browser could not be opened: ";
        public const string SaveQrTitle = "Save QR code";
        public const string SaveQrFilter = "PNG image (*.png)|*.png";
        public const string SavedOk = "Saved";
        public const string QrSaveFailed = "The QR code could not be saved: ";

        public static string WorkingFormat(int current, int total) => $"Working on {current} of {total}";

        public static string SizeReducedTemplate(string original, double factor) => $" (from {original}, {factor:0.#}x smaller)";
    }
}
