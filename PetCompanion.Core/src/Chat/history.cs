namespace PetCompanion.Core.Chat
{
    /// <summary>What the host actually did.</summary>
    public enum CompanionActionOutcome
    {
        Completed,
        /// <summary>
        /// The host only asked to navigate. The action itself may not be finished yet.
        /// </summary>
        NavigationRequested,
        Failed,
        Unconfirmed,
        Verified
    }

    /// <summary>What became of a sent feature request.</summary>
    public enum FeatureDeliveryState
    {
        Sent,
        Rejected,
        Failed,
        SignInRequired
    }
}
