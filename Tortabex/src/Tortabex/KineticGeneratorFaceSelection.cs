namespace Tortabex
{
    using Autodesk.Revit.DB;

    /// <summary>
    /// The host face picked for the generator, with its host element and area.
    /// </summary>
    public class KineticGeneratorFaceSelection
    {
        /// <summary>The picked host referenced face.</summary>
        public Reference FaceReference { get; set; }
        /// <summary>The element hosting it.</summary>
        public ElementId HostElementId { get; set; }
        /// <summary>The stable representation of the face reference.</summary>
        public string StableFaceReference { get; set; }
        /// <summary>Surface area in square feet.</summary>
        public double FaceArea { get; set; }
        /// <summary>The face's complete outline, for engine-side containment checks.</summary>
        public KineticGeneratorEngine.FacePreviewBoundary PreviewBoundary { get; set; }
    }
}
