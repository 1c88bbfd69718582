/*
 * Holds the settings the filler reads, one computed copy placement, and a tally of creation
 * outcomes. Every option has a usable default, so a fresh instance can fill an area without
 * further setup.
 */
namespace Tortabex.Tools.Filler;

using Autodesk.Revit.DB;

public sealed class FillerOptions
{
	public FillPattern Pattern { get; set; }
	public double   SpacingFt           { get; set; } = 3.0;
	public double   EdgeMarginFt        { get; set; }
	public bool     AllowOverlap        { get; set; }
	public double   MinDistanceFt       { get; set; } = 1.0;
	public bool     Randomize           { get; set; }
	public double   PositionJitter      { get; set; } = 0.3;
	public bool     RandomRotation      { get; set; }
	public double   RotationMinDeg      { get; set; } = 0;
	public double   RotationMaxDeg      { get; set; } = 360;
	public string   VaryProfile         { get; set; } = "auto";
	public bool     RandomScale         { get; set; }
	public double   ScaleMin            { get; set; } = 0.9;
	public double   ScaleMax            { get; set; } = 1.1;
	public int      Seed                { get; set; } = 1;
	public bool     ConvertToDirectShape { get; set; } = true;

	public int      ScatterAttemptsPerCopy { get; set; } = 30;
	public int      ScatterCount           { get; set; } = 50;
}

public sealed class FillPlacement
{
	public XYZ    Position    { get; set; }
	public double RotationRad { get; set; }
	/// <summary>
	/// A placement that never sets Scale keeps the component at its original size.
	/// </summary>
	public double Scale       { get; set; } = 1.0;
}

public sealed class FillerResult
{
	public int    Created   { get; set; }
	public int    Failed    { get; set; }
	public int    Converted { get; set; }
	public string LastError { get; set; }

	/// <summary>
	/// Keeps only the first non-blank error. SetError("a") followed by SetError("b") leaves "a",
	/// and blank or whitespace input is ignored, so the first cause of failure is preserved across
	/// a batch.
	/// </summary>
	public void SetError(string error)
	{
		if (string.IsNullOrWhiteSpace(error))
		{
			return;
		}

		if (!string.IsNullOrEmpty(LastError))
		{
			return;
		}

		LastError = error;
	}
}
