// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A shared parameter file's groups of definitions, held per file path for the session.</summary>
public class DefinitionFile : APIObject
{
    internal DefinitionFile(string filename) { Filename = filename; }

    public string Filename { get; }
    public DefinitionGroups Groups { get; } = new DefinitionGroups();
}

/// <summary>The groups of a shared parameter file.</summary>
public class DefinitionGroups : APIObject, IEnumerable<DefinitionGroup>
{
    private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();

    public int Size => _groups.Count;
    public DefinitionGroup this[string name] => _groups.FirstOrDefault(g => g.Name == name);

    public DefinitionGroup Create(string name)
    {
        if (this[name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A group with this name already exists.");
        var group = new DefinitionGroup(name);
        _groups.Add(group);
        return group;
    }

    public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A named group of shared parameter definitions.</summary>
public class DefinitionGroup : APIObject
{
    internal DefinitionGroup(string name) { Name = name; }

    public string Name { get; }
    public Definitions Definitions { get; } = new Definitions();
}

/// <summary>The definitions of a group.</summary>
public class Definitions : APIObject, IEnumerable<Definition>
{
    private readonly List<ExternalDefinition> _items = new List<ExternalDefinition>();

    public int Size => _items.Count;
    public Definition this[string name] => _items.FirstOrDefault(d => d.Name == name);

    public Definition Create(ExternalDefinitionCreationOptions options)
    {
        if (this[options.Name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A definition with this name already exists.");
        var definition = new ExternalDefinition(options);
        _items.Add(definition);
        return definition;
    }

    public IEnumerator<Definition> GetEnumerator() => _items.Cast<Definition>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A shared parameter definition from a shared parameter file.</summary>
public class ExternalDefinition : Definition
{
    internal ExternalDefinition(ExternalDefinitionCreationOptions options) : base(options.Name, options.Type)
    {
        GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
        Description = options.Description;
        Visible = options.Visible;
        UserModifiable = options.UserModifiable;
        HideWhenNoValue = options.HideWhenNoValue;
    }

    public Guid GUID { get; }
    public string Description { get; }
    public bool Visible { get; }
    public bool UserModifiable { get; }
    public bool HideWhenNoValue { get; }
}

/// <summary>What a new shared parameter definition is to be.</summary>
public class ExternalDefinitionCreationOptions : APIObject
{
    public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
    {
        Name = name;
        Type = dataType;
    }

    public string Name { get; }
    public ForgeTypeId Type { get; }
    public Guid GUID { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool Visible { get; set; } = true;
    public bool UserModifiable { get; set; } = true;
    public bool HideWhenNoValue { get; set; }
}
