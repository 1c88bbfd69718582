using Autodesk.Revit.UI;

namespace Tortabex
{
    /// <summary>
    /// Ribbon up only when the shared cloud soft state is not hard-blocked.
    /// </summary>
    public sealed class HardBlockAvailability : IExternalCommandAvailability
    {
        /// <summary>
        /// Revit asks this on every availability check, so commands go grey as soon as the
        /// hard-block flag is set.
        /// </summary>
        public bool IsCommandAvailable(UIApplication applicationData, Autodesk.Revit.DB.CategorySet selectedCategories)
            => !A.A.IsHardBlocked;
    }
}
