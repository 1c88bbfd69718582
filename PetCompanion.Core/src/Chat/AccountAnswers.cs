using System;
using System.Collections.Generic;
using System.Linq;

namespace PetCompanion.Core.Chat;

/// <summary>
/// What an account has and what it can do is plain fact, not an opinion, so it never goes to the model to be phrased.
///
/// These answers are composed here, straight from the state the add-in already holds. The balance stays one measure,
/// the license time stays one, what a suite covers comes from <see cref="Coverage"/>, and whether the tools are
/// switched on is answered from what Revit last reported for this Revit process.
/// </summary>
public static class AccountAnswers
{
    /// <summary>
    /// Compose a grounded account answer: the licence state always, the Pixel balance when the question is about the
    /// balance, the plan, a payment or the account, and the panel state when it is about what is switched on.
    /// </summary>
    /// <param name="requestedFamily">
    /// The family the caller asked for, when there is one. Asking for a family you already cover is answered plainly:
    /// "you already have Ultimate, which includes Modify", rather than being sold the same thing twice.
    /// </param>
    public static ChatReply Compose(
        CompanionRoute route,
        AccountContext? account,
        PixelBalanceSummary? pixels,
        AccessInspection? access,
        DateTimeOffset now,
        System.Func<CompanionAction, bool> available,
        CompanionReference reference,
        string? requestedFamily = null)
    {
        var lines = new List<string>();
        var buttons = new List<string> { "account" };

        // "Do I already have Modify?" Yes, and Ultimate includes it. There is no click that does nothing, and no sale
        // of something the caller already owns.
        if (requestedFamily is not null && account is not null && account.State == AccountLookupState.VerifiedInventory)
        {
            // The first match in Active order is returned, so a device-activated licence is named
            // ahead of others.
            var covering = AlreadyCovers(account.Licenses, requestedFamily, now);
            if (covering is { } covered)
            {
                lines.Add(
                    $"You already have **{ProductBrain.SuiteName(covered)}**, which includes {Coverage(covered)}, so there's nothing to buy or upgrade.");
            }
        }

        // A stale account reads the same as an unavailable one, so old licence data is never
        // stated as current.
        if (account is null || !account.IsFresh(now) || account.State == AccountLookupState.Unavailable)
        {
            lines.Add("**Licence:** I couldn't read your account just now. User Account shows it.");
        }
        else if (account.State == AccountLookupState.SignedOut)
        {
            lines.Add("**Licence:** you're not signed in. Sign in from User Account and ask me again.");
        }
        else
        {
            // Only reached for a fresh, verified or otherwise readable account, never for a
            // signed-out one.
            lines.AddRange(LicenceLines(route, account.Licenses, now, access));
        }

        // The Pixel balance, with its allowance, is grounded too, whenever what was asked is about the account or at
        // what the tools cost.
        if (route is CompanionRoute.Balance or CompanionRoute.Plan or CompanionRoute.Payment or CompanionRoute.AccountHelp
            || (route == CompanionRoute.Entitlement
                && access?.Tools.Any(t => t.Panel == "AI Suite") == true)
            || route == CompanionRoute.LicenseInventory)
        {
            lines.Add(PixelLine(pixels));
            // Purchase buttons are offered only when there is no live plan, the balance is zero or
            // below, and the question is about balance or plan.
            if (pixels is not null && !pixels.HasLivePlan && pixels.Balance <= 0
                && route is CompanionRoute.Balance or CompanionRoute.Plan)
            {
                buttons.AddRange(["checkout:starter-pack", "checkout:creator"]);
            }
        }

        // Panel state is only shown for questions about what is switched on or about licence help.
        if (route is CompanionRoute.Entitlement or CompanionRoute.LicenseHelp)
        {
            // What is switched on, in this Revit process, right now, panel by panel.
            if (access is not null)
            {
                var panels = AccessSummary.PanelLines(access.Tools);
                if (panels.Count > 0)
                {
                    lines.Add("**On this computer right now:**\n" + string.Join("\n", panels));
                }

                // Shown even when no panel lines were produced, because a missing project explains
                // an empty or locked panel list.
                if (!access.HasDocument)
                {
                    lines.Add("Open a project first: most Pixy tools stay unavailable with no project open.");
                }
            }
        }

        // The support button is added last, so it is the one dropped when the three-button cap is
        // reached.
        if (route == CompanionRoute.Payment)
        {
            lines.Add("If you paid and it isn't showing yet, Support can check the payment for you.");
            buttons.Add("support");
        }

        // A "checkout:" entry carries its product after the colon, for example "checkout:creator"
        // resolves as "checkout" with "creator". Unresolved or unavailable actions drop out.
        // Duplicates go, and at most three buttons remain, with "account" first since it is added
        // first.
        var composed = buttons
            .Select(b => b.StartsWith("checkout:", StringComparison.Ordinal)
                ? CompanionActions.Resolve("checkout", b["checkout:".Length..], reference) : CompanionActions.Resolve(b, "", reference))
            .OfType<CompanionAction>()
            .Where(available)
            .Distinct()
            .Take(3)
            .ToArray();
        return new ChatReply
        {
            Kind = ChatReplyKind.Answer,
            Text = string.Join("\n", lines),
        }.WithButtons(composed);
    }

