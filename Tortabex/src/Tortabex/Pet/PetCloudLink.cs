using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaLia.Core;
using PetCompanion.Core.Ai;

namespace Tortabex.Pet;

/// <summary>
/// Pet's counter-half of the cloud seam (task016). Tortabex BUILDS / PUBLISHES; the pet only READS.
/// This posts the character's script chain to the SAME cloud endpoint the MCP proxy calls,
/// authenticated with the same sign-in token, and hands Pet a <see cref="PetCloudResult"/> naming
/// the glTF Pet then fetches — and validates — on its own spine.
///
/// Deliberately SMALL: it adopts the already-signed-in token (IT HOLDS NO CREDENTIAL) and nothing
/// else. No login, no sign-up, no token issuance — a caller that cannot mint legitimately cannot
/// obtain one here either. Turning a chain into a glTF is the cloud's job; Tortabex remains the thing
/// that PRODUCES the chain. This is one endpoint on the Tortabex toolset Pet's
/// <c>IToolsetCatalog</c> is promised to grow into (pet003), not a second route or a shadow catalog.
/// </summary>
internal sealed class PetCloudLink : IPetCloudLink
{
    /// <summary>
    /// One shared client for every call; its 90 second timeout covers a cloud compile as well as
    /// the ping.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    private static string Endpoint => Tortabex.Core.PetWire.PetLinkEndpointUrl;

    /// <summary>
    /// The signed-in token (env first — the same one the MCP proxy uses). Never null on the
    /// READ path: that is exactly the SignedOut availability. The publish-only repo fallback does
    /// NOT qualify (DalvaLia's own "must reject a publish token that did not come through
    /// sign-in") — so a shell that has never signed in is always SignedOut, even if the developer
    /// repo happens to be checked out on disk.
    /// </summary>
    private static string Token(out Settings settings)
    {
        settings = Settings.Load();
        // A token taken from the environment is refused here even when one is set, so only a token
        // that came through sign-in returns non-null.
        if (settings is null || settings.PublishTokenIsFromEnvironment
            || !PixyCloudAuth.IsSignedIn(settings))
            return null;
        var token = settings.EffectivePublishToken;
        // An empty or whitespace token is treated the same as no token, which makes the caller
        // report SignedOut.
        return string.IsNullOrWhiteSpace(token) ? null : token;
    }

    // Cached, with a short expiry so signing in or out is felt without polling the settings chain
    // on every paint of the floating panel.
    private DateTime _signedInAt = DateTime.MinValue;
    private bool _signedIn;
    public bool SignedIn
    {
        get
        {
            // Re-read at most once every 5 seconds; inside that window the cached value stands
            // even if the user has signed in or out since.
            if (DateTime.UtcNow - _signedInAt < TimeSpan.FromSeconds(5)) return _signedIn;
            // A settings load that throws counts as signed out, so a broken settings file never
            // breaks the getter.
            try { _signedIn = Token(out _) is not null; }
            catch { _signedIn = false; }
            _signedInAt = DateTime.UtcNow;
            return _signedIn;
        }
    }

    public async Task<PetCloudAvailability> ProbeAsync(CancellationToken cancel)
    {
        var token = Token(out _);
        if (token is null) return PetCloudAvailability.SignedOut;
        try
        {
            using var response = await PostAsync(token, Tortabex.Core.PetWire.PingBody, cancel)
                .ConfigureAwait(false);
            // The endpoint's client_id gate answers 400 to anything that did not identify
            // itself as a Tortabex client. Reaching that gate past the token check IS the answer
            // the button needed.
            return response.StatusCode switch
            {
                HttpStatusCode.BadRequest => PetCloudAvailability.Available,
                HttpStatusCode.Unauthorized => PetCloudAvailability.SignedOut,
                HttpStatusCode.Forbidden => PetCloudAvailability.SignedOut,
                _ => PetCloudAvailability.Unavailable,
            };
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            return PetCloudAvailability.Unreachable;
        }
    }

