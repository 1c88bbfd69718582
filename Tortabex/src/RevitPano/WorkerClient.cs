using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace RevitPano
{
    /// <summary>
    /// Client of the 360 AI Pro render worker at <see cref="WorkerConfig.WorkerUrl"/>: renders a
    /// captured pano to a square image, converts that to a true 360 HDR and publishes a result.
    /// </summary>
    public sealed class WorkerClient : IDisposable
    {
        /// <summary>Reports a finished step ("pano", "render", "timing", "download", "cleanup",
        /// "cleanupError"), with its time in seconds where it has one.</summary>
        public delegate void ProgressCallback(string part, double? seconds);

        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        private readonly string _outputDir;

        public WorkerClient(string outputDir)
        {
            _outputDir = outputDir;
        }

        public sealed class PublishedJob
        {
            public string Id { get; set; }
        }

        public async Task<byte[]> RenderAsync(string panoPath, string prompt, string negative = null,
            ProgressCallback onProgress = null)
        {
            var started = DateTime.UtcNow;
            using var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(File.ReadAllBytes(panoPath)), "pano", Path.GetFileName(panoPath) },
                { new StringContent(prompt ?? ""), "prompt" },
                { new StringContent(negative ?? ""), "negative" },
            };
            onProgress?.Invoke("pano", null);
            var job = await ReadJsonAsync<PublishedJob>(await SendAsync("/render", form));
            onProgress?.Invoke("render", null);
            var bytes = await ReadBytesAsync(await SendAsync("/render/" + job.Id, null));
            onProgress?.Invoke("timing", (DateTime.UtcNow - started).TotalSeconds);
            onProgress?.Invoke("download", null);
            try
            {
                using var done = new HttpRequestMessage(HttpMethod.Delete, Url("/render/" + job.Id));
                done.Headers.Add("X-Secret", WorkerConfig.Secret);
                (await _http.SendAsync(done)).EnsureSuccessStatusCode();
                onProgress?.Invoke("cleanup", null);
            }
            catch (Exception) { onProgress?.Invoke("cleanupError", null); }
            return bytes;
        }

        /// <summary>The rendered square image turned into an equirectangular HDR.</summary>
        public async Task<byte[]> ConvertAsync(byte[] squarePng)
            => await ReadBytesAsync(await SendAsync("/convert", new ByteArrayContent(squarePng)));

        /// <summary>Writes the HDR beside the captures as "{baseName}-pano.hdr" (never over an
        /// existing file) and returns its path.</summary>
        public string WriteHdrResult(byte[] hdr, string baseName)
        {
            Directory.CreateDirectory(_outputDir);
            string path = Path.Combine(_outputDir, baseName + "-pano.hdr");
            for (int n = 2; File.Exists(path); n++)
                path = Path.Combine(_outputDir, $"{baseName}-pano_{n}.hdr");
            File.WriteAllBytes(path, hdr);
            return path;
        }

        public async Task<PublishedJob> PublishAsync(string panoPath)
            => await ReadJsonAsync<PublishedJob>(await SendAsync("/publish",
                new ByteArrayContent(File.ReadAllBytes(panoPath))));

        private string Url(string route)
        {
            var baseUrl = WorkerConfig.WorkerUrl;
            if (string.IsNullOrEmpty(baseUrl))
                throw new WorkerException("The 360 AI Pro worker address is not set.");
            return baseUrl + route;
        }

        /// <summary>POSTs the content (or GETs when it is null) with the secret; a refusal becomes a
        /// WorkerException carrying the worker's reply.</summary>
        private async Task<HttpResponseMessage> SendAsync(string route, HttpContent content)
        {
            using var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, Url(route))
            {
                Content = content
            };
            request.Headers.Add("X-Secret", WorkerConfig.Secret);
            var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                throw new WorkerException($"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
            return response;
        }

        private static async Task<byte[]> ReadBytesAsync(HttpResponseMessage response)
        {
            using (response) return await response.Content.ReadAsByteArrayAsync();
        }

        private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response)
        {
            using (response)
                return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        public void Dispose() => _http.Dispose();
    }
}
