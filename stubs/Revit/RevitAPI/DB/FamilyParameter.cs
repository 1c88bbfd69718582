// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A parameter of a family document.</summary>
public class FamilyParameter : APIObject
{
    internal FamilyParameter(string name, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
    {
        Definition = new InternalDefinition(name, specTypeId, BuiltInParameter.INVALID) { GroupTypeId = groupTypeId };
        IsInstance = isInstance;
    }

    public Definition Definition { get; }
    public bool IsInstance { get; }
}
