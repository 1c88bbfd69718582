// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>The definition of a parameter: its name and data type.</summary>
public abstract class Definition : APIObject
{
    protected Definition(string name, ForgeTypeId dataType)
    {
        Name = name;
        DataType = dataType ?? new ForgeTypeId(string.Empty);
    }

    public string Name { get; }
    protected ForgeTypeId DataType { get; }
    public ForgeTypeId GroupTypeId { get; set; } = new ForgeTypeId(string.Empty);

    public ForgeTypeId GetDataType() => DataType;
}
