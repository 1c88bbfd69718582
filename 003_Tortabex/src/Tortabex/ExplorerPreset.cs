using System.Collections.Generic;

namespace Tortabex;

/// <summary>
/// What the Design Explorer opens with when an AI direction starts it: the heading, the axes to
/// vary (key with its range) and the score fields.
/// </summary>
internal sealed class ExplorerPreset
{
    public string Heading = "";
    public List<(string key, double from, double to)> Axes = new();
    public double TargetPercent;
    public double MinPieceCm;
    public bool PreferEven;
}
