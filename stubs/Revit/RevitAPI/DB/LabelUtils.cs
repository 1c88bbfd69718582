// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>User-visible names of units, symbols and built-in parameters.</summary>
public static class LabelUtils
{
    public static string GetLabelForUnit(ForgeTypeId unitTypeId) => Tail(unitTypeId);

    public static string GetLabelForSymbol(ForgeTypeId symbolTypeId) => Tail(symbolTypeId);

    private static string Tail(ForgeTypeId id)
    {
        string text = id?.TypeId ?? string.Empty;
        int colon = text.LastIndexOf(':');
        return colon >= 0 ? text.Substring(colon + 1) : text;
    }
}
