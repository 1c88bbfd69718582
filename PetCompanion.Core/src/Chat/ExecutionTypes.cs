using System.Collections.Generic;
namespace PetCompanion.Core.Chat;

/// <summary>
/// The contract between "planning" a run and "executing" one.
///
/// Reviewer ruling: Pixy describes and offers, a person sees the plan, then runs — and the
/// same Run button is the only place money or model changes start. Building the plan is
/// therefore pure: it reads the tool catalog and never touches REVIT.HELLO or a license.
/// </summary>
public sealed record ExecutionPlan(
    string PlanId,
    string ToolId,
    string ToolName,
    IReadOnlyList<string> Steps,   // what a reader will see done, in order
    IReadOnlyList<string> Changes, // the concrete things that will change (settings, files)
    IReadOnlyList<string> Problems,// anything already known to stop a clean run
    string? Blocker,               // why this plan can NOT run right now, or null
    bool ChangesModel)             // does this move anything out of view and back in
{
    /// <summary>
    /// An empty plan id means no plan was made, so it cannot run even without a blocker.
    /// </summary>
    public bool Runnable => PlanId.Length > 0 && Blocker is null;
}

/// <summary>What actually happened on a run — never a guess, and never "done" by chance.</summary>
public sealed record ExecutionReport(
    string RunId,
    string ToolName,
    bool Ran,                      // the generator executed at all
    bool Verified,                 // an owned public or Dynamo package path returned an artifact
    bool Cancelled,
    IReadOnlyList<string> Settings,// settings it wrote, exactly the keys used
    int Added, int Modified, int Removed,
    IReadOnlyList<string> Created, // new view names
    IReadOnlyList<string> Problems,// failures, in plain sentences
    string Outcome,                // short past-tense line for the customer
    bool CanRevert)                // does Undo restore this
{
    /// <summary>A run is only complete when it ran, was verified, was not cancelled and
    /// something was added. Any other result with changes is unverified, and must not be
    /// presented as completed work.</summary>
    public bool ConfirmedGeneration => Ran && Verified && !Cancelled && Added > 0;

    /// <summary>
    /// Cancellation wins over everything. A run with no net change count, or that never ran, is
    /// "failed"; for example Added 2 and Removed 2 sum to zero and also report "failed". Changes
    /// without confirmation report "unverified".
    /// </summary>
    public string GenerationStatus => Cancelled
        ? "cancelled"
        : Ran && Added + Modified + Removed != 0
            ? (ConfirmedGeneration ? "completed" : "unverified")
            : "failed";
}
