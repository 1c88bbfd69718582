// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>An assembly of member elements.</summary>
public class AssemblyInstance : Element
{
    private readonly List<ElementId> _members;

    public AssemblyInstance(Document document, ICollection<ElementId> memberIds) : base(document) { _members = new List<ElementId>(memberIds); }

    public ICollection<ElementId> GetMemberIds() => new List<ElementId>(_members);
}
