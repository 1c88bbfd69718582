// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A bounded region (room, space, area): its number, area and boundary.</summary>
public class SpatialElement : Element
{
    protected SpatialElement(Document document) : base(document) { }

    public string Number { get; set; } = string.Empty;
    public double Area { get; set; }

    /// <summary>The boundary loops the host computed (none unless set).</summary>
    public IList<IList<BoundarySegment>> Boundary { get; set; } = new List<IList<BoundarySegment>>();

    public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => Boundary;
}
