/*
 * Holds one named motion setup as settable properties, with defaults of 6 for Duration, 30 for
 * Fps, 1 for Speed and Loop on.
 */
namespace Tortabex.Animation
{
    public sealed class SavedMotion
    {
        public string Name { get; set; }
        public string BaseId { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
        public int Easing { get; set; }
        public double Stagger { get; set; }
        public bool ThereAndBack { get; set; }
        public double Duration { get; set; } = 6;
        public int Fps { get; set; } = 30;
        public double Speed { get; set; } = 1;
        public bool Loop { get; set; } = true;
    }
}
