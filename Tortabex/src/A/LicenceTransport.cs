// Stand-ins for the licence client's transports and server-side stores, written from their
// callers in class A. No licence server is reachable here and its address is empty: every call
// that would reach it refuses (no headers, no answer, no claim), billing answers unpaid, and the
// hidden constants and localized texts are opaque tokens (their own names). Nothing is decoded.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Tortabex;

namespace A
{
    /// <summary>The local-proof transport of the trial lease call.</summary>
    internal static class AniLicenseTransport
    {
        internal sealed class LeaseResponse
        {
            public string LeaseToken { get; set; }
        }

        /// <summary>The licence server's base address: empty, so no call is made.</summary>
        internal static string GetLicenseBaseUrl() => string.Empty;

        /// <summary>The local-proof key is not had: no headers can be built.</summary>
        internal static bool TryBuildHeadersForLocalProof(string endpoint, out Dictionary<string, string> headers)
        {
            headers = null;
            return false;
        }

        /// <summary>No licence server answers: always no response.</summary>
        internal static Task<LeaseResponse> SendPostAsync(string baseUrl, string endpoint, object body, Dictionary<string, string> headers,
            string logContext = null, CancellationToken cancellationToken = default)
            => Task.FromResult<LeaseResponse>(null);
    }

    /// <summary>The device headers of the canonical licence calls.</summary>
    internal static class PixyCanonicalLicenseDeviceHeaders
    {
        internal static HttpClient CreateHttpClient(TimeSpan timeout) => new HttpClient { Timeout = timeout };

        /// <summary>The device-signing key is not had: no headers are applied.</summary>
        internal static bool TryApply(HttpRequestMessage request) => false;
    }

    internal static class PixyLicenseApiUrlResolver
    {
        /// <summary>No primary claim endpoint is configured.</summary>
        internal static Task<bool> TryUseClaimViaPrimaryClaimEndpointAsync() => Task.FromResult(false);
    }

    internal static class PixyLicenseApiPaths
    {
        internal const string ClaimPath = "/api/license/claim";
    }

    /// <summary>The primary web activation claim: with no primary endpoint configured, nothing is claimed.</summary>
    internal sealed class PixyCanonicalPrimaryWebActivationClaim
    {
        public PixyCanonicalPrimaryWebActivationClaim(ToolLicense license, string accountEmailOverride, string claimReason) { }

        public bool PrimaryApiReachable { get; private set; }
        public bool PrimaryClaimSucceeded { get; private set; }
        public bool PrimaryIsHttp404PreCanonicalPath { get; private set; }
        public string PrimaryUserMessage { get; private set; }
        public string PrimaryReason { get; private set; }
        public string PrimaryRawBody { get; private set; }

        public Task<bool> TryClaimPrimaryAsync() => Task.FromResult(false);
    }

    /// <summary>The pixel balance cache: nothing is known, so no balance proves a use.</summary>
    internal static class BalanceCache
    {
        internal sealed class Snapshot
        {
            public int? TokenCount { get; set; }
        }

        internal static Snapshot Get(string licenseKey) => null;

        internal static int? GetToolBalance(string toolName) => null;
    }

    /// <summary>The billing sync: no server, so every use is unpaid and no code is known.</summary>
    internal static class ServerSync
    {
        internal sealed class Outcome
        {
            public string ErrorCode { get; set; }
        }

        internal static Outcome LastOutcome => null;

        internal static Task<object> UseBalanceDebtAsync(string licenseKey, global::A.A.ToolUseRequestBody request) => Task.FromResult<object>(null);

        internal static Task<Outcome> FetchBalanceAsync(string licenseKey) => Task.FromResult<Outcome>(null);
    }

    internal static class DeviceIdentity
    {
        /// <summary>The tool tag a charge is booked under: the tool and its kind of use.</summary>
        internal static string ComposeToolTag(string toolName, string kind) => toolName + ":" + kind;
    }

    /// <summary>The add-in's localized texts: the table is not in the repo, so each key is returned as given.</summary>
    internal sealed class TranslationService
    {
        internal static TranslationService Instance { get; } = new TranslationService();

        internal string GetAddinString(string key) => key;
    }

    internal static class LicenseConstants
    {
        internal const string FingerprintSalt = nameof(FingerprintSalt);
    }

    internal static class PixyLoginController
    {
        /// <summary>Refreshes the Pixy cloud sign-in when it is due.</summary>
        internal static Task ValidateSignInStateAsync() => DalvaLia.Core.PixyCloudAuth.RefreshTokenAsync(DalvaLia.Core.Settings.Load());
    }

    /// <summary>Adds a tool licence from the licence manager: the licence client's bundle activation.</summary>
    internal sealed class PixyWpfLicenseActivationJob
    {
        private readonly string _toolName;
        private readonly string _licenseKey;

        public PixyWpfLicenseActivationJob(string toolName, string licenseKey, System.Windows.Window owner)
        {
            _toolName = toolName;
            _licenseKey = licenseKey;
        }

        public bool Execute() => Task.Run(() => global::A.A.ActivateBundleAsync(_toolName, _licenseKey)).GetAwaiter().GetResult();
    }
}
