/*
 * Publishes an exported model or image file and returns its published link with a QR code. The
 * file is hashed into a fingerprint that also covers the request settings. If a retained upload
 * handle exists for the same endpoint and owner, the caller may resume it instead. Otherwise the
 * file is optimized in a temporary folder and uploaded through a PublishClient. A process-wide
 * gate runs one publication at a time. A registry of upload handles is shared across calls: the
 * client's callback fills it during upload, and entries are removed once an outcome is built, so
 * interrupted uploads stay available for a later call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaLia.Publishing;

/// <summary>
/// ChooseRecovery receives the pending upload's display name; leaving it null counts as choosing
/// Cancel. A TargetBytes of zero or less disables the soft size warning.
/// </summary>
public sealed class PublishRequest
{
    public PublishSource Source { get; set; }
    public string GlbPath { get; set; }
    public string DisplayName { get; set; }
    public bool RealScale { get; set; }
    public long TargetBytes { get; set; }
    public string Project { get; set; }
    public Func<string, PublicationRecoveryChoice> ChooseRecovery { get; set; }
}

public sealed class PublishOutcome
{
    public PublishedModel Model { get; set; }
    public OptimizeResult Optimization { get; set; }
    public byte[] QrPng { get; set; }
    public string DisplayName { get; set; }
    /// <summary>
    /// Null unless a size or QR-length warning was raised.
    /// </summary>
    public string Warning { get; set; }
}

public static class PublishService
{
    /// <summary>
    /// Hard cap of 200 MiB, which is 209,715,200 bytes; a file above it fails publication instead
    /// of only raising a warning.
    /// </summary>
    public const long MaxUploadBytes = 200L * 1024 * 1024;
    // One publication upload per process; a second click waits for the first.
    private static readonly SemaphoreSlim PublishGate = new(1, 1);
    /// <summary>
    /// Keyed by the endpoint with trailing slashes removed, plus the client's recovery owner. Each
    /// list keeps handles in the order they were added, so the last is the newest. Every access
    /// locks on the dictionary itself.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PublicationRecovery>> Pending = new();
    /// <summary>
    /// Called once per PublishAsync with the effective endpoint and token; being a settable field,
    /// it can be replaced to supply a different client.
    /// </summary>
    internal static Func<string, string, PublishClient> ClientFactory = (endpoint, token) => new PublishClient(endpoint, token);
    /// <summary>
    /// Without a fingerprint this returns the newest handle for the key; with one, it returns the
    /// newest handle whose Fingerprint matches, or null. list[^1] is safe because Forget never
    /// leaves an empty list behind.
    /// </summary>
    private static PublicationRecovery FindPending(string key, string fingerprint = null)
    {
        lock (Pending) return Pending.TryGetValue(key, out var list) ? fingerprint == null ? list[^1] : list.FindLast(value => value.Fingerprint == fingerprint) : null;
    }
    private static void Retain(string key, PublicationRecovery value)
    { lock (Pending) { if (!Pending.TryGetValue(key, out var list)) Pending[key] = list = new(); list.Add(value); } }
    /// <summary>
    /// Removing a key once its list empties keeps the non-empty-list rule that FindPending relies
    /// on.
    /// </summary>
    private static void Forget(string key, PublicationRecovery value)
    {
        lock (Pending)
            if (Pending.TryGetValue(key, out var list))
            {
                list.Remove(value);
                if (list.Count == 0) Pending.Remove(key);
            }
    }

    private static IGlbOptimizer optimizer = new PassthroughOptimizer();
    public static IGlbOptimizer Optimizer { get => optimizer; set => optimizer = value; }
    /// <summary>
    /// A non-blank OptimizerRoot in settings wins, then the bundled runtime; with neither, uploads
    /// pass through unoptimized. The chosen optimizer becomes the shared one used by later
    /// publications.
    /// </summary>
    public static IGlbOptimizer ConfigureOptimizer(DalvaLia.Core.Settings settings)
    {
        var optimizerRoot = settings?.OptimizerRoot;
        if (string.IsNullOrWhiteSpace(optimizerRoot)) optimizerRoot = FindBundledOptimizerRoot();
        Optimizer = string.IsNullOrWhiteSpace(optimizerRoot) ? new PassthroughOptimizer() : new DracoFixOptimizer(optimizerRoot, settings.GlbSimplifyError);
        return Optimizer;
    }

    // The optimizer runtime is shipped inside the product, so users do not
    // have to paste an installer path. Settings still allows an override.
    private static string FindBundledOptimizerRoot()
    {
        try
        {
            // Check the DLL's own folder first, then the per-user application
            // data folder.
            var dllDir = Path.GetDirectoryName(typeof(PublishService).Assembly.Location) ?? "";
            var roots = new[]
            {
                Path.Combine(dllDir, "optimizer"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PetCompanion", "optimizer"),
            };
            foreach (var r in roots)
                if (r.Length > 0 && File.Exists(Path.Combine(r, "node", "node.exe"))) return r;
        }
        catch (Exception) { /* optimizer absent - passthrough */ }
        return null;
    }

    public static async Task<PublishOutcome> PublishAsync(DalvaLia.Core.Settings settings, PublishRequest request,
                                                          IProgress<string> progress, CancellationToken ct)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        var client = ClientFactory(settings.EffectivePublishEndpoint, settings.EffectivePublishToken);
        try
        {
            // Endpoints that differ only by trailing slashes map to the same recovery key.
            string key = settings.EffectivePublishEndpoint.TrimEnd('/') + "|" + client.RecoveryOwner();
            // The snapshot is taken before waiting on the gate, so the handle that was pending
            // when this call started is still known after earlier publications finish.
            var pendingAtCall = FindPending(key);
            await PublishGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await PublishCoreAsync(settings, request, progress, ct, client, key, pendingAtCall).ConfigureAwait(false);
            }
            finally
            {
                PublishGate.Release();
            }
        }
        finally
        {
            // The client is disposed whether publication succeeds, fails, or is cancelled while
            // waiting for the gate.
            client?.Dispose();
        }
    }
    private static async Task<PublishOutcome> PublishCoreAsync(DalvaLia.Core.Settings settings, PublishRequest request,
                                                               IProgress<string> progress, CancellationToken ct,
                                                               PublishClient client, string key, PublicationRecovery pendingAtCall)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.GlbPath) || !File.Exists(request.GlbPath))
            throw new PublishException("Nothing to publish - export failed: " + request.GlbPath);
        string project = request.Project ?? DalvaLia.Core.Settings.ActiveProjectName;
        string fingerprint;
        // The SHA-256 of the file bytes is Base64-encoded and then wrapped in JSON with the name,
        // scale, project, target size and optimizer root. Changing any of these gives a different
        // fingerprint.
        using (var sha = SHA256.Create()) using (var file = File.OpenRead(request.GlbPath))
            fingerprint = Convert.ToBase64String(sha.ComputeHash(file));
        fingerprint = JsonSerializer.Serialize(new { fingerprint, request.DisplayName, request.RealScale, project, request.TargetBytes, settings.OptimizerRoot });
        // Preference order: the call-time snapshot if its fingerprint matches, then the newest
        // handle with this fingerprint, then the snapshot anyway, then the newest handle for the
        // key. Any retained handle for the key therefore triggers a recovery prompt, even for a
        // different file.
        PublicationRecovery pending = pendingAtCall?.Fingerprint == fingerprint ? pendingAtCall : FindPending(key, fingerprint) ?? pendingAtCall ?? FindPending(key);
        if (pending != null)
        {
            var choice = request.ChooseRecovery == null ? PublicationRecoveryChoice.Cancel : request.ChooseRecovery(pending.DisplayName);
            if (choice == PublicationRecoveryChoice.Resume)
            {
                progress?.Report("Resuming publication...");
                var resumed = await client.ResumeAsync(pending, fingerprint, ct).ConfigureAwait(false);
                // Sizes are reported as the current file's length and the handle's UploadedBytes,
                // because no optimization runs on resume.
                var resumedOutcome = BuildOutcome(request, new OptimizeResult { Path = request.GlbPath, OriginalBytes = new FileInfo(request.GlbPath).Length, OptimizedBytes = pending.UploadedBytes, Summary = "Resumed an existing validated upload." }, resumed, null);
                // The handle is forgotten only after the outcome is built, so a failure while
                // rendering the QR code leaves it available to resume.
                Forget(key, pending);
                return resumedOutcome;
            }
            // Any choice other than Resume or StartNew cancels. StartNew leaves the old handle
            // retained alongside the new upload.
            if (choice != PublicationRecoveryChoice.StartNew) throw new OperationCanceledException("Publication recovery cancelled.", ct);
        }
        bool imageAsset = IsImageAsset(request.GlbPath);
        // A fresh GUID folder in "N" format gives each publication its own scratch space, which
        // the finally block deletes.
        string workDir = Path.Combine(Path.GetTempPath(), "PetCompanion", "publish", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        OptimizeResult optimized = null;
        try
        {
            // Images have no triangle mesh to compress, so they are uploaded
            // as they are.
            var chosen = imageAsset ? (IGlbOptimizer)new PassthroughOptimizer()
                                    : (Optimizer ?? new PassthroughOptimizer());
            if (!chosen.IsAvailable)
            {
                progress?.Report("Optimizer unavailable (" + chosen.Name + ") - uploading original file.");
                chosen = new PassthroughOptimizer();
            }
            progress?.Report(imageAsset ? "Preparing image viewer..." : "Optimizing with " + chosen.Name);
            optimized = await chosen.OptimizeAsync(request.GlbPath, workDir, request.TargetBytes, progress, ct).ConfigureAwait(false);
            // Checked again here because the optimizer may return a result even after cancellation
            // was requested.
            ct.ThrowIfCancellationRequested();
            if (optimized == null || !File.Exists(optimized.Path))
                throw new PublishException("Optimizer produced no output (" + chosen.Name + ").");
            // For example, 52,428,800 bytes optimized to 10,485,760 gives "50.0 MB → 10.0 MB". If
            // the file did not shrink, only the final size is shown.
            string result = optimized.OriginalBytes > 0 && optimized.OptimizedBytes < optimized.OriginalBytes
                ? $"{Mb(optimized.OriginalBytes)} → {Mb(optimized.OptimizedBytes)}" : Mb(optimized.OptimizedBytes);
            if (!imageAsset) progress?.Report($"Optimized: {result}");
            if (optimized.OptimizedBytes > MaxUploadBytes)
                throw new PublishException($"Still {Mb(optimized.OptimizedBytes)} after optimization (cap is {Mb(MaxUploadBytes)}). " +
                    (optimized.OriginalBytes > optimized.OptimizedBytes ? "Original was " + Mb(optimized.OriginalBytes) + ". " : "") + "Delete the fields you don't need.");
            string sizeWarning = null;
            // This is the soft target: exceeding it only attaches a warning, unlike MaxUploadBytes
            // above, which stops the upload.
            if (request.TargetBytes > 0 && optimized.OptimizedBytes > request.TargetBytes)
                sizeWarning = $"Still {Mb(optimized.OptimizedBytes)} - above the " + $"{Mb(request.TargetBytes)} target, and the optimizer has little left to give. " + "Delete the fields you don't need for a smaller file.";
            PublicationRecovery uploadHandle = null;
            var uploaded = await client.PublishAsync(optimized.Path, request.DisplayName, request.RealScale, progress, ct, project,
                                                     handle => { uploadHandle = handle; Retain(key, handle); }, fingerprint).ConfigureAwait(false);
            progress?.Report("Generating QR code...");
            var outcome = BuildOutcome(request, optimized, uploaded, sizeWarning);
            Forget(key, uploadHandle);
            return outcome;
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace the publication's own result
            // or exception.
            try { if (Directory.Exists(workDir)) Directory.Delete(workDir, true); } catch (Exception) { /* best effort */ }
        }
    }

    /// <summary>
    /// The QR code always encodes ShortUrl. A URL longer than 100 characters adds a note, joined
    /// with a space to any size warning already present.
    /// </summary>
    private static PublishOutcome BuildOutcome(PublishRequest request, OptimizeResult optimized, PublishedModel model, string warning)
    {
        var png = QrRenderer.RenderPng(model.ShortUrl);
        if (model.ShortUrl.Length > QrRenderer.ComfortableUrlLength)
        {
            var cramped = $"The QR link is {model.ShortUrl.Length} characters - convincing a "
                        + "camera to read it is guesswork. Ask your admin for the short-host path setup.";
            warning = warning == null ? cramped : warning + " " + cramped;
        }
        return new PublishOutcome
        {
            Model = model,
            Optimization = optimized,
            QrPng = png,
            DisplayName = request.DisplayName,
            Warning = warning,
        };
    }

    // Decide by the produced file rather than the request flag.
    private static bool IsImageAsset(string path)
    {
        var extension = Path.GetExtension(path ?? string.Empty);
        return extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Divides by 1,048,576 and keeps one decimal using the current culture, so 209,715,200 bytes
    /// reads "200.0 MB".
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / (1024.0 * 1024.0):F1} MB";
}
