/*
 * Holds a bend run's recipe (sources, outputs, sampled path, baseline frame and settings) and
 * keeps it in Revit extensible storage under one string field. The full JSON recipe lives on a
 * single DataStorage element written by WriteRun. Each output element gets only a small link
 * naming the run, the owning storage and itself, written by Write. WriteRun must come first,
 * because it is what sets StorageUniqueId for the links. Read turns either form back into a
 * checked recipe, and CurrentOutputs collects one run's linked elements, sharing a cache so each
 * storage is parsed once.
 */
using System;
using System.Collections.Generic; using System.Linq;
using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Tortabex.Animation;

namespace Tortabex.Tools.GeometryBender;

/// <summary>Document and run provenance</summary>
internal sealed class BendRecipe
{
    /// <summary>
    /// Read accepts only version 1; any other value is reported as a corrupt recipe.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, which Read requires when it parses the
    /// id back.
    /// </summary>
    public string RunId { get; set; } = Guid.NewGuid().ToString("N");
    public string DocumentKey { get; set; }
    /// <summary>
    /// WriteRun fills this in when it creates the storage, and Read checks that it equals the owner
    /// named by a link.
    /// </summary>
    public string StorageUniqueId { get; set; }
    /// <summary>
    /// Read limits Sources to 200 entries and Outputs to 2000, and an element's own unique id must
    /// appear in Outputs.
    /// </summary>
    public List<string> Sources { get; set; } = new();
    public List<string> Outputs { get; set; } = new();
    public Dictionary<string,string> OutputFingerprints { get; set; } = new();
    /// <summary>
    /// Read rejects more than 200 path references, and a null Path or one with more than 8192
    /// points.
    /// </summary>
    public List<BendPathReference> PathReferences { get; set; } = new();
    /// <summary>
    /// Bend path
    /// </summary>
    public double[][] Path { get; set; }
    /// <summary>
    /// Baseline start
    /// </summary>
    public double[] BaselineStart { get; set; }
    /// <summary>
    /// Baseline end
    /// </summary>
    public double[] BaselineEnd { get; set; }
    /// <summary>
    /// Baseline up
    /// </summary>
    public double[] BaselineUp { get; set; }
    /// <summary>
    /// Bend settings
    /// </summary>
    public BendSettings Settings { get; set; } = new();
    /// <summary>
    /// Whether prefer native
    /// </summary>
    public bool PreferNative { get; set; } = true;
    public bool UseSavedPath { get; set; }

    /// <summary>
    /// Whether the baseline is determined automatically
    /// </summary>
    public bool AutoBaseline { get; set; } = true;

    /// <summary>
    /// Point
    /// </summary>
    internal static double[] Point(Vec3 p) => new[] { p.X, p.Y, p.Z };
    /// <summary>
    /// Vector
    /// </summary>
    internal static Vec3 Vector(double[] p)
    {
        // A missing baseline or a bad entry such as {1, NaN, 0} throws the corrupt-recipe error,
        // so Basis fails rather than building a partial frame.
        if (p == null || p.Length != 3 || p.Any(x => !double.IsFinite(x))) throw new InvalidOperationException(Strings.BGrecipeCorrupt);
        return new Vec3(p[0], p[1], p[2]);
    }
    /// <summary>
    /// Basis
    /// </summary>
    internal BendBasis Basis => new() { Start = Vector(BaselineStart), End = Vector(BaselineEnd), Up = Vector(BaselineUp) };
    /// <summary>
    /// Set basis
    /// </summary>
    internal void SetBasis(BendBasis basis) { BaselineStart = Point(basis.Start); BaselineEnd = Point(basis.End); BaselineUp = Point(basis.Up); }
    /// <summary>
    /// Key
    /// </summary>
    internal static string Key(Document doc) => doc.IsFamilyDocument ? doc.OwnerFamily.UniqueId : doc.ProjectInformation.UniqueId;
    /// <summary>
    /// Copy
    /// </summary>
    internal BendRecipe Copy() { var json = JsonSerializer.Serialize(this); return JsonSerializer.Deserialize<BendRecipe>(json); }
}

