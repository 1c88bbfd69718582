using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Ai;

/// <summary>
/// The llama.cpp `llama-server` process the local model runs in: started on a free loopback port
/// with a key generated for this run, so only this process can talk to it, and stopped on Dispose.
/// </summary>
public sealed class LlamaServer : IDisposable
{
    /// <summary>How long a model may take to load before the start is given up.</summary>
    public static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(3);

    private readonly string _serverPath;
    private readonly IPetLog _log;
    private Process? _process;

    public LlamaServer(string serverPath, IPetLog log)
    {
        _serverPath = serverPath;
        _log = log;
        ApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    }

    /// <summary>The key every request must carry as a bearer token.</summary>
    public string ApiKey { get; }

    /// <summary>Where the server listens, e.g. http://127.0.0.1:50123/; null before it started.</summary>
    public Uri? BaseAddress { get; private set; }

    public string? ModelPath { get; private set; }
    public string? VisionPath { get; private set; }

    public bool IsRunning => _process is { HasExited: false };

    /// <summary>
    /// Starts the server on <paramref name="modelPath"/> with a context of
    /// <paramref name="contextTokens"/> tokens (and the vision projector when given), and waits
    /// until it reports healthy. Throws when it exits or does not get ready in time.
    /// </summary>
    public async Task StartAsync(string modelPath, CancellationToken cancel, int contextTokens = 4096, string? visionPath = null)
    {
        if (IsRunning) throw new InvalidOperationException("The AI engine is already running.");
        var port = FreePort();
        var start = new ProcessStartInfo(_serverPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(_serverPath) ?? "",
        };
        foreach (var argument in new[] { "--model", modelPath, "--host", "127.0.0.1", "--port", port.ToString(),
                     "--api-key", ApiKey, "--ctx-size", contextTokens.ToString() })
            start.ArgumentList.Add(argument);
        if (visionPath != null)
        {
            start.ArgumentList.Add("--mmproj");
            start.ArgumentList.Add(visionPath);
        }
        _process = Process.Start(start) ?? throw new InvalidOperationException("The AI engine did not start.");
        // The output is drained so the server never blocks on a full pipe; only errors are logged.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, e) => { if (e.Data?.Contains("error", StringComparison.OrdinalIgnoreCase) == true) _log.Warn("AI engine: " + e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        ModelPath = modelPath;
        VisionPath = visionPath;
        _log.Info($"AI engine starting on {BaseAddress}");

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var deadline = DateTime.UtcNow + StartTimeout;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            if (!IsRunning)
            {
                Dispose();
                throw new InvalidOperationException("The AI engine stopped while loading the model.");
            }
            try
            {
                // /health answers 503 while the model loads and 200 once it can take requests.
                using var health = await http.GetAsync(new Uri(BaseAddress, "health"), cancel).ConfigureAwait(false);
                if (health.StatusCode == HttpStatusCode.OK) return;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { }
            if (DateTime.UtcNow > deadline)
            {
                Dispose();
                throw new TimeoutException("The AI engine did not get ready in time.");
            }
            await Task.Delay(250, cancel).ConfigureAwait(false);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public void Dispose()
    {
        var process = _process;
        _process = null;
        if (process == null) return;
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception) { }
        process.Dispose();
    }
}
