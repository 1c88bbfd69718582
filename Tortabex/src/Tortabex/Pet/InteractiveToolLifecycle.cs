/*
 * Tracks at most one live operation per supported tool ID in a process-wide table, each bound to a
 * Revit document through an opaque per-document key. TryReserve hands out an Attempt unless the
 * ID's previous operation still blocks, and CommandEntered, run when Revit actually enters the
 * command, either reuses that reserved entry or replaces it. The Attempt then moves its entry
 * through states, and its updates are ignored once a newer operation has replaced the entry. Read
 * gives immutable snapshots, and PruneClosedDocuments drops entries whose document has closed.
 */
namespace Tortabex.Pet;

/// <summary>Canonical lifecycle identities for native Revit interactions. Each tool ID has at most one live
/// operation, and every state change is traced.</summary>
internal static class InteractiveToolLifecycle
{
    /// <summary>Whether the tool ID is tracked by this lifecycle.</summary>
    public static bool Supports(string id) => string.Equals(id, Tools.ExportAllFloorPlansToJpg, StringComparison.Ordinal) ||
        string.Equals(id, Tools.GenerateSectionsFromNotesForAllCombinedPlanVersions, StringComparison.Ordinal);

    /// <summary>
    /// Guards Entries, _activeDocument and every Entry field; code holding it may also take the
    /// Documents lock, always in that order and never the reverse.
    /// </summary>
    static readonly object Sync = new();
    /// <summary>
    /// Pairs each open Revit document with a random key, so entries and snapshots carry a plain
    /// string instead of the document object.
    /// </summary>
    static readonly List<(Autodesk.Revit.DB.Document Document, string Key)> Documents = [];
    internal static string ActiveDocumentKey { get { lock (Sync) return _activeDocument; } }
    static string _activeDocument = "";
    /// <summary>
    /// Returns the key of an equal document already listed, or mints a new GUID key; a null or
    /// invalid document maps to "", and an entry bound to "" is neither pruned nor marked active.
    /// </summary>
    static string Key(Autodesk.Revit.DB.Document document)
    {
        if (document == null || !document.IsValidObject) return "";
        lock (Documents)
        {
            Documents.RemoveAll(d => !d.Document.IsValidObject);
            foreach (var (Document, Key) in Documents)
                if (Document.Equals(document)) return Key;
            var key = Guid.NewGuid().ToString("N");
            Documents.Add((document, key));
            return key;
        }
    }

    /// <summary>
    /// Keyed by tool ID; storing a new Entry gives the ID a new Operation, which turns every
    /// Attempt holding the old one into a no-op.
    /// </summary>
    static readonly Dictionary<string, Entry> Entries = [];

    /// <summary>Bridge listener callback: the current native generation is active before any command can start.</summary>
    public static void SetActiveDocument(Autodesk.Revit.DB.Document document)
    {
        lock (Sync) _activeDocument = Key(document);
    }

    /// <summary>Forgets closed documents, drops every operation bound to one, and clears the active document
    /// when it has been closed.</summary>
    public static void PruneClosedDocuments()
    {
        lock (Sync)
        {
            HashSet<string> live;
            // document validity/equality is boundary computation; live generation keys are copied as immutable facts
            lock (Documents)
            {
                // Pruning invalid documents first leaves exactly the keys of documents still open.
                Documents.RemoveAll(d => !d.Document.IsValidObject);
                live = new HashSet<string>(Documents.Select(d => d.Key));
            }
            // Keys are copied with ToArray before removal because the dictionary cannot change
            // while it is being enumerated.
            foreach (var entry in Entries.Where(e => e.Value.Document.Length > 0 && !live.Contains(e.Value.Document)).Select(e => e.Key).ToArray()) Entries.Remove(entry);
            if (!live.Contains(_activeDocument)) _activeDocument = "";
        }
    }
    /// <summary>
    /// An entry blocks while in flight, while a finished run awaits dismissal, or while its outcome
    /// is uncertain after the command was posted; Cancelled entries, dismissed completions and
    /// failures without a dismissal wait let the ID be reserved again.
    /// </summary>
    static bool Blocking(Entry e) => e.WaitingForDismissal ||
        e.State == InteractiveToolStates.Starting || e.State == InteractiveToolStates.AwaitingSelection ||
        e.State == InteractiveToolStates.Running || (e.State == InteractiveToolStates.Uncertain && e.Posted);
    /// <summary>
    /// The active flag compares with the current active key, so the same entry can read as inactive
    /// once another document becomes active.
    /// </summary>
    static PetCompanion.Core.Chat.ToolLifecycleSnapshot Snapshot(Entry e) => new(
        e.Id, e.Operation, e.Document, e.State, e.At, e.Message + (e.WaitingForDismissal ? Messages.InteractiveDismissalPending : ""),
        Blocking(e), e.Document.Length > 0 && e.Document == _activeDocument, e.ResultVerified);

