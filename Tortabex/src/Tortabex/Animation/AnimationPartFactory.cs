using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex.Animation
{
    /// <summary>
    /// Turns one or more animation units into ordered parts, on a budget.
    ///
    /// Static dressing counts against the overall triangle budget, animated units against the
    /// animated budget; when allowed, animated units over budget are kept as static geometry.
    /// </summary>
    public static class AnimationPartFactory
    {
        /// <summary>
        /// Orders units, fits them to the budgets and returns parts whose order value runs from 0
        /// to 1 along the sweep. Null units, or units without triangles, are dropped before any
        /// budget check.
        /// </summary>
        public static List<AnimationPart> Build(IEnumerable<AnimationUnit> units, AnimationCaptureLimits limits,
                                                AnimationCaptureResult notesTo, string unitName,
                                                Vec3? sweep = null, bool overflowStatic = false)
        {
            var options = (units ?? Enumerable.Empty<AnimationUnit>())
                .Where(u => u?.Mesh != null && u.Mesh.TriangleCount > 0).ToList();
            int totalUnits = options.Count;

            // Units with an explicit order key are considered first, in that order.
            if (overflowStatic)
            {
                // OrderBy is stable, so units with no key sort as 0 and keep their capture order
                // among themselves. Without overflowStatic the capture order is left as it is.
                options = options.OrderBy(u => u.OrderKey ?? 0).ToList();
            }

            var kept = new List<AnimationUnit>();
            int tris = 0, animatedTris = 0, animatedUnits = 0, staticStaysied = 0;

            foreach (var unit in options)
            {
                int t = unit.Mesh.TriangleCount;
                bool dressing = unit.Supports == AnimationProperties.None;

                // Static dressing is never checked here and can push tris past TriangleBudget.
                // Only an animated unit that would overflow the animated budget takes this branch.
                if (!dressing && animatedTris + t > limits.AnimatedTriangleBudget)
                {
                    // With no static fallback the first overflowing unit ends the walk, so every
                    // later unit is dropped, even smaller ones.
                    if (!overflowStatic) { break; }
                    if (tris + t > limits.TriangleBudget)
                    {
                        // No room even as static geometry, so the unit is skipped.
                        continue;
                    }
                    // Keep it, but as static geometry that does not move.
                    unit.Supports = AnimationProperties.None;
                    // Demoted units count against the overall budget only, never against
                    // animatedTris.
                    tris += t;
                    staticStaysied++;
                    kept.Add(unit);
                    continue;
                }

                // Dressing adds to tris with no budget check.
                if (dressing) { tris += t; } else { animatedTris += t; animatedUnits++; }
                kept.Add(unit);
            }

            if (notesTo != null)
            {
                if (staticStaysied > 0)
                {
                    notesTo.Notes.Add(
                        $"Kept animation on {animatedUnits} {unitName}; {staticStaysied} more are shown " +
                        $"static to stay in budget.");
                }
                // This note counts units dropped by break or skip; demoted units still count as
                // kept.
                if (kept.Count < totalUnits)
                {
                    notesTo.Notes.Add(
                        $"Kept {kept.Count} of {totalUnits} {unitName} within budget; crossing " +
                        $"geometry is never cut.");
                }
            }

            // An explicit pivot takes the place of the bounding-box centre, and that centre also
            // feeds the default order key.
            var centres = kept.Select(u => u.Pivot ?? Centre(u.Mesh)).ToList();
            var along = (sweep ?? Vec3.UnitX).Normalized(Vec3.UnitX);
            // An explicit OrderKey is used raw, so it has to be on the same scale as
            // DefaultOrderKey or it lands at an end of the range.
            var keys = kept.Select((u, i) => u.OrderKey ?? DefaultOrderKey(centres[i], along)).ToList();
            double minKey = keys.Count > 0 ? keys.Min() : 0d;
            double maxKey = keys.Count > 0 ? keys.Max() : 1d;
            // The floor stops division by zero when every key is equal; then every part gets order
            // 0.
            double span = Math.Max(1e-9, maxKey - minKey);

            var parts = new List<AnimationPart>(kept.Count);
            for (int i = 0; i < kept.Count; i++)
            {
                var u = kept[i];
                Vec3 axis = u.Axis ?? LongAxis(u.Mesh, centres[i]);
                Vec3 direction = u.Direction ?? ShortAxis(u.Mesh, centres[i]);
                parts.Add(new AnimationPart(u.Mesh, u.MaterialSlot, u.Kinematics ?? PartKinematics.None,
                    centres[i], axis, direction, (keys[i] - minKey) / span, u.Supports, u.BaseState, u.Key,
                    u.Variants));
            }
            return parts;
        }

        /// <summary>Level first (height rounded to two decimals), then distance along the
        /// sweep direction.</summary>
        public static double DefaultOrderKey(Vec3 centre, Vec3 along)
        {
            // Height dominates: 0.01 of height weighs 10, so a level 3.00 above another always
            // sorts later unless the sweep distance exceeds 3000. Example: Z 3.004, along 12 gives
            // 3012.
            return Math.Round(centre.Z, 2) * 1000d + centre.Dot(along);
        }

        /// <summary>
        /// Axis-aligned bounding-box centre of the flat xyz array; an empty mesh gives the origin.
        /// </summary>
        public static Vec3 Centre(TriangleMesh mesh)
        {
            var pos = mesh.Positions;
            if (pos.Length == 0) { return Vec3.Zero; }

            double lox = double.MaxValue, loy = double.MaxValue, loz = double.MaxValue;
            double hix = double.MinValue, hiy = double.MinValue, hiz = double.MinValue;
            for (int i = 0; i < pos.Length; i += 3)
            {
                lox = Math.Min(lox, pos[i]); hix = Math.Max(hix, pos[i]);
                loy = Math.Min(loy, pos[i + 1]); hiy = Math.Max(hiy, pos[i + 1]);
                loz = Math.Min(loz, pos[i + 2]); hiz = Math.Max(hiz, pos[i + 2]);
            }
            return new Vec3((lox + hix) / 2, (loy + hiy) / 2, (loz + hiz) / 2);
        }

        /// <summary>
        /// The part's long direction, as the dominant eigenvector of its vertex spread about
        /// <paramref name="centre"/>.
        /// </summary>
        public static Vec3 LongAxis(TriangleMesh mesh, Vec3 centre)
        {
            return PrincipalAxis(mesh, centre, largest: true);
        }

        /// <summary>The spread's shortest eigendirection, used as a fallback extension axis
        /// when the caller gave no direction of travel.</summary>
        public static Vec3 ShortAxis(TriangleMesh mesh, Vec3 centre)
        {
            return PrincipalAxis(mesh, centre, largest: false);
        }

        private static Vec3 PrincipalAxis(TriangleMesh mesh, Vec3 c, bool largest)
        {
            var pos = mesh.Positions;
            // Nine values are three vertices.
            if (pos.Length < 9)
            {
                // Fewer than three vertices say nothing about direction.
                return largest ? Vec3.UnitZ : Vec3.UnitY;
            }

            double sxx = 0, sxy = 0, sxz = 0, syy = 0, syz = 0, szz = 0;
            for (int i = 0; i < pos.Length; i += 3)
            {
                double x = pos[i] - c.X, y = pos[i + 1] - c.Y, z = pos[i + 2] - c.Z;
                sxx += x * x; sxy += x * y; sxz += x * z;
                syy += y * y; syz += y * z; szz += z * z;
            }

            // For the smallest direction, iterate on (trace * I - S), whose dominant
            // eigenvector is the spread's smallest one.
            double trace = sxx + syy + szz;
            // Negating the off-diagonals and using trace minus the diagonal gives trace*I - S. Its
            // eigenvalues are trace minus those of S, so the smallest eigenvalue of S becomes the
            // largest here.
            double a = largest ? sxx : trace - sxx;
            double b = largest ? syy : trace - syy;
            double d = largest ? szz : trace - szz;
            double xy = largest ? sxy : -sxy;
            double xz = largest ? sxz : -sxz;
            double yz = largest ? syz : -syz;

            var v = new Vec3(0.577, 0.578, 0.576); // deliberately not an axis to start from
            // A fixed 32 power iterations, with no convergence test. Near-equal eigenvalues may
            // leave v between them.
            for (int iter = 0; iter < 32; iter++)
            {
                var n = new Vec3(a * v.X + xy * v.Y + xz * v.Z,
                                 xy * v.X + b * v.Y + yz * v.Z,
                                 xz * v.X + yz * v.Y + d * v.Z);
                // All points sit on the centre, so the matrix is zero.
                if (n.Length < 1e-15) { break; } // the surface is a point: keep the last guess
                v = n.Normalized(v);
            }
            // The sign of the result is arbitrary; callers get a unit vector but no fixed
            // orientation.
            return v.Normalized(largest ? Vec3.UnitZ : Vec3.UnitY);
        }

        /// <summary>One inseparable object premeshed into a single part, the simple workflow.</summary>
        public static TriangleMesh Mesh(IEnumerable<GeometryObject> geometry, double detail = 0.3)
        {
            // detail is passed straight through to the reader; the null argument is passed as
            // given.
            return RevitGeometryReader.FromGeometry(geometry, null, detail);
        }
    }
}
