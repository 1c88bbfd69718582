namespace PetCompanion.Core.Life
{
    /// <summary>Personality dial: how often the pet fidgets.</summary>
    public enum PersonalityLevel { Calm, Normal, Playful }
}
