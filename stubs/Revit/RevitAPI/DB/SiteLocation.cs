// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>The project's place on earth; latitude and longitude in radians.</summary>
public class SiteLocation : Element
{
    public SiteLocation(Document document) : base(document) { }

    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double TimeZone { get; set; }
    public string PlaceName { get; set; } = string.Empty;
}
