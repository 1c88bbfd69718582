// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB;

/// <summary>
/// A model held in memory: the elements registered with it, looked up by id or unique id.
/// There is no Revit here; nothing is read from or written to a file.
/// </summary>
public class Document : APIObject
{
    private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
    private long _nextId = 1;

    public Document(Autodesk.Revit.ApplicationServices.Application application = null)
    {
        Application = application ?? new Autodesk.Revit.ApplicationServices.Application();
        Create = new Autodesk.Revit.Creation.Document(this);
        Settings = new DocumentSettings(this);
        ParameterBindings.Bound = d => { if (d is ExternalDefinition shared) SharedParameterElement.For(this, shared); };
        Application.Documents.Insert(this);
    }

    public Autodesk.Revit.ApplicationServices.Application Application { get; }
    public Autodesk.Revit.Creation.Document Create { get; }
    public DocumentSettings Settings { get; }
    public string Title { get; set; } = string.Empty;
    public string PathName { get; set; } = string.Empty;
    public Guid CreationGUID { get; } = Guid.NewGuid();
    public bool IsFamilyDocument { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsWorkshared { get; set; }
    public bool IsLinked { get; set; }
    public bool IsModified { get; set; }
    public bool IsValidObject { get; private set; } = true;
    public bool IsModifiable => OpenTransactions > 0;
    public View ActiveView { get; set; }
    public Family OwnerFamily { get; set; }
    public ProjectInfo ProjectInformation { get; set; }
    public SiteLocation SiteLocation { get; set; }
    public ProjectLocation ActiveProjectLocation { get; set; } = new ProjectLocation();
    public DisplayUnit DisplayUnitSystem { get; set; } = DisplayUnit.IMPERIAL;
    public BindingMap ParameterBindings { get; } = new BindingMap();
    public PhaseArray Phases { get; } = new PhaseArray();
    public FamilyManager FamilyManager => IsFamilyDocument ? _familyManager ??= new FamilyManager() : null;
    private FamilyManager _familyManager;
    private readonly Units _units = new Units();
    private readonly Dictionary<(long, Face), ElementId> _paint = new Dictionary<(long, Face), ElementId>();

    internal int OpenTransactions { get; set; }

    /// <summary>The elements held at one moment, put back by a roll-back.</summary>
    internal sealed class Snapshot
    {
        internal Snapshot(Dictionary<long, Element> elements) { Elements = new Dictionary<long, Element>(elements); }
        internal Dictionary<long, Element> Elements { get; }
    }

    /// <summary>Gives the element the shared parameters bound to its category that it does not hold yet.</summary>
    internal void AddBoundParameters(Element element)
    {
        if (element.Category == null) return;
        var iterator = ParameterBindings.ForwardIterator();
        while (iterator.MoveNext())
        {
            if (!(iterator.Key is ExternalDefinition shared) || !(iterator.Current is ElementBinding binding)) continue;
            if (!binding.Categories.Contains(element.Category)) continue;
            if ((binding is TypeBinding) != (element is ElementType)) continue;
            if (element.OwnParameters.Any(p => p.IsShared && p.GUID == shared.GUID)) continue;
            var spec = shared.GetDataType();
            var storage = spec == SpecTypeId.String.Text ? StorageType.String
                : spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer
                : spec == SpecTypeId.Reference.Material ? StorageType.ElementId
                : StorageType.Double;
            new Parameter(element, SharedParameterElement.For(this, shared).GetDefinition(), storage, !shared.UserModifiable, shared.GUID);
        }
    }

    internal Snapshot TakeSnapshot() => new Snapshot(_elements);

    internal void Restore(Snapshot snapshot)
    {
        if (snapshot == null) return;
        _elements.Clear();
        foreach (var pair in snapshot.Elements) _elements[pair.Key] = pair.Value;
    }

    internal void Register(Element element)
    {
        element.Document = this;
        element.Id = new ElementId(_nextId++);
        _elements[element.Id.Value] = element;
    }

    internal bool Contains(Element element) => element.Id != null && _elements.TryGetValue(element.Id.Value, out var held) && ReferenceEquals(held, element);

    internal IEnumerable<Element> AllElements() => _elements.Values;

    /// <summary>The element types no element of the document is of, of the given categories (all when the set is empty).</summary>
    public ISet<ElementId> GetUnusedElements(ISet<ElementId> categoriesToInclude)
    {
        var used = new HashSet<ElementId>(_elements.Values.Where(e => !(e is ElementType)).Select(e => e.GetTypeId()));
        return new HashSet<ElementId>(_elements.Values.OfType<ElementType>()
            .Where(t => !used.Contains(t.Id))
            .Where(t => categoriesToInclude == null || categoriesToInclude.Count == 0 || (t.Category != null && categoriesToInclude.Contains(t.Category.Id)))
            .Select(t => t.Id));
    }

    public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var element) ? element : null;

