using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PetCompanion.Core.Chat
{
    /// <summary>How far an account lookup currently reaches.</summary>
    public enum AccountLookupState { Unavailable, SignedOut, VerifiedInventory, Connected, NotConnected, Unknown }

    /// <summary>Why the account lookup could not continue.</summary>
    public enum AccountFailure { None, NotConfigured, SignedOut, UnsupportedIdentity, IdentityChanged, Timeout, LookupFailed, AccountChanged, EnvironmentTokenIgnored, MalformedResponse, NotConnected, SettingsUnavailable }

    /// <summary>
    /// Reads who is signed in. Failures are reported through AccountFailure.
    /// </summary>
    public interface IAccountContextSource
    {
        Task<AccountContext> ReadAsync(CancellationToken cancel);
    }

    public interface IPixelBalanceSource
    {
        /// <summary>
        /// Reads the current pixel balance.
        /// </summary>
        Task<PixelBalanceSummary> ReadAsync(CancellationToken cancel);
    }

    /// <summary>The licensed suite.</summary>
    public enum LicenseSuite
    {
        /// <summary>
        /// Unknown comes first so an unset value is never taken for a real suite.
        /// </summary>
        Unknown, Ultimate, Generate, Modify, Pattern, Theme, Image, SpaceFrame, Fin, Kinetic, Floor,
        Civil,
        CloudBim,
        Convert,
        ConvertPro,
        Enterprise,
        Facility,
        ItOps,
        Revit,
        RevitPro
    }

    /// <summary>State reported for a licence.</summary>
    public enum ReportedLicenseState { Unknown, Active, Expired, Revoked, Disabled, Cancelled, Hold, Deactivated, Inactive }

    /// <summary>How a licence's end date came about.</summary>
    public enum LicenseExpiryKind { None, FixedEnd, TrialExpired }

    public enum LicenseTerm { Unknown, Trial, Weekly, Monthly, Lifetime, Annual, Perpetual }
}
