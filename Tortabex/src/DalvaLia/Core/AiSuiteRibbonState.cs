using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;
using Tortabex;

namespace DalvaLia.Core
{
    // AI Suite — ribbon gate across the whole extension.
    //
    // Registered buttons are disabled until a check confirms a signed-in account with an
    // AI Suite subscription or a positive balance. A check that cannot be completed keeps the
    // buttons enabled with a tooltip saying so, and is retried in the background.
    public static class AiSuiteRibbonState
    {
        // Fail closed: while a refresh has nothing proven to show, the gated surface stays down.
        public static bool IsUnlocked => _applied == Entitlement.Unlocked;

        private enum Entitlement
        {
            Unlocked,
            Locked,
            Unknown
        }

        // The first check gets a shorter budget; the retries allow more time for a slow server.
        private static readonly TimeSpan FirstCheckBudget = TimeSpan.FromSeconds(25);
        private static readonly TimeSpan RetryCheckBudget = TimeSpan.FromSeconds(100);
        private static readonly TimeSpan[] RetryDelays =
        {
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(3)
        };

        private static readonly List<GatedButton> _buttons = new();
        private static int _refreshVersion;

        // What the buttons currently show — the last applied state, and (separately) when it
        // was applied. Only the diagnostic surface reads this; gating reads IsUnlocked.
        private static Entitlement? _applied;
        private static DateTimeOffset? _appliedAt;
        private static int _appliedVersion;

        internal static IReadOnlyList<ToolAccessObservation> InspectAppliedState()
            => _buttons
                .Select(e => new ToolAccessObservation(
                    RibbonLicenseState.ButtonLabel(e.Button, e.Button.Name),
                    Branding.RegisterGenerationId(),
                    e.Button.Enabled,
                    AppliedGateNow(),
                    _appliedAt,
                    _appliedVersion != _refreshVersion))
                .ToArray();

        /// <summary>
        /// The gate last applied to the tool's AI Suite button (matched on the button's name);
        /// NoDecision for a tool this gate holds no button for.
        /// </summary>
        internal static AppliedGate GetGateForTool(string toolId)
            => _buttons.Any(e => e.Button != null && string.Equals(e.Button.Name, toolId, StringComparison.OrdinalIgnoreCase))
                ? AppliedGateNow()
                : AppliedGate.NoDecision;

        private static AppliedGate AppliedGateNow() => _applied switch
        {
            Entitlement.Unlocked => AppliedGate.Open,
            Entitlement.Locked => AppliedGate.Closed,
            Entitlement.Unknown => AppliedGate.Unknown,
            _ => AppliedGate.NoDecision
        };

        public static void Register(PushButton? button, string? unlockedTooltip = null)
        {
            if (button == null) return;
            // Conservative until the first check runs.
            button.Enabled = false;
            _buttons.Add(new GatedButton
            {
                Button = button,
                UnlockedTooltip = unlockedTooltip ?? button.ToolTip ?? string.Empty
            });
        }

        // Suffixes make "your subscription could not be checked" (still plausibly there), "not
        // signed in / no subscription" (definite) and plain unlocked (definite) visually distinct.
        private const string LockedTooltipSuffix =
            "\n\nAI Suite subscription required — open User Account to sign in or subscribe.";
        private const string UncheckedTooltipSuffix =
            "\n\nYour AI Suite subscription could not be checked — the tool will say so if it turns out not to be available.";

        public static void RequestRefresh()
        {
            if (_buttons.Count == 0) return;
            _ = RefreshAsync(Interlocked.Increment(ref _refreshVersion));
        }

        private static async Task RefreshAsync(int version)
        {
            var state = await ResolveAsync(FirstCheckBudget).ConfigureAwait(false);
            await ApplyAsync(version, state).ConfigureAwait(false);

            // Keep testing while the result is unchecked — each check owns its own timeout, so
            // this background pass costs nothing on the UI thread. A definite locked/unlocked
            // verdict is trusted until the next refresh.
            foreach (var delay in RetryDelays)
            {
                if (state != Entitlement.Unknown || version != _refreshVersion) break;
                await Task.Delay(delay).ConfigureAwait(false);
                if (version != _refreshVersion) break;
                state = await ResolveAsync(RetryCheckBudget).ConfigureAwait(false);
                await ApplyAsync(version, state).ConfigureAwait(false);
            }
        }

        private static async Task<Entitlement> ResolveAsync(TimeSpan budget)
        {
            try
            {
                if (Branding.HasAiSuiteOverride)
                    return Entitlement.Unlocked;

                var settings = Settings.Load();
                if (!PixyCloudAuth.IsSignedIn(settings))
                    return Entitlement.Locked;

                using var cts = new CancellationTokenSource(budget);
                var balance = await PixyCloudAuth.GetPixelsAsync(settings, cts.Token).ConfigureAwait(false);
                // null is the unchecked case; a returned balance is authoritative: an unlapsed
                // plan or a positive balance unlocks, anything else locks.
                if (balance is null)
                    return Entitlement.Unknown;
                return (!balance.Lapsed && !string.IsNullOrWhiteSpace(balance.Plan)) || balance.Balance > 0
                    ? Entitlement.Unlocked
                    : Entitlement.Locked;
            }
            catch
            {
                return Entitlement.Unknown;
            }
        }

