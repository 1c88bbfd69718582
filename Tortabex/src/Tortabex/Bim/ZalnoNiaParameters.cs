using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex.Bim
{
    internal static partial class ZalnoNiaParameters
    {
        public const int SchemaVersion = 2;
        private const string DefinitionGroupName = "ZalnoNia";

        public static readonly BimParamDef ElementIdParam = new BimParamDef("Element_Id", "Pixy_ElementId", BimParamKind.Text, "ZalnoNia",
            "Stable Pixy identity. Do not edit; do not overwrite.");
        public static readonly BimParamDef Tool = new BimParamDef("Pixy Tool", "Pixy_Tool", BimParamKind.Text, "ZalnoNia",
            "Source tool of this element: BoM / Bulmage / BIM / Stamp / GIT. Do not edit.");
        public static readonly BimParamDef Role = new BimParamDef("Pixy Role", "Pixy_Role", BimParamKind.Text, "ZalnoNia",
            "Tool-specific role. Do not edit.");
        public static readonly BimParamDef Variant = new BimParamDef("Pixy Variant", "Pixy_Variant", BimParamKind.Text, "ZalnoNia",
            "Tool variant key. Do not edit.");
        public static readonly BimParamDef RunId = new BimParamDef("Pixy Run Id", "Pixy_RunId", BimParamKind.Text, "ZalnoNia",
            "Identifier of the Pixy run that created or modified this element. Do not edit.");
        public static readonly BimParamDef CreatedAt = new BimParamDef("Pixy Created At", "Pixy_CreatedAt", BimParamKind.Text, "ZalnoNia",
            "UTC timestamp when the element was created or replaced by Pixy. Do not edit.");
        public static readonly BimParamDef PixyVersion = new BimParamDef("Pixy Version", "Pixy_Version", BimParamKind.Text, "ZalnoNia",
            "Pixy version that last wrote this element. Do not edit.");
        public static readonly BimParamDef BimSchemaVersion = new BimParamDef("ZalnoNia Schema Version", "Pixy_BimSchemaVersion",
            BimParamKind.Integer, "ZalnoNia", "ZalnoNia specification schema version. Do not edit.");
        public static readonly BimParamDef Index = new BimParamDef("Pixy Index", "Pixy_Index", BimParamKind.Integer, "ZalnoNia",
            "Deterministic creation order within the run. Do not edit.");
        public static readonly BimParamDef HostId = new BimParamDef("Pixy Host Id", "Pixy_HostId", BimParamKind.Text, "ZalnoNia",
            "Element_Id of the element this one is attached to. Do not edit.");
        public static readonly BimParamDef SourceIds = new BimParamDef("Pixy Source Ids", "Pixy_SourceIds", BimParamKind.Text, "ZalnoNia",
            "Element_Ids this element was generated from. Do not edit.");
        public static readonly BimParamDef ReplacedFrom = new BimParamDef("Pixy Replaced From", "Pixy_ReplacedFrom", BimParamKind.Text, "ZalnoNia",
            "Element_Id of the element this one replaced. Do not edit.");

        public static readonly BimParamDef Material = new BimParamDef("Pixy Material", "Pixy_Material", BimParamKind.Material,
            Gef.azy(), "Pixy material name. Never overwritten once set by something else.");
        public static readonly BimParamDef Length = new BimParamDef("Pixy Length", "Pixy_Length", BimParamKind.Length, Gef.Bew(), "Pixy length.");
        public static readonly BimParamDef Width = new BimParamDef("Pixy Width", "Pixy_Width", BimParamKind.Length, Gef.Bew(), "Pixy width.");
        public static readonly BimParamDef Height = new BimParamDef("Pixy Height", "Pixy_Height", BimParamKind.Length, Gef.Bew(), "Pixy height.");
        public static readonly BimParamDef Depth = new BimParamDef("Pixy Depth", "Pixy_Depth", BimParamKind.Length, Gef.Bew(), "Pixy depth.");
        public static readonly BimParamDef Rotation = new BimParamDef("Pixy Rotation", "Pixy_Rotation", BimParamKind.Angle, Gef.Bew(), "Pixy rotation.");
        public static readonly BimParamDef Count = new BimParamDef("Pixy Count", "Pixy_Count", BimParamKind.Integer, "ZalnoNia", "Pixy element count.");
        public static readonly BimParamDef Seed = new BimParamDef("Pixy Seed", "Pixy_Seed", BimParamKind.Integer, "ZalnoNia", "Deterministic seed recorded by Pixy.");
        public static readonly BimParamDef OpenAreaPercent = new BimParamDef("Pixy Open Area Percent", "Pixy_OpenAreaPercent", BimParamKind.Number,
            Gef.Bew(), "Percentage of the face left open by a hatch.");
        public static readonly BimParamDef MaterialName = new BimParamDef("Pixy Material Name", "Pixy_MaterialName", BimParamKind.Text,
            Gef.azy(), "Name of the normalized material when not a Revit material element.");
        public static readonly BimParamDef MaterialStatus = new BimParamDef("Pixy Material Status", "Pixy_MaterialStatus", BimParamKind.Text,
            Gef.azy(), "Normalized material state.");
        public static readonly BimParamDef Thickness = new BimParamDef("Pixy Thickness", "Pixy_Thickness", BimParamKind.Length, Gef.Bew(), "Pixy thickness.");
        public static readonly BimParamDef Diameter = new BimParamDef("Pixy Diameter", "Pixy_Diameter", BimParamKind.Length, Gef.Bew(), "Pixy diameter.");
        public static readonly BimParamDef Radius = new BimParamDef("Pixy Radius", "Pixy_Radius", BimParamKind.Length, Gef.Bew(), "Pixy radius.");
        public static readonly BimParamDef Scale = new BimParamDef("Pixy Scale", "Pixy_Scale", BimParamKind.Number, Gef.Bew(), "Pixy scale factor.");
        public static readonly BimParamDef BoundsX = new BimParamDef("Pixy Bounds X", "Pixy_BoundsX", BimParamKind.Length, Gef.Bew(), "Pixy bounding extent on X.");
        public static readonly BimParamDef BoundsY = new BimParamDef("Pixy Bounds Y", "Pixy_BoundsY", BimParamKind.Length, Gef.Bew(), "Pixy bounding extent on Y.");
        public static readonly BimParamDef BoundsZ = new BimParamDef("Pixy Bounds Z", "Pixy_BoundsZ", BimParamKind.Length, Gef.Bew(), "Pixy bounding extent on Z.");
        public static readonly BimParamDef Area = new BimParamDef("Pixy Area", "Pixy_Area", BimParamKind.Area, Gef.Bew(), "Pixy area provenance only.");
        public static readonly BimParamDef Volume = new BimParamDef("Pixy Volume", "Pixy_Volume", BimParamKind.Volume, Gef.Bew(), "Pixy volume provenance only.");
        public static readonly BimParamDef QuantitySource = new BimParamDef("Pixy Quantity Source", "Pixy_QuantitySource", BimParamKind.Text, "ZalnoNia", "Where a Pixy quantity came from.");
        public static readonly BimParamDef QuantityStatus = new BimParamDef("Pixy Quantity Status", "Pixy_QuantityStatus", BimParamKind.Text, "ZalnoNia", "State of a Pixy quantity.");
        public static readonly BimParamDef IfcClass = new BimParamDef("Pixy IFC Class", "Pixy_IfcClass", BimParamKind.Text, "IFC",
            "Advisory IFC intent only in V4. Use the Revit IFC exporter itself; this is not an official exporter map.");
        public static readonly BimParamDef IfcStatus = new BimParamDef("Pixy IFC Status", "Pixy_IfcStatus", BimParamKind.Text, "IFC",
            "Advisory IFC intent status.");
        public static readonly BimParamDef Details = new BimParamDef("Pixy Details", "Pixy_Details", BimParamKind.Text, "ZalnoNia",
            "Stamp-definable provenance. First writer wins; later writes never overwrite it.");

        public static readonly IReadOnlyList<BimParamDef> All = new[]
        {
            ElementIdParam, Tool, Role, Variant, Index, RunId, CreatedAt, PixyVersion, BimSchemaVersion,
            HostId, SourceIds, ReplacedFrom,
            Material, MaterialName, MaterialStatus,
            Thickness, Diameter, Radius, Scale, BoundsX, BoundsY, BoundsZ, Length, Width, Height, Depth, Rotation,
            Count, Seed, OpenAreaPercent, Area, Volume, QuantitySource, QuantityStatus,
            IfcClass, IfcStatus, Details,
        };

        private static HashSet<Guid> _registryGuids;

        /// <summary>
        /// Binds every Pixy parameter to the document, extending any existing binding so elements of
        /// the target category actually carry the parameter. Idempotent: a second run inserts nothing new.
        /// </summary>
        public static BindResult EnsureBound(Document doc, IEnumerable<ElementId> categoryIds)
        {
            var result = new BindResult();
            if (doc != null && SharedParameterElement.Lookup(doc, new Guid(Gef.Bex())) != null) result.Issues.Add(Gef.BeY());
            if (doc == null || doc.IsFamilyDocument) { result.Issues.Add(Gef.Bey()); return result; }

            var categories = new List<Category>();
            foreach (var idv in (categoryIds ?? Enumerable.Empty<ElementId>()).Where(i => i != null && i != ElementId.InvalidElementId).Distinct())
            {
                Category cat = null;
                try { cat = Category.GetCategory(doc, idv); } catch { /* unknown category */ }
                if (cat == null) continue;
                if (!cat.AllowsBoundParameters)
                {
                    result.Issues.Add(Gef.BeZ() + cat.Name + Gef.Bez());
                    continue;
                }
                categories.Add(cat);
            }
            if (categories.Count == 0) return result;

            var bindings = doc.ParameterBindings;
            var existingByName = IndexBindingsByName(doc);

            var toCreate = new List<BimParamDef>();
            foreach (var reg in All)
            {
                if (existingByName.TryGetValue(reg.Name, out var existingGuid) && existingGuid != reg.Guid)
                {
                    result.Issues.Add(Gef.BFA() + reg.Name + Gef.BFa());
                    continue;
                }

                SharedParameterElement existingElement = null;
                try { existingElement = SharedParameterElement.Lookup(doc, reg.Guid); } catch { }
                if (existingElement == null)
                {
                    if (existingByName.TryGetValue(reg.Name, out var other))
                        result.Issues.Add(Gef.BFB() + reg.Name + Gef.BFb() + (other.HasValue ? Gef.hS() + other.Value + Gef.GL() : Gef.cD()) + Gef.BFC());
                    else toCreate.Add(reg);
                    continue;
                }
                if (!(existingElement.GetDefinition() is InternalDefinition def)) { result.Issues.Add(Gef.adf() + reg.Name + Gef.BFc()); continue; }
                ForgeTypeId dataType = null;
                try { dataType = def.GetDataType(); } catch { }
                if (dataType == null || !dataType.Equals(reg.Spec)) { result.Issues.Add(Gef.adf() + reg.Name + Gef.BFD()); continue; }

                if (TryExtendBinding(doc, bindings, def, reg, categories, result))
                    result.MarkUsable(reg.Guid, CategoriesBoundTo(bindings, def));
            }

            if (toCreate.Count > 0) CreateFromTemporaryFile(doc, toCreate, categories, result);
            return result;
        }

        /// <summary>Name -&gt; matching SharedGUID (null = not shared or ambiguous), built from shared parameters and bindings.</summary>
        private static Dictionary<string, Guid?> IndexBindingsByName(Document doc)
        {
            var map = new Dictionary<string, Guid?>(StringComparer.OrdinalIgnoreCase);
            void Add(string name, Guid? guid)
            {
                if (string.IsNullOrEmpty(name)) return;
                if (map.TryGetValue(name, out var existing) && existing != guid) { map[name] = null; return; }
                if (!map.ContainsKey(name)) map[name] = guid;
            }
            foreach (SharedParameterElement spe in new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)))
                Add(spe.GetDefinition()?.Name, spe.GuidValue);
            // Project parameters too: an existing project parameter keeps its own GUID and would otherwise be
            // invisible to this index, leaving an orphan binding the report never explains.
            try
            {
                var it = doc.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                {
                    var d = it.Key;
                    if (d == null || string.IsNullOrEmpty(d.Name)) continue;
                    Guid? g = null;
                    try
                    {
                        if (d is InternalDefinition id && doc.GetElement(id.Id) is SharedParameterElement spe) g = spe.GuidValue;
                    }
                    catch { }
                    Add(d.Name, g);
                }
            }
            catch (Exception) { }
            return map;
        }

        /// <summary>Category ids that a bound Pixy definition currently reaches, for the audit trail.</summary>
        private static IEnumerable<long> CategoriesBoundTo(BindingMap bindings, Definition def)
        {
            if (bindings[def] is ElementBinding eb && eb.Categories != null)
                foreach (Category cat in eb.Categories) yield return cat.Id.Value;
        }

        /// <summary>
        /// Extends an existing instance binding with the target categories. Returns true when the definition has
        /// an instance binding afterwards. An existing instance binding keeps its scope even when
        /// Insert/ReInsert declines, so it still counts as usable then.
        /// </summary>
        private static bool TryExtendBinding(Document doc, BindingMap bindings, Definition def, BimParamDef reg,
            List<Category> wanted, BindResult result)
        {
            Binding existingBinding = bindings[def];
            if (existingBinding is TypeBinding) { result.Issues.Add(Gef.adf() + reg.Name + Gef.BFd()); return false; }
            var existing = existingBinding as InstanceBinding;

            var newSet = doc.Application.Create.NewCategorySet();
            var have = new HashSet<long>();
            if (existing?.Categories != null)
                foreach (Category cat in existing.Categories) { newSet.Insert(cat); have.Add(cat.Id.Value); }

            bool added = false;
            foreach (var cat in wanted)
                if (have.Add(cat.Id.Value)) { newSet.Insert(cat); added = true; }

            // Already bound to every wanted category: nothing to change, and no rebind prompt.
            if (!added && existing != null) return true;

            try
            {
                var instanceBinding = doc.Application.Create.NewInstanceBinding(newSet);
                bool ok = existing == null
                    ? bindings.Insert(def, instanceBinding, reg.GroupTypeIdValue)
                    : bindings.ReInsert(def, instanceBinding, reg.GroupTypeIdValue);
                if (!ok) result.Issues.Add(Gef.BFE() + reg.Name + Gef.BFe());
                return ok || existing != null; // an existing scope still applies if the requested scope was rejected
            }
            catch (Exception ex)
            {
                result.Issues.Add(Gef.BFF() + reg.Name + Gef.BCC() + ex.Message);
                return existing != null;
            }
        }

        /// <summary>
        /// The temporary shared-parameter file is restored in a try/finally on every path, including exceptions.
        /// Nested failures are recorded per definition, so one bad GUID never abandons the others.
        /// </summary>
        private static void CreateFromTemporaryFile(Document doc, List<BimParamDef> defs, List<Category> categories, BindResult result)
        {
            var app = doc.Application;
            string original = null;
            string tempFile = null;
            bool swapped = false;
            try
            {
                original = app.SharedParametersFilename;
                tempFile = Path.Combine(Path.GetTempPath(), Gef.BFf() + Guid.NewGuid().ToString(Gef.aa()) + Gef.BFG());
                File.WriteAllText(tempFile, string.Empty);
                app.SharedParametersFilename = tempFile;
                swapped = true;

                var dfile = app.OpenSharedParameterFile();
                if (dfile == null) { result.Issues.Add(Gef.BFg()); return; }
                var group = dfile.Groups[Gef.BFH()] ?? dfile.Groups.Create(Gef.BFH());

                foreach (var reg in defs)
                {
                    try
                    {
                        var opts = new ExternalDefinitionCreationOptions(reg.Name, reg.Spec)
                        {
                            GUID = reg.Guid,
                            Description = reg.Meaning,
                            UserModifiable = false,
                            Visible = true,
                            HideWhenNoValue = true,
                        };
                        var def = group.Definitions[reg.Name] ?? group.Definitions.Create(opts);
                        if (TryExtendBinding(doc, doc.ParameterBindings, def, reg, categories, result))
                        {
                            SharedParameterElement created = null;
                            try { created = SharedParameterElement.Lookup(doc, reg.Guid); } catch { }
                            var definition = created?.GetDefinition();
                            if (definition != null) result.MarkUsable(reg.Guid, CategoriesBoundTo(doc.ParameterBindings, definition));
                        }
                    }
                    catch (Exception ex) { result.Issues.Add(Gef.BFh() + reg.Name + Gef.BCC() + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                result.Issues.Add(Gef.BFI() + ex.Message);
            }
            finally
            {
                if (swapped) { try { app.SharedParametersFilename = original ?? string.Empty; } catch (Exception) { /* best effort */ } }
                if (tempFile != null) { try { File.Delete(tempFile); } catch { /* best effort */ } }
            }
        }

        /// <summary>True only for a shared parameter whose GUID is in the Pixy registry, not merely one named Pixy_*.</summary>
        public static bool IsPixyParameter(Parameter p)
        {
            try { return p != null && p.IsShared && (_registryGuids ??= new HashSet<Guid>(All.Select(d => d.Guid))).Contains(p.GUID); }
            catch { return false; }
        }

        /// <summary>Reads a Pixy parameter from an element by its shared GUID (null if the element does not carry it).</summary>
        public static Parameter Get(Element e, BimParamDef def)
        {
            if (e == null || def == null) return null;
            try { return e.get_Parameter(def.Guid); } catch { return null; }
        }

        /// <summary>The parameter as a human string (text value, or the project display value for other types).</summary>
        public static string GetText(Element e, BimParamDef def)
        {
            var p = Get(e, def);
            if (p == null || !p.HasValue) return null;
            try { return p.StorageType == StorageType.String ? p.AsString() : p.AsValueString(); }
            catch { return null; }
        }

        internal sealed class BindResult
        {
            private readonly Dictionary<Guid, HashSet<long>> _usable = new Dictionary<Guid, HashSet<long>>();
            private readonly List<string> _issues = new List<string>();

            public List<string> Issues => _issues;

            public bool AnyUsable => _usable.Count > 0;

            internal void MarkUsable(Guid guid, IEnumerable<long> categoryIds)
            {
                if (!_usable.TryGetValue(guid, out var set))
                    _usable[guid] = set = new HashSet<long>();
                foreach (var id in categoryIds) set.Add(id);
            }

            public bool IsUsable(BimParamDef def, ElementId categoryId)
            {
                return def != null && categoryId != null && _usable.TryGetValue(def.Guid, out var set) && set.Contains(categoryId.Value);
            }
        }
    }

    internal sealed class PixyOwnershipRecord
    {
        // Keys of the values kept in Extra.
        public const string JsonVariant = "Variant";
        public const string JsonIndex = "Index";
        public const string JsonReplacedFrom = "ReplacedFrom";
        public const string JsonIfcStatus = "IfcStatus";
        public const string JsonQuantitySource = "QuantitySource";

        public string PixyElementId { get; set; }
        public string LogicalKey { get; set; }
        public string ElementUniqueId { get; set; }
        public string Tool { get; set; }
        public string Role { get; set; }
        public string RunId { get; set; }
        public int SchemaVersion { get; set; }
        public string HostUniqueId { get; set; }
        public string SourceUniqueIds { get; set; }
        public string Fingerprint { get; set; }
        public bool Detached { get; set; }
        public string Extra { get; set; }
    }
}
