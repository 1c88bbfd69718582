using System;
using System.Linq;

namespace PetCompanion.Core.Motion
{
    /// <summary>
    /// What the pet's idleness chooses for itself: an eye blink now, or a fidget
    /// — at most one at a time.
    /// </summary>
    public enum IdleImpulse { None, Blink, DoubleBlink, Fidget, BlinkTwice = DoubleBlink }

    /// <summary>
    /// The pet's own restlessness, kept as pure timing so it is driven and
    /// tested on an explicit clock rather than inside the window's timer. Both
    /// schedules are jittered ranges.
    /// </summary>
    public sealed class IdleMind
    {
        // Eyes blink on their own every few seconds; more often and the pet goes
        // glassy, less often and it looks frozen.
        public static readonly TimeSpan BlinkMin = TimeSpan.FromSeconds(2.5);
        public static readonly TimeSpan BlinkMax = TimeSpan.FromSeconds(6.5);

        // Fidgets are rare — roughly a couple per minute at most, never back to back.
        public static readonly TimeSpan FidgetMin = TimeSpan.FromSeconds(25);
        public static readonly TimeSpan FidgetMax = TimeSpan.FromSeconds(70);

        private readonly Random _random;
        private TimeSpan _now;
        private TimeSpan _nextBlink;
        private TimeSpan _nextFidget;

        public IdleMind(Random? random = null)
        {
            _random = random ?? new Random();
            _nextBlink = NextBlinkGap();
            _nextFidget = NextFidgetGap();
        }

        /// <summary>
        /// Advances the clock by <paramref name="delta"/> and names the impulse
        /// the idle pet volunteers this tick, if any. Fidgets are volunteered only
        /// when <paramref name="canFidget"/> is true; a fidget falling due while
        /// fidgets are not allowed is rescheduled rather than fired late. The blink
        /// track keeps going regardless.
        /// </summary>
        public IdleImpulse Advance(TimeSpan delta, bool canFidget)
        {
            // Non-positive deltas leave the clock where it is, so schedules never move backwards.
            if (delta > TimeSpan.Zero) _now += delta;

            if (canFidget && _now >= _nextFidget)
            {
                _nextFidget = _now + NextFidgetGap();
                // A fidget also pushes the next blink out, so a blink does not land on top of the
                // fidget.
                _nextBlink = _now + NextBlinkGap();
                return IdleImpulse.Fidget;
            }
            // Rescheduled from now instead of fired late, so a fidget never arrives the instant it
            // becomes allowed.
            if (!canFidget && _now >= _nextFidget) _nextFidget = _now + NextFidgetGap();

            // At most one impulse per tick; a fidget takes priority over a blink due on the same
            // tick.
            if (_now >= _nextBlink)
            {
                _nextBlink = _now + NextBlinkGap();
                // One blink in five is a double blink.
                return _random.NextDouble() < 0.20 ? IdleImpulse.DoubleBlink : IdleImpulse.Blink;
            }
            return IdleImpulse.None;
        }

        /// <summary>
        /// Pushes the next fidget back after user activity, so idleness does not
        /// interrupt an interaction.
        /// </summary>
        public void NoteActivity() => _nextFidget = _now + NextFidgetGap();

        /// <summary>
        /// The weighted pick from <see cref="Gestures.Fidgets"/> the caller plays
        /// on <see cref="IdleImpulse.Fidget"/>.
        /// </summary>
        public Gesture PickFidget()
        {
            var fidgets = Gestures.Fidgets;
            int total = fidgets.Sum(f => f.Weight);
            // Next(total) is in 0..total-1, so each gesture wins with probability weight/total.
            int pick = _random.Next(total);
            foreach (var (gesture, weight) in fidgets)
            {
                if (pick < weight) return gesture;
                pick -= weight;
            }
            // Reached only if the weights don't cover the pick; with positive weights the loop
            // always returns.
            return fidgets[0].Gesture;
        }

        private TimeSpan NextBlinkGap() => Between(BlinkMin, BlinkMax);
        private TimeSpan NextFidgetGap() => Between(FidgetMin, FidgetMax);

        private TimeSpan Between(TimeSpan min, TimeSpan max)
            => min + TimeSpan.FromMilliseconds(_random.NextDouble() * (max - min).TotalMilliseconds);
    }
}
