namespace RevitPano
{
    /// <summary>The panoramas captured in this Revit session.</summary>
    public static class PanoCapturer
    {
        public static CaptureLog Explorer { get; } = new CaptureLog();

        public sealed class CaptureLog
        {
            /// <summary>The file the last 360 capture wrote; null before the first one.</summary>
            public string LatestPano { get; set; }
        }
    }
}
