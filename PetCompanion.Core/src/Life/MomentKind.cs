/*
 * Lists the moments the pet can play out during inactivity, from yawns and naps to break and save
 * reminders.
 */
using PetCompanion.Core.Animation;

namespace PetCompanion.Core.Life
{
    /// <summary>Intentional inactivity moments.</summary>
    public enum MomentKind
    {
        Yawn,
        FallAsleep,
        SleepTalk,
        WakeUp,
        BreakReminder,
        SaveReminder,
        Saved,
        BreakOffer,
        GoodMorning,
        Lonely,
        Milestone,
        NapTime,
        SaveHigh
    }
}
