// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.UI;

/// <summary>Names a host command by its string id.</summary>
public class RevitCommandId
{
    private RevitCommandId(string name) { Name = name; }

    public string Name { get; }
    public int Id => Name.GetHashCode();
    public bool CanHaveBinding => true;

    public static RevitCommandId LookupCommandId(string name) => string.IsNullOrEmpty(name) ? null : new RevitCommandId(name);
}
