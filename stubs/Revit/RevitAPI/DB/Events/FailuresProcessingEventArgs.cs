// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB.Events;

/// <summary>The failures of a transaction being committed, handed to the add-in.</summary>
public class FailuresProcessingEventArgs : RevitAPIEventArgs
{
    private FailureProcessingResult _result = FailureProcessingResult.Continue;
    private readonly FailuresAccessor _accessor;

    public FailuresProcessingEventArgs(FailuresAccessor accessor) { _accessor = accessor; }

    public FailuresAccessor GetFailuresAccessor() => _accessor;
    public void SetProcessingResult(FailureProcessingResult result) => _result = result;
    public FailureProcessingResult GetProcessingResult() => _result;
}
