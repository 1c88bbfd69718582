// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB.Visual;

/// <summary>Edits an appearance asset element's asset in place; Commit keeps the edits.</summary>
public class AppearanceAssetEditScope : IDisposable
{
    private readonly Document _document;
    private AppearanceAssetElement _element;
    private Asset _editable;

    public AppearanceAssetEditScope(Document document) { _document = document; }

    public bool IsActive => _element != null;

    public Asset Start(ElementId assetElementId)
    {
        _element = _document.GetElement(assetElementId) as AppearanceAssetElement
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not an appearance asset element.");
        _editable = _element.GetRenderingAsset();
        return _editable;
    }

    public void Commit(bool updateRenderingAsset)
    {
        if (_element == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The scope has not been started.");
        _element.SetRenderingAsset(_editable);
        _element = null;
    }

    public void Cancel() => _element = null;

    public void Dispose() => _element = null;
}
