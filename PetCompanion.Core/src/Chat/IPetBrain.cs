/*
 * Declares the chat layer's contracts: an optional smart brain, a phraser that turns facts into
 * the pet's words, and host capabilities for querying, inventorying and editing the project,
 * working with schedules, capturing the view, picking wall faces and animating tools. Editing is
 * split so that PrepareEditAsync takes the request while RunEditAsync takes only a plan id.
 * Schedules likewise have a PrepareScheduleAsync, and a MakeScheduleAsync that takes a plan
 * string.
 */
using System;
using System.Collections.Generic;
using PetCompanion.Core.Catalog;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PetCompanion.Core.Chat
{
    /// <summary>Optional smart mode; <see cref="IsAvailable"/> says whether it can answer.</summary>
    public interface IPetBrain
    {
        bool IsAvailable { get; }
        Task<ChatReply> AskAsync(string question, CancellationToken cancel);
        void Forget();
        /// <summary>
        /// The event is declared nullable, so code that raises it must allow for no subscribers.
        /// </summary>
        event Action<string>? Working;
    }

    /// <summary>Answers a whole turn, with its context.</summary>
    public interface IContextualPetBrain : IPetBrain
    {
        /// <summary>
        /// Adds an overload to the inherited string AskAsync that takes a whole CompanionTurn along
        /// with its context.
        /// </summary>
        Task<ChatReply> AskAsync(CompanionTurn turn, CancellationToken cancel);
    }

    /// <summary>Turns given facts into the pet's own words.</summary>
    public interface IFactPhraser
    {
        Task<Understanding> UnderstandAsync(string question, CancellationToken cancel);
        /// <summary>
        /// The result may be null, so callers must handle getting no phrasing back for the facts.
        /// </summary>
        Task<string?> PhraseAsync(string question, string facts, CancellationToken cancel);
        void RememberExchange(string question, string summary);
    }

    /// <summary>
    /// Query and health results come back as untyped JSON nodes rather than typed records.
    /// </summary>
    public interface ICompanionProjectQuery
    {
        Task<JsonNode> QueryProjectAsync(JsonObject query, CancellationToken cancel);
        Task<JsonNode> CheckModelHealthAsync(CancellationToken cancel);
    }

    public interface ICompanionProjectInventory
    {
        Task<ProjectInventory> ReadProjectAsync(string scope, CancellationToken cancel);
    }

    public interface ICompanionProjectEdit
    {
        IReadOnlyList<string> EditActions { get; }
        Task<CapabilityResult> NavigateAsync(JsonObject request, CancellationToken cancel);
        Task<CapabilityPreparation> PrepareEditAsync(JsonObject request, CancellationToken cancel);
        Task<CapabilityResult> RunEditAsync(string planId, CancellationToken cancel);
        Task<CapabilityResult> ExportAsync(JsonObject request, CancellationToken cancel);

        /// <summary>Read-only model-check findings.</summary>
        Task<JsonNode> CheckStandardsAsync(JsonObject request, CancellationToken cancel);
    }

    public interface ICompanionScheduleStudio
    {
        Task<CapabilityResult> ReadScheduleStateAsync(CancellationToken cancel);
        Task<CapabilityPreparation> PrepareScheduleAsync(CancellationToken cancel);
        Task<CapabilityResult> MakeScheduleAsync(string plan, CancellationToken cancel);
    }

    public interface ICompanionViewImage
    {
        Task<CapabilityResult> CaptureActiveViewAsync(CancellationToken cancel);
    }

    public interface ICompanionToolFaceInputs
    {
        IReadOnlyList<string> FaceInputTools { get; }
        /// <summary>
        /// Takes a tool id and a side; FaceInputTools lists tool ids of the same kind.
        /// </summary>
        Task<CapabilityResult> SelectWallFacesAsync(string toolId, string side, CancellationToken cancel);
    }

    public interface ICompanionToolAnimation
    {
        IReadOnlyList<string> AnimatableTools { get; }
        Task<CapabilityResult> AnimateAsync(string toolId, CancellationToken cancel);
    }
}
