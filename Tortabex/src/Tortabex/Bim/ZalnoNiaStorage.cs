/*
 * Stores and reads TORTABEX records on Revit elements through extensible storage. Each of the
 * three schemas is fetched lazily: it is looked up by GUID, built only if that lookup finds
 * nothing, then cached in a static field. The element schema holds ten string fields, an int
 * version and a bool flag, while the schedule and type schemas hold a single "Key" string. The
 * readers catch every exception and return null, but the writers let exceptions propagate and must
 * run inside an open Revit transaction. The Extra field uses the key=value line format that
 * EncodeExtra writes and DecodeExtra parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Tortabex.Bim {
internal static class ZalnoNiaStorage {
    /// <summary>
    /// With write access set to AccessLevel.Vendor, only add-ins registered under this vendor id
    /// can write entities of these schemas.
    /// </summary>
    private const string Vendor = "TORTABEX";
    /// <summary>Start of the per-document prefix of generated Pixy ids.</summary>
    internal const string PixyIdPrefix = "PIXY-";
    /// <summary>
    /// Stored data is found by these GUIDs, so changing one leaves entities already saved under the
    /// old GUID unreadable here.
    /// </summary>
    private static readonly Guid ElementSchemaGuid = new Guid("A2B54E3E-2E9A-4F9C-9F0A-1E1B0E9C2B41");
    private static readonly Guid ScheduleSchemaGuid = new Guid("A2B54E3E-2E9A-4F9C-9F0A-1E1B0E9C2B42");
    private static readonly Guid TypeSchemaGuid = new Guid("A2B54E3E-2E9A-4F9C-9F0A-1E1B0E9C2B43");

    /// <summary>
    /// These are static, so once set they last for the whole session and are shared by every
    /// document.
    /// </summary>
    private static Schema _element, _schedule, _type;

    // ─── Schemas ────────────────────────────────────────────────────────

    public static Schema ElementSchema => _element ??= Lookup(ElementSchemaGuid) ?? BuildElementSchema();
    public static Schema ScheduleSchema => _schedule ??= Lookup(ScheduleSchemaGuid) ?? BuildSimpleSchema(ScheduleSchemaGuid, "TortabexSchedule", "Key");
    public static Schema TypeSchema => _type ??= Lookup(TypeSchemaGuid) ?? BuildSimpleSchema(TypeSchemaGuid, "TortabexType", "Key");

    private static Schema Lookup(Guid g) { try { return Schema.Lookup(g); } catch { return null; } }

    private static Schema BuildElementSchema() {
        var sb = new SchemaBuilder(ElementSchemaGuid);
        sb.SetSchemaName("TortabexOwnership");
        sb.SetVendorId(Vendor);
        sb.SetReadAccessLevel(AccessLevel.Public);
        sb.SetWriteAccessLevel(AccessLevel.Vendor);
        sb.SetDocumentation("Provenance of a TORTABEX-owned model object.");
        // Read and Write address fields by these exact strings, so a name must match in all three
        // places.
        foreach (var f in new[] { "TortabexElementId", "LogicalKey", "ElementUniqueId", "Tool", "Role", "RunId", "HostUniqueId", "SourceUniqueIds", "Fingerprint", "Extra" })
            sb.AddSimpleField(f, typeof(string));
        sb.AddSimpleField("SchemaVersion", typeof(int));
        sb.AddSimpleField("Detached", typeof(bool));
        return sb.Finish();
    }

    private static Schema BuildSimpleSchema(Guid guid, string name, string field) {
        var sb = new SchemaBuilder(guid);
        sb.SetSchemaName(name);
        sb.SetVendorId(Vendor);
        sb.SetReadAccessLevel(AccessLevel.Public);
        sb.SetWriteAccessLevel(AccessLevel.Vendor);
        sb.AddSimpleField(field, typeof(string));
        return sb.Finish();
    }

    // ─── Read / Write ownership ────────────────────────────────────────

    /// <summary>
    /// Ownership counts only if it refers to this element. A copy duplicates the
    /// entity; the duplicate keeps the source UniqueId, so it must not
    /// be treated as TORTABEX-owned.
    /// </summary>
    public static PixyOwnershipRecord ReadOwn(Element e) {
        var r = Read(e);
        // A failed read and a mismatched UniqueId both give null, so callers cannot tell a copied
        // element from an unowned one.
        return r != null && string.Equals(r.ElementUniqueId, e.UniqueId, StringComparison.Ordinal) ? r : null;
    }

    public static PixyOwnershipRecord Read(Element e) {
        if (e == null) return null;
        try {
            var s = ElementSchema;
            var ent = e.GetEntity(s);
            // An element without this schema's entity yields an invalid entity, which is reported
            // here as no record.
            if (ent == null || !ent.IsValid()) return null;
            return new PixyOwnershipRecord {
                PixyElementId = ent.Get<string>("TortabexElementId"),
                LogicalKey = ent.Get<string>("LogicalKey"),
                ElementUniqueId = ent.Get<string>("ElementUniqueId"),
                Tool = ent.Get<string>("Tool"),
                Role = ent.Get<string>("Role"),
                RunId = ent.Get<string>("RunId"),
                HostUniqueId = ent.Get<string>("HostUniqueId"),
                SourceUniqueIds = ent.Get<string>("SourceUniqueIds"),
                Fingerprint = ent.Get<string>("Fingerprint"),
                Extra = ent.Get<string>("Extra"),
                SchemaVersion = ent.Get<int>("SchemaVersion"),
                Detached = ent.Get<bool>("Detached")
            };
        } catch (Exception) {
            return null;
        }
    }

    public static void Write(Element e, PixyOwnershipRecord r) {
        // Null strings are stored as empty strings, so Read returns "" rather than null after a
        // round trip.
        var ent = new Entity(ElementSchema);
        ent.Set<string>("TortabexElementId", r.PixyElementId ?? string.Empty);
        ent.Set<string>("LogicalKey", r.LogicalKey ?? string.Empty);
        // If the record leaves this null, the element's own UniqueId is stored, which makes
        // ReadOwn accept the element afterwards.
        ent.Set<string>("ElementUniqueId", r.ElementUniqueId ?? e.UniqueId ?? string.Empty);
        ent.Set<string>("Tool", r.Tool ?? string.Empty);
        ent.Set<string>("Role", r.Role ?? string.Empty);
        ent.Set<string>("RunId", r.RunId ?? string.Empty);
        ent.Set<string>("HostUniqueId", r.HostUniqueId ?? string.Empty);
        ent.Set<string>("SourceUniqueIds", r.SourceUniqueIds ?? string.Empty);
        ent.Set<string>("Fingerprint", r.Fingerprint ?? string.Empty);
        ent.Set<string>("Extra", r.Extra ?? string.Empty);
        ent.Set<int>("SchemaVersion", r.SchemaVersion);
        ent.Set<bool>("Detached", r.Detached);
        // This replaces any existing entity of the same schema on the element.
        e.SetEntity(ent);
    }

    /// <summary>Elements that carry TORTABEX ownership. Cheap scan via the schema guid filter.</summary>
    public static IEnumerable<Element> AllOwned(Document doc) {
        if (doc == null) yield break;
        // C# forbids yield return inside a try block that has a catch, so the elements are
        // collected into a list first.
        IList<Element> all;
        try {
            // The filter matches any element carrying the entity, including copies, so callers
            // still need ReadOwn to confirm ownership.
            all = new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(ElementSchema.GUID)).ToElements();
        } catch (Exception) {
            yield break;
        }
        // This is an iterator, so the collector runs only when enumeration begins.
        foreach (var e in all) yield return e;
    }

    // ─── Schedule / type keys ──────────────────────────────────────────

    public static string ReadKey(Element e, Schema schema) {
        if (e == null) return null;
        try {
            var ent = e.GetEntity(schema);
            return ent != null && ent.IsValid() ? ent.Get<string>("Key") : null;
        } catch { return null; }
    }

    public static void WriteKey(Element e, Schema schema, string key) {
        var ent = new Entity(schema);
        // A null key is stored as "", and ReadKey then returns "".
        ent.Set<string>("Key", key ?? string.Empty);
        e.SetEntity(ent);
    }

    // ─── Extra field encoding (key=value lines) ────────────────────────

    public static string EncodeExtra(IDictionary<string, string> extra) {
        if (extra == null || extra.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        // Sorting by key ordinally gives the same text for the same content whatever the insertion
        // order.
        foreach (var kv in extra.OrderBy(k => k.Key, StringComparer.Ordinal)) {
            // Entries with a blank key or a null value are dropped without notice.
            if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null) continue;
            // Keys lose '=' and values lose line breaks, so each entry stays on one line and the
            // first '=' marks the split. For example, key "a=b" with value "x\ny" becomes "a_b=x
            // y".
            sb.Append(kv.Key.Replace('=', '_').Replace('\n', ' '))
              .Append('=')
              .Append(kv.Value.Replace('\r', ' ').Replace('\n', ' '))
              .Append('\n');
        }
        return sb.ToString();
    }

    public static Dictionary<string, string> DecodeExtra(string text) {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text)) return d;
        foreach (var line in text.Split('\n')) {
            var idx = line.IndexOf('=');
            // This skips lines with no '=' or a leading '=', including the empty piece after the
            // final newline.
            if (idx <= 0) continue;
            // Values may contain '=', so "k=a=b" maps k to "a=b", and a repeated key keeps its
            // last value.
            d[line.Substring(0, idx)] = line.Substring(idx + 1);
        }
        return d;
    }
}
}
