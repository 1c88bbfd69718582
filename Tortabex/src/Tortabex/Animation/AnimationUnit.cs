using System.Collections.Generic;

namespace Tortabex.Animation
{
    /// <summary>
    /// One solid, its kinematic role, and the motion it supports.
    /// </summary>
    public sealed class AnimationUnit
    {
        public TriangleMesh Mesh { get; set; }
        /// <summary>
        /// Index into the colour palette; the slot assigned to this unit's triangles.
        /// </summary>
        public int MaterialSlot { get; set; }
        /// <summary>
        /// Pivot and Axis are null when the part has no rotation defined.
        /// </summary>
        public Vec3? Pivot { get; set; }
        public Vec3? Axis { get; set; }
        /// <summary>Slide direction (prismatic joint).</summary>
        public Vec3? Direction { get; set; }
        /// <summary>Stagger key.</summary>
        public double? OrderKey { get; set; }
        public PartKinematics Kinematics { get; set; }
        /// <summary>
        /// Starting state value, interpreted together with the unit's kinematics.
        /// </summary>
        public double BaseState { get; set; }
        /// <summary>
        /// Every kind of motion is allowed by default; clear flags to restrict a part.
        /// </summary>
        public AnimationProperties Supports { get; set; } =
            AnimationProperties.Translation | AnimationProperties.Rotation
            | AnimationProperties.Scale | AnimationProperties.Visibility;
        /// <summary>
        /// Key shared by parts of one host; null = per-unit.
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// Per-state kinematic variants.
        /// </summary>
        public IReadOnlyDictionary<string, PartKinematics> Variants { get; set; }
    }
}
