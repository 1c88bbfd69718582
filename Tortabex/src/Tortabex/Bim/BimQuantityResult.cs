/*
 * Holds an optional area and volume, source and status labels that default to "none", and a
 * fingerprint string.
 */
using Autodesk.Revit.DB;
using NetTopologySuite.Geometries;

namespace Tortabex.Bim {
internal sealed class BimQuantityResult {
    public double? Area { get; set; }
    public double? Volume { get; set; }
    public string Source { get; set; } = "none";
    public string Status { get; set; } = "none";
    public string Fingerprint { get; set; }
}
}
