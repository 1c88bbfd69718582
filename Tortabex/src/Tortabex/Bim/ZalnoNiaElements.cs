/*
 * Maps generated elements to IFC export classes, reads and writes the host's IFC parameters, names
 * tools, carries per-element specs, and finds or creates DirectShape types keyed by category and
 * name. PixyIfc.Map picks a class by tool and role, or by category for the AI tools.
 * FromSourceElement reads an existing classification from an instance and its type, and Apply
 * writes a classification back, returning a status string. BimElementSpec is a mutable set of
 * optional dimensions plus a string Extra dictionary filled through With. BimDirectShapeTypes
 * lazily indexes existing types by a key kept in extensible storage, so repeated GetOrCreate calls
 * for the same category and name on one instance reuse one type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Tortabex.Bim;

/// <summary>Explicit interpretation for exchange metadata.</summary>
internal static class PixyIfc
{
    /// <summary>
    /// Status strings returned by Apply; writing the parameters does not check what an export
    /// actually produces.
    /// </summary>
    public const string StatusPrepared = "Prepared - not verified by export";
    public const string StatusByCategory = "Exporter category mapping - not verified by export";
    public const string StatusUnavailable = "Not prepared (IFC parameters unavailable on this element)";

    /// <summary>
    /// Roles are matched case-insensitively; for SpaceFrame, Node gives IfcMechanicalFastener/WELD,
    /// Frame gives IfcMember, and any other role gives IfcMechanicalFastener with no predefined
    /// type. Unlisted tools get a null entity, which Apply reports as StatusByCategory without
    /// writing anything.
    /// </summary>
    public static BimIfcClass Map(BimTool tool, string role, Document doc, ElementId categoryId) => tool switch
    {
        BimTool.Pattern => string.Equals(role, BimRoles.Frame, StringComparison.OrdinalIgnoreCase) ? new BimIfcClass("IfcStructuralMember", "BEAM") : new BimIfcClass("IfcBuildingElementProxy"),
        BimTool.ImageToBlocks => new BimIfcClass("IfcBuildingElementProxy"),
        BimTool.SpaceFrame => string.Equals(role, BimRoles.Node, StringComparison.OrdinalIgnoreCase) ? new BimIfcClass("IfcMechanicalFastener", "WELD") : string.Equals(role, BimRoles.Frame, StringComparison.OrdinalIgnoreCase) ? new BimIfcClass("IfcMember") : new BimIfcClass("IfcMechanicalFastener"),
        BimTool.Fin => new BimIfcClass("IfcMember"),
        BimTool.Kinetic => new BimIfcClass("IfcStructuralMember", "BEAM"),
        BimTool.FaceEditor => new BimIfcClass("IfcStructuralMember", "BEAM"),
        BimTool.AiModeler or BimTool.AiLibrary => ByCategory(categoryId),
        _ => new BimIfcClass(null)
    };

    private static BimIfcClass ByCategory(ElementId? categoryId)
    {
        // A null category becomes 0, matches no branch and ends in the proxy default; only
        // lighting, plumbing and planting produce a class other than IfcBuildingElementProxy.
        long id = categoryId?.Value ?? 0;
        if (id == (long)BuiltInCategory.OST_Furniture || id == (long)BuiltInCategory.OST_FurnitureSystems) { return new BimIfcClass("IfcBuildingElementProxy"); }
        if (id == (long)BuiltInCategory.OST_LightingFixtures) { return new BimIfcClass("IfcLightFixture"); }
        if (id == (long)BuiltInCategory.OST_PlumbingFixtures) { return new BimIfcClass("IfcSanitaryTerminal"); }
        if (id == (long)BuiltInCategory.OST_Planting) { return new BimIfcClass("IfcGeographicElement"); }
        if (id == (long)BuiltInCategory.OST_SpecialityEquipment) { return new BimIfcClass("IfcBuildingElementProxy"); }
        return new BimIfcClass("IfcBuildingElementProxy");
    }

    /// <summary>
    /// Reads a host's built-in IFC classification. When the instance has no entity, the
    /// classification on the element's type is consulted as a second source.
    /// </summary>
    public static BimIfcClass FromSourceElement(Element? source)
    {
        string? entity = ReadString(source, BuiltInParameter.IFC_EXPORT_ELEMENT_AS);
        string? type = ReadString(source, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE);
        // The type is consulted only when the instance entity is blank, and the instance's
        // predefined type is kept if it has one.
        if (string.IsNullOrWhiteSpace(entity) && source != null)
        {
            try
            {
                var elementType = source.Document.GetElement(source.GetTypeId());
                entity = ReadString(elementType, BuiltInParameter.IFC_EXPORT_ELEMENT_TYPE_AS);
                if (string.IsNullOrWhiteSpace(type)) { type = ReadString(elementType, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE_TYPE); }
            }
            catch { /* read-only type lookup failed; leave instance values */ }
        }
        // Values are trimmed and blanks become null; FromSource is set even when nothing was
        // found, so the result can be ByCategory and FromSource at once.
        return new BimIfcClass(string.IsNullOrWhiteSpace(entity) ? null : entity.Trim(), string.IsNullOrWhiteSpace(type) ? null : type.Trim()) { FromSource = true };
    }

    public static string Apply(Element? e, BimIfcClass? cls)
    {
        if (e == null || cls == null) { return StatusUnavailable; }
        if (cls.ByCategory) { return StatusByCategory; }
        bool entityWritten = WriteString(e, BuiltInParameter.IFC_EXPORT_ELEMENT_AS, cls.Entity!);
        // The predefined type is written only after the entity succeeded, and its own write result
        // does not affect the returned status.
        if (entityWritten && !string.IsNullOrEmpty(cls.PredefinedType)) { WriteString(e, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE, cls.PredefinedType!); }
        return entityWritten ? StatusPrepared : StatusUnavailable;
    }

    private static string? ReadString(Element? e, BuiltInParameter bip)
    {
        if (e == null) { return null; }
        try
        {
            var p = e.get_Parameter(bip);
            // Only string-typed parameters that hold a value are read; any exception also yields
            // null.
            return p != null && p.HasValue && p.StorageType == StorageType.String ? p.AsString() : null;
        }
        catch { return null; }
    }

    private static bool WriteString(Element? e, BuiltInParameter bip, string value)
    {
        try
        {
            var p = e!.get_Parameter(bip);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) { return false; }
            // An equal value returns true without calling Set, which would otherwise need an open
            // transaction.
            if (string.Equals(p.AsString(), value, StringComparison.Ordinal)) { return true; }
            return p.Set(value ?? string.Empty);
        }
        catch { return false; }
    }
}

