// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>What a custom exporter calls while it walks a view.</summary>
public interface IExportContext
{
    bool Start();
    void Finish();
    bool IsCanceled();
    RenderNodeAction OnViewBegin(ViewNode node);
    void OnViewEnd(ElementId elementId);
    RenderNodeAction OnElementBegin(ElementId elementId);
    void OnElementEnd(ElementId elementId);
    RenderNodeAction OnInstanceBegin(InstanceNode node);
    void OnInstanceEnd(InstanceNode node);
    RenderNodeAction OnLinkBegin(LinkNode node);
    void OnLinkEnd(LinkNode node);
    RenderNodeAction OnFaceBegin(FaceNode node);
    void OnFaceEnd(FaceNode node);
    void OnRPC(RPCNode node);
    void OnLight(LightNode node);
    void OnMaterial(MaterialNode node);
    void OnPolymesh(PolymeshTopology node);
}
