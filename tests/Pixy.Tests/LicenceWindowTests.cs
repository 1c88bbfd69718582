using System.Net;
using DalvaLia.Core;
using Xunit;

namespace Pixy.Tests;

/// <summary>The licence window's account reads: what a failed read lets the page show.</summary>
public class LicenceWindowTests
{
    [Fact]
    public async Task SignedOutReadsAreRefusedAndOnlyATransientFailureKeepsTheLastValue()
    {
        var settings = new Settings { PublishToken = string.Empty };
        var licences = new AccountRead(default);
        var pixels = new AccountRead(default);

        // No session: nothing is fetched, so there is no licence list and no balance (unpaid),
        // and an expired session shows no last-known value.
        Assert.Null(await PixyCloudAuth.ListAccountLicensesAsync(settings, licences));
        Assert.Null(await PixyCloudAuth.GetPixelsAsync(settings, default, true, pixels));
        Assert.Equal(AccountIdentity.AccessExpiredIssue, licences.Issue);
        Assert.False(pixels.CanUseLastValue);

        // A dropped connection or a service outage keeps the last value; a refusal or an
        // unreadable reply does not.
        var read = new AccountRead(default);
        read.Failed(new HttpRequestException());
        Assert.True(read.CanUseLastValue);
        read.Rejected(HttpStatusCode.ServiceUnavailable);
        Assert.True(read.CanUseLastValue);
        read.Rejected(HttpStatusCode.Forbidden);
        Assert.Equal(AccountIdentity.AccessDeniedIssue, read.Issue);
        Assert.False(read.CanUseLastValue);
        read.Failed(new FormatException());
        Assert.False(read.CanUseLastValue);
    }
}
