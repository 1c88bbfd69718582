/*
 * Immutable record pairing one named presentation's colors, string-keyed assignments and details
 * with two flags and an optional look.
 */
using Autodesk.Revit.DB;

namespace Tortabex
{
    internal sealed record PresentationSettings
    (
        string Name,
        byte[][] Colors,
        Dictionary<string, List<string>> Assignments,
        Dictionary<string, PresentationDetail> Details,
        bool Background,
        bool ProjectLines,
        ViewLook? Look = null
    );
}
