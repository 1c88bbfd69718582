/*
 * Applies one generated element's spec to its Revit element in this order: an optional named
 * DirectShape type, then computed quantities, a material readout and an IFC mapping, then typed
 * shared-parameter values, and last a JSON ownership record through ZalnoNiaStorage. Each
 * parameter write goes through Writable, which drops the write unless the binding result allows
 * that parameter for the element's category and the parameter exists, is writable and has the
 * expected storage type. Null or non-finite values clear an old value. Non-fatal problems go into
 * the caller's notes list; only a missing element throws.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex.Bim;

internal sealed class BimElementWriter
{
    private readonly Document _doc;
    private readonly BimRun _run;
    /// <summary>
    /// Consulted on every parameter write to decide whether a definition is usable for the
    /// element's category.
    /// </summary>
    private readonly ZalnoNiaParameters.BindResult _binds;
    private readonly BimDirectShapeTypes _types;

    public BimElementWriter(Document doc, BimRun run, ZalnoNiaParameters.BindResult binds)
    {
        _doc = doc;
        _run = run;
        _binds = binds;
        // The type helper is built over the same document this writer writes into.
        _types = new BimDirectShapeTypes(doc);
    }

    /// <summary>Applies a spec's data to an element just created (or just
    /// replaced) for it, then writes the ownership fingerprint over all of it.</summary>
    public void Write(BimElementSpec spec, string pixyElementId, List<string> notes)
    {
        // spec.ElementId must already name an element in _doc; otherwise nothing at all is
        // written.
        var element = _doc.GetElement(spec.ElementId)
            ?? throw new InvalidOperationException(PixyText.Get(PixyTextKey.Rbimmissingelementafterwrite));

        // An uncategorised element yields InvalidElementId, which is then passed to the type
        // lookup and to every binding check.
        var catId = element.Category?.Id ?? ElementId.InvalidElementId;

        // Named type for DirectShape hosts
        if (element is DirectShape ds && !string.IsNullOrWhiteSpace(spec.TypeName))
        {
            // A failed type assignment becomes a note and the rest of the write still runs.
            try
            {
                var typeId = _types.GetOrCreate(catId, spec.TypeName);
                // The type is set only when a valid id differs from the current one, so an
                // unchanged type causes no extra change.
                if (typeId != ElementId.InvalidElementId && ds.GetTypeId() != typeId)
                    ds.SetTypeId(typeId);
            }
            catch (Exception ex)
            {
                notes.Add(PixyText.Format(PixyTextKey.Rbimtypenamefailed, spec.TypeName, ex.Message));
            }
        }

        // Compute everything first so derived parameters are available
        var quantity = BimQuantities.Compute(element, spec.Quantities);
        var brep = BimMaterials.Read(element, spec.MaterialId);
        if (brep.Warning != null) notes.Add(brep.Warning);

        // An explicit spec.Ifc overrides the mapping derived from tool, role and category.
        var artifact = spec.Ifc ?? PixyIfc.Map(_run.Tool, spec.Role, _doc, catId);
        var ifcStatus = PixyIfc.Apply(element, artifact);
        var ifcLabel = artifact.ByCategory
            ? PixyText.Format(PixyTextKey.Rbimbycategory, element.Category?.Name ?? "") : artifact.ToString();
        if (artifact.FromSource) ifcLabel += PixyText.Get(PixyTextKey.Rbimfromsource);

        // ---- Identity
        SetText(element, catId, ZalnoNiaParameters.ElementIdParam, pixyElementId);
        SetText(element, catId, ZalnoNiaParameters.Tool, BimTools.DisplayName(_run.Tool));
        SetText(element, catId, ZalnoNiaParameters.Role, spec.Role);
        SetText(element, catId, ZalnoNiaParameters.Variant, spec.Variant);
        SetText(element, catId, ZalnoNiaParameters.RunId, _run.RunId);
        SetText(element, catId, ZalnoNiaParameters.CreatedAt,
            _run.StartedUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        SetText(element, catId, ZalnoNiaParameters.PixyVersion, PixyIdentity.PixyVersion);
        // The schema version 2 written here matches SchemaVersion in the record below; change both
        // together.
        SetInt(element, catId, ZalnoNiaParameters.BimSchemaVersion, 2);

        SetInt(element, catId, ZalnoNiaParameters.Index, spec.Index);
        SetText(element, catId, ZalnoNiaParameters.HostId, spec.HostUniqueId);
        SetText(element, catId, ZalnoNiaParameters.SourceIds, spec.SourceUniqueIds);
        SetText(element, catId, ZalnoNiaParameters.ReplacedFrom, spec.ReplacedFromUniqueId);

        SetMaterial(element, catId, brep.SingleId);
        SetText(element, catId, ZalnoNiaParameters.MaterialName, brep.Names);
        SetText(element, catId, ZalnoNiaParameters.MaterialStatus, brep.Status);

        SetDouble(element, catId, ZalnoNiaParameters.Thickness, spec.Thickness);
        SetDouble(element, catId, ZalnoNiaParameters.Diameter, spec.Diameter);
        SetDouble(element, catId, ZalnoNiaParameters.Radius, spec.Radius);
        SetDouble(element, catId, ZalnoNiaParameters.Scale, spec.Scale);
        // When bounds cannot be read, bounds is null and each of the three axis parameters below
        // is cleared.
        var bounds = BimMaterials.Bounds(element, out var boundsError);
        if (boundsError != null) notes.Add(boundsError);
        SetDouble(element, catId, ZalnoNiaParameters.BoundsX, bounds?.X);
        SetDouble(element, catId, ZalnoNiaParameters.BoundsY, bounds?.Y);
        SetDouble(element, catId, ZalnoNiaParameters.BoundsZ, bounds?.Z);
        SetDouble(element, catId, ZalnoNiaParameters.Length, spec.Length);
        SetDouble(element, catId, ZalnoNiaParameters.Width, spec.Width);
        SetDouble(element, catId, ZalnoNiaParameters.Height, spec.Height);
        SetDouble(element, catId, ZalnoNiaParameters.Depth, spec.Depth);
        SetDouble(element, catId, ZalnoNiaParameters.Rotation, spec.Rotation);
        SetInt(element, catId, ZalnoNiaParameters.Count, spec.Count);
        SetInt(element, catId, ZalnoNiaParameters.Seed, spec.Seed);
        SetDouble(element, catId, ZalnoNiaParameters.OpenAreaPercent, spec.OpenAreaPercent);

        SetDouble(element, catId, ZalnoNiaParameters.Area, quantity.Area);
        SetDouble(element, catId, ZalnoNiaParameters.Volume, quantity.Volume);
        SetText(element, catId, ZalnoNiaParameters.QuantitySource, quantity.Source);
        SetText(element, catId, ZalnoNiaParameters.QuantityStatus, quantity.Status);

        SetText(element, catId, ZalnoNiaParameters.IfcClass, ifcLabel);
        SetText(element, catId, ZalnoNiaParameters.IfcStatus, ifcStatus);
        SetText(element, catId, ZalnoNiaParameters.Details, spec.Details);

        // ---- JSON record: the durable copy of the above, for parameter-
        // conflict fallback and one-call recovery.
        var extra = new Dictionary<string, string>(spec.Extra, StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(spec.Variant)) extra[PixyOwnershipRecord.JsonVariant] = spec.Variant;
        if (spec.Index.HasValue) extra[PixyOwnershipRecord.JsonIndex] = spec.Index.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(spec.ReplacedFromUniqueId)) extra[PixyOwnershipRecord.JsonReplacedFrom] = spec.ReplacedFromUniqueId;
        // The IFC label and quantity source are always stored, unlike the conditional variant,
        // index and replacement keys above.
        extra[PixyOwnershipRecord.JsonIfcStatus] = ifcLabel;
        extra[PixyOwnershipRecord.JsonQuantitySource] = quantity.Source;

        // The record stores this element's UniqueId, so a copy carrying the same data is
        // classified as another owner; Detached is reset to false, so rewriting clears an earlier
        // detach.
        ZalnoNiaStorage.Write(element, new PixyOwnershipRecord
        {
            PixyElementId = pixyElementId,
            LogicalKey = spec.LogicalKey,
            ElementUniqueId = element.UniqueId,
            Tool = BimTools.DisplayName(_run.Tool),
            Role = spec.Role,
            RunId = _run.RunId,
            SchemaVersion = 2,
            HostUniqueId = spec.HostUniqueId,
            SourceUniqueIds = spec.SourceUniqueIds,
            Fingerprint = quantity.Fingerprint,
            Detached = false,
            Extra = ZalnoNiaStorage.EncodeExtra(extra),
        });
    }

    // ------------------------------------------------------------------
    // Typed parameter writes. The value is only set when the parameter is
    // writable, correctly typed, and bound to a compatible category. A null
    // (or non-finite) value clears a parameter that had a value.
    // ------------------------------------------------------------------

    private void SetMaterial(Element e, ElementId catId, ElementId id)
    {
        var p = Writable(e, catId, ZalnoNiaParameters.Material);
        if (p == null) return;
        // A null or invalid material id clears the parameter instead of setting it.
        if (id == null || id == ElementId.InvalidElementId) ClearStale(p); else p.Set(id);
    }

    private Parameter? Writable(Element e, ElementId catId, BimParamDef def)
    {
        // The binding check runs before the parameter lookup, so an unbound definition is never
        // fetched.
        if (!_binds.IsUsable(def, catId)) return null;
        var p = ZalnoNiaParameters.Get(e, def);
        // A storage-type mismatch is skipped silently, for example a definition declared as Double
        // meeting a String parameter.
        if (p == null || p.IsReadOnly || p.StorageType != def.Storage) return null;
        return p;
    }

    private void SetText(Element e, ElementId catId, BimParamDef def, string? value)
    {
        var p = Writable(e, catId, def);
        if (p == null) return;
        if (value == null) ClearStale(p);
        else p.Set(value);
    }

    private void SetInt(Element e, ElementId catId, BimParamDef def, int? value)
    {
        var p = Writable(e, catId, def);
        if (p == null) return;
        if (value == null) ClearStale(p);
        else p.Set(value.Value);
    }

    private void SetDouble(Element e, ElementId catId, BimParamDef def, double? value)
    {
        var p = Writable(e, catId, def);
        if (p == null) return;
        // NaN or infinity, for example from 0.0/0.0, clears the parameter rather than writing an
        // unusable number.
        if (value == null || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) ClearStale(p);
        else p.Set(value.Value);
    }

    /// <summary>
    /// Looked up once by reflection; it is null when Parameter has no parameterless ClearValue
    /// method.
    /// </summary>
    private static readonly System.Reflection.MethodInfo? ClearValueMethod =
        typeof(Parameter).GetMethod("ClearValue", Type.EmptyTypes);

    /// <summary>
    /// Clears a parameter's value so a recomputed output never keeps a number
    /// left over from the previous run (Revit has no null-parameter API).
    /// </summary>
    private static void ClearStale(Parameter p)
    {
        // Every exception is swallowed, so a failed clear leaves the previous value in place.
        try
        {
            // A parameter without a value needs no clearing.
            if (!p.HasValue) return;
            // When ClearValue exists it is the only path taken; the fallback below empties only
            // String parameters, and other storage types keep their value.
            if (ClearValueMethod != null) { ClearValueMethod.Invoke(p, null); return; }
            // Pre-ClearValue fallback: the type's empty value.
            if (p.StorageType == StorageType.String) p.Set(string.Empty);
        }
        catch
        {
        }
    }
}
