/*
 * Decides whether a tool may run under a license or the premium trial, and keeps the in-memory
 * license cache consistent with bundle and shared grants. Tool names are reduced to a canonical
 * name first, lookups go through Z, which reads the shared _cachedLicenses map, and ProjectLicense
 * copies bundle or anchor licenses onto individual tools. The trial path in w runs in a fixed
 * order: obtain a lease through icq, activate the trial key, settle any recorded premium debt,
 * then admit the run in ConsumeTrialRun. It stops with a warning at the first step that fails.
 * Async server calls run on the thread pool and are blocked on, and message boxes are marshalled
 * to the WPF UI thread through RunOnUiThread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Tortabex;

namespace A
{
    /// <summary>
    /// License validator for Pixy plugin
    /// </summary>
    public static partial class A
    {
        /// <summary>
        /// Tools that take part in the premium trial.
        /// </summary>
        /// <param name="toolName">Tool name.</param>
        /// <returns>True if this tool takes part in the premium trial.</returns>
        public static bool u(string toolName)
        {
            // Null, empty or whitespace names never take part, so the comparisons below can assume
            // a real string.
            if (string.IsNullOrWhiteSpace(toolName))
                return false;

            // All comparisons ignore case, so a lowercased spelling of the PatternGenerator name
            // still returns true here.
            if (string.Equals(toolName, PixyToolNames.PatternGenerator, StringComparison.OrdinalIgnoreCase))
                return true;

            // Legacy names are accepted directly, without canonicalising, so a caller may pass
            // either an old or a current name.
            foreach (var legacyName in LegacyPatternGeneratorToolNames)
            {
                if (string.Equals(toolName, legacyName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // The remaining participants are matched one by one; any name not listed, such as a
            // bundle or DimTag name, falls through to false.
            if (string.Equals(toolName, PixyToolNames.PanelRebar, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(toolName, PixyToolNames.RebarTagText, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(toolName, PixyToolNames.TransferView, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(toolName, PixyToolNames.RemoveDoubleDim, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(toolName, PixyToolNames.DimDouble, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// True if the tool takes part in the trial and trial premium is currently available.
        /// </summary>
        public static bool V(string toolName)
        {
            // Participation is checked first, so tools outside the trial never reach the trial
            // state or the license cache.
            if (!u(toolName))
                return false;

            // While the counter is shown, availability depends only on the shared token pool. With
            // the pool exhausted this returns false even if the tool holds a trial-plan key.
            if (PixyTrialUiState.ShouldShowCounter)
                return !PixyTrialUiState.IsPremiumTrialTokenPoolExhausted;

            // Without the counter, availability means the tool has an activated license whose
            // accepted offline receipt carries the trial plan type.
            return !string.IsNullOrEmpty(GetPremiumLicenseKey(toolName));
        }

        /// <summary>
        /// Key of an activated trial-plan license for the tool, or <c>null</c>.
        /// </summary>
        private static string GetPremiumLicenseKey(string toolName)
        {
            try
            {
                // Loading is ensured before the cache lookup. Any exception on this path, from
                // loading through the receipt check, yields null through the catch below.
                EnsureLicensesLoaded();
                // A null tool name becomes an empty string before canonicalising. For the
                // PatternGenerator name, Z answers with the active LitePlus-or-Lite license rather
                // than a cache entry.
                var license = Z(GetCanonicalToolName(toolName ?? string.Empty));
                if (license == null || !license.IsActivated)
                    return null;

                // The receipt must pass offline acceptance, and its plan type, not a field on the
                // license itself, decides whether this is a trial key.
                if (!TryAcceptOfflineReceipt(license, out VerifiedReceipt receipt))
                    return null;

                return string.Equals(receipt.PlanType, PixyToolNames.TrialPlanType, StringComparison.OrdinalIgnoreCase)
                    ? license.LicenseKey
                    : null;
            }
            catch
            {
                // Any failure counts as having no trial key, which makes V report the trial as
                // unavailable when the counter is hidden.
                return null;
            }
        }

        /// <summary>
        /// Trial key for the tool: the session trial key while the counter is shown,
        /// otherwise the tool's trial-plan license key.
        /// </summary>
        /// <param name="toolName">Tool requested by the click.</param>
        /// <returns>Best trial key for the tool, or <c>null</c>.</returns>
        private static string GetTrialLicenseKey(string toolName)
        {
            // The session key is preferred only while the counter is shown. A blank session key
            // falls through to the per-tool license lookup.
            if (PixyTrialUiState.ShouldShowCounter)
            {
                var sessionKey = PixyTrialUiState.TrialLicenseKey;
                if (!string.IsNullOrWhiteSpace(sessionKey))
                    return sessionKey;
            }

            return GetPremiumLicenseKey(toolName);
        }

        /// <summary>
        /// Requests a trial lease from the /auth/trial endpoint and stores the returned lease
        /// token. It returns true only on success; every failure, missing response or cancellation
        /// gives false.
        /// </summary>
        public static async Task<bool> icq(CancellationToken cancellationToken = default)
        {
            try
            {
                const string endpoint = "/auth/trial";
                const string operation = "issuing trial license";

                // Headers must be built from local proof before any network call. If they cannot
                // be built, no request is sent.
                if (!AniLicenseTransport.TryBuildHeadersForLocalProof(endpoint, out var headers))
                    return false;

                // The POST sends a null body, so the headers built above are all that goes with
                // the endpoint; the operation text is passed only as log context.
                var response = await AniLicenseTransport.SendPostAsync(
                    AniLicenseTransport.GetLicenseBaseUrl(),
                    endpoint,
                    null,
                    headers,
                    logContext: operation,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                if (response == null)
                    return false;

                // A cancellation that arrives after the response still returns false, so no lease
                // token is saved for a cancelled request.
                if (cancellationToken.IsCancellationRequested)
                    return false;

                // The lease token is saved only after a non-null response with no cancellation.
                LeaseStorage.SaveLeaseToken(response.LeaseToken);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation and all other exceptions end the same way, so callers only ever see
                // false.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gate for a tool click. It returns true when the tool may run and false when it must
        /// stop, after a warning has been shown. Tools outside the trial, or with trial premium
        /// unavailable, return true at once with no server traffic. Otherwise each step below must
        /// succeed in order: lease, key activation, debt settlement when a debt is recorded, then
        /// run admission.
        /// </summary>
        public static bool w(string toolName)
        {
            // Resolve the requested tool exactly once; the trial check and the
            // dispatch below must use the same canonical name.
            var canonical = GetCanonicalToolName(toolName);
            if (!V(canonical))
                return true;

            var trialState = false;
            try
            {
                // The async call runs on the thread pool and is blocked on, so its awaits do not
                // need the caller's synchronization context. A thrown exception leaves trialState
                // false.
                trialState = Task.Run(() => icq()).GetAwaiter().GetResult();
            }
            catch
            {
            }

            // Without a lease the run is refused, and a server-communication warning is shown on
            // the UI thread.
            if (!trialState)
            {
                RunOnUiThread(() => ModernMessageBox.Show(
                    "サーバーと通信できないため、プレミアム割合計算はまだ開始できません。ネットワーク接続を確認してから、もう一度お試しください。",
                    TranslationService.Instance.GetAddinString("ServerCommunicationError"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning));
                return false;
            }

            // The key is either the session key or the tool's trial-plan key. When neither exists,
            // the activation and debt steps are skipped and ConsumeTrialRun admits the run at
            // once.
            string trialKey = GetTrialLicenseKey(canonical);
            if (!string.IsNullOrWhiteSpace(trialKey))
            {
                bool activated;
                try
                {
                    // Activation failure, whether a false result or an exception, stops the run
                    // with the same warning.
                    activated = Task.Run(() => ActivateTrialKeyAsync(trialKey)).GetAwaiter().GetResult();
                }
                catch
                {
                    activated = false;
                }
                if (!activated)
                {
                    RunOnUiThread(() => ModernMessageBox.Show(
                        "サーバーと通信できないため、プレミアム割合計算はまだ開始できません。ネットワーク接続を確認してから、もう一度お試しください。",
                        TranslationService.Instance.GetAddinString("ServerCommunicationError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning));
                    return false;
                }
            }

            // A debt is settled only when the store holds a positive amount for this key; zero or
            // negative amounts skip the claim.
            if (!string.IsNullOrWhiteSpace(trialKey) &&
                TrialPremiumDebtStore.Get(trialKey) > 0)
            {
                TrialClickResult claim;
                try
                {
                    // Exceptions from the claim become Failed, so they take the generic warning
                    // path rather than the refusal path.
                    claim = Task.Run(() => UseTrialPremiumDebtAsync(trialKey, canonical)).GetAwaiter().GetResult();
                }
                catch
                {
                    claim = TrialClickResult.Failed;
                }

                // Refused is a business refusal from the server. The trial state records it, and a
                // different message about stopping execution is shown.
                if (claim == TrialClickResult.Refused)
                {
                    PixyTrialUiState.MarkConsumeRefused();
                    // Marshal the prompt to the UI thread explicitly.
                    RunOnUiThread(ShowServerUnavailableMessage);
                    return false;
                }

                // Any other non-Ok result, including Failed, stops with the generic warning.
                if (claim != TrialClickResult.Ok)
                {
                    RunOnUiThread(() => ModernMessageBox.Show(
                        "サーバーと通信できないため、プレミアム割合計算はまだ開始できません。ネットワーク接続を確認してから、もう一度お試しください。",
                        TranslationService.Instance.GetAddinString("ServerCommunicationError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning));
                    return false;
                }
            }

            // Only after every earlier step passes does admission of the run itself decide the
            // result.
            return ConsumeTrialRun(canonical, trialKey);
        }

        /// <summary>
        /// Run <paramref name="work"/> synchronously on the WPF UI thread when
        /// called off it, invoking inline when already there (or when the
        /// dispatcher cannot be reached).
        /// </summary>
        private static void RunOnUiThread(Action work)
        {
            // CheckAccess tells whether the current thread owns the dispatcher, and Invoke blocks
            // until work has finished on the UI thread. With no current Application, work runs
            // inline on the calling thread.
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(work);
                }
                else
                {
                    work();
                }
            }
            catch
            {
                // Dispatcher torn down mid-marshal — fall through to direct run.
                try { work(); } catch { }
            }
        }

        /// <summary>
        /// Used by w after a refused debt claim and by x when trial premium is locked. Its text
        /// differs from the warning shown when a communication step fails.
        /// </summary>
        private static void ShowServerUnavailableMessage()
        {
            ModernMessageBox.Show(
                "サーバーと通信できないため、実行を停止しました。ネットワーク接続を確認してから、もう一度お試しください。",
                TranslationService.Instance.GetAddinString("ServerCommunicationError"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// True only when the shared trial token pool is exhausted and the tool takes part in the
        /// trial. The pool is checked first, so participation is not looked up while tokens remain.
        /// </summary>
        public static bool X(string toolName)
        {
            if (!PixyTrialUiState.IsPremiumTrialTokenPoolExhausted)
                return false;

            return u(toolName);
        }

        /// <summary>
        /// Returns true when the tool is blocked: the possibly null name is canonicalised, and only
        /// a locked trial tool gets the stop message. False means the caller may go on.
        /// </summary>
        public static bool x(string toolName)
        {
            if (!X(GetCanonicalToolName(toolName ?? string.Empty)))
                return false;

            ShowServerUnavailableMessage();
            return true;
        }

        /// <summary>
        /// Starts a background trial reconciliation for the tool's trial key.
        /// </summary>
        /// <param name="toolName">Tool whose trial key should be reconciled.</param>
        public static void Y(string toolName)
        {
            // Each guard returns silently. A tool outside the trial, a missing trial key, a
            // pending run for this key, a tool that cannot stage a grant, or an exhausted pool all
            // skip reconciliation.
            if (!u(toolName))
                return;

            // The key is looked up with the name as given; the canonical name is used only for the
            // pending-run and staging checks.
            var key = GetTrialLicenseKey(toolName);
            if (string.IsNullOrWhiteSpace(key))
                return;

            var canonical = GetCanonicalToolName(toolName);
            if (HasPendingTrialRun(key, canonical))
                return;

            if (!CanStageTrialGrant(canonical))
                return;

            // Trial premium is globally locked once the pool is exhausted.
            if (PixyTrialUiState.IsPremiumTrialTokenPoolExhausted)
                return;

            // The task is started and not awaited, so Y returns at once and the reconcile result,
            // including Failed, is discarded.
            _ = Task.Run(async () => { await ReconcileTrialAsync(key); });
        }

        /// <summary>
        /// Claims one premium-trial debt use from the server for the key and tool, and classifies
        /// the outcome as Ok, Refused or Failed.
        /// </summary>
        private static async Task<TrialClickResult> UseTrialPremiumDebtAsync(string key, string canonicalTool)
        {
            try
            {
                // The balance is read before the call, from the key's cache entry when one exists
                // and otherwise from the tool balance. That lets a debit be detected later even if
                // the call reports an error.
                var beforeSnapshot = BalanceCache.Get(key);
                var before = beforeSnapshot?.TokenCount ?? BalanceCache.GetToolBalance(canonicalTool);
                // Tools that use premium trial tokens are sent under their canonical name; others
                // get a composed tag with the trial suffix.
                var request = new ToolUseRequestBody
                {
                    Tool = PixyTrialUiState.UsesPremiumTrialTokens(canonicalTool)
                        ? canonicalTool
                        : DeviceIdentity.ComposeToolTag(canonicalTool, "trial")
                };
                // A non-null result means the server accepted the claim.
                var use = await ServerSync.UseBalanceDebtAsync(key, request);
                if (use != null)
                    return TrialClickResult.Ok;

                // Business refusal is cacheable; transport/server failure is not.
                var freshCode = ServerSync.LastOutcome?.ErrorCode;
                // The last outcome's error code is tried first, and a balance fetch is made only
                // when that code is null. If both give null the outcome cannot be classified and
                // Failed is returned.
                if (freshCode == null)
                    freshCode = (await ServerSync.FetchBalanceAsync(key))?.ErrorCode;
                if (freshCode == null) return TrialClickResult.Failed;

                // Only these three codes, compared ignoring case, count as a refusal. Any other
                // code goes on to the balance comparison.
                var isRefusal = string.Equals(freshCode, "PREMIUM_DAILY_LIMIT", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(freshCode, "TRIAL_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(freshCode, "TRIAL_NOT_FOUND", StringComparison.OrdinalIgnoreCase);
                if (isRefusal)
                    return TrialClickResult.Refused;

                // A non-refusal error may still have consumed a token. A balance of 5 before and 4
                // after yields Ok, while 5 and 5, or any missing value, yields Failed.
                var freshSnapshot = BalanceCache.Get(key);
                var after = freshSnapshot?.TokenCount ?? BalanceCache.GetToolBalance(canonicalTool);
                return before.HasValue && after.HasValue && after.Value < before.Value
                    ? TrialClickResult.Ok
                    : TrialClickResult.Failed;
            }
            catch
            {
                // Exceptions map to Failed, never Refused, so they never cause the refused mark in
                // w.
                return TrialClickResult.Failed;
            }
        }

        /// <summary>
        /// Reconciles the trial key with the server.
        /// </summary>
        /// <param name="key">License key.</param>
        private static async Task<TrialClickResult> ReconcileTrialAsync(string key)
        {
            try
            {
                // Reconciliation reuses the debt endpoint with a composed Reconcile tag. A null
                // result or any exception gives Failed.
                var request = new ToolUseRequestBody { Tool = DeviceIdentity.ComposeToolTag("Reconcile", "trial") };
                var use = await ServerSync.UseBalanceDebtAsync(key, request);
                if (use != null) return TrialClickResult.Ok;
                return TrialClickResult.Failed;
            }
            catch { return TrialClickResult.Failed; }
        }

        /// <summary>
        /// Device/user lease token presence, verified against this device's fingerprint.
        /// </summary>
        private static bool HasValidLease()
        {
            try
            {
                // A missing or blank stored token fails without calling the validator. Otherwise
                // the token is checked against this device's activation fingerprint, and
                // exceptions count as invalid.
                var leaseToken = LeaseStorage.LoadLeaseToken();
                if (string.IsNullOrWhiteSpace(leaseToken))
                    return false;
                return ApiClient.IsLeaseValid(leaseToken, ActivationFingerprint());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get a cached license for a specific tool if available
        /// </summary>
        public static ToolLicense Z(string toolName)
        {
            // Names are canonicalised first, so aliases share one cache entry. The
            // PatternGenerator name bypasses the cache and returns the active LitePlus-or-Lite
            // license, which may be null. Other names return their cached entry, activated or not,
            // or null.
            string canonicalToolName = GetCanonicalToolName(toolName);

            if (string.Equals(canonicalToolName, PixyToolNames.PatternGenerator, StringComparison.OrdinalIgnoreCase))
                return GetActiveLitePlusOrLiteLicense();

            if (_cachedLicenses.TryGetValue(canonicalToolName, out var tool))
                return tool;
            return null;
        }

        /// <summary>
        /// コマンド名（内部名）をToolCode（短縮IF）に変換
        /// </summary>
        private static string ConvertCommandToToolCode(string commandName)
        {
            // A null or empty command falls back to the PatternGenerator alias, as does any
            // command that matches none of the rules below. Rules are tried in order and the first
            // match wins, so a command containing both the PatternGenerator and PatternRebar names
            // maps to the PatternGenerator alias.
            if (string.IsNullOrEmpty(commandName))
            {
                return PixyToolNames.PatternGeneratorAlias;
            }

            // Modify bundle
            if (string.Equals(commandName, PixyToolNames.ModifyBundleLegacyType, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(commandName, PixyToolNames.ModifyBundleType, StringComparison.OrdinalIgnoreCase))
            {
                // Bundle names must match exactly, ignoring case, and they are checked before the
                // substring rules below.
                return PixyToolNames.ModifyBundleCode;
            }

            // Pattern Generator
            if (commandName.Contains(PixyToolNames.PatternGenerator)
                || commandName.Contains(PixyToolNames.PatternGenerator6))
            {
                return PixyToolNames.PatternGeneratorAlias;
            }

            // Pattern Rebar
            if (commandName.Contains(PixyToolNames.PatternRebar) || commandName.Contains(PixyToolNames.PatternRemove))
            {
                return PixyToolNames.PatternRebarAlias;
            }

            // Panel Rebar
            if (commandName.Contains(PixyToolNames.PanelRebar) || commandName.Contains(PixyToolNames.RemoveCurvedPetternRebar))
            {
                return PixyToolNames.PanelRebarAlias;
            }

            // Dim Tag
            if (IsDimTagTool(commandName))
            {
                return PixyToolNames.DimTagAlias;
            }

            // Rebar Tag Text (any version)
            if (commandName.IndexOf(PixyToolNames.RebarTagText5, StringComparison.OrdinalIgnoreCase) >= 0 &&
                commandName.IndexOf(PixyToolNames.RebarTagTextKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Rebar tag text needs both the version marker and the keyword, each matched
                // ignoring case. The Contains checks above are case-sensitive.
                return PixyToolNames.RebarTagTextAlias;
            }

            // Transfer View (any version)
            if (commandName.IndexOf(PixyToolNames.TransferView6, StringComparison.OrdinalIgnoreCase) >= 0 &&
                commandName.IndexOf(PixyToolNames.TransferViewKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return PixyToolNames.TransferViewAlias;
            }

            // Remove Double Dim / Dim Leader
            if (string.Equals(commandName, PixyToolNames.RemoveDoubleDim, StringComparison.OrdinalIgnoreCase) ||
                (commandName.IndexOf(PixyToolNames.DoubleDim, StringComparison.OrdinalIgnoreCase) >= 0 &&
                 commandName.IndexOf(PixyToolNames.DimLeader, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // RemoveDoubleDim matches its exact name, or a name containing both the double-dim
                // and dim-leader markers. It is tried before the DimDouble rule, so a name meeting
                // both rules gets the RemoveDoubleDim alias.
                return PixyToolNames.RemoveDoubleDimAlias;
            }

            // Dim Double
            if (string.Equals(commandName, PixyToolNames.DimDouble, StringComparison.OrdinalIgnoreCase) ||
                (commandName.IndexOf(PixyToolNames.UiDoubleDim, StringComparison.OrdinalIgnoreCase) >= 0 &&
                 commandName.IndexOf(PixyToolNames.DimLeader, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return PixyToolNames.DimDoubleDimAlias;
            }

            return PixyToolNames.PatternGeneratorAlias;
        }

        /// <summary>
        /// Convert a ToolCode (短縮IF) back to the tool or bundle name
        /// </summary>
        private static string ConvertToolCodeToToolName(string toolCode)
        {
            // Null or empty codes, and codes that match no known alias, give null.
            if (string.IsNullOrEmpty(toolCode))
            {
                return null;
            }

            // The code is lowercased with the invariant culture before comparison. Legacy bundle
            // codes map to the same bundle types as the current ones.
            string lowerName = toolCode.ToLowerInvariant();

            if (lowerName == PixyToolNames.PatternGeneratorAlias) return PixyToolNames.PatternGenerator;
            if (lowerName == PixyToolNames.PatternRebarAlias) return PixyToolNames.PatternRebar;
            if (lowerName == PixyToolNames.ModifyBundleCode) return PixyToolNames.ModifyBundleType;
            if (lowerName == PixyToolNames.ModifyBundleLegacyCode) return PixyToolNames.ModifyBundleType;
            if (lowerName == PixyToolNames.PanelRebarAlias) return PixyToolNames.PanelRebar;
            if (lowerName == PixyToolNames.DimTagAlias) return PixyToolNames.DimTag;
            if (lowerName == PixyToolNames.RebarTagTextAlias) return PixyToolNames.RebarTagText;
            if (lowerName == PixyToolNames.TransferViewAlias) return PixyToolNames.TransferView;
            if (lowerName == PixyToolNames.RemoveDoubleDimAlias) return PixyToolNames.RemoveDoubleDim;
            if (lowerName == PixyToolNames.DimDoubleDimAlias) return PixyToolNames.DimDouble;
            if (lowerName == PixyToolNames.GenerateBundleCode) return PixyToolNames.GenerateBundleType;
            if (lowerName == PixyToolNames.GenerateBundleLegacyCode) return PixyToolNames.GenerateBundleType;
            if (lowerName == PixyToolNames.AllToolsBundleCode) return PixyToolNames.AllToolsBundleType;
            if (lowerName == PixyToolNames.AllToolsBundleLegacyCode) return PixyToolNames.AllToolsBundleType;

            return null;
        }

        /// <summary>
        /// Derive the ToolCode from a license key prefix
        /// </summary>
        private static string ConvertLicenseKeyToToolCode(string licenseKey)
        {
            // Null or empty keys give null.
            if (string.IsNullOrEmpty(licenseKey))
            {
                return null;
            }

            // The key is uppercased with the invariant culture before the prefix tests. Prefix
            // groups are tried in order, so the first matching group decides.
            string upperKey = licenseKey.ToUpperInvariant();

            if (upperKey.StartsWith(PixyToolNames.PatternGeneratorKeyPrefix) ||
                upperKey.StartsWith(PixyToolNames.PatternGeneratorKeyPrefix2) ||
                upperKey.StartsWith(PixyToolNames.PatternGeneratorKeyPrefix3))
            {
                return PixyToolNames.PatternGeneratorAlias;
            }

            if (upperKey.StartsWith(PixyToolNames.PatternRebarKeyPrefix) ||
                upperKey.StartsWith(PixyToolNames.PatternRebarKeyPrefix2))
            {
                return PixyToolNames.PatternRebarAlias;
            }

            if (upperKey.StartsWith(PixyToolNames.PanelRebarKeyPrefix) ||
                upperKey.StartsWith(PixyToolNames.PanelRebarKeyPrefix2))
            {
                return PixyToolNames.PanelRebarAlias;
            }

            if (upperKey.StartsWith(PixyToolNames.DimTagKeyPrefix) ||
                upperKey.StartsWith(PixyToolNames.DimTagKeyPrefix2))
            {
                return PixyToolNames.DimTagAlias;
            }

            // The PatternGenerator marker is searched anywhere in the key only after every prefix
            // test has failed. A key that matches nothing gives null.
            if (upperKey.Contains(PixyToolNames.PatternGeneratorKeyMarker))
            {
                return PixyToolNames.PatternGeneratorAlias;
            }

            return null;
        }

        private static bool IsDimTagTool(string toolName)
        {
            // Null or empty names are not dim-tag tools. The first and last tests are exact
            // matches ignoring case; the Contains tests between them are case-sensitive substring
            // checks.
            if (string.IsNullOrEmpty(toolName))
                return false;

            return toolName.Equals(PixyToolNames.DimTag, StringComparison.OrdinalIgnoreCase)
                || toolName.Contains(PixyToolNames.DimDoubleNoText)
                || toolName.Contains(PixyToolNames.AddTagDim)
                || toolName.Contains(PixyToolNames.DimDoubleWithText)
                || toolName.Contains(PixyToolNames.DimDoubleAlign)
                || toolName.Contains(PixyToolNames.AddDoubleDim)
                || toolName.Contains(PixyToolNames.DimDoubleWithoutText)
                || toolName.Contains(PixyToolNames.TagDim)
                || toolName.Contains(PixyToolNames.DimTagKeyword)
                || toolName.Equals(PixyToolNames.DimTagAlias, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSuiteExtraModifyTool(string toolName)
        {
            // Membership is tested on the canonical name, ignoring case.
            return SuiteExtraModifyTools.Contains(GetCanonicalToolName(toolName), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Raw Modify-panel group match — no bundle check.
        /// </summary>
        private static bool IsModifyPanelTool(string toolName)
        {
            // The name is canonicalised before the check, so an empty canonical result returns
            // false. Names outside the Modify panel list can still qualify as dim-tag tools.
            toolName = GetCanonicalToolName(toolName);
            if (string.IsNullOrEmpty(toolName))
                return false;
            foreach (var name in ModifyPanelToolNames)
            {
                if (string.Equals(toolName, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return IsDimTagTool(toolName);
        }

        /// <summary>
        /// License that backs <paramref name="toolName"/>: its own activated key,
        /// else the all-tools bundle (unless it excludes extended tools),
        /// else the Modify bundle. Returns the holding ToolLicense, or null.
        /// </summary>
        private static ToolLicense GetSuiteMemberLicense(string toolName)
        {
            // An individual license is returned as cached. Bundle licenses come back as projected
            // copies carrying the requested tool name.
            toolName = GetCanonicalToolName(toolName);
            var individual = Z(toolName);
            if (individual != null && individual.IsActivated)
                return individual;

            var allTools = Z(PixyToolNames.AllToolsBundleType);
            // The all-tools bundle counts unless its extended-tools flag is explicitly false. A
            // false flag falls through to the Modify bundle.
            if (allTools != null && allTools.IsActivated
                && allTools.AllBundleIncludesExtendedTools != false)
            {
                return ProjectLicense(allTools, toolName);
            }

            var modifyBundle = Z(PixyToolNames.ModifyBundleType);
            if (modifyBundle != null && modifyBundle.IsActivated)
                return ProjectLicense(modifyBundle, toolName);

            return null;
        }

        /// <summary>
        /// Panel family of a tool: Generate, Modify or None.
        /// </summary>
        internal static ToolFamily GetToolFamily(string toolName)
        {
            // Generate is tested before Modify, so a tool in both groups is reported as Generate.
            toolName = GetCanonicalToolName(toolName);
            if (IsGeneratePanelTool(toolName))
                return ToolFamily.Generate;
            if (IsModifyPanelTool(toolName))
                return ToolFamily.Modify;
            return ToolFamily.None;
        }

        /// <summary>Grant-side tool projection from the all-tools or the family's panel bundle.</summary>
        private static ToolLicense GetPanelBundleLicense(string toolName)
        {
            // Tools in neither panel get null. Unlike GetSuiteMemberLicense, this checks
            // IsLicenseLocallyValid instead of the activation flag and picks the Generate or
            // Modify bundle by family.
            var family = GetToolFamily(toolName);
            if (family == ToolFamily.None)
                return null;

            var allTools = Z(PixyToolNames.AllToolsBundleType);
            if (IsLicenseLocallyValid(allTools) && allTools.AllBundleIncludesExtendedTools != false)
            {
                return ProjectLicense(allTools, toolName);
            }

            var panel = Z(family == ToolFamily.Generate
                ? PixyToolNames.GenerateBundleType
                : PixyToolNames.ModifyBundleType);
            return IsLicenseLocallyValid(panel) ? ProjectLicense(panel, toolName) : null;
        }

        /// <summary>Enablement-side family check — no project mapping needed.</summary>
        private static bool HasPanelBundle(ToolFamily type)
        {
            // Same order as GetPanelBundleLicense, but it only answers whether a bundle applies
            // and builds no projected copy.
            if (type == ToolFamily.None)
                return false;
            var allTools = Z(PixyToolNames.AllToolsBundleType);
            if (IsLicenseLocallyValid(allTools) && allTools.AllBundleIncludesExtendedTools != false)
                return true;
            return IsLicenseLocallyValid(Z(type == ToolFamily.Generate
                ? PixyToolNames.GenerateBundleType
                : PixyToolNames.ModifyBundleType));
        }

        /// <summary>Generate-panel gate.</summary>
        internal static bool HasGeneratePanelLicense() => HasPanelBundle(ToolFamily.Generate);

        /// <summary>Modify-panel gate.</summary>
        internal static bool HasModifyPanelLicense() => HasPanelBundle(ToolFamily.Modify);

        private static bool IsGeneratePanelTool(string toolName)
        {
            // These are the same six names that u accepts, without the legacy PatternGenerator
            // names, compared after canonicalising.
            toolName = GetCanonicalToolName(toolName);
            return string.Equals(toolName, PixyToolNames.PatternGenerator, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(toolName, PixyToolNames.PanelRebar, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(toolName, PixyToolNames.RebarTagText, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(toolName, PixyToolNames.TransferView, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(toolName, PixyToolNames.RemoveDoubleDim, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(toolName, PixyToolNames.DimDouble, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-applies bundle and shared grants to the license cache.
        /// Returns true if the cache changed.
        /// </summary>
        private static bool ApplySharedLicenseGrants()
        {
            // Runs four passes over the shared cache. First it drops unanchored suite-extra
            // grants, then projects the all-tools bundle onto four tools, then fills
            // RemoveDoubleDim, DimDouble and the suite extras, and finally fills the Modify panel
            // tools. The fill passes only write tools whose entry is missing or inactive, so an
            // activated entry is never overwritten.
            var result = false;

            // Remove suite-inherited cache entries that are no longer anchored.
            foreach (var tool in SuiteExtraModifyTools)
            {
                // The cached license and its last validation time are removed together, so no
                // timing entry is left behind for a tool that no longer has a license.
                if (_cachedLicenses.TryGetValue(tool, out var cached) && cached != null && cached.IsActivated && !IsSharedGrantAnchored(tool, cached))
                {
                    _cachedLicenses.TryRemove(tool, out _);
                    _lastValidationTime.TryRemove(tool, out _);
                    result = true;
                }
            }

            var allTools = Z(PixyToolNames.AllToolsBundleType);
            if (allTools != null && allTools.IsActivated)
            {
                if (allTools.AllBundleIncludesExtendedTools != false)
                {
                    // Only these four tools are projected from the all-tools bundle here; other
                    // tools receive bundle grants in the later passes.
                    var allProjectionTools = new[]
                    {
                        PixyToolNames.RebarTagText,
                        PixyToolNames.TransferView,
                        PixyToolNames.RemoveDoubleDim,
                        PixyToolNames.DimDouble
                    };
                    foreach (var tool in allProjectionTools)
                        if (!_cachedLicenses.TryGetValue(tool, out var cached) || !cached.IsActivated)
                        {
                            // The same projection is used whether the key is new or already
                            // present, so an inactive entry is replaced outright.
                            _cachedLicenses.AddOrUpdate(tool, ProjectLicense(allTools, tool), (_, __) => ProjectLicense(allTools, tool));
                            result = true;
                        }
                }
            }

            // RemoveDoubleDim and DimDouble go through the Modify-panel rule, which needs all four
            // Generate anchors under one key. Suite extras use the SuiteExtraAnchorTools rule.
            foreach (var tool in Enumerable.Concat(new[] { PixyToolNames.RemoveDoubleDim, PixyToolNames.DimDouble }, SuiteExtraModifyTools))
            {
                if (!_cachedLicenses.TryGetValue(tool, out var cached) || !cached.IsActivated)
                {
                    var suiteTool = IsSuiteExtraModifyTool(tool) ? GetSuiteExtraLicense(tool) : GetModifyPanelLicense(tool);
                    // A source is written only when it is activated; otherwise the entry is left
                    // as it is.
                    if (suiteTool != null && suiteTool.IsActivated)
                    {
                        _cachedLicenses.AddOrUpdate(tool, suiteTool, (_, __) => suiteTool);
                        result = true;
                    }
                }
            }

            // Modify-panel family: Modify bundle OR the all-tools bundle.
            var modifyBundle = Z(PixyToolNames.ModifyBundleType);
            // When the Modify bundle is absent or inactive, an all-tools bundle whose extended
            // flag is not false stands in for it.
            if (modifyBundle == null || !modifyBundle.IsActivated)
            {
                if (allTools != null && allTools.IsActivated && allTools.AllBundleIncludesExtendedTools != false)
                    modifyBundle = allTools;
            }
            if (modifyBundle != null && modifyBundle.IsActivated)
            {
                foreach (var tool in ModifyPanelToolNames)
                {
                    if (!_cachedLicenses.TryGetValue(tool, out var cached) || !cached.IsActivated)
                    {
                        var granted = ProjectLicense(modifyBundle, tool);
                        _cachedLicenses.AddOrUpdate(tool, granted, (_, __) => granted);
                        result = true;
                    }
                }
            }
            // True when any pass removed or wrote an entry. The cache is not saved here.
            return result;
        }

        private static bool IsSharedGrantAnchored(string toolName, ToolLicense cached)
        {
            // A license key held by no other cache entry is treated as the tool's own license, so
            // it stays anchored.
            if (!_cachedLicenses.Any(pair =>
                    !string.Equals(pair.Key, toolName, StringComparison.OrdinalIgnoreCase) &&
                    pair.Value != null &&
                    string.Equals(pair.Value.LicenseKey, cached.LicenseKey, StringComparison.Ordinal)))
                return true;

            // A shared key stays anchored while an including all-tools bundle or an activated
            // Modify bundle exists.
            var allTools = Z(PixyToolNames.AllToolsBundleType);
            if (allTools != null && allTools.IsActivated && allTools.AllBundleIncludesExtendedTools != false)
                return true;
            var modifyBundle = Z(PixyToolNames.ModifyBundleType);
            if (modifyBundle != null && modifyBundle.IsActivated)
                return true;

            // Otherwise every suite-extra anchor must be activated and carry the same key as the
            // cached grant; one missing or differing anchor unanchors it. With an empty anchor
            // list the grant counts as anchored.
            foreach (var anchorTool in SuiteExtraAnchorTools)
            {
                var anchor = Z(anchorTool);
                if (anchor == null || !anchor.IsActivated)
                    return false;
                if (!string.Equals(anchor.LicenseKey, cached.LicenseKey, StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A direct key wins, else the all-tools bundle, else a shared license
        /// held by every SuiteExtraAnchorTools anchor under one key.
        /// </summary>
        private static ToolLicense GetSuiteExtraLicense(string toolName)
        {
            toolName = GetCanonicalToolName(toolName);
            var individual = Z(toolName);
            if (individual != null && individual.IsActivated)
                return individual;

            var allTools = Z(PixyToolNames.AllToolsBundleType);
            if (allTools != null && allTools.IsActivated
                && allTools.AllBundleIncludesExtendedTools != false)
            {
                return ProjectLicense(allTools, toolName);
            }

            // The first anchor sets the expected key, and any inactive anchor or key mismatch
            // gives null. Anchors holding K, K and K give a projection of K, while K, K and L give
            // null. An empty anchor list also gives null.
            ToolLicense anchorLicense = null;
            foreach (var anchorTool in SuiteExtraAnchorTools)
            {
                var anchor = Z(anchorTool);
                if (anchor == null || !anchor.IsActivated)
                    return null;
                if (anchorLicense == null)
                    anchorLicense = anchor;
                else if (!string.Equals(anchorLicense.LicenseKey, anchor.LicenseKey, StringComparison.Ordinal))
                    return null;
            }

            if (anchorLicense != null)
                return ProjectLicense(anchorLicense, toolName);
            return null;
        }

        /// <summary>
        /// A direct key wins, else the all-tools bundle, else a shared license
        /// held by every Generate anchor tool under one key.
        /// </summary>
        private static ToolLicense GetModifyPanelLicense(string toolName)
        {
            toolName = GetCanonicalToolName(toolName);
            var individual = Z(toolName);
            if (individual != null && individual.IsActivated)
                return individual;

            var allTools = Z(PixyToolNames.AllToolsBundleType);
            if (allTools != null && allTools.IsActivated
                && allTools.AllBundleIncludesExtendedTools != false)
            {
                return ProjectLicense(allTools, toolName);
            }

            // The PatternGenerator anchor is resolved by Z through the LitePlus-or-Lite lookup.
            // That license must therefore share its key with the other three anchors.
            var anchorTools = new[]
            {
                PixyToolNames.PatternGenerator, PixyToolNames.PanelRebar,
                PixyToolNames.RebarTagText, PixyToolNames.TransferView
            };

            ToolLicense anchorLicense = null;
            foreach (var anchorTool in anchorTools)
            {
                var anchor = Z(anchorTool);
                if (anchor == null || !anchor.IsActivated)
                    return null;
                if (anchorLicense == null)
                    anchorLicense = anchor;
                else if (!string.Equals(anchorLicense.LicenseKey, anchor.LicenseKey, StringComparison.Ordinal))
                    return null;
            }

            if (anchorLicense != null)
                return ProjectLicense(anchorLicense, toolName);
            return null;
        }

        /// <summary>
        /// Copy of a license carrying the given tool name.
        /// </summary>
        private static ToolLicense ProjectLicense(ToolLicense license, string toolName)
        {
            // A null source gives null. Each listed property is assigned onto a new ToolLicense,
            // with only ToolName differing from the source, so setting a property on the copy
            // leaves the source's property unchanged. Properties not listed keep their defaults.
            if (license == null)
                return null;

            return new ToolLicense
            {
                ToolName = toolName,
                LicenseKey = license.LicenseKey,
                PurchaseDate = license.PurchaseDate,
                ExpiryDate = license.ExpiryDate,
                IsActivated = license.IsActivated,
                CustomerId = license.CustomerId,
                LicenseType = license.LicenseType,
                max_devices = license.max_devices,
                IsLifetime = license.IsLifetime,
                PlanType = license.PlanType,
                AllBundleIncludesExtendedTools = license.AllBundleIncludesExtendedTools,
                ReceiptBody = license.ReceiptBody,
                ReceiptSignature = license.ReceiptSignature,
                ReceiptRequestKey = license.ReceiptRequestKey
            };
        }

        /// <summary>
        /// Removes dim-tag tool licenses from cache when the dim-tag license itself is absent
        /// </summary>
        private static void RemoveOrphanDimTagLicenses()
        {
            try
            {
                // Runs only when no DimTag entry exists. Matching keys are collected first and
                // removed afterwards, and the licenses are saved only when at least one was
                // removed. Exceptions are swallowed, so if the save fails the in-memory removals
                // remain.
                if (!_cachedLicenses.ContainsKey(PixyToolNames.DimTag))
                {
                    var keysToRemove = new List<string>();
                    foreach (var key in _cachedLicenses.Keys)
                    {
                        if (IsDimTagTool(key))
                            keysToRemove.Add(key);
                    }

                    if (keysToRemove.Count > 0)
                    {
                        foreach (var key in keysToRemove)
                        {
                            _cachedLicenses.TryRemove(key, out _);
                        }

                        SaveLicenses();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static string GetDeviceId()
        {
            return PersistentDeviceId.GetOrCreateDeviceId();
        }

        /// <summary>
        /// Public API to get the stable device fingerprint.
        /// </summary>
        public static string x() => ActivationFingerprint();

        internal static string ActivationFingerprint()
        {
            // The first non-empty fingerprint is kept in a static field and returned on every
            // later call.
            if (!string.IsNullOrEmpty(_cachedDeviceFingerprint))
            {
                return _cachedDeviceFingerprint;
            }

            try
            {
                // The enhanced fingerprint is preferred; if it throws, a fallback is derived from
                // the persistent device id.
                _cachedDeviceFingerprint = DeviceFingerprintHelper.GenerateEnhancedFingerprint();
                return _cachedDeviceFingerprint;
            }
            catch
            {
                var deviceId = PersistentDeviceId.GetOrCreateDeviceId();
                using (var sha256 = SHA256.Create())
                {
                    // The fallback is SHA-256 over the UTF-8 bytes of the salt followed by the
                    // device id, encoded as Base64. The 32-byte hash always yields a 44-character
                    // string.
                    var input = LicenseConstants.FingerprintSalt + deviceId;
                    var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                    _cachedDeviceFingerprint = Convert.ToBase64String(bytes);
                }
                return _cachedDeviceFingerprint;
            }
        }

        private static LicenseValidationResult ToValidationResult(PaddleValidationResponse paddleResult)
        {
            // Only a successful response that has data is mapped field by field, with defaults for
            // a null LicenseType or Message. A null response, a failure or missing data gives an
            // invalid result carrying the response message when there is one.
            if (paddleResult?.Success == true && paddleResult.Data != null)
            {
                var licenseData = paddleResult.Data;
                return new LicenseValidationResult
                {
                    IsValid = licenseData.IsValid,
                    ExpirationDate = licenseData.ExpiresAt,
                    LicenseType = licenseData.LicenseType ?? "unknown",
                    Message = licenseData.Message ?? "License is valid"
                };
            }

            return new LicenseValidationResult
            {
                IsValid = false,
                Message = paddleResult?.Message ?? "License validation failed"
            };
        }

        private static bool IsRevealTool(string toolName)
        {
            // Matches if the name contains any of the four markers, case-sensitive. A new array is
            // built on each call.
            return new[] { "Reveal", "PanelArrangement", "Filter", "SelectionLib" }
                .Any(marker => toolName.Contains(marker));
        }

        private static bool IsPatternGeneratorTool(string toolName)
        {
            // Same test as the first part of u: the current name or any legacy name, ignoring
            // case, with no canonicalisation.
            if (string.Equals(toolName, PixyToolNames.PatternGenerator, StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (var legacyName in LegacyPatternGeneratorToolNames)
            {
                if (string.Equals(toolName, legacyName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private static string GetPatternGeneratorLicenseKey()
        {
            // Returns the key of the active LitePlus-or-Lite license, or null when there is none.
            var trialLicense = GetActiveLitePlusOrLiteLicense();
            return trialLicense?.LicenseKey;
        }

        private static bool ConsumeTrialRun(string canonicalTool, string trialKey)
        {
            // Without a trial key there is nothing to admit, so the run is allowed.
            if (string.IsNullOrWhiteSpace(trialKey))
                return true;

            bool reconcile;
            try
            {
                // A successful reconcile with the server is required before admission. A Failed
                // result or an exception stops the run with the warning.
                reconcile = Task.Run(async () => await ReconcileTrialAsync(trialKey) == TrialClickResult.Ok)
                    .GetAwaiter().GetResult();
            }
            catch
            {
                reconcile = false;
            }

            if (!reconcile)
            {
                RunOnUiThread(() => ModernMessageBox.Show(
                    "サーバーと通信できないため、プレミアム割合計算はまだ開始できません。ネットワーク接続を確認してから、もう一度お試しください。",
                    TranslationService.Instance.GetAddinString("ServerCommunicationError"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning));
                return false;
            }

            // The lock covers only the journal lookup and the legacy set; the admission call below
            // runs outside it.
            var journalKey = TrialRunJournal.KeyOf(trialKey);
            lock (_trialRunLock)
            {
                // The first journal entry for this key whose tool is blank or equal to the tool,
                // ignoring case, counts as open. A blank tool matches any tool.
                var open = TrialRunJournal.Entries(journalKey)
                    .FirstOrDefault(entry =>
                        string.IsNullOrWhiteSpace(entry.Tool) ||
                        string.Equals(entry.Tool, canonicalTool, StringComparison.OrdinalIgnoreCase));
                if (open != null)
                {
                    // An open journal entry for this tool means the run was already admitted.
                    TrialRunJournal.Touch(open.RequestId);
                    return true;
                }

                // With no open entry, any earlier legacy mark for the tool is cleared, so the
                // admission result below sets it afresh.
                _legacyTrialRuns.Remove(canonicalTool);
            }

            cjf admission;
            try
            {
                admission = Task.Run(() => UseTrialRunAsync(trialKey, canonicalTool)).GetAwaiter().GetResult();
            }
            catch
            {
                // An exception does not abort here; its replacement result goes through the same
                // switch as a normal one.
                admission = cjf.A();
            }

            switch (admission.Kind)
            {
                case cje.Ok:
                    return true;
                // Unsupported still admits the run, and the tool is recorded in the legacy set
                // under the lock.
                case cje.Unsupported:
                    lock (_trialRunLock)
                    {
                        _legacyTrialRuns.Add(canonicalTool);
                    }
                    return true;
                case cje.Refused:
                    // The server received and rejected the counter update.
                    ShowTrialRunRefusal(admission);
                    return false;
                // Every other kind stops the run with the generic communication warning.
                default:
                    RunOnUiThread(() => ModernMessageBox.Show(
                        "サーバーと通信できないため、プレミアム割合計算はまだ開始できません。ネットワーク接続を確認してから、もう一度お試しください。",
                        TranslationService.Instance.GetAddinString("ServerCommunicationError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning));
                    return false;
            }
        }
    }
}
