using System.Text.Json.Nodes;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Placement;

namespace PetCompanion.Core.Ai;

/// <summary>
/// One operation a task asks of a tool: <see cref="Verb"/> on <see cref="Domain"/> ("window",
/// "settings", "inputs", "model") of <see cref="Tool"/>. A settings operation may name one
/// <see cref="Field"/> with a <see cref="Value"/>, or ask the pet to choose it; <see cref="After"/>
/// is the index of a step that must complete first (-1 for none); <see cref="Side"/> is the wall
/// face an inputs operation picks ("interior", "exterior" or "none").
/// </summary>
public sealed record TaskOperation(
    string Verb, string Domain, string Tool, string Subject, string Instruction,
    string Side, int After, string Field, JsonNode? Value, bool ChooseValue);

/// <summary>One operation of a task with what has happened to it so far.</summary>
public sealed class OperationStep
{
    public OperationStep(TaskOperation operation) => Operation = operation;

    public TaskOperation Operation { get; }

    /// <summary>"pending" until it runs; then the status of its receipt.</summary>
    public string Status { get; set; } = "pending";

    /// <summary>The host's result for this step; null until it ran.</summary>
    public CapabilityResult? Receipt { get; set; }

    /// <summary>Results of what had to happen first, such as opening the tool's window.</summary>
    public List<CapabilityResult> Preparations { get; } = new();

    /// <summary>The user has already been asked to pick in the tool for this step.</summary>
    public bool AskedToPick { get; set; }

    /// <summary>Where an interactive step was started on screen; null when it was not placed.</summary>
    public ScreenPoint? Point { get; set; }
}

/// <summary>
/// An ordered set of operations asked for in one request, run step by step. A step that needs
/// approval holds the task at <see cref="Awaiting"/> with its <see cref="Approval"/> token.
/// </summary>
public sealed class OperationTask
{
    public OperationTask(string request, IEnumerable<TaskOperation> operations)
    {
        Request = request;
        Steps = operations.Select(o => new OperationStep(o)).ToList();
    }

    public string Id { get; } = "task_" + Guid.NewGuid().ToString("N");

    public DateTimeOffset Created { get; } = DateTimeOffset.UtcNow;

    /// <summary>The user's words the task was made from.</summary>
    public string Request { get; }

    public IReadOnlyList<OperationStep> Steps { get; }

    /// <summary>The approval token the task waits on; null when it waits on none.</summary>
    public string? Approval { get; set; }

    /// <summary>Index of the step waiting for approval; -1 for none.</summary>
    public int Awaiting { get; set; } = -1;

    /// <summary>The project the task acts on, from the first step that read one; empty until then.</summary>
    public string Document { get; set; } = "";

    /// <summary>The request is still being read, so the task must not run yet.</summary>
    public bool InterpretationPending { get; set; }
}