/// <summary>Stores a run's recipe in its data storage and a link to it on each output element.</summary>
internal static class BendStorage
{
    /// <summary>
    /// Guid
    /// </summary>
    static readonly Guid Id = new(Strings.BGrunStorageId);
    /// <summary>
    /// Schema
    /// </summary>
    static Schema GetSchema()
    {
        // A registered schema is reused; otherwise one is built with a single string field and
        // public read and write access.
        var existing = Schema.Lookup(Id); if (existing != null) return existing;
        var b = new SchemaBuilder(Id); b.SetSchemaName(Strings.BGrunStorage); b.SetReadAccessLevel(AccessLevel.Public); b.SetWriteAccessLevel(AccessLevel.Public);
        b.AddSimpleField(Strings.BGrecipeField, typeof(string));
        return b.Finish();
    }
    /// <summary>
    /// Read
    /// </summary>
    internal static BendRecipe Read(Element e, bool ignoreCopies = false, Dictionary<string,BendRecipe> cache = null)
    {
        // With no schema registered or no element, there is nothing stored to read.
        var schema = Schema.Lookup(Id); if (schema == null || e == null) return null;
        var en = e.GetEntity(schema); if (!en.IsValid()) return null;
        // Text over 2,000,000 characters is refused before any JSON parsing.
        var json = en.Get<string>(schema.GetField(Strings.BGrecipeField)); if (json.Length > 2_000_000) throw new InvalidOperationException(Strings.bgRunSizeLimit);
        BendRecipe r = null;
        string carrierRun = null;
        // The probe tells a link, which has an owner property, from a full recipe stored directly
        // on the element.
        using (var probe = JsonDocument.Parse(json))
        {
            if (probe.RootElement.TryGetProperty(Strings.BGowner, out var owner))
            {
                // A link whose carrier is not this element was copied from another element;
                // ignoreCopies turns that into null instead of an error.
                if (!probe.RootElement.TryGetProperty(Strings.BGcarrier, out var ownerCarrier) || ownerCarrier.GetString() != e.UniqueId)
                {
                    if (ignoreCopies) return null;
                    throw new InvalidOperationException(Strings.BGleakedRecipe);
                }
                var owningStorage = owner.GetString();
                // The link's run id is kept so it can be compared with the resolved recipe's RunId
                // below.
                carrierRun = probe.RootElement.GetProperty(Strings.BGrunField).GetString();
                // The cache is keyed by the storage unique id, so many links to one storage
                // deserialize it once.
                if (cache == null || !cache.TryGetValue(owningStorage, out r))
                {
                    var dataStorage = e.Document.GetElement(owningStorage) as DataStorage; if (dataStorage == null) throw new InvalidOperationException(Strings.BGmissingRecipe);
                    var ownerEntity = dataStorage.GetEntity(schema); if (!ownerEntity.IsValid()) throw new InvalidOperationException(Strings.BGmissingRecipe);
                    json = ownerEntity.Get<string>(schema.GetField(Strings.BGrecipeField)); if (json.Length > 2_000_000) throw new InvalidOperationException(Strings.bgRunSizeLimit);
                    r = JsonSerializer.Deserialize<BendRecipe>(json);
                    // The stored recipe must name its own storage, which WriteRun ensures before
                    // serializing.
                    if (r?.StorageUniqueId != owningStorage) throw new InvalidOperationException(Strings.BGlinkMismatch);
                    if (cache != null) cache[owningStorage] = r;
                }
            }
        }
        // Only when no link was followed is the element's own JSON deserialized; after a link, r
        // is already set.
        r ??= JsonSerializer.Deserialize<BendRecipe>(json);
        // Counts and required members are checked here, so a recipe that parses but is out of
        // range still fails as corrupt.
        if (r?.Version != 1 || !Guid.TryParseExact(r.RunId, "N", out _) || r.Sources == null || r.Sources.Count > 200 || r.Outputs == null || r.Outputs.Count > 2000 || r.Path == null || r.Path.Length > 8192 || r.Settings == null || r.PathReferences == null || r.PathReferences.Count > 200) throw new InvalidOperationException(Strings.BGrecipeCorrupt);
        if (carrierRun != null && carrierRun != r.RunId) throw new InvalidOperationException(Strings.BGrunMismatch);
        // The element must be listed in the run's Outputs; otherwise it is a stale copy, or null
        // when copies are ignored.
        if (!r.Outputs.Contains(e.UniqueId))
        {
            if (ignoreCopies) return null;
            throw new InvalidOperationException(Strings.BGstaleCopy);
        }
        return r;
    }

