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
    public void SetRed(uint red) => _red = red;
    public void SetGreen(uint green) => _green = green;
    public void SetBlue(uint blue) => _blue = blue;
    public void SetTransparency(uint transparency) => _transparency = transparency;
    public Color GetColor() => new Color((byte)_red, (byte)_green, (byte)_blue);
}
