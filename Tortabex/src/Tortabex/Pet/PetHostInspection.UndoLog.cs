using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet
{
    internal sealed partial class PetHostInspection
        : ICompanionHostInspection, ICompanionProjectAnalysis, ICompanionProjectInventory,
          ICompanionToolLifecycle, ICompanionToolSettings, ICompanionSettingsHistory, ICompanionActivity, ICompanionExecution, ICompanionSelection,
          ICompanionExecutionAvailability, ICompanionExecutionProgress, ICompanionScheduleStudio, ICompanionSettingsCatalogue,
          ICompanionToolInputs, ICompanionToolFaceInputs, ICompanionToolAnimation, ICompanionProjectQuery, ICompanionProjectEdit,
          ICompanionViewImage
    {
        private sealed partial class UndoLog
        {   // One method per recorded change — no string keys to match up, nothing to get wrong.
            /// <summary>
            /// Elements are looked up again by UniqueId when the restore runs. The overrides are
            /// read now, before the change, so the restore puts back the earlier state.
            /// </summary>
            public void Override(View view, Element e) { string viewUid = view.UniqueId, uid = e.UniqueId; var old = view.GetElementOverrides(e.Id); Changed++; _restore.Add(d => { if (!(d.GetElement(viewUid) is View vw) || d.GetElement(uid) is not Element el) return false; vw.SetElementOverrides(el.Id, old); return true; }); }
            /// <summary>
            /// The template id is kept as a raw long and turned back into an ElementId on restore.
            /// </summary>
            public void Template(View view) { string uid = view.UniqueId; long old = view.ViewTemplateId.Value; Changed++; _restore.Add(d => { if (!(d.GetElement(uid) is View vw)) return false; vw.ViewTemplateId = new ElementId(old); return true; }); }
            /// <summary>
            /// Created elements count in Changed too, even though they are only removed at the end
            /// of Revert.
            /// </summary>
            public void Added(Element e) { Created.Add(e.UniqueId); Changed++; }   // deletion is deferred till the revert
            /// <summary>
            /// Undoes the recorded changes as ONE transaction, newest first. A record that fails or
            /// can no longer find its element counts as kept; created elements are deleted last.
            /// </summary>
            public PetCompanion.Core.Chat.RevertReport Revert(Document doc, string title) {
                int reverted = 0, kept = 0;
                using (var tx = new Transaction(doc, "Pixy — " + title))
                {
                    tx.Start();
                    // Newest first, so when one element was changed twice, the earlier record runs
                    // last and leaves the oldest captured state in place.
                    for (int i = _restore.Count - 1; i >= 0; i--)
                        try { if (_restore[i](doc)) reverted++; else kept++; }
                        catch { kept++; }
                    // A creation's undo deletes the entity; pinned elements are left alone.
                    var delIds = Created.Select(doc.GetElement).Where(e => e != null && !e.Pinned).Select(e => e.Id).ToList();
                    if (delIds.Count > 0)
                        try { reverted += doc.Delete(delIds).Count(delIds.Contains); }
                        catch { foreach (var id in delIds) if (doc.GetElement(id) == null) reverted++ /* already gone */; else try { doc.Delete(id); reverted++; } catch { kept++; } }
                    // If the commit fails, no counts are reported, since nothing was kept.
                    if (tx.Commit() != TransactionStatus.Committed)
                        return new PetCompanion.Core.Chat.RevertReport(false, 0, 0, "Nothing was reverted — the transaction didn't commit.");
                }
                PixyActivity.Record("Pixy reverted a session change",
                    "The host user asked Pixy to undo " + title + ".");
                string summary = $"Reverted \"{title}\": {reverted} item(s)";
                string tail = kept <= 0
                    ? ""
                    : $"; {kept} couldn't be restored (the data has changed since)";
                return new PetCompanion.Core.Chat.RevertReport(true, reverted, kept, summary + tail + ".");
            }
            /// <summary>
            /// Records the parameter's stored value before a write by name, so the revert puts it
            /// back, and the text it showed.
            /// </summary>
            public void TrackBefore(Element e, string name, string shown) { if (e.LookupParameter(name) is { } p) Parameter(e, p); _shown[(e.UniqueId, name)] = shown; }
            /// <summary>The text shown after the write, kept with the one before as one edit line.</summary>
            public void TrackAfter(Element e, string name, string shown) => Edits.Add(e.Name + " · " + name + ": " + (_shown.TryGetValue((e.UniqueId, name), out var before) ? before : "") + " → " + shown);
            /// <summary>An undo step of its own: the action runs when the log is reverted.</summary>
            public void Record(Action undo) { Changed++; _restore.Add(_ => { undo(); return true; }); }
            /// <summary>Each tracked write, as "element · parameter: before → after".</summary>
            public readonly List<string> Edits = new();
            private readonly Dictionary<(string, string), string> _shown = new();
            public readonly List<string> Created = new();
            public readonly List<string> Warnings = new();
            private readonly List<Func<Document, bool>> _restore = new();
        }
    }
}
