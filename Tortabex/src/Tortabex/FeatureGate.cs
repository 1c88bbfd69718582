using System;

namespace Tortabex
{
    /// <summary>
    /// The licence gate a tool's own operations pass, on the licence client (A.A) as the tool
    /// commands use it: a tool whose trial runs are spent is blocked (with its message), a run is
    /// allowed only through the trial admission and only for a tool A.A holds as licensed, the run
    /// is wrapped in A.A's trial-run scope, and a finished use starts the trial reconciliation.
    /// </summary>
    internal static class FeatureGate
    {
        internal static bool IsBlocked(string tool) => A.A.IsBlocked || A.A.IsHardBlocked || A.A.x(tool);

        internal static bool IsEnabled(string tool) => tool.HasFeatureAccess() && A.A.w(tool);

        internal static IDisposable Enter(string tool) => A.A.aH(tool);

        internal static void RecordUse(string tool) => A.A.Y(tool);
    }

    /// <summary>The same gate under the name the relation tools use.</summary>
    internal static class License
    {
        internal static class LicenseService
        {
            internal static bool IsBlocked(string tool) => FeatureGate.IsBlocked(tool);

            internal static bool Allowed(string tool) => FeatureGate.IsEnabled(tool);

            internal static IDisposable BeginContinuousUsage(string tool) => FeatureGate.Enter(tool);

            internal static void Mark(string tool) => FeatureGate.RecordUse(tool);
        }
    }

    /// <summary>The add-in's brand values other parts read.</summary>
    internal static class Branding
    {
        private static readonly string Generation = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>File-name-safe brand prefix.</summary>
        internal const string Safe = "Pixy_";

        /// <summary>No override unlocks the AI Suite: its gate always asks the account.</summary>
        internal static bool HasAiSuiteOverride => false;

        /// <summary>Id of this load of the add-in's ribbon registration.</summary>
        internal static string RegisterGenerationId() => Generation;
    }
}
