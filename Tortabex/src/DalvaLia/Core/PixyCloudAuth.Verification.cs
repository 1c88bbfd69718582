/*
 * Tracks the outcome of one account read: AccountRead turns HTTP status codes and exceptions into
 * AccountIdentity issue strings and decides whether a previously read value may still be shown. It
 * also parses a password flag and compares two sessions. The PixyCloudAuth part signs in by
 * posting an email and code with a device fingerprint, then writes the returned token, lowercased
 * email, issue time and endpoint into Settings. Its other method submits a support verification
 * code and stores the returned ticket. Sign-in failures throw InvalidOperationException, while
 * support verification reports failure through an (ok, error) tuple.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaLia.Core
{
    public sealed class AccountRead
    {
        private const string Network = "Connection unavailable. Refresh to retry.";
        private const string Service = "Account service unavailable. Refresh to retry.";

        internal AccountRead(CancellationToken token) => _token = token;

        private readonly CancellationToken _token;
        internal CancellationToken Token => _token;

        private string _issue;
        /// <summary>
        /// Set only through Rejected and Failed; null means no issue has been recorded.
        /// </summary>
        internal string Issue { get => _issue; private set => _issue = value; }

        /// <summary>
        /// Only connection or service issues allow falling back to the last value; expired access,
        /// denied access and unreadable responses do not.
        /// </summary>
        internal bool CanUseLastValue =>
            Issue == AccountIdentity.ConnectionIssue || Issue == AccountIdentity.AccountServiceIssue;

        /// <summary>
        /// 401 maps to expired access and 403 to denied access; any other status, such as 404 or
        /// 500, counts as a service issue.
        /// </summary>
        internal void Rejected(System.Net.HttpStatusCode status)
        {
            Issue = status == System.Net.HttpStatusCode.Unauthorized ? AccountIdentity.AccessExpiredIssue
                : status == System.Net.HttpStatusCode.Forbidden ? AccountIdentity.AccessDeniedIssue
                : AccountIdentity.AccountServiceIssue;
        }

        /// <summary>
        /// HttpClient timeouts surface as TaskCanceledException, an OperationCanceledException, so
        /// they count as connection issues; any other exception, or none, means the account is
        /// unreadable.
        /// </summary>
        internal void Failed(Exception error = null)
        {
            Issue = error is HttpRequestException || error is OperationCanceledException
                ? AccountIdentity.ConnectionIssue
                : AccountIdentity.AccountUnreadableIssue;
        }

        /// <summary>
        /// Requires a root object whose "has" is literally true and whose "hasPassword" is a
        /// boolean: {"has":true,"hasPassword":false} returns false, while {"has":false} throws.
        /// </summary>
        internal static bool HasPassword(string json)
        {
            using var response = JsonDocument.Parse(json);
            if (response.RootElement.ValueKind != JsonValueKind.Object
                || !response.RootElement.TryGetProperty("has", out var defined)
                || defined.ValueKind != JsonValueKind.True
                || !response.RootElement.TryGetProperty("hasPassword", out var value)
                || (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False))
                throw new InvalidOperationException("Account protection is unavailable");
            return value.GetBoolean();
        }

        internal static bool SameSession(string email, string credential, string currentEmail, string currentCredential)
        {
            return string.Equals(email, currentEmail, StringComparison.OrdinalIgnoreCase)
                && string.Equals(credential, currentCredential, StringComparison.Ordinal);
        }
    }

    
    public static partial class PixyCloudAuth
    {
        public static async Task<string> VerifyAsync(string email, string code, Settings settings, bool persist = true)
        {
            // Null email or code are sent as empty strings, after trimming.
            var payload = JsonSerializer.Serialize(new
            {
                email = (email ?? string.Empty).Trim(),
                code = (code ?? string.Empty).Trim(),
                device = DeviceFingerprint(),
                label = Environment.MachineName + " \u00b7 Revit"
            });

            using var response = await PostJsonAsync("auth/verify-code", payload, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            AuthResponse auth;
            // The body is read before the status is checked, so an error response can still supply
            // its Error text.
            try { auth = JsonSerializer.Deserialize<AuthResponse>(json, JsonOptions); }
            catch (Exception) { throw new InvalidOperationException("kb_safety server sent an unreadable response"); }

            // Success needs both a success status and a token; the server's error text is
            // preferred over the generic message.
            if (!response.IsSuccessStatusCode || auth?.Token == null)
                throw new InvalidOperationException(auth?.Error ?? "Code rejected");

            // The email is stored lowercased, although the request sent it only trimmed.
            settings.CloudEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
            settings.CloudTokenIssuedAt = DateTime.UtcNow;
            // Signing in always targets this account service, so adopt that endpoint
            settings.PublishEndpoint = Endpoint;
            settings.PublishToken = auth.Token;
            // With persist false, the changes stay in memory only; when Save fails, the fields
            // above have already changed on the settings object.
            if (persist && !settings.Save())
            {
                throw new InvalidOperationException(
                    "We could not retain your session on this computer. Please check local application settings access and sign in again.");
            }
            return string.IsNullOrWhiteSpace(auth.DisplayName) ? settings.CloudEmail : auth.DisplayName;
        }

        public static async Task<(bool ok, string error)> SubmitSupportVerificationAsync(string email, string code, Settings settings)
        {
            try
            {
                using var response = await PostJsonAsync("auth/support-verify", JsonSerializer.Serialize(new
                {
                    email = email ?? string.Empty,
                    code = code ?? string.Empty
                }), SupportTimeout).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var parsed = JsonSerializer.Deserialize<SupportTicketResponse>(json, JsonOptions);
                if (response.IsSuccessStatusCode && parsed != null && parsed.Success && !string.IsNullOrWhiteSpace(parsed.Ticket_token))
                {
                    // A failed save is ignored, so success is returned with the ticket held only
                    // in memory.
                    settings.SupportTicketToken = parsed.Ticket_token;
                    settings.SupportTicketEmail = email ?? string.Empty;
                    try { settings.Save(); } catch {}
                    SupportVerificationPending = false;
                    return (true, null);
                }
                return (false, parsed?.Error ?? "Verification failed. Please try again.");
            }
            catch (Exception ex) { return (false, "Connection error: " + ex.Message); }
        }
    }
}
