using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PetCompanion.Core.Ai
{
    /// <summary>A model that may be on another machine.</summary>
    public interface IPetCloudLink
    {
        bool SignedIn { get; }
        /// <summary>
        /// Sends one request to the remote model. Check SignedIn or ProbeAsync first, because the
        /// answer can differ by the time the call goes out.
        /// </summary>
        Task<PetCloudResult> SendAsync(JsonObject request, CancellationToken cancel);
        /// <summary>
        /// Reports why cloud is or is not reachable right now, which lets the pet tell a signed-out
        /// user apart from a machine that is offline.
        /// </summary>
        Task<PetCloudAvailability> ProbeAsync(CancellationToken cancel);
    }

    /// <summary>Why cloud is or is not there.</summary>
    public enum PetCloudAvailability { Available, SignedOut, Unavailable, Offline, NeedsLicense, NotOnPlan, Unreachable }

    /// <summary>Where questions go.</summary>
    public enum PetBrainMode { LocalWithCloudOffer, LocalOnly, Cloud, Auto = LocalWithCloudOffer, CloudOnly = Cloud, Local = LocalWithCloudOffer }

    /// <summary>Which local model to use.</summary>
    public enum SmartModelChoice { Auto, Small, Large, Tiny, Automatic, Balanced, LargeQuality, MediumBalanced, SmallFast, Standard }

    /// <summary>Where the local smart mode stands.</summary>
    public enum SmartPetState { Off, NeedsDownload, Downloading, Ready, Running, Unsupported }

    /// <summary>How difficult a task looks.</summary>
    public enum TaskComplexity { Simple, Moderate, Complex, Lightweight, Standard }

    /// <summary>Which model route a tool task takes.</summary>
    public enum ToolAiRoute { None, Local, Cloud, Remote, ReviewableRenderer }

    /// <summary>A route that answers both the tool-calling chat and the JSON completions.</summary>
    public interface IPetChatModel : IChatModel, IJsonChatModel
    {
    }

    /// <summary>One Ai route.</summary>
    public interface IChatModel
    {
        /// <summary>
        /// Completes one turn from the whole message list and the tools the model may call. The
        /// route keeps no memory, so callers resend the history each time.
        /// </summary>
        Task<AiTurn> CompleteAsync(IReadOnlyList<AiMessage> messages, IReadOnlyList<AiTool> tools, CancellationToken cancel);
    }
}
