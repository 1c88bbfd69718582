/*
 * Names the kinds of request a chat message can make, from social openers and tool help to moving
 * through a walkthrough.
 */
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Navigation;

namespace PetCompanion.Core.Chat
{
    /// <summary>What a chat message asks for.</summary>
    public enum ChatIntent
    {
        /// <summary>
        /// Unknown is the first member, so an unset ChatIntent reads as Unknown.
        /// </summary>
        Unknown,
        Greeting,
        Thanks,
        AboutMe,
        Capabilities,
        Recommend,
        Explain,
        HowTo,
        Options,
        Requirements,
        Compare,
        Guide,
        ShowWhere,
        Troubleshoot,
        Next,
        Back,
        Repeat,
        Simpler,
        Stop,
        NewTopic,
        GuidedSetup,
        RiskyMacro
    }
}
