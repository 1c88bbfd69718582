/*
 * Declares the host contracts a chat session uses. Through them it reads recent activity, the
 * selection, access, quantities and parameters, and it changes the selection. It also reads,
 * proposes, applies and restores tool settings.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PetCompanion.Core.Navigation;

namespace PetCompanion.Core.Chat
{
    /// <summary>Recent local activity.</summary>
    public interface ICompanionActivity
    {
        /// <summary>
        /// max caps how many recent entries are asked for.
        /// </summary>
        Task<IReadOnlyList<ActivityEntry>> RecentAsync(int max, CancellationToken cancel);
    }

    /// <summary>Reads the current selection and access.</summary>
    public interface ICompanionHostInspection
    {
        /// <summary>
        /// The flag chooses whether parameters are read along with the selection.
        /// </summary>
        Task<SelectionInspection> ReadSelectionAsync(bool parameters, CancellationToken cancel);
        Task<AccessInspection> ReadAccessAsync(CancellationToken cancel);
    }

    /// <summary>
    /// Project-read questions asked about the element the user currently has selected.
    /// </summary>
    public interface ICompanionProjectAnalysis
    {
        Task<SelectionInspection> ReadSelectedElementAsync(string elementId, CancellationToken cancel);
        Task<QuantityInspection> ReadQuantitiesAsync(CancellationToken cancel);

        /// <summary>One parameter across everything selected.</summary>
        Task<ParameterAcrossSelection> ReadParameterAsync(string name, CancellationToken cancel);
    }

    /// <summary>Makes the given elements the user's selection.</summary>
    public interface ICompanionSelection
    {
        /// <summary>
        /// Takes a document id together with the element ids, so each new selection is tied to a
        /// single document.
        /// </summary>
        Task<SelectionChange> SetSelectionAsync(string documentId, IReadOnlyList<string> elementIds, CancellationToken cancel);
    }

    /// <summary>The tools whose settings may be read and changed.</summary>
    public interface ICompanionSettingsCatalogue
    {
        IReadOnlyList<string> SettingsTools { get; }
    }

    /// <summary>Restores earlier tool settings.</summary>
    public interface ICompanionSettingsHistory
    {
        /// <summary>
        /// Returns the same ToolSettingsApplyResult type as ApplyAsync.
        /// </summary>
        Task<ToolSettingsApplyResult> RestoreSettingsAsync(string toolId, CancellationToken cancel);
        void ClearSettingsHistory();
    }

    public interface ICompanionToolInputs
    {
        Task<CapabilityResult> ReadToolInputsAsync(string toolId, CancellationToken cancel);
    }

    public interface ICompanionToolLifecycle
    {
        /// <summary>
        /// Synchronous, unlike the other reads here, and returns a list of lifecycle snapshots.
        /// </summary>
        IReadOnlyList<ToolLifecycleSnapshot> ReadToolLifecycles();
    }

    public interface ICompanionToolSettings
    {
        Task<IReadOnlyList<string>> OpenToolsAsync(CancellationToken cancel);
        Task<ToolSettingsView> ReadAsync(string toolId, CancellationToken cancel);
        /// <summary>
        /// Settings change in two steps: ProposeAsync turns values into a proposal, and ApplyAsync
        /// then takes only that proposal's id.
        /// </summary>
        Task<ToolSettingsProposal> ProposeAsync(string toolId, IReadOnlyDictionary<string, string> values, CancellationToken cancel);
        Task<ToolSettingsApplyResult> ApplyAsync(string proposalId, CancellationToken cancel);
    }
}
