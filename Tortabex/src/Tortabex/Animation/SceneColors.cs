using System;
using System.Collections.Generic;

namespace Tortabex.Animation
{
    internal static class SceneColors
    {
        /// <summary>Build a 256-entry palette from the scene materials; slots past the last
        /// material repeat it, and with no materials every slot gets a neutral grey.</summary>
        public static System.ValueTuple<byte, byte, byte>[] Palette(
            System.Collections.Generic.IReadOnlyList<SceneMaterial> materials)
        {
            // Slot i takes material i, and slots past the last material repeat it.
            var palette = new System.ValueTuple<byte, byte, byte>[256];
            for (int i = 0; i < palette.Length; i++)
            {
                var m = materials != null && materials.Count > 0
                    ? materials[Math.Min(i, materials.Count - 1)] : null;
                // A null entry in a non-empty list gets the grey (180,186,196), as an empty or
                // null list does. This grey differs from the padding grey in ViewContextSnapshot.
                palette[i] = m == null
                    ? new System.ValueTuple<byte, byte, byte>(180, 186, 196)
                    : new System.ValueTuple<byte, byte, byte>(m.R, m.G, m.B);
            }
            return palette;
        }
    }
}
