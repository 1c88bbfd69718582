namespace Tortabex.Pet;

/// <summary>The states a native Revit interaction passes through (ToolLifecycleSnapshot.State).</summary>
internal static class InteractiveToolStates
{
    public const string Starting = "starting";
    public const string AwaitingSelection = "awaiting_selection";
    public const string Running = "running";
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";
    public const string Failed = "failed";
    public const string Uncertain = "uncertain";
    public const string Timeout = "timeout";
    public const string WaitCancellation = "wait_cancellation";
}

/// <summary>The states of a tool window the pet is opening.</summary>
internal static class WindowLaunchStates
{
    public const string Establishing = "establishing";
    public const string Current = "current";
}

internal static class WindowLaunchTimingStages
{
    public const string CallbackComplete = "Callback complete";
}

/// <summary>The tools whose native interaction the lifecycle tracks, by tool id.</summary>
internal static class Tools
{
    public const string ExportAllFloorPlansToJpg = "export-all-floor-plans-to-jpg";
    public const string GenerateSectionsFromNotesForAllCombinedPlanVersions = "generate-sections-from-notes-for-all-combined-plan-versions";
}

/// <summary>What the lifecycle and launch states tell the user.</summary>
internal static class Messages
{
    public const string LaunchEstablishing = "Opening the tool window.";
    public const string InteractiveInFlight = "The tool is starting in Revit.";
    public const string InteractiveAwaitingSelection = "The tool is waiting for a selection in Revit.";
    public const string AwaitingSelection = "Select the elements in Revit, then finish the selection.";
    public const string AwaitingSelectionExport = "Select the floor plans to export in Revit, then finish the selection.";
    public const string ToolRunning = "The tool is running in Revit.";
    public const string InteractiveOutcomeUnavailable = "The tool's outcome could not be read from Revit.";
    public const string InteractiveOutcomeUncertain = "It is not known whether the tool finished.";
    public const string InteractiveDismissalPending = " A Revit dialog is still open.";
}
