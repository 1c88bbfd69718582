// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB.Visual;

/// <summary>The property names of the generic appearance schema the add-in reads and writes.</summary>
public static class Generic
{
    public static string GenericDiffuse => "generic_diffuse";
    public static string GenericTransparency => "generic_transparency";
    public static string GenericGlossiness => "generic_glossiness";
}
