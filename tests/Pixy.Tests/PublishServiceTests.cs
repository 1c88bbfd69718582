using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using DalvaLia.Core;
using DalvaLia.Publishing;
using Xunit;

namespace Pixy.Tests;

[Collection("Cloud endpoint")]
public class PublishServiceTests
{
    /// <summary>Loopback stand-in of the publishing service: keeps uploads, answers links.</summary>
    internal sealed class PublishingStandIn : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly Dictionary<string, byte[]> Uploads = new();
        public readonly List<string> Calls = new();
        public int PublishFailuresLeft;

        public PublishingStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Endpoint = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Endpoint + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string Endpoint { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                var request = context.Request;
                string path = request.Url!.AbsolutePath.Trim('/');
                using var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                lock (Calls) Calls.Add(request.HttpMethod + " " + path);
                string answer = "{}";
                int status = 200;
                if (request.HttpMethod == "POST" && path == "api/models")
                    answer = "{\"id\":\"m" + Uploads.Count + "\"}";
                else if (request.HttpMethod == "PUT" && path.EndsWith("/content"))
                    Uploads[path.Split('/')[2]] = body.ToArray();
                else if (path.EndsWith("/publish"))
                {
                    string id = path.Split('/')[2];
                    if (PublishFailuresLeft-- > 0) status = 503;
                    else answer = "{\"shortUrl\":\"" + Endpoint + "/v/" + id + "\",\"viewerUrl\":\"" + Endpoint + "/viewer/" + id + "\"}";
                }
                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47 };

    [Fact]
    public async Task SupportMessage_FollowsThePublishSetting_TheProfileReadDoesNot()
    {
        using var service = new PublishingStandIn();
        string? before = Environment.GetEnvironmentVariable(Settings.PublishEndpointEnvVar);
        Environment.SetEnvironmentVariable(Settings.PublishEndpointEnvVar, service.Endpoint);
        try
        {
            var settings = new Settings { PublishToken = "token" };
            await PixyCloudAuth.SubmitSupportMessageAsync("Name", "user@example.com", "Hello", "Services", settings);
            Assert.Null(await PixyCloudAuth.GetAccountProfileAsync(settings));
        }
        finally
        {
            Environment.SetEnvironmentVariable(Settings.PublishEndpointEnvVar, before);
        }

        Assert.Equal(["POST api/support/ticket"], service.Calls);
    }

    [Fact]
    public async Task PublishAsync_UploadsTheModelAndRendersTheQrCodeOfItsLink()
    {
        using var service = new PublishingStandIn();
        string dir = Directory.CreateTempSubdirectory("pixy-publish").FullName;
        string glb = GltfReaderTests.WriteQuadGlb(dir, Matrix4x4.Identity, Vector4.One);
        var settings = new Settings { PublishEndpoint = service.Endpoint + "/", PublishToken = "token" };

        var outcome = await PublishService.PublishAsync(settings,
            new PublishRequest { GlbPath = glb, DisplayName = "Quad", Source = PublishSource.NewExport }, null, CancellationToken.None);

        Assert.Equal(File.ReadAllBytes(glb), service.Uploads["m0"]);
        Assert.Equal(service.Endpoint + "/v/m0", outcome.Model.ShortUrl);
        Assert.Equal(PngSignature, outcome.QrPng.Take(4));
        Assert.Equal("Quad", outcome.DisplayName);
        Assert.Equal("Quad-qr.png", QrRenderer.SuggestFileName(outcome.DisplayName));
    }

    [Fact]
    public async Task PublishAsync_AfterAFailedPublishStep_ResumesTheUploadOrCancels()
    {
        using var service = new PublishingStandIn { PublishFailuresLeft = 1 };
        string dir = Directory.CreateTempSubdirectory("pixy-publish").FullName;
        string glb = GltfReaderTests.WriteQuadGlb(dir, Matrix4x4.Identity, Vector4.One);
        var settings = new Settings { PublishEndpoint = service.Endpoint, PublishToken = "token" };
        PublishRequest Request(Func<string, PublicationRecoveryChoice>? choose) =>
            new() { GlbPath = glb, DisplayName = "Quad", ChooseRecovery = choose };

        await Assert.ThrowsAsync<PublishException>(() => PublishService.PublishAsync(settings, Request(null), null, CancellationToken.None));
        // No answer to the recovery question cancels.
        await Assert.ThrowsAsync<OperationCanceledException>(() => PublishService.PublishAsync(settings, Request(null), null, CancellationToken.None));

        string? asked = null;
        var outcome = await PublishService.PublishAsync(settings,
            Request(name => { asked = name; return PublicationRecoveryChoice.Resume; }), null, CancellationToken.None);

        Assert.Equal("Quad", asked);
        Assert.Equal(service.Endpoint + "/v/m0", outcome.Model.ShortUrl);
        Assert.Single(service.Uploads);
        Assert.Equal(1, service.Calls.Count(c => c == "POST api/models"));
    }

    [Fact]
    public async Task PublishAsync_AboveTheTargetSize_StillUploadsButWarns()
    {
        using var service = new PublishingStandIn();
        string glb = GltfReaderTests.WriteQuadGlb(Directory.CreateTempSubdirectory("pixy-publish").FullName, Matrix4x4.Identity, Vector4.One);
        var settings = new Settings { PublishEndpoint = service.Endpoint, PublishToken = "token" };

        var outcome = await PublishService.PublishAsync(settings,
            new PublishRequest { GlbPath = glb, DisplayName = "Quad", TargetBytes = 10 }, null, CancellationToken.None);

        Assert.Equal(File.ReadAllBytes(glb), service.Uploads["m0"]);
        Assert.Contains("target", outcome.Warning);
    }

    [Fact]
    public async Task PublishAsync_WithAnUnavailableOptimizer_UploadsTheOriginal_AndWithNoFile_Fails()
    {
        using var service = new PublishingStandIn();
        string dir = Directory.CreateTempSubdirectory("pixy-publish").FullName;
        string glb = GltfReaderTests.WriteQuadGlb(dir, Matrix4x4.Identity, Vector4.One);
        var settings = new Settings { PublishEndpoint = service.Endpoint, PublishToken = "token", OptimizerRoot = Path.Combine(dir, "no-optimizer") };
        try
        {
            IGlbOptimizer optimizer = PublishService.ConfigureOptimizer(settings);
            Assert.False(optimizer.IsAvailable);

            var outcome = await PublishService.PublishAsync(settings,
                new PublishRequest { GlbPath = glb, DisplayName = "Quad" }, null, CancellationToken.None);

            Assert.Equal(File.ReadAllBytes(glb), service.Uploads["m0"]);
            Assert.Equal(service.Endpoint + "/v/m0", outcome.Model.ShortUrl);
        }
        finally
        {
            PublishService.Optimizer = new PassthroughOptimizer();
        }

        int calls = service.Calls.Count;
        await Assert.ThrowsAsync<PublishException>(() => PublishService.PublishAsync(settings,
            new PublishRequest { GlbPath = Path.Combine(dir, "missing.glb"), DisplayName = "Gone" }, null, CancellationToken.None));
        Assert.Equal(calls, service.Calls.Count);
    }
}
