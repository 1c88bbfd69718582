namespace Tortabex.Pet;

/// <summary>The messages the pet gives while it opens and closes tools (PetToolLauncher).
/// A name ending in Prefix/Suffix, or one joined to a tool name, is a part of a sentence.</summary>
internal static partial class PetStrings
{
    public const string ToolOpened = " is open.";
    public const string ToolStateUnavailable = "The tool's state could not be read.";
    public const string ToolStateOtherDocument = "That tool is working in another document.";
    public const string ToolMissingCatalog = "The tool list is not loaded.";
    public const string ToolNotCatalogued = "That tool is not in the tool list.";
    public const string ToolAlreadyRunning = "Another tool is still running: ";
    public const string ToolAmbiguousWindow = "More than one window of that tool is open; close the extra ones first.";
    public const string ToolExistingNotPresented = "The tool's window is open but could not be brought forward.";
    public const string ToolSettingsNotReady = "The tool is busy; its settings are not ready yet.";
    public const string ToolOpenVerified = "The tool window is open.";
    public const string ToolOpenNotPresentedWarning = "The tool window opened but could not be shown.";
    public const string ToolWindowTimedOut = "The tool window did not appear: ";
    public const string ToolOpenWarningSuffix = " Check Revit for a dialog or the tool window.";
    public const string ToolWindowAlreadyPending = "That tool is already opening.";
    public const string ToolNoDocument = "Open a project first.";
    public const string ToolDocumentBusy = "Revit is busy changing the model; try again when it is done.";
    public const string ToolDisabled = " is not available right now.";
    public const string ToolCommandUnavailable = "Revit cannot start ";
    public const string ToolCurrentContext = " in the current context.";
    public const string ToolOpenDispatched = "Opening the tool.";
    public const string ToolOpenFailed = "Opening ";
    public const string ToolCouldNotStart = " failed: Revit could not start it.";
    public const string ToolDispatchTimeoutPrefix = "Revit did not start ";
    public const string ToolDispatchTimeoutSuffix = " in time.";
    public const string ToolWindowVerificationTimeout = "The tool window did not appear in time.";
    public const string ToolDialogModal = " (\"";
    public const string ToolDialogModalCancel = "\"). Finish or cancel it, then ask again.";
    public const string ToolDialogModalGeneric = ". Finish or cancel it, then ask again.";
    public const string ToolOpenedButNotVerified = "Revit started ";
    public const string ToolNoVisibleRender = ", but no window of it is showing.";
    public const string ToolOpenGaveUp = "Gave up waiting for the tool window.";
    public const string ToolOpenCancelled = "Opening the tool was cancelled.";
    public const string ToolNotDispatched = "The tool was not started.";
    public const string ToolNotDispatchedPrefix = "Did not start ";
    public const string ToolOpenCancelledDueToTimeout = ": the request timed out.";
    public const string ToolNothingOpened = "No tool window is open.";
    public const string ToolMainThreadUnavailable = "The Pixy window thread is not available.";
    public const string ToolCloseMultipleMatches = "More than one window of that tool is open; close the one you mean yourself.";
    public const string ToolCloseCancelled = "Closing the tool was cancelled.";
    public const string ToolCloseNotApplied = "The tool window did not close.";
    public const string ToolClosedDiagnosticPrefix = "Closed tool ";
    public const string ToolClosedDiagnosticSuffix = " from the pet.";
    public const string ToolCloseFailedDiagnosticPrefix = "Closing tool ";
    public const string ToolOpenFailedDiagnosticSuffix = " failed: ";
    public const string ToolCloseFailed = "The tool window could not be closed.";
    public const string ToolPlaceFallback = "the Pixy tab";
}
