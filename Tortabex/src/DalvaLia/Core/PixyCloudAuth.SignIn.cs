using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace DalvaLia.Core;

/// <summary>
/// Pixy Cloud's sign-in, balance and support calls.
/// <para>
/// The read calls are best-effort by design: a fetch that is down or slow
/// yields null or zero instead of an error.
/// </para>
/// </summary>
public static partial class PixyCloudAuth
{
    /// <summary>
    /// Exchanges the emailed sign-in code in <paramref name="password"/> for a session token, saving the email and
    /// token into <paramref name="settings"/> (and to the settings file when
    /// <paramref name="persist"/>). Returns the display name, or the email when none is set.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown with a user-facing message on any failure.</exception>
    public static async System.Threading.Tasks.Task<string> SignInAsync(
        string email, string password, Settings settings, bool persist)
    {
        string body = JsonSerializer.Serialize(new
        {
            email = (email ?? string.Empty).Trim(),
            code = password ?? string.Empty,
            device = DeviceFingerprint(),
            deviceName = Environment.MachineName + " - Pixy",
        });

        using var response = await PostJsonAsync(
            PixyCloudLinks.AuthSignInUrl, body, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        AuthResponse? parsed;
        // A non-JSON body, such as a proxy error page, becomes a user-facing message rather than a
        // parser exception.
        try { parsed = JsonSerializer.Deserialize<AuthResponse>(raw, JsonOptions); }
        catch (Exception) { throw new InvalidOperationException("Pixy Cloud sent an unreadable reply."); }

        // A 2xx without a token is still a failure. The server's error text is passed to the user
        // when present.
        if (!response.IsSuccessStatusCode || parsed?.Token == null)
        {
            // This distinct exception lets the caller prompt for a fresh code instead of showing a
            // plain error.
            if (parsed?.NeedsCodeSignIn == true)
                throw new NeedsCodeSignInException(
                    parsed.Error ?? "Enter your email and a fresh sign-in code.");
            throw new InvalidOperationException(parsed?.Error ?? "Could not sign in.");
        }

        // The stored email is trimmed and lower-cased, so the display-name fallback below returns
        // that form, not what the user typed.
        settings.CloudEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
        // The server does not return the token's issue time, so the local clock stands in for it.
        settings.CloudTokenIssuedAt = DateTime.UtcNow;
        // A successful sign-in also moves the install onto the current cloud endpoint.
        settings.PublishEndpoint = PixyCloudLinks.PublishEndpoint;
        // The token is set in memory before saving, so a failed save still leaves this session
        // signed in until restart.
        settings.PublishToken = parsed.Token;
        if (persist && !settings.Save())
            throw new InvalidOperationException("Signed in, but the new token could not be saved.");

        return string.IsNullOrWhiteSpace(parsed.DisplayName) ? settings.CloudEmail! : parsed.DisplayName!;
    }

    /// <summary>
    /// Fetches the signed-in account's Pixel balance, or <c>null</c> when it
    /// cannot be read - the caller decides what an unreadable balance means.
    /// </summary>
    public static async System.Threading.Tasks.Task<PixelBalance?> GetPixelsAsync(
        Settings settings, System.Threading.CancellationToken ct = default,
        bool includeNoPlan = false, AccountRead? read = null)
    {
        string? token = settings?.EffectivePublishToken;
        // No token is reported as a 401 so callers treat it the same way as a server rejection.
        if (string.IsNullOrWhiteSpace(token)) { read?.Rejected(System.Net.HttpStatusCode.Unauthorized); return null; }

        try
        {
            using var response = await GetAsync(
                PixyCloudLinks.PixelsUrl, ColdStartTimeout, token, ct).ConfigureAwait(false);
            // A 403 is a real answer and carries a payload acted on below.
            if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.Forbidden)
            { read?.Rejected(response.StatusCode); return null; }

            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            PixelsResponse? parsed = JsonSerializer.Deserialize<PixelsResponse>(raw, JsonOptions);
            DateTime? dataDeleteAt = null;
            // The deletion date is parsed before the success check because the 403 branch needs it
            // too. Timestamps without a zone are read as UTC.
            if (parsed != null && DateTime.TryParse(
                    parsed.DataDeleteAt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out DateTime stamp))
                dataDeleteAt = stamp;
            if (!response.IsSuccessStatusCode || parsed == null || !parsed.Success)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    if (string.Equals(parsed?.Error, "NoActiveCloudAccess",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // An expired plan with a scheduled deletion date is reported as lapsed so
                        // the caller can warn before data goes; without a date, "no plan" is only
                        // surfaced when the caller asked for it.
                        if (dataDeleteAt.HasValue)
                            return new PixelBalance { Lapsed = true, DataDeleteAt = dataDeleteAt };
                        if (includeNoPlan)
                            return new PixelBalance { ConfirmedNoPlan = true };
                    }
                }
                // A 2xx reply that failed to parse or reported failure is a read failure; any
                // other status is a rejection the caller can tell apart.
                if (response.IsSuccessStatusCode) read?.Failed(null); else read?.Rejected(response.StatusCode);
                return null;
            }
            // Every counter must be present and non-negative; one bad field rejects the whole
            // balance rather than showing partial numbers. The long sum keeps allowance plus
            // top-up from wrapping, e.g. 2,000,000,000 + 500,000,000 overflows int and is refused.
            if (parsed.Balance is not int balance || balance < 0
                || parsed.Allowance is not int allowance || allowance < 0
                || parsed.Topup is not int topupRaw || topupRaw < 0
                || parsed.Used is not int used || used < 0
                || (parsed.TopupUsed is int topupUsedRaw && topupUsedRaw < 0)
                || (long)allowance + topupRaw > int.MaxValue)
            { read?.Failed(null); return null; }

            DateTime? renewsAt = null;
            // Unlike the deletion date, this parse uses the current culture and local time, so the
            // same string can yield a different value on another machine.
            if (DateTime.TryParse(parsed.RenewsAt, out DateTime parsedRenews)) renewsAt = parsedRenews;
            return new PixelBalance
            {
                Balance = balance,
                Allowance = allowance + topupRaw,
                MonthlyAllowance = allowance,
                Topup = Math.Max(0, topupRaw - (parsed.TopupUsed ?? 0)),
                Used = used,
                RenewsAt = renewsAt,
                Plan = parsed.Plan,
                Lapsed = parsed.Lapsed
                    || string.IsNullOrWhiteSpace(parsed.Plan),
                DataDeleteAt = dataDeleteAt,
            };
        }
        catch (Exception e) { read?.Failed(e); return null; }
    }

    /// <summary>
    /// Best-effort slide of the session deadline, so staying in Revit keeps an
    /// account signed in. A 401 or 403 forgets the token.
    /// </summary>
    public static async System.Threading.Tasks.Task RefreshTokenAsync(Settings settings)
    {
        if (!IsSignedIn(settings)) return;
        // Refreshing only runs once the deadline helper says it is due, so frequent calls cost no
        // network traffic.
        if (!Tortabex.AuthorizationDeadline.RefreshDue(
                TokenExpiry(settings.EffectivePublishToken), settings.CloudTokenIssuedAt,
                DateTime.UtcNow, RefreshAfter))
            return;

        HttpResponseMessage? response;
        try
        {
            response = await PostJsonAsync(
                PixyCloudLinks.AuthRefreshUrl, "{}", TimeSpan.FromSeconds(15),
                settings.EffectivePublishToken).ConfigureAwait(false);
        }
        catch (Exception) { return; }

        using (response)
        {
            // Only an explicit 401 or 403 signs the user out; network errors and other statuses
            // keep the token for a later try.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            { ForgetToken(settings); return; }
            if (!response.IsSuccessStatusCode) return;

            try
            {
                string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                AuthResponse? parsed = JsonSerializer.Deserialize<AuthResponse>(raw, JsonOptions);
                // A success reply without a token leaves the current token and its issue time
                // untouched.
                if (parsed?.Token == null) return;
                settings.PublishToken = parsed.Token;
                settings.CloudTokenIssuedAt = DateTime.UtcNow;
                // The save result is ignored; the new token stays in memory for this session
                // either way.
                settings.Save();
            }
            catch (Exception) { /* best-effort housekeeping */ }
        }
    }

    /// <summary>
    /// Fetches this account's support conversation, or <c>null</c> when it
    /// cannot be read.
    /// </summary>
    public static async System.Threading.Tasks.Task<List<SupportMessage>?> GetSupportThreadAsync(Settings settings)
    {
        try
        {
            string? query = SupportAuthQuery(settings);
            // Without usable support credentials nothing is sent and the thread reads as
            // unavailable.
            if (query == null) return null;

            using var response = await GetAsync(
                PixyCloudLinks.SupportThreadUrl + query, SupportTimeout,
                settings?.EffectivePublishToken, SupportAuthHeaders(settings)).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            SupportThreadResponse? parsed = JsonSerializer.Deserialize<SupportThreadResponse>(raw, JsonOptions);
            if (parsed == null || !parsed.Success) return null;
            // A successful reply with no message list means an empty conversation, which differs
            // from null for unreadable.
            return parsed.Messages ?? new List<SupportMessage>();
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Counts the unread support replies, or zero when the count cannot be read.
    /// </summary>
    public static async System.Threading.Tasks.Task<int> GetSupportUnreadAsync(Settings settings)
    {
        try
        {
            string? query = SupportAuthQuery(settings);
            if (query == null) return 0;

            using var response = await GetAsync(
                PixyCloudLinks.SupportUnreadUrl + query, SupportTimeout,
                settings?.EffectivePublishToken, SupportAuthHeaders(settings)).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return 0;

            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A missing count or null body reads as zero, the same as any failure.
            return JsonSerializer.Deserialize<SupportUnreadResponse>(raw, JsonOptions)?.Unread ?? 0;
        }
        catch (Exception) { return 0; }
    }
}
