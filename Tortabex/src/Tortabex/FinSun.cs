using Autodesk.Revit.DB;
using Tortabex.Animation;
using System.Runtime.Serialization;

namespace Tortabex;

/// <summary>
/// Sun-tracking settings for the fins: design date and hour, and how strongly view is preferred over tracking.
/// </summary>
public sealed class FinSunSettings
{
    public bool Enabled { get; set; }
    public int Month { get; set; } = 6;
    public int Day { get; set; } = 21;
    public double DesignHour { get; set; } = 15;
    public double ViewPriority { get; set; } = 0.25;

    /// <summary>
    /// Runtime-only site data; it is not serialized with the settings, so it must be resolved again
    /// after loading.
    /// </summary>
    [IgnoreDataMember] public SunSite Site { get; set; }

    /// <summary>
    /// Shallow copy: the clone shares the same Site instance with the original.
    /// </summary>
    public FinSunSettings Clone() => (FinSunSettings)MemberwiseClone();
}

/// <summary>
/// Site-local solar position from seasonal declination and the equation of time.
/// </summary>
internal static class FinSun
{
    /// <summary>
    /// Resolve the project site and orientation. Falls back to a default site when the Site Location
    /// cannot be read, and aligns with the active view's sun settings when they are readable.
    /// </summary>
    public static SunSite ResolveSite(Document doc)
    {
        return ReadSite(doc, requireProject: false);
    }

    /// <summary>
    /// Save/fabrication orientation. Requires a valid Site Location and Project North rotation
    /// and throws instead of substituting a default site.
    /// </summary>
    internal static SunSite ProjectSite(Document doc)
    {
        return ReadSite(doc, requireProject: true);
    }

    private static SunSite ReadSite(Document doc, bool requireProject)
    {
        var s = new SunSite();
        double northAngle;
        try
        {
            var sl = doc.SiteLocation;
            // Revit stores latitude and longitude in radians; everything downstream works in
            // degrees.
            s.LatitudeDeg = sl.Latitude * 180.0 / Math.PI;
            s.LongitudeDeg = sl.Longitude * 180.0 / Math.PI;
            s.TimeZoneHours = sl.TimeZone;
            // Adding the three values lets one IsFinite check reject NaN or infinity in any of
            // them.
            if (!double.IsFinite(s.LatitudeDeg + s.LongitudeDeg + s.TimeZoneHours) ||
                Math.Abs(s.LatitudeDeg) > 90 || Math.Abs(s.LongitudeDeg) > 180 ||
                Math.Abs(s.TimeZoneHours) > 14)
            {
                throw new InvalidOperationException(
                    "Revit Site Location is missing or outside the valid ±14 h zone. Save/fabrication requires exact latitude, longitude, and time zone.");
            }
            s.Source = string.IsNullOrWhiteSpace(sl.PlaceName)
                ? $"{s.LatitudeDeg:F2}°, {s.LongitudeDeg:F2}°"
                : sl.PlaceName;
        }
        catch (Exception ex) when (requireProject)
        {
            throw new InvalidOperationException("Revit Site Location could not be read for the Excel and CSV fabrication packages.", ex);
        }
        catch
        {
            // Any failure while previewing, including an out-of-range zone, falls back to this
            // fixed site.
            s.LatitudeDeg = 25; s.LongitudeDeg = 55; s.TimeZoneHours = 4; s.Source = "default 25°, 55°";
        }

        northAngle = 0;
        // If the angle cannot be read while previewing, the model is treated as facing true north.
        try { northAngle = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle; }
        catch when (!requireProject) { }
        // Project North rotation is undone so that solar azimuths line up with model axes.
        s.ModelAzimuthOffset = -northAngle;
        if (requireProject && !double.IsFinite(northAngle))
            throw new InvalidOperationException("Revit project-north rotation is invalid. Save/fabrication requires exact Project North orientation.");
        // Fabrication output uses only Site Location and Project North, never the view's sun.
        if (requireProject) return s;

        // When the active view has sun settings with the sun above the horizon, the model azimuth
        // offset is taken from the difference between the view's sun and the computed solar azimuth.
        try
        {
            var sunSettings = doc.ActiveView?.SunAndShadowSettings;
            if (sunSettings != null && sunSettings.SunAndShadowType != SunAndShadowType.Lighting)
            {
                double frame = sunSettings.ActiveFrame;
                var viewTime = sunSettings.GetFrameTime(frame);
                double viewSolarAzimuth = sunSettings.GetFrameAzimuth(frame);
                double viewSolarAltitude = sunSettings.GetFrameAltitude(frame);
                // A sun near or below the horizon gives an unreliable azimuth, so the offset is
                // left unchanged.
                if (viewSolarAltitude > 0.05)
                {
                    // The view time is converted to site-local time only when it is marked as UTC.
                    var local = viewTime.Kind == DateTimeKind.Utc ? viewTime.AddHours(s.TimeZoneHours) : viewTime;
                    double projectSolarAzimuth = Position(s, local.DayOfYear, local.Hour + local.Minute / 60.0).azimuth;
                    double difference = Normalize(viewSolarAzimuth - projectSolarAzimuth);
                    // This replaces the Project North offset above, so the view's sun wins for
                    // previews.
                    s.ModelAzimuthOffset = difference;
                    s.Source += " · Revit project sun; Sun Path ignored";
                }
            }
        }
        catch { }
        return s;
    }