    /// <summary>
    /// The licences that are active now: those with no end date or an end date still ahead. Licences activated on
    /// this device come first, then the suites in their declared order.
    /// </summary>
    public static IReadOnlyList<AccountLicenseSummary> Active(IEnumerable<AccountLicenseSummary> licenses, DateTimeOffset now)
        => licenses
            .Where(l => l.Status == ReportedLicenseState.Active && (l.ExpiresAt is null || l.ExpiresAt > now))
            .OrderByDescending(l => l.ActiveOnThisDevice)
            .ThenBy(l => (int)l.Suite)
            .ToArray();

    /// <summary>
    /// The panels each suite is responsible for, by the panel names the Revit add-in reports. They are matched
    /// case-insensitively.
    /// </summary>
    private static string[] Panels(LicenseSuite suite) => suite switch
    {
        LicenseSuite.Ultimate => ["Generate", "Modify"],
        LicenseSuite.Generate => ["Generate"],
        LicenseSuite.Modify => ["Modify"],
        _ => [],
    };

    /// <summary>
    /// Whether what this licence buys is switched on in the session Revit last reported on, by panel, or null when
    /// there is nothing to read or the panels disagree. <see cref="AppliedGate.Unavailable"/> counts as nothing to
    /// read: a formula that could not be checked is not evidence that a panel is locked.
    /// </summary>
    private static bool? WorksHere(LicenseSuite suite, AccessInspection? access)
    {
        // Only Allowed and Denied tools count. Pending and Unavailable tools are left out, so a
        // panel whose check has not finished can neither confirm nor deny the licence.
        var own = access?.Tools
            .Where(t => Panels(suite).Contains(t.Panel, StringComparer.OrdinalIgnoreCase)
                        && t.Gate is AppliedGate.Allowed or AppliedGate.Denied)
            .ToArray();
        if (own is null || own.Length == 0)
        {
            return null;
        }

        var on = own.Count(t => t.Enabled && t.Gate == AppliedGate.Allowed);
        // All own tools enabled and Allowed gives true, none gives false, and a mix gives null.
        // Null means the caller falls back to the device flag rather than claiming the suite works
        // or is locked.
        return on == own.Length ? true : on == 0 ? false : null;
    }

