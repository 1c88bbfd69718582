// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
namespace Autodesk.Revit.DB;

/// <summary>How a transaction's failures are to be handled: held for the commit.</summary>
public class FailureHandlingOptions
{
    public IFailuresPreprocessor FailuresPreprocessor { get; private set; }
    public bool ClearAfterRollback { get; private set; }
    public bool ForcedModalHandling { get; private set; } = true;

    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { FailuresPreprocessor = preprocessor; return this; }
    public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
    public FailureHandlingOptions SetForcedModalHandling(bool forced) { ForcedModalHandling = forced; return this; }
    public IFailuresPreprocessor GetFailuresPreprocessor() => FailuresPreprocessor;
}