    /// <summary>Solar (altitude, azimuth) in radians; azimuth counter-clockwise from east (+X) toward north (+Y).</summary>
    public static (double altitude, double azimuth) Position(SunSite s, int dayOfYear, double localHour)
    {
        const double deg = Math.PI / 180;
        // Fractional year in radians; for example, day 172 at 15:00 gives g of roughly 2.94.
        double g = 2 * Math.PI * (dayOfYear - 1 + (localHour - 12) / 24) / 365;
        double eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g)
                        - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
        double decl = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g)
                      - 0.006758 * Math.Cos(2 * g) + 0.000907 * Math.Sin(2 * g)
                      - 0.002697 * Math.Cos(3 * g) + 0.00148 * Math.Sin(3 * g);
        // In minutes: 4 minutes per degree of longitude, minus the zone's meridian.
        double timeOffset = eqTime + 4 * s.LongitudeDeg - 60 * s.TimeZoneHours;
        // Example: at longitude 55°, zone 4 and eqTime 0, local 12:00 gives a hour angle of 1°.
        double hourAngle = (localHour * 60 + timeOffset) / 4 - 180;
        double lat = s.LatitudeDeg * deg, ha = hourAngle * deg;
        double sinAlt = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(ha);
        // Clamping keeps rounding error from pushing Acos past its domain; the result is the
        // zenith angle.
        double alt = Math.Acos(Math.Max(-1, Math.Min(1, sinAlt)));
        double azim = Math.Atan2(Math.Sin(ha), Math.Cos(ha) * Math.Sin(lat) - Math.Tan(decl) * Math.Cos(lat)) + Math.PI;
        // This converts zenith to altitude and compass azimuth (clockwise from north) to
        // counter-clockwise from east.
        return (Math.PI / 2 - alt, Math.PI / 2 - azim);
    }

    /// <summary>Unit vector from the building toward the sun in model space; null when below the horizon.</summary>
    public static Vec3? Direction(SunSite s, int dayOfYear, double localHour)
    {
        if (s == null) return null;
        var (alt, az) = Position(s, dayOfYear, localHour);
        if (alt <= 0) return null;
        // Rotates the site azimuth into model axes.
        double a = az + s.ModelAzimuthOffset;
        return new Vec3(Math.Cos(alt) * Math.Cos(a), Math.Cos(alt) * Math.Sin(a), Math.Sin(alt));
    }

    public static int DayOfYear(int month, int day)
    {
        month = Math.Max(1, Math.Min(12, month));
        // 2025 is a non-leap year, so a day of 29 February becomes 28 February.
        day = Math.Max(1, Math.Min(DateTime.DaysInMonth(2025, month), day));
        return new DateTime(2025, month, day).DayOfYear;
    }

    /// <summary>Local hours of sunrise and sunset for a day (civil approximation, zero horizon).</summary>
    public static (double sunrise, double sunset) Daylight(SunSite s, int dayOfYear)
    {
        double rise = 6, set = 18;
        bool wasUp = false, riseFound = false;
        // Samples every 3 minutes. The last transition wins, so several crossings in one day keep
        // the latest sunset.
        for (double h = 0; h <= 24; h += 0.05)
        {
            bool up = Position(s, dayOfYear, h).altitude > 0;
            if (up && !wasUp) { rise = h; riseFound = true; }
            if (!up && wasUp) set = h;
            wasUp = up;
        }
        // With no sunrise at all, as in polar night, a 6–18 window is returned.
        if (!riseFound) return (6, 18);
        // Keeps the window at least one hour long even when no sunset was found.
        return (rise, Math.Max(rise + 1, set));
    }

    /// <summary>
    /// Track angle (deg, [-90°,90°]) that rotates a fin so its normal faces the sun. The sun is projected onto
    /// the plane across the ±Height axis; left rotation is negative and right rotation is positive.
    /// No sun or a back-facing sun → fully closed (90°).
    /// </summary>
    /// <param name="viewPriority">0 = exact normal tracking, 1 = fully closed.</param>
    public static double TrackAngleDeg(Vec3 widthAxis, Vec3 normal, Vec3 heightAxis, Vec3? sun, double viewPriority)
    {
        if (sun == null) return 90;
        var heightUnit = heightAxis.Normalized(Vec3.UnitZ);
        var inPlane = sun.Value - heightUnit * sun.Value.Dot(heightUnit);
        // A sun grazing or behind the fin face closes the fin instead of tracking it.
        if (inPlane.Length < 1e-6 || inPlane.Dot(normal) <= 0.02) return 90;
        inPlane = inPlane.Normalized(normal);
        double lateral = widthAxis.Dot(inPlane);
        double vertical = heightUnit.Cross(widthAxis).Dot(inPlane);
        double raw = Math.Atan2(-lateral, vertical) * 180 / Math.PI; // signed angle of the sun from this normal
        // Present the nearest same-lid angle; the 90°/-90° branch is an interchangeable
        // representation, so the editable track cannot jump between two redundant states.
        if (raw < -90) raw += 180;
        if (raw > 90) raw -= 180;
        raw = Math.Round(raw);
        // After rounding, -90 and 90 are the same closed pose; 90 is the single form used.
        if (raw == -90) raw = 90;
        // Blend from the tracking angle toward the closed position on the same side by view priority.
        double priority = Math.Max(0, Math.Min(1, viewPriority));
        double closed = raw >= 0 ? 90 : -90;
        // Example: a raw angle of 30 with priority 0.25 gives 30 + 60 × 0.25 = 45.
        return raw + (closed - raw) * priority;
    }

    /// <summary>
    /// Wraps an angle into (-π, π].
    /// </summary>
    static double Normalize(double a)
    {
        while (a > Math.PI) a -= 2 * Math.PI;
        while (a < -Math.PI) a += 2 * Math.PI;
        return a;
    }

    /// <summary>
    /// Returns the first and last sampled hours above the horizon, every 3 minutes. Both are NaN
    /// when the sun never rises.
    /// </summary>
    internal static (double sunrise, double sunset) ProjectDaylight(SunSite site, int day)
    {
        double lo = double.NaN, hi = double.NaN;
        for (int k = 0; k <= 480; k++)
        {
            double h = k / 20.0;
            if (Position(site, day, h).altitude <= 0) continue;
            if (double.IsNaN(lo)) lo = h;
            hi = h;
        }
        return (lo, hi);
    }
}
