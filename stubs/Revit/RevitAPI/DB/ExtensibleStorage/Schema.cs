// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage;

/// <summary>A finished schema: its name, vendor and fields; schemas are looked up by Guid for the session.</summary>
public class Schema
{
    private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
    private readonly List<Field> _fields;

    internal Schema(Guid guid, string name, string vendorId, string documentation, AccessLevel read, AccessLevel write, IEnumerable<(string Name, Type Type)> fields)
    {
        GUID = guid;
        SchemaName = name;
        VendorId = vendorId;
        Documentation = documentation;
        ReadAccessLevel = read;
        WriteAccessLevel = write;
        _fields = fields.Select(f => new Field(this, f.Name, f.Type)).ToList();
        lock (Registered) Registered[guid] = this;
    }

    public Guid GUID { get; }
    public string SchemaName { get; }
    public string VendorId { get; }
    public string Documentation { get; }
    public AccessLevel ReadAccessLevel { get; }
    public AccessLevel WriteAccessLevel { get; }

    public static Schema Lookup(Guid guid)
    {
        lock (Registered) return Registered.TryGetValue(guid, out var schema) ? schema : null;
    }

    public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);
}
