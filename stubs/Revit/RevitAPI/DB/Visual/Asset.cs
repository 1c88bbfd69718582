// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual;

/// <summary>A rendering asset: a named set of properties.</summary>
public class Asset : AssetProperty
{
    private readonly List<AssetProperty> _properties = new List<AssetProperty>();

    public Asset(string name, AssetType assetType) : base(name) { AssetType = assetType; }

    public AssetType AssetType { get; }
    public int Size => _properties.Count;

    public AssetProperty this[int index] => _properties[index];
    public AssetProperty FindByName(string name) => _properties.FirstOrDefault(p => p.Name == name);
    public void AddProperty(AssetProperty property) => _properties.Add(property);
}
