using PetCompanion.Core.Placement;

namespace PetCompanion.Core.Config
{
    public enum FirstOpenAction
    {
        SayNothing,
        /// <summary>Say hello once, pointing at the help menu.</summary>
        HelpMenu,
        /// <summary>
        /// Picks up where the previous session stopped.
        /// </summary>
        ContinueWhereLeftOff,
        ResumeTutorial
    }

    /// <summary>How much the pet nudges you.</summary>
    public enum GuidanceLevel { Balanced, Quiet, Tutorial }
    public enum StartupMode
    {
        ManualButton,
        WithRevit,
        /// <summary>
        /// Starts the pet the first time one of the maker's tools is opened.
        /// </summary>
        OnFirstTortabexTool,
        Manual,
        WhenRevitOpens,
        /// <summary>Shows the pet at the centre of the screen when a tool is picked from Pixy.</summary>
        ScreenCenter
    }
    public enum IdlePlacement
    {
        LastPosition,
        ScreenCorner,
        ScreenEdge,
        BottomRight,
        NearestEdge
    }
    public enum NavigationMode
    {
        DirectToTool,
        WalkToTool,
        /// <summary>
        /// Explains where a tool is without moving the pet.
        /// </summary>
        ExplainOnly
    }
    public enum SpeechMode
    {
        ShortMessages,
        Reduced,
        /// <summary>
        /// Silent turns captions off entirely.
        /// </summary>
        Silent,
        ProcessActivityOnly
    }
    public enum VoiceStyle { PetBabble, WindowsVoice, PetTalk }
}