    /// <summary>
    /// One line per active suite, a suite held more than once told only once (the row activated on this device, when
    /// there is one). When nothing is active, the most recent licence and how it ended.
    /// </summary>
    private static IEnumerable<string> LicenceLines(
        CompanionRoute route, IReadOnlyList<AccountLicenseSummary> licenses, DateTimeOffset now, AccessInspection? access)
    {
        var entitled = Active(licenses, now);
        if (entitled.Count == 0)
        {
            // The latest fixed-end or trial-expired licence is preferred. OrderByDescending puts a
            // null ExpiresAt last. When no licence has either expiry kind, any first licence
            // stands in, and an empty list gives the "none found" line.
            var latest = licenses.Where(l => l.ExpiryKind is LicenseExpiryKind.FixedEnd or LicenseExpiryKind.TrialExpired)
                .OrderByDescending(l => l.ExpiresAt)
                .FirstOrDefault() ?? licenses.FirstOrDefault();
            yield return latest is null
                ? "**Licence:** none found on this account."
                : $"**Licence:** nothing active. Your most recent, {ProductBrain.SuiteName(latest.Suite)}, is { latest.Status.ToString().ToLowerInvariant()}"
                  + (latest.ExpiresAt is { } e ? $" (ended {Day(e)})." : ".");
            yield break;
        }

        // Active puts licences activated on this device first, so First picks that row when a
        // suite is held more than once.
        foreach (var licence in entitled.GroupBy(l => l.Suite).Select(g => g.First()))
        {
            string state = WorksHere(licence.Suite, access) switch
            {
                true => "active and working on this computer",
                false => "active, but its tools are locked on this computer",
                null => licence.ActiveOnThisDevice ? "active on this computer"
                    : route is CompanionRoute.LicenseInventory or CompanionRoute.LicenseDevices ? "active, but not listed as activated on this computer"
                    : "active",
            };
            var line = $"**Licence:** {ProductBrain.SuiteName(licence.Suite)}, {state}, {Term(licence, now)}. It includes {Coverage(licence.Suite)}.";
            if (route == CompanionRoute.LicenseDevices && licence.DeviceLimit is { } limit)
            {
                // An unknown device count prints "?" rather than zero, so an unread count is not
                // mistaken for no devices.
                line += $" Devices: {licence.ActiveDevices?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"} of {limit} in use.";
            }

            yield return line;
        }
    }

    private static string Term(AccountLicenseSummary l, DateTimeOffset now) =>
        l.Term != LicenseTerm.Lifetime && l.ExpiresAt is { } e && e.Year < now.Year + 50
            ? l.Term == LicenseTerm.Trial ? $"trial until {Day(e)}" : $"{(l.Term == LicenseTerm.Annual ? "valid" : l.Term.ToString().ToLowerInvariant())} until {Day(e)}"
            : "lifetime";

    /// <summary>
    /// What a suite buys, in the words a shipped user will see.
    /// </summary>
    public static string Coverage(LicenseSuite suite) => suite switch
    {
        LicenseSuite.Ultimate => "every Generate and Modify tool (AI Pixels are separate)",
        LicenseSuite.Generate => "the six Generate tools",
        LicenseSuite.Modify => "the Modify panel, including Floor Tools",
        LicenseSuite.Unknown => "the tools listed in User Account",
        _ => "that one tool",
    };

    /// <summary>
    /// Which active suite already covers a family the caller asked about, or null when none does. Ultimate covers both
    /// named families, so it is <see cref="LicenseSuite.Ultimate"/>'s reply that gets handed back.
    /// </summary>
    public static LicenseSuite? AlreadyCovers(IEnumerable<AccountLicenseSummary> licenses, string family, DateTimeOffset now)
    {
        foreach (var l in Active(licenses, now))
        {
            // Ultimate answers for "modeling" and "ultimate" as well as both panel families.
            // Modify and Generate only answer for their own name.
            if (l.Suite == LicenseSuite.Ultimate
                && family is "modify" or "generate" or "ultimate" or "modeling")
            {
                return l.Suite;
            }

            if (l.Suite == LicenseSuite.Modify && family == "modify")
            {
                return l.Suite;
            }

            if (l.Suite == LicenseSuite.Generate && family == "generate")
            {
                return l.Suite;
            }
        }

        return null;
    }

    /// <summary>
    /// The Pixel balance as one line, with the allowance it comes from, the plan and the renewal date.
    /// </summary>
    public static string PixelLine(PixelBalanceSummary? p)
    {
        if (p is null)
        {
            return "**AI Pixels:** I couldn't read your balance just now. User Account shows it.";
        }

        // N0 with the invariant culture always groups with commas, for example 12,500, whatever
        // the machine culture.
        string left = $"{p.Balance.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} left";
        // Without a live plan, Allowance and RenewsAt are not mentioned; only the held balance is.
        if (!p.HasLivePlan)
        {
            return "**AI Pixels:** " + left + ". You have no active AI plan, so there's no monthly allowance"
                + (p.Balance <= 0 ? ". A Starter Pack or an AI plan adds Pixels." : ".");
        }

        // A zero allowance drops the "of N" part, giving "1,200 left" instead of "1,200 of 0
        // left".
        string of = p.Allowance > 0 ? $" of {p.Allowance.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}" : "";
        string line = $"**AI Pixels:** {p.Balance.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}{of} left on the {Titled(p.Plan)} plan"
                      + (p.RenewsAt is { } r ? $", renewing {Day(r)}." : ".");
        // The split is only told when both parts are positive. For example, 5,000 a month plus 500
        // one-time accounts for an allowance of 5,500.
        if (p.Topup > 0 && p.MonthlyAllowance > 0)
        {
            line += $" That's {p.MonthlyAllowance.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} a month from the plan plus {p.Topup.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} one-time Pixels added to your account.";
        }

        return line;
    }

    /// <summary>
    /// Extra detail the balance figure may carry beyond the allowance: where one-time Pixels can come from. Empty when
    /// there is none to report, so a caller can drop it without leaving a stray separator.
    /// </summary>
    public static string Hints(PixelBalanceSummary? p) =>
        p is null || p.Topup <= 0 ? ""
                : "One-time Pixels come from Starter Packs, trial grants or other top-ups on the account; the chat can't see which one. Support can check the account's history.";

    /// <summary>Never echo the raw slug ("ai-suite"); never echo a bare label that makes no sense as a sentence.</summary>
    private static string Titled(string plan)
    {
        // Matching is by substring on the lowercased slug. The first keyword found in the order
        // infinite, studio, creator, complete, trial wins, and anything else is called "AI Suite".
        var p = plan.ToLowerInvariant();
        return !p.Contains("infinite") && !p.Contains("studio") && !p.Contains("creator") && !p.Contains("complete") && !p.Contains("trial")
            ? "AI Suite"
            : p.Contains("infinite") ? "Infinite" : p.Contains("studio") ? "Studio" : p.Contains("creator") ? "Creator" : p.Contains("complete") ? "Pixy Complete" : "trial";
    }

    /// <summary>
    /// The date is taken in UTC and printed as day, abbreviated month and year in the invariant
    /// culture, so it does not shift with the local zone or language.
    /// </summary>
    private static string Day(DateTimeOffset d) => d.UtcDateTime.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// The per-panel access state Revit last reported, in the words a user sees.