    public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

    public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

    public ICollection<ElementId> Delete(ElementId elementId) => Delete(new[] { elementId });

    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        var deleted = new List<ElementId>();
        foreach (var id in elementIds ?? Array.Empty<ElementId>())
        {
            if (id == null || !_elements.Remove(id.Value)) continue;
            deleted.Add(id);
            foreach (var dependent in _elements.Values.Where(e => e.HostId == id).Select(e => e.Id).ToList())
            {
                _elements.Remove(dependent.Value);
                deleted.Add(dependent);
            }
        }
        return deleted;
    }

    public void Regenerate() { }

    /// <summary>The warnings the host has on the document (none are raised here unless given).</summary>
    public IList<FailureMessage> Warnings { get; } = new List<FailureMessage>();

    public IList<FailureMessage> GetWarnings() => new List<FailureMessage>(Warnings);

    public bool Close(bool saveModified)
    {
        IsValidObject = false;
        Application.Documents.Erase(this);
        return true;
    }

    /// <summary>Keeps the document under the path for the session (no file format is written here).</summary>
    public void SaveAs(string filepath)
    {
        PathName = filepath;
        Title = System.IO.Path.GetFileNameWithoutExtension(filepath);
        Application.Saved[filepath] = this;
    }

    public Units GetUnits() => _units;

    public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
        _defaultTypes.TryGetValue(defaultTypeId, out var id) ? id : ElementId.InvalidElementId;

    private readonly Dictionary<ElementTypeGroup, ElementId> _defaultTypes = new Dictionary<ElementTypeGroup, ElementId>();

    public bool IsPainted(ElementId elementId, Face face) => elementId != null && _paint.ContainsKey((elementId.Value, face));

    public ElementId GetPaintedMaterial(ElementId elementId, Face face) =>
        elementId != null && _paint.TryGetValue((elementId.Value, face), out var id) ? id : ElementId.InvalidElementId;

    public void Paint(ElementId elementId, Face face, ElementId materialId) => _paint[(elementId.Value, face)] = materialId;

    public Room GetRoomAtPoint(XYZ point) =>
        _elements.Values.OfType<Room>().FirstOrDefault(r => r.get_BoundingBox(null) is { } box
            && point.X >= box.Min.X && point.X <= box.Max.X && point.Y >= box.Min.Y && point.Y <= box.Max.Y
            && point.Z >= box.Min.Z && point.Z <= box.Max.Z);

    /// <summary>
    /// Loads a family document saved in this session under <paramref name="filename"/>: one type per
    /// family type, their geometry the family's free-form solids, their instances given its instance parameters.
    /// </summary>
    public bool LoadFamily(string filename, out Family family)
    {
        family = null;
        if (!Application.Saved.TryGetValue(filename, out var source) || !source.IsFamilyDocument) return false;
        family = new Family(this, System.IO.Path.GetFileNameWithoutExtension(filename), FamilyPlacementType.OneLevelBased);
        var geometry = new GeometryElement(source.AllElements().OfType<FreeFormElement>().SelectMany(e => e.get_Geometry(new Options())).ToList());
        var types = source.FamilyManager?.Types.Select(t => t.Name).ToList() ?? new List<string>();
        if (types.Count == 0) types.Add(family.Name);
        foreach (var name in types)
            new FamilySymbol(this, family, name) { SymbolGeometry = geometry, InstanceParameters = source.FamilyManager?.GetInstanceParameters() ?? new List<FamilyParameter>() };
        return true;
    }

    /// <summary>Nothing is exported here: there is no exporter without Revit.</summary>
    public bool Export(string folder, string name, IFCExportOptions options) => false;

    /// <summary>No image is rendered here: there is no view renderer without Revit.</summary>
    public void ExportImage(ImageExportOptions options) { }

    public PlanTopology get_PlanTopology(Level level) => new PlanTopology(this, level, null);

    public PlanTopology get_PlanTopology(Level level, Phase phase) => new PlanTopology(this, level, phase);
}
