/*
 * Calls the cloud account service to deactivate or replace devices, release or transfer a license,
 * resend a license key and send a support request, each by posting a small JSON body through
 * PostJsonAsync with a per-call timeout. Calls that need an account pass the settings'
 * EffectivePublishToken as the bearer and stop early when it is blank. Six methods turn every
 * outcome into an (ok, message) pair, using the server's Error or Message when the reply parses
 * and a fallback text otherwise, while ResendLicenseKeyAsync throws instead. SendWithTimeoutAsync
 * attaches the bearer header and layers a timeout over the caller's cancellation token.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaLia.Core
{
    public static partial class PixyCloudAuth
    {
        public static async Task<(bool ok, string message)> DeactivateDeviceAsync(Settings settings, int deviceId)
        {
            try
            {
                var token = settings?.EffectivePublishToken;
                if (string.IsNullOrWhiteSpace(token)) return (false, bva.epy.bFj());

                var json = JsonSerializer.Serialize(new { deviceId = deviceId });
                using var response = await PostJsonAsync(
                    bva.epy.bFK(),
                    json, TimeSpan.FromSeconds(15), token).ConfigureAwait(false);

                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                ReleaseResponse payload = null;
                // A body that is not valid JSON leaves payload null, so the call falls through to
                // the failure branch with the fixed fallback text instead of throwing.
                try { payload = JsonSerializer.Deserialize<ReleaseResponse>(raw, JsonOptions); } catch { }

                // Both the HTTP status and the payload's Success flag must agree; a 200 reply with
                // Success false or missing still counts as failure.
                if (!response.IsSuccessStatusCode || payload?.Success != true)
                    return (false, payload?.Error ?? "Failed to deactivate the device.");

                // When the server reports that the caller's own device was released, settings are
                // reloaded from storage and signed out only if the stored email (case-insensitive)
                // and token (exact) still match the ones used for this call, so an account stored
                // since the call began stays signed in.
                if (payload.ReleasedSelf)
                {
                    var current = Settings.Load();
                    if (string.Equals(current.CloudEmail, settings.CloudEmail, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(current.EffectivePublishToken, token, StringComparison.Ordinal))
                    {
                        SignOut(current);
                    }
                }

                var msg = payload.Message ?? "Device deactivated. Activate the license on another computer.";
                return (true, msg);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public static async Task<(bool ok, string message)> ReplaceDeviceAsync(Settings settings, int deviceId)
        {
            try
            {
                var token = settings?.EffectivePublishToken;
                if (string.IsNullOrWhiteSpace(token)) return (false, bva.epy.beX());

                // Sends both the device to replace and this machine's persistent id, which
                // GetOrCreateDeviceId creates on first use.
                var json = JsonSerializer.Serialize(new { deviceId = deviceId, currentDeviceId = Tortabex.PersistentDeviceId.GetOrCreateDeviceId() });
                using var response = await PostJsonAsync(
                    bva.epy.bFl(),
                    json, TimeSpan.FromSeconds(15), token).ConfigureAwait(false);

                // Unlike DeactivateDeviceAsync, parsing here is unguarded: a non-JSON body throws
                // into the outer catch and yields the generic message, and success depends only on
                // the payload, not the status code.
                var payload = JsonSerializer.Deserialize<AuthResponse>(
                    await response.Content.ReadAsStringAsync().ConfigureAwait(false), JsonOptions);
                if (payload != null && payload.Success)
                    return (true, bva.epy.bFM());

                return (false, payload?.Error ?? bva.epy.bFm());
            }
            catch (Exception)
            {
                return (false, bva.epy.beZ());
            }
        }

        public static async Task<(bool ok, string message)> ReleaseLicenseAsync(Settings settings, string licenseKey)
        {
            try
            {
                var token = settings?.EffectivePublishToken;
                if (string.IsNullOrWhiteSpace(token)) return (false, bva.epy.bFj());
                // A blank key is rejected locally, before any request is made.
                if (string.IsNullOrWhiteSpace(licenseKey)) return (false, bva.epy.bFN());

                var json = JsonSerializer.Serialize(new { licenseKey = licenseKey });
                using var response = await PostJsonAsync(
                    bva.epy.bFn(),
                    json, TimeSpan.FromSeconds(15), token).ConfigureAwait(false);

                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                ReleaseResponse payload = null;
                try { payload = JsonSerializer.Deserialize<ReleaseResponse>(raw, JsonOptions); } catch { }

                if (!response.IsSuccessStatusCode || payload?.Success != true)
                    return (false, payload?.Error ?? bva.epy.bFO());

                return (true, payload.Message ?? bva.epy.bFo());
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Returns normally only on a success status; every other outcome surfaces as an exception
        /// to the caller, including network errors, which are not caught here.
        /// </summary>
        public static async Task ResendLicenseKeyAsync(string email)
        {
            // A null email is sent as an empty string and surrounding whitespace is trimmed.
            var json = JsonSerializer.Serialize(new { email = (email ?? string.Empty).Trim() });
            using var response = await PostJsonAsync(
                bva.epy.bFP(),
                json, TimeSpan.FromSeconds(30), null).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return;

            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            AuthResponse payload = null;
            try { payload = JsonSerializer.Deserialize<AuthResponse>(raw, JsonOptions); } catch { }
            throw new InvalidOperationException(payload?.Error ?? bva.epy.bFp());
        }

        public static async Task<(bool ok, string message)> TransferLicenseAsync(Settings settings, string licenseKey)
        {
            try
            {
                var token = settings?.EffectivePublishToken;
                if (string.IsNullOrWhiteSpace(token)) return (false, bva.epy.beX());

                // A null license key is replaced by a fixed text so the serialized field is never
                // null.
                var json = JsonSerializer.Serialize(new { licenseKey = licenseKey ?? bva.epy.cD(), deviceId = Tortabex.PersistentDeviceId.GetOrCreateDeviceId() });
                using var response = await PostJsonAsync(
                    bva.epy.bFQ(),
                    json, TimeSpan.FromSeconds(15), token).ConfigureAwait(false);

                var payload = JsonSerializer.Deserialize<AuthResponse>(
                    await response.Content.ReadAsStringAsync().ConfigureAwait(false), JsonOptions);
                if (payload != null && payload.Success)
                    return (true, bva.epy.bFq());

                return (false, payload?.Error ?? bva.epy.bFR());
            }
            catch (Exception)
            {
                return (false, bva.epy.beZ());
            }
        }

        public static async Task<(bool ok, string message)> SendSupportTicketAsync(string email)
        {
            try
            {
                var json = JsonSerializer.Serialize(new { email = email ?? bva.epy.cD() });
                using var response = await PostJsonAsync(
                    bva.epy.bFr(),
                    json, SupportTimeout, null).ConfigureAwait(false);
                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var payload = JsonSerializer.Deserialize<SupportGenericResponse>(raw, JsonOptions);
                if (response.IsSuccessStatusCode && payload != null && payload.Success) return (true, null);
                return (false, payload?.Error ?? bva.epy.bFS());
            }
            catch (Exception ex)
            {
                // The exception text is appended to a fixed prefix, so the user sees the
                // underlying cause.
                return (false, bva.epy.bFs() + ex.Message);
            }
        }

        private static async Task<HttpResponseMessage> SendWithTimeoutAsync(HttpRequestMessage request, string bearer, TimeSpan timeout, CancellationToken ct)
        {
            if (!string.IsNullOrWhiteSpace(bearer))
                request.Headers.Authorization = new AuthenticationHeaderValue(bva.epy.LT(), bearer);

            // The linked source fires on either the caller's token or the timeout; for example,
            // with a 15-second timeout and a caller token that never fires, cts cancels after 15
            // seconds.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            // The request is disposed once the send finishes or fails, so it cannot be sent again.
            using (request)
            {
                try
                {
                    return await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TaskCanceledException($"{bva.epy.bFT()}{request.RequestUri}{bva.epy.bFt()}");
                }
            }
        }
    }
}
