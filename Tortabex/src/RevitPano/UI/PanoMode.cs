namespace RevitPano.UI
{
    /// <summary>What the panel renders, by position in the mode switch: a building exterior, an
    /// interior room or the site seen from above.</summary>
    public enum PanoMode
    {
        Exterior,
        Interior,
        Site,
    }
}