    /// <summary>
    /// Compile a script chain on the cloud. THROWS <see cref="PetCloudException"/> on every refusal
    /// with the user's next step in the message — Tortabex invented exactly these silent fallbacks, and
    /// Pet's job is to stop them at source.
    /// </summary>
    public async Task<PetCloudResult> SendAsync(JsonObject request, CancellationToken cancel)
    {
        var token = Token(out _);
        if (token is null)
            throw new PetCloudException(
                "Sign in to TortabexCloud", "Use the character page to sign in, then hit COMPILE ON CLOUD again.", 401);
        var characterId = request["character_id"]?.GetValue<string>() ?? "";

        HttpStatusCode status;
        string text;
        string digest;
        try
        {
            using var message = await PostAsync(token, request.ToJsonString(), cancel).ConfigureAwait(false);
            status = message.StatusCode;
            text = await message.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Only the first value of the digest header is checked; a missing header leaves digest
            // null, and the integrity check below rejects that.
            digest = message.Headers.TryGetValues(Tortabex.Core.PetWire.ResultDigestHeader, out var values)
                ? values.FirstOrDefault() : null;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            throw new PetCloudException(
                "Could not reach TortabexCloud", "Check your internet connection, then try again.", 0);
        }

        if (status != HttpStatusCode.OK)
            throw Refusal((int)status, text);

        // The digest header vouches that the body is the cloud's own reply, untouched on the way.
        if (string.IsNullOrEmpty(digest) || !ResultDigest.Matches(text, digest))
            throw new PetCloudException(
                "TortabexCloud's reply failed its integrity check", "Try again; if it keeps happening, sign in again.", 200);

        JsonNode reply;
        try
        {
            reply = JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            throw new PetCloudException(
                "TortabexCloud sent a reply Pet could not read", "Try again in a moment.", 200);
        }

        // The reply must say ok and carry the requested character id. A request with no
        // character_id compares against the empty string, so a reply without an id is rejected
        // unless it too carries an empty id.
        if (reply is null || reply["ok"]?.GetValue<bool>() != true
            || reply["character"]?["id"]?.GetValue<string>() != characterId)
            throw new PetCloudException(
                "TortabexCloud sent a reply Pet could not read", "The reply was not for this character — compile again.", 200);

        var gltfUrl = reply["url"]?.GetValue<string>() ?? "";
        var sha256 = reply["sha256"]?.GetValue<string>();
        var name = reply["name"]?.GetValue<string>() ?? "";
        // Counts that are missing or not whole numbers read as 0 through Int rather than failing
        // the whole reply.
        var vertices = Int(reply["mesh"]?["vertices"]);
        var triangles = Int(reply["mesh"]?["triangles"]);
        var bytes = Int(reply["bytes"]);
        // credits_left stays null when it is absent or not a whole number, so a missing count can
        // be told apart from zero.
        int? creditsLeft = reply["credits_left"] is JsonValue credits && credits.TryGetValue<int>(out var left)
            ? left : null;
        return new PetCloudResult(gltfUrl, sha256, name, vertices, triangles, bytes, creditsLeft);
    }

    private static async Task<HttpResponseMessage> PostAsync(string token, string body, CancellationToken cancel)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(Tortabex.Core.PetWire.AccessTokenScheme, token);
        // The request message is never disposed here; the caller owns the response it returns.
        return await Http.SendAsync(request, cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// Map a refused response to the message the user needs. The cloud's own text is what they can
    /// act on, so it is preferred over our guess at the cause.
    /// </summary>
    private static PetCloudException Refusal(int status, string text)
    {
        // A 404 gets its own wording because it means the chain has not been built, not that it
        // was refused.
        var message = status == 404
            ? "The character has not been built yet — use COMPILE CHAIN or VM COMPILE first."
            : "TortabexCloud could not compile this chain — HTTP " + status;
        var step = "Check the script chain and try again.";
        try
        {
            // A body that parses but has no usable error or hint keeps the wording chosen above;
            // an empty string never overrides it.
            var node = JsonNode.Parse(text);
            if (node?["error"] is JsonValue error && error.TryGetValue<string>(out var e) && e.Length > 0)
                message = e;
            if (node?["hint"] is JsonValue hint && hint.TryGetValue<string>(out var h) && h.Length > 0)
                step = h;
        }
        catch (JsonException) { /* not JSON — keep the generic wording */ }
        return new PetCloudException(message, step, status);
    }

    /// <summary>
    /// Any node that is not an integer value, including null, yields 0; for example 12.5 or "12"
    /// both give 0.
    /// </summary>
    internal static int Int(JsonNode node) =>
        node is JsonValue value && value.TryGetValue<int>(out var whole) ? whole : 0;
}
