// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>An RGB colour; the invalid colour holds no value.</summary>
public class Color : APIObject
{
    private readonly byte _red, _green, _blue;

    public Color(byte red, byte green, byte blue)
    {
        _red = red;
        _green = green;
        _blue = blue;
        IsValid = true;
    }

    private Color() { }

    public static Color InvalidColorValue => new Color();

    public bool IsValid { get; }

    public byte Red => IsValid ? _red : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The colour is not valid.");
    public byte Green => IsValid ? _green : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The colour is not valid.");
    public byte Blue => IsValid ? _blue : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The colour is not valid.");
}
