namespace Tortabex.Tools.PixyArray
{
    /// <summary>Texts of the Array tool and its animation.</summary>
    internal static class Strings
    {
        internal const string PixyArray = "Pixy Array";
        internal const string ProfileLinear = "Linear";
        internal const string SelectElementsToAnimate = "Select the elements to array, then animate.";
        internal const string SelectAPathElement = "Select a path element for the array.";
        internal const string AppliedArray = "Applied array";
        internal const string CopiesPresetLabel = "Copies";
        internal const string PercentUnit = "%";
        internal const string CopiesPresetDescription = "How many of the copies are shown, from none to all.";
    }
}
