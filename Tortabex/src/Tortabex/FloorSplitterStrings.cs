using System.Linq;

namespace Tortabex
{
    // The Floor Splitter's localizer table: its text is not in the repo, so each entry is its own name.
    internal static class RevitString
    {
        internal static string FloorSplitDocumentChanged => nameof(FloorSplitDocumentChanged);
        internal static string FloorSplitErrorPrefix => nameof(FloorSplitErrorPrefix);
        internal static string FloorSplitFailed => nameof(FloorSplitFailed);
        internal static string FloorSplitFailurePrefix => nameof(FloorSplitFailurePrefix);
        internal static string FloorSplitInvalidClosedLine => nameof(FloorSplitInvalidClosedLine);
        internal static string FloorSplitInvalidSplitLine => nameof(FloorSplitInvalidSplitLine);
        internal static string FloorSplitMissed => nameof(FloorSplitMissed);
        internal static string FloorSplitNoCandidate => nameof(FloorSplitNoCandidate);
        internal static string FloorSplitNoCurve => nameof(FloorSplitNoCurve);
        internal static string FloorSplitNoCurveDetail => nameof(FloorSplitNoCurveDetail);
        internal static string FloorSplitNoEffectiveSplit => nameof(FloorSplitNoEffectiveSplit);
        internal static string FloorSplitNoFloor => nameof(FloorSplitNoFloor);
        internal static string FloorSplitNoFloorDetail => nameof(FloorSplitNoFloorDetail);
        internal static string FloorSplitNonHorizontalSplit => nameof(FloorSplitNonHorizontalSplit);
        internal static string FloorSplitOperationCanceled => nameof(FloorSplitOperationCanceled);
        internal static string FloorSplitOperationPrompt => nameof(FloorSplitOperationPrompt);
        internal static string FloorSplitRollback => nameof(FloorSplitRollback);
        internal static string FloorSplitSelectionTooLarge => nameof(FloorSplitSelectionTooLarge);
        internal static string FloorSplitToolNoResult => nameof(FloorSplitToolNoResult);
        internal static string FloorSplitTransaction => nameof(FloorSplitTransaction);
        internal static string FloorSplitTransactionRollback => nameof(FloorSplitTransactionRollback);
        internal static string FloorSplitWorkflow => nameof(FloorSplitWorkflow);
        internal static string FloorSplitWorkflowFailed => nameof(FloorSplitWorkflowFailed);
        internal static string FloorSplitterTool => nameof(FloorSplitterTool);
        internal static string ToolName => nameof(ToolName);

        internal static string FormatFloorSplitFloorFailure(params object[] args) => string.Join(" ", new object[] { nameof(FormatFloorSplitFloorFailure) }.Concat(args));
        internal static string FormatFloorSplitSummary(params object[] args) => string.Join(" ", new object[] { nameof(FormatFloorSplitSummary) }.Concat(args));
    }
}
