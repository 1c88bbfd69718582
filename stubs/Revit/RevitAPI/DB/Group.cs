// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A group of member elements.</summary>
public class Group : Element
{
    private readonly List<ElementId> _members;

    public Group(Document document, ICollection<ElementId> memberIds) : base(document) { _members = new List<ElementId>(memberIds); }

    public IList<ElementId> GetMemberIds() => new List<ElementId>(_members);
}
