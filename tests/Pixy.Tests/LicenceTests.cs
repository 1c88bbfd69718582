using Tortabex;
using Xunit;

namespace Pixy.Tests;

/// <summary>The licence client's rules that hold without a licence server.</summary>
public class LicenceTests
{
    [Fact]
    public void CachedLicenceVerdictNeverOutlivesTheLicence()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var ttl = TimeSpan.FromHours(6);

        // Two hours left: the cache ends with the licence, not after the six-hour ttl.
        Assert.Equal(now.AddHours(2), AuthorizationDeadline.CacheEnd(now, ttl, now.AddHours(2)));
        // Already expired: nothing is cached.
        Assert.Equal(now, AuthorizationDeadline.CacheEnd(now, ttl, now.AddMinutes(-1)));
        // A local clock set back a day does not stretch the cache past the trusted clock's expiry.
        Assert.Equal(now.AddDays(-1), AuthorizationDeadline.CacheEnd(now.AddDays(-1), ttl, now.AddHours(-1), trustedNowUtc: now));
        // An unset expiry and the boundary instant both count as expired.
        Assert.True(AuthorizationDeadline.IsExpired(default, now));
        Assert.True(AuthorizationDeadline.IsExpired(now, now));
        Assert.False(AuthorizationDeadline.IsExpired(now.AddSeconds(1), now));
    }

    [Fact]
    public void TrialRunsAreCountedDownToAnExhaustedPool()
    {
        PixyTrialUiState.SyncFromValidationResult(new LicenseValidationResult
        {
            IsValid = true, PlanType = PixyEnv.cOI, RemainingTokens = 2, PremiumTokensTotal = 10
        }, "trial-key");
        Assert.True(PixyTrialUiState.IsTrialActive);
        Assert.Equal(8, PixyTrialUiState.TokensUsed);

        // Each run spends one token locally; the count floors at zero and then reads as exhausted.
        PixyTrialUiState.DecrementLocallyOptimistic();
        Assert.False(PixyTrialUiState.IsPremiumTrialTokenPoolExhausted);
        PixyTrialUiState.DecrementLocallyOptimistic();
        PixyTrialUiState.DecrementLocallyOptimistic();
        Assert.Equal(10, PixyTrialUiState.TokensUsed);
        Assert.True(PixyTrialUiState.IsPremiumTrialTokenPoolExhausted);

        // A server count restores runs; a refused consume marks the pool spent until the next count.
        PixyTrialUiState.ApplyRemainingTokensAfterConsume(5);
        Assert.False(PixyTrialUiState.IsPremiumTrialTokenPoolExhausted);
        PixyTrialUiState.MarkConsumeRefused();
        Assert.True(PixyTrialUiState.IsPremiumTrialTokenPoolExhausted);

        // A refused or non-trial answer ends the trial state altogether.
        PixyTrialUiState.SyncFromValidationResult(new LicenseValidationResult { IsValid = false, PlanType = PixyEnv.cOI });
        Assert.False(PixyTrialUiState.IsTrialActive);
        Assert.False(PixyTrialUiState.IsPremiumTrialTokenPoolExhausted);
    }

    [Fact]
    public void ALeaseNotSignedByTheLicenceServerIsRefused()
    {
        static string Segment(string json) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string deviceId = "device-1";
        long exp = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
        // Every claim matches this device and is in date; only the signature is not the server's.
        string payload = Segment("{\"v\":\"attested-lease-v1\",\"dev\":\"KEY-1\",\"lh\":\"" + ApiClient.Sha256Hex(deviceId) + "\",\"exp\":" + exp + "}");
        string forged = Segment("{\"alg\":\"RS256\"}") + "." + payload + "." + Segment(new string('x', 256));

        Assert.False(ApiClient.IsLeaseValid(forged, deviceId));
        Assert.False(ApiClient.IsLeaseValid(Segment("{\"alg\":\"none\"}") + "." + payload + ".", deviceId));
    }

    [Fact]
    public async Task ALaunchWithoutALicenceIsRefusedByTheGatesToolManagerRuns()
    {
        // ToolManager.ExecuteToolAsync holds WPF types, which don't load here, so its gates are
        // run in its order: the access check stops the launch before the tool is queued, offline
        // grace does not let it through, and the later subscription and plan gates refuse too.
        string canonical = AuthorizationManager.NormalizeToolName(global::A.A.KineticGeneratorToolName);

        Assert.False(await AuthorizationManager.CheckAccessAsync(canonical));
        Assert.False(AuthorizationManager.AllowLastOfflineUse(canonical));
        Assert.False(PremiumHardGate.IsInGraceForLicensedFeature(canonical));
        Assert.False(await AuthorizationManager.HasCurrentPixyProSubscriptionAsync(CancellationToken.None));
        Assert.True(PremiumHardGate.IsTestingUnlockEnabled());
        Assert.False(PremiumPlanManager.RequireActivePlan());

        // A tool's own gate (the relation and theme tools) refuses the run as well.
        Assert.False(FeatureGate.IsEnabled(canonical));
    }

    [Fact]
    public void AHardBlockedInstallRunsNoTool()
    {
        // The licence client sets the hard block from a server refusal; the rule tested is what
        // the block does once set.
        var hardBlocked = typeof(global::A.A).GetProperty(nameof(global::A.A.IsHardBlocked))!;
        hardBlocked.SetValue(null, true);
        try
        {
            string tool = global::A.A.FinGeneratorToolName;
            Assert.True(AuthorizationManager.IsToolBlockedForUser(tool));
            Assert.False(new HardBlockAvailability().IsCommandAvailable(null!, null!));
            Assert.True(Tortabex.Account.AccountCommand.IsBlocked);
            Assert.True(FeatureGate.IsBlocked(tool));
            Assert.False(PixyEntitlement.HasGrant(tool));
        }
        finally
        {
            hardBlocked.SetValue(null, false);
        }
        Assert.True(new HardBlockAvailability().IsCommandAvailable(null!, null!));
    }
}
