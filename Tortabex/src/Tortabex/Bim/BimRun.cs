using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex.Bim
{
    /// <summary>
    /// One managed generation pass. Every producer in ZalnoNia follows the same lifecycle:
    /// <list type="number">
    /// <item><term>Begin</term><description>create the run with its document-scoped run id.</description></item>
    /// <item><term>Add / ReplacePrevious</term><description>register the elements the producer just built, and collect the previous run's elements that the new pass replaces.</description></item>
    /// <item><term>Commit</term><description>inside a transaction, remove the stale elements, provision any missing parameter bindings, and write the parameters onto every element that was registered.</description></item>
    /// </list>
    /// Registration only records an id. No parameters are touched until <see cref="Commit"/>, and nothing is
    /// removed until then either.
    /// </summary>
    internal sealed class BimRun
    {
        private readonly Document _doc;
        private readonly BimTool _tool;
        /// <summary>
        /// Run id is the document's session prefix followed by a fresh run id, so ids from two open
        /// documents can never collide.
        /// </summary>
        private readonly string _runId;
        private readonly DateTime _startedUtc;
        /// <summary>
        /// Set on the first Commit call; later calls return the same report and NotifyIfNeeded does
        /// nothing before it is set.
        /// </summary>
        private bool _committed;
        private bool _studioPublished;
        private readonly List<BimElementSpec> _specs = new List<BimElementSpec>();
        /// <summary>
        /// Element id values of registered specs; this keeps registration idempotent and stops a
        /// freshly built element from being queued for removal.
        /// </summary>
        private readonly HashSet<long> _registered = new HashSet<long>();

        /// <summary>Logical key of the element a stale one replaced, mapped to that element's Pixy id.</summary>
        private readonly Dictionary<string, string> _previousIdentities =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// May hold ids that were deleted since they were collected; the removal step filters them
        /// again against the document and the registered set.
        /// </summary>
        private readonly List<ElementId> _pendingRemoval = new List<ElementId>();
        /// <summary>
        /// Ids already classified by ReplacePrevious; RollbackTo removes only ids taken back from
        /// the pending list, so kept candidates stay classified.
        /// </summary>
        private readonly HashSet<long> _classified = new HashSet<long>();
        /// <summary>
        /// Keys in the order they were captured, so RollbackTo can release exactly the identities
        /// added after a mark.
        /// </summary>
        private readonly List<string> _capturedKeys = new List<string>();
        private readonly BimRunReport _report = new BimRunReport();

        // ── Ownership index ──────────────────────────────────────────────────
        // Re-reading every owned element costs time per call, so that read is memoised
        // for the run's lifetime. It is built lazily on the first query.
        private List<(ElementId id, PixyOwnershipRecord record)> _ownedIndex;

        private BimRun(Document doc, BimTool tool)
        {
            _doc = doc;
            _tool = tool;
            // The prefix is per document, never codebase-wide.
            _runId = BimGenerationSession.Prefix(doc) + PixyIdentity.NewRunId();
            _startedUtc = DateTime.UtcNow;
        }

        public Document Doc => _doc;
        public BimTool Tool => _tool;
        /// <summary>Managed generation must not partially replace output when an exact removal or a
        /// framework-written replacement fails.</summary>
        private bool RequiresVerifiedReplacement => _tool is BimTool.Frame or BimTool.Spaces or BimTool.Ceiling or BimTool.Facade;
        public string RunId => _runId;
        public DateTime StartedUtc => _startedUtc;
        public int Count => _specs.Count;
        public BimRunReport Report => _report;

        /// <summary>
        /// Begin the managed paths without consulting the BIM state.
        /// </summary>
        internal static BimRun BeginManaged(Document doc, BimTool tool)
        {
            // Family documents get no run.
            if (doc == null || doc.IsFamilyDocument) return null;
            return new BimRun(doc, tool);
        }

        /// <summary>
        /// The single front door. Returns <c>null</c> when ZalnoNia is off, which switches the
        /// caller onto its original uncounted path:
        /// <code>
        /// var run = BimRun.Begin(doc, BimTool.Wall);
        /// var ok = run == null ? TryCreate(info) : run.Add(TryCreate(info), role);
        /// run?.Commit();
        /// </code>
        /// </summary>
        public static BimRun Begin(Document doc, BimTool tool)
        {
            try
            {
                // Anything thrown while reading the state, including by the constructor's prefix
                // lookup, falls to the catch below and gives null.
                if (!ZalnoNiaState.IsOn(doc)) return null;
                return new BimRun(doc, tool);
            }
            catch
            {
                // Any failure reads the same as "off".
                return null;
            }
        }

        // ── Registration ─────────────────────────────────────────────────────

        /// <summary>
        /// Register an element created by the producer. Null, invalid ids and repeats are ignored,
        /// so a caller can hand over the return of a create method unconditionally.
        /// </summary>
        public BimElementSpec Add(ElementId id, string role)
        {
            var spec = new BimElementSpec(id, role);
            Add(spec);
            return spec;
        }

        public void Add(BimElementSpec spec)
        {
            if (spec?.ElementId == null || spec.ElementId == ElementId.InvalidElementId) return;
            // HashSet.Add returns false for a repeat, so the first registration of an element wins
            // and later specs for it are dropped.
            if (!_registered.Add(spec.ElementId.Value)) return;

            // One-based position in registration order, so the first spec gets 1; an explicit
            // index set by the producer is kept.
            if (!spec.Index.HasValue)
                spec.Index = _specs.Count + 1;

            _specs.Add(spec);
        }

        /// <summary>
        /// Collect the previous passes' output for replacement and count every candidate the ownership
        /// contract refuses to remove. The owning tool's <paramref name="legacyCheck"/> lets stores from
        /// before the marker still register as replaceable. Ids already registered in this run are skipped.
        /// </summary>
        public void ReplacePrevious(IEnumerable<ElementId> candidates, Func<Element, bool> legacyCheck)
        {
            if (candidates == null) return;
            foreach (var id in candidates.Where(i => i != null && i != ElementId.InvalidElementId).Distinct())
            {
                // Each candidate is classified once per run.
                if (_registered.Contains(id.Value) || !_classified.Add(id.Value)) continue;
                var element = _doc.GetElement(id);
                if (element == null) continue;

                switch (PixyOwnership.Classify(element, _tool, legacyCheck, out var record))
                {
                    case PixyOwnership.Verdict.Remove:
                        _pendingRemoval.Add(id);
                        // Keep the previous pass's Pixy id so this run can carry it forward.
                        if (record != null && !string.IsNullOrEmpty(record.LogicalKey)
                            && !string.IsNullOrEmpty(record.PixyElementId)
                            && !_previousIdentities.ContainsKey(record.LogicalKey))
                        {
                            // When two stale elements share a logical key, the first one seen
                            // keeps its id and later ones are removed without carrying theirs
                            // forward.
                            _previousIdentities[record.LogicalKey] = record.PixyElementId;
                            _capturedKeys.Add(record.LogicalKey);
                        }
                        break;
                    case PixyOwnership.Verdict.KeepModified:
                        _report.KeptModified++;
                        // Detached before it is counted as kept, so later queries and passes no
                        // longer treat the edited element as owned.
                        PixyOwnership.Detach(element, record);
                        break;
                    case PixyOwnership.Verdict.KeepPinned:
                        _report.KeptPinned++;
                        break;
                    case PixyOwnership.Verdict.KeepOtherOwner:
                    // Elements owned by another tool are counted together with unverified ones.
                    case PixyOwnership.Verdict.KeepUnverified:
                        _report.KeptUnverified++;
                        break;
                }
            }
        }

        /// <summary>
        /// Previously-owned elements of this tool belonging to a specific host (and, optionally, to a face of
        /// it).
        /// </summary>
        public IEnumerable<ElementId> OwnedOnHost(string hostUniqueId, string faceKey = null,
            string extraKey = "FaceKey")
        {
            if (string.IsNullOrEmpty(hostUniqueId)) return Enumerable.Empty<ElementId>();
            return OwnedWhere(r => string.Equals(r.HostUniqueId, hostUniqueId, StringComparison.Ordinal)
                                   && (faceKey == null || ExtraEquals(r, extraKey, faceKey)));
        }

        /// <summary>
        /// Previously-owned elements of this tool sharing one ownership-extra value.
        /// </summary>
        public IEnumerable<ElementId> OwnedWithExtra(string key, string value)
        {
            return string.IsNullOrEmpty(value)
                ? Enumerable.Empty<ElementId>()
                : OwnedWhere(r => ExtraEquals(r, key, value));
        }

        private static bool ExtraEquals(PixyOwnershipRecord r, string key, string value)
        {
            return ZalnoNiaStorage.DecodeExtra(r.Extra).TryGetValue(key, out var v)
                   && string.Equals(v, value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Previously-owned elements of this tool matching an arbitrary predicate (all of them when the
        /// predicate is null).
        /// </summary>
        public IEnumerable<ElementId> OwnedWhere(Func<PixyOwnershipRecord, bool> predicate)
        {
            if (_ownedIndex == null)
            {
                // Read once per run; only records of this tool are kept.
                var tool = BimTools.DisplayName(Tool);
                // The index is a snapshot taken at the first query; elements created or removed
                // later in the run do not show up in it.
                _ownedIndex = ZalnoNiaStorage.AllOwned(Doc)
                    .Select(e => (id: e.Id, record: ZalnoNiaStorage.ReadOwn(e)))
                    .Where(x => x.record != null && string.Equals(x.record.Tool, tool, StringComparison.Ordinal))
                    .ToList();
            }
            // Materialised into a list so callers can enumerate it while the document changes.
            return _ownedIndex.Where(x => predicate == null || predicate(x.record))
                              .Select(x => x.id).ToList();
        }

        /// <summary>
        /// Previously-owned elements that belong to a face of a host.
        /// </summary>
        public IEnumerable<ElementId> OwnedOnFace(string hostUniqueId, string faceKey)
        {
            return string.IsNullOrEmpty(faceKey)
                ? Enumerable.Empty<ElementId>()
                : OwnedOnHost(hostUniqueId, faceKey: faceKey, extraKey: PixyParameter.Key_);
        }

        /// <summary>Whether an id is part of this run's pending replacements.</summary>
        public bool IsPendingRemoval(ElementId id)
        {
            if (id == null) return false;
            return _pendingRemoval.Any(p => p == id);
        }

        /// <summary>
        /// Elements registered after a checkpoint, in registration order.
        /// </summary>
        public IReadOnlyList<ElementId> IdsSince(Checkpoint mark)
        {
            // Assumes the mark came from this run and no rollback has gone below it; Skip past the
            // end gives an empty list.
            return _specs.Skip(mark.Specs).Select(s => s.ElementId).ToList();
        }

        // ── Checkpoint and rollback ──────────────────────────────────────────

        /// <summary>Everything a run has accumulated so far, as an opaque mark.</summary>
        public Checkpoint Mark()
        {
            return new Checkpoint
            {
                Specs = _specs.Count,
                Removals = _pendingRemoval.Count,
                Keys = _capturedKeys.Count,
                Modified = _report.KeptModified,
                Pinned = _report.KeptPinned,
                Unverified = _report.KeptUnverified,
            };
        }

        /// <summary>
        /// Undo the registration a pass added after <paramref name="mark"/>. The created elements
        /// themselves are NOT deleted — the caller does that.
        ///
        /// Removal candidates collected by <see cref="ReplacePrevious"/> after the mark are taken back as well,
        /// and the kept counters return to their values at the mark. Issues are not rolled back.
        /// </summary>
        public void RollbackTo(Checkpoint mark)
        {
            // Walks backwards so RemoveAt never shifts an index still to be visited.
            for (int i = _specs.Count - 1; i >= mark.Specs; i--)
            {
                _registered.Remove(_specs[i].ElementId.Value);
                _specs.RemoveAt(i);
            }
            for (int i = _pendingRemoval.Count - 1; i >= mark.Removals; i--)
            {
                // Unclassifying lets a later ReplacePrevious after the rollback classify the same
                // candidate again.
                _classified.Remove(_pendingRemoval[i].Value);
                _pendingRemoval.RemoveAt(i);
            }
            // A carried identity whose previous element was restored must be released.
            for (int i = _capturedKeys.Count - 1; i >= mark.Keys; i--)
            {
                _previousIdentities.Remove(_capturedKeys[i]);
                _capturedKeys.RemoveAt(i);
            }
            _report.KeptModified = mark.Modified;
            _report.KeptPinned = mark.Pinned;
            _report.KeptUnverified = mark.Unverified;
        }

        /// <summary>
        /// Let a producer report an issue without throwing. Blank text is ignored.
        /// </summary>
        public void Note(string text)
        {
            if (!string.IsNullOrWhiteSpace(text)) _report.Issues.Add(text);
        }

        // ── Commit ───────────────────────────────────────────────────────────

        /// <summary>
        /// Remove the previous output, provision parameters, and write them onto the new elements.
        /// Never throws: every failure is recorded in the report.
        /// </summary>
        public BimRunReport Commit()
        {
            // Set before any work, so a throw partway through still blocks a second commit from
            // deleting or writing twice.
            if (_committed) return _report;
            _committed = true;

            try
            {
                // Inside an open outer transaction the work joins it; otherwise this method opens
                // and commits its own.
                if (_doc.IsModifiable)
                {
                    CommitInside();
                }
                else
                {
                    using var tx = new Transaction(_doc, PixyText.BIM_NativeTransaction);
                    if (tx.Start() != TransactionStatus.Started)
                    {
                        _report.Issues.Add(PixyText.BIM_NativeTransactionFailed);
                        // Nothing was written, so every registration counts as failed.
                        _report.Failed = _specs.Count;
                        return _report;
                    }
                    CommitInside();
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        _report.Issues.Add(PixyText.BIM_NativeTransactionFailed);
                        // Report the elements as failed and zero the write count,
                        // otherwise the summary reads as if they had been kept.
                        _report.Failed = _specs.Count;
                        _report.Written = 0;
                    }
                }
            }
            catch (Exception ex) // defensive: never let BIM metadata failure escape the generation pass
            {
                _report.Issues.Add(PixyText.BIM_MetadataFailed + ex.Message);
                if (RequiresVerifiedReplacement)
                {
                    // At least one failure is reported even with no registrations, so a verified
                    // replacement that aborted never reads as success.
                    _report.Failed = Math.Max(1, _specs.Count);
                    _report.Written = 0;
                }
                else
                {
                    // Keeps any failures already counted and adds the specs that were not written.
                    _report.Failed = Math.Max(_report.Failed, _specs.Count - _report.Written);
                }
            }

            return _report;
        }

        private void CommitInside()
        {
            // Only registrations whose element still exists take part.
            var live = _specs.Where(s => _doc.GetElement(s.ElementId) != null).ToList();
            if (live.Count == 0)
            {
                // With nothing new alive the old output is left in place, so a failed pass never
                // leaves the model empty.
                _report.PreviousOutputKept = _pendingRemoval.Count > 0;
                return;
            }

            // Removal runs in its own SubTransaction so a failure rolls back alone.
            if (_pendingRemoval.Count > 0 && !RunSub(PixyText.BIM_Report_RemovePrevious, () =>
            {
                var pending = _pendingRemoval.Where(id => _doc.GetElement(id) != null
                                                            && !_registered.Contains(id.Value))
                                             .Distinct().ToList();
                if (pending.Count == 0) return;

                // Delete returns every id it removed, hosted dependents included, which is why
                // Removed can exceed the pending count.
                var deleted = _doc.Delete(pending);

                // Revit may delete more than was asked (hosted children); a verified replacement
                // refuses that.
                if (RequiresVerifiedReplacement && deleted.Except(pending).Any())
                    throw new InvalidOperationException(PixyText.BIM_RemovalExcludedReplacement);

                _report.Removed = deleted.Count;
            }))
            {
                // A failed removal aborts the commit for these tools before any parameter is
                // written; the outer catch records it.
                if (RequiresVerifiedReplacement)
                    throw new InvalidOperationException(PixyText.BIM_RemovalFailedReplacement);
            }

            // A verified replacement lets a regeneration failure surface; other tools ignore it.
            if (RequiresVerifiedReplacement)
                _doc.Regenerate();
            else
                try { _doc.Regenerate(); } catch { }

            // Resolve categories after regeneration.
            var categories = live.Select(s => _doc.GetElement(s.ElementId)?.Category?.Id)
                                  .Where(c => c != null).Distinct().ToList();

            ZalnoNiaParameters.BindResult binds = null;
            if (!RunSub(PixyText.BIM_Report_BindParameters, () =>
                {
                    binds = ZalnoNiaParameters.EnsureBound(_doc, categories);
                }) || binds == null)
            {
                // An empty bind result lets the writes still run, each reporting its own failure
                // rather than stopping the pass.
                binds = new ZalnoNiaParameters.BindResult();
                _report.Issues.Add(PixyText.BIM_BindFailed);
            }
            else
            {
                _report.Issues.AddRange(binds.Issues);
            }

            var writer = new BimElementWriter(_doc, this, binds);
            var notes = new List<string>();

            foreach (var spec in live)
            {
                // A producer re-registering a stable logical key keeps the id of the element it
                // replaced; anything new gets a fresh one. Each element is written in its own
                // SubTransaction and rolls back alone.
                var pixyId = spec.PreservePixyElementId;

                bool preserved = !string.IsNullOrEmpty(pixyId);

                // A producer-supplied id takes priority over a carried one, so the carried
                // identity stays free for another spec with that key.
                if (!preserved && !string.IsNullOrEmpty(spec.LogicalKey)
                    && _previousIdentities.TryGetValue(spec.LogicalKey, out var carried))
                {
                    pixyId = carried;
                    preserved = true;
                    // Consumed, so two specs can never share an identity.
                    _previousIdentities.Remove(spec.LogicalKey);
                }

                if (string.IsNullOrEmpty(pixyId))
                    pixyId = PixyIdentity.NewPixyElementId();

                // A null label keeps per-element failures out of the issue list; they show only in
                // the Failed count.
                var wrote = RunSub(null, () => writer.Write(spec, pixyId, notes));
                if (wrote)
                {
                    _report.Written++;
                    if (preserved) _report.IdentitiesPreserved++;
                }
                else
                {
                    _report.Failed++;
                }
            }

            _report.Issues.AddRange(notes);
        }

        /// <summary>
        /// Run one Revit operation inside its own SubTransaction, so its outcome is decided on
        /// its own. A failure is rolled back. Returns whether the operation is in the model.
        /// </summary>
        private bool RunSub(string what, Action action)
        {
            using var sub = new SubTransaction(_doc);
            try
            {
                sub.Start();
                action();
                var outcome = sub.Commit();

                // For verified tools a commit that did not succeed counts as a failure instead of
                // being treated as done.
                if (RequiresVerifiedReplacement && outcome != TransactionStatus.Committed)
                    throw new InvalidOperationException(PixyText.BIM_SubTransactionNotCommitted);

                return true;
            }
            catch (Exception ex) when (!RequiresVerifiedReplacement
                || ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                // Roll back only a sub-transaction that is still open.
                try
                {
                    // After a failed Commit the sub-transaction may already be closed, and rolling
                    // it back again would throw.
                    if (sub.GetStatus() == TransactionStatus.Started)
                        sub.RollBack();
                }
                catch { }

                if (what != null)
                    _report.Issues.Add(PixyText.BIM_Report_Failed + what + PixyText.BIM_Report_Separator + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// After commit, publish the run's element ids to the Studio host once, then show the
        /// report to the user when it needs attention.
        /// </summary>
        public void NotifyIfNeeded()
        {
            if (!_committed) return;

            if (!_studioPublished)
            {
                // Marked before publishing, so a throw in Publish is reported once and never
                // retried.
                _studioPublished = true;
                try
                {
                    Tortabex.ScheduleStudio.StudioHost.Publish(this, _specs.Select(s => s.ElementId));
                }
                catch (Exception ex)
                {
                    Tortabex.ScheduleStudio.StudioHost.ReportFailure(ex);
                }
            }

            if (!_report.NeedsAttention) return;

            var text = _report.Summary(BimTools.DisplayName(Tool));
            try
            {
                // Queued on the dispatcher rather than shown at once, so the dialog does not block
                // the caller during the Revit command.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                        try
                        {
                            ModernMessageBox.Show(text, PixyText.BIM_ScheduleStudio_AppTitle,
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Warning,
                                null,
                                null);
                        }
                        catch (Exception) { }
                    }));
            }
            catch (Exception) { }
        }

        /// <summary>A position in a run's accumulated state, used with Mark/RollbackTo.</summary>
        public struct Checkpoint
        {
            internal int Specs;
            internal int Removals;
            internal int Keys;
            internal int Modified;
            internal int Pinned;
            internal int Unverified;
        }
    }
}
