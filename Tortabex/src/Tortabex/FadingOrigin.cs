using System;

namespace Tortabex
{
    // Enum for different fading origins
    public enum FadingOrigin
    {
        Center,
        /// <summary>
        /// The two letters name the corner a fade starts from: top/bottom then left/right.
        /// </summary>
        CornerTL,
        CornerTR,
        CornerBL,
        CornerBR
    }
}
