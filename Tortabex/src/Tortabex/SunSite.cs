namespace Tortabex
{
    /// <summary>The site a sun study is computed for.</summary>
    public sealed class SunSite
    {
        public double LatitudeDeg;
        public double LongitudeDeg;
        public double TimeZoneHours;
        public double ModelAzimuthOffset;
        public string Source = "Project location";
    }
}
