using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Security.Cryptography;
using Winreg = Microsoft.Win32.Registry;

namespace Tortabex
{
    public class ToolLicense
    {
        public string ToolName { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
        public DateTime PurchaseDate { get; set; }
        public DateTime ExpiryDate { get; set; }
        public bool IsActivated { get; set; }
        /// <summary>
        /// Uses local time, so an expiry instant in the past makes the licence unlicensed even when
        /// IsActivated is true.
        /// </summary>
        public bool IsLicensed => IsActivated && ExpiryDate > DateTime.Now;
        public string CustomerId { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
        public string LicenseType { get; set; } = PixyEnv.cOE;
        public int max_devices { get; set; } = 1;
        public bool IsLifetime { get; set; } = true;
        public string PlanType { get; set; } = string.Empty;
        /// <summary>Bundle activations: server indicates all bundled products include extended tools.</summary>
        public bool? AllBundleIncludesExtendedTools { get; set; }
        /// <summary>Receipt envelope if set for this key (omitted for legacy licences).</summary>
        public string ReceiptBody { get; set; }
        public string ReceiptSignature { get; set; }
        /// <summary>Idempotency key from the activate call that minted this row.</summary>
        public string ReceiptRequestKey { get; set; }
        // Backwards-compatible aliases
        public DateTime ExpirationDate { get => ExpiryDate; set => ExpiryDate = value; }
    }

    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string LicenseType { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public int max_devices { get; set; } = 1;
        public bool IsNewDevice { get; set; }
        public bool IsLifetime { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string LatestVersion { get; set; } = string.Empty;
        public string UpdateMessage { get; set; } = string.Empty;
        public string MinVersion { get; set; } = string.Empty;
        public bool UpdateRequired { get; set; }
        public string RequestId { get; set; } = string.Empty;
        /// <summary>True for a network glitch, not a bad key.</summary>
        public bool IsTransient { get; set; }
        /// <summary>A refund/chargeback/removal retired this key.</summary>
        public bool SelfUninstall { get; set; }
        /// <summary>One-use token the worker returns alongside SelfUninstall; empty otherwise.</summary>
        public string UninstallToken { get; set; } = string.Empty;
        /// <summary>Catalogue tool the activation was for; empty on older worker deploys.</summary>
        public string Tool { get; set; } = string.Empty;
        /// <summary>Client-supplied product identity from the verify response; empty on older deploys.</summary>
        public string ProductId { get; set; } = string.Empty;
        /// <summary>Singleton-lease token from the verify response; empty on older deploys.</summary>
        public string LeaseToken { get; set; } = string.Empty;
        /// <summary>Worker server clock at verify time.</summary>
        public DateTime ServerTimestamp { get; set; }
        // Bundle-entitlement fields (populated on bundle activations).
        public bool? AllBundleIncludesExtendedTools { get; set; }
        /// <summary>Bundle slug — used to show the correct upgrade URL.</summary>
        public string PlanType { get; set; } = string.Empty;
        /// <summary>Tokens left in the current window (trial response only).</summary>
        public int? RemainingTokens { get; set; }
        /// <summary>Trial pool size reported by the server.</summary>
        public int? PremiumTokensTotal { get; set; }
        /// <summary>Receipt from the server; absent when not issued.</summary>
        public string ReceiptBody { get; set; }
        public string ReceiptSignature { get; set; }
    }

    /// Process-wide in-memory state of an activated trial: the remaining call-credit pool,
    /// mirrored from worker responses.
    public static class PixyTrialUiState
    {
        /// Trial pool size used before any response has reported one.
        public const int TokensTotalDefault = 10;
        private static readonly object _stateLock = new object();
        private static bool _trialActive;
        private static int? _remainingTokens;
        private static int? _premiumTokensTotal;
        private static string _trialLicenseKey;

        public static event Action TrialTokensChanged;

        /// <summary>Normalized trial key from the last UI-applied activate or verify round-trip.</summary>
        public static string TrialLicenseKey
        {
            get
            {
                lock (_stateLock)
                    return _trialLicenseKey ?? string.Empty;
            }
        }

        /// Counter visibility gate — remaining bucket on trial only.
        public static bool IsTrialActive
        {
            get
            {
                lock (_stateLock)
                    return _trialActive;
            }
        }

        /// Counter visibility — hidden outside a trial and when remaining is unknown.
        public static bool ShouldShowCounter
        {
            get
            {
                lock (_stateLock)
                    return _trialActive && _remainingTokens.HasValue;
            }
        }

        /// The pool is known to be spent (remaining <= 0) or a consume was refused at the gate.
        public static bool IsPremiumTrialTokenPoolExhausted
        {
            get
            {
                lock (_stateLock)
                    return _trialActive && ((_remainingTokens.HasValue && _remainingTokens.Value <= 0) || _consumeRefused);
            }
        }

        /// Records a worker refusal of a consume so the counter shows the depleted state at once.
        /// The flag clears on the next ApplyRemainingTokensAfterConsume.
        public static void MarkConsumeRefused()
        {
            lock (_stateLock)
                _consumeRefused = true;
            // Handler exceptions are swallowed so marking a refusal never fails the caller.
            try
            {
                TrialTokensChanged?.Invoke();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Guarded by _stateLock like the other fields; ClearInternal does not reset it.
        /// </summary>
        private static bool _consumeRefused;

        public static int TokensTotal
        {
            get
            {
                lock (_stateLock)
                    return _premiumTokensTotal.HasValue && _premiumTokensTotal.Value >= 1 ? _premiumTokensTotal.Value : TokensTotalDefault;
            }
        }

        public static int TokensUsed
        {
            get
            {
                lock (_stateLock)
                    return _remainingTokens.HasValue ? Math.Max(0, TokensTotal - _remainingTokens.Value) : 0;
            }
        }

        public static void SyncFromValidationResult(LicenseValidationResult result, string trialLicenseKey = null)
        {
            bool shouldNotify;

            lock (_stateLock)
            {
                var before = (_trialActive, _remainingTokens, _premiumTokensTotal);

                // Any invalid result, null result or a plan other than the trial plan wipes the
                // whole trial state, including the stored key.
                if (result == null || !result.IsValid || !string.Equals(result.PlanType ?? string.Empty, PixyEnv.cOI, StringComparison.OrdinalIgnoreCase))
                {
                    ClearInternal();
                }
                else
                {
                    _trialActive = true;
                    // Remaining and total are copied as sent, including null, which hides the
                    // counter until a count arrives.
                    _remainingTokens = result.RemainingTokens;
                    _premiumTokensTotal = result.PremiumTokensTotal;

                    // A blank key leaves any earlier key in place rather than clearing it.
                    if (!string.IsNullOrWhiteSpace(trialLicenseKey))
                        _trialLicenseKey = trialLicenseKey.Trim();
                }

                // Tuple comparison covers only active flag and counts, so a change of key alone
                // raises no event.
                shouldNotify = before != (_trialActive, _remainingTokens, _premiumTokensTotal);
            }

            // The event is raised after the lock is released and on a pool thread, so handlers
            // must marshal to the UI themselves, and their exceptions are swallowed.
            if (shouldNotify)
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { TrialTokensChanged?.Invoke(); } catch { }
                });
        }

        /// Applies the numeric remaining count right after a successful consume.
        public static void ApplyRemainingTokensAfterConsume(int remaining, int? premiumTokensTotal = null)
        {
            bool notify = false;
            // The refusal flag is cleared even when no trial is active and the method returns
            // early below.
            lock (_stateLock) _consumeRefused = false;

            lock (_stateLock)
            {
                if (!_trialActive)
                    return;

                // Negative server counts are floored at 0, which still reads as exhausted.
                _remainingTokens = Math.Max(0, remaining);

                // Totals below 1 are ignored so TokensTotal keeps the last good value or the
                // default.
                if (premiumTokensTotal.HasValue && premiumTokensTotal.Value >= 1)
                    _premiumTokensTotal = premiumTokensTotal.Value;

                notify = true;
            }

            // Raised on the calling thread with no catch, unlike the sync path, so a throwing
            // handler reaches the caller.
            if (notify)
                TrialTokensChanged?.Invoke();
        }

        /// Decrements the local count ahead of the next server round-trip.
        public static void DecrementLocallyOptimistic()
        {
            bool wasActive = false;

            lock (_stateLock)
            {
                // With no known count there is nothing to decrement, so the counter stays hidden
                // rather than starting from a guess.
                if (!_trialActive || !_remainingTokens.HasValue)
                    return;

                // Floors at 0, e.g. 1 becomes 0 and stays 0 on further calls until the server
                // reports again.
                _remainingTokens = Math.Max(0, _remainingTokens.Value - 1);
                wasActive = true;
            }

            if (wasActive)
                TrialTokensChanged?.Invoke();
        }
        /// <summary>True when a run of the tool is charged to the trial's premium pool: a trial is active and the tool is in a trial-counted family.</summary>
        public static bool UsesPremiumTrialTokens(string canonicalTool)
            => IsTrialActive && PixyTrialState.KindFor(canonicalTool) != PixyTrialState.ToolKind.Unknown;

        public static void Clear()
        {
            lock (_stateLock)
                ClearInternal();
        }

        /// <summary>
        /// Callers must hold _stateLock; this does not take it.
        /// </summary>
        private static void ClearInternal()
        {
            _trialActive = false;
            _remainingTokens = null;
            _premiumTokensTotal = null;
            _trialLicenseKey = null;
        }
    }
}
