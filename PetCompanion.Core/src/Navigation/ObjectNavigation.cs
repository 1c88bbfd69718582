using PetCompanion.Core.Config;
using PetCompanion.Core.Placement;

namespace PetCompanion.Core.Navigation;

/// <summary>
/// Where a tool was found on screen, or why it could not be.
/// </summary>
public readonly record struct ToolTarget
{
    /// <summary>
    /// Only At, Unavailable and From build a target, so a found target always has a null reason and
    /// an unavailable one always has a default rect.
    /// </summary>
    private ToolTarget(bool found, ScreenRect rect, string? reason)
    {
        IsFound = found;
        Rect = rect;
        Reason = reason;
    }

    /// <summary>Whether the tool was found on screen.</summary>
    public bool IsFound { get; }

    /// <summary>The tool's bounds on screen, when it was found.</summary>
    public ScreenRect Rect { get; }

    /// <summary>Why the tool could not be found, when it was not.</summary>
    public string? Reason { get; }

    /// <summary>A tool found at <paramref name="rect"/>.</summary>
    public static ToolTarget At(ScreenRect rect) => new(true, rect, null);

    /// <summary>A tool that could not be found, and why.</summary>
    public static ToolTarget Unavailable(string reason) => new(false, default, reason);

    /// <summary>
    /// A tool measured at <paramref name="rect"/>, accepted only if the measurement is a
    /// finite position with a usable size.
    /// </summary>
    public static ToolTarget From(ScreenRect rect)
    {
        // A NaN or infinite coordinate would pass every later comparison or poison the stand
        // position, so it is rejected before the size check.
        if (!double.IsFinite(rect.X) || !double.IsFinite(rect.Y) || !double.IsFinite(rect.Width) || !double.IsFinite(rect.Height))
            return Unavailable("the button's position was not a finite number");
        // Anything under 4 units on a side is treated as not really drawn, for example a collapsed
        // 0×0 or 1×20 button.
        if (rect.Width < 4d || rect.Height < 4d)
            return Unavailable("the button had no usable size on screen");
        return At(rect);
    }
}

/// <summary>
/// The pet is not only a guide that *talks* about Revit — it takes you there. Given a
/// measured tool, this decides how it gets you there: walking to the button, or standing and
/// explaining where it is.
///
/// Whenever the tool was not found, the pet has no size, there is nowhere to stand, or the
/// user turned the behavior off, the pet does not move. Each simply falls back to the one
/// behavior that never needed an object to be found: explaining, standing still, where the
/// pet is.
/// </summary>
/// <remarks>
/// This touches no window API at all. It only computes a position; moving the pet there is
/// left to the caller.
/// </remarks>
public static class ToolApproach
{
    /// <summary>How close the pet stands to the tool, in 96-dpi units before scaling.</summary>
    public const double Reach = 6d;

    /// <summary>
    /// How far up the pet reaches, as a fraction of its own height. A reach aimed at the
    /// middle of the pet lands inside it; the arm is pointing <i>at</i> the tool, so it has
    /// to land at the tool's height, which is a little above the pet.
    /// </summary>
    public const double ArmFraction = 0.46;

    /// <summary>
    /// Where the pet should stand to reach toward <paramref name="target"/>, and how it is
    /// to get there.
    /// </summary>
    /// <param name="target">What was found. If it is not found there is nowhere to go.</param>
    /// <param name="pet">The pet's bounds, at the scale it is drawn at.</param>
    /// <param name="workAreas">
    /// Where the pet is allowed to stand. The stand position is clamped inside these areas.
    /// </param>
    /// <param name="preferred">The configured way of approaching.</param>
    /// <param name="scale">
    /// The pet's scale, to scale the reach with it — the same scale that scales the pet, so
    /// the gap reads the same at any size.
    /// </param>
    public static ApproachPlan Plan(
        ToolTarget target, ScreenRect pet, IReadOnlyList<ScreenRect> workAreas, ApproachStyle preferred, double scale = 1d)
    {
        // Each of these leaves nothing sensible to walk toward, so the pet stays where it is and
        // explains.
        if (!target.IsFound || preferred == ApproachStyle.Explain || pet.Width <= 0 || pet.Height <= 0)
            return ApproachPlan.ExplainOnly();
        // With no work area there is nothing to clamp into and no display to judge free room on.
        if (workAreas.Count == 0)
            return ApproachPlan.ExplainOnly();

        // At scale 1.5 the gap is 9 units, so it keeps the same proportion to the drawn pet.
        double reach = Reach * scale;
        var rect = target.Rect;

        // The arm reaches out at the tool's height, not the pet's middle.
        var desiredY = rect.Center.Y - pet.Height * ArmFraction;

        // Stand on the side with the room.
        var desiredRight = rect.Right + reach;
        // The pet's own width is subtracted so its right edge, not its left, ends a reach short of
        // the tool.
        var desiredLeft = rect.X - reach - pet.Width;

        // Whether a side is free is a question about the display the tool is on.
        var area = ScreenClamp.ChooseArea(rect, workAreas);
        // The right is tried first, and is also taken when the left does not fit either.
        bool pointLeft = desiredRight + pet.Width <= area.Right || desiredLeft < area.X;
        // Standing right of the tool means the pet points left at it, hence the flag's name.
        var desiredX = pointLeft ? desiredRight : desiredLeft;

        // The clamp is the last word: the pet never stands outside the work areas.
        var stand = ScreenClamp.Clamp(new ScreenRect(desiredX, desiredY, pet.Width, pet.Height), workAreas);
        // The side was picked before clamping, so if the clamp pushes the pet across the tool the
        // flag still reports the side chosen.
        return new ApproachPlan(preferred, stand.TopLeft, pointLeft);
    }

    /// <summary>
    /// How the pet gets there, from the user's preferences. A pet the user asked only to
    /// explain is not given a walk, and a pet in reduced motion is not given one either — the
    /// reaching is movement, and the same settings that quiet the rest quiet it too.
    /// </summary>
    public static ApproachStyle StyleFor(PetPreferences preferences)
    {
        // Without preferences the default is a glide, not explaining.
        if (preferences is null)
            return ApproachStyle.Glide;
        // Reduced motion is checked before the navigation mode so it wins even over WalkToTool.
        if (preferences.ReducedMotion)
            return ApproachStyle.Explain;
        return preferences.Navigation switch
        {
            NavigationMode.WalkToTool => ApproachStyle.Walk,
            NavigationMode.ExplainOnly => ApproachStyle.Explain,
            _ => ApproachStyle.Glide,
        };
    }
}

/// <summary>
/// Where the pet is to stand to reach the tool, and how it is to get there.
/// </summary>
/// <param name="Style">The way of getting there.</param>
/// <param name="StandAt">Where the pet's top-left corner is to end up. Ignored for
/// <see cref="ApproachStyle.Explain"/>, which does not move it anywhere.</param>
/// <param name="PointLeft">Whether the pet stands right of the tool and points left at it.</param>
public readonly record struct ApproachPlan(ApproachStyle Style, ScreenPoint StandAt, bool PointLeft)
{
    /// <summary>The answer whenever the honest thing is to stand still and explain.</summary>
    public static ApproachPlan ExplainOnly() => new(ApproachStyle.Explain, default, false);
}
