/*
 * Links each pattern to the source face it was generated from, and keeps that link inside the same
 * Revit document as an Extensible Storage entity on a DataStorage element. RecordPattern creates
 * or updates a link after a pattern is generated. SetState, SetRule and Delete each change one
 * link inside a transaction of their own. Regenerate reruns the generator with the settings stored
 * in a link. After Start, model-change notifications go to OnModelChanged, which uses a cached map
 * of source ids per document to find affected links and records their stale reasons in an
 * in-memory map. It can also queue automatic regeneration, and the static _regenerating flag stops
 * regeneration's own edits from being treated as outside changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Tortabex.Bim;
using Tortabex.Pet;

namespace Tortabex.Relations
{
    /// <summary>
    /// İlişki havuzu. Kaynaktan üretilen pattern ile kaynak arasındaki bağ, o model içindeki
    /// bir DataStorage elementine (Extensible Storage) yazılır — dosya dışı yapı yok.
    /// </summary>
    internal static class TortabexRelations
    {
        /// <summary>
        /// RecordPattern writes this as the Tool value and uses it to match existing records. It is
        /// the only tool Regenerate accepts and the key passed to the license checks.
        /// </summary>
        public const string PatternTool = "Pattern Generator";
        /// <summary>
        /// Encode appends the area scale under this key after the option properties, so it shares
        /// the settings text without being a PatternOptions property.
        /// </summary>
        internal const string AreaScaleKey = "__AreaScale";

        /// <summary>
        /// Names both the transaction group and the inner transaction in Regenerate. OnModelChanged
        /// ignores changes from transactions with this name, so regeneration does not flag its own
        /// output.
        /// </summary>
        private const string RegenerateName = "Regenerate Tortabex Pattern";

        /// <summary>
        /// The fixed GUID lets Schema.Lookup find records written in earlier sessions of the same
        /// model.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid(Tortabex.Bim.TortabexLang.RelationSchemaGuid);
        /// <summary>
        /// Each name becomes a string field of the schema. Because Schema looks up an existing
        /// schema by GUID first, changes to this list only apply where no schema with that GUID
        /// exists yet.
        /// </summary>
        private static readonly string[] Fields = {Tortabex.Bim.TortabexLang.RelationIdField, Tortabex.Bim.TortabexLang.RelationToolField,
            Tortabex.Bim.TortabexLang.RelationSourceIdField, Tortabex.Bim.TortabexLang.RelationFaceStableField, Tortabex.Bim.TortabexLang.RelationFaceKeyField, Tortabex.Bim.TortabexLang.RelationGeneratedField, Tortabex.Bim.TortabexLang.RelationSettingsField, Tortabex.Bim.TortabexLang.RelationStateField,
            Tortabex.Bim.TortabexLang.RelationRuleField, Tortabex.Bim.TortabexLang.RelationUpdatedField, Tortabex.Bim.TortabexLang.RelationFingerprintField, Tortabex.Bim.TortabexLang.RelationNoteField};
        /// <summary>
        /// Lazily built or looked-up schema, cached for the process; only Write goes through it.
        /// </summary>
        private static Schema? _schema;
        /// <summary>
        /// True only while Regenerate is running. It is static, so it silences OnModelChanged for
        /// every open document during that time.
        /// </summary>
        private static bool _regenerating;
        /// <summary>
        /// Guards Start so the ModelChanged handler is subscribed at most once.
        /// </summary>
        private static bool _started;

        /// <summary>Arayüzün durumu izlemesi için havuz değiştiğinde / durum güncellendiğinde
        /// tetiklenir.</summary>
        public static event Action? Changed;

        /// <summary>
        /// Only writes use this property. All calls Schema.Lookup directly, so reading a model with
        /// no relations never creates the schema.
        /// </summary>
        private static Schema Schema
        {
            get
            {
                if (_schema != null) return _schema;
                // A failed lookup is treated like "not found" and falls through to building the
                // schema.
                try { _schema = Schema.Lookup(SchemaGuid); } catch { }
                if (_schema != null) return _schema;
                // Anyone may read the schema, but writing is limited to the vendor id. Besides the
                // string fields, it has one int version field.
                var sb = new SchemaBuilder(SchemaGuid);
                sb.SetSchemaName(Tortabex.Bim.TortabexLang.RelationSchemaName);
                sb.SetVendorId(Tortabex.Bim.TortabexLang.BimVendorId); sb.SetReadAccessLevel(AccessLevel.Public); sb.SetWriteAccessLevel(AccessLevel.Vendor);
                sb.SetDocumentation(Tortabex.Bim.TortabexLang.RelationSchemaDoc);
                foreach (var f in Fields) sb.AddSimpleField(f, typeof(string));
                sb.AddSimpleField(Tortabex.Bim.TortabexLang.PatternVersionField, typeof(int));
                // The built schema is cached so Finish runs once per process.
                return _schema = sb.Finish();
            }
        }

        /// <summary>Modeldeki DataStorage elemanlarındaki ilişki entity'lerinden okunur.</summary>
        public static List<RelationRecord> All(Document doc)
        {
            // Returns an empty list for a null document, a family document, or a model where the
            // schema was never registered.
            var list = new List<RelationRecord>();
            if (doc == null || doc.IsFamilyDocument) return list;
            Schema? schema;
            try { schema = Schema.Lookup(SchemaGuid); } catch { return list; }
            if (schema == null) return list;                             // hiç ilişki yok
            // Every DataStorage in the model is scanned; elements without a valid entity of this
            // schema are skipped.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)))
            {
                Entity entity;
                // A storage element that refuses the read is skipped rather than aborting the
                // whole scan.
                try { entity = e.GetEntity(schema); } catch { continue; }
                if (entity == null || !entity.IsValid()) continue;
                // Missing or unreadable fields become the empty value, so every string property of
                // a returned record is non-null.
                string S(string field) { try { return entity.Get<string>(field) ?? Tortabex.Bim.TortabexLang.Empty; } catch { return Tortabex.Bim.TortabexLang.Empty; } }
                // Generated is split on ';' with empty parts dropped, so "a;;b" gives [a, b] and
                // an empty field gives an empty list.
                list.Add(new RelationRecord
                {
                    StorageId = e.Id,
                    RelationId = S(Tortabex.Bim.TortabexLang.RelationIdField),
                    Tool = S(Tortabex.Bim.TortabexLang.RelationToolField),
                    SourceUniqueId = S(Tortabex.Bim.TortabexLang.RelationSourceIdField),
                    FaceStable = S(Tortabex.Bim.TortabexLang.RelationFaceStableField),
                    FaceKey = S(Tortabex.Bim.TortabexLang.RelationFaceKeyField),
                    Settings = S(Tortabex.Bim.TortabexLang.RelationSettingsField),
                    State = S(Tortabex.Bim.TortabexLang.RelationStateField),
                    Rule = S(Tortabex.Bim.TortabexLang.RelationRuleField),
                    Updated = S(Tortabex.Bim.TortabexLang.RelationUpdatedField),
                    SourceFingerprint = S(Tortabex.Bim.TortabexLang.RelationFingerprintField),
                    Note = S(Tortabex.Bim.TortabexLang.RelationNoteField),
                    Generated = S(Tortabex.Bim.TortabexLang.RelationGeneratedField).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                });
            }
            return list;
        }

        /// <summary>
        /// Needs an open transaction from the caller. SetState, SetRule and Regenerate open one;
        /// RecordPattern relies on the one its caller opened.
        /// </summary>
        private static void Write(Document doc, RelationRecord r)
        {
            // The stored id is reused only if it still resolves to a DataStorage. Otherwise a new
            // storage element is created.
            DataStorage? store = r.StorageId != null && r.StorageId != ElementId.InvalidElementId
                ? doc.GetElement(r.StorageId) as DataStorage : null;
            // The new id is written back into the record, so later writes to the same record
            // update this element instead of adding another.
            if (store == null) { store = DataStorage.Create(doc); r.StorageId = store.Id; }
            // A fresh entity is filled with every field each time, so SetEntity replaces the whole
            // previous entity on the element.
            var e = new Entity(Schema);
            e.Set(Tortabex.Bim.TortabexLang.RelationIdField, r.RelationId ?? Tortabex.Bim.TortabexLang.Empty);
            e.Set(Tortabex.Bim.TortabexLang.RelationToolField, r.Tool ?? Tortabex.Bim.TortabexLang.Empty);
            e.Set(Tortabex.Bim.TortabexLang.RelationSourceIdField, r.SourceUniqueId ?? Tortabex.Bim.TortabexLang.Empty);
            e.Set(Tortabex.Bim.TortabexLang.RelationFaceStableField, r.FaceStable ?? Tortabex.Bim.TortabexLang.Empty);
            e.Set(Tortabex.Bim.TortabexLang.RelationFaceKeyField, r.FaceKey ?? Tortabex.Bim.TortabexLang.Empty);
            // The generated UniqueIds are joined into one string field.
            e.Set(Tortabex.Bim.TortabexLang.RelationGeneratedField, string.Join(Tortabex.Bim.TortabexLang.OrderedListSepWire, r.Generated));
            e.Set(Tortabex.Bim.TortabexLang.RelationSettingsField, r.Settings ?? Tortabex.Bim.TortabexLang.Empty);
            // A null state is written as the ok state and a null rule as the automatic rule, so
            // stored records always carry both.
            e.Set(Tortabex.Bim.TortabexLang.RelationStateField, r.State ?? TortabexLang.RelationStateOk);
            e.Set(Tortabex.Bim.TortabexLang.RelationRuleField, r.Rule ?? Tortabex.Bim.TortabexLang.RelationRuleAuto);
            e.Set(Tortabex.Bim.TortabexLang.RelationUpdatedField, r.Updated ?? Tortabex.Bim.TortabexLang.Empty);
            e.Set(Tortabex.Bim.TortabexLang.RelationFingerprintField, r.SourceFingerprint ?? Tortabex.Bim.TortabexLang.Empty);
            e.Set(Tortabex.Bim.TortabexLang.RelationNoteField, r.Note ?? Tortabex.Bim.TortabexLang.Empty);
            // The version field is always written as 1.
            e.Set(Tortabex.Bim.TortabexLang.PatternVersionField, 1);
            store.SetEntity(e);
            // The cached source map for this document is dropped, so the next change check
            // rebuilds it and sees the new or changed source.
            Forget(doc);
        }

        /// <summary>İlişkinin durumunu değiştirir.</summary>
        public static void SetState(Document doc, RelationRecord r, string state, string? note = null)
        {
            // Opens its own transaction, so it must be called when no transaction is active in the
            // document. The transaction name carries the new state.
            using (var t = new Transaction(doc, Tortabex.Bim.TortabexLang.RelationStateTransactionPrefix + state))
            {
                t.Start();
                // The caller's record object is updated in place, so it shows the new state
                // without reloading.
                r.State = state;
                // A null note keeps the existing note; an empty string clears it.
                if (note != null) r.Note = note;
                Write(doc, r);
                t.Commit();
            }
            // Listeners are notified only after the commit, so they read the stored state.
            RaiseChanged();
        }

        /// <summary>İlişkinin kuralını değiştirir.</summary>
        public static void SetRule(Document doc, RelationRecord r, string rule)
        {
            // Same pattern as SetState: its own transaction, an in-place update, then a
            // notification after the commit.
            using (var t = new Transaction(doc, Tortabex.Bim.TortabexLang.RelationRuleTransactionName))
            {
                t.Start();
                r.Rule = rule;
                Write(doc, r);
                t.Commit();
            }
            RaiseChanged();
        }

        /// <summary>
        /// Üretilen pattern'ı kaynağına bağlı olarak kaydeder.
        /// <paramref name="create"/> false ise ve aynı kaynak+yüz üzerinde kayıt yoksa sessizce geri döner.
        /// </summary>
        public static void RecordPattern(Document doc, Element source, Reference faceRef,
            PatternOptions options, double areaScale, IEnumerable<ElementId> generated, bool create = true)
        {
            // Opens no transaction, so the caller must already hold one for Write. A record is
            // matched by tool, source UniqueId and face key together, so one source can hold a
            // separate record for each of its faces.
            try
            {
                // A null face key is stored and compared as the empty value, so such faces still
                // match each other.
                var faceKey = Tortabex.Bim.PixyIdentity.FaceKey(doc, faceRef) ?? Tortabex.Bim.TortabexLang.Empty;
                var existing = All(doc).FirstOrDefault(r =>
                    r.Tool == PatternTool && r.SourceUniqueId == source.UniqueId && r.FaceKey == faceKey);
                // With create false, a face with no record is left alone, so a caller can update
                // existing links without adding new ones.
                if (existing == null && !create) return;
                // The face may be null; Fingerprint then returns empty, and Check never reports a
                // source change for an empty stored fingerprint.
                var face = source.GetGeometryObjectFromReference(faceRef) as Face;
                // New records get a fresh GUID as RelationId and the automatic rule. An existing
                // record keeps its id and rule.
                var r = existing ?? new RelationRecord
                {
                    RelationId = Guid.NewGuid().ToString(Tortabex.Bim.TortabexLang.GuidFormat),
                    Tool = PatternTool,
                    Rule = Tortabex.Bim.TortabexLang.RelationRuleAuto
                };
                r.SourceUniqueId = source.UniqueId;
                r.FaceStable = faceRef.ConvertToStableRepresentation(doc);
                r.FaceKey = faceKey;
                r.Settings = Encode(options, areaScale);
                // Ids not found in the document are dropped and duplicates are removed, so three
                // ids where one is deleted and two point to the same element store one UniqueId.
                r.Generated = generated.Select(id => doc.GetElement(id)?.UniqueId)
                    .Where(u => u != null).Distinct().ToList()!;
                r.SourceFingerprint = Fingerprint(face);
                r.Updated = DateTime.Now.ToString(TortabexLang.RelationUpdatedFormat, System.Globalization.CultureInfo.InvariantCulture);
                // A stale record stays stale. Any other state, such as missing, becomes ok again.
                if (r.State != TortabexLang.RelationStateStale) r.State = TortabexLang.RelationStateOk;
                r.Note = Tortabex.Bim.TortabexLang.Empty;
                Write(doc, r);
                // Any in-memory stale reason for this record is cleared, because the stored
                // fingerprint now matches the face.
                lock (Stale) Stale.Remove(Key(doc, r));
                RaiseChanged();
            }
            catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                // Every failure except a regeneration failure is wrapped with a fixed message. A
                // regeneration failure passes through unchanged.
                throw new InvalidOperationException(Tortabex.Bim.TortabexLang.RelationWriteFailed, ex);
            }
        }

        /// <summary>İlişki kaydını havuzdan siler; yalnız ilişki kaydı gider.</summary>
        public static void Delete(Document doc, RelationRecord r)
        {
            // Deletes only the DataStorage holding the record; generated elements and the source
            // stay in the model.
            using (var t = new Transaction(doc, Tortabex.Bim.TortabexLang.RelationDeleteTransactionContext))
            {
                t.Start();
                // If the storage element is already gone, the transaction commits with no change.
                if (r.StorageId != null && r.StorageId != ElementId.InvalidElementId && doc.GetElement(r.StorageId) != null)
                    doc.Delete(r.StorageId);
                t.Commit();
            }
            // The cache and stale entry are cleared after the commit, so later checks no longer
            // see this record.
            Forget(doc);
            lock (Stale) Stale.Remove(Key(doc, r));
            RaiseChanged();
        }

        // ---------- Ayar kodlama (dayanıklı metin — serileştirme makinesi yok) ----------

        internal static string Encode(PatternOptions o, double areaScale)
        {
            // Writes one "Name=value" line per simple property. For example, a property Rows with
            // the value 4 becomes "Rows=4" followed by a newline. Values are formatted with the
            // invariant culture, and null values are skipped.
            var sb = new StringBuilder();
            foreach (var p in SimpleProperties())
            {
                object? v = null; try { v = p.GetValue(o); } catch { }
                if (v == null) continue;
                // Any line delimiter inside a value is replaced by its wire form, so a value
                // cannot split into two lines.
                string text = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)?
                    .Replace(Tortabex.Bim.TortabexLang.LineDelim, Tortabex.Bim.TortabexLang.LineDelimWire) ?? Tortabex.Bim.TortabexLang.Empty;
                sb.Append(p.Name).Append('=').Append(text).Append('\n');
            }
            // The material id is not a simple property, so it is written separately as its long
            // value, and only when set.
            if (o.MaterialId != null) sb.Append(Tortabex.Bim.TortabexLang.MaterialIdWireKey).Append('=').Append(o.MaterialId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            // The area scale always comes last, formatted with its own format string.
            sb.Append(AreaScaleKey).Append('=').Append(areaScale.ToString(Tortabex.Bim.TortabexLang.RelationAreaScaleFormat, System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Starts from a default PatternOptions, so keys that are missing or fail to parse leave
        /// that property at its default.
        /// </summary>
        internal static PatternOptions DecodeOptions(string? settings)
        {
            var o = new PatternOptions();
            var d = RelationRecord.Decode(settings);
            foreach (var p in SimpleProperties())
            {
                if (!d.TryGetValue(p.Name, out var s)) continue;
                try
                {
                    // Strings are used as they are, enums are parsed by name with Enum.Parse, and
                    // other primitives go through Convert.ChangeType with the invariant culture.
                    object val = p.PropertyType == typeof(string) ? s
                        : p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, s)
                        : Convert.ChangeType(s, p.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
                    p.SetValue(o, val);
                }
                catch { }
            }
            // A material value that does not parse as a long leaves MaterialId unset rather than
            // failing the decode.
            if (d.TryGetValue(Tortabex.Bim.TortabexLang.MaterialIdWireKey, out var mid) && long.TryParse(mid, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var mv))
                o.MaterialId = new ElementId(mv);
            return o;
        }

        // PatternOptions'ın okunup yazılabilen public basit özellikleri (iki hariç tutulan ad dışında)
        private static IEnumerable<System.Reflection.PropertyInfo> SimpleProperties() =>
            typeof(PatternOptions).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 &&
                    (p.PropertyType.IsPrimitive || p.PropertyType == typeof(string) || p.PropertyType.IsEnum) &&
                    p.Name != TortabexLang.RelationSimpleExcludedA && p.Name != TortabexLang.RelationSimpleExcludedB);

        // ---------- Kimlik parmak izi ve güvenli çözümleme ----------

        /// <summary>Yüzün parmak izi — alan, kenar sayısı ve köşelerin sınır kutusu.</summary>
        internal static string Fingerprint(Face? face)
        {
            // Returns empty for a null face and for any exception while reading its geometry.
            if (face == null) return Tortabex.Bim.TortabexLang.Empty;
            try
            {
                // If the face yields no curves, the edge count stays 0 and the extremes keep these
                // starting values in the formatted text.
                int edges = 0; double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                // Every curve in every loop is counted, so a square face with a square hole counts
                // 8 edges. The box covers curve end points only, not points inside arcs.
                foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
                    foreach (Curve c in loop)
                    {
                        edges++;
                        foreach (var p in new[] { c.GetEndPoint(0), c.GetEndPoint(1) })
                        {
                            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
                        }
                    }
                // Check compares fingerprints as exact strings. Whether a small numeric drift
                // counts as a change depends on the precision in RelationFingerprintFormat.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, TortabexLang.RelationFingerprintFormat,
                    face.Area, edges, minX, minY, minZ, maxX, maxY, maxZ);
            }
            catch { return Tortabex.Bim.TortabexLang.Empty; }
        }

        /// <summary>Depolanan kararlı referanstan yüzü ve sahibini çözer; çözülemezse null döner.</summary>
        internal static Face? ResolveFace(Document doc, RelationRecord r, out Element? source, out Reference? faceRef)
        {
            // The source is looked up by UniqueId and is set even when the face later fails. This
            // lets callers tell "source missing" from "face missing".
            source = doc.GetElement(r.SourceUniqueId);
            faceRef = null;
            if (source == null) return null;
            // If parsing throws, faceRef stays null. If the geometry lookup throws, faceRef is set
            // but the face is null.
            try { faceRef = Reference.ParseFromStableRepresentation(doc, r.FaceStable); }
            catch { return null; }
            try { return source.GetGeometryObjectFromReference(faceRef) as Face; }
            catch { return null; }
        }

        /// <summary>Model değişikliklerini izlemeye başlar (bir kez).</summary>
        public static void Start()
        {
            // Sets the flag before subscribing; there is no matching unsubscribe.
            if (_started) return; _started = true;
            PixyActivity.ModelChanged += OnModelChanged;
        }

        /// <summary>
        /// Maps Key(doc, record) to a stale reason. The map is kept only in memory, so reasons are
        /// lost when the session ends. Check fills it; RecordPattern, Delete and Regenerate clear
        /// entries. All access locks the map.
        /// </summary>
        private static readonly Dictionary<string, string> Stale = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// A per-document cache mapping source UniqueId to relation ids. Documents are compared
        /// with Equals, and entries whose document is no longer valid are pruned.
        /// </summary>
        private static readonly List<(Document doc, Dictionary<string, List<string>> map)> Index = new();

        /// <summary>Kaydın eskime nedeni; yoksa null.</summary>
        public static string? StaleReason(Document doc, RelationRecord r)
        { lock (Stale) return Stale.TryGetValue(Key(doc, r), out var v) ? v : null; }

        /// <summary>
        /// Joins path, title and relation id with '|'. A null document gives "||" followed by the
        /// id.
        /// </summary>
        private static string Key(Document doc, RelationRecord r) => doc?.PathName + "|" + doc?.Title + "|" + r.RelationId;

        /// <summary>Durumu geçerli olan tüm kayıtları denetler.</summary>
        public static void CheckAll(Document doc)
        {
            // Only records in the ok state are checked. Stale is tracked in memory, so the stored
            // state stays ok, and reasons for records in other states are not refreshed.
            foreach (var r in All(doc).Where(r => r.State == TortabexLang.RelationStateOk)) Check(doc, r);
            RaiseChanged();
        }

        /// <summary>
        /// Reasons are tested in order: source missing, then face missing, then fingerprint
        /// changed. Only the first one that applies is kept.
        /// </summary>
        private static void Check(Document doc, RelationRecord r)
        {
            var face = ResolveFace(doc, r, out var src, out _);
            string reason = Tortabex.Bim.TortabexLang.Empty;
            if (src == null) reason = TortabexLang.RelationSourceMissing;
            else if (face == null) reason = TortabexLang.RelationFaceMissing;
            else if (Fingerprint(face) != r.SourceFingerprint && r.SourceFingerprint.Length > 0) reason = Tortabex.Bim.TortabexLang.RelationSourceChanged;
            lock (Stale)
            {
                // An empty reason clears any earlier entry, so a source that goes back to matching
                // its fingerprint stops being stale.
                if (reason.Length == 0) Stale.Remove(Key(doc, r));
                else Stale[Key(doc, r)] = reason;
            }
        }

        private static void Forget(Document doc)
        {
            // Also prunes entries for documents that are no longer valid, so closed documents do
            // not linger in the cache.
            lock (Index) Index.RemoveAll(i => !i.doc.IsValidObject || i.doc.Equals(doc));
        }

        /// <summary>
        /// On a cache hit it returns the shared map. On a miss it reads all records outside the
        /// lock and caches the result; two records on the same wall give that wall's UniqueId a
        /// list of two relation ids.
        /// </summary>
        private static Dictionary<string, List<string>> SourcesOf(Document doc)
        {
            lock (Index)
            {
                Index.RemoveAll(i => !i.doc.IsValidObject);
                var hit = Index.FirstOrDefault(i => i.doc.Equals(doc));
                // A missed FirstOrDefault returns a default tuple whose doc is null, which is how
                // a miss is detected here.
                if (hit.doc != null) return hit.map;
            }
            var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var r in TortabexRelations.All(doc))
            {
                if (!map.TryGetValue(r.SourceUniqueId, out var ids)) map[r.SourceUniqueId] = ids = new List<string>();
                ids.Add(r.RelationId);
            }
            lock (Index) Index.Add((doc, map));
            return map;
        }

        private static void OnModelChanged(DocumentChangedEventArgs e)
        {
            // Changes made during Regenerate are ignored entirely.
            if (_regenerating) return;
            try
            {
                var doc = e.GetDocument();
                if (doc == null || doc.IsFamilyDocument) return;
                // Changes from this tool's own named transactions are skipped: regeneration,
                // undo-last-pattern, remove-regeneration, and names starting with the logged
                // prefix.
                if (e.GetTransactionNames().Any(n => n == RegenerateName || n == TortabexLang.UndoLastPatternTransactionName ||
                    n == TortabexLang.RemoveRegenerationTransactionName || n.StartsWith(TortabexLang.RelationTransactionNameLogged, StringComparison.Ordinal))) return;

                var source = SourcesOf(doc);
                // A document without relations needs no further work.
                if (source.Count == 0) return;
                var touched = new HashSet<string>(StringComparer.Ordinal);
                foreach (var id in e.GetModifiedElementIds())
                { var el = doc.GetElement(id); if (el != null && source.ContainsKey(el.UniqueId)) touched.Add(el.UniqueId); }
                // Deleted elements can no longer be resolved to a UniqueId, so any deletion makes
                // every ok record check whether its source still exists.
                var deleted = e.GetDeletedElementIds().Count > 0;
                if (touched.Count == 0 && !deleted) return;

                // Candidates are ok records whose source was modified, plus, when something was
                // deleted, ok records whose source is now gone.
                var changed = All(doc)
                    .Where(r => r.State == TortabexLang.RelationStateOk && (touched.Contains(r.SourceUniqueId) ||
                        (deleted && doc.GetElement(r.SourceUniqueId) == null)))
                    .ToList();

                List<string>? auto = null;
                foreach (var r in changed)
                {
                    // The reason is read before and after Check, so only records that just became
                    // stale are logged and considered for automatic regeneration.
                    bool already = StaleReason(doc, r) != null;
                    Check(doc, r);
                    var reason = StaleReason(doc, r);
                    if (reason == null || already) continue;
                    PixyActivity.Record(PixyActivity.RelationTouched, $"{r.Tool}: '{Describe(doc, r)}' — {reason}");
                    // Only records with the always-auto rule whose face fingerprint changed are
                    // queued. A missing source or face is only reported.
                    if (r.Rule == TortabexLang.RelationRuleAlwaysAuto && reason == TortabexLang.RelationSourceChanged)
                        (auto ??= new List<string>()).Add(r.RelationId);
                }
                if (changed.Count > 0) RaiseChanged();

                // Regeneration is deferred through ToolManager.RunInRevitContext because
                // transactions cannot be started inside a document-changed handler.
                if (auto != null && auto.Count > 0)
                    ToolManager.RunInRevitContext(app =>
                    {
                        foreach (var id in auto)
                        {
                            // Each record is read again by id when the deferred action runs. It
                            // may have been deleted or changed state in the meantime.
                            var r = TortabexRelations.All(doc).FirstOrDefault(x => x.RelationId == id);
                            // Runs with quiet set, so the run's notification step is skipped.
                            if (r != null && r.State == TortabexLang.RelationStateOk) TortabexRelations.Regenerate(app, doc, r, true);
                        }
                    });
            }
            catch (Exception) { }
        }

        /// <summary>Kaynağı okunur biçimde tanımlar.</summary>
        public static string Describe(Document doc, RelationRecord r)
        {
            // Gives the category name, or the runtime type name when there is no category, then
            // the element name and id. A deleted source gives a fixed text.
            var src = doc.GetElement(r.SourceUniqueId);
            if (src == null) return Tortabex.Bim.TortabexLang.RelationUnknownSource;
            var cat = src.Category?.Name ?? src.GetType().Name;
            return $"{cat} #{src.Name} (Id {src.Id})";
        }

        private static void RaiseChanged()
        {
            // Exceptions from subscribers are swallowed, so a failing listener cannot break a
            // commit path or regeneration.
            try { Changed?.Invoke(); } catch { }
        }

        /// <summary>
        /// İlişkiyi kaydedilmiş ayarlarla yeniden üretir; sonucu metin olarak döndürür.
        /// </summary>
        public static string Regenerate(UIApplication app, Document doc, RelationRecord r, bool quiet = false)
        {
            // Guards run in order: the tool, then an already-missing state, then a read-only
            // document or an open transaction. Each returns a message instead of throwing.
            if (r.Tool != PatternTool) return Tortabex.Bim.TortabexLang.RelationNotPatternTool;
            if (r.State == TortabexLang.RelationStateMissing) return Tortabex.Bim.TortabexLang.RelationAlreadyMissing;
            // IsModifiable is true while a transaction is open. Regenerate starts its own group,
            // so it refuses to run inside another transaction.
            if (doc.IsReadOnly || doc.IsModifiable) return Tortabex.Bim.TortabexLang.RelationDocumentBusy;

            // When the source or face cannot be resolved, the record is stored as missing with the
            // reason. Later calls then return early at the missing-state guard.
            if (ResolveFace(doc, r, out var src, out var faceRef) is not { } face || src == null)
            {
                var why = src == null ? TortabexLang.RelationSourceMissing : TortabexLang.RelationFaceMissing;
                SetState(doc, r, TortabexLang.RelationStateMissing, why);
                return why + Tortabex.Bim.TortabexLang.RelationMissingSuffix;
            }
            if (License.LicenseService.IsBlocked(PatternTool)) return Tortabex.Bim.TortabexLang.RelationBlocked;
            if (!License.LicenseService.Allowed(PatternTool)) return Tortabex.Bim.TortabexLang.RelationNotAllowed;
            if (!PatternGeneratorCommand.VerifyPatternLicenseForGeneration()) return Tortabex.Bim.TortabexLang.RelationPatternLicenseFailed;
            // The usage heartbeat is disposed when the method returns, including on the early
            // material return.
            using var heartbeat = License.LicenseService.BeginContinuousUsage(PatternTool);

            var opt = DecodeOptions(r.Settings);
            // A stored material id that no longer resolves to a Material stops regeneration
            // instead of generating without it.
            if (opt.MaterialId != null && opt.MaterialId != ElementId.InvalidElementId &&
                doc.GetElement(opt.MaterialId) as Material == null)
                return Tortabex.Bim.TortabexLang.RelationMaterialMissing;
            opt.Element = src;
            opt.WallId = src.Id.ToString();
            // The run may be null; the later calls use the null-conditional operator.
            var run = BimRun.BeginManaged(doc, BimTool.Pattern);
            // Set before any transaction starts and cleared in finally, so OnModelChanged skips
            // every change this method makes.
            _regenerating = true;
            try
            {
                using (var tg = new TransactionGroup(doc, RegenerateName))
                {
                    tg.Start();
                    using (var t = new Transaction(doc, RegenerateName))
                    {
                        t.Start();

                        // Generates on the resolved face with the decoded options and the record's
                        // area scale.
                        var outcome = PatternFaceRun.Generate(doc, new UIDocument(doc), src, faceRef!, face, opt, run, r.AreaScale);
                        if (outcome.Empty)
                        {
                            // An empty result rolls back both the transaction and the group. The
                            // finally block still clears the flag and raises Changed.
                            t.RollBack(); tg.RollBack();
                            return Tortabex.Bim.TortabexLang.RelationNothingGenerated;
                        }
                        // Generated is replaced by the UniqueIds of the newly created elements.
                        r.Generated = outcome.Created.Select(id => doc.GetElement(id).UniqueId).ToList();
                        r.SourceFingerprint = Fingerprint(face);
                        r.Updated = DateTime.Now.ToString(TortabexLang.RelationUpdatedFormat, System.Globalization.CultureInfo.InvariantCulture);
                        r.Note = outcome.Report.HasNotes ? outcome.Report.Summary : Tortabex.Bim.TortabexLang.Empty;
                        // The record is written in the same transaction as the generated elements,
                        // so both commit or roll back together.
                        Write(doc, r);

                        var committed = t.Commit();
                        if (committed != TransactionStatus.Committed)
                            throw new InvalidOperationException(TortabexLang.RelationCommitFailed);
                    }
                    // A failed run commit throws before Assimilate. Disposing the unfinished group
                    // then rolls back the whole regeneration.
                    if (run?.Commit().Failed > 0)
                        throw new InvalidOperationException(TortabexLang.RelationRunCommitFailed);
                    // Assimilate merges the group into one undo entry named RegenerateName.
                    if (tg.Assimilate() != TransactionStatus.Committed)
                        throw new InvalidOperationException(TortabexLang.RelationAssimilateFailed);
                }
                // Notifications are shown only for calls that are not quiet, such as manual ones.
                if (!quiet) run?.NotifyIfNeeded();
                License.LicenseService.Mark(PatternTool);
                // The stale reason is cleared because the stored fingerprint now matches the face.
                lock (Stale) Stale.Remove(Key(doc, r));
                PixyActivity.Record(PixyActivity.RelationTouched, $"{PixyActivity.RelationRegen}: {r.Tool} '{Describe(doc, r)}' — {r.Generated.Count} eleman");
                // The result text gives the element count followed by the note; TrimEnd removes
                // trailing spaces when the note is empty.
                return $"{TortabexLang.RelationRegeneratedPrefix}{r.Generated.Count}{TortabexLang.RelationNoteSuffix}{r.Note}".TrimEnd();
            }
            catch (Exception ex)
            {
                // Every exception, including the commit checks above, is turned into a message
                // string rather than rethrown.
                return TortabexLang.RelationRegenerateFailedPrefix + ex.Message + Tortabex.Bim.TortabexLang.RelationRegenerateFailedSuffix;
            }
            finally
            {
                // Always runs, so a failed regeneration cannot leave change tracking switched off.
                _regenerating = false;
                RaiseChanged();
            }
        }
    }
}
