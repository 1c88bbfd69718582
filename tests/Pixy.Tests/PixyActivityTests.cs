using DalvaLia.Core;
using Xunit;

namespace Pixy.Tests;

[Collection("Cloud endpoint")]
public class PixyActivityTests
{
    [Fact]
    public async Task SendCrashReportAsync_PostsToTheCloudEndpointFromTheSettings()
    {
        using var service = new PublishServiceTests.PublishingStandIn();
        string? before = Environment.GetEnvironmentVariable(Settings.PublishEndpointEnvVar);
        Environment.SetEnvironmentVariable(Settings.PublishEndpointEnvVar, service.Endpoint);
        try
        {
            Assert.True(await PixyActivity.SendCrashReportAsync("summary", "log"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(Settings.PublishEndpointEnvVar, before);
        }

        Assert.Contains("POST crash", service.Calls);
    }
}
