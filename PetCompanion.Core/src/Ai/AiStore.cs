/*
 * Keeps the llama.cpp engine, one chosen model, that model's optional vision file and the speech
 * tool under one root folder, and fetches each piece only when its marker is missing or stale.
 * Every fetch goes through DownloadAsync, which resumes into a ".partial" file, checks its SHA-256
 * and only then moves it into place. The install methods write the ".verified" marker last, after
 * download and extraction succeed, and the installed checks read those markers through IsVerified.
 * Zipped tools are extracted into a ".new" staging folder and swapped in whole.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace PetCompanion.Core.Ai;

/// <summary>
/// Everything the on-device AI needs on disk: the llama.cpp engine and one
/// chosen model. First use downloads checksummed copies, resumably, into
/// %LOCALAPPDATA%\Pixy\pet-ai.
/// </summary>
public sealed class AiStore
{
    /// <summary>
    /// Built on first use, only when no client is passed in. The timeout is infinite so a long
    /// model download is never cut off by the client; cancellation comes from the token instead.
    /// Redirects are followed up to ten hops.
    /// </summary>
    private static readonly Lazy<HttpClient> DefaultHttp = new(() =>
    {
        var http = new HttpClient(new SocketsHttpHandler()
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10,
        })
        { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PixyPet/1.0");
        return http;
    });

    private readonly HttpClient _http;

    private const string VerifiedSuffix = ".verified";

    /// <summary>
    /// A null root resolves to LocalApplicationData\Pixy\pet-ai, and a null client uses the shared
    /// one. Passing both lets the store run against another folder and transport.
    /// </summary>
    public AiStore(string? root = null, HttpClient? http = null)
    {
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pixy", "pet-ai");
        _http = http ?? DefaultHttp.Value;
    }

    public string Root { get; }
    public string EngineDirectory => Path.Combine(Root, "engine");
    public string ModelsDirectory => Path.Combine(Root, "models");
    public string ServerPath => Path.Combine(EngineDirectory, "llama-server.exe");
    /// <summary>
    /// The catalog file name is used as is, so every model and vision file sits flat in the models
    /// folder.
    /// </summary>
    public string ModelPath(AiModel model) => Path.Combine(ModelsDirectory, model.File.FileName);

    // Installed = verified, not merely present. The markers keep this check
    // cheap instead of rehashing the model on every call. A marker records the
    // SHA-256 that was actually verified, so a changed catalog entry
    // re-verifies instead of trusting stale bytes.
    public bool EngineInstalled => File.Exists(ServerPath)
        && IsVerified(Path.Combine(Root, "downloads", AiCatalog.Engine.FileName), AiCatalog.Engine, keepFile: false);
    /// <summary>
    /// A model must still be on disk at its catalog length. The engine zip is deleted after
    /// extraction, so EngineInstalled checks only the zip's marker and the server executable.
    /// </summary>
    public bool ModelInstalled(AiModel model) => IsVerified(ModelPath(model), model.File, keepFile: true);
    public bool Installed(AiModel model) => EngineInstalled && ModelInstalled(model);

    /// <summary>
    /// Null when the model has no vision file; VisionInstalled is then false, so callers need not
    /// test Vision first.
    /// </summary>
    public string? VisionPath(AiModel model) => model.Vision is { } vision
        ? Path.Combine(ModelsDirectory, vision.FileName)
        : null;
    public bool VisionInstalled(AiModel model) => model.Vision is { } vision
        && IsVerified(VisionPath(model)!, vision, keepFile: true);

    /// <summary>Downloads and verifies the model's vision file, if it has one
    /// and it is not installed yet.</summary>
    public async Task InstallVisionAsync(AiModel model, IProgress<AiProgress>? progress, CancellationToken cancel)
    {
        // Asking for a vision file on a model without one throws, rather than returning as if it
        // were installed.
        if (model.Vision is not { } vision)
            throw new InvalidOperationException(model.Title + " can't see images.");
        if (VisionInstalled(model)) return;
        var path = VisionPath(model)!;
        await DownloadAsync(vision, path, progress, cancel).ConfigureAwait(false);
        // If DownloadAsync throws (a checksum mismatch, a network error or cancellation), no
        // marker is written and the next call retries.
        MarkVerified(path, vision);
    }

    /// <summary>Bytes that an Install(model) call would still need to download.</summary>
    public long BytesNeeded(AiModel model) =>
        (EngineInstalled ? 0 : AiCatalog.Engine.Bytes) +
        (ModelInstalled(model) ? 0 : model.File.Bytes);

    /// <summary>
    /// Sums every file under Root, including .partial downloads and markers. A missing Root counts
    /// as 0.
    /// </summary>
    public long BytesOnDisk()
    {
        try
        {
            return Directory.Exists(Root)
                ? new DirectoryInfo(Root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
        }
        catch
        {
            // A scan interrupted mid-refresh (a concurrent install deleting
            // *.partial, or a locked file) must not crash the caller.
            return 0;
        }
    }

    /// <summary>Downloads whatever the engine/model still needs, verifies it, and
    /// leaves something that runs. Resumable: rerunning picks up where a dropped
    /// connection left off. Safe to call when everything is installed (no-op).</summary>
    public async Task InstallAsync(AiModel model, IProgress<AiProgress>? progress, CancellationToken cancel)
    {
        // Each step checks its own marker, so a rerun after a failure skips whatever already
        // finished.
        if (!EngineInstalled)
        {
            var zip = Path.Combine(Root, "downloads", AiCatalog.Engine.FileName);
            await DownloadAsync(AiCatalog.Engine, zip, progress, cancel).ConfigureAwait(false);
            // If extraction throws, no marker is written and the zip stays. The next run finds it
            // at full length, rehashes it, and returns from DownloadAsync without fetching it
            // again.
            ExtractEngine(zip);
            MarkVerified(zip, AiCatalog.Engine);
            // The marker path is derived from the zip path, so EngineInstalled still works after
            // the zip is gone.
            TryDelete(zip); // the binaries are extracted; don't keep the zip
        }
        if (!ModelInstalled(model))
        {
            var path = ModelPath(model);
            await DownloadAsync(model.File, path, progress, cancel).ConfigureAwait(false);
            MarkVerified(path, model.File);
        }
    }

    public void DeleteAll()
    {
        if (Directory.Exists(Root))
            Directory.Delete(Root, recursive: true);
    }

    /// <summary>One model stays on disk; the other catalog models, with their
    /// partial downloads, markers and vision files, are deleted.</summary>
    public void DeleteModelsExcept(AiModel keep)
    {
        // Only these three catalog models are cleaned up. For each one, the file, its .partial and
        // its marker are removed.
        foreach (var other in new[] { AiCatalog.Tiny, AiCatalog.Small, AiCatalog.Large })
        {
            if (other == keep) continue;
            TryDelete(ModelPath(other));
            TryDelete(ModelPath(other) + ".partial");
            TryDelete(ModelPath(other) + VerifiedSuffix);
            if (VisionPath(other) is { } vision)
            {
                TryDelete(vision);
                TryDelete(vision + ".partial");
                TryDelete(vision + VerifiedSuffix);
            }
        }
    }

    /// <summary>
    /// Data goes to destination + ".partial" and is moved to destination only after its hash
    /// matches. For example, with a 100-byte file and 40 bytes already on disk, the request asks
    /// for "bytes=40-". A 206 reply appends, while a 200 reply resets have to 0 and rewrites the
    /// file.
    /// </summary>
    internal async Task DownloadAsync(AiDownload file, string destination, IProgress<AiProgress>? progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A complete file already at the destination is rehashed. If it matches, the method
        // returns and leaves marking to the caller. If not, it is deleted and the download
        // proceeds.
        if (File.Exists(destination) && new FileInfo(destination).Length == file.Bytes)
        {
            progress?.Report(new AiProgress(file.Title + " (checking)", file.Bytes, file.Bytes));
            if (string.Equals(await HashAsync(destination, cancel).ConfigureAwait(false), file.Sha256, StringComparison.OrdinalIgnoreCase))
                return;
            TryDelete(destination);
        }

        var partial = destination + ".partial";
        var have = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        if (have > file.Bytes) // odd; start over rather than appending garbage
        {
            TryDelete(partial);
            have = 0;
        }

        // When the partial file already holds exactly file.Bytes, there is no request and control
        // goes straight to the hash check.
        if (have < file.Bytes)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, file.Uri);
            if (have > 0)
                request.Headers.Range = new RangeHeaderValue(have, null);

            // ResponseHeadersRead lets the body stream to disk instead of being buffered whole in
            // memory.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
            // A non-success status throws and leaves the partial file as it was, ready for the
            // next resume.
            response.EnsureSuccessStatusCode();
            // Server ignored the Range header: appending then would corrupt
            // the file, so start over.
            if (have > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                have = 0;

            await using var source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            // FileMode.Create truncates, which is what discards stale bytes when have was reset to
            // 0.
            await using var target = new FileStream(partial,
                have > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);

            var buffer = new byte[1 << 20];
            var done = have;
            // Report every 4 MiB and when the file completes.
            var lastReport = 0L;
            int read;
            while ((read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                done += read;
                // 4L << 20 is 4 MiB, so a 10 MiB file reports at 4, 8 and 10 MiB; the final report
                // comes from done reaching file.Bytes.
                if (done - lastReport >= 4L << 20 || done == file.Bytes)
                {
                    lastReport = done;
                    progress?.Report(new AiProgress(file.Title, done, file.Bytes));
                }
            }
        }

        progress?.Report(new AiProgress(file.Title + " (checking)", file.Bytes, file.Bytes));
        // HashAsync returns lowercase hex, so the catalog hash is compared case-insensitively.
        if (!string.Equals(await HashAsync(partial, cancel).ConfigureAwait(false), file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(partial);
            throw new InvalidDataException(file.Title + " did not match its published checksum and was deleted. Please try again.");
        }

        // File.Move here has no overwrite, so an existing destination must be removed first or the
        // move throws.
        TryDelete(destination);
        File.Move(partial, destination);
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancel)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var digest = await SHA256.HashDataAsync(stream, cancel).ConfigureAwait(false);
        // Yields 64 lowercase hex characters for the 32-byte digest.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    internal void ExtractEngine(string zip)
    {
        // Any staging folder left by an earlier interrupted run is cleared before extraction
        // starts.
        var staging = EngineDirectory + ".new";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        using (var archive = ZipFile.OpenRead(zip))
        {
            foreach (var entry in archive.Entries)
            {
                // Flat archive, flat folder. Anything referencing a directory
                // component is refused — no zip-slip.
                var name = entry.FullName;
                if (name.Length == 0 || name.Contains('/') || name.Contains('\\')) continue;
                // Only the server executable, DLLs and LICENSE files are extracted; every other
                // entry is skipped.
                var keep = name.Equals("llama-server.exe", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("LICENSE", StringComparison.OrdinalIgnoreCase);
                if (keep) entry.ExtractToFile(Path.Combine(staging, name), overwrite: true);
            }
        }

        // The check runs before the live engine folder is touched, so a bad archive leaves the
        // installed engine in place.
        if (!File.Exists(Path.Combine(staging, "llama-server.exe")))
            throw new InvalidDataException("The engine download did not contain llama-server.exe.");

        // Directory.Move fails when the target exists, so the old engine is removed first; the two
        // steps are not atomic.
        if (Directory.Exists(EngineDirectory)) Directory.Delete(EngineDirectory, true);
        Directory.Move(staging, EngineDirectory);
    }

    private static void MarkVerified(string path, AiDownload file)
        => File.WriteAllText(path + VerifiedSuffix, file.Sha256);

    private static bool IsVerified(string path, AiDownload file, bool keepFile)
    {
        try
        {
            var marker = path + VerifiedSuffix;
            // The marker text is trimmed and compared ordinally with case to the catalog hash.
            // With keepFile false, a matching marker alone is enough.
            if (!File.Exists(marker) || File.ReadAllText(marker).Trim() != file.Sha256) return false;
            return !keepFile || (File.Exists(path) && new FileInfo(path).Length == file.Bytes);
        }
        catch
        {
            // Any I/O failure reading the marker or the file counts as not installed, which leads
            // to a fresh download rather than an exception.
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        // A missing path does nothing, and delete failures are swallowed.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }

    // ── Speech (spoken commands) ──────────────────────────────────────────────
    // Separate binaries and separate markers, installed independently of the
    // language model.

    public string SpeechDirectory => Path.Combine(Root, "speech");
    public string WhisperPath => Path.Combine(SpeechDirectory, "whisper-cli.exe");
    public string SpeechModelPath => Path.Combine(ModelsDirectory, SpeechCatalog.Model.FileName);
    /// <summary>
    /// This is the speech zip's download path; its marker beside it outlives the zip, which is
    /// deleted after extraction.
    /// </summary>
    private string SpeechZipMarker => Path.Combine(Root, "downloads", SpeechCatalog.Engine.FileName);

    /// <summary>
    /// The whisper executable, the zip's marker and the speech model with its marker must all be
    /// present and current.
    /// </summary>
    public bool SpeechInstalled =>
        File.Exists(WhisperPath)
        && IsVerified(SpeechZipMarker, SpeechCatalog.Engine, keepFile: false)
        && IsVerified(SpeechModelPath, SpeechCatalog.Model, keepFile: true);

    public async Task InstallSpeechAsync(IProgress<AiProgress>? progress, CancellationToken cancel)
    {
        // Same order as the engine: download, extract, mark, then delete the zip. A failed
        // extraction leaves no marker.
        if (!File.Exists(WhisperPath) || !IsVerified(SpeechZipMarker, SpeechCatalog.Engine, keepFile: false))
        {
            var zip = SpeechZipMarker;
            await DownloadAsync(SpeechCatalog.Engine, zip, progress, cancel).ConfigureAwait(false);
            ExtractSpeech(zip);
            MarkVerified(zip, SpeechCatalog.Engine);
            TryDelete(zip);
        }
        // The speech model is checked on its own, so it is fetched even when the tool binaries are
        // already installed.
        if (!IsVerified(SpeechModelPath, SpeechCatalog.Model, keepFile: true))
        {
            await DownloadAsync(SpeechCatalog.Model, SpeechModelPath, progress, cancel).ConfigureAwait(false);
            MarkVerified(SpeechModelPath, SpeechCatalog.Model);
        }
    }

    private void ExtractSpeech(string zip)
    {
        var staging = SpeechDirectory + ".new";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        using (var archive = ZipFile.OpenRead(zip))
        {
            foreach (var entry in archive.Entries)
            {
                // Entries may sit in a subdirectory of the archive; extract by
                // name only, which also refuses zip-slip.
                var name = entry.Name;
                // entry.Name is empty for directory entries and is the last path component
                // otherwise, so nested files are flattened into staging. When two entries share a
                // name, the later one overwrites the earlier.
                if (name.Length == 0) continue;
                var keep = name.Equals("whisper-cli.exe", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("whisper.dll", StringComparison.OrdinalIgnoreCase)
                    || (name.StartsWith("ggml", StringComparison.OrdinalIgnoreCase)
                        && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
                if (keep) entry.ExtractToFile(Path.Combine(staging, name), overwrite: true);
            }
        }

        // As with the engine, the old folder is removed and the staged one moved into its place.
        if (Directory.Exists(SpeechDirectory)) Directory.Delete(SpeechDirectory, true);
        Directory.Move(staging, SpeechDirectory);
    }

}
