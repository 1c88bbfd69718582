using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>One row of <see cref="ViewSelectionWindow"/>'s list: the view and the text shown for it.</summary>
    public sealed class ViewItem
    {
        public string DisplayName { get; set; }
        public View View { get; set; }

        public override string ToString() => DisplayName;
    }
}