/// <summary>Display names and the catalog of tools.</summary>
internal static class BimTools
{
    /// <summary>
    /// Values without an entry fall back to the enum name; ownership records compare against these
    /// display names.
    /// </summary>
    public static string DisplayName(BimTool t) => t switch
    {
        BimTool.Pattern => "Pattern", BimTool.ImageToBlocks => "Image to Blocks", BimTool.SpaceFrame => "Space Frame", BimTool.Fin => "FiN",
        BimTool.Kinetic => "Kinetic", BimTool.Boolean => "Boolean", BimTool.Filler => "Filler", BimTool.Array => "Array", BimTool.Scale => "Scale",
        BimTool.SubdivisionSurface => "Subdivision Surface", BimTool.GeometryBender => "Geometry Bender", BimTool.FaceEditor => "Face Editor",
        BimTool.AiModeler => "AI Modeler", BimTool.AiLibrary => "AI Library", _ => t.ToString()
    };

    /// <summary>
    /// Every defined BimTool value.
    /// </summary>
    public static IEnumerable<BimTool> All => (BimTool[])Enum.GetValues(typeof(BimTool));
}

internal sealed class BimElementSpec
{
    public BimElementSpec(ElementId elementId, string role) { ElementId = elementId; Role = role; }

    public ElementId ElementId { get; set; }
    public string Role { get; set; }
    public string Variant { get; set; }
    public int? Index { get; set; }
    public string LogicalKey { get; set; }
    public string HostUniqueId { get; set; }
    public string SourceUniqueIds { get; set; }
    public string ReplacedFromUniqueId { get; set; }
    public string PreservePixyElementId { get; set; }
    public ElementId MaterialId { get; set; }
    public double? Length { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
    public double? Depth { get; set; }
    public double? Thickness { get; set; }
    public double? Diameter { get; set; }
    public double? Radius { get; set; }
    public double? Scale { get; set; }
    public double? Rotation { get; set; }
    /// <summary>
    /// Count defaults to 1 rather than null.
    /// </summary>
    public int? Count { get; set; } = 1;
    public int? Seed { get; set; }
    public double? OpenAreaPercent { get; set; }
    public BimQuantityMode Quantities { get; set; }
    public BimIfcClass? Ifc { get; set; }
    public string? TypeName { get; set; }
    public string? Details { get; set; }
    public Dictionary<string, string> Extra { get; } = new();

    public BimElementSpec With(string key, object? value)
    {
        // Blank keys and null values are skipped silently, and an existing key is overwritten;
        // invariant culture makes 1.5 become "1.5" in any locale.
        if (!string.IsNullOrWhiteSpace(key) && value != null) { Extra[key] = Convert.ToString(value, CultureInfo.InvariantCulture); }
        return this;
    }
}

internal sealed class BimDirectShapeTypes
{
    private readonly Document _doc;
    /// <summary>
    /// Null until the first GetOrCreate; after being built it is updated only with types this
    /// instance creates.
    /// </summary>
    private Dictionary<string, ElementId>? _byKey;

