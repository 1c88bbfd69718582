/*
 * Builds a confirm-then-apply plan that resets the per-element graphic overrides in the active
 * view. Planning collects the eligible elements and keeps only their UniqueIds and the view's
 * UniqueId. The returned Apply delegate later resolves those ids against the document it is given,
 * so elements deleted in between are counted as skipped rather than failing.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet
{
    internal sealed partial class PetHostInspection
    {
        static (string, EditPlan) PlanClearColors(Document doc)
        {
            var view = doc.ActiveView;
            // Keeps only instance elements in the active view whose category is non-null and has
            // an id value of zero or more.
            var elements = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements()
                .Where(e => e.Category != null && e.Category.Id.Value >= 0).ToList();
            if (elements.Count == 0)
                throw new CapabilityBlockedException("This view has nothing eligible to clear on " + view.Name + ".");
            var uids = elements.Select(e => e.UniqueId).ToList();
            var viewUid = view.UniqueId;
            var summary = "Clear the view's per-element color and line Overrides on " + uids.Count + " element(s) (" + view.Name +
                ")? Each change is recorded beside its approval and undone one step at a time.";
            return (summary, new EditPlan
            {
                Title = "Clear in " + view.Name,
                Apply = (d, undo) =>
                {
                    var v = d.GetElement(viewUid) as View;
                    int done = 0, skipped = 0;
                    foreach (var uid in uids)
                    {
                        var e = d.GetElement(uid);
                        if (e == null || v == null) { skipped++; continue; }
                        // The prior settings are captured before the reset so the recorded undo
                        // step can put exactly these back; the undo re-fetches the view by
                        // UniqueId when it runs.
                        var before = v.GetElementOverrides(e.Id);
                        v.SetElementOverrides(e.Id, new OverrideGraphicSettings());
                        undo?.Record(() =>
                        {
                            var vv = d.GetElement(viewUid) as View;
                            if (vv != null) vv.SetElementOverrides(e.Id, before);
                        });
                        done++;
                    }
                    return "cleared overrides on " + done + " element(s)" + (skipped > 0 ? " (" + skipped + " no longer present)" : "") +
                        " in " + (viewUid != null ? (doc.GetElement(viewUid) as View)?.Name ?? view.Name : view.Name);
                },
            });
        }
    }
}
