// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Visual;

/// <summary>A named property of a rendering asset; it may have connected assets.</summary>
public class AssetProperty : APIObject
{
    private readonly List<AssetProperty> _connected = new List<AssetProperty>();

    public AssetProperty(string name) { Name = name; }

    public string Name { get; }
    public int NumberOfConnectedProperties => _connected.Count;
    public AssetProperty GetConnectedProperty(int index) => _connected[index];
    public Asset GetSingleConnectedAsset() => _connected.Count == 1 ? _connected[0] as Asset : null;
    public void RemoveConnectedAsset() => _connected.Clear();
    public void AddConnectedAsset(Asset asset) => _connected.Add(asset);
}
