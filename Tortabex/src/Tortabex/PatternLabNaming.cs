namespace Tortabex
{
    /// <summary>Names of the pattern generator's designs.</summary>
    internal static class PatternLabNaming
    {
        internal static class Designs
        {
            /// <summary>The role of the one panel all flat-wall holes are cut into.</summary>
            public const string HolePattern = "Hole pattern";
        }
    }
}
