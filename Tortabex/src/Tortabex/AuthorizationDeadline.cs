/*
 * Stateless timestamp and plan checks that decide expiry, how long a cached result may live, and
 * when to re-check with the server.
 */
using System;
using Pixy.Licensing;

namespace Tortabex
{
    /// <summary>
    /// Pure time-boundary rules for offline grace, server re-checks and plan classification.
    /// </summary>
    internal static class AuthorizationDeadline
    {
        /// <summary>
        /// An unset (default) expiry counts as expired, and an expiry equal to now is already
        /// expired.
        /// </summary>
        internal static bool IsExpired(DateTime expiry, DateTime nowUtc)
            => expiry == default || expiry.ToUniversalTime() <= nowUtc.ToUniversalTime();

        /// <summary>
        /// Caps the cache lifetime at the time left before expiry.
        /// </summary>
        internal static DateTime CacheEnd(DateTime nowUtc, TimeSpan ttl, DateTime expiry, DateTime? trustedNowUtc = null)
        {
            // Time left is measured from trustedNowUtc when given, but the end is added to nowUtc:
            // with a 1h ttl and 20 min left, the cache ends at nowUtc plus 20 min.
            var remaining = expiry.ToUniversalTime() - (trustedNowUtc ?? nowUtc).ToUniversalTime();
            if (remaining <= TimeSpan.Zero)
                return nowUtc;
            return nowUtc.Add(remaining < ttl ? remaining : ttl);
        }

        /// <summary>
        /// A blank plan falls back to the confirmed flag; otherwise the trimmed plan must match the
        /// lifetime plan name, ignoring case.
        /// </summary>
        internal static bool IsLifetime(bool confirmed, string plan)
            => string.IsNullOrWhiteSpace(plan)
                ? confirmed
                : string.Equals(plan.Trim(), PixyLicensingConstants.LifetimePlanName,
                    StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A refresh is due when either timestamp is missing, when expiry falls within five minutes
        /// of now, or when at least normalInterval has passed since issue.
        /// </summary>
        internal static bool RefreshDue(DateTime? expiry, DateTime? issued,
            DateTime nowUtc, TimeSpan normalInterval)
            => expiry == null
               || expiry.Value.ToUniversalTime() <= nowUtc.AddMinutes(5.0)
               || issued == null
               || nowUtc - issued.Value.ToUniversalTime() >= normalInterval;
    }
}