    /// <summary>IPC boundary: the returned list is an immutable snapshot of every live operation.</summary>
    public static IReadOnlyList<PetCompanion.Core.Chat.ToolLifecycleSnapshot> Read()
    {
        lock (Sync) return Entries.Values.Select(Snapshot).ToArray();
    }
    /// <summary>IPC boundary: return one operation's immutable snapshot for a bounded incoming intent.</summary>
    public static PetCompanion.Core.Chat.ToolLifecycleSnapshot Read(string id)
    {
        lock (Sync) return Entries.TryGetValue(id, out var e) ? Snapshot(e) : null;
    }

    /// <summary>Single-flight admission without marking the command as posted.
    /// On false, previous is the exact blocking operation.</summary>
    public static bool TryReserve(string id, out Attempt attempt, out PetCompanion.Core.Chat.ToolLifecycleSnapshot previous)
    {
        lock (Sync)
        {
            // The previous snapshot is filled in even on success, so the caller also sees the
            // operation being replaced.
            previous = Entries.TryGetValue(id, out var old) ? Snapshot(old) : null;
            if (old != null && Blocking(old)) { attempt = null; return false; }
            var entry = new Entry { Id = id, Document = _activeDocument };
            Entries[id] = entry;
            attempt = new Attempt(id, entry.Operation);
            return true;
        }
    }

