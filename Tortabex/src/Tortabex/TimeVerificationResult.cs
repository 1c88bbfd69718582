/*
 * Outcome of a network clock check; NetworkTime is null unless an endpoint returned a date.
 */
using System;

namespace Tortabex;

public class TimeVerificationResult
{
	public bool IsValid { get; set; }

	public TimeSpan DetectedDrift { get; set; }

	public string Message { get; set; } = string.Empty;

	public DateTime? NetworkTime { get; set; }

	public DateTime LocalTime { get; set; }
}
