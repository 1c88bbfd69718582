using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DalvaLia.Transport;

namespace DalvaLia.Publishing;

/// <summary>
/// Talks to the publishing service at the endpoint from the settings: registers a model, uploads
/// its file, then publishes it and gets back its short link and viewer link.
/// </summary>
public sealed class PublishClient : IDisposable
{
    private readonly string _endpoint;
    private readonly string _token;
    private readonly HttpClient _http;

    public PublishClient(string endpoint, string token)
    {
        if (string.IsNullOrWhiteSpace(endpoint)) throw new PublishException("No publishing endpoint is set.");
        _endpoint = endpoint.TrimEnd('/');
        _token = token ?? string.Empty;
        _http = new HttpClient { BaseAddress = new Uri(_endpoint + "/"), Timeout = TimeSpan.FromMinutes(10) };
        if (_token.Length > 0) _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
    }

    /// <summary>Whose uploads a recovery belongs to: a hash of the token, never the token itself.</summary>
    public string RecoveryOwner()
    {
        if (_token.Length == 0) return "anonymous";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_token)), 0, 8);
    }

    public async Task<PublishedModel> PublishAsync(string path, string displayName, bool realScale, IProgress<string> progress,
                                                   CancellationToken ct, string project, Action<PublicationRecovery> onUploaded, string fingerprint)
    {
        long bytes = new FileInfo(path).Length;
        string contentType = ContentTypeOf(path);
        progress?.Report("Registering model...");
        using (var created = await _http.PostAsJsonAsync(ModelTransport.ModelsRoute,
                   new { name = displayName, realScale, project, contentType, bytes }, ct).ConfigureAwait(false))
        {
            using var body = await ReadAsync(created, ct).ConfigureAwait(false);
            string modelId = body.RootElement.TryGetProperty("id", out var id) ? id.GetString() : null;
            var handle = new PublicationRecovery(modelId, _endpoint, RecoveryOwner(), fingerprint, displayName, contentType, bytes);

            progress?.Report("Uploading...");
            await using (var file = File.OpenRead(path))
            {
                var content = new StreamContent(file);
                content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                using var uploaded = await _http.PutAsync(ModelTransport.ContentRoute(modelId), content, ct).ConfigureAwait(false);
                (await ReadAsync(uploaded, ct).ConfigureAwait(false)).Dispose();
            }
            // From here the upload is on the server; a failure while publishing can be resumed.
            onUploaded?.Invoke(handle);
            progress?.Report("Publishing...");
            return await FinishAsync(handle, fingerprint, ct).ConfigureAwait(false);
        }
    }

    public Task<PublishedModel> ResumeAsync(PublicationRecovery pending, string fingerprint, CancellationToken ct)
        => FinishAsync(pending, fingerprint, ct);

    private async Task<PublishedModel> FinishAsync(PublicationRecovery handle, string fingerprint, CancellationToken ct)
    {
        using var published = await _http.PostAsJsonAsync(ModelTransport.PublishRoute(handle.ModelId), new { fingerprint }, ct).ConfigureAwait(false);
        using var body = await ReadAsync(published, ct).ConfigureAwait(false);
        var root = body.RootElement;
        return new PublishedModel
        {
            ModelId = handle.ModelId,
            ShortUrl = root.TryGetProperty("shortUrl", out var s) ? s.GetString() : null,
            ViewerUrl = root.TryGetProperty("viewerUrl", out var v) ? v.GetString() : null,
            UploadedBytes = handle.UploadedBytes,
        };
    }

    private static async Task<JsonDocument> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new PublishException($"Publishing service answered {(int)response.StatusCode}: {text}");
        try { return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text); }
        catch (JsonException ex) { throw new PublishException("Publishing service sent an unreadable answer.", ex); }
    }

    private static string ContentTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".gltf" => "model/gltf+json",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        _ => "model/gltf-binary",
    };

    public void Dispose() => _http.Dispose();
}
