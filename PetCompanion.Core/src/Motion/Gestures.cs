using System;
using System.Collections.Generic;
using System.Linq;

namespace PetCompanion.Core.Motion
{
    /// <summary>
    /// The motion layer (tilted head on a round body). Every expressive motion is a
    /// track — body curve plus timed face cues — and every track is composed from
    /// <see cref="MotionFrame"/>s and nothing else: tilt rotation, X/Y offsets and
    /// scale. A new gesture is a new curve, not new machinery. Every gesture is a
    /// bounded arc that returns to <see cref="MotionFrame.Rest"/>.
    ///
    /// Expression vocabulary: blink, sleepy, surprised, dizzy, love, wink, giggle
    /// (swap the <see cref="ExpressionCue.Expression"/> names to retune any of them).
    /// </summary>
    public static class Gestures
    {
        public const string Blink = "blink";
        public const string Sleepy = "sleepy";
        public const string Surprised = "surprised";
        public const string Dizzy = "dizzy";
        public const string Love = "love";
        public const string Wink = "wink";
        public const string Giggle = "giggle";
        public const string Sad = "sad";
        public const string Annoyed = "annoyed";
        public const string LookLeft = "look_left";
        public const string LookRight = "look_right";
        public const string LookUp = "look_up";
        public const string LookDown = "look_down";
        public const string HalfBlink = "half_blink";
        public const string Wide = "wide";
        public const string Squint = "squint";
        public const string Happy = "happy";
        public const string Content = "content";
        public const string Excited = "excited";
        public const string Dazed = "dazed";
        public const string Relieved = "relieved";
        public const string Pout = "pout";
        public const string Curious = "curious";
        public const string Shy = "shy";
        public const string Uwu = "uwu";
        public const string Laugh = "laugh";
        public const string Proud = "proud";
        public const string Cry = "cry";
        public const string Drowsy = "drowsy";
        public const string Tongue = "tongue";
        public const string Angry = "angry";
        public const string Thinking = "thinking";

        /// <summary>
        /// A barely-there scale pulse, named so the always-on breathing composes like
        /// any other body motion rather than being a special case in the animator.
        /// </summary>
        public static MotionFrame Breathing(double seconds)
        {
            // The period is 3.6 s: sin completes one turn when seconds reaches 3.6. The wave is
            // shifted into 0..1, so scale only ever grows from rest, at most +1.2% wide and +1.8%
            // tall.
            double wave = (Math.Sin(seconds * Math.PI * 2.0 / 3.6) + 1.0) / 2.0; // ~3.6 s cycle
            return new MotionFrame(0, 0, 0, 1.0 + 0.012 * wave, 1.0 + 0.018 * wave);
        }

        /// <summary>
        /// A damped oscillation starting at 1 and returning to 0 by t = 1: the shared
        /// recipe for "liveliness" impulses. <paramref name="cycles"/> sets how many
        /// swings happen before settling; <paramref name="damping"/> sets how fast
        /// they shrink.
        ///
        /// The <c>(1 - t^8)</c> envelope forces the tail to exactly 0 at t = 1 while
        /// staying nearly unchanged over most of the clip.
        /// </summary>
        private static double Spring(double t, double cycles, double damping)
        {
            t = Math.Clamp(t, 0, 1);
            // Cosine starts at 1 at t = 0, so the impulse begins at full swing and the exponential
            // shrinks it; with damping 5 the swing is down to about e^-2.5 ≈ 0.08 halfway.
            double wave = Math.Cos(t * Math.PI * 2 * cycles) * Math.Exp(-damping * t);
            // Exactly 0 at t >= 1 so the clip's final frame is Rest even though cos·exp alone is
            // nonzero there. Example: t = 0.5 gives 1 - 0.5^8 ≈ 0.996, so the envelope barely
            // touches the body of the swing.
            return t >= 1 ? 0 : wave * (1 - Math.Pow(t, 8));
        }

