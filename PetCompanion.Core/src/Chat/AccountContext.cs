namespace PetCompanion.Core.Chat;

// One license with its reported display states, plus whether it is active on this device.
public sealed record AccountLicenseSummary(
    LicenseSuite Suite,
    ReportedLicenseState Status,
    LicenseTerm Term,
    DateTimeOffset? ExpiresAt,
    bool ActiveOnThisDevice,
    int? DeviceLimit,
    int? ActiveDevices)
{
    /// <summary>A trial no longer active has expired as a trial; any other dated, non-lifetime licence ends on a fixed date.</summary>
    public LicenseExpiryKind ExpiryKind =>
        Term == LicenseTerm.Trial && Status != ReportedLicenseState.Active ? LicenseExpiryKind.TrialExpired
        : ExpiresAt is not null && Term is not (LicenseTerm.Lifetime or LicenseTerm.Perpetual) ? LicenseExpiryKind.FixedEnd
        : LicenseExpiryKind.None;
}

public sealed record AccountContext(
    AccountLookupState State,
    DateTimeOffset CheckedAt,
    IReadOnlyList<AccountLicenseSummary> Licenses,
    AccountFailure Failure = AccountFailure.None)
{
    /// <summary>
    /// A new instance on every read, stamped with the current time.
    /// </summary>
    public static AccountContext Unavailable => Failed(AccountFailure.LookupFailed);
    public static AccountContext Failed(AccountFailure reason) => new(AccountLookupState.Unavailable, DateTimeOffset.UtcNow, Array.Empty<AccountLicenseSummary>(), reason);
    /// <summary>
    /// A timestamp later than now counts as stale, so clock skew cannot keep a result alive;
    /// anything older than 30 seconds is stale too.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) => CheckedAt <= now && now - CheckedAt <= TimeSpan.FromSeconds(30);
}
