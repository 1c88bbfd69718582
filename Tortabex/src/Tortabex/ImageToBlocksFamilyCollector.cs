/*
 * Gathers family types from a Revit document for Image To Blocks and returns them as sorted lists.
 * GetAllowedFamilySymbols keeps types in six built-in categories whose families are one-level or
 * work-plane based. GetAllFamilySymbols keeps every type whose family resolves. Both sort on the
 * same "category › family › type" key, so each list is grouped by category. GetGenericModelSymbols
 * simply forwards to GetAllFamilySymbols and so returns every category.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex;

// Family collection for Image To Blocks
/// Collects family symbols that are allowed for placement on planar faces.
public static class ImageToBlocksFamilyCollector
{
    /// allowable categories 
    public static List<FamilySymbol> GetAllowedFamilySymbols(Document doc)
    {
        // The category filter runs inside the collector, so only types in these six categories
        // reach the placement check below.
        var catFilter = new ElementMulticategoryFilter(new List<ElementId>
        {
            new ElementId(BuiltInCategory.OST_GenericModel),
            new ElementId(BuiltInCategory.OST_Furniture),
            new ElementId(BuiltInCategory.OST_Planting),
            new ElementId(BuiltInCategory.OST_LightingFixtures),
            new ElementId(BuiltInCategory.OST_SpecialityEquipment),
            new ElementId(BuiltInCategory.OST_Site)
        });

        var symbols = new List<FamilySymbol>();
        foreach (FamilySymbol symbol in new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .WherePasses(catFilter))
        {
            // Loadable families supporting the faces as their hosts
            var placement = symbol?.Family?.FamilyPlacementType;
            // Any other placement type is dropped. A null family gives a null placement, which
            // matches neither value, so such symbols are skipped too.
            if (placement == FamilyPlacementType.OneLevelBased ||
                placement == FamilyPlacementType.WorkPlaneBased)
            {
                symbols.Add(symbol);
            }
        }

        // Sort alphabetically
        symbols.Sort((a, b) =>
        {
            // A null category gives a key that starts with " › ". A space sorts below letters and
            // digits, so uncategorised types come first.
            string keyA = $"{a.Category?.Name} \u203A {a.Family.Name} \u203A {a.Name}";
            string keyB = $"{b.Category?.Name} \u203A {b.Family.Name} \u203A {b.Name}";
            // The ordinal comparison uses character codes rather than culture rules, so the order
            // does not depend on the machine's locale.
            return string.Compare(keyA, keyB, StringComparison.OrdinalIgnoreCase);
        });

        return symbols;
    }

    /// <summary>
    /// Kept for existing callers; returns all family symbols.
    /// </summary>
    public static List<FamilySymbol> GetGenericModelSymbols(Document doc)
    {
        return GetAllFamilySymbols(doc);
    }

    public static List<FamilySymbol> GetAllFamilySymbols(Document doc)
    {
        var symbols = new List<FamilySymbol>();
        // No category or placement filter is applied here, unlike GetAllowedFamilySymbols.
        foreach (FamilySymbol symbol in new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol)))
        {
            // valid Element check for the deleted families
            if (symbol?.Family == null)
                continue;

            // Only symbols with a resolved Family reach the list, and the sort key below reads
            // a.Family.Name directly.
            symbols.Add(symbol);
        }

        // Sort alphabetically
        symbols.Sort((a, b) =>
        {
            string keyA = $"{a.Category?.Name} \u203A {a.Family.Name} \u203A {a.Name}";
            string keyB = $"{b.Category?.Name} \u203A {b.Family.Name} \u203A {b.Name}";
            return string.Compare(keyA, keyB, StringComparison.OrdinalIgnoreCase);
        });

        return symbols;
    }
}
