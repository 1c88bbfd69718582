using System;

namespace PetCompanion.Core.Chat;

/// <summary>
/// The AI Pixel balance as last read from the account: what is left, the allowance it comes from, the plan and when
/// it renews.
/// </summary>
public sealed record PixelBalanceSummary(
    int Balance,
    int Allowance,
    int MonthlyAllowance,
    int Topup,
    string Plan,
    bool Lapsed,
    DateTimeOffset? RenewsAt,
    DateTimeOffset CheckedAt)
{
    // A lapsed plan, or none at all, grants no monthly allowance; the Pixels already held stay.
    public bool HasLivePlan => !Lapsed && !string.IsNullOrWhiteSpace(Plan);
}
