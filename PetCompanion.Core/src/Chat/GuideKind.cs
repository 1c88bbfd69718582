namespace PetCompanion.Core.Chat
{
    /// <summary>The kind of guided walkthrough.</summary>
    public enum GuideKind { Tutorial, Workflow }
}
