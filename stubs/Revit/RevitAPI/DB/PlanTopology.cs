// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB;

/// <summary>The closed circuits of room-bounding elements on a level, as the document holds them.</summary>
public class PlanTopology : APIObject
{
    private readonly Document _document;
    private readonly Level _level;

    internal PlanTopology(Document document, Level level, Phase phase)
    {
        _document = document;
        _level = level;
        Phase = phase;
    }

    public Phase Phase { get; }
    public Level Level => _level;

    public PlanCircuitSet Circuits => new PlanCircuitSet(_document.AllElements().OfType<PlanCircuitElement>()
        .Where(c => _level == null || c.LevelId == _level.Id).Select(c => c.Circuit));
}

/// <summary>The circuits of a plan topology.</summary>
public class PlanCircuitSet : APIObject, IEnumerable
{
    private readonly List<PlanCircuit> _items;

    internal PlanCircuitSet(IEnumerable<PlanCircuit> items) { _items = items.ToList(); }

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

/// <summary>Holds a circuit in the document so a plan topology can list it.</summary>
internal sealed class PlanCircuitElement : Element
{
    internal PlanCircuitElement(Document document, PlanCircuit circuit, ElementId levelId) : base(document)
    {
        Circuit = circuit;
        LevelId = levelId;
    }

    internal PlanCircuit Circuit { get; }
}
