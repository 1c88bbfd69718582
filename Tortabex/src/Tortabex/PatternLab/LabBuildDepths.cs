/*
 * Carries the lift, depths, gap and flags LabyrinthAnimation uses to build its panel and pieces.
 */
namespace Tortabex.PatternLab;

sealed class LabBuildDepths {
    public double Micro;
    public double Thickness;
    public double Relief;
    public double LouverDepth;
    public double Gap;
    public bool TwoLayer;
    public bool AlwaysSolid;
    public bool Covers;
}
