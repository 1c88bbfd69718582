using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalvaLia.Core;

/// <summary>
/// What the account window and the out-of-pixels window read from the cloud half besides the
/// account calls: brand colours, the text table, the plan catalogue and the browser hand-offs
/// (checkout, dashboard), and the session calls the account card makes.
/// The text table's strings are not in the repo: T returns its key. The plan catalogue is not in
/// the repo either: no plan is offered. Checkout only opens the shop's page in the browser; a
/// purchase counts only once the service reports it (nothing here marks an account paid).
/// </summary>
public static partial class PixyCloudAuth
{
    public const string AppName = "Pixy";

    public const string BrandNavy = "#00134C";
    public const string BrandNavyHot = "#0A2470";
    public const string BrandAccent = "#CF305D";
    public const string BrandAccentHot = "#B02449";
    public const string BrandMuted = "#5C6B93";
    public const string BrandLine = "#DFE6F4";
    public const string BrandSurface = "#FFFFFF";
    public const string BrandSurfaceSoft = "#F4F7FD";

    /// <summary>The hidden text table: returns the key itself.</summary>
    public static string T(string key) => key;

    /// <summary>The subscription plans on offer. The catalogue is not in the repo: none.</summary>
    public static readonly PlanInfo[] Plans = Array.Empty<PlanInfo>();

    /// <summary>A plan slug as compared: trimmed and lower-cased, empty for none.</summary>
    public static string NormalizePlanSlug(string slug) => (slug ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>Opens the address in the default browser; a blank address opens nothing.</summary>
    public static void OpenInBrowser(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>Opens the shop's checkout for a plan slug (or product), pre-filled with the e-mail.</summary>
    public static void OpenCheckout(string slug, string email)
        => OpenInBrowser(PixyCloudLinks.PublishEndpoint + "checkout?plan=" + Uri.EscapeDataString(slug ?? string.Empty)
                         + "&email=" + Uri.EscapeDataString(email ?? string.Empty));

    /// <summary>Opens the shop's checkout for a price id, pre-filled with the e-mail.</summary>
    public static void OpenCheckoutPrice(string priceId, string email, string planName)
        => OpenInBrowser(PixyCloudLinks.PublishEndpoint + "checkout?price=" + Uri.EscapeDataString(priceId ?? string.Empty)
                         + "&email=" + Uri.EscapeDataString(email ?? string.Empty)
                         + "&name=" + Uri.EscapeDataString(planName ?? string.Empty));

    /// <summary>Signs out the saved account.</summary>
    public static void SignOut() => SignOut(Settings.Load());

    /// <summary>Ends the session on the service too; best effort, the caller signs out locally anyway.</summary>
    public static async Task TrySignOutServerSideAsync()
    {
        string token = Settings.Load()?.EffectivePublishToken;
        if (string.IsNullOrWhiteSpace(token)) return;
        using var response = await PostJsonAsync(PixyCloudLinks.Api + "auth/sign-out", "{}", TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
    }

    /// <summary>Asks the service to send the verification e-mail again: to the signed-in account,
    /// or, signed out, to the account e-mail a licence on this device is linked to.</summary>
    public static async Task<(bool ok, string message)> TryResendVerificationAsync(string email = null)
    {
        string token = Settings.Load()?.EffectivePublishToken;
        if (string.IsNullOrWhiteSpace(token) && string.IsNullOrWhiteSpace(email)) return (false, AccountIdentity.AccessExpiredIssue);
        try
        {
            string json = string.IsNullOrWhiteSpace(token) ? JsonSerializer.Serialize(new { email = email.Trim() }) : "{}";
            using var response = await PostJsonAsync(PixyCloudLinks.Api + "auth/resend-verification", json, TimeSpan.FromSeconds(15), string.IsNullOrWhiteSpace(token) ? null : token).ConfigureAwait(false);
            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            SupportGenericResponse payload = null;
            try { payload = JsonSerializer.Deserialize<SupportGenericResponse>(raw, JsonOptions); } catch { }
            if (response.IsSuccessStatusCode && payload?.Success == true)
                return (true, "Verification e-mail sent.");
            return (false, payload?.Error ?? AccountIdentity.AccountServiceIssue);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>Confirms a licence's admin transfer with the code the service e-mailed.</summary>
    public static async Task<(bool ok, string message)> ConfirmLicenseAdminTransferAsync(Settings settings, string licenseKey, string code)
    {
        try
        {
            var token = settings?.EffectivePublishToken;
            if (string.IsNullOrWhiteSpace(token)) return (false, AccountIdentity.AccessExpiredIssue);
            var json = JsonSerializer.Serialize(new { licenseKey = licenseKey ?? string.Empty, code = code ?? string.Empty, deviceId = Tortabex.PersistentDeviceId.GetOrCreateDeviceId() });
            using var response = await PostJsonAsync(PixyCloudLinks.Api + "licenses/transfer/confirm", json, TimeSpan.FromSeconds(15), token).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            ReleaseResponse payload = null;
            try { payload = JsonSerializer.Deserialize<ReleaseResponse>(raw, JsonOptions); } catch { }
            if (!response.IsSuccessStatusCode || payload?.Success != true)
                return (false, payload?.Error ?? "The transfer could not be confirmed.");
            return (true, payload.Message ?? "The licence was moved to this device.");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>The account an e-mail belongs to. The service resolves accounts by licence key
    /// (ResolveLicenseAccountAsync), not by e-mail: answers no account.</summary>
    public static Task<LicenseAccount> GetLicenseAccountAsync(string email) => Task.FromResult<LicenseAccount>(null);

    /// <summary>Loads the saved account state (the settings file).</summary>
    public static void EnsureLoaded() => _ = Settings.Load();

    /// <summary>Whether this device is admin-enrolled. No enrolment is kept here: no.</summary>
    public static bool IsAdmin() => false;

    /// <summary>Resets the device's account state for an outage: signs the device out.</summary>
    public static Task ResetForOutageAsync()
    {
        SignOut(Settings.Load());
        return Task.CompletedTask;
    }
}