    /// <summary>Enumerate live carriers marked with the given run.</summary>
    internal static List<(Element Element, BendRecipe Recipe)> CurrentOutputs(Document doc, string runId)
    {
        var value = new List<(Element, BendRecipe)>();
        var schema = Schema.Lookup(Id); if (schema == null) return value;
        var cache = new Dictionary<string, BendRecipe>();
        // Only non-type elements that carry an entity of this schema are visited.
        foreach (var element in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new ExtensibleStorageFilter(Id)))
        {
            // The run's storage holds the full recipe, not a link, so it is not an output.
            if (element is DataStorage) continue;
            var json = element.GetEntity(schema).Get<string>(schema.GetField(Strings.BGrecipeField));
            // Unlike Read, oversized or malformed entries are skipped here rather than stopping
            // the scan.
            if (json.Length > 2_000_000) continue;
            var markedRun = false;
            try
            {
                // A cheap look at the run property filters other runs' elements before the full
                // Read.
                using var probe = JsonDocument.Parse(json);
                markedRun = probe.RootElement.ValueKind == JsonValueKind.Object && probe.RootElement.TryGetProperty(Strings.BGrunField, out var run) && run.ValueKind == JsonValueKind.String && run.GetString() == runId;
            }
            catch (JsonException) { continue; }
            if (!markedRun) continue;
            // Copies come back as null and are dropped; the shared cache avoids reparsing the
            // storage for every link.
            var r = Read(element, ignoreCopies: true, cache: cache); if (r != null) value.Add((element, r));
            // An unbounded run must not be processed.
            if (value.Count > 2000) throw new InvalidOperationException(Strings.bgRunOutputLimit);
        }
        return value;
    }

    /// <summary>
    /// Write run
    /// </summary>
    internal static void WriteRun(Document doc, BendRecipe r)
    {
        // GetSchema registers the schema if needed, so writing works in a document that has none
        // yet.
        var schema = GetSchema(); DataStorage s = null;
        // An existing carrier of this run is kept and overwritten.
        if (!string.IsNullOrEmpty(r.StorageUniqueId))
        {
            s = doc.GetElement(r.StorageUniqueId) as DataStorage;
            if (s != null)
            {
                var existing = s.GetEntity(schema);
                // A storage that holds another run's recipe, or none, is refused rather than
                // overwritten.
                if (!existing.IsValid() || JsonSerializer.Deserialize<BendRecipe>(existing.Get<string>(schema.GetField(Strings.BGrecipeField)))?.RunId != r.RunId) throw new InvalidOperationException(Strings.BGrunStorageMismatch);
            }
        }
        // StorageUniqueId is assigned before serializing, so the stored JSON names its own storage
        // as Read expects.
        if (s == null) { s = DataStorage.Create(doc); s.Name = Strings.BGrunStoragePrefix + r.RunId; r.StorageUniqueId = s.UniqueId; }
        // The same 2,000,000-character cap applies as in Read, so a written recipe can always be
        // read back.
        var json = JsonSerializer.Serialize(r); if (json.Length > 2_000_000) throw new InvalidOperationException(Strings.bgRunSizeLimit);
        // Setting the entity replaces any earlier recipe held on this storage.
        var entity = new Entity(schema); entity.Set(schema.GetField(Strings.BGrecipeField), json); s.SetEntity(entity);
    }
    /// <summary>
    /// Write
    /// </summary>
    internal static void Write(Element e, BendRecipe r)
    {
        // r.StorageUniqueId must already be set by WriteRun, or the link's owner points to nothing
        // and Read throws.
        var schema = GetSchema();
        // The per-carrier link names its carrier, so copies of the element are recognized.
        // The full recipe is written only to the run's data storage.
        var entity = new Entity(schema); var link = new { run = r.RunId, owner = r.StorageUniqueId, carrier = e.UniqueId };
        // Read finds these values through Strings.BGrunField, BGowner and BGcarrier, so those keys
        // must match the property names run, owner and carrier.
        entity.Set(schema.GetField(Strings.BGrecipeField), JsonSerializer.Serialize(link)); e.SetEntity(entity);
    }
}
