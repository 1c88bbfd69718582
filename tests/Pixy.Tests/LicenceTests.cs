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

    [Fact]
    public void AStoredLicenceThatExpiredOrHasNoReceiptOpensNoGate()
    {
        // The ribbon registers the tool and refreshes as App does (a Revit button's images are WPF
        // types, which don't load here, so the button is made without them); Schedule Studio's
        // gate and a tool's own gate then read the stored licence.
        string tool = global::A.A.KineticGeneratorToolName;
        RibbonLicenseState.Register((Autodesk.Revit.UI.PushButton)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(Autodesk.Revit.UI.PushButton)), tool);
        var expired = new ToolLicense { ToolName = tool, LicenseKey = "KEY-EXPIRED", IsActivated = true, PurchaseDate = DateTime.Now.AddYears(-1), ExpiryDate = DateTime.Now.AddDays(-30), ReceiptBody = "{}", ReceiptSignature = "sig" };
        var receiptless = new ToolLicense { ToolName = tool, LicenseKey = "KEY-NO-RECEIPT", IsActivated = true, PurchaseDate = DateTime.Now, ExpiryDate = DateTime.Now.AddYears(1) };
        try
        {
            foreach (var stored in new[] { expired, receiptless })
            {
                var data = new LicenseStorageData();
                data.Licenses[tool] = stored;
                global::A.c.A(data, global::A.c.EncryptedLicenseFilePath);
                ReloadLicences();

                RibbonLicenseState.RequestRefresh();
                Assert.False(PixyTrialGate.HasActiveAccess(true));
                Assert.False(FeatureGate.IsEnabled(tool));
            }
        }
        finally
        {
            global::A.c.a();
            ReloadLicences();
        }
    }

    /// <summary>The licence client reads its store once; the next read loads it again.</summary>
    private static void ReloadLicences()
    {
        typeof(global::A.A).GetField("_licensesLoaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
        global::A.A.ClearLicenseCacheState();
    }
}

// The sign-in gate of AI 3D, Export GLB and 360 Panorama; it shares the token setting with the
// other cloud tests.
[Collection("Cloud endpoint")]
public class CloudSignInGateTests
{
    [Fact]
    public void ATokenSetInTheEnvironmentIsNoAccount()
    {
        string? before = Environment.GetEnvironmentVariable(DalvaLia.Core.Settings.PublishTokenEnvVar);
        Environment.SetEnvironmentVariable(DalvaLia.Core.Settings.PublishTokenEnvVar, "any-token");
        try
        {
            DalvaLia.Core.Settings settings = DalvaLia.Core.Settings.Load();
            DalvaLia.Core.Settings? passed = null;
            // The sign-in request is a WPF message box, which does not run here; the gate's answer
            // is what counts.
            Record.Exception(() => passed = DalvaLia.Core.PixyCloudAuth.EnsureToken(settings, IntPtr.Zero));
            Assert.Null(passed);
        }
        finally
        {
            Environment.SetEnvironmentVariable(DalvaLia.Core.Settings.PublishTokenEnvVar, before);
        }
    }
}