        /// <summary>
        /// Supersession is checked before the dispatcher hop: a stale refresh does not touch a
        /// button.
        /// </summary>
        private static async Task ApplyAsync(int version, Entitlement state)
        {
            if (version != _refreshVersion) return;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                await dispatcher.InvokeAsync(() => ApplyOnUi(version, state));
                return;
            }
            ApplyOnUi(version, state);
        }

        /// <summary>
        /// All mutation of the gate's shared static state happens here, on the UI thread.
        /// </summary>
        private static void ApplyOnUi(int version, Entitlement state)
        {
            if (version != _refreshVersion) return;
            foreach (var entry in _buttons.ToList())
            {
                if (entry.Button == null) continue;
                entry.Button.Enabled = state != Entitlement.Locked;
                entry.Button.ToolTip = entry.UnlockedTooltip + state switch
                {
                    Entitlement.Unlocked => string.Empty,
                    Entitlement.Locked => LockedTooltipSuffix,
                    _ => UncheckedTooltipSuffix
                };
            }
            _applied = state;
            _appliedAt = DateTimeOffset.UtcNow;
            _appliedVersion = version;
        }

        private sealed class GatedButton
        {
            public PushButton Button { get; init; } = null!;
            public string UnlockedTooltip { get; init; } = string.Empty;
        }
    }

    /// <summary>
    /// DelegatingHandler that tunnels requests for a fixed list of target hosts
    /// through the license server's /v1/license/cloud/proxy endpoint with a
    /// Bearer token. Requests for any other host go straight through.
    /// </summary>
    public sealed class ProxyTunnelHandler : DelegatingHandler
    {
        private static readonly string[] TunnelDomains =
        {
            "tunnel-target.example", ".tunnel-target.example", "s3.amazonaws.com", ".s3.amazonaws.com", "skp.trimble.com", ".skp.trimble.com", "par.a360.autodesk.com", ".par.a360.autodesk.com", "data.3dwarehouse.sketchup.com"
        };

        private readonly Func<string?> _tokenProvider;
        private readonly string _serverBase;

        /// <summary>
        /// Constructs a bearer-tunnel handler around an inner HttpClientHandler.
        /// The token is supplied via the tokenProvider callback at request time.
        /// </summary>
        public ProxyTunnelHandler(Func<string?> publishTokenProvider,
                                  string serverBase = "https://license-server.example")
            : base(new HttpClientHandler())
        {
            _tokenProvider = publishTokenProvider ?? throw new ArgumentNullException(nameof(publishTokenProvider));
            _serverBase = (serverBase ?? "").TrimEnd('/');
        }

        private static bool ShouldTunnel(Uri? uri)
        {
            if (uri == null) return false;
            var host = uri.Host;
            foreach (var d in TunnelDomains)
            {
                if (host.Equals(d, StringComparison.OrdinalIgnoreCase)
                    || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!ShouldTunnel(request.RequestUri))
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // Evaluated per request.
            var token = _tokenProvider();
            if (string.IsNullOrWhiteSpace(token))
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized)
                {
                    Content = new StringContent("Bearer token not configured. Sign in via Settings first.")
                };
            }

            var tunnelRequest = new HttpRequestMessage(HttpMethod.Post,
                _serverBase + "/v1/license/cloud/proxy");
            tunnelRequest.Version = request.Version;
            tunnelRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            tunnelRequest.Headers.TryAddWithoutValidation("X-Target", request.RequestUri!.ToString());
            tunnelRequest.Headers.TryAddWithoutValidation("X-Method", request.Method.Method);
            if (request.Headers.Authorization != null)
                tunnelRequest.Headers.TryAddWithoutValidation("X-Inner-Authorization", request.Headers.Authorization.ToString());

            if (request.Content != null)
            {
                var bytes = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                var content = new ByteArrayContent(bytes);
                if (request.Content.Headers.ContentType != null)
                    content.Headers.ContentType = request.Content.Headers.ContentType;
                tunnelRequest.Content = content;
            }

            var resp = await base.SendAsync(tunnelRequest, cancellationToken).ConfigureAwait(false);

            // Surface proxy-side out-of-pixels (HTTP 402) as a distinct exception
            // so callers can tell it apart from a generic network failure. The
            // message comes from the body's "error" field when present.
            if (resp.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
            {
                using (resp)
                {
                    string body = string.Empty;
                    try { body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); }
                    catch (Exception) { }
                    throw new OutOfPixelsException(ExtractErrorMessage(body));
                }
            }

            return resp;
        }

        private static string ExtractErrorMessage(string json)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("error", out var el))
                {
                    var s = el.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
            }
            catch (Exception) { /* tolerate non-JSON body */ }
            return "out_of_pixels";
        }
    }

    /// <summary>
    /// Thrown by ProxyTunnelHandler when the proxy endpoint answers with
    /// HTTP 402, so callers can tell it apart from generic network failures.
    /// </summary>
    public sealed class OutOfPixelsException : Exception
    {
        public OutOfPixelsException(string message) : base(message)
        {
        }
    }
}
