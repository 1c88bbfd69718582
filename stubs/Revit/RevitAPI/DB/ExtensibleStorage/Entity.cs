// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage;

/// <summary>Values stored under a schema's fields; an entity without a schema is not valid.</summary>
public class Entity
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    public Entity() { }

    public Entity(Schema schema) { Schema = schema; }

    public Entity(Guid schemaGuid) { Schema = Schema.Lookup(schemaGuid); }

    public Schema Schema { get; }
    public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;

    public bool IsValid() => Schema != null;

    public T Get<T>(string fieldName) => Get<T>(FieldOf(fieldName));

    public T Get<T>(Field field)
    {
        if (field == null || !ReferenceEquals(field.Schema, Schema))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to the entity's schema.");
        if (!typeof(T).IsAssignableFrom(field.ValueType))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The field holds another type.");
        return _values.TryGetValue(field.FieldName, out var value) ? (T)value : default;
    }

    public void Set<T>(string fieldName, T value) => Set(FieldOf(fieldName), value);

    public void Set<T>(Field field, T value)
    {
        if (field == null || !ReferenceEquals(field.Schema, Schema))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to the entity's schema.");
        if (field.ValueType != typeof(T))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The field holds another type.");
        _values[field.FieldName] = value;
    }

    private Field FieldOf(string fieldName) =>
        Schema?.GetField(fieldName) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The schema has no field named " + fieldName + ".");
}
