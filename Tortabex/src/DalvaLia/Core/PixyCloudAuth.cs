/*
 * Reads account data from the cloud service for the signed-in user: registered devices,
 * licence-linked devices, licences, the profile and the email tied to a licence key, plus
 * downloading support attachments. Each method takes a bearer token from settings and sends one
 * request through shared helpers (GetAsync, PostJsonAsync, SendAsync). It checks the HTTP status,
 * deserializes the body with the shared JsonOptions and copies the wire DTO into a plain result
 * object. Methods given an AccountRead say why they return null: Rejected carries a status code
 * for a missing token or non-success response, and Failed carries an exception or null. Errors
 * inside the try blocks are caught and become a null result.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


namespace DalvaLia.Core;

/// <summary>
/// The cloud-half accessor backing the Account window. Reads the caller's
/// registered devices, licences and profile on their Pixy Cloud account.
///
/// Failures are surfaced via the optional AccountRead callbacks so the
/// Account window can show a "couldn't load (reason)" toast.
/// </summary>
public static partial class PixyCloudAuth
{
    public static async Task<DeviceList?> ListMyDevicesAsync(Settings settings, AccountRead? read = null)
    {
        // A null settings object and a missing token both become an empty string, so the check
        // below handles both cases. It reports a 401 without making any network call.
        var token = settings?.EffectivePublishToken ?? "";
        if (string.IsNullOrWhiteSpace(token))
        {
            read?.Rejected(HttpStatusCode.Unauthorized);
            return null;
        }
        try
        {
            // CancellationToken is forwarded so the Account window's
            // "abandon stale request" token can kill the HTTP work too.
            using var response = await GetAsync(DevicesUrl, TimeSpan.FromSeconds(15), token, read?.Token ?? default)
                                        .ConfigureAwait(false);
            // A non-success status such as 403 goes to Rejected with the real code. This keeps
            // server refusals apart from parse and payload failures, which go to Failed.
            if (!response.IsSuccessStatusCode)
            {
                read?.Rejected(response.StatusCode);
                return null;
            }
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var dto = JsonSerializer.Deserialize<DevicesResponse>(body, JsonOptions);
            // A 200 response whose payload says success=false or has no devices array counts as a
            // failure. Failed gets null because there is no exception to pass.
            if (dto == null || !dto.Success || dto.Devices == null) { read?.Failed(null); return null; }

            // MaxDevices and ActiveCount are copied as the server sends them. They are not
            // recomputed from the device entries.
            var list = new DeviceList { MaxDevices = dto.MaxDevices, ActiveCount = dto.ActiveCount };
            if (dto.Devices != null)
                foreach (var d in dto.Devices)
                    list.Devices.Add(new CloudDevice
                    {
                        Id = d.Id,
                        Name = d.Name ?? "(unknown device)",
                        Status = d.Status ?? "UNKNOWN",
                        LastSeen = d.LastSeen,
                        IsThisDevice = d.IsThisDevice,
                        IsPrimary = d.IsPrimary,
                    });
            return list;
        }
        catch (Exception ex) { read?.Failed(ex); return null; }
    }

    /// <summary>Looks up the account email (and whether it has a password)
    /// linked to the given licence key on this device. Null on any failure.</summary>
    public static async Task<LicenseAccount?> ResolveLicenseAccountAsync(string licenseKey)
    {
        // There is no AccountRead parameter here, so every failure is silent and only shows up as
        // null. A blank key returns at once without a request.
        if (string.IsNullOrWhiteSpace(licenseKey)) return null;
        try
        {
            // The key is trimmed so pasted whitespace does not change the lookup. This device's
            // fingerprint is sent along with it.
            string content = JsonSerializer.Serialize(new { license_key = licenseKey.Trim(), device_fingerprint = DeviceFingerprint() });
            // Posted with a null bearer token and no cancellation token. It uses ColdStartTimeout
            // instead of the fixed 15 seconds used by the list calls.
            using var response = await PostJsonAsync(EmailFromLicenseUrl, content, ColdStartTimeout, null, default).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var dto = JsonSerializer.Deserialize<LicenseEmailResponse>(body, JsonOptions);
            if (dto == null || !dto.Success || string.IsNullOrWhiteSpace(dto.Email)) return null;
            return new LicenseAccount { Email = dto.Email, HasPassword = dto.HasPassword };
        }
        catch { return null; }
    }

    /// <summary>Devices registered against the caller's licences, with the
    /// per-licence release allowance.</summary>
    public static async Task<List<LicenseDevice>?> ListLicenseDevicesAsync(Settings? settings, AccountRead? read = null)
    {
        string? token = settings?.EffectivePublishToken;
        if (string.IsNullOrWhiteSpace(token)) { read?.Rejected(HttpStatusCode.Unauthorized); return null; }
        try
        {
            // The request is built by hand instead of going through GetAsync, so an extra header
            // can be added before it is sent.
            var request = new HttpRequestMessage(HttpMethod.Get, LicenseDevicesUrl);
            try
            {
                // The machine-id header is best effort. Any exception from reading the id or
                // adding the header is swallowed, and the request goes out without that header.
                string machineId = HardwareInfo.ReadMachineId();
                if (!string.IsNullOrWhiteSpace(machineId))
                    request.Headers.Add(MachineIdHeader, machineId);
            }
            catch { }
            // The request uses the same 15-second timeout and AccountRead cancellation as the
            // other list calls.
            using var response = await SendAsync(request, TimeSpan.FromSeconds(15), token, read?.Token ?? default).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) { read?.Rejected(response.StatusCode); return null; }
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var dto = JsonSerializer.Deserialize<LicenseDevicesResponse>(body, JsonOptions);
            if (dto == null || !dto.Success || dto.Devices == null) { read?.Failed(null); return null; }
            var list = new List<LicenseDevice>();
            if (dto.Devices != null)
                foreach (var d in dto.Devices)
                    list.Add(new LicenseDevice
                    {
                        Id = d.Id,
                        Name = d.Name ?? "(unknown device)",
                        Status = d.Status ?? "UNKNOWN",
                        LastSeen = d.LastSeen,
                        LicenseKey = d.LicenseKey,
                        Tool = d.Tool,
                        MaxDevices = d.MaxDevices,
                        IsAdmin = d.IsAdmin,
                        IsThisDevice = d.IsThisDevice,
                        CanRelease = d.CanRelease,
                        ReleasesUsed = d.ReleasesUsed,
                        ReleasesLimit = d.ReleasesLimit,
                    });
            return list;
        }
        catch (Exception ex) { read?.Failed(ex); return null; }
    }

    /// <summary>The licences reachable from the caller's account, optionally
    /// scoped to one device fingerprint.</summary>
    public static async Task<List<AccountLicense>?> ListAccountLicensesAsync(Settings? settings, AccountRead? read = null, string? deviceFingerprint = null)
    {
        string? token = settings?.EffectivePublishToken;
        if (string.IsNullOrWhiteSpace(token)) { read?.Rejected(HttpStatusCode.Unauthorized); return null; }
        try
        {
            string url = LicensesUrl;
            // A fingerprint narrows the query to one device. It is escaped for the query string,
            // so "ab c" is sent as "?hw=ab%20c". Without a fingerprint, the request asks for all
            // licences.
            if (!string.IsNullOrWhiteSpace(deviceFingerprint))
                url = LicensesUrl + "?hw=" + Uri.EscapeDataString(deviceFingerprint);
            using var response = await GetAsync(url, TimeSpan.FromSeconds(15), token, read?.Token ?? default).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) { read?.Rejected(response.StatusCode); return null; }
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var dto = JsonSerializer.Deserialize<MyLicensesResponse>(body, JsonOptions);
            if (dto == null || !dto.Success || dto.Licenses == null) { read?.Failed(null); return null; }
            var list = new List<AccountLicense>();
            if (dto.Licenses != null)
                foreach (var l in dto.Licenses)
                    list.Add(new AccountLicense
                    {
                        LicenseKey = l.LicenseKey,
                        Tool = l.Tool,
                        Status = l.Status,
                        ExpiryDate = l.ExpiryDate,
                        MaxDevices = l.MaxDevices,
                        ActiveDevices = l.ActiveDevices,
                        ActiveOnThisDevice = l.ActiveOnThisDevice,
                        PlanBilling = l.PlanBilling,
                        ProductId = l.ProductId,
                        IsTrial = l.IsTrial,
                    });
            return list;
        }
        catch (Exception ex) { read?.Failed(ex); return null; }
    }

    /// <summary>Returns the account's profile. Null on any failure
    /// (network, non-success status, parse, success=false).</summary>
    public static async Task<CloudProfile?> GetAccountProfileAsync(Settings? settings, AccountRead? read = null)
    {
        var token = settings?.EffectivePublishToken;
        if (string.IsNullOrWhiteSpace(token)) { read?.Rejected(HttpStatusCode.Unauthorized); return null; }
        try
        {
            // The profile request uses ColdStartTimeout instead of the fixed 15 seconds.
            using var response = await GetAsync(ProfileUrl, ColdStartTimeout, token, read?.Token ?? default).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) { read?.Rejected(response.StatusCode); return null; }
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var dto = JsonSerializer.Deserialize<ProfileResponse>(body, JsonOptions);
            // A profile without an email counts as a failure even when the server reports success.
            if (dto == null || !dto.Success || string.IsNullOrWhiteSpace(dto.Email)) { read?.Failed(null); return null; }
            DateTime? memberSince = null;
            // MemberSince is parsed with DateTime.TryParse under the current culture. A null or
            // unreadable value leaves it null and does not fail the whole profile.
            if (DateTime.TryParse(dto.MemberSince, out var parsedSince)) memberSince = parsedSince;
            return new CloudProfile
            {
                Email = dto.Email,
                DisplayName = dto.DisplayName,
                CustomDisplayName = dto.CustomDisplayName,
                HasPassword = dto.HasPassword,
                MemberSince = memberSince,
            };
        }
        catch (Exception ex) { read?.Failed(ex); return null; }
    }

    /// <summary>Downloads a support-ticket attachment. Null when the caller
    /// has no support credentials or on any failure.</summary>
    public static async Task<byte[]?> DownloadSupportAttachmentAsync(Settings? settings, int attachmentId)
    {
        try
        {
            // A null query means there are no support credentials, so nothing is requested.
            // Otherwise the query is appended after the id: id 42 gives AttachmentUrl + "42" +
            // query.
            string? query = SupportAuthQuery(settings);
            if (query == null) return null;
            // This overload sends both the bearer token and the support headers. Neither a timeout
            // override nor cancellation comes from the caller.
            using var response = await GetAsync(AttachmentUrl + attachmentId.ToString() + query, SupportTimeout,
                                                settings?.EffectivePublishToken, SupportAuthHeaders(settings), default)
                                        .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            // The whole attachment is read into memory as one byte array.
            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
        catch { return null; }
    }
}
