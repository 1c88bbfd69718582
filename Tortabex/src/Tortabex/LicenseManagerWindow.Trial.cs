// The licence window's hidden string table (T) and the trial-catalogue pieces its offer cards
// call. The table's text is not in the repo: nothing is decoded and no text stands in its place;
// each member returns its own name as an opaque token, so plan ids compared against it never
// match a real plan (the account stays unpaid). The trial catalogue service is not in the repo
// either: loading it fails, so no trial edition is offered, downloaded or installed, and no
// licence state is written.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DalvaLia.Core;

namespace Tortabex
{
    public partial class LicenseManagerWindow
    {
        private static class T
        {
            public static string Assembly => nameof(Assembly);
            public static string CouldNotLoadTrial => nameof(CouldNotLoadTrial);
            public static string DalvaLia_Extractors_ => nameof(DalvaLia_Extractors_);
            public static string DalvaLia_Standard => nameof(DalvaLia_Standard);
            public static string DalvaLia_Studio => nameof(DalvaLia_Studio);
            public static string DalvaLia_Studio_se_Extractors => nameof(DalvaLia_Studio_se_Extractors);
            public static string Dash => nameof(Dash);
            public static string DedicatedGpu => nameof(DedicatedGpu);
            public static string Design3d => nameof(Design3d);
            public static string DownloadFailed => nameof(DownloadFailed);
            public static string DownloadOpenSaveAs => nameof(DownloadOpenSaveAs);
            public static string Downsample => nameof(Downsample);
            public static string Extract => nameof(Extract);
            public static string Floor => nameof(Floor);
            public static string LicActivateBuy => nameof(LicActivateBuy);
            public static string LicAiExtractClassic => nameof(LicAiExtractClassic);
            public static string LicAiExtractPlans => nameof(LicAiExtractPlans);
            public static string LicBillingLabel => nameof(LicBillingLabel);
            public static string LicBillingMonthly => nameof(LicBillingMonthly);
            public static string LicCharged => nameof(LicCharged);
            public static string LicChoosePlan => nameof(LicChoosePlan);
            public static string LicExtractTierLabel => nameof(LicExtractTierLabel);
            public static string LicLevelBronze => nameof(LicLevelBronze);
            public static string LicLevelGolden => nameof(LicLevelGolden);
            public static string LicLevelSilver => nameof(LicLevelSilver);
            public static string LicPerSection => nameof(LicPerSection);
            public static string LicProjectLabelMap => nameof(LicProjectLabelMap);
            public static string LicYourPlan => nameof(LicYourPlan);
            public static string Login18 => nameof(Login18);
            public static string MidDot => nameof(MidDot);
            public static string Noise => nameof(Noise);
            public static string OfflineAgreement => nameof(OfflineAgreement);
            public static string On_DemandAIExtract => nameof(On_DemandAIExtract);
            public static string Opening => nameof(Opening);
            public static string PackageClassicAiAssembly => nameof(PackageClassicAiAssembly);
            public static string PackageClassicPointCloud => nameof(PackageClassicPointCloud);
            public static string PackagePointCloud => nameof(PackagePointCloud);
            public static string PayPerExtraction => nameof(PayPerExtraction);
            public static string Pixy => nameof(Pixy);
            public static string Project => nameof(Project);
            public static string Roof => nameof(Roof);
            public static string Segment => nameof(Segment);
            public static string Span => nameof(Span);
            public static string Standard => nameof(Standard);
            public static string Studio => nameof(Studio);
            public static string T12S50NEW => nameof(T12S50NEW);
            public static string T12S50epdesc => nameof(T12S50epdesc);
            public static string T12S50epochs => nameof(T12S50epochs);
            public static string T3_5S80epdesc => nameof(T3_5S80epdesc);
            public static string T3_5S80epochs => nameof(T3_5S80epochs);
            public static string T5S50NEW => nameof(T5S50NEW);
            public static string T5S50epdesc => nameof(T5S50epdesc);
            public static string T5S50epochs => nameof(T5S50epochs);
            public static string TeamPools => nameof(TeamPools);
            public static string Trial => nameof(Trial);
            public static string Truss => nameof(Truss);
            public static string UnknownError => nameof(UnknownError);
            public static string Wall => nameof(Wall);
        }

        /// <summary>DalvaLia suite plan ids (hidden: opaque tokens).</summary>
        private static class DalvaLiaPlans
        {
            public const string AiStudio = nameof(AiStudio);
            public const string AiData = nameof(AiData);
        }

        /// <summary>What the offer cards ask of the session, answered by the licence client and the saved sign-in.</summary>
        private static class AuthSession
        {
            public static bool LoggedIn => PixyCloudAuth.IsSignedIn(Settings.Load());
            public static bool HasUsedTrial => LicenseService.HasActiveTrialLicenseIgnoreAttemptCounter();
            public static bool HasToolkit => LicenseService.HasActiveLicenses();
            public static bool HasClassicLicense => LicenseService.HasActiveStandardLicenses();
        }

        private static class TrialCatalog
        {
            public static Task<CatalogTrialModel> LoadTrialAsync(string baseUrl, string platform)
                => Task.FromException<CatalogTrialModel>(new InvalidOperationException("The trial catalogue is unavailable."));

            public static Task<InstallResult> DownloadAndInstallAsync(TrialChoiceResult choice, CancellationToken ct)
                => Task.FromException<InstallResult>(new InvalidOperationException("The trial catalogue is unavailable."));
        }

        private sealed class CatalogTrialModel
        {
        }

        private enum TrialStatus { Cancelled, Install }

        private sealed class TrialChoiceResult
        {
            public bool Cancelled { get; set; }
            public TrialStatus Status { get; set; }
            public string DownloadUrl { get; set; }
            public string Edition { get; set; }
            public string Message { get; set; }
            public long ActivatedAt { get; set; }
        }

        private sealed class InstallResult
        {
            public string InstallerPath { get; set; }
            public long ActivatedAt { get; set; }
        }

        /// <summary>The edition chooser; with no catalogue there is nothing to choose: cancelled.</summary>
        private static class TrialChooserWindow
        {
            public static TrialChoiceResult Show(CatalogTrialModel trial, Window owner, string platform)
                => new TrialChoiceResult { Cancelled = true, Status = TrialStatus.Cancelled };
        }

        private static class UpdateSession
        {
            public static (string os, string arch) OsArch()
                => ("windows", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
        }
    }
}
