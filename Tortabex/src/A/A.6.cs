/*
 * Asks a server whether a newer build exists and records the answer in shared static fields,
 * spends trial tokens for a licence key found in the licence cache, and gates tool use on a cached
 * or fresh licence check. CheckForUpdatesAsync and CheckForUpdatesSilentAsync both clear
 * _pendingUpdateVersion, _pendingUpdateMessage and _currentVersion, let FetchUpdateInfoAsync
 * refill them, then read the outcome through HasPendingUpdate. The first reports the outcome in
 * Revit task dialogs, and the second returns it as a bool. TryConsumeTrialTokenAsync needs a
 * stored lease, fetching one through al when absent, and maps the server reply to cjc.Failed,
 * Refused or Paid.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace A
{
    /// <summary>Центральная точка входа для списания триала и обновлений.</summary>
    public static partial class A
    {
        /// <summary>
        /// Interactive update check. Any exception escaping the fetch, HasPendingUpdate or the
        /// dialogs is reported in an error dialog, but only when a document is given.
        /// </summary>
        private static async System.Threading.Tasks.Task CheckForUpdatesAsync(Autodesk.Revit.UI.UIDocument uidoc)
        {
            try
            {
                // Clearing first matters because FetchUpdateInfoAsync writes these only when the
                // reply parses with both expected properties. Without the reset, values from an
                // earlier check would survive a failed or partial fetch.
                _pendingUpdateVersion = null;
                _pendingUpdateMessage = null;
                _currentVersion = null;

                await FetchUpdateInfoAsync();

                // Проверяем, есть ли обновление
                bool hasUpdate = HasPendingUpdate();
                
                if (hasUpdate)
                {
                    // Есть обновление — показываем диалог
                    if (!ShowPendingUpdateNotification(uidoc))
                    {
                        // The task dialog is used only when ShowPendingUpdateNotification reports
                        // false.
                        ShowPendingUpdateTaskDialog();
                    }
                }
                else if (uidoc != null)
                {
                    // Обновления нет — диалог "Всё в порядке"
                    string currentVersion = _currentVersion ?? bva.epy.bgo();
                    // _currentVersion is still null when the fetch stopped before parsing (checks
                    // disabled, network error, non-success status), so a fixed string from bva.epy
                    // is shown in its place.
                    new Autodesk.Revit.UI.TaskDialog(bva.epy.bgN())
                    {
                        MainIcon = Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconInformation,
                        MainInstruction = bva.epy.bgn(),
                        MainContent = bva.epy.bgO() + currentVersion,
                        CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Ok,
                        DefaultButton = Autodesk.Revit.UI.TaskDialogResult.Ok
                    }.Show();
                }
            }
            catch (Exception)
            {
                // With a null uidoc, failures stay silent, just as the no-update case shows
                // nothing.
                if (uidoc != null)
                {
                    Autodesk.Revit.UI.TaskDialog.Show(bva.epy.bgN(), bva.epy.bgP());
                }
            }
        }

        /// <summary>
        /// Errors are swallowed, so callers learn the result only from the static fields.
        /// </summary>
        private static async System.Threading.Tasks.Task FetchUpdateInfoAsync()
        {
            // This return sits outside the try, so the finally block does not run and the ribbon
            // badge is not refreshed when checks are disabled.
            if (!UpdateChecksEnabled) return;
            try
            {
                // The display version is escaped and appended to a request string from bva.epy.
                string encodedValue = Uri.EscapeDataString(GetDisplayVersion());
                HttpResponseMessage response = await D().GetAsync(bva.epy.bgp() + encodedValue).ConfigureAwait(false);
                // The body is read before the status is checked; a non-success body is simply
                // discarded.
                string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                
                if (response.IsSuccessStatusCode)
                {
                    using JsonDocument doc = JsonDocument.Parse(responseBody);
                    var root = doc.RootElement;
                    
                    // Both properties must be present; otherwise none of the shared fields are
                    // touched.
                    if (root.TryGetProperty(bva.epy.bgQ(), out var versionEl) && root.TryGetProperty(bva.epy.bgq(), out var messageEl))
                    {
                        string serverVersion = versionEl.GetString() ?? string.Empty;
                        string message = messageEl.GetString() ?? string.Empty;

                        // The startup-prompt flag is false only when the property exists and holds
                        // JSON false; a missing property, a string "false" or any other value
                        // yields true.
                        _pendingUpdateStartupPrompt = !root.TryGetProperty(bva.epy.bgR(), out var startEl)
                                                      || startEl.ValueKind != JsonValueKind.False;
                        
                        string? currentVersion = null;
                        // Читаем версию строго через Assembly
                        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                        // The version compared here comes from assembly attributes, not from
                        // GetDisplayVersion used in the request. The order is informational
                        // version, then file version, then a fixed fallback.
                        var infoVersionAttr = assembly.GetCustomAttribute(typeof(System.Reflection.AssemblyInformationalVersionAttribute)) as System.Reflection.AssemblyInformationalVersionAttribute;
                        if (infoVersionAttr != null && !string.IsNullOrEmpty(infoVersionAttr.InformationalVersion))
                        {
                            currentVersion = infoVersionAttr.InformationalVersion;
                        }
                        
                        // Если InformationalVersion пуст, пробуем FileVersion
                        if (string.IsNullOrEmpty(currentVersion))
                        {
                            var fileVersionAttr = assembly.GetCustomAttribute(typeof(System.Reflection.AssemblyFileVersionAttribute)) as System.Reflection.AssemblyFileVersionAttribute;
                            if (fileVersionAttr != null && !string.IsNullOrEmpty(fileVersionAttr.Version))
                            {
                                currentVersion = fileVersionAttr.Version;
                            }
                        }
                        
                        if (string.IsNullOrEmpty(currentVersion))
                        {
                            currentVersion = bva.epy.bgr(); // Fallback версия
                        }
                        
                        // Нормализуем формат версий
                        currentVersion = NormalizeVersionString(currentVersion);
                        serverVersion = NormalizeVersionString(serverVersion);
                        
                        // This is stored even when the server version turns out empty, so the "up
                        // to date" dialog can still show it.
                        _currentVersion = currentVersion;
                        
                        if (!string.IsNullOrEmpty(serverVersion) && !string.IsNullOrEmpty(currentVersion))
                        {
                            // Only a positive result from CompareVersions(server, current) sets a
                            // pending update; zero or negative clears both fields.
                            int cmp = CompareVersions(serverVersion, currentVersion);
                            
                            if (cmp > 0)
                            {
                                _pendingUpdateVersion = serverVersion;
                                _pendingUpdateMessage = message;
                            }
                            else
                            {
                                _pendingUpdateVersion = null;
                                _pendingUpdateMessage = null;
                            }
                        }
                    }
                }
            }
            catch (Exception) 
            { 
                // Тихий сбой проверки — продолжаем работу
            }
            finally
            {
                // Обновляем значок независимо от результата
                Tortabex.RibbonLicenseManagerIcon.RefreshBadge();
            }
        }

        /// <summary>
        /// Same reset-and-fetch sequence without any UI; any exception yields false.
        /// </summary>
        private static async Task<bool> CheckForUpdatesSilentAsync()
        {
            try
            {
                _pendingUpdateVersion = null;
                _pendingUpdateMessage = null;
                _currentVersion = null;

                await FetchUpdateInfoAsync();
                return HasPendingUpdate();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Списание токена триала по ключу из кэша через сервер.</summary>
        private static async Task<cjc> TryConsumeTrialTokenAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return cjc.Failed;

            // The key must match a cached licence exactly (ordinal); an unknown key fails without
            // any network call.
            Tortabex.ToolLicense? cached = _cachedLicenses.Values.FirstOrDefault(t => string.Equals(t.LicenseKey, key, StringComparison.Ordinal));
            if (cached == null)
                return cjc.Failed;

            // A lease is needed to authorise the consume call. If none is stored, al validates the
            // licence remotely, which must succeed, and the lease is read again; it is still null
            // or any exception means Failed.
            string? effectiveKey = LoadStoredLease(cached, ActivationFingerprint());
            if (effectiveKey == null)
            {
                try
                {
                    Tortabex.LicenseValidationResult? remote = await al(cached).ConfigureAwait(false);
                    if (remote == null || !remote.IsValid)
                        return cjc.Failed;

                    effectiveKey = LoadStoredLease(cached, ActivationFingerprint());
                    if (effectiveKey == null)
                        return cjc.Failed;
                }
                catch
                {
                    return cjc.Failed;
                }
            }

            Tortabex.ApiClient client = D();
            var body = new Tortabex.TrialConsumeTokenRequest
            {
                license_key = key,
                device_fingerprint = ActivationFingerprint(),
                persistent_device_id = global::A.C.A()
            };

            HttpResponseMessage response;
            try
            {
                // The lease from the steps above is passed along with the request body.
                response = await client.PostAsync(bva.epy.bgs(), body, effectiveKey).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return cjc.Failed;
            }

            // The iqz check runs both before and after the status check; a false result means
            // Failed either way.
            if (!global::A.a.iqz(response))
                return cjc.Failed;

            if (!response.IsSuccessStatusCode)
            {
                int code = (int)response.StatusCode;
                // On a 4xx status, an error value equal to the bva.epy.UM string counts as Failed
                // without marking the trial refused. Every other 4xx marks the UI state refused
                // and returns Refused.
                if (code >= 400 && code < 500)
                {
                    string errBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using (JsonDocument errDoc = JsonDocument.Parse(errBody))
                    {
                        if (errDoc.RootElement.TryGetProperty(bva.epy.sX(), out var errEl)
                            && string.Equals(errEl.GetString(), bva.epy.UM(), StringComparison.Ordinal))
                            return cjc.Failed;
                    }

                    Tortabex.PixyTrialUiState.MarkConsumeRefused();
                    return cjc.Refused;
                }

                // Statuses outside 2xx and 4xx, such as 5xx, give Failed.
                return cjc.Failed;
            }

            if (!global::A.a.iqz(response))
                return cjc.Failed;

            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Case-insensitive binding lets snake_case JSON names match the response properties;
            // any deserialisation exception gives Failed.
            var opts = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true
            };
            Tortabex.TrialConsumeTokenResponse? typed;
            try
            {
                typed = JsonSerializer.Deserialize<Tortabex.TrialConsumeTokenResponse>(json, opts);
            }
            catch
            {
                return cjc.Failed;
            }

            // A null response or a success that is missing or false gives Refused, but unlike the
            // 4xx path it does not call MarkConsumeRefused.
            if (typed?.success != true)
                return cjc.Refused;

            // Token counts are pushed to the UI only when the server sent them; Paid is returned
            // either way.
            if (typed.remaining_tokens.HasValue)
                Tortabex.PixyTrialUiState.ApplyRemainingTokensAfterConsume(typed.remaining_tokens.Value, typed.premium_tokens_total);

            return cjc.Paid;
        }

        /// <summary>
        /// licLog is disposed when the method exits on any path.
        /// </summary>
        private static async Task<bool> EnsureToolLicenseAsync(string toolName)
        {
            using IDisposable licLog = global::A.a.iqz(bva.epy.bgS());
            // The canonical name is the cache key. A cached entry short-circuits only when it is
            // unexpired, marked valid, and either bypassed or backed by an unexpired licence whose
            // receipt lists the tool; otherwise a full check runs.
            toolName = GetCanonicalToolName(toolName);
            // Пытаемся проверить кэш лицензии
            if (_licenseStatusCache.TryGetValue(toolName, out var cached) && DateTime.UtcNow < cached.expiry)
            {
                // Действительная запись в кэше — сразу, без сети
                if (cached.valid && (IsToolCheckBypassed(toolName) || (!IsPurchaseExpired(ResolveValidationLicense(toolName)) && ToolInReceipt(ResolveValidationLicense(toolName), toolName))))
                {
                    return true;
                }
            }

            // Кэша нет — запускаем проверку
            var checkTask = af(toolName, default(CancellationToken));
            // If af already finished synchronously, its result is returned with no window.
            if (!checkTask.IsCompleted)
            {
                // Нужен диалог — выполняем в UI-потоке и ждём завершения диалога
                bool showWindow;
                // The flag is claimed under the lock, so at most one caller shows the window at a
                // time. Other callers just await their own check.
                lock (_verificationWindowLock)
                {
                    showWindow = !_isVerificationWindowVisible;
                    if (showWindow)
                        _isVerificationWindowVisible = true;
                }
                if (!showWindow)
                    return await checkTask;
                var tcs = new TaskCompletionSource<bool>();
                // Without a WPF Application, the calling thread's dispatcher is used.
                var dispatcher = System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
                void ShowDialog()
                {
                    try
                    {
                        // The window's callback always completes tcs with false; exceptions while
                        // building or showing it are swallowed.
                        System.Windows.Window win = new Tortabex.SaveLicenseKeyWindow(toolName, any => { tcs.TrySetResult(false); });
                        win.ShowDialog();
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    await dispatcher.InvokeAsync(ShowDialog);
                }
                finally
                {
                    // The flag is released in finally after the modal ShowDialog returns, so a
                    // later caller can show the window again even if showing failed.
                    lock (_verificationWindowLock)
                    {
                        _isVerificationWindowVisible = false;
                    }
                }
                // On this path the result comes from the window's callback, not from checkTask.
                return await tcs.Task;
            }
            return await checkTask;
        }

    }
}
