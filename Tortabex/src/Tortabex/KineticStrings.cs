// The Kinetic engine's message resources (System.Resources.Strings, the name its callers use), built
// only so that they compile. Their text is not had here: nothing is decoded, no text stands in its
// place and there is no decoder. Each member returns its own name as an opaque token (like bva.epy).
// A value that can't be had fails closed.
namespace System.Resources
{
    internal static class Strings
    {
        internal static readonly string Kinetic_BadParameter = nameof(Kinetic_BadParameter);
        internal static readonly string Kinetic_FaceEmpty = nameof(Kinetic_FaceEmpty);
        internal static readonly string Kinetic_Material = nameof(Kinetic_Material);
    }
}
