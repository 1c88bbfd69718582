// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

/// <summary>An element of a document; holds what it is given.</summary>
public class Element : APIObject
{
    private Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();
    private ElementId _typeId = ElementId.InvalidElementId;

    protected Element() { }

    protected Element(Document document)
    {
        document?.Register(this);
    }

    public Document Document { get; internal set; }
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public string UniqueId { get; internal set; } = Guid.NewGuid().ToString();
    public Guid VersionGuid { get; internal set; } = Guid.NewGuid();
    public virtual string Name { get; set; } = string.Empty;
    public Category Category { get; set; }
    public Location Location { get; set; }
    public bool Pinned { get; set; }
    public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
    public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
    public DesignOption DesignOption { get; set; }
    public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
    public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
    public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
    public bool IsValidObject => Document != null && Document.Contains(this);

    private ParameterSet _parameters = new ParameterSet();

    /// <summary>The parameters this element holds, with the shared ones bound to its category.</summary>
    public ParameterSet Parameters
    {
        get
        {
            Document?.AddBoundParameters(this);
            return _parameters;
        }
        private set => _parameters = value;
    }

    /// <summary>The parameter set without looking at bindings (for the parameters' own registration).</summary>
    internal ParameterSet OwnParameters => _parameters;

    private GeometryElement _geometry;

    /// <summary>The geometry this element holds (set by the creating call); its faces and edges get references to this element.</summary>
    protected internal GeometryElement Geometry
    {
        get => _geometry;
        set
        {
            _geometry = value;
            if (value == null) return;
            foreach (var solid in value.OfType<Solid>())
            {
                foreach (Face face in solid.Faces) face.Reference = new Reference(Id, face);
                foreach (Edge edge in solid.Edges) edge.Reference = new Reference(Id, edge);
            }
        }
    }

    public Parameter get_Parameter(BuiltInParameter parameterId) =>
        Parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);

    public Parameter get_Parameter(Definition definition) =>
        Parameters.FirstOrDefault(p => ReferenceEquals(p.Definition, definition) || (definition != null && p.Definition?.Name == definition.Name));

    public Parameter get_Parameter(Guid guid) => Parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);

    public Parameter LookupParameter(string name) => Parameters.FirstOrDefault(p => p.Definition?.Name == name);

    public ElementId GetTypeId() => _typeId;

    public ElementId ChangeTypeId(ElementId typeId)
    {
        _typeId = typeId ?? ElementId.InvalidElementId;
        return _typeId;
    }

    public virtual GeometryElement get_Geometry(Options options) => Geometry;

    public virtual BoundingBoxXYZ get_BoundingBox(View view) => Geometry?.GetBoundingBox();

    public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.GeometryObject;

    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
    {
        var ids = new List<ElementId>();
        if (returnPaintMaterials || Geometry == null) return ids;
        foreach (var solid in Geometry.OfType<Solid>())
            foreach (Face face in solid.Faces)
                if (face.MaterialElementId != ElementId.InvalidElementId && !ids.Contains(face.MaterialElementId))
                    ids.Add(face.MaterialElementId);
        return ids;
    }

    /// <summary>The elements of the document that name this one as their host.</summary>
    public IList<ElementId> GetDependentElements(ElementFilter filter) =>
        Document == null
            ? new List<ElementId>()
            : Document.AllElements().Where(e => e.HostId == Id && (filter == null || filter.PassesElement(e))).Select(e => e.Id).ToList();

    /// <summary>The element this one depends on, if any.</summary>
    internal ElementId HostId { get; set; } = ElementId.InvalidElementId;

    public Entity GetEntity(Schema schema) =>
        schema != null && _entities.TryGetValue(schema.GUID, out var entity) ? entity : new Entity();

    public void SetEntity(Entity entity)
    {
        if (entity?.Schema == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
        _entities[entity.Schema.GUID] = entity;
    }

    public bool DeleteEntity(Schema schema) => schema != null && _entities.Remove(schema.GUID);

    public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();

    /// <summary>A copy of this element registered in <paramref name="document"/>, with its own parameters and entities.</summary>
    internal Element CopyInto(Document document)
    {
        var copy = (Element)MemberwiseClone();
        copy.UniqueId = Guid.NewGuid().ToString();
        copy.Parameters = new ParameterSet();
        foreach (var p in Parameters) p.CopyTo(copy);
        copy._entities = new Dictionary<Guid, Entity>(_entities);
        document.Register(copy);
        return copy;
    }

    /// <summary>Moves the held geometry by <paramref name="transform"/>.</summary>
    internal void TransformGeometry(Transform transform)
    {
        if (Geometry != null) Geometry = Geometry.GetTransformed(transform);
    }
}
