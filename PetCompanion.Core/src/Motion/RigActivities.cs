namespace PetCompanion.Core.Motion;

/// <summary>The classic acting vocabulary, transcribed as frames for the shared rig. Times are
/// seconds. These are desktop-pet acting idioms presented through Pixy.
///
/// Out-of-phase limb pairs are what make movement read as movement; synchronized legs read as a
/// slide. The sit sways weight and blinks — a constant wide open stare reads as alert rather than
/// comfortable.</summary>
public static class RigActivities
{
    /// <summary>How far a seated pet settles toward its floor line. The body travels DOWN rather
    /// than up onto a seat that does not exist. Pixy and Mini share this value exactly, so a large
    /// pet and a small pet sit the same way.</summary>
    private const double SitDrop = 44;

    /// <summary>Feet that reach FORWARD off the settled floor line rather than hanging under the
    /// body — the difference between "crouching" and "sitting".</summary>
    private const double FeetForward = 12;

    /// <summary>Legs apart and turned out while sitting.</summary>
    private const double FeetApart = 46, FeetTurn = 22;

    /// <summary>How far a relaxed arm turns away from the body.</summary>
    private const double ArmsOut = 10;

    /// <summary>
    /// Cosine ease from 0 to 1 with zero slope at both ends, so a sit starts and lands softly;
    /// Ease(0.5) = 0.5, Ease(0.25) ≈ 0.146.
    /// </summary>
    private static double Ease(double t)
    {
        // Clamping keeps the curve flat outside 0..1 instead of swinging back, since cosine is
        // periodic.
        t = Math.Clamp(t, 0, 1);
        return (1 - Math.Cos(Math.PI * t)) / 2;
    }

    /// <summary>A standing body: a gentle bob and sway on a 4s period, with the arms swinging
    /// against the tilt.</summary>
    public static RigFrame Stand(double t)
    {
        // One full cycle every 4 seconds: t = 1 gives a quarter turn, so rolling peaks at 1 there.
        var phase = t / 4 * 2 * Math.PI;
        var rolling = Math.Sin(phase);
        // The bob uses sin² of twice the phase, so it never goes negative and peaks four times per
        // 4s sway cycle, at most 4 units.
        return new RigFrame(
            BodyDy: 4 * Math.Pow(Math.Sin(2 * phase), 2),
            BodyTilt: 1.5 * rolling,
            ArmL: new LimbPose(0, 0, -4 * rolling),
            ArmR: new LimbPose(0, 0, -4 * rolling),
            FootL: LimbPose.Rest,
            FootR: LimbPose.Rest);
    }

    /// <summary>Lowering onto the floor — the same curve down and back up, with the limbs chasing
    /// the body: the feet settle into the seating width, and the face turns content near the end.
    /// <paramref name="p"/> runs 0 (standing) to 1 (seated).</summary>
    public static RigFrame SitDown(double p)
    {
        // Every offset scales with the same eased value, so p = 0 is the rest pose and p = 1 is
        // exactly the seated base used by Sit and Read.
        var e = Ease(p);
        return new RigFrame(
            BodyDy: SitDrop * e,
            BodyTilt: 0,
            ArmL: new LimbPose(0, 0, -10 * e),
            ArmR: new LimbPose(0, 0, ArmsOut * e),
            FootL: new LimbPose(-FeetApart * e, FeetForward * e, -FeetTurn * e),
            FootR: new LimbPose(FeetApart * e, FeetForward * e, FeetTurn * e),
            FeetFront: p > 0.5,
            Face: p > 0.6 ? "content" : null);
    }

    /// <summary>Seated and comfortable: a slow weight-shift, feet swaying out of phase, and a
    /// blink at the end of each eye loop. The eye loop is 7.2s, an integer number of 2.4s sway
    /// periods, so the pair repeats seamlessly.</summary>
    public static RigFrame Sit(double t)
    {
        // A 2.4s sway period; 7.2 / 2.4 = 3, so the sway and blink loops line up.
        var sway = t / 2.4 * 2 * Math.PI;
        // Position within the 7.2s eye loop: half blink from 6.6 to 6.9, full blink from 6.9 to
        // 7.2.
        var blink = t % 7.2;

        // The two feet swing half a cycle apart, so one turns out while the other turns in.
        return new RigFrame(
            BodyDy: SitDrop + 2 * Math.Sin(sway),
            BodyTilt: 0,
            ArmL: new LimbPose(0, 0, -10),
            ArmR: new LimbPose(0, 0, ArmsOut),
            FootL: new LimbPose(-FeetApart, FeetForward, -FeetTurn + ArmsOut * Math.Sin(sway)),
            FootR: new LimbPose(FeetApart, FeetForward, FeetTurn + ArmsOut * Math.Sin(sway + Math.PI)),
            FeetFront: true,
            Face: blink > 6.6 && blink < 6.9 ? "half_blink" : blink >= 6.9 ? "blink" : "content");
    }

    /// <summary>Reading: seated with the book held in both arms and a slight sway. The face looks
    /// down at the page for most of each 7s cycle, blinks once, then glances up.</summary>
    public static RigFrame Read(double t)
    {
        // Fraction of the 7s cycle: look down to 4.9s, half blink to about 5.32s, blink to about
        // 5.53s, then curious.
        var cycle = t % 7.0 / 7.0;
        var beat = cycle < 0.70 ? "look_down"
            : cycle < 0.76 ? "half_blink"
            : cycle < 0.79 ? "blink"
            : "curious";
        return new RigFrame(
            BodyDy: SitDrop,
            BodyTilt: 1.2 * Math.Sin(cycle * 2 * Math.PI),
            ArmL: new LimbPose(-6, 30, 34),
            ArmR: new LimbPose(6, 30, -34),
            FootL: new LimbPose(-FeetApart, FeetForward, -FeetTurn),
            FootR: new LimbPose(FeetApart, FeetForward, FeetTurn),
            FeetFront: true,
            Prop: RigProp.Book,
            Face: beat);
    }

    /// <summary>Searching: slow look-around — the eyes follow the aim while the body tilts and
    /// lifts the trailing foot. The prop arm reaches out holding the magnifier.</summary>
    public static RigFrame Search(double t)
    {
        // A 3s look-around cycle; only the positive half lifts the left foot and only the negative
        // half the right.
        var aim = Math.Sin(t / 3.0 * 2 * Math.PI);
        // The ±0.2 dead zone keeps a curious face while the aim crosses centre, so the eyes do not
        // flicker.
        var beat = aim < -0.2 ? "look_left" : aim > 0.2 ? "look_right" : "curious";
        return new RigFrame(
            BodyDy: 3 * Math.Abs(aim),
            BodyTilt: 4 * aim,
            ArmL: new LimbPose(0, 0, -4),
            ArmR: new LimbPose(-20, -30, 110 + 6 * aim),
            FootL: new LimbPose(0, -12 * Math.Max(0, aim), 0),
            FootR: new LimbPose(0, -12 * Math.Max(0, -aim), 0),
            Prop: RigProp.Magnifier,
            Face: beat);
    }
}