/// </summary>
public static class AccessSummary
{
    /// <summary>
    /// The per-tool access list as one line per panel, in the order the add-in reports them, each naming how far it
    /// got rather than echoing the internal vocabulary. "Unavailable" means the add-in could not read the panel's
    /// formulas, not that the panel was locked.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> PanelLines(System.Collections.Generic.IEnumerable<ToolAccessObservation> tools, string? scope = "all")
    {
        var lines = new System.Collections.Generic.List<string>();

        // A re-enable cycle leaves a report with several lifecycle points, and the client keeps one row per point (a
        // point may carry several panels), so a panel's tools can hit the list more than once. Collapse them here as
        // well, or "N of M unlocked" would count each tool twice.
        foreach (var panel in tools
                     .Where(t => scope == "all" || t.Panel == scope)
                     .GroupBy(t => t.Panel, System.StringComparer.OrdinalIgnoreCase))
        {
            var accordingToLastReport = panel
                .GroupBy(t => t.Tool, System.StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Last())
                .ToArray();
            // Denied counts as locked even when the tool reports itself enabled. A disabled tool
            // counts as locked whatever its gate says.
            var locked = accordingToLastReport.Where(t => !t.Enabled || t.Gate is AppliedGate.Denied).Select(t => t.Tool).ToArray();
            // Each panel group holds at least one tool, so All here means every tool is Pending,
            // not an empty panel.
            bool notChecked = accordingToLastReport.All(t => t.Gate == AppliedGate.Pending);
            bool unreadable = accordingToLastReport.Any(t => t.Gate == AppliedGate.Unavailable);
            // Unreadable is only reported when nothing is locked. Any locked tool takes precedence
            // and is shown with the count.
            string state = notChecked
                ? "not checked yet (Pixy checks a few seconds after Revit opens)"
                : locked.Length == 0 && unreadable
                    ? "on, but the access check couldn't finish; each AI run is still checked by the server"
                    : locked.Length == 0
                        ? $"all {accordingToLastReport.Length} tools unlocked"
                        : locked.Length == accordingToLastReport.Length
                            ? "locked"
                            : $"{accordingToLastReport.Length - locked.Length} of {accordingToLastReport.Length} unlocked; locked: {string.Join(", ", locked)}";
            lines.Add($"• {panel.Key}: {state}");
        }

        return lines;
    }
}
