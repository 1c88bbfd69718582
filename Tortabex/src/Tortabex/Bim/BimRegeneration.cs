/*
 * Replaces the geometry of a previously generated DirectShape with geometry rebuilt from new
 * inputs, while keeping its Tortabex identity, materials, Revit type, run id and creation time.
 * Each tool gets one registered provider. StoreInputs records the provider name, provider version
 * and a Base64 copy of the inputs in a spec's Extra entries, and TryRegenerate later reads these
 * back from the element's ownership record. TryRegenerate refuses unless the tool, version and
 * geometry fingerprint all still match. The work runs in its own transaction, and the Running set
 * blocks a second regeneration on the same document while one is in progress; outcomes are
 * reported as returned messages.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Tortabex.Bim;

internal static class BimRegeneration
{
    private const string InputsKey = "Generation.Inputs";
    private const string ProviderKey = "Generation.Provider";
    private const string VersionKey = "Generation.Version";
    /// <summary>
    /// Static, so one provider per tool is shared by every document for the life of the process.
    /// </summary>
    private static readonly Dictionary<BimTool, IBimGeometryProvider> Providers = new();
    /// <summary>
    /// Documents with a regeneration in progress; checked before starting so a nested or repeated
    /// call on the same document is refused.
    /// </summary>
    private static readonly HashSet<Document> Running = new();

    internal static void Register(IBimGeometryProvider provider)
    {
        // The version is stored with the inputs and compared on regeneration, so it must be at
        // least 1; null providers are rejected here too.
        if (provider == null || provider.Version < 1) { throw new ArgumentException("Bezbedan provider regeneracije mora imati verziju veću od nule."); }
        // A second registration for a tool throws instead of replacing the first.
        if (Providers.ContainsKey(provider.Tool)) { throw new InvalidOperationException("Provider regeneracije za alat je već registrovan."); }
        Providers.Add(provider.Tool, provider);
    }

    internal static void StoreInputs(BimElementSpec spec, string provider, int version, string originalInputs)
    {
        // Blank inputs leave the spec untouched, so such an element later fails the
        // missing-configuration check in TryRegenerate.
        if (string.IsNullOrWhiteSpace(originalInputs)) { return; }
        // Inputs are stored as Base64 of their UTF-8 bytes so any text survives as an Extra value;
        // a version of 3 is stored as "3", matching provider.Version.ToString() on read.
        spec.With(ProviderKey, provider).With(VersionKey, version)
            .With(InputsKey, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(originalInputs)));
    }

    internal static string TryRegenerate(Document doc, ElementId id, BimTool tool, string requestedInputs)
    {
        if (!Providers.TryGetValue(tool, out IBimGeometryProvider provider)) { return "Alat ne podržava bezbednu automatsku regeneraciju."; }
        // IsModifiable means a transaction is already open; this method starts its own, so it
        // requires that none is open.
        if (doc is null || doc.IsReadOnly || doc.IsModifiable || Running.Contains(doc)) { return "Regeneracija nije dostupna u trenutnom kontekstu dokumenta."; }
        if (doc.GetElement(id) is not DirectShape shape || shape.Pinned) { return "Element se ne može bezbedno regenerisati."; }
        PixyOwnershipRecord own = ZalnoNiaStorage.ReadOwn(shape);
        // The ownership record stores the tool's display name, while ProviderKey stores the enum
        // name, so the two checks compare different forms of the tool.
        if (own == null || own.Detached || own.Tool != BimTools.DisplayName(tool)) { return "Element nije čist Tortabex zapis tog alata."; }
        // Do not overwrite manually changed managed geometry.
        if (own.Fingerprint != BimQuantities.CurrentFingerprint(shape)) { return "Element ima ručne izmene pa se automatsko zamenjivanje sigurno otkazuje."; }
        var stored = ZalnoNiaStorage.DecodeExtra(own.Extra);
        // All three entries must be present, and inputs stored by a different provider version are
        // refused.
        if (!stored.TryGetValue(ProviderKey, out string originalTool) || originalTool != tool.ToString() || !stored.TryGetValue(VersionKey, out string versionText) || versionText != provider.Version.ToString() || !stored.TryGetValue(InputsKey, out string inputCopy))
        {
            return "Elementu nedostaje sigurna zapisana konfiguracija za regeneraciju.";
        }
        string original;
        // Malformed Base64 throws, and the bare catch turns that into a message.
        try { original = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(inputCopy)); }
        catch { return "Zapisana konfiguracija regeneracije je oštećena."; }
        if (string.IsNullOrWhiteSpace(requestedInputs)) { return "Regeneracija zahteva potpune nove ulazne vrednosti."; }
        // The comparison is ordinal, so a change only in case or spacing still counts as new
        // inputs.
        if (string.Equals(original, requestedInputs, StringComparison.Ordinal)) { return "Nema promena za regeneraciju."; }

        // Added before the try so the finally always removes it, even when the transaction fails.
        Running.Add(doc);
        try
        {
            using var transaction = new Transaction(doc, "Tortabex bezbedna regeneracija");
            transaction.Start();
            // Materials, type and creation time are captured before SetShape so they can be
            // checked or restored afterwards.
            var oldMaterials = BimMaterials.Read(shape, null);
            ElementId oldTypeId = shape.GetTypeId();
            string oldCreatedAt = ZalnoNiaParameters.GetText(shape, ZalnoNiaParameters.CreatedAt);
            IList<GeometryObject> geometry = provider.Build(doc, shape, original, requestedInputs);
            // Any throw inside the try leaves the transaction uncommitted; disposing it rolls back
            // every change made here.
            if (geometry == null || geometry.Count == 0) { throw new InvalidOperationException("Novi parametri ne daju validnu geometriju."); }
            shape.SetShape(geometry);
            // Regenerate runs before materials are re-read so the new geometry is reflected.
            doc.Regenerate();
            var newMaterials = BimMaterials.Read(shape, null);
            // Material ids are compared as sets, so order does not matter, only membership.
            if (!oldMaterials.Ids.SetEquals(newMaterials.Ids)) { throw new InvalidOperationException("Materijali traženog tipa ne mogu biti sigurno sačuvani."); }
            if (shape.GetTypeId() != oldTypeId) { throw new InvalidOperationException("Regeneracija ne sme promeniti Revit tip."); }
            BimElementSpec regenerated = provider.Describe(shape, requestedInputs);
            if (regenerated == null || regenerated.ElementId != shape.Id) { throw new InvalidOperationException("Regenerisani spec se ne poklapa sa elementom."); }
            // Identity fields come from the old ownership record so the writer keeps the same
            // Tortabex ID, host and source relations.
            regenerated.HostUniqueId = own.HostUniqueId;
            regenerated.SourceUniqueIds = own.SourceUniqueIds;
            regenerated.LogicalKey = own.LogicalKey;
            regenerated.PreservePixyElementId = own.PixyElementId;
            regenerated.Ifc = PixyIfc.FromSourceElement(shape);
            // TryAdd keeps entries the provider already set and fills the rest from the stored
            // ones; the old provider, version and inputs entries are then overwritten by
            // StoreInputs.
            foreach (var item in stored) { regenerated.Extra.TryAdd(item.Key, item.Value); }
            StoreInputs(regenerated, tool.ToString(), provider.Version, requestedInputs);
            var run = BimRun.BeginManaged(doc, tool);
            var binding = ZalnoNiaParameters.EnsureBound(doc, new[] { shape.Category.Id });
            var issues = new List<string>(binding.Issues);
            new BimElementWriter(doc, run, binding).Write(regenerated, own.PixyElementId, issues);
            // Binding issues and write issues share one list, and any entry aborts the whole
            // regeneration.
            if (issues.Count > 0) { throw new InvalidOperationException(string.Join(" ", issues)); }
            // The writer leaves a fresh ownership record; its run id is reset to the original
            // instead of the one from the run begun above.
            var rewrittenOwn = ZalnoNiaStorage.ReadOwn(shape)!;
            rewrittenOwn.RunId = own.RunId;
            ZalnoNiaStorage.Write(shape, rewrittenOwn);
            ZalnoNiaParameters.Get(shape, ZalnoNiaParameters.RunId)?.Set(own.RunId);
            if (oldCreatedAt != null) { ZalnoNiaParameters.Get(shape, ZalnoNiaParameters.CreatedAt)?.Set(oldCreatedAt); }
            // Checked again because the writing steps after the first check could have changed the
            // type.
            if (shape.GetTypeId() != oldTypeId) { throw new InvalidOperationException("Regeneracija ne sme promeniti Revit tip."); }
            if (transaction.Commit() != TransactionStatus.Committed) { throw new InvalidOperationException("Revit transakcija nije commit-ovana."); }
            return "Element je sigurno regenerisan uz zadržani Tortabex ID, materijale, relacije i Revit tip.";
        }
        catch (Exception ex) { return "Regeneracija je otkazana bez izmene elementa: " + ex.Message; }
        finally { Running.Remove(doc); }
    }
}
