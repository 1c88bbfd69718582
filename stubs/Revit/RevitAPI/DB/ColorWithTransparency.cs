// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>An RGB colour with a transparency (0 opaque .. 255 clear).</summary>
public class ColorWithTransparency : APIObject
{
    private uint _red, _green, _blue, _transparency;

    public ColorWithTransparency() { }

    public ColorWithTransparency(uint red, uint green, uint blue, uint transparency)
    {
        _red = red;
        _green = green;
        _blue = blue;
        _transparency = transparency;
    }

    public uint GetRed() => _red;
    public uint GetGreen() => _green;
    public uint GetBlue() => _blue;
    public uint GetTransparency() => _transparency;
}
