// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB;

/// <summary>An element holding a rendering asset.</summary>
public class AppearanceAssetElement : Element
{
    private Asset _asset;

    private AppearanceAssetElement(Document document, string name, Asset asset) : base(document)
    {
        Name = name;
        _asset = asset;
    }

    public static AppearanceAssetElement Create(Document document, string name, Asset asset) =>
        new AppearanceAssetElement(document, name, asset ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(asset)));

    public Asset GetRenderingAsset() => _asset;

    public void SetRenderingAsset(Asset asset) => _asset = asset;
}