    /// <summary>Single-flight ownership is claimed exactly once from Revit's Idle command entry.</summary>
    public static Attempt CommandEntered(string id, Autodesk.Revit.DB.Document document)
    {
        lock (Sync)
        {
            var firstDocument = Key(document);
            _activeDocument = firstDocument;
            // Reuse needs an entry that no earlier command entry has claimed and that is still
            // Starting or Uncertain; anything else gets a fresh entry with a new operation.
            var admitted = Entries.TryGetValue(id, out var existing) && !existing.CommandClaimed &&
                (existing.State == InteractiveToolStates.Starting || existing.State == InteractiveToolStates.Uncertain);
            // An entry reserved for another document is still reused if it was posted and last
            // changed under 15 seconds ago: 10 s ago it is rebound to this document, 20 s ago it
            // is replaced and the reserving Attempt's later calls do nothing.
            if (!admitted || (existing.Document != firstDocument && !(existing.Posted && DateTimeOffset.UtcNow - existing.At < TimeSpan.FromSeconds(15))))
                Entries[id] = existing = new Entry { Id = id, Document = firstDocument };
            existing.Document = firstDocument;
            existing.CommandClaimed = true;
            existing.Posted = true;
            existing.State = InteractiveToolStates.AwaitingSelection;
            existing.Message = Messages.InteractiveAwaitingSelection;
            existing.At = DateTimeOffset.UtcNow;
            return new Attempt(id, existing.Operation);
        }
    }
    /// <summary>
    /// Mutable record of one operation, read and written only under Sync.
    /// </summary>
    sealed class Entry
    {
        internal string Id, Document;
        internal bool Posted, ResultVerified, WaitingForDismissal, CommandClaimed;
        internal string Operation = Guid.NewGuid().ToString("N");
        internal string State = InteractiveToolStates.Starting, Message = Messages.InteractiveInFlight;
        internal DateTimeOffset At = DateTimeOffset.UtcNow;
        /// <summary>
        /// The diagnostics context current at creation is kept, so later state records go to the
        /// turn that started the operation.
        /// </summary>
        internal readonly PetCompanion.Core.Diagnostics.ChatDiagnostics Trace = PetCompanion.Core.Diagnostics.ChatDiagnostics.Current;
        internal readonly string TraceTurn = PetCompanion.Core.Diagnostics.ChatDiagnostics.Current?.TurnId;
    }
    /// <summary>
    /// Handle to one operation: every method acts only while its tool ID still maps to an entry
    /// with its operation ID.
    /// </summary>
    internal sealed class Attempt : IDisposable
    {
        readonly string _id, _operation;
        internal Attempt(string id, string operation) { _id = id; _operation = operation; }
        void Update(Action<Entry> update)
        {
            lock (Sync) if (Entries.TryGetValue(_id, out var e) && e.Operation == _operation)
            {
                // The tracked fields are captured first, so the timestamp refreshes and a trace
                // record is written only when the update changed something.
                var before = (e.State, e.Message, e.Posted, e.ResultVerified, e.Document, e.WaitingForDismissal);
                update(e);
                if (before != (e.State, e.Message, e.Posted, e.ResultVerified, e.Document, e.WaitingForDismissal))
                {
                    e.At = DateTimeOffset.UtcNow;
                    e.Trace?.Record("interactive-tool.state", new { operationId = e.Id, toolOperationId = e.Operation, e.State, e.Message, e.Posted, e.ResultVerified, e.WaitingForDismissal }, e.TraceTurn);
                }
            }
        }
        public void AttachDocument(Autodesk.Revit.DB.Document document) =>
            Update(e => e.Document = Key(document));
        public void Posted() => Update(e => e.Posted = true);
        public PetCompanion.Core.Chat.ToolLifecycleSnapshot Read()
        {
            lock (Sync) return Entries.TryGetValue(_id, out var e) && e.Operation == _operation ? Snapshot(e) : null;
        }
        void State(string state, string message, bool verified = false) => Update(e =>
        {
            e.State = state; e.Message = message; e.ResultVerified = verified;
        });
        public void AwaitingSelection() => State(InteractiveToolStates.AwaitingSelection,
            _id == Tools.ExportAllFloorPlansToJpg ? Messages.AwaitingSelectionExport : Messages.AwaitingSelection, false);
        public void Running() => State(InteractiveToolStates.Running, Messages.ToolRunning, false);
        /// <summary>
        /// A completion keeps the ID blocked until Dispose clears WaitingForDismissal.
        /// </summary>
        public void Completed(string message) => Update(e =>
        {
            e.State = InteractiveToolStates.Completed; e.Message = message; e.ResultVerified = true;
            e.WaitingForDismissal = true;
        });
        public void Failed(string message) => Update(e =>
        {
            // A dismissal wait starts only when the failure interrupts selection or running;
            // failing from Starting frees the ID at once.
            e.WaitingForDismissal = e.State == InteractiveToolStates.AwaitingSelection || e.State == InteractiveToolStates.Running;
            e.State = InteractiveToolStates.Failed; e.Message = message; e.ResultVerified = false;
        });
        public void Cancelled(string message) => State(InteractiveToolStates.Cancelled, message, false);
        public void Uncertain() => Update(e => { if (e.State == InteractiveToolStates.Starting) { e.State = InteractiveToolStates.Uncertain; e.Message = Messages.InteractiveOutcomeUnavailable; } });
        /// <summary>
        /// Disposal ends any dismissal wait and turns a still in-flight entry Uncertain, which
        /// keeps the ID blocked only when the command was posted.
        /// </summary>
        public void Dispose() => Update(e => { e.WaitingForDismissal = false; if (e.State == InteractiveToolStates.Starting || e.State == InteractiveToolStates.AwaitingSelection || e.State == InteractiveToolStates.Running) { e.State = InteractiveToolStates.Uncertain; e.Message = Messages.InteractiveOutcomeUncertain; } });
    }
}
