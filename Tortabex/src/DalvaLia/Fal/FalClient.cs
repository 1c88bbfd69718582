/*
 * Turns local images into references fal.ai can fetch, submits a 3D generation job to its queue,
 * polls until it ends, fetches the result and finds a model link in it for download. Small images
 * are inlined as base64 and larger ones go through a two-step CDN upload. Submission retries with
 * other image field names only on 400/422 responses. Every request goes through one HttpClient
 * built on a ProxyTunnelHandler, and any non-success response or unparsable body surfaces as a
 * FalException that carries the HTTP status where one exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DalvaLia.Core;

namespace DalvaLia.Fal;

/// <summary>通过托管的 fal.ai 队列 REST API 生成 3D。</summary>
public sealed class FalClient : IDisposable
{
    /// <summary>
    /// Used when the submit response lacks status or response URLs; those paths are then built as
    /// root, model id and request id.
    /// </summary>
    private const string QueueRoot = "https://queue.fal.run";
    private const string CdnInitiate = "https://rest.alpha.fal.ai/storage/upload/initiate?storage_type=fal-cdn-v3";
    /// <summary>
    /// The limit is inclusive: a 4,194,304-byte image is still inlined, and one byte more sends it
    /// to the CDN upload.
    /// </summary>
    private const int DataUriLimitBytes = 4194304;
    /// <summary>
    /// Caps the whole polling loop, counted from the first poll after submission. It is separate
    /// from the per-request HttpClient timeout.
    /// </summary>
    private static readonly TimeSpan PollLimit = TimeSpan.FromMinutes(30);

    /// <summary>兜底探测的图片字段，顺序 = 尝试顺序。与模型自身 ImageField 合并后<b>逐个尝试</b>，
    /// 收到校验错误（400 / 422）后切换下一个字段。</summary>
    private static readonly string[] ImageFieldAliases =
    {
        "<_cs_0>", "<_cs_1>", "<_cs_2>", "<_cs_3>", "<_cs_4>"
    };

    /// <summary>结果里可能携带 3D 文件的候选键。</summary>
    private static readonly string[] MeshKeys =
    {
        "<_cs_5>", "<_cs_6>", "<_cs_7>", "<_cs_8>", "<_cs_9>", "<_cs_10>"
    };

    private readonly HttpClient _http;

    public FalClient(Func<string> publishTokenProvider, TimeSpan? timeout = null)
    {
        if (publishTokenProvider is null) throw new FalException("__DalvaLiaConst_10");
        // Each HTTP call (submit, every poll, result fetch, upload, download) gets its own
        // timeout, five minutes unless one is given.
        _http = new HttpClient(new Core.ProxyTunnelHandler(publishTokenProvider, "__DalvaLiaConst_12")) { Timeout = timeout ?? TimeSpan.FromMinutes(5) };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("__DalvaLiaConst_13"));
    }

    /// <summary>
    /// HttpClient built with a handler disposes that handler too, so the proxy handler's lifetime
    /// ends here.
    /// </summary>
    public void Dispose() => _http.Dispose();

    #region 图像引用

    /// <summary>把本机图片变成 fal 可拉取的引用：不超过上限的小图直接用 data URI，大图上传到 fal CDN。</summary>
    public async Task<string> CreateImageReferenceAsync(byte[] bytes, string mime, string fileName, CancellationToken ct)
    {
        // Builds the reference from a prefix, the MIME type, a separator and the base64 of the
        // bytes, with no network call.
        if (bytes.Length <= DataUriLimitBytes)
            return string.Concat("__DalvaLiaConst_14", mime, "__DalvaLiaConst_15", Convert.ToBase64String(bytes));
        return await UploadToCdnAsync(bytes, mime, fileName, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Two steps: POST the MIME type and file name to get an upload descriptor, then PUT the raw
    /// bytes to its upload URL and return the public URL.
    /// </summary>
    private async Task<string> UploadToCdnAsync(byte[] bytes, string mime, string fileName, CancellationToken ct)
    {
        JsonElement desc;
        try
        {
            // Failures of the descriptor request are rewrapped with a prefix but keep the HTTP
            // status, so callers can still tell 401 from 429.
            desc = await PostJsonAsync(CdnInitiate, new Dictionary<string, object?> { ["__DalvaLiaConst_16"] = mime, ["__DalvaLiaConst_17"] = fileName }, ct).ConfigureAwait(false);
        }
        catch (FalException ex) { throw new FalException("__DalvaLiaConst_18" + ex.Message, ex.Status, ex); }

        string? url = GetString(desc, "__DalvaLiaConst_19");
        // The public URL may arrive under either of two keys, and the first one wins.
        string? publicUrl = GetString(desc, "__DalvaLiaConst_20") ?? GetString(desc, "__DalvaLiaConst_21");
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(publicUrl)) throw new FalException("__DalvaLiaConst_22");

        using var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue(mime);
        using var response = await _http.PutAsync(url, content, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string err = await SafeReadAsync(response).ConfigureAwait(false);
            throw new FalException("__DalvaLiaConst_23" + (int)response.StatusCode + "__DalvaLiaConst_24" + err, response.StatusCode);
        }
        // Returned only after the PUT succeeded, so the URL points at bytes that were stored.
        return publicUrl;
    }
    #endregion

    #region 队列生命周期
    /// <summary>提交（图片字段<b>逐字段探测</b>）→ 轮询状态 → 取结果。</summary>
    public async Task<JsonElement> RunAsync(FalModel model, IReadOnlyList<string> imageRefs, DetailLevel detail, IProgress<string>? progress, CancellationToken ct)
    {
        JsonElement result = await SubmitWithFieldFallbackAsync(model, imageRefs, detail, progress, ct).ConfigureAwait(false);

        string? requestId = GetString(result, "__DalvaLiaConst_25");
        string? statusUrl = GetString(result, "__DalvaLiaConst_26");
        string? responseUrl = GetString(result, "__DalvaLiaConst_27");
        // Either the request id or the status URL is enough to poll. Without both there is nothing
        // to follow.
        if (string.IsNullOrEmpty(requestId) && string.IsNullOrEmpty(statusUrl)) throw new FalException("__DalvaLiaConst_28");

        var watch = Stopwatch.StartNew();
        // Backoff: the wait starts at 1 s and grows by 0.5 s until it reaches 5 s. That gives 1,
        // 1.5, …, 4.5 s (22 s in total) and then a steady 5 s.
        var delay = TimeSpan.FromSeconds(1);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Checked before each wait, so a job can run slightly past the limit by one delay plus
            // one poll request.
            if (watch.Elapsed > PollLimit)
                throw new FalException("__DalvaLiaConst_29" + PollLimit.TotalMinutes.ToString("__DalvaLiaConst_30") + "__DalvaLiaConst_31" + "__DalvaLiaConst_32");
            await Task.Delay(delay, ct).ConfigureAwait(false);
            if (delay < TimeSpan.FromSeconds(5)) delay += TimeSpan.FromMilliseconds(500);

            // 优先用返回的状态地址，缺失时按请求 id 拼出
            string path = statusUrl ?? QueueRoot + "__DalvaLiaConst_33" + model.ModelId + "__DalvaLiaConst_34" + requestId + "__DalvaLiaConst_35";
            // A query parameter is appended to every poll URL.
            JsonElement status = await GetJsonAsync(AppendLogs(path), ct).ConfigureAwait(false);
            // A missing or non-string state falls back to the same value Humanise maps first, so
            // polling continues.
            string state = GetString(status, "__DalvaLiaConst_36") ?? "__DalvaLiaConst_78";

            progress?.Report(Humanise(state) + "__DalvaLiaConst_38" + watch.Elapsed.TotalSeconds.ToString("__DalvaLiaConst_30") + "__DalvaLiaConst_40");

            // Only this state leaves the loop and leads to fetching the result. The two states
            // below throw, and any other state keeps polling.
            if (string.Equals(state, "__DalvaLiaConst_82", StringComparison.OrdinalIgnoreCase)) break;
            if (string.Equals(state, "__DalvaLiaConst_42", StringComparison.OrdinalIgnoreCase) || string.Equals(state, "__DalvaLiaConst_43", StringComparison.OrdinalIgnoreCase))
                throw new FalException("__DalvaLiaConst_44" + Describe(status));
        }

        // Without a response URL, the result path is the status path without its trailing segment.
        string resultPath = responseUrl ?? QueueRoot + "__DalvaLiaConst_33" + model.ModelId + "__DalvaLiaConst_34" + requestId;
        return await GetJsonAsync(resultPath, ct).ConfigureAwait(false);
    }

    /// <summary>按顺序尝试一组候选图片字段名；只有校验类错误（400 / 422）才换下一个字段。
    /// 其它异常（认证、计费、瞬态）一律直接抛出。</summary>
    private async Task<JsonElement> SubmitWithFieldFallbackAsync(FalModel model, IReadOnlyList<string> imageRefs, DetailLevel detail, IProgress<string>? progress, CancellationToken ct)
    {
        var tried = new List<string>();
        FalException? lastValidation = null;
        // The model's own field is tried first. Aliases follow in array order, and an alias equal
        // to it is not added twice.
        var candidates = new List<string> { model.ImageField };
        foreach (string alt in ImageFieldAliases) if (!candidates.Contains(alt)) candidates.Add(alt);

        foreach (string field in candidates)
        {
            // An empty model field is skipped rather than submitted.
            if (string.IsNullOrEmpty(field)) continue;
            ct.ThrowIfCancellationRequested();
            tried.Add(field);
            var body = model.BuildPayload(imageRefs, detail);
            // When probing an alias, the payload is rebuilt fresh, the model's own key is dropped
            // and the images go under the alias.
            if (field != model.ImageField)
            {
                body.Remove(model.ImageField);
                // Aliases with a certain suffix receive a copy of all references, and the others
                // receive only the first one, so at least one reference is needed.
                body[field] = field.EndsWith("__DalvaLiaConst_48", StringComparison.Ordinal) ? new List<string>(imageRefs) : imageRefs[0];
            }
            progress?.Report("__DalvaLiaConst_49" + model.ModelId);

            // Only a validation status moves on to the next field. Auth, billing, rate-limit,
            // parse or transport errors propagate at once.
            try { return await PostJsonAsync(QueueRoot + "__DalvaLiaConst_50" + model.ModelId, body, ct).ConfigureAwait(false); }
            catch (FalException ex) when (IsValidationError(ex.Status)) { lastValidation = ex; }
        }
        // Reached only when every candidate got 400/422. The message lists the tried fields, and
        // the last validation error supplies the status and inner exception.
        throw new FalException("__DalvaLiaConst_51" + string.Join("__DalvaLiaConst_52", tried) + "__DalvaLiaConst_53" + Truncate(lastValidation?.Message, 600), lastValidation?.Status, lastValidation);
    }

    /// <summary>
    /// A FalException with no status never counts as a validation error.
    /// </summary>
    private static bool IsValidationError(HttpStatusCode? status) => status == HttpStatusCode.UnprocessableEntity || status == HttpStatusCode.BadRequest;

    /// <summary>结果里的 3D 文件地址：先看已知候选键 → 再遍历整个载荷找像 .glb 的链接 → 最后按候选键兜底。</summary>
    public static string? FindModelUrl(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Object) return null;

        // 结果可能再包一层对象，也可能直接是载荷；两种都兼容。
        JsonElement root = result;
        // If a nested object sits under this key, all three passes search inside it instead of the
        // outer object.
        if (result.TryGetProperty("__DalvaLiaConst_54", out var data) && data.ValueKind == JsonValueKind.Object) root = data;

        // 1) 已知候选键
        foreach (string key in MeshKeys)
            if (root.TryGetProperty(key, out var m) && LooksLikeGlb(m)) return GetString(m, "__DalvaLiaConst_55");

        // 2) 遍历整个载荷找第一个像模型的对象
        string? fromWalk = Walk(root);
        if (fromWalk is not null) return fromWalk;

        // 3) 直接键名兜底（不像 .glb 但带链接的项）
        foreach (string key in MeshKeys)
            if (root.TryGetProperty(key, out var m))
            {
                // The last pass accepts an object with any non-empty URL, or a bare string with a
                // required prefix, even when neither looks like a model file.
                if (m.ValueKind == JsonValueKind.Object)
                {
                    string? u = GetString(m, "__DalvaLiaConst_55"); if (!string.IsNullOrEmpty(u)) return u;
                }
                else if (m.ValueKind == JsonValueKind.String)
                {
                    string? u = m.GetString(); if (!string.IsNullOrEmpty(u) && u!.StartsWith("__DalvaLiaConst_57", StringComparison.OrdinalIgnoreCase)) return u;
                }
            }
        return null;
    }

    /// <summary>
    /// Depth-first in document order. An object is tested itself before its properties, arrays are
    /// scanned in order and scalars yield null, so the first match found wins.
    /// </summary>
    private static string? Walk(JsonElement node)
    {
        switch (node.ValueKind)
        {
            case JsonValueKind.Object:
                if (LooksLikeGlb(node)) return GetString(node, "__DalvaLiaConst_55");
                foreach (var p in node.EnumerateObject()) { string? hit = Walk(p.Value); if (hit is not null) return hit; }
                break;
            case JsonValueKind.Array:
                foreach (var item in node.EnumerateArray()) { string? hit = Walk(item); if (hit is not null) return hit; }
                break;
        }
        return null;
    }

    /// <summary>像不像一份可用的 3D 文件：链接或文件名以 .glb 结尾，或内容类型匹配。</summary>
    private static bool LooksLikeGlb(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object) return false;
        string? url = GetString(entry, "__DalvaLiaConst_55");
        if (string.IsNullOrEmpty(url)) return false;
        // Anything from the first '?' onward is dropped, so a query string cannot hide the suffix
        // on the URL.
        if (url!.Split('?', StringSplitOptions.None)[0].EndsWith("__DalvaLiaConst_60", StringComparison.OrdinalIgnoreCase)) return true;
        // Name and content type are read under the same keys sent in the CDN initiate request.
        string? name = GetString(entry, "__DalvaLiaConst_17") ?? string.Empty;
        if (name.EndsWith("__DalvaLiaConst_60", StringComparison.OrdinalIgnoreCase)) return true;
        string contentType = GetString(entry, "__DalvaLiaConst_16") ?? string.Empty;
        return contentType.IndexOf("__DalvaLiaConst_64", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    #endregion

    #region I/O

    /// <summary>下载产物到本地文件。</summary>
    public async Task DownloadAsync(string url, string destination, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Only headers are awaited here, so the body is streamed to disk instead of buffered in
        // memory.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new FalException("__DalvaLiaConst_65" + (int)response.StatusCode + "__DalvaLiaConst_65b", response.StatusCode);
        using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create replaces any existing file at the destination.
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        await input.CopyToAsync(output, ct).ConfigureAwait(false);
    }

    private async Task<JsonElement> PostJsonAsync(string url, Dictionary<string, object?> body, CancellationToken ct)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "__DalvaLiaConst_13");
        using var response = await _http.PostAsync(url, content, ct).ConfigureAwait(false);
        return await ReadJsonAsync(response).ConfigureAwait(false);
    }

    private async Task<JsonElement> GetJsonAsync(string url, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
        return await ReadJsonAsync(response).ConfigureAwait(false);
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response)
    {
        string text = await SafeReadAsync(response).ConfigureAwait(false);
        // The body is read before the status check so that error messages can include the server's
        // text.
        if (!response.IsSuccessStatusCode) throw new FalException(DescribeHttpFailure(response.StatusCode, text), response.StatusCode);
        // Clone detaches the root from the JsonDocument, which is disposed when this statement
        // ends.
        try { using var doc = JsonDocument.Parse(text); return doc.RootElement.Clone(); }
        catch (JsonException ex) { throw new FalException("__DalvaLiaConst_67" + Truncate(text, 400), response.StatusCode, ex); }
    }

    /// <summary>
    /// 401/403, 402 and 429 get their own messages, and any other failure status falls through with
    /// its number. Every branch appends the body cut to 600 characters.
    /// </summary>
    private static string DescribeHttpFailure(HttpStatusCode status, string body) => (int)status switch
    {
        401 or 403 => ("__DalvaLiaConst_68" + (int)status + "__DalvaLiaConst_24") + "__DalvaLiaConst_70" + Truncate(body, 600),
        402 => "__DalvaLiaConst_71" + Truncate(body, 600),
        429 => "__DalvaLiaConst_72" + Truncate(body, 600),
        _ => "__DalvaLiaConst_73" + (int)status + "__DalvaLiaConst_74" + Truncate(body, 600)
    };

    private static async Task<string> SafeReadAsync(HttpResponseMessage response)
    {
        // Any read failure yields an empty string, so error reporting itself never throws.
        try { return await response.Content.ReadAsStringAsync().ConfigureAwait(false); }
        catch (Exception) { return string.Empty; }
    }
    #endregion

    #region 小工具

    /// <summary>
    /// Returns null for non-objects, missing properties and non-string values such as numbers.
    /// </summary>
    private static string? GetString(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// The separator depends on whether the URL already has a query, so both a plain URL and one
    /// with '?' get a valid query string.
    /// </summary>
    private static string AppendLogs(string url) => url + (url.Contains('?') ? "__DalvaLiaConst_75" : "__DalvaLiaConst_76") + "__DalvaLiaConst_77";

    /// <summary>
    /// Maps three known states to display text, and any other state is shown as it came.
    /// </summary>
    private static string Humanise(string state) => state switch
    {
        "__DalvaLiaConst_78" => "__DalvaLiaConst_79",
        "__DalvaLiaConst_80" => "__DalvaLiaConst_81",
        "__DalvaLiaConst_82" => "__DalvaLiaConst_83",
        _ => state
    };

    private static string Describe(JsonElement status)
    {
        // Status JSON for the failure message is cut to 600 characters.
        try { return Truncate(status.GetRawText(), 600); } catch (Exception) { return string.Empty; }
    }

    /// <summary>
    /// The suffix is added after cutting, so a 1000-character text with limit 600 keeps 600
    /// characters plus the suffix. Null or empty input gives an empty string.
    /// </summary>
    private static string Truncate(string? text, int limit)
        => string.IsNullOrEmpty(text) ? string.Empty : (text!.Length > limit ? text.Substring(0, limit) + "__DalvaLiaConst_84" : text);
    #endregion
}
