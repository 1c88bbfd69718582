namespace PetCompanion.Core.Motion;

/// <summary>One pose of the shared Pixy/Mini rig. Activities are data rather than hard-coded body
/// constants: both pets present the SAME acting through their own silhouettes, so this file never
/// repeats per pet.
///
/// Each piece is a pure function of elapsed time. There is no mutable "current pose" and no
/// input-driven state machine — see <see cref="ActivityPlayer.Start"/>.</summary>
public sealed record RigFrame(
    double BodyDy,
    double BodyTilt,
    LimbPose ArmL,
    LimbPose ArmR,
    LimbPose FootL,
    LimbPose FootR,

    // True while seated, when the feet are presented facing front.
    bool FeetFront = false,

    RigProp Prop = RigProp.None,
    string Face = null)
{
    /// <summary>The neutral standing pose.</summary>
    public static readonly RigFrame Rest = new(0, 0, LimbPose.Rest, LimbPose.Rest, LimbPose.Rest, LimbPose.Rest);

    /// <summary>Blends two frames. Everything continuous interpolates; the feet flag, prop and face
    /// are taken from the nearer key rather than averaged, because a face at 50% is not a face.</summary>
    public static RigFrame Lerp(RigFrame a, RigFrame b, double w)
    {
        // Weights outside 0..1 are pinned so a late or early blend never overshoots either key.
        w = Math.Clamp(w, 0, 1);
        // The switch happens at the midpoint: at w = 0.5 the discrete parts already come from b.
        var discrete = w >= 0.5 ? b : a;
        return new RigFrame(
            a.BodyDy + (b.BodyDy - a.BodyDy) * w,
            a.BodyTilt + (b.BodyTilt - a.BodyTilt) * w,
            LimbPose.Lerp(a.ArmL, b.ArmL, w),
            LimbPose.Lerp(a.ArmR, b.ArmR, w),
            LimbPose.Lerp(a.FootL, b.FootL, w),
            LimbPose.Lerp(a.FootR, b.FootR, w),
            discrete.FeetFront,
            discrete.Prop,
            discrete.Face);
    }
}
