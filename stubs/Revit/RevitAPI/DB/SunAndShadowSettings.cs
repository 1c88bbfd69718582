// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>A view's sun: its kind and, per frame, the time and the sun's azimuth and altitude (radians), held as set.</summary>
public class SunAndShadowSettings : Element
{
    public SunAndShadowSettings(Document document) : base(document) { }

    public SunAndShadowType SunAndShadowType { get; set; } = SunAndShadowType.StillImage;
    public double ActiveFrame { get; set; } = 1;
    public DateTime StartDateAndTime { get; set; } = new DateTime(2025, 6, 21, 12, 0, 0);
    public double Azimuth { get; set; }
    public double Altitude { get; set; }

    public DateTime GetFrameTime(double frame) => StartDateAndTime;
    public double GetFrameAzimuth(double frame) => Azimuth;
    public double GetFrameAltitude(double frame) => Altitude;
}
