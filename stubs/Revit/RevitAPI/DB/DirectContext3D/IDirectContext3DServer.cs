// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D;

/// <summary>A server that draws into views through the draw context.</summary>
public interface IDirectContext3DServer : IExternalServer
{
    string GetApplicationId();
    string GetSourceId();
    bool UsesHandles();
    bool CanExecute(View view);
    Outline GetBoundingBox(View view);
    bool UseInTransparentPass(View view);
    void RenderScene(View view, DisplayStyle displayStyle);
}
