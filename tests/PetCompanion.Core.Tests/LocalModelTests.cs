using Xunit;
using System.Net;
using System.Security.Cryptography;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Config;

namespace PetCompanion.Core.Tests;

public class LocalModelTests
{
    /// <summary>The llama-server stand-in built beside this test (stubs/LlamaServer).</summary>
    private static string StandIn()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var framework = output.Name.Length > 0 ? output : output.Parent!;
        var configuration = framework.Parent!.Name;
        var root = framework;
        while (root != null && !Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent;
        var name = OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server";
        return Path.Combine(root!.FullName, "stubs", "LlamaServer", "bin", configuration, framework.Name, name);
    }

    [Fact]
    public async Task A_chat_turn_goes_through_the_started_llama_server_on_loopback()
    {
        using var server = new LlamaServer(StandIn(), new ListLog());
        await server.StartAsync("qwen.gguf", CancellationToken.None, 2048);
        Assert.True(server.IsRunning);
        Assert.Equal("127.0.0.1", server.BaseAddress!.Host);

        var model = new LlamaChatModel(server.BaseAddress, server.ApiKey);
        var turn = await model.CompleteAsync(
            new[] { AiMessage.System("You are Pixy."), AiMessage.User("How tall is a door?") },
            Array.Empty<AiTool>(), CancellationToken.None);

        Assert.Equal("qwen.gguf heard: How tall is a door?", turn.Content);
        Assert.Equal("stop", turn.FinishReason);
        Assert.Equal(8, turn.InputTokens);

        // Without the run's key the same server refuses the request.
        var stranger = new LlamaChatModel(server.BaseAddress, "not-the-key");
        await Assert.ThrowsAsync<HttpRequestException>(() => stranger.CompleteAsync(
            new[] { AiMessage.User("hello") }, Array.Empty<AiTool>(), CancellationToken.None));

        server.Dispose();
        Assert.False(server.IsRunning);
    }
}

public class AiStoreTests
{
    private sealed class Served : HttpMessageHandler
    {
        public byte[] Body = Array.Empty<byte>();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Body) });
    }

    private static (AiStore Store, AiModel Model, Served Server, string Root) Setup(byte[] body, string sha256, long bytes)
    {
        var root = Path.Combine(Path.GetTempPath(), "pixy-store-" + Guid.NewGuid().ToString("N"));
        var server = new Served { Body = body };
        var vision = new AiDownload("Vision projector", "mmproj.gguf", "http://127.0.0.1/mmproj.gguf", sha256, bytes, "MIT");
        var model = AiCatalog.Tiny with { Vision = vision };
        return (new AiStore(root, new HttpClient(server)), model, server, root);
    }

    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    [Fact]
    public async Task A_download_is_kept_only_when_its_size_and_sha256_match()
    {
        var body = "a small vision projector"u8.ToArray();
        var (store, model, _, root) = Setup(body, Sha256(body), body.Length);
        try
        {
            await store.InstallVisionAsync(model, null, CancellationToken.None);
            Assert.True(store.VisionInstalled(model));
            Assert.Equal(body, File.ReadAllBytes(store.VisionPath(model)!));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task A_download_that_fails_its_checks_is_not_installed()
    {
        var body = "a small vision projector"u8.ToArray();

        // The wrong digest: the download is deleted and reported.
        var (store, model, _, root) = Setup(body, Sha256("something else"u8.ToArray()), body.Length);
        try
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => store.InstallVisionAsync(model, null, CancellationToken.None));
            Assert.False(store.VisionInstalled(model));
            Assert.False(File.Exists(store.VisionPath(model)!));
            Assert.False(File.Exists(store.VisionPath(model)! + ".partial"));
        }
        finally { Directory.Delete(root, true); }

        // A verified file whose size changed on disk no longer counts as installed.
        (store, model, _, root) = Setup(body, Sha256(body), body.Length);
        try
        {
            await store.InstallVisionAsync(model, null, CancellationToken.None);
            File.AppendAllText(store.VisionPath(model)!, "!");
            Assert.False(store.VisionInstalled(model));
        }
        finally { Directory.Delete(root, true); }
    }
}

public class CloudChoiceTests
{
    private sealed class Link : IPetCloudLink
    {
        public bool SignedIn => true;
        public Task<PetCloudResult> SendAsync(System.Text.Json.Nodes.JsonObject request, CancellationToken cancel) => Task.FromResult(new PetCloudResult());
        public Task<PetCloudAvailability> ProbeAsync(CancellationToken cancel) => Task.FromResult(PetCloudAvailability.Available);
    }

    // "Cloud only" as setup and settings save it: with no local model, the pet answers through the cloud.
    [Fact]
    public async Task A_saved_cloud_only_choice_sends_replies_to_the_cloud()
    {
        var path = Path.Combine(Path.GetTempPath(), "pixy-settings-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, "{ \"Preferences\": { \"BrainMode\": \"CloudOnly\" } }");
        var preferences = UserSettings.Load(path).Preferences;
        File.Delete(path);
        var (tools, features, guidance, troubleshooting) = Shipped.Load();
        using var pet = new SmartPet(() => preferences, new PetKnowledge(tools, features, guidance, troubleshooting), () => "Pixy",
            new ListLog(), new AiStore(path + ".store"), new HardwareInfo(0, 0, "")) { Cloud = new Link() };

        pet.RefreshCloud(force: true);
        for (int i = 0; i < 200 && pet.CloudState != PetCloudAvailability.Available; i++) await Task.Delay(10);

        Assert.True(pet.CloudReplies);
        Assert.True(pet.IsAvailable);
    }
}
