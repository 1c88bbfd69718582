namespace Tortabex
{
    /// <summary>The classic (polygon) pattern types by name, as PatternOptions.PatternType carries them.</summary>
    internal static class PatternTypeNames
    {
        public static string RECTANGULAR => bva.epy.NN();
        public static string HEXAGONAL => bva.epy.nf();
        public static string CIRCULAR => bva.epy.nG();
        public static string TRIANGULARSTRAIGHT => bva.epy.ng();
        public static string PARALLELOGRAM => bva.epy.nH();
        public static string RECTANGULARFILLET => bva.epy.nh();
        public static string ROUNDEDRHOMBUS => bva.epy.nI();
        public static string STARBURST => bva.epy.ni();
        public static string VORONOI => bva.epy.nJ();
    }
}
