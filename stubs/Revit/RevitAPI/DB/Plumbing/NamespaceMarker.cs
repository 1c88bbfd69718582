// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB.Plumbing;

/// <summary>
/// The add-in imports this namespace of the host's API but calls none of its types; this
/// marker only makes the namespace exist.
/// </summary>
internal static class NamespaceMarker
{
}
