using System.Net;
using System.Net.Sockets;
using System.Reflection;
using RevitPano;
using RevitPano.UI;
using Xunit;

namespace Pixy.Tests;

public class PanoTests
{
    [Fact]
    public async Task LocalViewer_ServesOnLoopbackAndAnswersEveryOtherPathWithItsPageNeverAFile()
    {
        string image = Path.Combine(Directory.CreateTempSubdirectory("pixy-pano").FullName, "lobby-pano.jpg");
        File.WriteAllBytes(image, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        using var cts = new CancellationTokenSource();
        // The viewer's own serve loop, on a listener bound to this machine only.
        var serve = (Task)typeof(LocalPanoViewer).GetMethod("ServeLoop", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { listener, image, "Lobby", cts.Token })!;
        using var http = new HttpClient();

        using var page = await http.GetAsync($"http://127.0.0.1:{port}/");
        byte[] pageBody = await page.Content.ReadAsByteArrayAsync();
        byte[] byFilePath = await http.GetByteArrayAsync($"http://127.0.0.1:{port}{new Uri(image).AbsolutePath}");

        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.NotEmpty(pageBody);
        Assert.Equal(pageBody, byFilePath);
        Assert.NotEqual(File.ReadAllBytes(image), byFilePath);

        // Stopping the listener ends the loop.
        cts.Cancel();
        listener.Stop();
        await serve.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void Sanitize_MakesAViewNameAFileNameWithUnderscores()
    {
        Assert.Equal("Level_1_-_Lobby", PanoWorkflow.Sanitize("  Level 1 - Lobby "));
        Assert.Equal("a_b", PanoWorkflow.Sanitize("a/b"));
    }
}
