// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>Options for copying elements: who settles duplicate type names.</summary>
public class CopyPasteOptions : APIObject
{
    public IDuplicateTypeNamesHandler Handler { get; private set; }

    public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;

    public IDuplicateTypeNamesHandler GetDuplicateTypeNamesHandler() => Handler;
}
