/*
 * Sends images and text prompts to OpenRouter over one HttpClient and returns either generated
 * image bytes or generated prompt text. The two restyle methods pass file paths to
 * SendImageRequestAsync, which base64-encodes the files, picks the chat or images endpoint from
 * the model slug and hands the JSON body to PostForImageAsync. PostForImageAsync checks the
 * status, then FindImageData searches the whole response for image data. GeneratePromptAsync posts
 * an image plus BIM facts to the chat endpoint and reads the reply through ExtractMessageText.
 * Model and image size come from environment variables read on every call, so a change applies
 * without rebuilding the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DalvaLia.Core;

namespace RevitPano.Ai
{
    public sealed class NanoBananaClient : IDisposable
    {
        private const string OpenRouterEndpoint =
            "https://openrouter.ai/api/v1/chat/completions";
        private const string OpenRouterImagesEndpoint =
            "https://openrouter.ai/api/v1/images";

        /// <summary>
        /// Created once in the constructor, shared by every request and released only through
        /// Dispose.
        /// </summary>
        private readonly HttpClient _http;
        private readonly AiProvider _provider;

        public NanoBananaClient(Func<string> publishTokenProvider, AiProvider provider)
        {
            // A null delegate is rejected here, before any HttpClient is created.
            if (publishTokenProvider == null)
                throw new ArgumentException("OpenRouter API key is required", nameof(publishTokenProvider));
            _provider = provider;
            // The ten-minute timeout applies to every call made through this client, prompt
            // generation included.
            _http = new HttpClient(new ProxyTunnelHandler(publishTokenProvider, "openrouter-chat"))
            { Timeout = TimeSpan.FromMinutes(10) };
        }

        public Task<byte[]> RestylePanoramaAsync(string panoJpgPath,
            string prompt, CancellationToken ct)
        {
            // One image in the list, so on the chat path the request carries the prompt followed
            // by a single image.
            return SendImageRequestAsync(prompt,
                new[] { panoJpgPath }, ct);
        }

        public Task<byte[]> RestyleWithReferenceAsync(
            string inputPath, string referencePath, string prompt,
            CancellationToken ct)
        {
            // Order matters: after the prompt text, the input image comes before the reference
            // image in the request.
            return SendImageRequestAsync(prompt,
                new[] { inputPath, referencePath }, ct);
        }

        // ─── OpenRouter chat, image returned as base64 inside message ──
        private async Task<byte[]> SendImageRequestAsync(string prompt,
            string[] imagePaths, CancellationToken ct)
        {
            // Read on each call; when the variable is unset the size is 2K, and it is only sent on
            // the chat path below.
            string imageSize = Environment.GetEnvironmentVariable(
                    "OPENROUTER_IMAGE_SIZE")
                ?? "2K";

            var imagesB64 = new List<string>();
            // Files are read fully in the order given, each becoming one base64 string; a missing
            // file throws before any request is sent.
            foreach (var p in imagePaths)
                imagesB64.Add(Convert.ToBase64String(
                    await File.ReadAllBytesAsync(p, ct)));

            // OpenRouter model-slug. Override with OPENROUTER_IMAGE_MODEL env
            // var. google/gemini-3-pro-image-preview = “Nano Banana Pro”.
            // google/gemini-2.5-flash-image-preview  = “Nano Banana”.
            string model = Environment.GetEnvironmentVariable(
                    "OPENROUTER_IMAGE_MODEL")
                ?? "google/gemini-3-pro-image-preview";

            // Models outside the chat family use the images endpoint.
            if (!model.StartsWith("google/", StringComparison.OrdinalIgnoreCase))
            {
                // Every image is labelled as a JPEG data URL, and this body carries model, prompt
                // and images but no image_config.
                var imagesBody = JsonSerializer.Serialize(new
                {
                    model,
                    prompt,
                    images = imagesB64.Select(b64 => (object)new
                    {
                        type = "image_url",
                        image_url = new { url = "data:image/jpeg;base64," + b64 }
                    }).ToList()
                });
                return await PostForImageAsync(OpenRouterImagesEndpoint, imagesBody, ct);
            }

            // The text part comes first, then one image_url part per file in the order of
            // imagePaths.
            var contentParts = new List<object>
            {
                new { type = "text", text = prompt }
            };
            foreach (var b64 in imagesB64)
                contentParts.Add(new
                {
                    type = "image_url",
                    image_url = new { url = "data:image/jpeg;base64," + b64 }
                });

            // Both image and text modalities are requested so the chat endpoint can return image
            // output alongside any text.
            var body = new Dictionary<string, object>
            {
                ["model"] = model,
                ["messages"] = new object[]
                {
                    new { role = "user", content = contentParts }
                },
                ["modalities"] = new[] { "image", "text" }
            };
            body["image_config"] = new { image_size = imageSize };
            return await PostForImageAsync(OpenRouterEndpoint,
                JsonSerializer.Serialize(body), ct);
        }

        // POST a JSON body and extract the image from the response.
        private async Task<byte[]> PostForImageAsync(string endpoint, string body,
            CancellationToken ct)
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(endpoint, content, ct);
            // The body is read before the status check so it can be quoted in the error message.
            string json = await resp.Content.ReadAsStringAsync(ct);
            // Only the first 500 characters of the body go into the message: a 2,000-character
            // error body is cut to 500, while a 120-character one is kept whole.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"{_provider} {(int)resp.StatusCode} {resp.StatusCode}: " +
                    json.Substring(0, Math.Min(json.Length, 500)));
            using var doc = JsonDocument.Parse(json);
            // A success status is not enough; a response with no recognizable image data becomes
            // InvalidOperationException.
            var img = FindImageData(doc.RootElement);
            if (img == null)
                throw new InvalidOperationException(
                    $"{_provider} response missing image data.");
            // Convert.FromBase64String throws FormatException if the extracted text is not valid
            // base64.
            return Convert.FromBase64String(img);
        }

        public async Task<string> GeneratePromptAsync(string panoJpgPath, string bimFacts, bool isInterior, bool isPanorama, CancellationToken ct)
        {
            // Same variable and default as the image requests, so changing it switches the model
            // for both.
            string model = Environment.GetEnvironmentVariable(
                    "OPENROUTER_IMAGE_MODEL")
                ?? "google/gemini-3-pro-image-preview";

            var imageB64 = Convert.ToBase64String(
                await File.ReadAllBytesAsync(panoJpgPath, ct));

            // When isPanorama is false the perspective wording is used; both wordings say interior
            // even when isInterior is false.
            string viewType = isPanorama ? "panoramic 360 interior view" : "perspective interior render";
            string sceneType = isInterior ? "interior space" : "exterior space";
            string instruction =
                $"You are a world-class lighting and materials director for a Revit/AI rendering pipeline. " +
                $"You are given an image of a {viewType} of an {sceneType} and the BIM facts listing every material and light found by a checksum scan. " +
                $"If there is a material name in the BIM facts that starts with 'DalvaLia Proxy_', you MUST create a zero-tolerance translation instruction for that material: describe exactly what the physical material is, what it looks like, its texture, color, finish, and how it should be rendered. " +
                $"PRESERVATION MANDATE: If a material is already clearly visible and photorealistic in the BIM aiStyle or the image, do NOT change it — preserve it exactly. " +
                $"If any material is unknown, ambiguous, or rendered as proxy/chrome/Stingray in the image, ALWAYS write a safe neutral architectural description that prevents the renderer from inventing fantasy specular/chrome output. " +
                $"Produce ONLY the final prompt text that will be used as the render prompt. No preamble, no markdown, no explanation.";

            // The BIM facts follow a blank line, so instruction and facts travel as one text part
            // ahead of the image.
            var member = new
            {
                type = "text",
                text = instruction + "\n\n" + bimFacts
            };

            // Unlike the image requests, no modalities or image_config are sent here.
            var body = JsonSerializer.Serialize(new
            {
                model,
                messages = new[]
                {
                    new { role = "user", content = new object[] {member, new { type = "image_url", image_url = new { url = "data:image/jpeg;base64," + imageB64 } } } }
                }
            });

            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(OpenRouterEndpoint, content, ct);
            string json = await resp.Content.ReadAsStringAsync(ct);
            // Errors here are prefixed with OpenRouter rather than the configured provider and are
            // cut to 500 characters, as in PostForImageAsync.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"OpenRouter {(int)resp.StatusCode} {resp.StatusCode}: " +
                    json.Substring(0, Math.Min(json.Length, 500)));
            using var doc = JsonDocument.Parse(json);
            string text = ExtractMessageText(doc.RootElement);
            // A null from ExtractMessageText and a blank reply are both treated as failure.
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("LLM prompt generation returned no text.");
            return text.Trim();
        }

        private static string ExtractMessageText(JsonElement root)
        {
            try
            {
                // Only the first choice is read; a missing key throws KeyNotFoundException and an
                // empty choices array throws IndexOutOfRangeException, and both are caught below.
                var message = root.GetProperty("choices")[0].GetProperty("message");
                var content = message.GetProperty("content");
                if (content.ValueKind == JsonValueKind.String)
                    return content.GetString();
                // For part arrays, text parts are joined with no separator and parts without a
                // string text, such as images, are skipped.
                if (content.ValueKind == JsonValueKind.Array)
                {
                    var sb = new StringBuilder();
                    foreach (var part in content.EnumerateArray())
                        if (part.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                            sb.Append(t.GetString());
                    return sb.ToString();
                }
            }
            catch (Exception ex) when (ex is KeyNotFoundException or IndexOutOfRangeException or InvalidOperationException) { }
            // Reached when content is neither a string nor an array, or when the expected shape is
            // missing; the caller turns null into an error.
            return null;
        }

        public void Dispose() => _http.Dispose();

        // OpenRouter chat response: the image is returned as an
        // inline_data part (or a data URL inside "images" array) nested
        // somewhere under choices[].message.content[]. We do an iterative
        // BFS scan for any value that looks like a base64-encoded JPEG/PNG.
        private static string FindImageData(JsonElement root)
        {
            // best keeps the longest data:image/ URL seen, and dataFallback keeps the longest raw
            // string under a data or b64_json key.
            string best = null;
            string dataFallback = null;
            // Breadth-first over a queue instead of recursion, so deep nesting does not grow the
            // call stack.
            var queue = new Queue<JsonElement>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var el = queue.Dequeue();
                if (el.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in el.EnumerateObject())
                    {
                        // Strings are examined in place; any other value is queued, and numbers,
                        // booleans and nulls are simply dropped when dequeued.
                        if (p.Value.ValueKind == JsonValueKind.String)
                        {
                            string v = p.Value.GetString();
                            // A data URL counts under any key and is tested before the key-name
                            // check, so a data URL stored under data is handled as a URL.
                            if (v.StartsWith("data:image/", StringComparison.Ordinal))
                            {
                                if (best == null || v.Length > best.Length) best = v;
                            }
                            else if ((p.Name == "data" || p.Name == "b64_json")
                                     && (dataFallback == null || v.Length > dataFallback.Length))
                            {
                                dataFallback = v;
                            }
                        }
                        else queue.Enqueue(p.Value);
                    }
                }
                else if (el.ValueKind == JsonValueKind.Array)
                {
                    foreach (var x in el.EnumerateArray()) queue.Enqueue(x);
                }
            }
            // A data URL always wins over the fallback, even when it is shorter.
            if (best != null)
            {
                // Only the text after the first comma is returned: data:image/png;base64,AAAA
                // yields AAAA, and a URL with no comma yields null.
                int comma = best.IndexOf(',');
                return comma <= 0 ? null : best.Substring(comma + 1);
            }
            // Raw values of 1000 characters or fewer are ignored, so short strings under a data
            // key are not taken for an image.
            return dataFallback != null && dataFallback.Length > 1000 ? dataFallback : null;
        }
    }
}
