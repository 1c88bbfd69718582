// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>A level: a named elevation (feet).</summary>
public class Level : Element
{
    private Level(Document document, double elevation) : base(document) { Elevation = elevation; }

    public double Elevation { get; set; }
    public double ProjectElevation => Elevation;

    public static Level Create(Document document, double elevation)
    {
        if (!document.IsModifiable)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Creating an element needs an open transaction.");
        var level = new Level(document, elevation) { Category = Category.GetCategory(document, BuiltInCategory.OST_Levels) };
        level.Name = "Level " + level.Id;
        return level;
    }
}
