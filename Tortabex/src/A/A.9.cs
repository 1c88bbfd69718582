/*
 * Settles trial reservations recorded in the run journal against the server, and refreshes a
 * tool's cached license after online validation. SettleTrialRunsAsync walks a session's journal
 * entries oldest first. By each entry's state it calls SettleReservationAsync to commit or
 * release, or RecoverScanConfirmAsync to query a confirmation of unknown outcome. It stops at the
 * first entry that cannot be settled, so later entries stay journalled. Entries leave the journal
 * when the server accepts, reports the operation unsupported, or nothing is left to settle;
 * CommitHeldReservationAsync and RevalidateToolLicenseAsync work from server responses rather than
 * the journal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Tortabex;

namespace A
{
    public static partial class A
    {
        /// <summary>
        /// Resolves a trial reservation recorded in the run journal: commits it
        /// or returns it to the pool.
        /// </summary>
        public static async Task<bool> SettleReservationAsync(string trialKey, string requestId, bool commit)
        {
            // A missing journal entry counts as already settled, so repeated calls for the same
            // request return true without contacting the server.
            Tortabex.TrialRunJournal.Entry j = Tortabex.TrialRunJournal.Get(requestId);
            if (j == null) return true;
            // An entry with no reservation id has nothing to commit or release, so it is dropped
            // and reported settled.
            if (string.IsNullOrEmpty(j.ReservationId))
            {
                Tortabex.TrialRunJournal.Remove(requestId);
                return true;
            }
            var body = new Dictionary<string, object> { [bva.epy.bHb()] = j.ReservationId };
            // A release (commit false) adds an extra field to the body, while a commit sends the
            // reservation id alone.
            if (!commit) body[bva.epy.sX()] = bva.epy.bHe();
            // The endpoint follows commit, and the entry's own recorded tool is sent, not any tool
            // of the caller.
            var r = await SendChecked(commit ? bva.epy.bHf() : bva.epy.bHF(),
                trialKey, j.Tool, body).ConfigureAwait(false);
            if (r.Kind == cje.Ok)
            {
                a(r);
                Tortabex.TrialRunJournal.Remove(requestId);
                return true;
            }
            // Unsupported is treated like success and the entry is removed, so a server without
            // this operation does not leave entries stuck in the journal.
            if (r.Kind == cje.Unsupported) { Tortabex.TrialRunJournal.Remove(requestId); return true; }
            // A refusal's outcome is decided by H; any other kind, such as Failed, returns false
            // and keeps the entry for a later pass.
            if (r.Kind == cje.Refused)
                return H(requestId, r.Reason);
            return false;
        }
        /// <summary>
        /// Recovers a scan confirmation whose outcome is unknown: asks the server about
        /// the request and returns a reservation still registered under it.
        /// </summary>
        internal static async Task<bool> RecoverScanConfirmAsync(string trialKey, Tortabex.TrialRunJournal.Entry j)
        {
            // The lookup goes by request id, because whether a reservation was ever created for
            // this confirmation is not known.
            var r = await SendChecked(bva.epy.bHG(), trialKey, j.Tool, new Dictionary<string, object> { [bva.epy.beK()] = j.RequestId }).ConfigureAwait(false);
            if (r.Kind == cje.Unsupported)
            {
                Tortabex.TrialRunJournal.Remove(j.RequestId);
                return true;
            }
            if (r.Kind == cje.Ok)
            {
                // If the response carries no registration object with both a reservation id and a
                // tool, nothing is held and the entry is removed below.
                if (r.Root.TryGetProperty(bva.epy.bHg(), out JsonElement reg)
                    && reg.ValueKind == JsonValueKind.Object
                    && reg.TryGetProperty(bva.epy.bHb(), out JsonElement resId)
                    && reg.TryGetProperty(bva.epy.sY(), out JsonElement toolEl))
                {
                    // The release is sent only when the registration echoes this entry's request
                    // id, compared case-insensitively; a missing or different id returns false and
                    // keeps the entry.
                    if (reg.TryGetProperty(bva.epy.beK(), out JsonElement reqEl)
                        && reqEl.ValueKind == JsonValueKind.String
                        && string.Equals(reqEl.GetString(), j.RequestId, StringComparison.OrdinalIgnoreCase))
                    {
                        // The held reservation is released, not committed, using the tool the
                        // server reported rather than the journalled one.
                        var rel = await SendChecked(bva.epy.bHF(), trialKey,
                            toolEl.GetString(), new Dictionary<string, object> { [bva.epy.bHb()] = resId.GetString(), [bva.epy.sX()] = bva.epy.bHe() }).ConfigureAwait(false);
                        // Ok and Unsupported both fall through to removing the entry; only Failed
                        // and Refused return early.
                        if (rel.Kind == cje.Failed) return false;
                        if (rel.Kind == cje.Refused) return H(j.RequestId, rel.Reason);
                        if (rel.Kind == cje.Ok) a(rel);
                    }
                    else
                    {
                        return false;
                    }
                }
                Tortabex.TrialRunJournal.Remove(j.RequestId);
                return true;
            }
            if (r.Kind == cje.Refused)
                return H(j.RequestId, r.Reason);
            return false;
        }
        /// <summary>Settles every journalled run of the given trial key, oldest first.</summary>
        public static async Task<bool> SettleTrialRunsAsync(string trialKey, string currentTool)
        {
            string session = Tortabex.TrialRunJournal.KeyOf(trialKey);
            // ToList snapshots the entries before iterating, since settling removes entries from
            // the journal during the loop.
            foreach (var j in Tortabex.TrialRunJournal.Entries(session).OrderBy(x => x.CreatedUtc).ToList())
            {
                // A recent run of the current tool in this session keeps its reservation.
                bool settlable = j.Session == TrialSessionId;
                // Example: with currentTool X, an entry of tool X from this session in this state,
                // touched less than TrialRunReuseWindow ago, is skipped and stays journalled.
                if (settlable && j.State == bva.epy.bgC()
                    && j.Tool == currentTool
                    && DateTime.UtcNow - j.TouchedUtc < TrialRunReuseWindow)
                    continue;
                bool settled;
                if (j.State == bva.epy.Uo())
                    settled = await SettleReservationAsync(trialKey, j.RequestId, commit: true).ConfigureAwait(false);
                else if (j.State == bva.epy.UP())
                    settled = await SettleReservationAsync(trialKey, j.RequestId, commit: false).ConfigureAwait(false);
                else if (j.State == bva.epy.bHc())
                    settled = await RecoverScanConfirmAsync(trialKey, j).ConfigureAwait(false);
                else if (settlable)
                    settled = await SettleReservationAsync(trialKey, j.RequestId, commit: false).ConfigureAwait(false);
                else
                    settled = await SettleReservationAsync(trialKey, j.RequestId, commit: true).ConfigureAwait(false);
                // A scan-confirm entry that could not be recovered and is older than
                // StaleReserveAge is logged and dropped, so it does not make every later settle
                // return false.
                if (!settled && j.State == bva.epy.bHc()
                    && DateTime.UtcNow - j.CreatedUtc > StaleReserveAge)
                {
                    PixyLicenseDiagnosticsLog.TryAppend($"recover: abandoning stale scan-confirm {j.RequestId[..8]} ({j.Tool}, "
                       + $"{(DateTime.UtcNow - j.CreatedUtc).TotalMinutes:0}m old)");
                    Tortabex.TrialRunJournal.Remove(j.RequestId);
                    settled = true;
                }
                if (settled) continue;
                // The first unsettled entry ends the pass with false, leaving newer entries
                // untouched until the next call.
                return false;
            }
            return true;
        }
        /// <summary>Commits the reservation a refusal reports as still held.</summary>
        public static async Task<bool> CommitHeldReservationAsync(string trialKey, string canonicalTool, cjf refusal)
        {
            // The tool falls back to canonicalTool when the held object lacks a string tool;
            // without a reservation id the method returns false and sends nothing.
            string reservationId = null;
            string tool = canonicalTool;
            if (refusal.Root.TryGetProperty(bva.epy.bHI(), out JsonElement held) && held.ValueKind == JsonValueKind.Object)
            {
                if (held.TryGetProperty(bva.epy.bHb(), out JsonElement resId))
                    reservationId = resId.GetString();
                if (held.TryGetProperty(bva.epy.sY(), out JsonElement toolEl) && toolEl.ValueKind == JsonValueKind.String)
                    tool = toolEl.GetString();
            }
            if (string.IsNullOrEmpty(reservationId)) return false;
            var r = await SendChecked(bva.epy.bHf(), trialKey, tool,
                new Dictionary<string, object> { [bva.epy.bHb()] = reservationId }).ConfigureAwait(false);
            if (r.Kind == cje.Ok)
            {
                a(r);
                return true;
            }
            // A refusal's result is decided by aI on its reason; any other kind returns false.
            return r.Kind == cje.Refused && aI(r.Reason);
        }
        /// <summary>Validates a tool's stored license again and refreshes the cached licenses.</summary>
        public static async Task<LicenseValidationResult> RevalidateToolLicenseAsync(string canonicalToolName)
        {
            string tool = GetCanonicalToolName(canonicalToolName);
            // Bypassed tools and missing or blank license keys return null without any network
            // call, the same value the catch below returns.
            if (IsToolCheckBypassed(tool)) return null;
            EnsureLicensesLoaded();
            ToolLicense license = ResolveValidationLicense(tool);
            if (license == null || string.IsNullOrWhiteSpace(license.LicenseKey)) return null;
            try
            {
                LicenseValidationResult result = await ValidateLicenseOnlineAsync(license, accountEmailOverride: null).ConfigureAwait(false);
                // An invalid result is always returned, but the cached license is revoked only for
                // definitive failures, and the status cache is cleared and the message surfaced
                // only for license-ending results.
                if (!result.IsValid)
                {
                    if (IsDefinitiveFailure(result))
                        RevokeCachedLicense(license.LicenseKey, result);
                    if (IsLicenseEndingResult(result))
                    {
                        _licenseStatusCache.Clear();
                        if (!string.IsNullOrWhiteSpace(result.Message))
                            LastErrorMessage = result.Message;
                    }
                    return result;
                }
                lock (_cacheLock)
                {
                    // Every cached entry holding the same key (ordinal compare) is updated, so
                    // several tools sharing one license stay consistent.
                    foreach (var kv in _cachedLicenses)
                    {
                        if (kv.Value != null && string.Equals(kv.Value.LicenseKey, license.LicenseKey, StringComparison.Ordinal))
                        {
                            _lastValidationTime.AddOrUpdate(kv.Key, DateTime.UtcNow, (key, old) => DateTime.UtcNow);
                            kv.Value.ExpiryDate = result.ExpirationDate;
                            kv.Value.IsLifetime = result.IsLifetime;
                            if (!string.IsNullOrWhiteSpace(result.PlanType))
                                kv.Value.PlanType = result.PlanType;
                        }
                    }
                    // A failed save is swallowed, so the in-memory update stands and the valid
                    // result is still returned.
                    try
                    {
                        SaveLicenses();
                    }
                    catch
                    {
                    }
                }
                // A default timestamp means the server sent none, and the stored server time is
                // then left as it was.
                if (result.ServerTimestamp != default(DateTime))
                    global::Tortabex.Security.ServerTimeVerifier.UpdateServerTime(result.ServerTimestamp);
                PixyTrialUiState.SyncFromValidationResult(result, license.LicenseKey);
                return result;
            }
            catch (Exception)
            {
                // Any exception, including a failed online check, yields null rather than
                // propagating.
                return null;
            }
        }
    }
}
