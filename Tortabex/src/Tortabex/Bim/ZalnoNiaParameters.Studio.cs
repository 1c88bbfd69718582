namespace Tortabex.Bim
{
    /// <summary>
    /// The schedule keys of the BIM parameters: Schedule Studio names a parameter's column by its
    /// name without <see cref="Prefix"/>, and adds the Revit identity columns and the extra values.
    /// </summary>
    internal static partial class ZalnoNiaParameters
    {
        /// <summary>Start of every Pixy parameter name; a parameter's key is its name without it.</summary>
        public const string Prefix = "Pixy ";

        /// <summary>Key of the Pixy identity (the Element_Id parameter).</summary>
        public const string PixyElementId = "PixyElementId";
        public const string PixyTool = "Tool";
        public const string PixyRole = "Role";
        public const string PixyRun = "Run Id";
        /// <summary>Key of a cost column, totalled when present.</summary>
        public const string Cost = "Cost";

        public const string RevitElementId = "ElementId";
        public const string RevitUniqueId = "UniqueId";
        public const string RevitCategory = "Category";
        public const string RevitType = "TypeName";

        /// <summary>Start of the key of a column made from an extra value.</summary>
        public const string ExtraKeyPrefix = "Extra.";
        /// <summary>Start of the parameter name shown for an extra value.</summary>
        public const string FallbackPrefix = "Pixy ";
    }
}
