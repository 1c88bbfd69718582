/*
 * Sends support tickets, support messages and purchase screenshots to Pixy Cloud, and exchanges or
 * updates account credentials, all as JSON POSTs made through PostJsonAsync with the bearer token
 * taken from the shared Settings object. Each method serializes an anonymous object, reads the
 * reply as a string and deserializes it with JsonOptions. The ticket and message paths may write a
 * returned ticket token or the email into Settings and set the static SupportVerificationPending
 * flag. The support methods return an (Ok, Error) tuple, BindTokenToDeviceAsync returns false and
 * SyncDisplayNameAsync returns null on failure, while SetPasswordAsync throws
 * InvalidOperationException.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalvaLia.Core
{
    public static partial class PixyCloudAuth
    {
        public static async Task<(bool Ok, string? Error)> SubmitSupportTicketAsync(
            byte[]? image,
            string? name,
            string? email,
            string? caption,
            string? mime,
            Settings settings)
        {
            try
            {
                // An empty or null image is rejected here, before any request is built or sent.
                if (image == null || image.Length == 0)
                    return (false, @"截图为空");

                // The ?? only replaces null, so an empty mime string is sent as empty rather than
                // defaulting to image/png. The image grows by a third as Base64: a 3000-byte
                // screenshot becomes a 4000-character png_base64 field.
                var body = new
                {
                    name = name ?? string.Empty,
                    email = email ?? string.Empty,
                    caption = caption ?? string.Empty,
                    mime = mime ?? "image/png",
                    png_base64 = System.Convert.ToBase64String(image)
                };
                var json = JsonSerializer.Serialize(body);

                // No cancellation token is passed through, so callers cannot cancel the request;
                // SupportTimeout is the only time bound handed to PostJsonAsync.
                using var response = await PostJsonAsync(
                    PixyCloudLinks.PublishEndpoint + "api/support/ticket/",
                    json,
                    SupportTimeout,
                    settings?.EffectivePublishToken,
                    System.Threading.CancellationToken.None).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A body that is not valid JSON makes Deserialize throw, which lands in the catch
                // below and is reported as a connection failure even when the server answered.
                var parsed = JsonSerializer.Deserialize<SupportTicketResponse>(text, JsonOptions);

                // Success needs all three conditions: a 2xx status, a parsed body and its Success
                // flag set.
                if (response.IsSuccessStatusCode && parsed != null && parsed.Success)
                {
                    // A returned ticket token takes precedence over the verification branch; when
                    // neither applies the call still succeeds and SupportVerificationPending is
                    // left unchanged.
                    if (!string.IsNullOrWhiteSpace(parsed.Ticket_token))
                    {
                        settings!.SupportTicketToken = parsed.Ticket_token;
                        settings.SupportTicketEmail = email ?? string.Empty;
                        // A failed save is swallowed so that a ticket the server has accepted is
                        // still reported as sent.
                        try { settings.Save(); } catch { }
                        SupportVerificationPending = false;
                    }
                    else if (parsed.Verification_required)
                    {
                        // Only the email is stored here, so a later verification can be matched
                        // against it while no ticket token exists yet.
                        settings!.SupportTicketEmail = email ?? string.Empty;
                        try { settings.Save(); } catch { }
                        SupportVerificationPending = true;
                    }
                    return (true, null);
                }
                // Uses the server's own error text when the body parsed, otherwise a fixed
                // message.
                return (false, parsed?.Error ?? @"Pixy Cloud 未能接收截图");
            }
            catch (Exception ex)
            {
                // The exception message is appended to a fixed prefix, so network, timeout and
                // parse failures all reach the caller as text.
                return (false, @"无法连接到中心：" + ex.Message);
            }
        }

        /// <summary>
        /// Posts to the same ticket path as SubmitSupportTicketAsync but without an image, and
        /// handles the reply with identical rules for the token, the email and
        /// SupportVerificationPending.
        /// </summary>
        public static async Task<(bool Ok, string? Error)> SubmitSupportMessageAsync(
            string? name,
            string? email,
            string? message,
            string? context,
            Settings settings)
        {
            try
            {
                var body = new
                {
                    name = name ?? string.Empty,
                    email = email ?? string.Empty,
                    message = message ?? string.Empty,
                    context = context ?? string.Empty
                };
                var json = JsonSerializer.Serialize(body);

                using var response = await PostJsonAsync(
                    PixyCloudLinks.PublishEndpoint + "api/support/ticket/",
                    json,
                    SupportTimeout,
                    settings?.EffectivePublishToken,
                    System.Threading.CancellationToken.None).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var parsed = JsonSerializer.Deserialize<SupportTicketResponse>(text, JsonOptions);

                if (response.IsSuccessStatusCode && parsed != null && parsed.Success)
                {
                    if (!string.IsNullOrWhiteSpace(parsed.Ticket_token))
                    {
                        settings!.SupportTicketToken = parsed.Ticket_token;
                        settings.SupportTicketEmail = email ?? string.Empty;
                        try { settings.Save(); } catch { }
                        SupportVerificationPending = false;
                    }
                    else if (parsed.Verification_required)
                    {
                        settings!.SupportTicketEmail = email ?? string.Empty;
                        try { settings.Save(); } catch { }
                        SupportVerificationPending = true;
                    }
                    return (true, null);
                }
                // A failure here gives the message-specific fallback text rather than the
                // screenshot one.
                return (false, parsed?.Error ?? @"Pixy Cloud 未能接收消息");
            }
            catch (Exception ex)
            {
                return (false, @"无法连接到中心：" + ex.Message);
            }
        }

        /// <summary>
        /// Sets a new account password and stores the bearer token returned by the cloud.
        /// When persist=true the existing effective token is used and the new one is saved to disk.
        /// </summary>
        public static async Task SetPasswordAsync(
            Settings settings,
            string? newPassword,
            bool persist)
        {
            // With persist false only the stored PublishToken is accepted, so an effective token
            // that is not stored in PublishToken does not count.
            var token = persist ? settings?.EffectivePublishToken : settings?.PublishToken;
            // The check runs before any network call, so a missing credential never reaches the
            // server.
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException(@"当前没有可删除的账号凭据");
            // The new password is sent under the field name passwd to the team/delete path, with a
            // 30-second bound.
            var request = JsonSerializer.Serialize(new { passwd = newPassword ?? string.Empty });
            using var response = await PostJsonAsync(PixyCloudLinks.Api + "team/delete", request, TimeSpan.FromSeconds(30), token, System.Threading.CancellationToken.None).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            AuthResponse? parsed = null;
            // A malformed body is ignored here instead of thrown, leaving parsed null so the fixed
            // fallback error below is used.
            try { parsed = JsonSerializer.Deserialize<AuthResponse>(text, JsonOptions); } catch { }

            // Because parsed?.Token is null whenever parsed is null, passing this check guarantees
            // parsed is non-null on the next lines.
            if (!response.IsSuccessStatusCode || parsed?.Token == null)
            {
                string err = parsed?.Error ?? @"Pixy Cloud 未完成邮箱口令登录";
                throw new InvalidOperationException(err);
            }

            // Without persist the new token lives only in memory; with persist a false result from
            // Save becomes an exception even though the token was already replaced.
            settings!.PublishToken = parsed.Token;
            if (persist && !settings.Save()) throw new InvalidOperationException(@"登录已生成，但账号凭据未能写入本机设置");
        }

        public static async Task<(bool Ok, string? Error)> SubmitSupportPurchaseAsync(
            byte[]? image,
            string? name,
            string? email,
            string? country,
            string? description,
            string? groupId,
            int index,
            int count,
            Settings settings)
        {
            try
            {
                if (image == null || image.Length == 0)
                    return (false, @"截图为空");

                // Property names serialize as written, so the JSON keys are groupId, index and
                // count, and index and count go out as numbers.
                var body = new
                {
                    name = name ?? string.Empty,
                    email = email ?? string.Empty,
                    country = country ?? string.Empty,
                    description = description ?? string.Empty,
                    groupId = groupId ?? string.Empty,
                    index,
                    count,
                    png_base64 = System.Convert.ToBase64String(image)
                };
                var json = JsonSerializer.Serialize(body);

                using var response = await PostJsonAsync(
                    PixyCloudLinks.PublishEndpoint + "api/support/imprint/update",
                    json,
                    SupportTimeout,
                    settings?.EffectivePublishToken,
                    System.Threading.CancellationToken.None).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var parsed = JsonSerializer.Deserialize<SupportTicketResponse>(text, JsonOptions);

                // Purchase uploads neither touch the settings nor SupportVerificationPending; only
                // the reply's Success matters.
                if (response.IsSuccessStatusCode && parsed != null && parsed.Success)
                    return (true, null);
                return (false, parsed?.Error ?? @"Pixy Cloud 未能接收购买内容");
            }
            catch (Exception ex)
            {
                return (false, @"无法连接到中心：" + ex.Message);
            }
        }

        /// <summary>
        /// Exchanges the current bearer for one bound to this device and stores it,
        /// together with the account email, in the settings. Returns false on any failure.
        /// </summary>
        public static async Task<bool> BindTokenToDeviceAsync(Settings settings)
        {
            try
            {
                var token = settings?.EffectivePublishToken;
                // Without a usable token the method returns false without contacting the server.
                if (string.IsNullOrWhiteSpace(token)) return false;
                // The device name is the machine name with a suffix, e.g. DESK1 becomes "DESK1
                // (Pixy)".
                var request = JsonSerializer.Serialize(new { fingerprint = DeviceFingerprint(), device_name = Environment.MachineName + @" (Pixy)" });
                using var response = await PostJsonAsync(PixyCloudLinks.Api + "auth/device", request, TimeSpan.FromSeconds(15), token, System.Threading.CancellationToken.None).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return false;
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var parsed = JsonSerializer.Deserialize<AuthResponse>(body, JsonOptions);
                if (parsed?.Token == null) return false;
                // CloudEmail is chosen by FirstEmailLike from the reply's Email and the
                // TokenSubject of the new token.
                settings!.CloudEmail = FirstEmailLike(parsed.Email, TokenSubject(parsed.Token));
                // The issue time is the local UTC clock at the moment the reply arrived, not a
                // value read from the token.
                settings.CloudTokenIssuedAt = DateTime.UtcNow;
                // The endpoint is stored together with the token so the saved credential and its
                // server stay paired.
                settings.PublishEndpoint = PixyCloudLinks.PublishEndpoint;
                settings.PublishToken = parsed.Token;
                // The bool result of Save is not checked, so true is returned even if the write
                // reported failure; only an exception from Save turns into false.
                settings.Save();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ─── User profile ────────────────────────────────────────────

        /// <summary>
        /// Sync the user's display name to Pixy Cloud.
        /// POST /api/auth/profile/update {passwd: displayName}
        /// </summary>
        public static async Task<string?> SyncDisplayNameAsync(
            Settings settings,
            string? displayName)
        {
            try
            {
                var token = settings?.EffectivePublishToken;
                if (string.IsNullOrWhiteSpace(token))
                    return null;
                // The display name is sent under the key passwd, with a 10-second bound.
                var req = JsonSerializer.Serialize(new { passwd = displayName ?? string.Empty });
                using var resp = await PostJsonAsync(PixyCloudLinks.Api + "auth/profile/update", req, TimeSpan.FromSeconds(10), token, System.Threading.CancellationToken.None).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return null;
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var parsed = JsonSerializer.Deserialize<ProfileResponse>(body, JsonOptions);
                // A 2xx reply whose body lacks Success counts as failure too.
                if (parsed == null || !parsed.Success)
                    return null;
                // A null DisplayName becomes an empty string, so callers can tell a success
                // without a name from a failure, which is null.
                return parsed.DisplayName ?? string.Empty;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
