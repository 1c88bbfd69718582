// Time windows and the session id of the licence client (class A) that its own files use but
// do not hold. The windows' real values are not in the source and are not decoded from
// anything: each is zero, so nothing is held back or cached longer than none (fail closed).
using System;

namespace A
{
    public static partial class A
    {
        internal static readonly TimeSpan BackgroundCheckCooldown = TimeSpan.Zero;
        internal static readonly TimeSpan DefinitiveRefusalTtl = TimeSpan.Zero;
        internal static readonly TimeSpan HealthTimestampTolerance = TimeSpan.Zero;
        internal static readonly TimeSpan StaleReserveAge = TimeSpan.Zero;
        internal static readonly TimeSpan[] LeaseRecoveryBackoff = { TimeSpan.Zero };

        /// <summary>Id of this run of the add-in; trial-run journal entries record it.</summary>
        internal static readonly string TrialSessionId = Guid.NewGuid().ToString("N");
    }
}
