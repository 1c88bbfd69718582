using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaLia.Hi3D
{
    /// <summary>
    /// Client for Tencent Cloud's Hunyuan 3D service: submit an image (or up to four views) for
    /// 3D generation, poll until done, download the GLB, and optionally split it into parts.
    /// </summary>
    public sealed class Hi3DClient : IDisposable
    {
        private const string BaseUrl = "https://ai3d.tencentcloudapi.com";
        private const string ApiVersion = "2025-05-13";
        private static readonly TimeSpan PollLimit = TimeSpan.FromMinutes(30);
        /// <summary>View names of the extra sources after the first (front) image.</summary>
        private static readonly string[] ViewTypes = { "back", "left", "right" };

        private readonly Func<string> _publishTokenProvider;
        private readonly HttpClient _http;

        public Hi3DClient(Func<string> publishTokenProvider, TimeSpan? timeout = null)
        {
            _publishTokenProvider = publishTokenProvider ?? throw new Hi3DException("Publish token provider is null.");
            // Like the other generation clients, every request goes through the proxy tunnel
            // handler with the token provider and the service key.
            _http = new HttpClient(new Core.ProxyTunnelHandler(publishTokenProvider, "hi3d"))
            {
                Timeout = timeout ?? TimeSpan.FromMinutes(5),
            };
        }

        public void Dispose() => _http.Dispose();

        /// <summary>Fails before anything is uploaded when no account token is available.</summary>
        public Task InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(_publishTokenProvider()))
                throw new Hi3DException("Sign in to your Pixy account to use Hunyuan 3D.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Generates one model from the images (the first is the front view) and returns its GLB;
        /// with <paramref name="splitEnabled"/> the model is split and every part's GLB is returned.
        /// </summary>
        public async Task<List<byte[]>> GenerateWithOptionalSplitAsync(
            List<(byte[] bytes, string fileName)> images, string generateType, string faceCount,
            bool splitEnabled, string splitType, string splitLevel, IProgress<string> progress, CancellationToken ct)
        {
            if (images == null || images.Count == 0) throw new Hi3DException("No image to generate from.");

            var job = new Dictionary<string, object>
            {
                ["ImageBase64"] = Convert.ToBase64String(images[0].bytes),
                ["GenerateType"] = generateType,
            };
            if (int.TryParse(faceCount, out int faces)) job["FaceCount"] = faces;
            if (images.Count > 1)
            {
                var views = new List<object>();
                for (int i = 1; i < images.Count && i <= ViewTypes.Length; i++)
                    views.Add(new { ViewType = ViewTypes[i - 1], ViewImageBase64 = Convert.ToBase64String(images[i].bytes) });
                job["MultiViewImages"] = views;
            }

            progress?.Report("Submitting the generation job...");
            string jobId = await SubmitAsync("SubmitHunyuanTo3DProJob", job, ct).ConfigureAwait(false);
            List<string> models = await PollForCompletionAsync("QueryHunyuanTo3DProJob", jobId, progress, ct).ConfigureAwait(false);

            if (splitEnabled)
            {
                progress?.Report("Splitting the model into parts...");
                var split = new Dictionary<string, object>
                {
                    ["File"] = new { Type = "GLB", Url = models[0] },
                    ["SplitType"] = splitType,
                    ["SplitLevel"] = splitLevel,
                };
                string splitId = await SubmitAsync("SubmitHunyuan3DPartJob", split, ct).ConfigureAwait(false);
                models = await PollForCompletionAsync("QueryHunyuan3DPartJob", splitId, progress, ct).ConfigureAwait(false);
            }

            var result = new List<byte[]>();
            foreach (string url in models)
            {
                progress?.Report($"Downloading model {result.Count + 1} of {models.Count}...");
                result.Add(await DownloadModelAsync(url, ct).ConfigureAwait(false));
            }
            return result;
        }

        private async Task<string> SubmitAsync(string action, object body, CancellationToken ct)
        {
            using var doc = await CallAsync(action, body, ct).ConfigureAwait(false);
            if (!doc.RootElement.GetProperty("Response").TryGetProperty("JobId", out var id) || string.IsNullOrWhiteSpace(id.GetString()))
                throw new Hi3DException($"Hunyuan 3D {action} returned no JobId.");
            return id.GetString();
        }

        /// <summary>Polls every three seconds until the job is done; returns the GLB urls.</summary>
        private async Task<List<string>> PollForCompletionAsync(string action, string jobId, IProgress<string> progress, CancellationToken ct)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (stopwatch.Elapsed > PollLimit)
                    throw new Hi3DException($"Hunyuan 3D job exceeded the {PollLimit.TotalMinutes:0}-minute polling timeout.");

                using var doc = await CallAsync(action, new { JobId = jobId }, ct).ConfigureAwait(false);
                var response = doc.RootElement.GetProperty("Response");
                string status = response.TryGetProperty("Status", out var s) ? s.GetString() : null;
                progress?.Report($"Status: {status}");

                if (status == "DONE")
                {
                    var urls = new List<string>();
                    if (response.TryGetProperty("ResultFile3Ds", out var files))
                        foreach (var file in files.EnumerateArray())
                            if (file.TryGetProperty("Type", out var type) && string.Equals(type.GetString(), "GLB", StringComparison.OrdinalIgnoreCase)
                                && file.TryGetProperty("Url", out var url) && !string.IsNullOrWhiteSpace(url.GetString()))
                                urls.Add(url.GetString());
                    if (urls.Count == 0) throw new Hi3DException("Hunyuan 3D job finished without a GLB.");
                    return urls;
                }
                if (status == "FAIL")
                {
                    string message = response.TryGetProperty("ErrorMessage", out var m) ? m.GetString() : status;
                    throw new Hi3DException("Hunyuan 3D generation failed: " + message);
                }

                await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
            }
        }

        /// <summary>One API call; an error object in the reply becomes a Hi3DException with its code.</summary>
        private async Task<JsonDocument> CallAsync(string action, object body, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("X-TC-Action", action);
            request.Headers.TryAddWithoutValidation("X-TC-Version", ApiVersion);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new Hi3DException($"Hunyuan 3D {action} error {(int)response.StatusCode}: {json}", (int)response.StatusCode);

            var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("Response", out var root))
            {
                doc.Dispose();
                throw new Hi3DException($"Hunyuan 3D {action} reply has no Response.");
            }
            if (root.TryGetProperty("Error", out var error))
            {
                string message = error.TryGetProperty("Message", out var m) ? m.GetString() : "unknown error";
                doc.Dispose();
                throw new Hi3DException($"Hunyuan 3D {action} failed: {message}");
            }
            return doc;
        }

        private async Task<byte[]> DownloadModelAsync(string url, CancellationToken ct)
        {
            using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new Hi3DException($"Hunyuan 3D model download error {(int)response.StatusCode}", (int)response.StatusCode);
            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
    }
}
