using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex {
    public static partial class KineticGeneratorEngine {
        // Per-corner vertex jitter keyed by grid index, so neighbouring cells share each corner and
        // the substrate stays connected. Offsets scale with the cell span.
        private sealed class CornerJitter
        {
            public double Amount;
            public int Seed;
            public UV Offset(long i, long j, double spanU, double spanV)
            {
                // A zero or negative Amount pins every corner to its grid position and skips the
                // noise entirely.
                if (Amount <= 0) return new UV(0, 0);
                var c = new UV(i, j);
                // Each axis draws its own noise stream (21 and 22), so the U and V offsets vary
                // independently. The offset spans ±span·Amount, since (noise − 0.5)·2 maps a [0,1]
                // sample to [−1,1]. For example, Amount 0.1 on a 2.0 span moves a corner at most
                // 0.2 either way.
                return new UV((CellNoise(c, Seed, 21) - 0.5) * 2 * spanU * Amount,
                              (CellNoise(c, Seed, 22) - 0.5) * 2 * spanV * Amount);
            }
            /// <summary>
            /// Stream 23 keeps lift uncorrelated with the planar offsets at the same corner, while
            /// staying identical for every cell that shares it.
            /// </summary>
            public double Lift(long i, long j) => CellNoise(new UV(i, j), Seed, 23);
        }

        public class PreviewCellData
        {
            public UV[] VertsUV;
            public UV Center;
            public double[] Lift;
            // Regular-family cells normally triangle-fan from the true center. Exact non-convex cells
            // may instead preserve their true boundary by preview-triangulating along cut lines.
            public List<UV[]> Fragments;
            public double OpenT;
        }

        public class PreviewLayout {
            public List<UV> OuterUV;
            public List<List<UV>> HolesUV;
            public List<PreviewCellData> Cells;
            public List<List<UV>> FreedUV;
            // The visible and solid lattice in normalized face coordinates.
            public List<List<UV>> CageLinesUV;
            public double FaceU0, FaceV0, FaceU1, FaceV1;
            public double LayoutAngle;
            // Per-face closed rings (outer + one per hole), in the same coordinates as OuterUV/HolesUV,
            // so each closed wall draws one continuous ring instead of thousands of open segments.
            public List<List<UV>> Rings;
            public bool Capped;
            public double U0, U1, V0, V1;
            public double DuLen, DvLen;
            public double ScreenRotationRadians;
            // A point rotated by LayoutAngle and normalized to the face's cage bounds.
            public (double U, double V) ToCageUnit(UV p)
            {
                // This is the same rotation as FaceLayout.ToFace, so cage-unit coordinates line up
                // with the face-space cage bounds.
                double cos = Math.Cos(LayoutAngle), sin = Math.Sin(LayoutAngle);
                double du = p.U * cos - p.V * sin, dv = p.U * sin + p.V * cos;
                // The 1e-9 floor keeps a degenerate zero-width or zero-height bound from dividing
                // by zero. Points then map to very large values instead of NaN or infinity.
                return ((du - FaceU0) / Math.Max(1e-9, FaceU1 - FaceU0),
                        (dv - FaceV0) / Math.Max(1e-9, FaceV1 - FaceV0));
            }
        }

        // The preview boundary of one host face, with its cached cell layout.
        public class FacePreviewBoundary
        {
            public List<UV> OuterUV;
            public List<List<UV>> HolesUV;
            public double ScreenRotationRadians;
            internal List<List<PatternLab.V2>> Triangles, Rings;
            internal double FaceAngle, Tolerance;
            internal int OmittedTrimFragments;
            internal SunSite Site;
            internal Guid HostVersion;
            internal string SourceHost, SourceFace;
            internal Animation.Vec3 Normal;
            internal List<double> FloorVs;
            /// <summary>
            /// A layout is reused only while every field of this tuple matches. Any new input that
            /// changes the cell layout has to be added here, or stale CachedCells will be served.
            /// </summary>
            internal (double, double, string, string, double, double, string) CacheKey;
            internal List<PanelCell> CachedCells;
            internal FaceLayout CachedLayout;
            internal bool CachedCap;
        }

        // The cell layout of a planar face as a reusable value: cell lookups and neighbour walks
        // for preview selection without constructing a model.
        internal sealed class FaceLayout
        {
            internal KineticFacadeRegion Region;
            internal List<List<UV>> Rings;
            internal List<List<PatternLab.V2>> Openings;
            internal List<double> FloorVs;
            internal double Angle, U0, U1, V0, V1, FU0, FV0, FU1, FV1;
            // Layout point -> face coordinates: rotate by Angle.
            internal PatternLab.V2 ToFace(UV p)
            {
                double c = Math.Cos(Angle), s = Math.Sin(Angle);
                return new PatternLab.V2(p.U * c - p.V * s, p.U * s + p.V * c);
            }

            internal UV FromFace(PatternLab.V2 p)
            {
                double c = Math.Cos(Angle), s = Math.Sin(Angle);
                // This is the inverse of ToFace, a rotation by −Angle, so FromFace(ToFace(p))
                // returns p up to rounding.
                return new UV(p.X * c + p.Y * s, -p.X * s + p.Y * c);
            }

            // A layout point moved through the cage's warp over the face bounds; unchanged without a cage.
            internal UV Warp(PatternLab.PatternCage cage, UV p)
            {
                // The cage warps in face coordinates over the FU0..FU1 and FV0..FV1 bounds, so the
                // point is rotated out of layout space, warped, then rotated back.
                return cage == null ? p : FromFace(cage.WarpPoint(ToFace(p), FU0, FV0, FU1, FV1));
            }
        }

        // Geometry and mechanism state of one built module.
        private sealed class ModuleGeometry
        {
            public IList<GeometryObject> Geometry;
            public Solid FamilyPlate;
            public int Slot;
            public double Width, Height, OpenFraction;
            public bool Clipped;
            // The module's own mechanism state, carried with this module.
            public XYZ Pivot, Axis;
            public bool Rigid;
        }

        // Named per-cell field: identity rides beside the delegate so caches can key on intent.
        private sealed class FieldHolder
        {
            public string Key;
            public Func<double, double, double> Field;
        }

        // Mesh colour from the Revit material's colour; null when unset or invalid.
        private static (byte R, byte G, byte B)? MaterialColor(ElementId id, Document doc)
        {
            try
            {
                // Both a null id and InvalidElementId mean no material, so they fall back to the
                // default colour, not an error.
                if (id == null || id == ElementId.InvalidElementId) return null;
                // An element that is not a Material, or is missing, yields null rather than
                // throwing.
                var c = doc.GetElement(id) is Material m ? m.Color : null;
                return c == null || !c.IsValid ? null : (c.Red, c.Green, c.Blue);
            }
            catch { return null; }
        }
    }
}
