namespace DalvaLia.Revit
{
    /// <summary>
    /// Post-processing names shared with the BIM parameters: the groups a Pixy parameter is filed
    /// under in Revit's properties.
    /// </summary>
    internal static class Post
    {
        internal static class ParamGroup
        {
            internal const string Materials = "Materials";
            internal const string Geometry = "Geometry";
            internal const string Ifc = "IFC";
        }
    }
}
