// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage;

/// <summary>A field of a schema: its name and value type.</summary>
public class Field
{
    internal Field(Schema schema, string name, Type valueType)
    {
        Schema = schema;
        FieldName = name;
        ValueType = valueType;
    }

    public Schema Schema { get; }
    public string FieldName { get; }
    public Type ValueType { get; }
}
