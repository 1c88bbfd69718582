/*
 * Tracks what the user is looking at in Revit and whether the active document has unsaved changes,
 * for the companion to read. Start subscribes once to view, selection and document events. The
 * view and selection handlers build short text labels and pass each change to PixyActivity. The
 * document handlers keep a per-document save record keyed by path, or by title while a document
 * has no path. SaveStatus and Describe read that shared state, which the event handlers replace
 * field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Tortabex.Pet {
    // v2.7.1 — Observes Revit's own context-switch events (ViewActivated, SelectionChanged)
    // and document events to keep the companion's live view of the project current.
    internal static class RevitContextWatcher {
        /// <summary>
        /// Save records keyed by Key(doc); every read or write of the dictionary takes _saveLock.
        /// </summary>
        static readonly Dictionary<string, SaveState> _saves = new();
        static readonly object _saveLock = new();
        sealed class SaveState {
            public bool Unsaved;
            /// <summary>
            /// Set when the record is created, so a record made by MarkChanged for a document with
            /// no earlier save event reports its first change time as LastSaved.
            /// </summary>
            public DateTimeOffset LastSaved = DateTimeOffset.Now;
        }
        // Never enumerate ballooning selections — a lasso can select tens of thousands of
        // objects. The first K are counted by category, then described from that summary.
        const int MaxElementsInspected = 300;
        /// <summary>
        /// Null until a view is activated, and cleared again when any document closes, so Describe
        /// returns null in between.
        /// </summary>
        static volatile string _view;
        static volatile string _selection;
        static string _revit;
        static bool _started;
        static volatile string _activeDocument;
        /// <summary>
        /// Key before a save-as, held until DocumentSavedAs so the record under the old key can be
        /// dropped.
        /// </summary>
        static string _savingAsKey;

        internal static void Start(UIControlledApplication application) {
            // Guards against subscribing the handlers twice if Start is called again.
            if (_started) return;
            _started = true;
            _revit = "Autodesk Revit " + application.ControlledApplication.VersionNumber;
            application.ViewActivated += OnViewActivated;
            application.SelectionChanged += OnSelectionChanged;
            application.ControlledApplication.DocumentClosed += (_, __) => {
                _view = null; _selection = null;
                InteractiveToolLifecycle.PruneClosedDocuments();
            };
            var c = application.ControlledApplication;
            c.DocumentOpened += (_, e) => MarkSaved(e.Document);
            c.DocumentCreated += (_, e) => MarkSaved(e.Document);
            c.DocumentSaved += (_, e) => MarkSaved(e.Document);
            c.DocumentSavingAs += (_, e) => _savingAsKey = Key(e.Document);
            c.DocumentSavedAs += (_, e) => MarkSavedAs(e.Document);
            c.DocumentChanged += (_, e) => MarkChanged(e.GetDocument());
            c.DocumentClosing += (_, e) => Forget(e.Document);
            // Each follow-on start is wrapped separately, so a failure is only logged and the
            // Revit subscriptions above stay in place.
            try { PixyActivity.Start(application); }
            catch (Exception ex) { PixyPetHost.Log.Warn("Activity capture failed to start: " + ex.Message); }
            try { Relations.TortabexRelations.Start(); }
            catch (Exception ex) { PixyPetHost.Log.Warn("Relation bridges failed to start: " + ex.Message); }
        }

        /// <summary>
        /// A document that has never been saved has an empty PathName, so it is keyed as "title:"
        /// plus its title. Any exception from the document properties yields null, and callers then
        /// skip the event.
        /// </summary>
        static string Key(Document doc) {
            if (doc is null) return null;
            try { return string.IsNullOrEmpty(doc.PathName) ? "title:" + doc.Title : doc.PathName; }
            catch { return null; }
        }
        static void MarkSaved(Document doc) {
            var k = Key(doc);
            if (k is null) return;
            lock (_saveLock) _saves[k] = new SaveState();
            // Only claims the active slot when none is set; a view activation sets it explicitly.
            if (_activeDocument is null) _activeDocument = k;
        }
        static void MarkSavedAs(Document doc) {
            var old = _savingAsKey;
            _savingAsKey = null;
            var k = Key(doc);
            // Save-as to a new path changes the key, e.g. "title:Project1" becomes the new file
            // path, so the old record is removed and an active document pointing at it follows the
            // new key.
            if (old is not null && old != k) {
                lock (_saveLock) _saves.Remove(old);
                if (_activeDocument == old) _activeDocument = k;
            }
            MarkSaved(doc);
        }
        static void MarkChanged(Document doc) {
            var k = Key(doc); if (k is null) return;
            lock (_saveLock) {
                // A change can arrive for a document with no record yet, so one is created before
                // it is flagged.
                if (!_saves.TryGetValue(k, out var s)) _saves[k] = s = new SaveState();
                s.Unsaved = true;
            }
        }
        static void Forget(Document doc) {
            var k = Key(doc); if (k is null) return;
            lock (_saveLock) _saves.Remove(k);
            if (_activeDocument == k) _activeDocument = null;
        }
        // Save state of the active document, tracked locally from document events.
        internal static PetCompanion.Core.Life.SaveStatus SaveStatus() {
            // Read once into a local, because the event handlers can replace the field between the
            // check and the lookup.
            var k = _activeDocument;
            if (k is null) return null;
            lock (_saveLock) {
                if (!_saves.TryGetValue(k, out var s)) return null;
                return new PetCompanion.Core.Life.SaveStatus(s.LastSaved, s.Unsaved);
            }
        }

        // Safe label of what the artist is on — no document model access, Document.PathName
        // excluded, so no company paths or file names leave the add-in with this.
        internal static string Describe() {
            var view = _view;
            return view is null ? null : $"{_revit} · {view} · {_selection ?? "nothing selected"}";
        }

        static void OnViewActivated(object sender, ViewActivatedEventArgs e) {
            try {
                // Runs before the null checks, so it happens on every view activation, including
                // ones without a view or document.
                ToolManager.PrepareModelessDispatch();
                var view = e.CurrentActiveView;
                var doc = e.Document;
                InteractiveToolLifecycle.SetActiveDocument(doc);
                if (view is null || doc is null) return;
                _activeDocument = Key(doc);
                var scope = doc.IsFamilyDocument ? "family" : "project";
                var level = view.GenLevel is not null ? ", level " + view.GenLevel.Name : "";
                _view = $"Revit {scope} · {Describe(view.ViewType)} \"{view.Name}\"{level}";
                // A new view starts with no selection label, so Describe shows "nothing selected"
                // until the next selection event.
                _selection = null;
                var meaning =
                    $"The artist switched to the {Describe(view.ViewType)} \"{view.Name}\"{level} " +
                    $"in \"{doc.Title}\"";
                PixyActivity.ViewChanged(meaning);
            } catch (Exception ex) { PixyPetHost.Log.Warn("View context observation failed: " + ex.Message); }
        }

        static void OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                var doc = e.GetDocument();
                var selection = e.GetSelectedElements();
                // An empty or missing selection is reported as a cleared selection rather than as
                // an error.
                if (doc is null || selection is null || selection.Count == 0) {
                    _selection = "nothing selected";
                    PixyActivity.SelectionChanged("The artist cleared their selection.");
                    return;
                }
                var categories = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var id in selection.Take(MaxElementsInspected)) {
                    var element = doc.GetElement(id);
                    // Elements that can't be resolved, or that have no category, are counted
                    // together under "unknown category".
                    var name = element?.Category?.Name ?? "unknown category";
                    categories[name] = categories.TryGetValue(name, out var n) ? n + 1 : 1;
                }
                // Only the six largest category counts are named, e.g. "12 Walls, 3 Doors".
                var summary = string.Join(", ", categories
                    .OrderByDescending(c => c.Value)
                    .Take(6)
                    .Select(c => $"{c.Value} {c.Key}"));
                // Past the limit, the total is still reported from selection.Count, e.g. 5000
                // selected gives "5000 elements selected (first 300 inspected: ...)".
                _selection = selection.Count <= MaxElementsInspected
                    ? $"selected: {summary}."
                    : $"{selection.Count} elements selected (first {MaxElementsInspected} inspected: {summary})";
                PixyActivity.SelectionChanged(_selection);
            } catch (Exception ex) { PixyPetHost.Log.Warn("Selection context observation failed: " + ex.Message); }
        }

        /// <summary>
        /// View types not listed here are reported as "other".
        /// </summary>
        static string Describe(ViewType type) => type switch {
            ViewType.FloorPlan => "floor plan",
            ViewType.CeilingPlan => "ceiling plan",
            ViewType.ThreeD => "3D",
            ViewType.Elevation => "elevation",
            ViewType.Section => "section",
            ViewType.DrawingSheet => "sheet",
            ViewType.Schedule => "schedule",
            ViewType.Detail => "detail",
            ViewType.DraftingView => "drafting",
            ViewType.AreaPlan => "area plan",
            ViewType.EngineeringPlan => "structural plan",
            _ => "other",
        };
    }
}
