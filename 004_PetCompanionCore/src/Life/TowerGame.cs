namespace PetCompanion.Core.Life
{
    /// <summary>High-level moments of the tower game the host reacts to.</summary>
    public enum TowerEvent
    {
        Bounce,
        Spring,
        NewFloor,
        Combo,
        /// <summary>
        /// Ends the game.
        /// </summary>
        GameOver
    }

    /// <summary>Personality dial: how often the pet fidgets.</summary>
    public enum PersonalityLevel { Calm, Normal, Playful }
}
