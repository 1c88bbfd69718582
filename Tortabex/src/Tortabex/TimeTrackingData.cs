/*
 * Mutable record that ServerTimeVerifier stores as encrypted JSON; a default DateTime marks a time
 * that was never set.
 */
using System;

namespace Tortabex;

public class TimeTrackingData
{
	public DateTime LastKnownServerTime { get; set; }

	public DateTime LastServerTimeCheck { get; set; }

	public DateTime LastCheckTime { get; set; }

	public DateTime LastSuccessfulValidation { get; set; }

	public TimeSpan LocalToServerOffset { get; set; }

	public int BackwardJumpCount { get; set; }

	public int RapidValidationCount { get; set; }

	public DateTime TrustedBaseUtc { get; set; }

	public TimeSpan TrustedAccrued { get; set; }

	public long TrustedLastTick { get; set; }
}