    public BimDirectShapeTypes(Document doc) { _doc = doc; }

    /// <summary>
    /// Category 42 with name " Panel " gives the key "42|Panel".
    /// </summary>
    private static string KeyOf(ElementId categoryId, string name) => categoryId.Value + "|" + name.Trim();

    private void EnsureIndex()
    {
        if (_byKey != null) { return; }
        _byKey = new Dictionary<string, ElementId>(StringComparer.Ordinal);
        try
        {
            foreach (Element t in new FilteredElementCollector(_doc).OfClass(typeof(DirectShapeType))
                                          .WherePasses(new ExtensibleStorageFilter(ZalnoNiaStorage.TypeSchema.GUID)))
            {
                string? key = ZalnoNiaStorage.ReadKey(t, ZalnoNiaStorage.TypeSchema);
                // When two types carry the same key, the first one found wins.
                if (!string.IsNullOrEmpty(key) && !_byKey.ContainsKey(key)) { _byKey[key] = t.Id; }
            }
        }
        catch { /* Tortabex store unavailable on this document. */ }
    }

    public ElementId GetOrCreate(ElementId categoryId, string name)
    {
        // Invalid input returns InvalidElementId instead of throwing.
        if (categoryId == null || categoryId == ElementId.InvalidElementId || string.IsNullOrWhiteSpace(name))
        {
            return ElementId.InvalidElementId;
        }

        EnsureIndex();
        string key = KeyOf(categoryId, name);
        // A cached id is rechecked because the type may have been deleted; in that case a new type
        // is created and the key is rebound to it.
        if (_byKey.TryGetValue(key, out ElementId existing) && _doc.GetElement(existing) is DirectShapeType)
        {
            return existing;
        }

        // The display name may gain a suffix to avoid a clash, but the stored key keeps the
        // trimmed requested name, so later lookups still match.
        string displayName = UniqueTypeName(categoryId, name.Trim());
        // DirectShapeType.Create needs an open transaction on the document.
        var type = DirectShapeType.Create(_doc, displayName, categoryId);
        ZalnoNiaStorage.WriteKey(type, ZalnoNiaStorage.TypeSchema, key);
        _byKey[key] = type.Id;
        return type.Id;
    }

    private string UniqueTypeName(ElementId categoryId, string name)
    {
        // Existing names are collected fresh on each call, limited to this category, and compared
        // case-insensitively.
        var existing = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(DirectShapeType))
            .Where(t => t.Category?.Id == categoryId).Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(name)) { return name; }
        // Suffixes from 2 to 999 are tried, e.g. "Panel 2pt"; after those, a 6-character random
        // hex suffix is used.
        for (int i = 2; i < 1000; i++)
        {
            string candidate = name + " " + i.ToString(CultureInfo.InvariantCulture) + "pt";
            if (!existing.Contains(candidate)) { return candidate; }
        }
        return name + "-#" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture).Substring(0, 6);
    }
}
