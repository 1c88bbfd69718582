namespace PetCompanion.Core.Chat
{
    /// <summary>A named click on a reply's button.</summary>
    public enum CompanionActionKind
    {
        Account,
        PurchasePage,
        Support,
        History,
        Documentation,
        InspectAccess,
        ShowRibbon,
        InspectSelection,
        Settings,
        OpenTool,
        FeatureSuggestion,
        Tour,
        HoverNarration,
        /// <summary>
        /// Applies settings as one click, separate from running a plan.
        /// </summary>
        ApplyToolSettings,
        RunPlan,
        /// <summary>
        /// Undoes an earlier run.
        /// </summary>
        RevertRun,
        Capability,
        CloseTool,
        /// <summary>
        /// Tries the cloud route again after it failed.
        /// </summary>
        CloudRetry
    }

    /// <summary>What the host actually did.</summary>
    public enum CompanionActionOutcome
    {
        Completed,
        /// <summary>
        /// The host only asked to navigate. The action itself may not be finished yet.
        /// </summary>
        NavigationRequested,
        Failed
    }

    /// <summary>What became of a sent feature request.</summary>
    public enum FeatureDeliveryState
    {
        Sent,
        Rejected,
        Failed
    }
}
