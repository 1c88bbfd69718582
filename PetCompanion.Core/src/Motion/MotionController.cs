using PetCompanion.Core.Animation;
using PetCompanion.Core.Config;

namespace PetCompanion.Core.Motion
{
    /// <summary>What the pet is doing while it waits.</summary>
    public enum ActivityKind
    {
        Stand,
        Sit,
        Read,
        /// <summary>
        /// Search is drawn with the Magnifier prop.
        /// </summary>
        Search,
        Coding,
        Reading,
        Tower,
        Walking
    }

    /// <summary>A hand prop the pet is drawn with.</summary>
    public enum RigProp { None, Book, Magnifier }
}
