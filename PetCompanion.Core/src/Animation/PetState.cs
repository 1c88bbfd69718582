namespace PetCompanion.Core.Animation
{
    /// <summary>States the pet can be in. These are behaviour names, deliberately
    /// decoupled from any particular artwork or rig implementation.</summary>
    public enum PetState
    {
        Idle,
        Greeting,
        Walking,
        PointingLeft,
        PointingRight,
        Thinking,

        /// <summary>Voice control is waiting for you.</summary>
        Listening,
        Success,
        Error,

        /// <summary>A longer, calmer demonstration gesture.</summary>
        Explaining,

        /// <summary>A lower, slower rest pose.</summary>
        Resting,
        /// <summary>
        /// Hidden is a state like the others, so hiding goes through the same state handling.
        /// </summary>
        Hidden,
        Celebrating,
        Curious,
        Happy,
        Sleeping,
        Speaking,
        Talking
    }
}
