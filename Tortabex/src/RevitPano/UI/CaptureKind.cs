namespace RevitPano.UI
{
    /// <summary>What a capture produces: a 360 panorama or a flat snapshot of the view.</summary>
    public enum CaptureKind
    {
        Pano,
        Snapshot,
    }
}
