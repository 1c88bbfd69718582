using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace Tortabex
{
    /// <summary>
    /// The licence gates ToolManager runs before any tool, written on the licence client (A.A):
    /// a tool passes only what A.A's licence cache and validation hold as licensed; nothing else
    /// (key, date, setting) lets it through.
    /// </summary>
    internal static class AuthorizationManager
    {
        /// <summary>The licence client's last refusal text, shown beside the access-denied message.</summary>
        public static string LastErrorMessage => A.A.LastErrorMessage;

        public static string NormalizeToolName(string toolName) => A.A.GetCanonicalToolName(toolName);

        /// <summary>True only when A.A holds the tool as licensed (its cached verdict or a fresh check).</summary>
        public static Task<bool> CheckAccessAsync(string canonicalName) => A.A.IsToolLicensedAsync(canonicalName);

        /// <summary>The check failed only for want of the internet: the tool stays refused, with the offline message.</summary>
        public static bool AllowLastOfflineUse(string canonicalName) => A.A.NeedsInternetConfirmation(canonicalName);

        public static bool IsToolBlockedForUser(string canonicalName) => A.A.IsBlocked || A.A.IsHardBlocked;

        /// <summary>A licence held past the offline grace is checked with the server again before the tool runs.</summary>
        public static bool ShouldAttemptServerAuthorization(string canonicalName) => A.A.IsOfflineValidationBeyondConnectivityGrace(canonicalName);

        public static Task<bool> HasCurrentPixyProSubscriptionAsync(CancellationToken ct)
            => Task.FromResult(A.A.HasActiveLicenses());

        public static Task<LicenseValidationResult> ValidateLicenseAsync(string canonicalName) => A.A.RevalidateToolLicenseAsync(canonicalName);

        /// <summary>No answer, or an answer that is not valid, blocks the tool.</summary>
        public static bool ShouldBlockLicensedTool(LicenseValidationResult validation) => validation == null || !validation.IsValid;

        /// <summary>Opens the licence manager, where a licence can be added; false when it could not be shown.</summary>
        public static bool ShowAccessDeniedDialog(string canonicalName)
        {
            try
            {
                A.A.B(null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void ShowAccountWindow(UIDocument uiDocument) => A.A.B(uiDocument);
    }

    /// <summary>The gate for licensed features used while the last validation is only a local one.</summary>
    internal static class PremiumHardGate
    {
        public static bool IsInGraceForLicensedFeature(string canonicalName)
            => A.A.HasLicenseForTool(canonicalName) && A.A.NeedsInternetConfirmation(canonicalName);

        /// <summary>No testing unlock is had here, so the plan gate always applies.</summary>
        public static bool IsTestingUnlockEnabled() => true;
    }

    internal static class PremiumPlanManager
    {
        /// <summary>True only while A.A holds an active licence.</summary>
        public static bool RequireActivePlan() => A.A.HasActiveLicenses();
    }

    internal static class LicenseFeatureExtensions
    {
        /// <summary>
        /// True only when A.A holds the feature's tool as licensed, asked off the caller's thread:
        /// on Revit's main thread that check would only start and answer no.
        /// </summary>
        public static bool HasFeatureAccess(this string feature) => Task.Run(() => A.A.CheckLicense(feature)).GetAwaiter().GetResult();

        /// <summary>No developer-debug mode exists in this build: false, so the licence check that follows always runs.</summary>
        public static bool IsDevDebug(this string feature) => false;
    }
}

namespace Tortabex.Account
{
    /// <summary>Opens the licence manager (account, sign-in and licences).</summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class AccountCommand : IExternalCommand
    {
        /// <summary>True while the licence client holds the install as blocked.</summary>
        public static bool IsBlocked => A.A.IsBlocked || A.A.IsHardBlocked;

        public static void SignIn(UIDocument uiDocument) => A.A.B(uiDocument);

        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            SignIn(commandData?.Application?.ActiveUIDocument);
            return Result.Succeeded;
        }
    }
}
