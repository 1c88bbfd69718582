/*
 * Turns model changes reported through PixyActivity.ModelChanged into spoken alerts passed to
 * PixyPetHost.Alert. All per-document state is kept in dictionaries guarded by one lock and keyed
 * by the document's path, or by its title when it has no path: the last warning count, when the
 * document was first seen modified, when each alert kind last spoke, and the leader's last added
 * elements. Nothing happens until Start subscribes; the first change event then hooks the save and
 * sync events that clear the unsaved clock. A single change event can speak at most one alert, and
 * a rise in warnings takes priority over the save reminder.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Document = Autodesk.Revit.DB.Document;

namespace Tortabex.Pet;

/// <summary>
/// Pixy's reactions to what the leader does in Revit, spoken by the desktop companion when (and only when) she can be heard.
///</summary>
internal static class PetAlerts
{
    private static readonly object Gate = new object();
    /// <summary>
    /// Last warning count seen per document; compared with the current count to find how many
    /// warnings a change introduced.
    /// </summary>
    private static readonly Dictionary<string, int> Warnings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last time each alert kind, such as "warnings:" plus the key, was spoken; ordinal comparison,
    /// so kinds differing only in case are tracked apart.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Spoken = new(StringComparer.Ordinal);
    /// <summary>
    /// When each document was first seen modified; entries are dropped when the document is seen
    /// unmodified or is saved or synced.
    /// </summary>
    private static readonly Dictionary<string, DateTime> DirtySince = new(StringComparer.OrdinalIgnoreCase);

    ///<summary>
    /// The transaction names and unique ids of the model elements the leader last added to the model, as her
    /// ModelChanged hook saw them.
    ///</summary>
    public static (string Added, IReadOnlyList<string> Changed) LastAdded(Document doc)
    {
        lock (Gate)
        {
            // With no recorded user addition for this document, an empty name and an empty list
            // are returned.
            return LastUserChange.TryGetValue(Key(doc), out var change) ? (change.Item1, change.Item2) : (string.Empty, Array.Empty<string>());
        }
    }

    /// <summary>Hears the model as the leader changes it. Safe to call more than once.</summary>
    public static void Start()
    {
        lock (Gate)
        {
            // Stops a second subscription, which would run OnModelChanged twice for every change.
            if (_started)
            {
                return;
            }
            _started = true;
        }
        PixyActivity.ModelChanged += OnModelChanged;
    }

    private static void OnModelChanged(DocumentChangedEventArgs e)
    {
        try
        {
            var doc = e.GetDocument();
            // Family and invalid documents are skipped entirely, so they get no warning tracking
            // and no reminders.
            if (doc == null || doc.IsFamilyDocument || !doc.IsValidObject)
            {
                return;
            }
            var key = Key(doc);
            HookSaves(doc.Application);

            var warnings = doc.GetWarnings().Count;
            int before;
            lock (Gate)
            {
                if (!Warnings.TryGetValue(key, out before))
                {
                    // A document's first event seeds its count, so warnings already in the model
                    // never trigger an alert: seeing 3 first gives no rise, and a later 5 reports
                    // 2 new.
                    before = warnings;
                }
                Warnings[key] = warnings;
            }

            // Transactions committed by Pixy's own services carry her prefix; those are not the leader's doing.
            var automated = false;
            foreach (var name in e.GetTransactionNames())
            {
                // One Pixy-prefixed name marks the whole event as automated.
                if (name.StartsWith("Pixy", StringComparison.Ordinal))
                {
                    automated = true;
                }
            }

            if (e.Operation == UndoOperation.TransactionCommitted && !automated && e.GetAddedElementIds().Count > 0)
            {
                var added = new List<string>();
                foreach (var id in e.GetAddedElementIds())
                {
                    var element = doc.GetElement(id);
                    // Only model-category instances that are not view-specific are kept; types,
                    // annotations and elements without a category are skipped.
                    if (element is ElementType || element == null || element.ViewSpecific || element.Category == null || element.Category.CategoryType != CategoryType.Model)
                    {
                        continue;
                    }
                    // An element must have a level, or one of the three level parameters, to count
                    // as placed in the model.
                    if (!(element.LevelId != ElementId.InvalidElementId || element.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT) != null ||
                        element.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM) != null || element.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM) != null))
                    {
                        continue;
                    }
                    // At most 500 ids are kept; the remaining elements are still scanned.
                    if (added.Count < 500)
                    {
                        added.Add(element.UniqueId);
                    }
                }
                // If every added element was filtered out, the previous record is left in place.
                if (added.Count > 0)
                {
                    lock (Gate)
                    {
                        LastUserChange[key] = (string.Join(", ", e.GetTransactionNames()), added);
                    }
                }
            }

            // Undo and redo update the count silently. Due records the time when it returns true,
            // so warning alerts for a document stay quiet for 45 seconds.
            if (warnings > before && e.Operation == UndoOperation.TransactionCommitted && !automated && Due("warnings:" + key, WarningQuiet))
            {
                var extra = warnings - before;
                Say("warning", $"Pixy noticed {extra} new warning{(extra == 1 ? "" : "s")} in the model. There are {warnings} now. Shall we have a look?");
                return;
            }

            DateTime since;
            lock (Gate)
            {
                // The unsaved clock starts at the first modified change seen, not at the first
                // edit.
                if (!doc.IsModified)
                {
                    DirtySince.Remove(key);
                    return;
                }
                if (!DirtySince.TryGetValue(key, out since))
                {
                    DirtySince[key] = since = DateTime.UtcNow;
                }
            }
            var unsaved = DateTime.UtcNow - since;
            // Documents without a path never get a reminder. Once a document has been unsaved for
            // more than 30 minutes, the reminder repeats at most every 30 minutes; 31 minutes 40
            // seconds is shown as 31.
            if (!string.IsNullOrEmpty(doc.PathName) && unsaved > SaveAfter && Due("save:" + key, SaveAfter))
            {
                Say("save",
                    doc.IsWorkshared ?
                    $"{doc.Title} has been changed and not synced with the cloud model for {(int)unsaved.TotalMinutes} minutes. Do you want to sync?"
                    : $"{doc.Title} has been changed and not saved for {(int)unsaved.TotalMinutes} minutes. Do you want to save?");
            }
        }
        catch
        {
        }
    }

    private static string Key(Document doc)
    {
        // Unsaved documents that share a title also share all tracked state.
        return string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
    }

    private static void HookSaves(Autodesk.Revit.ApplicationServices.Application app)
    {
        lock (Gate)
        {
            if (_savesHooked || app == null)
            {
                return;
            }
            _savesHooked = true;
        }
        app.DocumentSaved += (_, a) => Saved(a.Document);
        app.DocumentSavedAs += (_, a) => Saved(a.Document);
        app.DocumentSynchronizedWithCentral += (_, a) => Saved(a.Document);
    }

    private static void Saved(Document doc)
    {
        try
        {
            lock (Gate)
            {
                // Any exception here is dropped so that the save event handler never throws.
                DirtySince.Remove(Key(doc));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true and stamps the time when the kind has never spoken or its quiet period has
    /// passed.
    /// </summary>
    private static bool Due(string kind, TimeSpan quiet)
    {
        lock (Gate)
        {
            if (Spoken.TryGetValue(kind, out var last) && DateTime.UtcNow - last < quiet)
            {
                return false;
            }
            Spoken[kind] = DateTime.UtcNow;
            return true;
        }
    }

    private static void Say(string key, string text)
    {
        PixyPetHost.Alert(key, text);
    }

    private static bool _started, _savesHooked;
    /// <summary>
    /// The leader's last qualifying addition per document: transaction names joined by commas, and
    /// element unique ids.
    /// </summary>
    private static readonly Dictionary<string, (string When, List<string> Ids)> LastUserChange = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan WarningQuiet = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan SaveAfter = TimeSpan.FromMinutes(30);
}
