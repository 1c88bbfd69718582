// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>A warning or error the document holds: its text, severity and elements.</summary>
public class FailureMessage : APIObject
{
    private readonly ICollection<ElementId> _failing;

    public FailureMessage(string description, FailureSeverity severity, ICollection<ElementId> failingElements)
    {
        Description = description;
        Severity = severity;
        _failing = failingElements ?? new List<ElementId>();
    }

    private string Description { get; }
    private FailureSeverity Severity { get; }

    public string GetDescriptionText() => Description;
    public FailureSeverity GetSeverity() => Severity;
    public ICollection<ElementId> GetFailingElements() => new List<ElementId>(_failing);
}
