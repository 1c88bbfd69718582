using System.Net;
using DalvaLia.Core;
using Xunit;

namespace Pixy.Tests;

/// <summary>The licence window's account reads: what a failed read lets the page show.</summary>
public class LicenceWindowTests
{
    [Fact]
    public async Task SignedOutReadsAreRefusedAsAnExpiredSessionThatShowsNoLastValue()
    {
        var settings = new Settings { PublishToken = string.Empty };
        var licences = new AccountRead(default);
        var pixels = new AccountRead(default);

        // No session: nothing is fetched, so there is no licence list and no balance (unpaid).
        Assert.Null(await PixyCloudAuth.ListAccountLicensesAsync(settings, licences));
        Assert.Null(await PixyCloudAuth.GetPixelsAsync(settings, default, true, pixels));
        Assert.Equal(AccountIdentity.AccessExpiredIssue, licences.Issue);
        Assert.Equal(AccountIdentity.AccessExpiredIssue, pixels.Issue);
        Assert.False(pixels.CanUseLastValue);
    }

    [Fact]
    public void OnlyATransientFailureLetsTheLastValueStand()
    {
        var read = new AccountRead(default);
        read.Failed(new HttpRequestException());
        Assert.Equal(AccountIdentity.ConnectionIssue, read.Issue);
        Assert.True(read.CanUseLastValue);

        read.Rejected(HttpStatusCode.ServiceUnavailable);
        Assert.True(read.CanUseLastValue);

        read.Rejected(HttpStatusCode.Forbidden);
        Assert.Equal(AccountIdentity.AccessDeniedIssue, read.Issue);
        Assert.False(read.CanUseLastValue);

        read.Failed(new FormatException());
        Assert.Equal(AccountIdentity.AccountUnreadableIssue, read.Issue);
        Assert.False(read.CanUseLastValue);
    }
}
