/*
 * Parses hex colour text into RGB bytes, greedily picks a varied sample of views, and ViewLook
 * bundles one view's display style, transparency, background colour function and optional effect
 * values.
 */
using Autodesk.Revit.DB;

namespace Tortabex;

static class PresentationEvaluation
{
    internal static bool TryRgb(string? text, out byte[]? rgb)
    {
        rgb = null;
        if (text?.StartsWith("#", StringComparison.Ordinal) == true) text = text[1..];
        // Null text fails because its length is null rather than 6; "#FF8000" becomes the bytes
        // 255, 128, 0.
        if (text?.Length != 6 || !text.All(Uri.IsHexDigit)) return false;
        rgb = Convert.FromHexString(text);
        return true;
    }
    internal static List<T> Sample<T>(IEnumerable<T> views, Func<T, bool> active,
        Func<T, string> type, Func<T, string> template, int limit)
    {
        // The stable sort puts active views first, so the first pick is the earliest active view.
        List<T> rest = [.. views.OrderByDescending(active)], selected = [];
        HashSet<string> types = [], templates = [];
        while (selected.Count < limit && rest.Count > 0)
        {
            // Later picks prefer an unseen type, then an unseen template; ties keep input order.
            T next = selected.Count == 0 ? rest[0]
                : rest.OrderByDescending(v => !types.Contains(type(v))).ThenByDescending(v => !templates.Contains(template(v))).First();
            selected.Add(next);
            types.Add(type(next));
            templates.Add(template(next));
            rest.Remove(next);
        }
        return selected;
    }
}

sealed record ViewLook(DisplayStyle Display, string Natural, string Glass, int GlassTransparency,
    Func<Color[], (Color Surface, Color Haze, Color Back)> Background,
    bool SmoothEdges = true, string? Silhouette = null, int? Sketchy = null,
    int? SketchyExtension = null, int? Shadow = null, int? Sunlight = null,
    int? DepthFade = null, bool WantsShadows = true, int? LineWeight = null,
    int? ModelTransparency = null, bool HiddenLines = false, int? Batting = null);
