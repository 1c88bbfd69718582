/*
 * Plans, runs and reverts catalogue tools. A plan is built from a tool id and its values, a run
 * starts from a plan id, and a revert takes a run id. A separate interface lists which tools may
 * run at the moment.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PetCompanion.Core.Catalog;

namespace PetCompanion.Core.Chat
{
    public interface ICompanionExecution
    {
        Task<ExecutionPlan> PlanAsync(
            string toolId,
            IReadOnlyDictionary<string, string> values,
            CancellationToken cancel);

        Task<ExecutionReport> RunAsync(string planId, CancellationToken cancel);
        Task<RevertReport> RevertAsync(string runId, CancellationToken cancel);
    }

    /// <summary>The tools that may currently be run.</summary>
    public interface ICompanionExecutionAvailability
    {
        Task<IReadOnlyList<string>> RunnableToolsAsync(CancellationToken cancel);
    }

    public interface ICompanionExecutionProgress
    {
        /// <summary>
        /// Takes the same plan id as RunAsync, but reports progress as strings through the given
        /// IProgress while it runs.
        /// </summary>
        Task<ExecutionReport> RunWithProgressAsync(
            string planId,
            IProgress<string> progress,
            CancellationToken cancel);
    }
}
