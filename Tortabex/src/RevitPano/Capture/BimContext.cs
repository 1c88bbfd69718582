/*
 * Builds a plain-text block of labelled lines from the document's project information, site
 * location and material names. Collect passes each optional field through Append, so a blank value
 * adds no line, and adds a capped, sorted material list last.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitPano.Capture;

/// <summary>Collects BIM context (project, site, view, materials) for AI prompt grounding.</summary>
public static class BimContext
{
    public static string Collect(Document doc, string viewName)
    {
        var sb = new StringBuilder();
        var info = doc.ProjectInformation;
        Append(sb, "Project", info?.Name);
        Append(sb, "Building", info?.BuildingName);
        // Line breaks in the address become spaces so the value stays on one labelled line.
        Append(sb, "Address", info?.Address?.Replace('\r', ' ').Replace('\n', ' '));
        Append(sb, "View", viewName);
        var site = doc.SiteLocation;
        if (site is not null)
        {
            Append(sb, "Location", site.PlaceName);
            // Latitude and longitude are converted from radians to degrees, so 0.7 becomes 40.107.
            sb.AppendLine($"Coordinates: {site.Latitude * 180.0 / Math.PI:F3}, {site.Longitude * 180.0 / Math.PI:F3}");
        }

        var names = MaterialNames(doc);
        if (names.Count > 0) sb.AppendLine("Key materials: " + string.Join(", ", names));

        // The builder is empty only when there is no site location and every other field was
        // blank.
        return sb.Length > 0 ? sb.ToString() : "(no project information)";
    }

    /// <summary>Up to <paramref name="max"/> distinct, sorted material names in the document.</summary>
    public static IList<string> MaterialNames(Document doc, int max = 24) =>
        new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Material))
            .Cast<Autodesk.Revit.DB.Material>()
            .Select(m => m.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();

    private static void Append(StringBuilder sb, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) sb.AppendLine($"{label}: {value.Trim()}");
    }
}
