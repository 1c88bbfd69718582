/*
 * Turns one panel cell of a host face into triangles for a kinetic facade. Every builder maps the
 * cell's planar vertices and centre to world points through the basis and takes the host face's
 * outward normal. Part sizes are scaled from the cell's own extents, so the geometry grows with
 * the cell. A clamped opening value in 0..1 drives a hinge angle, a rise or an outward slide.
 * Static parts (frames, ribs, rings) are appended to sf and moving parts (petals, plates, fins,
 * tiles) to mf; callers own both lists and nothing else is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    public static partial class KineticGeneratorEngine
    {
        /// <summary>
        /// Builds a rectangular bar from start to end as 12 triangles, two per face. The local
        /// frame has z along the segment, y along the given normal and x = y × z across it. The bar
        /// straddles the segment in x by half the width on each side and lies wholly on the normal
        /// side in y, from 0 to depth. A segment shorter than 1e-6 yields an empty list so no zero
        /// vector is normalized. n must not be parallel to the segment, or the x axis has no
        /// length.
        /// </summary>
        private static List<XYZ[]> CreateFramePrism(XYZ start, XYZ end, XYZ n, double width, double depth)
        {
            XYZ vec = end - start;
            double length = vec.GetLength();
            if (length < 1e-6) return new List<XYZ[]>();
            XYZ zAxis = NormalizeXYZ(vec);
            XYZ yAxis = NormalizeXYZ(n); // normal of face
            XYZ xAxis = NormalizeXYZ(yAxis.CrossProduct(zAxis));

            double wHalf = width * 0.5;
            // p1..p4 are the rectangular cross-section at start; p5..p8 are the same four corners
            // pushed along z by the segment length.
            XYZ p1 = start - xAxis * wHalf;
            XYZ p2 = start + xAxis * wHalf;
            XYZ p3 = p2 + yAxis * depth;
            XYZ p4 = p1 + yAxis * depth;

            XYZ p5 = p1 + zAxis * length;
            XYZ p6 = p2 + zAxis * length;
            XYZ p7 = p3 + zAxis * length;
            XYZ p8 = p4 + zAxis * length;

            var tris = new List<XYZ[]>();
            // Bottom
            tris.Add(new[] { p1, p2, p3 }); tris.Add(new[] { p1, p3, p4 });
            // Top
            tris.Add(new[] { p5, p8, p7 }); tris.Add(new[] { p5, p7, p6 });
            // Front
            tris.Add(new[] { p1, p5, p6 }); tris.Add(new[] { p1, p6, p2 });
            // Right
            tris.Add(new[] { p2, p6, p7 }); tris.Add(new[] { p2, p7, p3 });
            // Back
            tris.Add(new[] { p3, p7, p8 }); tris.Add(new[] { p3, p8, p4 });
            // Left
            tris.Add(new[] { p4, p8, p5 }); tris.Add(new[] { p4, p5, p1 });

            return tris;
        }

        /// <summary>
        /// Builds a thin three-sided spike with its triangular base at anchor and its apex at
        /// ringPt. It yields three side triangles and no base cap. The base lies across the axis:
        /// one corner at +y half width, and two at −y half width, offset ±0.55 of the half width
        /// along x. For width 1 the (x,y) corners are (0, 0.5) and (±0.275, −0.5). A near-zero axis
        /// returns an empty list.
        /// </summary>
        private static List<XYZ[]> CreateRibPyramid(XYZ anchor, XYZ ringPt, XYZ normal, double width)
        {
            XYZ axis = ringPt - anchor;
            if (axis.GetLength() < 1e-6) return new List<XYZ[]>();
            
            XYZ zAxis = NormalizeXYZ(axis);
            XYZ yAxis = NormalizeXYZ(normal.CrossProduct(zAxis));
            XYZ xAxis = NormalizeXYZ(zAxis.CrossProduct(yAxis));

            double wHalf = width * 0.5;
            XYZ p1 = anchor + yAxis * wHalf;
            XYZ p2 = anchor - yAxis * wHalf + xAxis * (wHalf * 0.55);
            XYZ p3 = anchor - yAxis * wHalf - xAxis * (wHalf * 0.55);

            var tris = new List<XYZ[]>
            {
                new[] { p1, p2, ringPt },
                new[] { p2, p3, ringPt },
                new[] { p3, p1, ringPt }
            };
            return tris;
        }

        // ----------------------------------------------------
        // TYPE 1: Al Bahar - Triangles opening outward in pyramids
        // ----------------------------------------------------
        private static void BuildAlBahar(PlanarBasis basis, PanelCell cell, double openT, 
            Autodesk.Revit.DB.Element host, List<XYZ[]> sf, List<XYZ[]> mf)
        {
            // Only the first three cell vertices are read, so the cell is treated as a triangle.
            var v = cell.Verts;
            XYZ c0 = PlanarToWorld(basis, v[0]);
            XYZ c1 = PlanarToWorld(basis, v[1]);
            XYZ c2 = PlanarToWorld(basis, v[2]);
            XYZ ctr = PlanarToWorld(basis, cell.Center);
            XYZ outwardN = GetOutwardFaceNormal(basis, host);

            // Mean edge length sets every size here; a 3-4-5 triangle gives 4, so the edge frame
            // is 0.2 wide and 0.32 deep.
            double sideLen = (c0.DistanceTo(c1) + c1.DistanceTo(c2) + c2.DistanceTo(c0)) / 3.0;
            double o = Math.Max(0, Math.Min(1, openT));

            double faWidth = sideLen * 0.05; 
            double faDepth = sideLen * 0.08;
            // Static structural outer frame triangle
            sf.AddRange(CreateFramePrism(c0, c1, outwardN, faWidth, faDepth));
            sf.AddRange(CreateFramePrism(c1, c2, outwardN, faWidth, faDepth));
            sf.AddRange(CreateFramePrism(c2, c0, outwardN, faWidth, faDepth));

            // t reaches 1 once openT is 0.95, so the last 5% of the opening range leaves the shape
            // unchanged.
            double t = Math.Max(0, Math.Min(1, o / 0.95));

            XYZ m01 = LerpXYZ(c0, c1, 0.5);
            XYZ m12 = LerpXYZ(c1, c2, 0.5);
            XYZ m20 = LerpXYZ(c2, c0, 0.5);

            // Rise follows a quarter sine, easing in from 0 at t = 0 to sideLen ×
            // PyramidClosedShare at t = 1. The spread radius grows linearly from 4% to 32% of
            // sideLen.
            double qZrise = sideLen * PyramidClosedShare * Math.Sin(t * Math.PI * 0.5); 
            double qRad = sideLen * (0.04 + 0.28 * t);

            // The lifted points sit above the centre by the rise, pushed toward each edge midpoint
            // by the radius, so they splay outward as the cell opens.
            XYZ uCtrZ = ctr + outwardN * qZrise;
            XYZ u0 = uCtrZ + NormalizeXYZ(m01 - ctr) * qRad;
            XYZ u1 = uCtrZ + NormalizeXYZ(m12 - ctr) * qRad;
            XYZ u2 = uCtrZ + NormalizeXYZ(m20 - ctr) * qRad;
            // Small outward offset, up to 3% of sideLen, that raises one corner of each petal's
            // last two triangles into a ridge.
            XYZ rapex = outwardN * (sideLen * 0.03 * t);

            // Appends one petal's triangles to mf, linking corner p0 and its two adjacent edge
            // midpoints p1 and p2 to the lifted points pp0 and pp1.
            void addPetal(XYZ p0, XYZ p1, XYZ p2, XYZ pp0, XYZ pp1)
            {
                mf.Add(new[] { p0, p1, pp1 });
                mf.Add(new[] { p0, pp1, pp0 });
                mf.Add(new[] { p1, p2, pp0 });
                mf.Add(new[] { p1, pp0, pp1 });
                mf.Add(new[] { p2, p0, pp0 });
                mf.Add(new[] { p2, pp0, pp0 });
                mf.Add(new[] { pp0 + rapex, pp0, pp1 });
                mf.Add(new[] { pp1 + rapex, pp1, pp0 });
            }

            // Each call pairs a corner with the two midpoints of its edges. The lifted points are
            // passed in the same order as those midpoints, so m01 always meets u0, m12 meets u1
            // and m20 meets u2.
            addPetal(c0, m01, m20, u0, u2);
            addPetal(c1, m12, m01, u1, u0);
            addPetal(c2, m20, m12, u2, u1);

            // Ribs are rebuilt on every call, so the midpoint-to-lifted-point ribs follow the
            // petals even though they go to the static list. Further ribs run from the centre to
            // each corner.
            double ribW = sideLen * 0.018;
            sf.AddRange(CreateRibPyramid(m01, u0, outwardN, ribW));
            sf.AddRange(CreateRibPyramid(m12, u1, outwardN, ribW));
            sf.AddRange(CreateRibPyramid(m20, u2, outwardN, ribW));
            
            double rW = sideLen * 0.022;
            sf.AddRange(CreateRibPyramid(ctr, c0, outwardN, rW));
            sf.AddRange(CreateRibPyramid(ctr, c1, outwardN, rW));
            sf.AddRange(CreateRibPyramid(ctr, c2, outwardN, rW));
        }

        // ----------------------------------------------------
        // TYPE 2: Hinged rectangular plate over opening
        // ----------------------------------------------------
        private static void BuildRotatingRect(PlanarBasis basis, PanelCell cell, double openT, 
            Autodesk.Revit.DB.Element host, List<XYZ[]> sf, List<XYZ[]> mf)
        {
            // The plate size comes from the cell's extents along the stable u and v directions,
            // found by projecting every world vertex on them.
            var verts = cell.Verts;
            XYZ ctr = PlanarToWorld(basis, cell.Center);
            XYZ outN = GetOutwardFaceNormal(basis, host);

            GetStableFaceBasis(basis, out XYZ u, out XYZ v);
            
            var uvZ = verts.Select(p => PlanarToWorld(basis, p)).ToList();
            double maxU = uvZ.Max(p => p.DotProduct(u));
            double minU = uvZ.Min(p => p.DotProduct(u));
            double maxV = uvZ.Max(p => p.DotProduct(v));
            double minV = uvZ.Min(p => p.DotProduct(v));
            // The hinge angle scales linearly with the clamped opening, up to this style's maximum
            // angle.
            double oAng = Math.Clamp(openT, 0, 1) * MaxAngle(KineticGeneratorType.RotatingRectangles);

            // The plate covers 88% of each extent and is 7% of the u extent thick.
            double width = (maxU - minU) * 0.88;
            double height = (maxV - minV) * 0.88;
            
            double hx = width * 0.5;
            double hy = height * 0.5;
            double thick = (maxU - minU) * 0.07;
            
            // The plate turns about the v axis through the centre. At angle 0, N equals u and the
            // plate lies in the face; at π/2, N equals the outward normal and the plate stands
            // edge-on. pn = N × v is the plate's own normal.
            XYZ N = u * Math.Cos(oAng) + outN * Math.Sin(oAng);
            XYZ pn = NormalizeXYZ(N.CrossProduct(v));
            
            XYZ[] pts = {
                ctr - N * hx - v * hy,
                ctr + N * hx - v * hy,
                ctr + N * hx + v * hy,
                ctr - N * hx + v * hy
            };
            // Offsetting the four corners by half the thickness each way along pn gives the front
            // and back quads that BoxFaces joins into a solid.
            XYZ[] ptF = pts.Select(p => p + pn * (thick * 0.5)).ToArray();
            XYZ[] ptB = pts.Select(p => p - pn * (thick * 0.5)).ToArray();

            mf.AddRange(BoxFaces(ptF, ptB));
        }

        // ----------------------------------------------------
        // TYPE 3: Disc flipping inside a framed round opening
        // ----------------------------------------------------
        private static void BuildDiscFlip(PlanarBasis basis, PanelCell cell, double openT, 
            Autodesk.Revit.DB.Element host, List<XYZ[]> sf, List<XYZ[]> mf)
        {
            // A static ring fills the space between a circle and the cell rectangle, and a moving
            // disc of the same radius flips about the u axis.
            var uvs = cell.Verts;
            XYZ ctr = PlanarToWorld(basis, cell.Center);
            XYZ outN = GetOutwardFaceNormal(basis, host);
            
            GetStableFaceBasis(basis, out XYZ u, out XYZ v);
            
            var uvZ = uvs.Select(p => PlanarToWorld(basis, p)).ToList();
            double maxU = uvZ.Max(p => p.DotProduct(u));
            double minU = uvZ.Min(p => p.DotProduct(u));
            double maxV = uvZ.Max(p => p.DotProduct(v));
            double minV = uvZ.Min(p => p.DotProduct(v));
            double oAng = Math.Clamp(openT, 0, 1) * MaxAngle(KineticGeneratorType.HexagonalPlates);
            
            double width2 = maxU - minU;
            double height2 = maxV - minV;
            
            // The hole radius is 44% of the smaller extent, which leaves a frame band on every
            // side.
            double outerR = Math.Min(width2, height2) * 0.44;
            double hw = width2 * 0.5;
            double hh = height2 * 0.5;

            double capH = Math.Min(width2, height2) * 0.035;
            double holeDepth = Math.Min(width2, height2) * 0.025;

            // Point on the cell rectangle reached from the centre at the given angle
            Func<double, XYZ> rimPoint = ang =>
            {
                double cosA = Math.Cos(ang);
                double sinA = Math.Sin(ang);
                double reachU = Math.Abs(cosA) > 1e-9 ? hw / Math.Abs(cosA) : double.MaxValue;
                double reachV = Math.Abs(sinA) > 1e-9 ? hh / Math.Abs(sinA) : double.MaxValue;
                double reach = Math.Min(reachU, reachV);
                return ctr + u * (cosA * reach) + v * (sinA * reach);
            };

            // Twenty-four segments approximate both the hole circle and the disc.
            int N = 24;
            for (int i = 0; i < N; i++)
            {
                double a0 = 2.0 * Math.PI * i / N;
                double a1 = 2.0 * Math.PI * (i + 1) / N;
                XYZ pa0 = ctr + u * (outerR * Math.Cos(a0)) + v * (outerR * Math.Sin(a0));
                XYZ pa1 = ctr + u * (outerR * Math.Cos(a1)) + v * (outerR * Math.Sin(a1));
                
                XYZ po0 = rimPoint(a0);
                XYZ po1 = rimPoint(a1);

                XYZ up = outN * (capH*0.5);
                XYZ dn = outN * (-capH*0.5);
                
                // Each segment adds top and bottom faces of the ring sector between the circle and
                // the rim, offset half of capH each way along the normal.
                sf.Add(new[] { pa0 + up, po0 + up, po1 + up });
                sf.Add(new[] { pa0 + up, po1 + up, pa1 + up });
                
                sf.Add(new[] { pa0 + dn, pa1 + dn, po1 + dn });
                sf.Add(new[] { pa0 + dn, po1 + dn, po0 + dn });

                // side
                sf.Add(new[] { pa0 + up, pa1 + up, pa1 + dn });
                sf.Add(new[] { pa0 + up, pa1 + dn, pa0 + dn });

                // The outer wall is added only when the two rim points differ, which avoids
                // zero-area triangles.
                if (po0.DistanceTo(po1) > 1e-6)
                {
                    sf.Add(new[] { po0 + up, po0 + dn, po1 + dn });
                    sf.Add(new[] { po0 + up, po1 + dn, po1 + up });
                }
            }
            
            // vR and outN2 are v and the outward normal turned about u by the opening angle. The
            // disc spans u and vR and outN2 is its normal, so at angle 0 the disc lies in the face
            // plane.
            XYZ vR = v * Math.Cos(oAng) - outN * Math.Sin(oAng);
            XYZ outN2 = v * Math.Sin(oAng) + outN * Math.Cos(oAng); 
            // The disc centre is lifted by capH along the face normal. The offsets along the disc
            // normal give it a thickness of holeDepth.
            XYZ ctrH = ctr + outN * capH;
            
            XYZ offUp = outN2 * (holeDepth * 0.5);
            XYZ offDn = outN2 * (-holeDepth * 0.5);
            
            XYZ[] hU = new XYZ[N];
            XYZ[] hD = new XYZ[N];
            
            for (int i = 0; i < N; i++)
            {
                double a = 2.0 * Math.PI * i / N;
                XYZ p = ctrH + u * (outerR * Math.Cos(a)) + vR * (outerR * Math.Sin(a));
                hU[i] = p + offUp;
                hD[i] = p + offDn;
            }
            
            XYZ ctrHU = ctrH + offUp;
            XYZ ctrHD = ctrH + offDn;
            
            // For each rim edge this adds a fan triangle on each disc face and two side triangles.
            // i1 wraps the last edge back to index 0.
            for (int i = 0; i < N; i++)
            {
                int i1 = (i + 1) % N;
                mf.Add(new[] { ctrHU, hU[i], hU[i1] });
                mf.Add(new[] { ctrHD, hD[i1], hD[i] });
                mf.Add(new[] { hU[i], hD[i], hD[i1] });
                mf.Add(new[] { hU[i], hD[i1], hU[i1] });
            }
        }

        /// <summary>
        /// Builds a hexagonal plate hinged about the v axis through the cell centre, with its angle
        /// taken from the Accordion maximum. Its size comes from the distance r between the centre
        /// and the first vertex, so the cell's vertex 0 is taken to lie on its circumradius.
        /// </summary>
        private static void BuildHexPanel(PlanarBasis basis, PanelCell cell, double openT, 
            Autodesk.Revit.DB.Element host, List<XYZ[]> sf, List<XYZ[]> mf)
        {
            var ctr = cell.Center;
            XYZ ctrZ = PlanarToWorld(basis, ctr);
            XYZ outN = GetOutwardFaceNormal(basis, host);
            GetStableFaceBasis(basis, out XYZ u, out XYZ v);
            var hex1 = PlanarToWorld(basis, cell.Verts[0]);
            double r = ctrZ.DistanceTo(hex1);

            double oAng = Math.Clamp(openT, 0, 1) * MaxAngle(KineticGeneratorType.Accordion);
            
            // The plate is 14% of r thick.
            double hingeH = r * 0.14;
            
            XYZ N = u * Math.Cos(oAng) + outN * Math.Sin(oAng); 
            XYZ w = NormalizeXYZ(N.CrossProduct(v)); 
            
            XYZ[] t = new XYZ[6];
            XYZ[] bf = new XYZ[6];
            for (int i = 0; i < 6; i++)
            {
                // Corners lie at 30° + 60°·i in the plane of N and v, at 0.87 r; for r = 1 each
                // corner is 0.87 from the centre. At angle 0 the plate lies in the face; at larger
                // angles it turns toward the outward normal.
                double ang = (30 + 60 * i) * Math.PI / 180.0;
                XYZ p = ctrZ + N * (r * 0.87 * Math.Cos(ang)) + v * (r * 0.87 * Math.Sin(ang));
                t[i] = p + w * (hingeH * 0.5);
                bf[i] = p - w * (hingeH * 0.5);
            }
            
            XYZ ctrF = ctrZ + w * (hingeH * 0.5);
            XYZ ctrB = ctrZ - w * (hingeH * 0.5);
            
            // For each hexagon edge this adds a fan triangle on the front and back faces and two
            // side triangles. i1 wraps the sixth edge to the first.
            for (int i = 0; i < 6; i++)
            {
                int i1 = (i + 1) % 6;
                mf.Add(new[] { ctrF, t[i], t[i1] });
                mf.Add(new[] { ctrB, bf[i1], bf[i] });
                mf.Add(new[] { t[i], bf[i], bf[i1] });
                mf.Add(new[] { t[i], bf[i1], t[i1] });
            }
        }

        // ----------------------------------------------------
        // TYPE 4: Fins rotating via axis
        // ----------------------------------------------------
        private static void BuildSwingFins(PlanarBasis basis, PanelCell cell, double openT, 
            Autodesk.Revit.DB.Element host, List<XYZ[]> sf, List<XYZ[]> mf)
        {
            // Builds two plates that fold like a hinged pair. The upper plate runs from the cell's
            // top edge down to a moving hinge line, and the lower plate runs from that hinge back
            // to the face plane. Each plate is hh long, covers 92% of each extent and is 5% of the
            // width thick.
            var verts = cell.Verts;
            XYZ ctr = PlanarToWorld(basis, cell.Center);
            XYZ outN = GetOutwardFaceNormal(basis, host);
            
            GetStableFaceBasis(basis, out XYZ u, out XYZ v);
            
            var uvz = verts.Select(p => PlanarToWorld(basis, p)).ToList();
            double maxU = uvz.Max(p => p.DotProduct(u));
            double minU = uvz.Min(p => p.DotProduct(u));
            double maxV = uvz.Max(p => p.DotProduct(v));
            double minV = uvz.Min(p => p.DotProduct(v));

            double width2 = maxU - minU;
            double height2 = maxV - minV;
            
            double hw = width2 * 0.92 * 0.5;
            double hh = height2 * 0.92 * 0.5;
            double thickness = width2 * 0.05;
            
            // The fold angle is capped at acos(thickness/hh), so hh·cos(o) never drops below the
            // thickness. For thickness 0.1 and hh 1 the cap is about 84.3°. The clamp keeps Acos
            // in range; once the thickness reaches hh, the cap is 0 and the fins stay flat.
            double maxAnglePossible = Math.Acos(Math.Clamp(thickness / hh, 0.0, 1.0));
            double o = Math.Clamp(openT, 0, 1) * maxAnglePossible;

            XYZ topSurf = ctr + v * hh;
            // At o = 0 the hinge line sits at the cell centre and the lower edge sits at the
            // bottom, hh below it. As o grows, the hinge moves out by hh·sin(o) and the lower edge
            // slides up in the face plane toward the top.
            XYZ topCen = topSurf - v * (hh * Math.Cos(o)) + outN * (hh * Math.Sin(o)); 
            XYZ botCen = topSurf - v * (2.0 * hh * Math.Cos(o));
            
            XYZ p1 = topSurf - u * hw; XYZ p2 = topSurf + u * hw;
            XYZ p3 = topCen - u * hw; XYZ p4 = topCen + u * hw;
            XYZ p5 = botCen - u * hw; XYZ p6 = botCen + u * hw;
            
            // Each plate's normal comes from the plate direction and u, and is used to offset its
            // quad half the thickness each way before BoxFaces closes it.
            XYZ N1 = NormalizeXYZ(u.CrossProduct(NormalizeXYZ(p3 - p1)));
            XYZ[] f1 = { p1 + N1 * (thickness * 0.5), p2 + N1 * (thickness * 0.5), p4 + N1 * (thickness * 0.5), p3 + N1 * (thickness * 0.5) };
            XYZ[] b1 = { p1 - N1 * (thickness * 0.5), p2 - N1 * (thickness * 0.5), p4 - N1 * (thickness * 0.5), p3 - N1 * (thickness * 0.5) };

            XYZ N2 = NormalizeXYZ(NormalizeXYZ(p3 - p5).CrossProduct(u));
            XYZ[] f2 = { p3 + N2 * (thickness * 0.5), p4 + N2 * (thickness * 0.5), p6 + N2 * (thickness * 0.5), p5 + N2 * (thickness * 0.5) };
            XYZ[] b2 = { p3 - N2 * (thickness * 0.5), p4 - N2 * (thickness * 0.5), p6 - N2 * (thickness * 0.5), p5 - N2 * (thickness * 0.5) };

            mf.AddRange(BoxFaces(f1, b1));
            mf.AddRange(BoxFaces(f2, b2));
        }

        /// <summary>
        /// Clamps DepthCm to 2..500, defaulting to 40 when options or the value is null, and
        /// converts it to feet. This is the full outward slide distance in extrude mode.
        /// </summary>
        private static double DepthFt(KineticGeneratorOptions options)
            => CmToFt(Math.Max(2, Math.Min(500, options?.DepthCm ?? 40)));

        // The body fraction of both brick styles.
        internal static double BrickBodyShare(KineticGeneratorOptions options)
            => 1.0 - Math.Max(0, Math.Min(60, options?.BrickGapPercent ?? 25)) / 100.0;

        /// <summary>
        /// Builds one brick tile per cell that either turns about the v axis or, in extrude mode,
        /// slides outward by the opening fraction of the depth.
        /// </summary>
        private static void BuildBrickPixels(PlanarBasis basis, PanelCell cell, double openT,
            Autodesk.Revit.DB.Element host, List<XYZ[]> sf, List<XYZ[]> mf,
            KineticGeneratorOptions options = null)
        {
            var verts = cell.Verts;
            XYZ ctr = PlanarToWorld(basis, cell.Center);
            XYZ outN = GetOutwardFaceNormal(basis, host);

            GetStableFaceBasis(basis, out XYZ u, out XYZ v);

            var uvz = verts.Select(p => PlanarToWorld(basis, p)).ToList();
            double maxU = uvz.Max(p => p.DotProduct(u));
            double minU = uvz.Min(p => p.DotProduct(u));
            double maxV = uvz.Max(p => p.DotProduct(v));
            double minV = uvz.Min(p => p.DotProduct(v));
            // Null options or any other motion value fall back to rotation, using the
            // ClassicBricks maximum angle.
            bool extrude = options?.BrickMotion == BrickMotion.Extrude;
            // Extrude mode slides the tile outward along the face normal as it opens.
            if (extrude)
                ctr += outN * (Math.Clamp(openT, 0, 1) * DepthFt(options));
            double oAng = extrude
                ? 0.0
                : Math.Clamp(openT, 0, 1) * MaxAngle(KineticGeneratorType.ClassicBricks);

            // The half width is half the u extent times the body share, which is 1 minus the gap
            // percent clamped to 0..60 with a default of 25. A 2 ft extent with the default gap
            // gives a half width of 0.75. The half height is half the v extent, and the thickness
            // equals the full v extent.
            double width = (maxU - minU) * 0.5 * BrickBodyShare(options);
            double height = (maxV - minV) * 0.5;
            double thick = (maxV - minV);

            // Rotate about the V axis. In extrude mode the angle is 0, so the tile only translates.
            var rotN = u * Math.Cos(oAng) + outN * Math.Sin(oAng);
            // pn is the tile normal, perpendicular to both the rotated width direction and v. At
            // angle 0 it lies in the face plane, so the thickness spans u.
            var pn = NormalizeXYZ(rotN.CrossProduct(v));

            XYZ h1 = ctr - rotN * width - v * height;
            XYZ h2 = ctr + rotN * width - v * height;
            XYZ h3 = ctr + rotN * width + v * height;
            XYZ h4 = ctr - rotN * width + v * height;

            // The four corners are offset half the thickness each way along pn to form the two
            // opposite quads that BoxFaces joins into the tile.
            XYZ[] ptsOut = {
                h1 + pn * (thick * 0.5),
                h2 + pn * (thick * 0.5),
                h3 + pn * (thick * 0.5),
                h4 + pn * (thick * 0.5)
            };
            XYZ[] ptsIn = {
                h1 - pn * (thick * 0.5),
                h2 - pn * (thick * 0.5),
                h3 - pn * (thick * 0.5),
                h4 - pn * (thick * 0.5)
            };

            mf.AddRange(BoxFaces(ptsOut, ptsIn));
        }

    }
}
