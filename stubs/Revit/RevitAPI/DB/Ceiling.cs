// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A ceiling: its sketch loops at its level.</summary>
public class Ceiling : Floor
{
    private Ceiling(Document document, IList<CurveLoop> profile, ElementId typeId, ElementId levelId)
        : base(document, profile, typeId, levelId, false, BuiltInCategory.OST_Ceilings) { }

    public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
    {
        if (!document.IsModifiable)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Creating an element needs an open transaction.");
        if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen()))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed loops.");
        return new Ceiling(document, profile, ceilingTypeId, levelId);
    }
}
