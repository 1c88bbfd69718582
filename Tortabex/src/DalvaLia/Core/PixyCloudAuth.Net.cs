using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaLia.Core;

/// <summary>Why an account read failed, as shown by the Account window.</summary>
public static class AccountIdentity
{
    public const string ConnectionIssue = "Connection unavailable. Refresh to retry.";
    public const string AccountServiceIssue = "Account service unavailable. Refresh to retry.";
    public const string AccessExpiredIssue = "Your session has expired. Sign in again.";
    public const string AccessDeniedIssue = "This account has no access to that.";
    public const string AccountUnreadableIssue = "The account could not be read.";
}

/// <summary>The service wants a fresh emailed sign-in code rather than the one given.</summary>
public sealed class NeedsCodeSignInException : InvalidOperationException
{
    public NeedsCodeSignInException(string message) : base(message) { }
}

/// <summary>
/// The HTTP plumbing, session and support credentials the account calls share. Signed in means a
/// session token is held; the sign-in gate (EnsureToken) passes only once the service's account
/// read confirms the account.
/// </summary>
public static partial class PixyCloudAuth
{
    private static string Endpoint => PixyCloudLinks.PublishEndpoint;
    private static string DevicesUrl => PixyCloudLinks.Api + "devices";
    private static string LicensesUrl => PixyCloudLinks.Api + "licenses";
    private static string LicenseDevicesUrl => PixyCloudLinks.Api + "licenses/devices";
    private static string ProfileUrl => PixyCloudLinks.Api + "auth/profile";
    private static string EmailFromLicenseUrl => PixyCloudLinks.Api + "licenses/email";
    private static string AttachmentUrl => PixyCloudLinks.PublishEndpoint + "api/support/attachment/";
    private const string MachineIdHeader = "X-Machine-Id";

    private static readonly TimeSpan SupportTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ColdStartTimeout = TimeSpan.FromSeconds(45);
    /// <summary>How long a session token is used before it is slid forward.</summary>
    private static readonly TimeSpan RefreshAfter = TimeSpan.FromDays(1);

    private static readonly HttpClient Http = new HttpClient { BaseAddress = string.IsNullOrEmpty(PixyCloudLinks.Api) ? null : new Uri(PixyCloudLinks.Api), Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Set while a support e-mail waits for its verification code.</summary>
    public static bool SupportVerificationPending { get; private set; }

    public static bool IsSignedIn(Settings settings) => !string.IsNullOrWhiteSpace(settings?.EffectivePublishToken);

    /// <summary>
    /// The settings once the account read (the profile) confirms the signed-in account; a token
    /// alone is no account. Otherwise the user is told to sign in from the Account window and null
    /// comes back, so the caller goes no further.
    /// </summary>
    public static Settings EnsureToken(Settings settings, IntPtr owner)
    {
        if (IsSignedIn(settings) && Task.Run(() => GetAccountProfileAsync(settings)).GetAwaiter().GetResult() != null) return settings;
        DalvaLia.UI.TortabexDialog.Show(DalvaLia.UI.AppT.PanelTitle, "Sign in to your Pixy account first (User Account on the Pixy tab).");
        return null;
    }

    /// <summary>Drops the session token and saves.</summary>
    public static void SignOut(Settings settings) => ForgetToken(settings);

    private static void ForgetToken(Settings settings)
    {
        if (settings == null) return;
        settings.PublishToken = string.Empty;
        settings.CloudTokenIssuedAt = null;
        settings.Save();
    }

    public static string DeviceFingerprint() => Tortabex.DeviceFingerprintHelper.GenerateEnhancedFingerprint();

    /// <summary>The token's "exp" claim (a JWT payload), or null when it has none.</summary>
    private static DateTime? TokenExpiry(string token)
        => TokenClaim(token, "exp") is { ValueKind: JsonValueKind.Number } exp
            ? DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()).UtcDateTime
            : null;

    /// <summary>The token's "sub" claim, or null.</summary>
    private static string TokenSubject(string token)
        => TokenClaim(token, "sub") is { ValueKind: JsonValueKind.String } sub ? sub.GetString() : null;

    private static JsonElement? TokenClaim(string token, string claim)
    {
        try
        {
            string[] parts = (token ?? string.Empty).Split('.');
            if (parts.Length < 2) return null;
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            return doc.RootElement.TryGetProperty(claim, out var value) ? value.Clone() : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The first of the values that looks like an e-mail address, else empty.</summary>
    private static string FirstEmailLike(params string[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value) && value.Contains('@')) return value.Trim().ToLowerInvariant();
        return string.Empty;
    }

    /// <summary>The query naming the support ticket's e-mail, or null when there are no support
    /// credentials (neither a session nor a ticket).</summary>
    private static string SupportAuthQuery(Settings settings)
    {
        if (settings == null) return null;
        bool ticket = !string.IsNullOrWhiteSpace(settings.SupportTicketToken);
        if (!ticket && !IsSignedIn(settings)) return null;
        string email = ticket ? settings.SupportTicketEmail : settings.CloudEmail;
        return "?email=" + Uri.EscapeDataString(email ?? string.Empty);
    }

    private static IEnumerable<KeyValuePair<string, string>> SupportAuthHeaders(Settings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings?.SupportTicketToken))
            yield return new KeyValuePair<string, string>("X-Support-Ticket", settings.SupportTicketToken);
    }

    private static Task<HttpResponseMessage> PostJsonAsync(string url, string json, TimeSpan timeout, string bearer = null, CancellationToken ct = default)
        => SendWithTimeoutAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json") }, bearer, timeout, ct);

    private static Task<HttpResponseMessage> GetAsync(string url, TimeSpan timeout, string bearer, CancellationToken ct = default)
        => SendWithTimeoutAsync(new HttpRequestMessage(HttpMethod.Get, url), bearer, timeout, ct);

    private static Task<HttpResponseMessage> GetAsync(string url, TimeSpan timeout, string bearer, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken ct = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var header in headers ?? Array.Empty<KeyValuePair<string, string>>())
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return SendWithTimeoutAsync(request, bearer, timeout, ct);
    }

    private static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, TimeSpan timeout, string bearer, CancellationToken ct = default)
        => SendWithTimeoutAsync(request, bearer, timeout, ct);
}
