// The licence client's tool-name tables and its fail-closed windows, built from their callers.
// The tool names are hidden and not had here: nothing is decoded and no text stands in their
// place. Each bundle name is its own name as an opaque token and each tool list is empty, so no
// stored or server value matches them and no tool is granted through them (fails closed). The
// windows whose lengths are not had are zero: no verdict is cached, no offline or grace use is
// allowed and no trial run is reused.
using System;

namespace A
{
    public static partial class A
    {
        private static readonly string[] ModifyPanelToolNames = Array.Empty<string>();
        private static readonly string[] GeneratePanelToolNames = Array.Empty<string>();
        private static readonly string[] SuiteExtraModifyTools = Array.Empty<string>();
        private static readonly string[] SuiteExtraAnchorTools = Array.Empty<string>();
        internal static readonly string[] LegacyPatternGeneratorToolNames = Array.Empty<string>();

        internal static readonly TimeSpan CacheTtl = TimeSpan.Zero;
        private static readonly TimeSpan MaxOfflineWithoutConnectivity = TimeSpan.Zero;
        private static readonly TimeSpan OfflineGracePeriod = TimeSpan.Zero;
        private static readonly TimeSpan TrialRunReuseWindow = TimeSpan.Zero;

        /// <summary>The bundles that alone unlock no system tool.</summary>
        private static class BundleAloneHasNoUnlockSystemTools
        {
            internal const string PixyTextBundle = nameof(PixyTextBundle);
            internal const string PixyGenerateBundle = nameof(PixyGenerateBundle);
            internal const string Pixy3DBundle = nameof(Pixy3DBundle);
            internal const string PixyMbBundle = nameof(PixyMbBundle);
            internal const string PixyModelBundle = nameof(PixyModelBundle);
            internal const string PixyPetsBundle = nameof(PixyPetsBundle);
        }
    }
}
