/*
 * Pairs a Revit element with a reference to one of its faces.
 */
namespace Tortabex
{
    public class FaceSelectionItem
    {
        public Autodesk.Revit.DB.Element HostElement { get; set; }
        public Autodesk.Revit.DB.Reference FaceReference { get; set; }
    }
}
