// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A family document's types and family parameters, held as added.</summary>
public class FamilyManager : APIObject
{
    private readonly List<FamilyType> _types = new List<FamilyType>();
    private readonly List<FamilyParameter> _parameters = new List<FamilyParameter>();
    private readonly Dictionary<Parameter, FamilyParameter> _associations = new Dictionary<Parameter, FamilyParameter>();

    public FamilyType CurrentType { get; private set; }

    internal IReadOnlyList<FamilyType> Types => _types;

    internal IList<FamilyParameter> GetInstanceParameters() => _parameters.FindAll(p => p.IsInstance);

    public FamilyType NewType(string typeName)
    {
        if (_types.Exists(t => t.Name == typeName))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A type with this name already exists.");
        var type = new FamilyType(typeName);
        _types.Add(type);
        CurrentType = type;
        return type;
    }

    public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
    {
        var parameter = new FamilyParameter(parameterName, groupTypeId, specTypeId, isInstance);
        _parameters.Add(parameter);
        return parameter;
    }

    public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
    {
        if (elementParameter == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(elementParameter));
        if (familyParameter == null) _associations.Remove(elementParameter);
        else _associations[elementParameter] = familyParameter;
    }
}

/// <summary>A type of a family document.</summary>
public class FamilyType : APIObject
{
    internal FamilyType(string name) { Name = name; }

    public string Name { get; }
}
