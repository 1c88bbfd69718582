using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;
using Tortabex.Pet.Execution;
using Tortabex.Pet.ToolSettings;

namespace Tortabex.Pet;

/// <summary>
/// Real-data answers for the Companion's premium intents, read from the model
/// the arbitration loop handed it (Standard rule 1, Model manager §2): the main
/// pane's context when one arrived, otherwise the currently selected element —
/// never a demo number.
/// </summary>
internal sealed partial class PetHostInspection : ICompanionHostInspection,
    ICompanionProjectAnalysis, ICompanionProjectInventory,
    ICompanionToolLifecycle, ICompanionToolSettings, ICompanionSettingsHistory,
    ICompanionActivity, ICompanionExecution, ICompanionSelection,
    ICompanionExecutionAvailability, ICompanionExecutionProgress,
    ICompanionScheduleStudio, ICompanionSettingsCatalogue,
    ICompanionToolInputs, ICompanionToolFaceInputs, ICompanionToolAnimation,
    ICompanionProjectQuery, ICompanionProjectEdit, ICompanionViewImage
{
    /// <summary>
    /// Runs a read on the Revit API thread. The call is dispatched ONLY on the
    /// genuine modeless ExternalEvent route (<see cref="ToolManager.RunInRevitContext(Action{UIApplication})"/>),
    /// NEVER via the "latest UIApplication" fallback. If the modeless route is
    /// unavailable the read is unavailable; every read is bounded at twelve
    /// seconds (Standard rule 9: no Revit work on the Pixy pane thread, Main A).
    /// </summary>
    private static async Task<T> ReadAsync<T>(Func<UIApplication, T> read, CancellationToken cancel, bool preserveErrors = false)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        var token = deadline.Token;
        // Continuations run asynchronously so completing the source on the Revit thread does not
        // run the awaiting caller's code on that thread.
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        token.ThrowIfCancellationRequested();
        // Dispatch is refused rather than falling back to another UIApplication route when the
        // modeless route is not ready.
        if (!ToolManager.ModelessDispatchReady)
            throw new InvalidOperationException("");
        if (!ToolManager.RunInRevitContext(app =>
            {
                // The callback may run after the twelve-second deadline or caller cancellation;
                // the read is skipped so no Revit work happens for a caller that has stopped
                // waiting.
                if (token.IsCancellationRequested)
                {
                    result.TrySetCanceled(token);
                    return;
                }
                try
                {
                    result.TrySetResult(read(app));
                }
                catch (Exception ex)
                {
                    // Without preserveErrors a failed read resolves to default, so callers see
                    // null or zero instead of an exception.
                    if (preserveErrors)
                        result.TrySetException(ex);
                    else
                        result.TrySetResult(default!);
                }
            }))
            throw new InvalidOperationException("");
        // The wait is bounded by the linked token, so a callback still queued after twelve seconds
        // leaves the caller with a cancellation.
        return await result.Task.WaitAsync(token);
    }

    /// <summary>
    /// For document actions that mutate the model. The normal reader bounds every
    /// read at twelve seconds, which is too small for family placement/delete on a
    /// heavily worksharing model. This keeps the same modeless ExternalEvent route
    /// and cancellation while allowing the native creation step enough wall-clock
    /// time to finish.
    /// </summary>
    private static async Task<T> ReadAsync<T>(Func<UIApplication, T> work, CancellationToken cancel, int seconds)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        cancel.ThrowIfCancellationRequested();
        if (!ToolManager.ModelessDispatchReady)
            throw new InvalidOperationException("");
        var started = false;
        if (!ToolManager.RunInRevitContext(app =>
            {
                // Set on the Revit thread and read after the wait; it separates a call that never
                // ran from one that ran too long.
                started = true;
                if (cancel.IsCancellationRequested)
                {
                    result.TrySetCanceled(cancel);
                    return;
                }
                try
                {
                    result.TrySetResult(work(app));
                }
                catch (Exception ex)
                {
                    result.TrySetException(ex);
                }
            }))
            throw new InvalidOperationException("");
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try
        {
            // The deadline starts only after dispatch succeeds and is not linked to the caller's
            // token; caller cancellation still reaches the queued callback, which then cancels
            // instead of running the work.
            return await result.Task.WaitAsync(deadline.Token);
        }
        catch (OperationCanceledException) when (!started && deadline.IsCancellationRequested)
        {
            PetLog("" + seconds + "");
            throw new InvalidOperationException("");
        }
    }

    /// <summary>A runner's card editor seeds the action widgets from the
    /// selection (Control panel "Pre-population"). Opening the settings runs on
    /// the Revit API thread and is bounded at two minutes.</summary>
    private async Task<CapabilityResult> OpenToolSettingsAsync(string plan, CancellationToken cancel)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        // The Revit-thread step only starts the opening and returns its task; the second wait
        // below holds the same two-minute deadline over the rest of it.
        var opening = await ReadAsync<Task<CapabilityResult>>(app => OpenToolSettings(app, plan, deadline.Token), deadline.Token);
        return await opening.WaitAsync(deadline.Token);
    }

    /// <summary>
    /// Selects the wall faces the requested runner needs, when the dispatch
    /// hand-off route left it none — a runner opened from plain words ran
    /// <c>wall_relativity</c> with no faces chosen and refused. The chosen-face
    /// commit remains the native picker, so the write stays the kernel's
    /// confirmed sibling. Declines when the opened tool takes no faces, or when
    /// its runner reports nothing blocking it: a selection it cannot bind is
    /// never invented (Standard rule 1).
    /// </summary>
    public async Task<CapabilityResult?> PickSelectedWallsIfMissingAsync(string toolId, CancellationToken cancel)
    {
        if (!FaceInputTools.Contains(toolId))
            return null;
        // An empty or null blocker means the runner has nothing stopping it, so no faces are
        // picked.
        var blocker = await PixyToolSettings.OnOpenTool<string>(toolId, (binder, window) => binder.Runner?.Blocker?.Invoke() ?? "");
        if (string.IsNullOrWhiteSpace(blocker))
            return null;
        try
        {
            return await SelectWallFacesAsync(toolId, "", cancel);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller; any other failure becomes a failed result
            // carrying its message.
            throw;
        }
        catch (Exception ex)
        {
            return CapabilityResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Substitutes the open runner's chosen walls into an analysis plan that
    /// named no element (Standard rule 1): the faces are picked first when the
    /// runner still lacks them, then the plan is built from the given values.
    /// </summary>
    private async Task<ExecutionPlan> ApplyOpenToolValuesAsync(string toolId, IReadOnlyDictionary<string, string> values, CancellationToken cancel)
    {
        // The pick result is ignored; planning proceeds whether faces were chosen, declined or
        // failed.
        await PickSelectedWallsIfMissingAsync(toolId, cancel);
        return await PixyExecution.PlanAsync(toolId, values, cancel);
    }

    private async Task<CapabilityResult> AnimateCurrentOpenToolRunAsync(string toolId, CancellationToken cancel)
    {
        // At most 100 picked elements are passed to the animation.
        Element[] picked = await PixyToolSettings.OnOpenTool<Element[]>(toolId, (binder, window) => binder.InputElements?.Invoke()?.Take(100).ToArray());
        Func<UIApplication, IEnumerable<Element>> contextReader = await PixyToolSettings.OnOpenTool<Func<UIApplication, IEnumerable<Element>>>(toolId, (binder, window) => binder.ContextInputElements);
        // Either the picked elements or a context reader is enough; with neither there is nothing
        // to animate.
        if (picked == null && contextReader == null)
            return CapabilityResult.Fail("");
        return await ReadAsync<CapabilityResult>(app => AnimateOpenToolRun(app, toolId, picked, contextReader), cancel, preserveErrors: true);
    }

    /// <summary>The most recent activity entries, after a short best-effort
    /// note of the open tools.</summary>
    async Task<IReadOnlyList<ActivityEntry>> ICompanionActivity.RecentAsync(int max, CancellationToken cancel)
    {
        try
        {
            // Noting open tools is bounded at three seconds; a timeout or other failure is
            // swallowed so the activity list is still returned.
            await PixyToolSettings.NoteOpenToolsAsync().WaitAsync(TimeSpan.FromSeconds(3), cancel).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
        }
        return PixyActivity.Recent(max)
            .Select(e => new ActivityEntry(new DateTimeOffset(e.At), e.Kind, e.Text))
            .ToList();
    }

    /// <summary>The tool's own input read over what its window picked, or the context it reads.</summary>
    private static CapabilityResult AnimateOpenToolRun(UIApplication app, string toolId, Element[] picked, Func<UIApplication, IEnumerable<Element>> contextReader)
        => new ToolInputRead { toolId = toolId, picked = picked, contextReader = contextReader }.Read(app);

    /// <summary>The tool's id when its window is loaded and its runner is not busy, else null.</summary>
    private static string SettledFormTool(string id, ToolBinder binder, System.Windows.Window window)
        => window.IsLoaded && binder.Runner?.Busy?.Invoke() != true ? id : null;

    /// <summary>Opens the tool the plan names, the way the pet opens any tool, and says how it went.</summary>
    private static async Task<CapabilityResult> OpenToolSettings(UIApplication app, string plan, CancellationToken cancel)
    {
        var reply = await PixyPetHost.OpenToolAsync(plan, cancel);
        return new CapabilityResult(reply.ActionStatus ?? (reply.OperationFailed ? "failed" : "completed"), reply.Text, reply.ActionVerified);
    }

    /// <summary>The open tools whose form is settled, in the order the open
    /// tools are listed.</summary>
    private async Task<IReadOnlyList<string>> SettledFormToolsAsync(CancellationToken cancel)
    {
        var settled = new List<string>();
        foreach (var id in PixyToolSettings.OpenToolIds())
        {
            cancel.ThrowIfCancellationRequested();
            // Only a non-null result from SettledFormTool counts as settled.
            if (await PixyToolSettings.OnOpenTool<string>(id, (binder, window) => SettledFormTool(id, binder, window)) != null)
                settled.Add(id);
        }
        return settled;
    }
}