        /// <summary>The smoothstep ease-in-out: 0, 1, flat ends with zero slope.</summary>
        private static double Ease(double t)
        {
            t = Math.Clamp(t, 0, 1);
            // Example: Ease(0.5) = 0.5, Ease(0.25) ≈ 0.156; slope is 0 at both ends, so motions
            // eased by it start and stop without a jolt.
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// A vertical bounce arc (the hop and the wink-hop share it): wind-up squash,
        /// an eased rise, one landing squash that springs back to rest.
        /// </summary>
        private static MotionFrame HopCurve(double t, double height)
        {
            // The three phases split t as 0–0.18 wind-up, 0.18–0.68 rise, 0.68–1 landing; each
            // phase's curve is 0 at its own boundaries, so the frames join without a jump.
            if (t < 0.18)
            {
                // Half a sine: squash grows then returns to 0 exactly at t = 0.18, where the rise
                // begins at Y = 0.
                double wind = Math.Sin(t / 0.18 * Math.PI);
                return new MotionFrame(0, 0, 0, 1 + 0.06 * wind, 1 - 0.09 * wind);
            }
            if (t < 0.68)
            {
                // Remaps 0.18..0.68 onto u = 0..1; the peak is at t = 0.43 where Y = -height
                // (negative Y is up here).
                double u = (t - 0.18) / 0.5;
                double y = -height * Math.Sin(u * Math.PI);
                return new MotionFrame(0, 0, y,
                    1 - 0.03 * Math.Sin(u * Math.PI),
                    1 + 0.05 * Math.Sin(u * Math.PI));
            }
            // Remaps 0.68..1 onto 0..1 for Spring, which starts at full squash and is forced to 0
            // at the end, so the hop always finishes at Rest.
            double landing = Spring((t - 0.68) / 0.32, 1.5, 5.0);
            return new MotionFrame(0, 0, 0, 1 + 0.07 * landing, 1 - 0.1 * landing);
        }

        /// <summary>A playful one-axis jiggle: alternating clear swings, springing back to rest.</summary>
        public static Gesture Boing { get; } = new Gesture("boing", TimeSpan.FromMilliseconds(620), t =>
            {
                // 2.4 cycles with damping 4.5: the jiggle swings clearly a few times and ends at
                // exactly 0 via Spring's envelope.
                double swing = Spring(t, 2.4, 4.5);
                return new MotionFrame(0, 0, 0, 1 + 0.10 * swing, 1 - 0.13 * swing);
            },
            new ExpressionCue(0.00, Squint),
            new ExpressionCue(0.18, Happy), new ExpressionCue(0.80, Content), new ExpressionCue(0.94, null));

        /// <summary>An upward bounce with a landing squash: the pet enjoying itself.</summary>
        public static Gesture Hop { get; } = new Gesture("hop", TimeSpan.FromMilliseconds(700),
            t =>
            {
                return HopCurve(t, 0.10);
            },
            new ExpressionCue(0.00, Squint), new ExpressionCue(0.18, Happy),
            new ExpressionCue(0.68, Squint), new ExpressionCue(0.78, Content), new ExpressionCue(0.94, null));

        /// <summary>Affection: an eased left-right wiggle with a small bow under the pats.</summary>
        public static Gesture Petted { get; } = new Gesture("petted", TimeSpan.FromMilliseconds(1700),
            t =>
            {
                // fade falls from 1 to 0 with flat ends, so the wag dies out smoothly and is 0 at
                // t = 1 regardless of where the sine is.
                double fade = 1 - Ease(t);
                double wag = Math.Sin(t * Math.PI * 2 * 3.5) * fade;
                // Abs makes the bow dip twice per wag cycle (7 dips over the clip) and never push
                // the body the other way.
                double bow = Math.Abs(Math.Sin(t * Math.PI * 2 * 3.5)) * fade;
                return new MotionFrame(7.0 * wag, 0, -0.025 * bow, 1 + 0.03 * bow, 1 - 0.03 * bow);
            },
            new ExpressionCue(0.00, Content), new ExpressionCue(0.08, Love), new ExpressionCue(0.70, Giggle),
            new ExpressionCue(0.86, Content), new ExpressionCue(0.97, null));

        /// <summary>Rub variants, so a day of patting doesn't look like one loop.</summary>
        public static Gesture PettedGiggle { get; } = new Gesture("petted-giggle", TimeSpan.FromMilliseconds(1700),
            t =>
            {
                double fade = 1 - Ease(t);
                double wag = Math.Sin(t * Math.PI * 2 * 3.0) * fade;
                double bow = Math.Abs(Math.Sin(t * Math.PI * 2 * 3.0)) * fade;
                return new MotionFrame(-6.0 * wag, 0, -0.02 * bow, 1 + 0.03 * bow, 1 - 0.03 * bow);
            },
            new ExpressionCue(0.00, Content), new ExpressionCue(0.08, Happy), new ExpressionCue(0.30, Giggle),
            new ExpressionCue(0.45, Laugh), new ExpressionCue(0.66, Happy),
            new ExpressionCue(0.84, Content), new ExpressionCue(0.97, null));

        /// <summary>A shy rub: a small lean, then love settling in.</summary>
        public static Gesture PettedShy { get; } = new Gesture("petted-shy", TimeSpan.FromMilliseconds(1800),
            t =>
            {
                double fade = 1 - Ease(t);
                double wag = Math.Sin(t * Math.PI * 2 * 1.5) * fade;
                // Only 1.5 wag cycles for a slower lean; the offset and scale terms follow fade,
                // so they start displaced and reach rest at t = 1.
                return new MotionFrame(4.0 * wag, 0, 0.01 * fade, 1 + 0.02 * fade, 1 - 0.03 * fade);
            },
            new ExpressionCue(0.00, Content), new ExpressionCue(0.08, Shy), new ExpressionCue(0.40, Love),
            new ExpressionCue(0.68, Shy), new ExpressionCue(0.86, Content), new ExpressionCue(0.97, null));

        /// <summary>A purr: fast tiny shivers with the hearts flowing.</summary>
        public static Gesture PettedPurr { get; } = new Gesture("petted-purr", TimeSpan.FromMilliseconds(1900),
            t =>
            {
                // sin(πt) is 0 at both ends, so both the lean and the 9-cycle purr ride on an arc
                // that starts and ends at rest.
                double arc = Math.Sin(Math.PI * t);
                double purr = Math.Sin(t * Math.PI * 2 * 9) * arc;
                return new MotionFrame(5.0 * arc + 0.8 * purr, 0, 0, 1 + 0.015 * purr, 1 - 0.015 * purr);
            },
            new ExpressionCue(0.00, Content), new ExpressionCue(0.10, Uwu), new ExpressionCue(0.55, Love),
            new ExpressionCue(0.72, Uwu), new ExpressionCue(0.88, Content), new ExpressionCue(0.97, null));

        /// <summary>
        /// Order is not a weighting; callers choose among these four.
        /// </summary>
        public static IReadOnlyList<Gesture> PettedVariants { get; } = new[] { Petted, PettedGiggle, PettedShy, PettedPurr };

        /// <summary>Being lifted: stretched thin, springing back to rest.</summary>
        public static Gesture PickedUp { get; } = new Gesture("picked-up", TimeSpan.FromMilliseconds(520),
            t =>
            {
                double stretch = Spring(t, 1.6, 5.0);
                return new MotionFrame(0, 0, 0, 1 - 0.07 * stretch, 1 + 0.1 * stretch);
            },
            new ExpressionCue(0.00, Wide), new ExpressionCue(0.14, Surprised));

        public static Gesture PickedUpExcited { get; } = new Gesture("picked-up-excited", TimeSpan.FromMilliseconds(520),
            t => { double stretch = Spring(t, 1.6, 5.0); return new MotionFrame(0, 0, 0, 1 - 0.07 * stretch, 1 + 0.1 * stretch); },
            new ExpressionCue(0.00, Wide), new ExpressionCue(0.14, Excited));

        /// <summary>A landing squash with a little squint: the pet shakes it off.</summary>
        public static Gesture Landed { get; } = new Gesture("landed", TimeSpan.FromMilliseconds(480),
            t =>
            {
                double bounce = Spring(t, 2.0, 6.0);
                return new MotionFrame(0, 0, 0, 1 + 0.08 * bounce, 1 - 0.11 * bounce);
            },
            new ExpressionCue(0.00, Squint), new ExpressionCue(0.24, HalfBlink),
            new ExpressionCue(0.32, LookDown), new ExpressionCue(0.62, Content), new ExpressionCue(0.90, null));

        /// <summary>The dizzy reaction after being shaken: a wobble that fades out into a pout.</summary>
        public static Gesture Shaken { get; } = new Gesture("shaken", TimeSpan.FromMilliseconds(2600),
            t =>
            {
                // (1 - t)^1.3 reaches 0 at t = 1, so the 2.2-cycle wobble ends at zero tilt and
                // offset even though the sine does not.
                double envelope = Math.Pow(1 - t, 1.3);
                double swing = Math.Sin(t * Math.PI * 2 * 2.2);
                return new MotionFrame(11.0 * swing * envelope, 0.025 * Math.Sin(t * Math.PI * 2 * 1.1) * envelope,
                    0, 1, 1 - 0.02 * envelope);
            },
            new ExpressionCue(0.00, Dizzy), new ExpressionCue(0.62, Dazed),
            new ExpressionCue(0.80, HalfBlink), new ExpressionCue(0.84, Annoyed), new ExpressionCue(0.97, Pout));

        /// <summary>Idle exploration: a yaw one way, then the other, then back to rest — no drift.</summary>
        public static Gesture LookAround { get; } = new Gesture("look-around", TimeSpan.FromMilliseconds(2400),
            t =>
            {
                // Two half-sine lobes, left over 0–0.45 and right over 0.45–0.90, each returning
                // to 0; the final 10% is held at 0 so the yaw ends at rest.
                double yaw = t < 0.45
                    ? -Math.Sin(t / 0.45 * Math.PI)
                    : t < 0.90
                        ? Math.Sin((t - 0.45) / 0.45 * Math.PI)
                        : 0;
                return new MotionFrame(3.5 * yaw, 0, 0, 1, 1);
            },
            new ExpressionCue(0.00, LookLeft), new ExpressionCue(0.42, HalfBlink), new ExpressionCue(0.45, Blink),
            new ExpressionCue(0.48, LookRight), new ExpressionCue(0.80, HalfBlink),
            new ExpressionCue(0.83, Curious), new ExpressionCue(0.95, null));

        /// <summary>Idle stretch: long anticipation (stretching up), then an elastic settle.</summary>
        public static Gesture Stretch { get; } = new Gesture("stretch", TimeSpan.FromMilliseconds(1700),
            t =>
            {
                if (t < 0.60)
                {
                    // The rise reaches full stretch exactly at t = 0.60, matching Spring's
                    // starting value of 1 there, so there is no jump between phases.
                    double up = Ease(t / 0.60);
                    return new MotionFrame(0, 0, 0, 1 - 0.05 * up, 1 + 0.08 * up);
                }
                double settle = Spring((t - 0.60) / 0.40, 1.8, 4.0);
                return new MotionFrame(0, 0, 0, 1 - 0.05 * settle, 1 + 0.08 * settle);
            },
            new ExpressionCue(0.00, HalfBlink), new ExpressionCue(0.06, LookUp),
            new ExpressionCue(0.56, HalfBlink), new ExpressionCue(0.60, Blink),
            new ExpressionCue(0.68, Relieved), new ExpressionCue(0.84, Content), new ExpressionCue(0.95, null));

        /// <summary>A wink with a small hop.</summary>
        public static Gesture WinkHop { get; } = new Gesture("wink", TimeSpan.FromMilliseconds(900),
            t =>
            {
                return HopCurve(t, 0.05);
            },
            new ExpressionCue(0.00, Happy), new ExpressionCue(0.12, Wink),
            new ExpressionCue(0.42, Tongue), new ExpressionCue(0.78, Content), new ExpressionCue(0.92, null));

        /// <summary>
        /// Idle sneeze: a wide-eyed build-up leaning back and stretching up, then a
        /// springy forward burst with a squash, settling into a giggle.
        /// </summary>
        public static Gesture Sneeze { get; } = new Gesture("sneeze", TimeSpan.FromMilliseconds(1300),
            t =>
            {
                if (t < 0.55)
                {
                    // The lean-back reaches full value at t = 0.55 where Spring starts at 1; the
                    // sign flips from -5 to +9 tilt, so the burst snaps forward from the held
                    // lean.
                    double hold = Ease(t / 0.55);
                    return new MotionFrame(-5.0 * hold, 0, 0, 1 - 0.03 * hold, 1 + 0.06 * hold);
                }
                double sneeze = Spring((t - 0.55) / 0.45, 2.2, 5.0);
                return new MotionFrame(9.0 * sneeze, 0, 0, 1 + 0.08 * sneeze, 1 - 0.10 * sneeze);
            },
            new ExpressionCue(0.00, Wide), new ExpressionCue(0.12, Surprised),
            new ExpressionCue(0.40, HalfBlink), new ExpressionCue(0.48, Squint), new ExpressionCue(0.58, Giggle),
            new ExpressionCue(0.80, Content), new ExpressionCue(0.94, null));

        /// <summary>A sad trail-off: the body wilts and slowly recovers.</summary>
        public static Gesture Droop { get; } = new Gesture("droop", TimeSpan.FromMilliseconds(1500),
            t =>
            {
                // Multiplying t by 1.1 makes the arc finish at t ≈ 0.91; Min holds it at 0
                // afterwards so the clip ends at rest.
                double sag = Math.Sin(Math.PI * Math.Min(1, t * 1.1));
                return new MotionFrame(-3.0 * sag, 0, 0.015 * sag, 1 + 0.02 * sag, 1 - 0.06 * sag);
            },
            new ExpressionCue(0.00, HalfBlink), new ExpressionCue(0.06, Sad), new ExpressionCue(0.28, Cry),
            new ExpressionCue(0.60, Sad), new ExpressionCue(0.80, Relieved), new ExpressionCue(0.95, null));

        /// <summary>A two-step rock with a bob, fading back to rest.</summary>
        public static Gesture Dance { get; } = new Gesture("dance", TimeSpan.FromMilliseconds(1600),
            t =>
            {
                // 1 - t^3 stays near 1 for most of the clip and hits 0 at t = 1, so the dance
                // keeps its energy until the end.
                double fade = 1 - Math.Pow(t, 3);
                double rock = Math.Sin(t * Math.PI * 2 * 2);
                double bob = Math.Abs(Math.Sin(t * Math.PI * 2 * 2));
                return new MotionFrame(6.0 * rock * fade, 0.02 * rock * fade,
                    -0.05 * bob * fade, 1, 1 + 0.03 * bob * fade);
            },
            new ExpressionCue(0.00, Happy), new ExpressionCue(0.25, Excited), new ExpressionCue(0.45, Laugh),
            new ExpressionCue(0.62, Giggle), new ExpressionCue(0.76, Proud),
            new ExpressionCue(0.90, Content), new ExpressionCue(0.97, null));

        /// <summary>Grumpy wiggle: a small, flat, angry shake that ends in a pout and a sulky half-blink.</summary>
        public static Gesture Grumpy { get; } = new Gesture("grumpy", TimeSpan.FromMilliseconds(1300),
            t =>
            {
                double fade = 1 - Ease(t);
                double shake = Math.Sin(t * Math.PI * 2 * 6) * fade;
                return new MotionFrame(4.0 * shake, 0.01 * shake, 0, 1 + 0.02 * fade, 1 - 0.04 * fade);
            },
            new ExpressionCue(0.00, Annoyed), new ExpressionCue(0.15, Angry),
            new ExpressionCue(0.60, Pout), new ExpressionCue(0.86, HalfBlink), new ExpressionCue(0.93, null));

        /// <summary>A full yawn: stretch tall with drowsy eyes, then settle back.</summary>
        public static Gesture Yawn { get; } = new Gesture("yawn", TimeSpan.FromMilliseconds(2200),
            t =>
            {
                // Arc runs only over t = 0.10..0.80; Clamp keeps it at 0 before and after,
                // matching the drowsy face cues on either side.
                double stretch = Math.Sin(Math.PI * Math.Clamp((t - 0.10) / 0.70, 0, 1));
                return new MotionFrame(-1.5 * stretch, 0, 0, 1 - 0.03 * stretch, 1 + 0.05 * stretch);
            },
            new ExpressionCue(0.00, HalfBlink), new ExpressionCue(0.08, Drowsy), new ExpressionCue(0.18, "yawn"),
            new ExpressionCue(0.72, Drowsy), new ExpressionCue(0.90, HalfBlink), new ExpressionCue(0.97, null));

        /// <summary>A drowsy sway that fades while the body slowly sags.</summary>
        public static Gesture DozeOff { get; } = new Gesture("doze-off", TimeSpan.FromMilliseconds(2000),
            t =>
            {
                // (1 - t) ends the sway at 0, but sag ends at 1, so this clip finishes slumped
                // rather than at Rest.
                double sway = Math.Sin(t * Math.PI * 2 * 1.5) * (1 - t);
                double sag = Ease(t);
                return new MotionFrame(2.5 * sway, 0, 0.01 * sag, 1 + 0.01 * sag, 1 - 0.025 * sag);
            },
            new ExpressionCue(0.00, HalfBlink), new ExpressionCue(0.10, Drowsy),
            new ExpressionCue(0.35, "yawn"), new ExpressionCue(0.62, Drowsy), new ExpressionCue(0.85, HalfBlink));

        /// <summary>A quiet ponder: tilt to one side while the eyes drift up, then settle back.</summary>
        public static Gesture Ponder { get; } = new Gesture("ponder", TimeSpan.FromMilliseconds(2600),
            t =>
            {
                // Tilt peaks at t = 0.425 and returns to 0 by t = 0.85, then holds at rest.
                double tilt = Math.Sin(Math.PI * Math.Min(1, t / 0.85));
                return new MotionFrame(-4.0 * tilt, 0, 0, 1, 1);
            },
            new ExpressionCue(0.00, HalfBlink), new ExpressionCue(0.05, Thinking),
            new ExpressionCue(0.40, LookUp), new ExpressionCue(0.58, Thinking), new ExpressionCue(0.80, Curious),
            new ExpressionCue(0.95, null));

        /// <summary>Waking up: a small hop with wide, surprised eyes and a blink.</summary>
        public static Gesture WakeUp { get; } = new Gesture("wake", TimeSpan.FromMilliseconds(800),
            t =>
            {
                return HopCurve(t, 0.07);
            },
            new ExpressionCue(0.00, HalfBlink), new ExpressionCue(0.08, Wide), new ExpressionCue(0.20, Surprised),
            new ExpressionCue(0.66, Blink), new ExpressionCue(0.72, HalfBlink), new ExpressionCue(0.80, null));

        /// <summary>The idle eye reflex: one quick blink, no body motion.</summary>
        public static Gesture BlinkOnce { get; } = new Gesture("blink", TimeSpan.FromMilliseconds(170),
            t =>
            {
                // Face-only clip: the body stays at Rest and only the cues act.
                return MotionFrame.Rest;
            },
            new ExpressionCue(0.00, HalfBlink), new ExpressionCue(0.20, Blink), new ExpressionCue(0.75, HalfBlink));

        /// <summary>
        /// The idle double blink: two quick blinks with a short open-eyed pause
        /// between them, no body motion.
        /// </summary>
        public static Gesture BlinkTwice { get; } = new Gesture("blink-twice", TimeSpan.FromMilliseconds(470),
            t =>
            {
                return MotionFrame.Rest;
            },
            new ExpressionCue(0.00, HalfBlink), new ExpressionCue(0.08, Blink), new ExpressionCue(0.28, HalfBlink),
            new ExpressionCue(0.36, null), new ExpressionCue(0.58, HalfBlink), new ExpressionCue(0.66, Blink), new ExpressionCue(0.90, HalfBlink));

        /// <summary>What idleness may volunteer, with relative weights.</summary>
        public static IReadOnlyList<(Gesture Gesture, int Weight)> Fidgets { get; } = new[]
        {
            (LookAround, 5), (Ponder, 3), (Stretch, 3), (WinkHop, 2), (Hop, 2), (Sneeze, 1),
        };
    }
}
