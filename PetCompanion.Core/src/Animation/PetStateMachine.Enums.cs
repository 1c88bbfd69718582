namespace PetCompanion.Core.Animation
{
    /// <summary>How a state's animation plays.</summary>
    public enum PlaybackMode { Loop, Hold, OneShot }

    /// <summary>Who asked for a transition.</summary>
    public enum RequestSource { User, System, Life, Playback, UserInteraction }

    /// <summary>Why a transition happened.</summary>
    public enum TransitionReason { Requested, Completed, Reset }
}
