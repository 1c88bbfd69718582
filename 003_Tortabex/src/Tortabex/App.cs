using Autodesk.Revit.UI;

namespace Tortabex
{
    /// <summary>
    /// The add-in's start: Revit loads this class from Pixy.dll through the Pixy.addin manifest.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// Upgrade-quote targets the licence manager looks for. The server's slugs are not known
        /// here: each is an opaque token that matches no quote, so the first quote is shown.
        /// </summary>
        internal const string AllTools = nameof(AllTools);
        internal const string ToolAnyAutoCad = nameof(ToolAnyAutoCad);

        public Result OnStartup(UIControlledApplication application)
        {
            PixyIdling.CaptureUiThread();
            PixyWpfHost.Ensure();
            // ToolManager.InitializeExternalEvent(application) goes here once ToolManager compiles.

            application.CreateRibbonTab(Pet.Tab.Name);
            RibbonPanel panel = application.CreateRibbonPanel(Pet.Tab.Name, Pet.Tab.Name);
            // One PushButtonData per command class, with its availability class, goes here as
            // each command compiles; PixyPetHost.Register(panel) and WatchRevit(application),
            // StudioHost.Install(application) likewise.
            ModelessToolHost.CloseWithProjects(application);

            // The continuation after the icons (RibbonLicenseManagerIcon.Attach /
            // ScheduleStartupUpdateCheck / StartSupportUnreadPolling, then the licence client's
            // A.A.StartHeartbeat, RunStartupPromotionalFlowsIfNeeded and
            // ShouldShowPendingUpdateAtStartup) is passed here once those classes compile.
            RibbonDeferredStartup.ScheduleIconLoad(application);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // StudioHost.Shutdown(application), Pet.PixyPetHost.Shutdown() and
            // ToolManager.Dispose() go here, before the flush, once their areas compile.
            DalvaLia.Core.PixyActivity.Flush();
            return Result.Succeeded;
        }
    }
}

namespace Tortabex
{
    /// <summary>Fixed texts of the support center window.</summary>
    internal static class Constants
    {
        internal const string SUPPORT_CENTER_WINDOW_TITLE = "Pixy Support";
        internal const string SUPPORT_CENTER_WINDOW_HEADER = "How can we help?";
        internal const string SUPPORT_CENTER_WINDOW_SUBTITLE = "Answers to the questions we get asked most.";
        internal const string SUPPORT_CENTER_CHAT_BUTTON = "Start a conversation";
    }
}

namespace Tortabex.Pet
{
    /// <summary>The add-in's ribbon tab; its name also labels the pet's button.</summary>
    internal static class Tab
    {
        internal const string Name = "Pixy";
    }
}
