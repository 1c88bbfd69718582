/*
 * Drives an image-to-3D workflow against a remote HTTP API in four steps. Each reference image is
 * uploaded for a file id, the id or ids go into a task-creation request that returns a task id,
 * the task is polled until it reaches a terminal status, and the model URL from the finished task
 * is downloaded as raw bytes. GenerateFromImageAsync and GenerateFromMultiviewAsync run these
 * steps in that order, each step feeding the next. All requests share the one HttpClient created
 * in the constructor and released by Dispose. Failures from HTTP status, nonzero body codes or
 * missing fields surface as TripoException.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaLia.Tripo
{
    /// <summary>
    /// Client for the Tripo cloud service.
    /// Provides image-to-3D generation: upload a reference image, submit a
    /// generation task, poll until completion, and download the model.
    /// </summary>
    public sealed class TripoClient : IDisposable
    {
        /// <summary>
        /// Every endpoint except the download is built from this base; DownloadModelAsync uses the
        /// absolute URL returned by polling instead.
        /// </summary>
        private const string BaseUrl = "https://openapi.tripo3d.ai/v3";
        /// <summary>
        /// A wall-clock cap on the whole polling loop, separate from the per-request HttpClient
        /// timeout. With the fixed 2-second delay it allows at most about 900 status queries (1800
        /// s / 2 s), and fewer once request time is counted.
        /// </summary>
        private static readonly TimeSpan PollLimit = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Its Timeout bounds each single request, so a long generation is limited by PollLimit
        /// rather than by this value.
        /// </summary>
        private readonly HttpClient _http;

        public TripoClient(Func<string> publishTokenProvider, TimeSpan? timeout = null)
        {
            // A missing provider is reported as TripoException rather than ArgumentNullException,
            // so callers catching only TripoException also see this case.
            if (publishTokenProvider == null) throw new TripoException("Publish token provider is null.");
            // Requests pass through ProxyTunnelHandler, which is given the token provider and the
            // "tripo" label; how the token is applied is up to that handler, not this class.
            _http = new HttpClient(new Core.ProxyTunnelHandler(publishTokenProvider, "tripo"))
            {
                Timeout = timeout ?? TimeSpan.FromMinutes(5),
            };
            // As a default header it goes on every request, the model download included.
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public void Dispose() => _http.Dispose();

        // ----------------------------------------------------------------------
        // Step 1 — upload the reference image, get back a Tripo file_id.
        // ----------------------------------------------------------------------
        public async Task<string> UploadImageAsync(byte[] imageBytes, string fileName, CancellationToken ct)
        {
            // Disposing the form also disposes the byte content added to it, so fileContent needs
            // no separate using.
            using var form = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(imageBytes);
            // The part is sent as octet-stream whatever the file is; only fileName travels as the
            // part's filename.
            fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");
            form.Add(fileContent, "file", fileName);

            var response = await _http.PostAsync($"{BaseUrl}/file/upload", form, ct).ConfigureAwait(false);
            // The body is read before the status check so the error message can carry the server's
            // own text.
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new TripoException($"Tripo upload error {(int)response.StatusCode}: {json}", response.StatusCode);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The API can report failure inside an HTTP success: a present, nonzero code is an
            // error, while a response with no code at all is accepted.
            if (root.TryGetProperty("code", out var code) && code.GetInt32() != 0)
            {
                string msg = root.TryGetProperty("message", out var m) ? m.GetString() : "unknown error";
                throw new TripoException($"Tripo upload failed: {msg}");
            }
            // Both data and data.file_id must exist; a present but null file_id would return null
            // from GetString.
            if (!root.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("file_id", out var fid))
            {
                throw new TripoException("Tripo upload response did not include a file_id.");
            }
            return fid.GetString();
        }

        // ----------------------------------------------------------------------
        // Step 2 — submit image-to-3D generation task.
        // ----------------------------------------------------------------------
        public async Task<string> SubmitJobAsync(string fileToken, string modelVersion, CancellationToken ct)
        {
            // Anonymous property names become JSON keys as written, so file_id, model_version and
            // the rest must match the API's spelling; options serializes as an empty object.
            string bodyJson = JsonSerializer.Serialize(new
            {
                type = "task_create_image",
                purpose = "image_to_model",
                source = new
                {
                    file_id = fileToken,
                    file_type = "png",
                },
                model_version = modelVersion,
                options = new { },
            });
            using var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            using var response = await _http.PostAsync($"{BaseUrl}/task", content, ct).ConfigureAwait(false);
            return await ProcessSubmissionResponseAsync(response).ConfigureAwait(false);
        }

        /// <summary>
        /// Same request as SubmitJobAsync except the source carries a file_ids array, whose order
        /// is the order the caller uploaded the images in.
        /// </summary>
        public async Task<string> SubmitMultiviewJobAsync(string[] fileTokens, string modelVersion, CancellationToken ct)
        {
            string bodyJson = JsonSerializer.Serialize(new
            {
                type = "task_create_image",
                purpose = "image_to_model",
                source = new
                {
                    file_ids = fileTokens,
                    file_type = "png",
                },
                model_version = modelVersion,
                options = new { },
            });
            using var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            using var response = await _http.PostAsync($"{BaseUrl}/task", content, ct).ConfigureAwait(false);
            return await ProcessSubmissionResponseAsync(response).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared by both submit methods: the same status, code and data checks as the upload, but
        /// it extracts data.task_id.
        /// </summary>
        private async Task<string> ProcessSubmissionResponseAsync(HttpResponseMessage response)
        {
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new TripoException($"Tripo submit error {(int)response.StatusCode}: {json}", response.StatusCode);
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("code", out var code) && code.GetInt32() != 0)
            {
                string msg = root.TryGetProperty("message", out var m) ? m.GetString() : "unknown error";
                throw new TripoException($"Tripo submit failed: {msg}");
            }
            if (!root.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("task_id", out var jid))
            {
                throw new TripoException("Tripo submit response did not include a task_id.");
            }
            return jid.GetString();
        }

        // ----------------------------------------------------------------------
        // Step 3 — poll status until done / failed.
        // ----------------------------------------------------------------------
        public async Task<string> PollForCompletionAsync(
            string taskId, IProgress<string> progress, CancellationToken ct)
        {
            // The wait between queries is 2 seconds on every iteration; nothing in the loop
            // changes it.
            TimeSpan backoff = TimeSpan.FromSeconds(2);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // Cancellation is checked at the top of each pass and is also passed to GetAsync
                // and Task.Delay, so it interrupts a request or a wait too.
                ct.ThrowIfCancellationRequested();
                // The limit is checked only before each query, so a request started at 29:59 still
                // runs to completion.
                if (stopwatch.Elapsed > PollLimit)
                {
                    throw new TripoException($"Tripo task exceeded {PollLimit.TotalMinutes:0}-minute polling timeout.");
                }

                using var response = await _http.GetAsync($"{BaseUrl}/task/{taskId}", ct).ConfigureAwait(false);
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new TripoException($"Tripo status error {(int)response.StatusCode}: {json}",
                        response.StatusCode);
                }

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("code", out var code) && code.GetInt32() != 0)
                {
                    string msg = root.TryGetProperty("message", out var m) ? m.GetString() : "unknown error";
                    throw new TripoException($"Tripo status query failed: {msg}");
                }
                if (!root.TryGetProperty("data", out var data))
                {
                    throw new TripoException("Tripo status response did not include data.");
                }
                if (!data.TryGetProperty("status", out var statusEl))
                {
                    throw new TripoException("Tripo status response did not include data.status.");
                }

                string status = statusEl.GetString();
                // Progress is optional in the response and reported as 0 when absent.
                int pct = data.TryGetProperty("progress", out var p) ? p.GetInt32() : 0;
                // For example a running task at 40 percent reports "Status: running (40%)".
                progress?.Report($"Status: {status} ({pct}%)");

                // Only success returns; failed, cancelled and banned throw; any other status value
                // just waits and polls again.
                if (status == "success")
                {
                    // A success without output.model, or with a blank URL, is treated as an error
                    // rather than returned.
                    if (!data.TryGetProperty("output", out var output) ||
                        !output.TryGetProperty("model", out var murl))
                    {
                        throw new TripoException("Tripo task succeeded but output.model is missing.");
                    }
                    var url = murl.GetString();
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        throw new TripoException("Tripo task succeeded but model URL is empty.");
                    }
                    return url;
                }
                if (status == "failed"
                    || status == "cancelled"
                    || status == "banned")
                {
                    // Uses the server's message when present, otherwise repeats the status, e.g.
                    // "Tripo generation failed: failed".
                    string stateMsg = data.TryGetProperty("message", out var sm) ? sm.GetString() : status;
                    throw new TripoException($"Tripo generation {status}: {stateMsg}");
                }

                // A cancellation during this wait throws TaskCanceledException, not
                // TripoException.
                await Task.Delay(backoff, ct).ConfigureAwait(false);
            }
        }

        // ----------------------------------------------------------------------
        // Step 4 — download the model bytes from the returned URL.
        // ----------------------------------------------------------------------
        public async Task<byte[]> DownloadModelAsync(string url, CancellationToken ct)
        {
            // The URL is absolute, so BaseUrl is not applied, but the request still goes through
            // the same handler and default headers.
            var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new TripoException($"Tripo model download error {(int)response.StatusCode}",
                    response.StatusCode);
            // The whole model is buffered into memory before it is returned.
            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        // ----------------------------------------------------------------------
        // End-to-end convenience: go from image to model bytes.
        // ----------------------------------------------------------------------
        public async Task<byte[]> GenerateFromImageAsync(
            byte[] imageBytes, string fileName, string modelVersion,
            IProgress<string> progress, CancellationToken ct)
        {
            // Progress may be null; every report uses the null-conditional call.
            progress?.Report("Uploading reference image…");
            string fileToken = await UploadImageAsync(imageBytes, fileName, ct).ConfigureAwait(false);

            progress?.Report("Submitting generation job…");
            string taskId = await SubmitJobAsync(fileToken, modelVersion, ct).ConfigureAwait(false);

            progress?.Report($"Generation job {taskId} submitted. Waiting for Tripo to process…");
            string modelUrl = await PollForCompletionAsync(taskId, progress, ct).ConfigureAwait(false);

            progress?.Report("Downloading model…");
            return await DownloadModelAsync(modelUrl, ct).ConfigureAwait(false);
        }

        public async Task<byte[]> GenerateFromMultiviewAsync(
            (byte[] image, string fileName)[] images, string modelVersion,
            IProgress<string> progress, CancellationToken ct)
        {
            // Uploads run one after another; if any upload throws, the job is never submitted,
            // though earlier uploads have already completed.
            progress?.Report($"Batch uploading {images.Length} multiview reference images…");
            // fileTokens[i] holds the id for images[i], so the submitted order matches the
            // caller's order.
            string[] fileTokens = new string[images.Length];
            for (int i = 0; i < images.Length; i++)
            {
                progress?.Report($"Uploading image {i + 1}/{images.Length}…");
                fileTokens[i] = await UploadImageAsync(images[i].image, images[i].fileName, ct).ConfigureAwait(false);
            }

            progress?.Report("Submitting multiview generation job to Tripo3D…");
            string taskId = await SubmitMultiviewJobAsync(fileTokens, modelVersion, ct).ConfigureAwait(false);

            progress?.Report($"Generation job {taskId} submitted. Waiting for Tripo3D to process multi-angle views…");
            string modelUrl = await PollForCompletionAsync(taskId, progress, ct).ConfigureAwait(false);

            progress?.Report("Downloading model…");
            return await DownloadModelAsync(modelUrl, ct).ConfigureAwait(false);
        }
    }
}
