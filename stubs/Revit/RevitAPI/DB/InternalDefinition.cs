// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A parameter definition held by the document, possibly a built-in one.</summary>
public class InternalDefinition : Definition
{
    public InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtInParameter) : base(name, dataType)
    {
        BuiltInParameter = builtInParameter;
    }

    public BuiltInParameter BuiltInParameter { get; }
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public bool Visible { get; set; } = true;
}
