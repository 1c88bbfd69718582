// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage;

/// <summary>Collects a schema's name, access and simple fields, then finishes it.</summary>
public class SchemaBuilder
{
    private readonly Guid _guid;
    private readonly List<(string, Type)> _fields = new List<(string, Type)>();
    private string _name = string.Empty, _vendor = string.Empty, _documentation = string.Empty;
    private AccessLevel _read = AccessLevel.Public, _write = AccessLevel.Public;

    public SchemaBuilder(Guid guid) { _guid = guid; }

    public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
    public SchemaBuilder SetVendorId(string vendorId) { _vendor = vendorId; return this; }
    public SchemaBuilder SetDocumentation(string documentation) { _documentation = documentation; return this; }
    public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _read = level; return this; }
    public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _write = level; return this; }

    public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
    {
        if (_fields.Exists(f => f.Item1 == fieldName))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A field with this name already exists.");
        _fields.Add((fieldName, fieldType));
        return new FieldBuilder(fieldName);
    }

    public Schema Finish() => new Schema(_guid, _name, _vendor, _documentation, _read, _write, _fields);
}

/// <summary>Further settings of one field being built.</summary>
public class FieldBuilder
{
    internal FieldBuilder(string name) { FieldName = name; }

    public string FieldName { get; }
    public string Documentation { get; private set; }
    public ForgeTypeId SpecTypeId { get; private set; }

    public FieldBuilder SetDocumentation(string documentation) { Documentation = documentation; return this; }
}
