using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tortabex
{
    public static partial class KineticGeneratorEngine
    {
        // Faceted pyramid: closed-state share of the full height and the
        // largest height-to-cell ratio
        const double PyramidClosedShare = 0.35;
        const double PyramidMaxAspect = 1.25;
        // Crystal aperture proportions: largest aperture share, ridge dip of
        // the edge midpoints to 45% and a 6% centre lift
        const double ApertureMaxRatio = 0.62;
        const double CrystalRidgeDip = 0.45;
        const double CrystalCentreLift = 0.06;
        // Each stone face reaches this share of the way out from the cell
        // centroid, leaving a thin joint line between neighbouring stones
        const double CrystalJointInset = 0.988;

        // Faceted-pyramid height for one cell
        internal static double PyramidHeight(UV[] verts, UV center, double openT, KineticGeneratorOptions options)
        {
            // Returns 0 for fewer than three points or a degenerate cell, and builders skip a cell
            // of zero height. Example: a 2 x 3 cell with depth 4 is capped at min(4, 2 x 1.25) =
            // 2.5. When closed this gives 2.5 x 0.35 = 0.875, and fully open 2.5. At irregularity
            // 1 the noise then scales the height by 0.7 to 1.3.
            if (verts == null || verts.Length < 3) return 0;
            double w = verts.Max(p => p.U) - verts.Min(p => p.U);
            double h = verts.Max(p => p.V) - verts.Min(p => p.V);
            double unit = Math.Min(w, h);
            if (unit < 1e-6) return 0;
            // openT and Irregularity are clamped to 0..1, so values out of range cannot flip or
            // overshoot the height.
            double o = Math.Max(0, Math.Min(1, openT));
            double irr = Math.Max(0, Math.Min(1, options?.Irregularity ?? 0));
            return Math.Min(DepthFt(options), unit * PyramidMaxAspect)
                * Lerp(PyramidClosedShare, 1.0, o)
                * (1.0 + (CellNoise(center, options?.VariationSeed ?? 1, 3) - 0.5) * 0.60 * irr);
        }

        /// <summary>
        /// Average of the vertices, not the area centroid. It is the same for a regular polygon and
        /// differs for jittered ones. An empty array throws.
        /// </summary>
        static UV Centroid(UV[] pts)
            => new UV(pts.Average(p => p.U), pts.Average(p => p.V));

        // Seeded apex displacement: the apex wanders up to 18% of the cell
        // span per axis at irregularity 1.
        internal static UV PyramidApexUV(UV[] verts, UV center, double irregularity, int seed)
        {
            UV c = Centroid(verts);
            double irr = Math.Max(0, Math.Min(1, irregularity));
            if (irr <= 0) return c;
            double w = verts.Max(p => p.U) - verts.Min(p => p.U);
            double h = verts.Max(p => p.V) - verts.Min(p => p.V);
            // 0.36 x (noise - 0.5) ranges over ±0.18 of the span. Example: a 2-wide cell at
            // irregularity 1 moves the apex by up to ±0.36 in U. Channels 1 and 2 keep U and V
            // independent of the height noise on channel 3.
            return new UV(
                c.U + (CellNoise(center, seed, 1) - 0.5) * 0.36 * w * irr,
                c.V + (CellNoise(center, seed, 2) - 0.5) * 0.36 * h * irr);
        }

        // Cladding pyramid: each cell's own polygon raised along the
        // outward normal to one apex, side facets as triangles
        static void BuildFacetedPyramid(PlanarBasis basis, PanelCell cell, double openT,
            Element host, List<XYZ[]> sf, List<XYZ[]> mf, KineticGeneratorOptions options = null)
        {
            UV[] e = cell.Verts;
            if (e == null || e.Length < 3) return;
            // wind the polygon counter-clockwise so the facets face outward
            if (SignedAreaUV(e) < 0) e = e.Reverse().ToArray();
            double len = PyramidHeight(e, cell.Center, openT, options);
            // A zero-height cell adds nothing instead of a flat, invalid solid.
            if (len < 1e-6) return;
            XYZ norm = GetOutwardFaceNormal(basis, host);
            XYZ[] verts = e.Select(p => PlanarToWorld(basis, p)).ToArray();
            XYZ apex = PlanarToWorld(basis, PyramidApexUV(e, cell.Center, options?.Irregularity ?? 0, options?.VariationSeed ?? 1)) + norm * len;
            int n = verts.Length;
            for (int i = 0; i < n; i++)
                mf.Add(new[] { verts[i], verts[(i + 1) % n], apex });
            // The reversed base closes the solid. The side facets alone would leave it open for
            // the Solid target in BuildMesh.
            mf.Add(verts.Reverse().ToArray());
        }

        /// <summary>
        /// Shoelace formula: positive for counter-clockwise UV order. Example: (0,0), (1,0), (1,1),
        /// (0,1) gives +1.
        /// </summary>
        static double SignedAreaUV(IList<UV> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                UV q = p[i], r = p[(i + 1) % p.Count];
                a += q.U * r.V - r.U * q.V;
            }
            return 0.5 * a;
        }

        // Side facets of one cell's faceted pyramid for the plan preview,
        // each with a 0..1 shade from its normal against a fixed light
        internal static void PyramidPlanFacets(PreviewCellData cell, KineticGeneratorOptions options,
            List<(UV[] tri, double dip)> facets)
        {
            UV[] e = cell?.VertsUV;
            if (e == null || e.Length < 3) return;
            if (SignedAreaUV(e) < 0) e = e.Reverse().ToArray();
            double h = PyramidHeight(e, cell.Center, cell.OpenT, options);
            UV apex = PyramidApexUV(e, cell.Center, options?.Irregularity ?? 0, options?.VariationSeed ?? 1);
            // Lengths of the fixed light direction (-0.45, 0.55, 0.7) and of its normal component
            // 0.7. A facet lying flat in the plane gets c equal to k and so the shade
            // CrystalRidgeDip (0.45). Facets turned toward the light come out lower, facets turned
            // away higher, and the result is clamped to 0..1.
            double s = Math.Sqrt(0.45 * 0.45 + 0.55 * 0.55 + 0.7 * 0.7);
            for (int i = 0; i < e.Length; i++)
            {
                UV p = e[i], q = e[(i + 1) % e.Length];
                double dx = q.U - p.U, dv = q.V - p.V, dc1 = apex.U - p.U, dc2 = apex.V - p.V;
                // Cross product of the base edge (dx, dv, 0) with the edge-to-apex vector (dc1,
                // dc2, h). With the counter-clockwise winding from above and the apex inside the
                // cell, nn is positive, so the normal points out of the face.
                double nx = dv * h, nv = -dx * h, nn = dx * dc2 - dv * dc1;
                double len = Math.Sqrt(nx * nx + nv * nv + nn * nn);
                // A zero-length base edge or a zero height with the apex on the edge gives no
                // normal, so that facet is left out.
                if (len < 1e-12) continue;
                double c = (nx * -0.45 + nv * 0.55 + nn * 0.7) / (len * s);
                double k = 0.7 / s;
                facets.Add((new[] { p, q, apex }, Math.Max(0, Math.Min(1, CrystalRidgeDip - (c - k) * 1.6))));
            }
        }

        internal static double CellNoise(UV center, int seed, int channel)
        {
            // Hashes the centre rounded to 1e-4 units together with seed and channel. Cells
            // sharing a centre get the same value for a channel, and separate channels give
            // independent values for one cell. The centre is rounded, so drift below about 5e-5
            // does not change the result.
            long h = (long)Math.Round(center.U * 10000) * 73856093L
                ^ (long)Math.Round(center.V * 10000) * 19349663L
                ^ (long)seed * 83492791L
                ^ (long)channel * 2654435761L;
            ulong u = (ulong)h;
            // These steps are the 64-bit finalizer from MurmurHash3, which spreads every input bit
            // over the whole word.
            u ^= u >> 33; u *= 0xff51afd7ed558ccdUL;
            u ^= u >> 33; u *= 0xc4ceb9fe1a85ec53UL;
            u ^= u >> 33;
            // Keeps the top 53 bits, the double mantissa width, so the result lies in [0, 1) and
            // never reaches 1.
            return (u >> 11) * (1.0 / (1UL << 53));
        }

        // Crystal aperture: seeded centre of a hexagonal stone, wandering up
        // to 10% of the cell height per axis at irregularity 1
        internal static UV CrystalCentreUV(PanelCell cell, double irregularity, int seed)
        {
            double irr = Math.Max(0, Math.Min(1, irregularity));
            // The wander scales with the cell height span on both axes. Channels 31 and 32 keep it
            // independent of the other noise channels.
            double span = cell.Verts.Max(p => p.V) - cell.Verts.Min(p => p.V);
            UV c = Centroid(cell.Verts);
            if (irr <= 0) return c;
            return new UV(
                c.U + (CellNoise(cell.Center, seed, 31) - 0.5) * 0.20 * span * irr,
                c.V + (CellNoise(cell.Center, seed, 32) - 0.5) * 0.20 * span * irr);
        }

        // Per-vertex aperture shares; all zero while the cell is nearly closed
        internal static double[] CrystalOpeningShares(PanelCell cell, double openT, double irregularity, int seed)
        {
            double o = Math.Max(0, Math.Min(1, openT));
            double[] srow = new double[cell.Verts.Length];
            // Below 3% open the aperture stays shut. All shares are then zero, or all are at least
            // 0.04 from the clamp. A single check of share 0 therefore tells open from closed for
            // the whole cell.
            if (o < 0.03) return srow;
            double irr = Math.Max(0, Math.Min(1, irregularity));
            for (int i = 0; i < srow.Length; i++)
                srow[i] = Math.Max(0.04, Math.Min(0.85, ApertureMaxRatio * o
                    * (1.0 + (CellNoise(cell.Center, seed, 10 + i) - 0.5) * 0.5 * irr)));
            return srow;
        }

        static void BuildCrystalAperture(PlanarBasis basis, PanelCell cell, double openT,
            Element host, List<XYZ[]> sf, List<XYZ[]> mf, KineticGeneratorOptions options = null)
        {
            // Only six-point cells can form a stone. Anything else is built as a faceted pyramid.
            if (cell.Verts == null || cell.Verts.Length != 6)
            {
                BuildFacetedPyramid(basis, cell, openT, host, sf, mf, options);
                return;
            }
            double irr = options?.Irregularity ?? 0;
            int seed = options?.VariationSeed ?? 1;
            double irrc = Math.Max(0, Math.Min(1, irr));
            XYZ norm = GetOutwardFaceNormal(basis, host);
            double depth = DepthFt(options);
            UV cc = Centroid(cell.Verts);
            // each point moved CrystalJointInset of the way out from the cell
            // centroid, so a thin joint line stays toward each neighbour
            UV Inset(UV p) => new UV(cc.U + (p.U - cc.U) * CrystalJointInset,
                                     cc.V + (p.V - cc.V) * CrystalJointInset);
            // the 6 base vertices (inset) raised to each one's own joint depth
            XYZ[] b = new XYZ[6];
            double[] lift = new double[6];
            for (int k = 0; k < 6; k++)
            {
                // With no Lift data every vertex sits at exactly depth. At irregularity 1 a lift
                // value of 0 to 1 gives 0.55 to 1.45 times depth.
                double l = cell.Lift != null ? cell.Lift[k] : 0.5;
                lift[k] = depth * (1.0 + (l - 0.5) * 0.9 * irrc);
                b[k] = PlanarToWorld(basis, Inset(cell.Verts[k])) + norm * lift[k];
            }
            // the 12 stone corners: each base vertex, then the inset edge
            // midpoint raised by the ridge-dipped mean of the edge's depths;
            // eg holds the same points on the face plane
            var bz = new XYZ[12]; var eg = new XYZ[12];
            for (int k = 0; k < 6; k++)
            {
                int n = (k + 1) % 6;
                UV eUV = Inset(new UV((cell.Verts[k].U + cell.Verts[n].U) * 0.5,
                                      (cell.Verts[k].V + cell.Verts[n].V) * 0.5));
                bz[2 * k]     = b[k];
                // Even slots hold the raised vertices and odd slots the edge midpoints, dipped to
                // 45% of the mean vertex depth. This gives the ridged stone outline.
                bz[2 * k + 1] = PlanarToWorld(basis, eUV) + norm * ((lift[k] + lift[n]) * 0.5 * CrystalRidgeDip);
                eg[2 * k]     = PlanarToWorld(basis, Inset(cell.Verts[k]));
                eg[2 * k + 1] = PlanarToWorld(basis, eUV);
            }
            UV ccUV = CrystalCentreUV(cell, irr, seed);
            XYZ apex = PlanarToWorld(basis, ccUV); // face-plane centre before the lift
            XYZ m = apex + norm * (depth * CrystalCentreLift);
            double[] srow = CrystalOpeningShares(cell, openT, irr, seed);
            // Valid as a test for all six vertices because CrystalOpeningShares sets either all
            // shares or none.
            bool opened = srow[0] > 0;
            for (int k = 0; k < 12; k++)
            {
                int n = (k + 1) % 12;
                // side walls from each raised stone corner down to the face plane
                mf.Add(new[] { bz[k], eg[k], eg[n] });
                mf.Add(new[] { bz[k], eg[n], bz[n] });
            }
            if (!opened)
            {
                // aperture closed: the stone top fans to the lifted centre,
                // the face plane to the centre on the plane
                for (int k = 0; k < 12; k++)
                {
                    int n = (k + 1) % 12;
                    mf.Add(new[] { m, bz[k], bz[n] });
                    // The face-plane fan is wound opposite to the top fan so that the bottom faces
                    // away from the stone.
                    mf.Add(new[] { eg[k], apex, eg[n] });
                }
                return;
            }
            // aperture points between the lifted centre and each vertex, and
            // their projections onto the face plane
            XYZ[] q = new XYZ[6], g = new XYZ[6];
            for (int v = 0; v < 6; v++)
            {
                // Example: with a share of 0.62, the aperture point lies 62% of the way from the
                // lifted centre to the raised vertex.
                q[v] = m + (b[v] - m) * srow[v];
                // Drops q straight along the normal onto the plane through apex. The aperture
                // walls therefore stay perpendicular to the face.
                g[v] = q[v] - norm * (q[v] - apex).DotProduct(norm);
            }
            for (int v = 0; v < 6; v++)
            {
                int n = (v + 1) % 6;
                // The modulo closes the ring, so the last vertex wraps back to corner 0.
                XYZ a0 = bz[2 * v], a1 = bz[2 * v + 1], a2 = bz[(2 * v + 2) % 12];
                mf.Add(new[] { q[v], a0, a1 });          // the stone top around the aperture
                mf.Add(new[] { q[v], a1, q[n] });
                mf.Add(new[] { q[n], a1, a2 });
                mf.Add(new[] { q[v], q[n], g[v] });      // the aperture walls
                mf.Add(new[] { q[n], g[n], g[v] });
                XYZ s0 = eg[2 * v], s1 = eg[2 * v + 1], s2 = eg[(2 * v + 2) % 12];
                mf.Add(new[] { s0, g[v], s1 });          // the face plane around the aperture
                mf.Add(new[] { s1, g[v], g[n] });
                mf.Add(new[] { s1, g[n], s2 });
            }
        }

        // Plan sketch of one kinetic cladding cell: the body outline, fold
        // lines and open apertures for the given panel type
        internal static void PlanSketch(string type, PreviewCellData cell, KineticGeneratorOptions options,
            out UV[] body, List<(UV, UV)> folds, List<UV[]> holes)
        {
            body = cell.VertsUV; // the cell polygon by default
            // On a missing or degenerate polygon, body stays as given and no folds or holes are
            // added.
            if (cell.VertsUV == null || cell.VertsUV.Length < 3) return;
            double irr = options?.Irregularity ?? 0;
            int seed = options?.VariationSeed ?? 1;
            PanelCell panelCell = new PanelCell { Verts = cell.VertsUV, Center = cell.Center, Lift = cell.Lift };

            if (type == FamilyPanelTypeLabels.FacetedPyramid)
            {
                // one fold from each vertex to the apex
                UV apex = PyramidApexUV(cell.VertsUV, cell.Center, irr, seed);
                foreach (UV v in cell.VertsUV)
                    folds.Add((v, apex));
            }
            else if (type == FamilyPanelTypeLabels.CrystalAperture)
            {
                // Hexagons only, as in BuildCrystalAperture. Other cells keep just the body
                // outline.
                if (cell.VertsUV.Length != 6) return;
                // aperture points between the stone centre and each vertex
                UV ccUV = CrystalCentreUV(panelCell, irr, seed);
                double[] s = CrystalOpeningShares(panelCell, cell.OpenT, irr, seed);
                UV[] m = new UV[6];
                for (int v = 0; v < 6; v++)
                {
                    UV p = cell.VertsUV[v];
                    // While the cell is closed every aperture point collapses onto the centre, so
                    // the folds meet at one point.
                    m[v] = s[v] > 0 ? new UV(ccUV.U + (p.U - ccUV.U) * s[v], ccUV.V + (p.V - ccUV.V) * s[v]) : ccUV;
                }
                for (int v = 0; v < 6; v++)
                {
                    int n = (v + 1) % 6;
                    UV eUV = new UV((cell.VertsUV[v].U + cell.VertsUV[n].U) * 0.5,
                                    (cell.VertsUV[v].V + cell.VertsUV[n].V) * 0.5);
                    folds.Add((cell.VertsUV[v], m[v])); // folds from vertex and edge midpoints to the aperture
                    folds.Add((eUV, m[v]));
                    folds.Add((eUV, m[n]));
                }
                // Holes are added only when the shares are nonzero. A closed cell draws no
                // aperture.
                if (s[0] > 0) holes.Add(m); // the aperture opens with the animation
            }
            else if (type == FamilyPanelTypeLabels.BrickPixels)
            {
                // brick pixels: a body of BrickBodyShare of the cell width,
                // centred and spanning the full cell height
                double share = BrickBodyShare(options);
                double u0 = cell.VertsUV.Min(p => p.U), u1 = cell.VertsUV.Max(p => p.U);
                double v0 = cell.VertsUV.Min(p => p.V), v1 = cell.VertsUV.Max(p => p.V);
                // Example: a cell spanning U 0..4 with share 0.5 gives a body at U 1..3 over the
                // full height.
                double mu = (u0 + u1) * 0.5, hu = (u1 - u0) * 0.5 * share;
                body = new[] { new UV(mu - hu, v0), new UV(mu + hu, v0), new UV(mu + hu, v1), new UV(mu - hu, v1) };
            }
        }

        // Builds one cell's geometry with its panel type's builder
        static void BuildPanel(string type, PlanarBasis basis, PanelCell cell, double open,
            Element host, List<XYZ[]> frame, List<XYZ[]> panel, KineticGeneratorOptions options = null)
        {
            switch (type)
            {
                case var t when t == FamilyPanelTypeLabels.AlBahar:
                    BuildAlBahar(basis, cell, open, host, frame, panel);
                    break;
                case var t when t == FamilyPanelTypeLabels.RotatingRect:
                    BuildRotatingRect(basis, cell, open, host, frame, panel);
                    break;
                case var t when t == FamilyPanelTypeLabels.DiscFlip:
                    BuildDiscFlip(basis, cell, open, host, frame, panel);
                    break;
                case var t when t == FamilyPanelTypeLabels.HexPanel:
                    BuildHexPanel(basis, cell, open, host, frame, panel);
                    break;
                case var t when t == FamilyPanelTypeLabels.SwingFins:
                    BuildSwingFins(basis, cell, open, host, frame, panel);
                    break;
                case var t when t == FamilyPanelTypeLabels.BrickPixels:
                    BuildBrickPixels(basis, cell, open, host, frame, panel, options);
                    break;
                case var t when t == FamilyPanelTypeLabels.FacetedPyramid:
                    BuildFacetedPyramid(basis, cell, open, host, frame, panel, options);
                    break;
                case var t when t == FamilyPanelTypeLabels.CrystalAperture:
                    BuildCrystalAperture(basis, cell, open, host, frame, panel, options);
                    break;
                default:
                    // Unknown panel types throw instead of producing an empty cell.
                    throw new InvalidOperationException(Messages.Get("panelType.failCatalogued"));
            }
        }

        // A failed build that holds faces of more than four points is
        // retried with those faces split into triangles
        static IList<GeometryObject> BuildMesh(List<XYZ[]> sTris, List<XYZ[]> mTris, ElementId smid, ElementId mmid)
        {
            try
            {
                // The first attempt keeps faces of more than four points whole.
                return BuildMesh(sTris, mTris, smid, mmid, false);
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)
                && (sTris.Concat(mTris).Any(t => t.Length > 4)))
            {
                return BuildMesh(sTris, mTris, smid, mmid, true);
            }
        }

        // Builds a solid from the faces; splitPolygons fans every face of
        // more than four points into triangles
        static IList<GeometryObject> BuildMesh(List<XYZ[]> sTris, List<XYZ[]> mTris,
            ElementId smid, ElementId mmid, bool splitPolygons)
        {
            // No faces returns null rather than throwing, so callers must treat null as nothing
            // built.
            if (sTris.Count == 0 && mTris.Count == 0)
                return null;

            TessellatedShapeBuilder bld = new TessellatedShapeBuilder();
            try
            {
                bld.OpenConnectedFaceSet(false);
                void add(List<XYZ[]> faces, ElementId mid)
                {
                    foreach (XYZ[] face in faces)
                    {
                        if (splitPolygons && face.Length > 4)
                        {
                            // Fans from face[0]. A six-point face becomes four triangles (0,1,2),
                            // (0,2,3), (0,3,4), (0,4,5).
                            for (int i = 1; i + 1 < face.Length; i++)
                                bld.AddFace(new TessellatedFace(new List<XYZ> { face[0], face[i], face[i + 1] }, mid));
                        }
                        else
                        {
                            bld.AddFace(new TessellatedFace(new List<XYZ>(face), mid));
                        }
                    }
                }
                add(sTris, smid);
                add(mTris, mmid);
                bld.CloseConnectedFaceSet();
                bld.Target = TessellatedShapeBuilderTarget.Solid;
                // With Abort, a mesh that cannot form a solid fails outright instead of falling
                // back to a mesh or a polymesh.
                bld.Fallback = TessellatedShapeBuilderFallback.Abort;
                bld.Build();
                var res = bld.GetBuildResult();
                if (res.HasInvalidData)
                    throw new InvalidOperationException(Messages.Get("build.tessellationRejected"));
                // an aborted build, an empty mesh or a faceless solid leaves no
                // usable geometry - an empty build must never pass as success
                IList<GeometryObject> geo = res.GetGeometricalObjects();
                if (geo == null || geo.Count == 0
                    || geo.Any(g => g is Mesh m
                        ? m.NumTriangles == 0
                        : !(g is Solid d) || d.Faces.Size == 0))
                    throw new InvalidOperationException(Messages.Get("build.tessellationEmpty"));
                return geo;
            }
            finally
            {
                // The builder is disposed on every path, including the throws above.
                bld.Dispose();
            }
        }

        // Each panel type's own cell grid; faceted pyramid and crystal
        // aperture cells get seeded corner jitter
        static IEnumerable<PanelCell> BuildGridForType(string panelType,
            double u0, double u1, double v0, double v1, double sideU, double sideV,
            KineticGeneratorOptions options = null)
        {
            bool jitter = options != null && options.Irregularity > 0
                && (panelType == FamilyPanelTypeLabels.FacetedPyramid || panelType == FamilyPanelTypeLabels.CrystalAperture);
            // Amount is capped at 1. A zero or negative irregularity gives no jitter.
            var jit = jitter
                ? new CornerJitter { Amount = Math.Min(1, options.Irregularity), Seed = options.VariationSeed }
                : null;
            if (panelType == FamilyPanelTypeLabels.AlBahar)
                return GenerateTriGrid(u0, u1, v0, v1, sideU, sideV);
            if (panelType == FamilyPanelTypeLabels.FacetedPyramid)
                return GenerateRectGrid(u0, u1, v0, v1, sideU, sideV, false, jit);
            if (panelType == FamilyPanelTypeLabels.CrystalAperture)
                return GenerateHexGrid(u0, u1, v0, v1, sideU, sideV,
                    jit ?? new CornerJitter { Amount = 0, Seed = options?.VariationSeed ?? 1 });
            if (panelType == FamilyPanelTypeLabels.RotatingRect || panelType == FamilyPanelTypeLabels.DiscFlip)
                return GenerateRectGrid(u0, u1, v0, v1, sideU, sideV, false);
            if (panelType == FamilyPanelTypeLabels.HexPanel)
                return GenerateHexGrid(u0, u1, v0, v1, sideU, sideV);
            if (panelType == FamilyPanelTypeLabels.SwingFins)
                return GenerateRectGrid(u0, u1, v0, v1, sideU, sideV * 1.4, false);
            if (panelType == FamilyPanelTypeLabels.BrickPixels)
                return GenerateRectGrid(u0, u1, v0, v1, sideU * 4, sideV, true);
            // Types not listed here fall back to the triangle grid.
            return GenerateTriGrid(u0, u1, v0, v1, sideU, sideV);
        }

        // Boundary capture without a document
        public static FacePreviewBoundary CaptureFacePreviewBoundary(Face face)
            => CaptureFacePreviewBoundary(face, null, true);
    }
}
