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
            PixyLocalizer.Install();
            PixyTrialGate.Install();
            ToolManager.InitializeExternalEvent(application);

            application.CreateRibbonTab(Pet.Tab.Name);
            RibbonPanel panel = application.CreateRibbonPanel(Pet.Tab.Name, Pet.Tab.Name);
            PushButton licenses = AddButton(panel, typeof(Account.AccountCommand), "Licenses", null);
            RibbonLicenseState.Register(AddButton(panel, typeof(PatternGeneratorCommand), "Pattern\nGenerator", typeof(HardBlockAvailability)), A.A.PatternGeneratorToolName);
            RibbonLicenseState.Register(AddButton(panel, typeof(KineticGeneratorCommand), "Kinetic\nFacade", typeof(HardBlockAvailability)), A.A.KineticGeneratorToolName);
            RibbonLicenseState.Register(AddButton(panel, typeof(FinGeneratorCommand), "Fin\nGenerator", typeof(HardBlockAvailability)), A.A.FinGeneratorToolName);
            AddButton(panel, typeof(ImageToBlocksApplication), "Image to\nBlocks", typeof(HardBlockAvailability));
            AddButton(panel, typeof(ThemeGeneratorCommand), "Theme\nGenerator", typeof(HardBlockAvailability));
            AddButton(panel, typeof(Tools.Booleans.BooleanToolCommand), "Booleans", typeof(HardBlockAvailability));
            RibbonLicenseState.Register(AddButton(panel, typeof(Tools.GeometryBender.GeometryBenderCommand), "Geometry\nBender", typeof(HardBlockAvailability)), A.A.GeometryBenderToolName);
            AddButton(panel, typeof(Tools.FaceExtrude.FaceExtrudeCommand), "Face\nExtrude", typeof(HardBlockAvailability));
            AddButton(panel, typeof(Tools.Scale.ScaleToolCommand), "Scale", typeof(HardBlockAvailability));
            AddButton(panel, typeof(FloorFillerCommand), "Floor\nFiller", typeof(HardBlockAvailability));
            AddButton(panel, typeof(FloorSplitterCommand), "Floor\nSplitter", typeof(HardBlockAvailability));
            AddButton(panel, typeof(ScheduleStudio.StudioCommand), "Schedule\nStudio", typeof(ScheduleStudio.StudioAvailability));
            DalvaLia.Core.AiSuiteRibbonState.Register(AddButton(panel, typeof(DalvaLia.Commands.GenerateCommand), "AI 3D", typeof(HardBlockAvailability)));
            AddButton(panel, typeof(DalvaLia.Commands.ExportGlbCommand), "Export\nGLB", typeof(HardBlockAvailability));
            AddButton(panel, typeof(RevitPano.Commands.ShowPanoWindowCommand), "360\nPanorama", typeof(HardBlockAvailability));
            AddButton(panel, typeof(ServicesCommand), "Services", null);
            Pet.PixyPetHost.Register(panel);
            Pet.PixyPetHost.WatchRevit(application);
            ScheduleStudio.StudioHost.Install(application);
            ModelessToolHost.CloseWithProjects(application);

            RibbonDeferredStartup.ScheduleIconLoad(application, () =>
            {
                RibbonLicenseManagerIcon.Attach(application, licenses, RibbonDeferredStartup.PlaceholderLarge());
                RibbonLicenseManagerIcon.ScheduleStartupUpdateCheck(application);
                RibbonLicenseManagerIcon.StartSupportUnreadPolling();
                RibbonLicenseState.RequestRefresh();
                DalvaLia.Core.AiSuiteRibbonState.RequestRefresh();
                A.A.StartHeartbeat();
                A.A.RunStartupPromotionalFlowsIfNeeded();
                if (A.A.ShouldShowPendingUpdateAtStartup()) A.A.ShowPendingUpdateTaskDialog();
                PixyNotice.ScheduleFetch();
                PixyIdling.Subscribe(application, (_, _) => PixyNotice.ShowIfPending());
            });
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            ScheduleStudio.StudioHost.Shutdown(application);
            Pet.PixyPetHost.Shutdown();
            ToolManager.Dispose();
            DalvaLia.Core.PixyActivity.Flush();
            return Result.Succeeded;
        }

        /// <summary>One button per command class; its icon is a blank placeholder (no PNG ships).</summary>
        private static PushButton AddButton(RibbonPanel panel, System.Type command, string text, System.Type availability)
        {
            var data = new PushButtonData(command.Name, text, command.Assembly.Location, command.FullName)
            {
                AvailabilityClassName = availability?.FullName,
                LargeImage = RibbonDeferredStartup.PlaceholderLarge()
            };
            return panel.AddItem(data) as PushButton;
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
