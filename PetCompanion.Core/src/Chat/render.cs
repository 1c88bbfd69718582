namespace PetCompanion.Core.Chat
{
    /// <summary>What the reply is, so rendering and follow-up rules stay separate from generation.</summary>
    public enum ChatReplyKind
    {
        Answer,
        ToolList,
        Steps,

        /// <summary>One step of a walkthrough.</summary>
        GuideStep,
        Clarify,
        Troubleshoot,
        GuidedSteps,
        VisualGuide
    }

    /// <summary>A small, allow-listed action the reply carries.</summary>
    public enum ChatActionKind
    {
        /// <summary>
        /// None means the reply carries no action, and only the listed actions are allowed.
        /// </summary>
        None,
        ShowTool,
        TourTools,
        GuideRevit
    }
}
