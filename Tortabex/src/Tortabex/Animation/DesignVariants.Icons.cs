namespace Tortabex.Animation
{
    public static partial class DesignVariants
    {
        // The add glyph on a 24 x 24 canvas: a stroked cross and its filled centre.
        private const string PlusStem = "M 12 6 V 18 M 6 12 H 18";
        private const string PlusHead = "M 10.5 10.5 H 13.5 V 13.5 H 10.5 Z";

        // the add button's hover line
        public const string AddTooltip = "Add\nAdd one more alternative.";
    }
}
