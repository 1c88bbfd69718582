/*
 * Maps each SoundCue to the lowercase string used as its configuration key, through an extension
 * method on the enum.
 */
namespace PetCompanion.Wpf.Audio;

/// <summary>
/// Every cue the companion can make.
/// </summary>
public enum SoundCue
{
    // Attention and opinion
    Complete, Happy, Surprised, Dizzy, Land, Angry, Thinking,
    // Body and small animal
    Sleepy, Wake, Sneeze, Sad, Grumble, Hop, Stretch, Wink, Look,
}

internal static class SoundCueNames
{
    /// <summary>
    /// Each listed member has an explicit key equal to its lowercased name, e.g. SoundCue.Dizzy
    /// gives "dizzy". The fallback lowercases ToString(), so an unlisted value such as (SoundCue)99
    /// yields "99".
    /// </summary>
    public static string ConfigKey(this SoundCue cue) => cue switch
    {
        SoundCue.Complete => "complete",
        SoundCue.Happy => "happy",
        SoundCue.Surprised => "surprised",
        SoundCue.Dizzy => "dizzy",
        SoundCue.Land => "land",
        SoundCue.Angry => "angry",
        SoundCue.Thinking => "thinking",
        SoundCue.Sleepy => "sleepy",
        SoundCue.Wake => "wake",
        SoundCue.Sneeze => "sneeze",
        SoundCue.Sad => "sad",
        SoundCue.Grumble => "grumble",
        SoundCue.Hop => "hop",
        SoundCue.Stretch => "stretch",
        SoundCue.Wink => "wink",
        SoundCue.Look => "look",
        _ => cue.ToString().ToLowerInvariant(),
    };
}
