namespace PetCompanion.Core.Help
{
    /// <summary>Everything the pet can do, as interpreted by the host.</summary>
    public enum HelpAction
    {
        None,
        OpenSettings,
        Dismiss,
        OpenChat,
        ShowTool,
        /// <summary>
        /// The host decides what each action does.
        /// </summary>
        StartTour,
        Chat,
        CloseHelp,
        ShowWhere
    }
}
