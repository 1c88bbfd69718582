namespace Tortabex.Localization
{
    /// <summary>The pattern generator's role and type names for what it writes.</summary>
    internal static class Tortabex
    {
        public static string PatternGeneratorPatternholes => "Pattern holes";
        public static string PatternGeneratorPatternvoids => "Pattern voids";
        public static string PatternGeneratorPatternpattern => "Pattern";
    }
}
