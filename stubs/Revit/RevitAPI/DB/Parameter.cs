// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB;

/// <summary>A value of an element under a definition; holds what is set, in internal units.</summary>
public class Parameter : APIObject
{
    private object _value;

    public Parameter(Element element, Definition definition, StorageType storageType, bool isReadOnly = false, Guid? sharedGuid = null)
    {
        Element = element;
        Definition = definition;
        StorageType = storageType;
        IsReadOnly = isReadOnly;
        if (sharedGuid.HasValue)
        {
            IsShared = true;
            GUID = sharedGuid.Value;
        }
        element?.OwnParameters.Insert(this);
    }

    public Element Element { get; }
    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsShared { get; }
    public Guid GUID { get; }
    public bool HasValue => _value != null;
    public ElementId Id => Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID
        ? new ElementId(d.BuiltInParameter)
        : Definition is InternalDefinition i ? i.Id : ElementId.InvalidElementId;

    /// <summary>Sets the value the host computes, read-only or not.</summary>
    internal Parameter Hold(object value)
    {
        _value = value;
        return this;
    }

    internal Parameter CopyTo(Element element) =>
        new Parameter(element, Definition, StorageType, IsReadOnly, IsShared ? GUID : (Guid?)null) { _value = _value };

    public double AsDouble() => _value is double d ? d : 0.0;
    public int AsInteger() => _value is int i ? i : 0;
    public string AsString() => StorageType == StorageType.String ? _value as string : null;
    public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

    public string AsValueString() => _value switch
    {
        null => null,
        double d => d.ToString("0.###", CultureInfo.InvariantCulture),
        int i => i.ToString(CultureInfo.InvariantCulture),
        ElementId id => Element?.Document?.GetElement(id)?.Name ?? id.ToString(),
        _ => _value.ToString(),
    };

    public ForgeTypeId GetUnitTypeId() => UnitUtils.DefaultUnitFor(Definition?.GetDataType());

    public bool Set(double value) => Store(StorageType.Double, value);
    public bool Set(int value) => Store(StorageType.Integer, value);
    public bool Set(string value) => Store(StorageType.String, value);
    public bool Set(ElementId value) => Store(StorageType.ElementId, value);

    public bool SetValueString(string text)
    {
        if (IsReadOnly) return false;
        switch (StorageType)
        {
            case StorageType.Double when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d): return Set(d);
            case StorageType.Integer when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i): return Set(i);
            case StorageType.String: return Set(text);
            default: return false;
        }
    }

    public bool ClearValue()
    {
        if (IsReadOnly) return false;
        _value = null;
        return true;
    }

    private bool Store(StorageType type, object value)
    {
        if (IsReadOnly)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
        if (type != StorageType)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The value does not match the parameter's storage type.");
        _value = value;
        return true;
    }
}
