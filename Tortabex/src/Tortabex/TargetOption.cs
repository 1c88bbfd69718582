using System;

namespace Tortabex
{
    // Enum for target options
    public enum TargetOption
    {
        /// <summary>
        /// Templates and individual views are the two alternative places settings can be applied.
        /// </summary>
        ViewTemplates,
        IndividualViews
    }
}
