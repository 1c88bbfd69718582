using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex.Bim;

/// <summary>
/// A tool's safe regeneration of its own DirectShape from new inputs, registered with
/// BimRegeneration.Register.
/// </summary>
internal interface IBimGeometryProvider
{
    BimTool Tool { get; }

    /// <summary>Written beside the stored inputs; regeneration refuses a record of another version.</summary>
    int Version { get; }

    /// <summary>The new geometry for the shape, from the inputs it was made with and the requested ones.</summary>
    IList<GeometryObject> Build(Document doc, DirectShape shape, string originalInputs, string requestedInputs);

    /// <summary>The BIM description of the regenerated shape.</summary>
    BimElementSpec Describe(DirectShape shape, string requestedInputs);
}
