// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A tag of an element in a view.</summary>
public class IndependentTag : Element
{
    private IndependentTag(Document document, ElementId ownerViewId, Reference reference, bool addLeader, TagMode tagMode, TagOrientation orientation, XYZ head) : base(document)
    {
        OwnerViewId = ownerViewId;
        TaggedReference = reference;
        HasLeader = addLeader;
        TagMode = tagMode;
        TagOrientation = orientation;
        TagHeadPosition = head;
    }

    public Reference TaggedReference { get; }

    public ICollection<ElementId> GetTaggedLocalElementIds() => new List<ElementId> { TaggedReference.ElementId };
    public bool HasLeader { get; set; }
    public TagMode TagMode { get; }
    public TagOrientation TagOrientation { get; set; }
    public XYZ TagHeadPosition { get; set; }

    public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
    {
        if (!(document.GetElement(ownerDBViewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view.");
        if (document.GetElement(referenceToTag) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference's element is not in the document.");
        return new IndependentTag(document, ownerDBViewId, referenceToTag, addLeader, tagMode, tagOrientation, pnt);
    }
}
