// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>The sketch of a sketch-based element: its plane and the curve elements drawn in it.</summary>
public class Sketch : Element
{
    internal Sketch(Document document, SketchPlane sketchPlane) : base(document) { SketchPlane = sketchPlane; }

    public SketchPlane SketchPlane { get; }
    internal List<ElementId> Members { get; } = new List<ElementId>();

    public IList<ElementId> GetAllElements() => new List<ElementId>(Members);
}
