// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB.Visual;

/// <summary>A number property.</summary>
public class AssetPropertyDouble : AssetProperty
{
    public AssetPropertyDouble(string name, double value) : base(name) { Value = value; }

    public double Value { get; set; }
}

/// <summary>A length property (feet).</summary>
public class AssetPropertyDistance : AssetProperty
{
    public AssetPropertyDistance(string name, double value) : base(name) { Value = value; }

    public double Value { get; set; }
}

/// <summary>A whole-number property.</summary>
public class AssetPropertyInteger : AssetProperty
{
    public AssetPropertyInteger(string name, int value) : base(name) { Value = value; }

    public int Value { get; set; }
}

/// <summary>A text property (for example a bitmap path).</summary>
public class AssetPropertyString : AssetProperty
{
    public AssetPropertyString(string name, string value) : base(name) { Value = value; }

    public string Value { get; set; }
}

/// <summary>A four-number property, used for colours (red, green, blue, alpha in 0..1).</summary>
public class AssetPropertyDoubleArray4d : AssetProperty
{
    public AssetPropertyDoubleArray4d(string name) : base(name) { }

    public double[] Value { get; private set; } = new double[4];

    public void SetValueAsColor(Color color) => Value = new[] { color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, 1.0 };

    public Color GetValueAsColor() => new Color((byte)(Value[0] * 255), (byte)(Value[1] * 255), (byte)(Value[2] * 255));
}
