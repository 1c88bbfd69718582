/*
 * Decides whether a tool may run under a license, and keeps the shared static bookkeeping around
 * that decision. CheckToolLicenseAsync finds a local license through a chain of fallback lookups
 * and accepts it at once when the local checks pass; otherwise it asks the server, waiting at most
 * five seconds. af wraps that check, stores the result in _licenseStatusCache only when
 * _licenseGeneration is unchanged, and always clears the tool from _inFlightChecks. The trial
 * methods write TrialRunJournal entries before or while they talk to the server, and the other
 * methods adjust the lease-recovery schedule and the cached-license table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tortabex;

namespace A
{
    public static partial class A
    {
        /// <summary>
        /// Returns true for a bypassed tool, a license that passes every local check, a valid
        /// server answer whose receipt covers the tool, or a grace case. Every other path returns
        /// false, including any exception.
        /// </summary>
        public static async Task<bool> CheckToolLicenseAsync(string toolName, CancellationToken ct = default(CancellationToken))
        {
            var state = new cjo();
            state.toolName = toolName;

            try
            {
                global::A.A.EnsureLicensesLoaded();
                global::A.A.w();

                if (global::A.A.IsToolCheckBypassed(state.toolName))
                {
                    return true;
                }

                // The exact tool name is tried first, and the fallbacks below run only if it finds
                // nothing.
                state.localLicense = global::A.A.Z(state.toolName);

                if (state.localLicense == null)
                {
                    if (global::A.A.IsPatternGeneratorTool(state.toolName))
                    {
                        // Pattern-generator tools fall back to the license stored under one fixed
                        // tool name.
                        state.localLicense = global::A.A.Z(bva.epy.TW());
                    }
                    else if (global::A.A.CanUseLitePlusOrLiteLicense(state.toolName))
                    {
                        state.localLicense = global::A.A.GetActiveLitePlusOrLiteLicense();
                    }
                    else if (global::A.A.aE(state.toolName))
                    {
                        state.localLicense = global::A.A.aF(state.toolName);
                    }
                    else if (global::A.A.ab(state.toolName))
                    {
                        state.localLicense = global::A.A.ae(state.toolName);
                    }

                    // Runs whenever the license is still null, including when none of the branches
                    // above matched.
                    if (state.localLicense == null)
                    {
                        state.localLicense = global::A.A.ad(state.toolName);
                    }

                    if (state.localLicense == null && global::A.A.aC(state.toolName))
                    {
                        state.localLicense = global::A.A.ac(state.toolName);
                    }
                }

                // Clears any flag left by an earlier check, so the flag reflects only this call;
                // af reads it to decide whether to cache a negative result.
                global::A.A._needsInternetConfirmation.TryRemove(state.toolName, out _);
                bool leaseValid = state.localLicense != null && state.localLicense.IsActivated && ToolInReceipt(state.localLicense, state.toolName);

                if (state.localLicense != null && state.localLicense.IsActivated && !global::A.A.IsPurchaseExpired(state.localLicense) && leaseValid && !global::A.A.j(state.toolName))
                {
                    if (!global::A.A.r(state.localLicense.LicenseKey))
                    {
                        return true;
                    }

                    _ = Task.Run(new Func<Task>(state.A));
                    return true;
                }

                if (state.localLicense != null && global::A.A.TryGetDefinitiveRefusal(state.localLicense.LicenseKey, out string _, out string blockMessage))
                {
                    global::A.A.LastErrorMessage = blockMessage;
                    return false;
                }

                // Because leaseValid already requires activation, this is true only when the
                // license is activated and unexpired and the receipt check is the one that failed.
                // A refresh call then replaces the full online validation.
                bool needsLeaseRefresh = state.localLicense != null && state.localLicense.IsActivated && !global::A.A.IsPurchaseExpired(state.localLicense) && !leaseValid;

                // The five-second timer is linked with the caller's token, so either of them ends
                // the wait.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token))
                {
                    if (state.localLicense != null)
                    {
                        LicenseValidationResult result;

                        try
                        {
                            // WaitAsync only abandons the wait; the underlying validation task is
                            // not cancelled by it.
                            result = await (needsLeaseRefresh ? al(state.localLicense) : ValidateLicenseOnlineAsync(state.localLicense, (string)null)).WaitAsync(linked.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // A timeout or caller cancellation becomes a transient, invalid
                            // result, so the failure handling below still runs instead of falling
                            // into the outer catch.
                            result = new LicenseValidationResult() { IsValid = false, IsTransient = true, Message = bva.epy.bHa() };
                        }

                        if (result.IsValid)
                        {
                            global::A.A.b(state.localLicense.LicenseKey, result);
                            // Even a valid server answer gives true only when the receipt lists
                            // this tool.
                            return ToolInReceipt(state.localLicense, state.toolName);
                        }

                        // Grace is considered only for definitive failures; icq receives the key
                        // and the result to decide.
                        bool graceApplies = IsDefinitiveFailure(result) && global::A.A.icq(state.localLicense.LicenseKey, result);

                        // Definitive failures outside grace are passed to B; transient failures
                        // are not.
                        if (IsDefinitiveFailure(result) && !graceApplies)
                        {
                            global::A.A.B(state.localLicense.LicenseKey, result);
                        }

                        if (graceApplies)
                        {
                            return true;
                        }

                        // A transient failure during a lease refresh sets the flag that makes af
                        // skip caching this false result, so the next call checks again.
                        if (needsLeaseRefresh && result.IsTransient)
                        {
                            global::A.A._needsInternetConfirmation[state.toolName] = 1;
                            global::A.A.LastErrorMessage = bva.epy.bGj();
                        }
                        else if (needsLeaseRefresh)
                        {
                            // For other refresh failures, the server's message is exposed only for
                            // these two reasons.
                            if (string.Equals(result.Reason, bva.epy.sl(), StringComparison.OrdinalIgnoreCase) || string.Equals(result.Reason, bva.epy.bHB(), StringComparison.OrdinalIgnoreCase))
                            {
                                global::A.A.LastErrorMessage = result.Message;
                            }
                        }
                    }
                }

                // Also reached with no local license at all, in which case no server call is made.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps CheckToolLicenseAsync with caching, keyed by the canonical tool name so that cache
        /// and in-flight entries match across name variants.
        /// </summary>
        private static async Task<bool> af(string toolName, CancellationToken ct)
        {
            toolName = GetCanonicalToolName(toolName);

            try
            {
                // The generation is read before the check; if it differs afterwards, the result is
                // still returned but not cached.
                int generation = Volatile.Read(in global::A.A._licenseGeneration);
                bool licensed = await CheckToolLicenseAsync(toolName, ct);

                if (!licensed && global::A.A._needsInternetConfirmation.ContainsKey(toolName))
                {
                    // A false result that needs internet confirmation is returned without caching,
                    // so it is not remembered for CacheTtl.
                    return licensed;
                }

                if (Volatile.Read(in global::A.A._licenseGeneration) == generation)
                {
                    // Negative and bypassed results are cached for CacheTtl from now.
                    DateTime cacheUntil = DateTime.UtcNow.Add(global::A.A.CacheTtl);

                    if (licensed && !IsToolCheckBypassed(toolName))
                    {
                        ToolLicense license = ResolveValidationLicense(toolName);
                        // Licensed results are cached until AuthorizationDeadline.CacheEnd, which
                        // receives now, CacheTtl, the lease expiry (now when icq finds no lease)
                        // and trusted server time. A null license makes the entry expire at once.
                        cacheUntil = license == null ? DateTime.UtcNow : AuthorizationDeadline.CacheEnd(DateTime.UtcNow, global::A.A.CacheTtl, global::A.A.icq(license, out cja lease) ? lease.ExpiryUtc : DateTime.UtcNow, global::Tortabex.Security.ServerTimeVerifier.GetTrustedUtcNow());
                    }

                    global::A.A._licenseStatusCache[toolName] = (licensed, cacheUntil);
                }

                return licensed;
            }
            finally
            {
                // Runs even when the check throws, so the tool is never left marked as in flight.
                global::A.A._inFlightChecks.TryRemove(toolName, out _);
            }
        }

        /// <summary>
        /// Unsupported responses are handed to y. A refusal with one specific reason maps to
        /// Refused, and any other refusal or non-Ok kind maps to Failed. On Ok, the journal entry
        /// matching the server's reservation id is updated and settled, and the method returns
        /// Paid.
        /// </summary>
        private static async Task<cjc> SettleTrialPremiumAsync(string key, string canonicalTool)
        {
            var match = new ckj();
            cjf response = await global::A.A.G(key, canonicalTool).ConfigureAwait(false);

            if (response.Kind == global::A.A.cje.Unsupported)
            {
                return await global::A.A.y(key).ConfigureAwait(false);
            }

            if (response.Kind == global::A.A.cje.Refused)
            {
                if (response.Reason == bva.epy.UL())
                {
                    return global::A.A.cjc.Refused;
                }

                return global::A.A.cjc.Failed;
            }

            if (response.Kind != global::A.A.cje.Ok)
            {
                return global::A.A.cjc.Failed;
            }

            // The reservation id is stored on match so that the predicate match.A can compare
            // journal entries against it.
            match.reservationId = response.A(bva.epy.bHb());
            Tortabex.TrialRunJournal.Entry entry = Tortabex.TrialRunJournal.Entries(Tortabex.TrialRunJournal.KeyOf(key)).FirstOrDefault(match.A);

            // Without a matching journal entry, nothing is settled and the result is Failed.
            if (entry == null)
            {
                return global::A.A.cjc.Failed;
            }

            Tortabex.TrialRunJournal.SetState(entry.RequestId, bva.epy.Uo());
            global::A.A.z();
            await global::A.A.SettleReservationAsync(key, entry.RequestId, true).ConfigureAwait(false);
            return global::A.A.cjc.Paid;
        }

        /// <summary>
        /// Settles at most 25 times while the debt store reports a positive amount, calling Pay
        /// after each Paid outcome. Any other outcome is returned immediately.
        /// </summary>
        private static async Task<cjc> PayTrialPremiumDebtAsync(string key, string canonicalTool)
        {
            for (int attempt = 0; attempt < 25 && Tortabex.TrialPremiumDebtStore.Get(key) > 0; attempt++)
            {
                cjc outcome = await SettleTrialPremiumAsync(key, canonicalTool).ConfigureAwait(false);

                if (outcome != global::A.A.cjc.Paid)
                {
                    return outcome;
                }

                Tortabex.TrialPremiumDebtStore.Pay(key);
            }

            // If debt remains after 25 rounds, the result is Failed even though every round was
            // Paid.
            return Tortabex.TrialPremiumDebtStore.Get(key) > 0 ? global::A.A.cjc.Failed : global::A.A.cjc.Paid;
        }

        /// <summary>
        /// Success requires a valid result carrying a non-blank LeaseToken and removes the key's
        /// backoff entry. Any other result records when the next attempt may run.
        /// </summary>
        public static async Task<bool> TryRecoverLeaseAsync(Tortabex.ToolLicense license)
        {
            string licenseKey = license.LicenseKey;

            try
            {
                LicenseValidationResult result;

                using (global::A.a.iqz(bva.epy.bHC()))
                {
                    result = await ValidateLicenseOnlineAsync(license, (string)null).ConfigureAwait(false);
                }

                if (result.IsValid && !string.IsNullOrWhiteSpace(result.LeaseToken))
                {
                    global::A.A._leaseRecoverySchedule.TryRemove(licenseKey, out _);
                    return true;
                }

                // The attempt count grows by one on each consecutive failure for the same key and
                // starts at 1.
                int attempt = global::A.A._leaseRecoverySchedule.TryGetValue(licenseKey, out var previous) ? (previous.Item2 + 1) : 1;
                // Transient failures step through the backoff table, clamped to its last entry;
                // with four entries, attempt 3 uses index 2 and attempt 9 uses index 3.
                // Non-transient failures use the last entry straight away.
                TimeSpan delay = result.IsTransient ? global::A.A.LeaseRecoveryBackoff[Math.Min(attempt - 1, global::A.A.LeaseRecoveryBackoff.Length - 1)] : global::A.A.LeaseRecoveryBackoff[global::A.A.LeaseRecoveryBackoff.Length - 1];
                global::A.A._leaseRecoverySchedule[licenseKey] = (DateTime.UtcNow.Add(delay), attempt);
                return false;
            }
            catch
            {
                // An exception is treated like a transient failure and uses the stepped backoff.
                int attempt = global::A.A._leaseRecoverySchedule.TryGetValue(licenseKey, out var previous) ? (previous.Item2 + 1) : 1;
                global::A.A._leaseRecoverySchedule[licenseKey] = (DateTime.UtcNow.Add(global::A.A.LeaseRecoveryBackoff[Math.Min(attempt - 1, global::A.A.LeaseRecoveryBackoff.Length - 1)]), attempt);
                return false;
            }
        }

        /// <summary>
        /// Returns false when the tool has no license or nothing was removed. The license family
        /// decides which cache names are cleared. The method contains no await, so it completes
        /// synchronously.
        /// </summary>
        public static async Task<bool> ClearCachedLicenseAsync(string toolName)
        {
            try
            {
                if (global::A.A.Z(toolName) == null)
                {
                    return false;
                }

                string family = global::A.A.z(toolName);
                List<string> toolsToClear = new List<string>();

                if (family == bva.epy.sZ())
                {
                    toolsToClear.Add(bva.epy.nC());

                    foreach (string legacyName in global::A.A.LegacyPatternGeneratorToolNames)
                    {
                        toolsToClear.Add(legacyName);
                    }
                }
                else if (family == bva.epy.Ta())
                {
                    toolsToClear.Add(bva.epy.TE());
                }
                else if (family == bva.epy.TA())
                {
                    // Keys are copied with ToList, so the scan works on a snapshot of the
                    // concurrent dictionary.
                    foreach (string cachedTool in global::A.A._cachedLicenses.Keys.ToList())
                    {
                        if (global::A.A.IsPatternGeneratorTool(cachedTool))
                        {
                            toolsToClear.Add(cachedTool);
                        }
                    }

                    // The fixed pattern-generator name is included even when it has no cached
                    // entry.
                    if (!toolsToClear.Contains(bva.epy.TW()))
                    {
                        toolsToClear.Add(bva.epy.TW());
                    }
                }
                else
                {
                    toolsToClear.Add(toolName);
                }

                bool removed = false;

                foreach (string tool in toolsToClear)
                {
                    if (global::A.A._cachedLicenses.ContainsKey(tool))
                    {
                        global::A.A._cachedLicenses.TryRemove(tool, out _);
                        removed = true;
                    }
                }

                if (!removed)
                {
                    return false;
                }

                // The licenses are saved only after at least one entry was removed.
                global::A.A.SaveLicenses();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each attempt journals a pending entry with a fresh request id before calling the server.
        /// Only an Ok response with a reservation id, the expected status and the echoed request id
        /// authorizes the run.
        /// </summary>
        private static async Task<cjf> StartTrialRunAsync(string trialKey, string canonicalTool)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                string requestId = Guid.NewGuid().ToString();
                Tortabex.TrialRunJournal.Add(new Tortabex.TrialRunJournal.Entry
                {
                    Key = Tortabex.TrialRunJournal.KeyOf(trialKey),
                    LicenseKey = trialKey,
                    Tool = canonicalTool,
                    RequestId = requestId,
                    State = bva.epy.bHc(),
                    Session = global::A.A.TrialSessionId,
                    CreatedUtc = DateTime.UtcNow,
                    TouchedUtc = DateTime.UtcNow
                });

                cjf response = await global::A.A.a(bva.epy.bHD(), trialKey, canonicalTool, new Dictionary<string, object>
                {
                    [bva.epy.beK()] = requestId
                }).ConfigureAwait(false);

                if (response.Kind == global::A.A.cje.Ok && !string.IsNullOrEmpty(response.A(bva.epy.bHb())) && response.A(bva.epy.sS()) == bva.epy.bHd() && string.Equals(response.A(bva.epy.beK()), requestId, StringComparison.OrdinalIgnoreCase))
                {
                    Tortabex.TrialRunJournal.Authorize(requestId, response.A(bva.epy.bHb()));
                    global::A.A.a(response);
                    global::A.A.Z();
                    return response;
                }

                if (response.Kind == global::A.A.cje.Failed)
                {
                    // A Failed response is returned with its journal entry kept in place.
                    return response;
                }

                Tortabex.TrialRunJournal.Remove(requestId);

                // Only a refusal with this specific reason, and only on the first attempt, leads
                // to committing the held reservation and one retry.
                if (response.Kind != global::A.A.cje.Refused || !(response.Reason == bva.epy.bHE()) || attempt != 0)
                {
                    if (response.Kind == global::A.A.cje.Ok)
                    {
                        // An Ok response that failed the checks above is replaced by the generic
                        // result from cjf.A.
                        return global::A.A.cjf.A();
                    }

                    return response;
                }

                if (!await global::A.A.CommitHeldReservationAsync(trialKey, canonicalTool, response).ConfigureAwait(false))
                {
                    return global::A.A.cjf.A();
                }
            }

            // Reached only when the retry after committing the reservation also ends without a
            // return.
            return global::A.A.cjf.A();
        }
    }
}
