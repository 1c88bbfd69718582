// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>One failure message: its text, severity and the elements it names.</summary>
public class FailureMessageAccessor
{
    private readonly string _description;
    private readonly FailureSeverity _severity;
    private readonly ICollection<ElementId> _failing;

    public FailureMessageAccessor(string description, FailureSeverity severity, ICollection<ElementId> failingElementIds = null)
    {
        _description = description;
        _severity = severity;
        _failing = failingElementIds ?? new List<ElementId>();
    }

    public string GetDescriptionText() => _description;
    public FailureSeverity GetSeverity() => _severity;
    public ICollection<ElementId> GetFailingElementIds() => new List<ElementId>(_failing);
}
