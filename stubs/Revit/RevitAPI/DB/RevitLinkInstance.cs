// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A linked model placed in this one.</summary>
public class RevitLinkInstance : Element
{
    private readonly Document _linked;
    private readonly Transform _transform;

    public RevitLinkInstance(Document document, Document linkedDocument, Transform transform) : base(document)
    {
        _linked = linkedDocument;
        _transform = transform ?? Transform.Identity;
        if (linkedDocument != null) linkedDocument.IsLinked = true;
    }

    public Document GetLinkDocument() => _linked;
    public Transform GetTotalTransform() => _transform;
    public Transform GetTransform() => _transform;
}
