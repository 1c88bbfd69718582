/*
 * Builds Revit geometry for a surface pattern: extruded solids from UV polygons on a face, a solid
 * for the whole face, wall and floor thickness lookups, and grids of hole outlines in UV space
 * (rectangles, rounded rhombi, stars, parallelograms). The polygon generators only do arithmetic
 * in the face's UV parameters and return point lists. FlatLoop and CreateLocalWallSegmentSolid map
 * such points to 3D with Face.Evaluate and extrude them along a face normal with
 * GeometryCreationUtilities. When ComputeNormal fails, GetRobustFaceNormal steps through several
 * fallbacks, one of which uses FindClosestUV. Several methods catch every exception and return
 * null or a default value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    public partial class PatternGenerator
    {
        // Duvar dilimi olustur
        private Solid CreateLocalWallSegmentSolid(Face face, List<UV> polyUV, double wallThickness)
        {
            // Extrudes a quadrilateral built from the polygon's padded UV bounding box, not the
            // polygon itself, along the face normal by wallThickness. Any failure returns null,
            // including an exception from Evaluate at a padded corner that lies outside the face's
            // parameter range, so callers must check for null.
            try
            {
                // Polygon UV bounds'unu hesapla
                double uMin = double.MaxValue, uMax = double.MinValue;
                double vMin = double.MaxValue, vMax = double.MinValue;

                foreach (UV uv in polyUV)
                {
                    uMin = Math.Min(uMin, uv.U);
                    uMax = Math.Max(uMax, uv.U);
                    vMin = Math.Min(vMin, uv.V);
                    vMax = Math.Max(vMax, uv.V);
                }

                // Polygon'a biraz padding ekle
                double padding = (uMax - uMin + vMax - vMin) * 0.1;
                uMin -= padding;
                uMax += padding;
                vMin -= padding;
                vMax += padding;

                // Local duvar parcasinin 4 noktasini hesapla
                List<XYZ> localCorners = new List<XYZ>
                {
                    face.Evaluate(new UV(uMin, vMin)),
                    face.Evaluate(new UV(uMax, vMin)),
                    face.Evaluate(new UV(uMax, vMax)),
                    face.Evaluate(new UV(uMin, vMax))
                };

                // The corners are evaluated in the order (min,min), (max,min), (max,max),
                // (min,max), which keeps the loop below a simple, non-crossing quadrilateral.
                if (localCorners.Any(p => p == null))
                {
                    return null;
                }

                // Local duvar parcasi icin curve loop olustur
                CurveLoop localLoop = new CurveLoop();
                for (int i = 0; i < localCorners.Count; i++)
                {
                    XYZ currentPoint = localCorners[i];
                    XYZ nextPoint = localCorners[(i + 1) % localCorners.Count];

                    // An edge no longer than LabSurfaceMicroOffset is skipped instead of being
                    // passed to Line.CreateBound, which needs two distinct points. Skipped edges
                    // lower the curve count checked below.
                    if (currentPoint.DistanceTo(nextPoint) > LabSurfaceMicroOffset)
                    {
                        Line line = Line.CreateBound(currentPoint, nextPoint);
                        if (line != null)
                        {
                            localLoop.Append(line);
                        }
                    }
                }

                // At least three edges are needed to enclose an area. A box that collapsed to a
                // line or a point ends here.
                if (localLoop.NumberOfCurves() < 3)
                {
                    return null;
                }

                // Yüzeyin normalini yüzeyin merkezinde hesapla
                UV centerUV = new UV((uMin + uMax) / 2, (vMin + vMax) / 2);
                XYZ normal = face.ComputeNormal(centerUV);

                // Normal hesaplanamadıysa, yüzeyin gerçek normalini kullan
                if (normal == null || normal.GetLength() < LabSurfaceMicroOffset)
                {
                    normal = GetRobustFaceNormal(face, localCorners);
                }

                if (normal == null)
                {
                    return null;
                }

                // Normal yönünde extrusion yap
                return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { localLoop }, normal, wallThickness);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Estimates model length (Revit internal feet) per unit of V at the face's UV centre by a
        /// finite difference. It evaluates two points dv apart in V and divides their distance by
        /// dv. dv is one millionth of the V span, or 1e-6 when the span is about zero. Example: a V
        /// span of 10 gives dv = 1e-5, and if the two points are 2e-5 ft apart the result is 2.0.
        /// When the two points coincide it returns 1e-6, so the result is never zero.
        /// </summary>
        private static double GetFeetPerUvVAtFaceCenter(Face face)
        {
            BoundingBoxUV bb = face.GetBoundingBox();
            double uMid = (bb.Min.U + bb.Max.U) * 0.5;
            double vMid = (bb.Min.V + bb.Max.V) * 0.5;
            double vSpan = bb.Max.V - bb.Min.V;
            double dv = vSpan > 1e-9 ? vSpan * 1e-6 : 1e-6;
            XYZ p0 = face.Evaluate(new UV(uMid, vMid));
            XYZ p1 = face.Evaluate(new UV(uMid, vMid + dv));
            double d = p0.DistanceTo(p1);
            return d > 1e-12 ? d / dv : 1e-6;
        }

        /// <summary>
        /// Returns a new list with every vertex moved by deltaV in V. The input list and its points
        /// are left unchanged.
        /// </summary>
        private static List<UV> ShiftPolygonInV(List<UV> poly, double deltaV)
        {
            var r = new List<UV>(poly.Count);
            foreach (UV p in poly)
            {
                r.Add(new UV(p.U, p.V + deltaV));
            }

            return r;
        }

        /// <summary>UV polygonu facu uzerindeki duz profile cevirir. Alan yaklasik feet^2 cinsinden doner.</summary>
        private static CurveLoop FlatLoop(Face face, List<UV> polygon, double minLength, out double area)
        {
            // Maps each UV vertex to 3D with Evaluate and joins consecutive points with lines,
            // closing from the last point back to the first. It returns null, with area left at 0,
            // when there are fewer than 3 vertices or when any edge is no longer than minLength. A
            // repeated consecutive vertex therefore rejects the whole polygon.
            area = 0;
            if (polygon.Count < 3)
            {
                return null;
            }

            XYZ[] points = polygon.Select(face.Evaluate).ToArray();
            XYZ origin = XYZ.Zero;
            CurveLoop loop = new CurveLoop();
            for (int i = 0; i < points.Length; i++)
            {
                XYZ a = points[i];
                XYZ b = points[(i + 1) % points.Length];
                if (a.DistanceTo(b) <= minLength)
                {
                    return null;
                }

                loop.Append(Line.CreateBound(a, b));
                // Sums cross products of fan triangles anchored at points[0]. Half the length of
                // the sum is the area of a planar polygon. For the unit square (0,0,0), (1,0,0),
                // (1,1,0), (0,1,0), the terms are 0, (0,0,1), (0,0,1) and 0, giving length 2 and
                // area 1.
                origin += (a - points[0]).CrossProduct(b - points[0]);
            }

            area = origin.GetLength() / 2;
            return loop;
        }

        private Solid CreateFlatHoleSolid(Face face, List<UV> polygon, double thickness, double minLength)
        {
            // The face must be a PlanarFace, because the cast below throws InvalidCastException
            // otherwise and nothing here catches it. The hole outline is extruded along FaceNormal
            // by thickness.
            CurveLoop loop = FlatLoop(face, polygon, minLength, out double area);
            if (loop == null)
            {
                return null;
            }

            return GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, ((PlanarFace)face).FaceNormal, thickness);
        }

        private Solid CreateBaseWallSolid(Face face, double wallThickness)
        {
            // Extrudes every edge loop of a planar face along its normal by wallThickness. That
            // includes inner loops, so openings in the face become openings in the solid. A
            // non-planar face, or one with no loops, returns null.
            PlanarFace planarFace = face as PlanarFace;
            if (planarFace == null)
            {
                return null;
            }

            var curveLoops = planarFace.GetEdgesAsCurveLoops();
            if (curveLoops.Count == 0)
            {
                return null;
            }

            return GeometryCreationUtilities.CreateExtrusionGeometry(curveLoops, planarFace.FaceNormal, wallThickness);
        }

        private double GetTargetThickness(Element element, double fallbackThickness)
        {
            // Returns a thickness in Revit internal units. For a Wall it is the wall type's Width.
            // For a Floor it is the type parameter read below, or else the compound structure's
            // total width. Anything else, a floor with neither value, or any exception returns
            // fallbackThickness.
            try
            {
                if (element == null)
                {
                    return fallbackThickness;
                }

                // Duvar için kalınlık
                Wall wall = element as Wall;
                if (wall != null)
                {
                    return wall.WallType.Width;
                }

                // Döşeme için kalınlık
                Floor floor = element as Floor;
                if (floor != null)
                {
                    // Döşeme tipinin kalınlık parametresi
                    Parameter floorThickParam = floor.FloorType.get_Parameter((BuiltInParameter)(-1001902L));
                    if (floorThickParam != null)
                    {
                        return floorThickParam.AsDouble();
                    }

                    // Tip parametresi okunamazsa katman yapısından kalınlığı al
                    var compound = floor.FloorType.GetCompoundStructure();
                    if (compound != null)
                    {
                        return compound.GetWidth();
                    }
                }

                // Diğer elementler için fallback kalınlık döndür
                return fallbackThickness;
            }
            catch
            {
                return fallbackThickness;
            }
        }

        /// <summary>
        /// Yüzeyin gerçek normalini düzgün hesapla
        /// </summary>
        private XYZ GetRobustFaceNormal(Face face, List<XYZ> samplePoints)
        {
            // Tries three ways of finding a normal, in order, each inside its own try so that a
            // throw moves on to the next. The first is the normal at the face's UV bounding-box
            // centre. The second is the average of the normals at the UV points found for each
            // sample point. The third is a vector built from the first boundary edge. This method
            // never returns null: if every step fails it returns +Z.
            try
            {
                // Yöntem 1: Face'ın merkezinden normal al
                try
                {
                    BoundingBoxUV bb = face.GetBoundingBox();
                    UV centerUV = new UV((bb.Min.U + bb.Max.U) / 2, (bb.Min.V + bb.Max.V) / 2);
                    XYZ norm = face.ComputeNormal(centerUV);
                    // Normals no longer than LabSurfaceMicroOffset are treated as failed so that
                    // Normalize is never given a near-zero vector.
                    if (norm != null && norm.GetLength() > LabSurfaceMicroOffset)
                    {
                        return norm.Normalize();
                    }
                }
                catch { }

                // Yöntem 2: Face'ın birkaç noktasından normal hesapla
                List<XYZ> normals = new List<XYZ>();
                foreach (XYZ pt in samplePoints)
                {
                    try
                    {
                        // FindClosestUV only returns an approximate parameter from a grid, so this
                        // normal is taken near the sample point, not exactly at it.
                        UV uv = FindClosestUV(face, pt);
                        XYZ norm = face.ComputeNormal(uv);
                        if (norm != null && norm.GetLength() > LabSurfaceMicroOffset)
                        {
                            normals.Add(norm.Normalize());
                        }
                    }
                    catch { }
                }

                if (normals.Count > 0)
                {
                    // Ortalamalı normal döndür
                    XYZ averageNorm = new XYZ(
                        normals.Average(n => n.X),
                        normals.Average(n => n.Y),
                        normals.Average(n => n.Z)
                    );
                    return averageNorm.Normalize();
                }

                // Yöntem 3: Face'ın sınırlarından normal tahmini
                try
                {
                    // Only the first loop and its first curve are used. The cross product of that
                    // edge's direction with the vector from its start to the face point at the UV
                    // box's minimum corner is perpendicular to both. It is zero when that point
                    // lies on the edge's line, and then the method falls through to +Z.
                    var curveLoops = face.GetEdgesAsCurveLoops();
                    if (curveLoops != null && curveLoops.Count > 0)
                    {
                        CurveLoop loop = curveLoops[0];
                        if (loop.NumberOfCurves() > 0 && loop.GetCurveLoopIterator() != null)
                        {
                            List<Curve> loopCurves = new List<Curve>();
                            foreach (Curve curve in loop)
                            {
                                loopCurves.Add(curve);
                            }

                            if (loopCurves.Count > 0)
                            {
                                Curve firstCurve = loopCurves[0];
                                XYZ p0 = firstCurve.GetEndPoint(0);
                                XYZ direction = (firstCurve.GetEndPoint(1) - p0).Normalize();

                                // Dik bir vector oluştur
                                BoundingBoxUV bb = face.GetBoundingBox();
                                UV uv = new UV(bb.Min.U, bb.Min.V);
                                XYZ point = face.Evaluate(uv);

                                if (point != null)
                                {
                                    XYZ perpendicular = direction.CrossProduct(point - p0);
                                    if (perpendicular.GetLength() > LabSurfaceMicroOffset)
                                    {
                                        return perpendicular.Normalize();
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }

                // Fallback: Z-yukarı normali
                return new XYZ(0, 0, 1);
            }
            catch (Exception)
            {
                return new XYZ(0, 0, 1); // Fallback: Z-yukarı normali
            }
        }

        /// <summary>Yüzeyin stabil bir kimlik oluşturur (deterministik hash tabanlı)</summary>
        public static string GetFaceUniqueId(Face face)
        {
            // Builds an identifier from the face's UV box centre (6 decimals) and the normal there
            // (3 decimals). Faces with equal UV centres and equal rounded normals get the same
            // string. A null face gives "invalid".
            if (face == null)
            {
                return "invalid";
            }

            try
            {
                // Yüzey merkezi ve normal bilgisini kullanarak stabil kimlik oluştur
                BoundingBoxUV bb = face.GetBoundingBox();
                // UV supports + and / directly, so this is the midpoint of the parameter box.
                UV centerUV = (bb.Min + bb.Max) / 2;
                XYZ normal = face.ComputeNormal(centerUV);

                string centerStr = $"{centerUV.U:F6}_{centerUV.V:F6}";
                string normalStr = $"{normal.X:F3}_{normal.Y:F3}_{normal.Z:F3}";
                // The numbers are formatted in the current culture. Dots become '-' and commas
                // become '_', so both decimal-separator styles are reduced to the same two
                // characters.
                return $"{centerStr}_{normalStr}".Replace(".", "-").Replace(",", "_");
            }
            catch
            {
                // Son çare olarak basit hash kullan
                return "face_" + face.Area.ToString("F6").Replace(".", "-");
            }
        }

        /// <summary>Yüzeydeki UV parametresine en yakın 3D noktayı bul</summary>
        private UV FindClosestUV(Face face, XYZ point3D)
        {
            // Brute-force search for the parameter whose evaluated point is closest to point3D. It
            // walks a grid of 20 steps per axis over the UV bounding box, which gives up to 21
            // samples per axis because floating-point accumulation can drop the last one. Points
            // that fail to evaluate are skipped. Accuracy is limited to about half a step. For
            // example, a U span of 10 gives steps of 0.5, so the error is at most about 0.25 in U.
            try
            {
                // Yüzeyin UV sınırlarını al
                BoundingBoxUV bb = face.GetBoundingBox();
                double uMin = bb.Min.U;
                double uMax = bb.Max.U;
                double vMin = bb.Min.V;
                double vMax = bb.Max.V;

                // Yüzeyde orta noktalar örnekleyerek UV'yi bul
                int uSteps = 20;
                int vSteps = 20;
                double uStep = (uMax - uMin) / uSteps;
                double vStep = (vMax - vMin) / vSteps;

                // If every Evaluate call throws, the box's minimum corner is returned unchanged.
                UV bestUV = new UV(uMin, vMin);
                double bestDistance = double.MaxValue;

                for (double u = uMin; u <= uMax; u += uStep)
                {
                    for (double v = vMin; v <= vMax; v += vStep)
                    {
                        try
                        {
                            UV testUV = new UV(u, v);
                            XYZ eval3D = face.Evaluate(testUV);
                            double distance = point3D.DistanceTo(eval3D);

                            if (distance < bestDistance)
                            {
                                bestDistance = distance;
                                bestUV = testUV;
                            }
                        }
                        catch
                        {
                            // Bu UV'i atla ve devam et
                        }
                    }
                }

                return bestUV;
            }
            catch
            {
                // Eğer hesaplama başarısız olursa, merkez UV döndür
                return new UV(0.5, 0.5);
            }
        }

        /// <summary>Artı (+) deseni için dikdörtgen delikler oluştur - her hücrede büyük ve küçük delik</summary>
        private static List<List<UV>> GeneratePlusPolygons(double uMin, double uMax, double vMin, double vMax, double scale, double spacing)
        {
            // Lays a square grid of cells with pitch scale*0.25 and puts two concentric rectangles
            // in every cell, a larger and a smaller one. Example: scale 4 gives baseSize 1, a
            // 0.1875 x 0.2188 hole and a 0.0625 x 0.0938 hole. A U range of 3.5 gives (int)3.5 + 2
            // = 5 columns, with centres at uMin + 0.5, 1.5, ..., 4.5, so the grid runs past uMax.
            List<List<UV>> polygons = new List<List<UV>>();

            try
            {
                // Scale parametresi kontrolü
                if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
                {
                    scale = Math.Max(0.01, Math.Min(uMax - uMin, vMax - vMin) * 0.1);
                }

                // UV sınırları kontrolü
                if (uMax <= uMin || vMax <= vMin)
                {
                    uMin = 0;
                    uMax = 1;
                    vMin = 0;
                    vMax = 1;
                }

                // scale'ye göre temel boyut
                double baseSize = scale * 0.25;

                // Hücre boyutu ve büyük delik boyutları
                double armWidth = baseSize * 1.0;  // Hücre aralığı
                double holeWidth = baseSize * 0.1875;
                double holeHeight = baseSize * 0.2188;

                // Küçük delik boyutları
                double smallHoleWidth = baseSize * 0.0625;
                double smallHoleHeight = baseSize * 0.0938;

                // Güvenlik kontrolü
                if (armWidth <= 0 || holeWidth <= 0 || holeHeight <= 0)
                {
                    double centerU = (uMin + uMax) / 2;
                    double centerV = (vMin + vMax) / 2;
                    double tinyPlusSize = Math.Min(uMax - uMin, vMax - vMin) * 0.1;

                    List<UV> tinyPlus = new List<UV>
                    {
                        new UV(centerU - tinyPlusSize / 2, centerV), // Sol
                        new UV(centerU + tinyPlusSize / 2, centerV), // Sağ
                        new UV(centerU, centerV - tinyPlusSize / 2), // Alt
                        new UV(centerU, centerV + tinyPlusSize / 2)  // Üst
                    };
                    polygons.Add(tinyPlus);
                    return polygons;
                }

                double uRange = uMax - uMin;
                double vRange = vMax - vMin;

                // Hücre sayıları
                int plusesU = Math.Max(1, (int)(uRange / armWidth) + 2);
                int plusesV = Math.Max(1, (int)(vRange / armWidth) + 2);

                // Grid üzerinde delikleri oluştur
                for (int row = 0; row < plusesV; row++)
                {
                    for (int col = 0; col < plusesU; col++)
                    {
                        // Hücre merkez noktası
                        double centerU = uMin + col * armWidth + armWidth / 2;
                        double centerV = vMin + row * armWidth + armWidth / 2;

                        // Büyük delik: merkezde
                        List<UV> holePoly = new List<UV>
                        {
                            new UV(centerU - holeWidth / 2, centerV - holeHeight / 2), // Sol alt
                            new UV(centerU + holeWidth / 2, centerV - holeHeight / 2), // Sağ alt
                            new UV(centerU + holeWidth / 2, centerV + holeHeight / 2), // Sağ üst
                            new UV(centerU - holeWidth / 2, centerV + holeHeight / 2)  // Sol üst
                        };
                        polygons.Add(holePoly);

                        // Küçük delik: merkezde
                        List<UV> smallHolePoly = new List<UV>
                        {
                            new UV(centerU - smallHoleWidth / 2, centerV - smallHoleHeight / 2), // Sol alt
                            new UV(centerU + smallHoleWidth / 2, centerV - smallHoleHeight / 2), // Sağ alt
                            new UV(centerU + smallHoleWidth / 2, centerV + smallHoleHeight / 2), // Sağ üst
                            new UV(centerU - smallHoleWidth / 2, centerV + smallHoleHeight / 2)  // Sol üst
                        };
                        polygons.Add(smallHolePoly);
                    }
                }

                return polygons;
            }
            catch (Exception)
            {
                // Fallback: basitleştirilmiş artı şekli
                double centerU = (uMin + uMax) / 2;
                double centerV = (vMin + vMax) / 2;
                double tinyPlusSize = Math.Min(uMax - uMin, vMax - vMin) * 0.1;

                List<UV> tinyPlus = new List<UV>
                {
                    new UV(centerU - tinyPlusSize / 2, centerV), // Sol
                    new UV(centerU + tinyPlusSize / 2, centerV), // Sağ
                    new UV(centerU, centerV - tinyPlusSize / 2), // Alt
                    new UV(centerU, centerV + tinyPlusSize / 2)  // Üst
                };
                polygons.Add(tinyPlus);
                return polygons;
            }
        }

        /// <summary>
        /// Yüzeyin desen uygulamak için geçerli olup olmadığını doğrula.
        /// </summary>
        private bool ValidateFace(Face face)
        {
            // Accepts a face only if all of these hold: it is non-null; its UV bounding box is
            // finite; both spans are in (0, 1000] parameter units; its UV centre evaluates to a
            // point; and it has at least one edge loop. Any exception counts as invalid.
            try
            {
                // Minimum boyut kontrolü
                if (face == null)
                {
                    return false;
                }

                BoundingBoxUV bb = face.GetBoundingBox();
                if (bb == null)
                {
                    return false;
                }

                // UV sınırlarının geçerliliği
                if (double.IsNaN(bb.Min.U) || double.IsNaN(bb.Min.V) ||
                    double.IsNaN(bb.Max.U) || double.IsNaN(bb.Max.V) ||
                    double.IsInfinity(bb.Min.U) || double.IsInfinity(bb.Min.V) ||
                    double.IsInfinity(bb.Max.U) || double.IsInfinity(bb.Max.V))
                {
                    return false;
                }

                // UV boyutunun makul olması
                double uSize = bb.Max.U - bb.Min.U;
                double vSize = bb.Max.V - bb.Min.V;

                // 1000 is a limit in UV parameter units, not in model length. How far apart those
                // units are in the model depends on the surface's parametrization.
                if (uSize <= 0 || vSize <= 0 || uSize > 1000 || vSize > 1000)
                {
                    return false;
                }

                // Yüzeyde evaluasyon test
                try
                {
                    UV testUV = new UV((bb.Min.U + bb.Max.U) / 2, (bb.Min.V + bb.Max.V) / 2);
                    XYZ testPoint = face.Evaluate(testUV);
                    if (testPoint == null)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }

                // Face'ın sınır kurvelerini al
                IList<CurveLoop> curveLoops = face.GetEdgesAsCurveLoops();
                if (curveLoops == null || curveLoops.Count == 0)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Rhombus şekli - köşeleri yuvarlatılmış, köşegen kenarlı dörtlü</summary>
        private static List<List<UV>> GenerateRoundedRhombusPolygons(double uMin, double uMax, double vMin, double vMax, double scale, double spacing)
        {
            // Places rounded rhombi of size 0.8*scale on a grid with pitch scale*spacing, shifting
            // odd rows by half a pitch in U. A rhombus is kept only if its centre lies inside the
            // box, so kept shapes can still reach past the edges.
            List<List<UV>> polygons = new List<List<UV>>();

            double holeWidth = 0.8 * scale;
            double holeHeight = 0.8 * scale;
            double cornerRadius = 0.15 * scale;

            // This branch is reached only when scale is not positive. The cornerRadius passed here
            // is then also not positive, because it too is derived from scale.
            if (holeWidth <= 0 || holeHeight <= 0)
            {
                // Fallback
                double centerU = (uMin + uMax) / 2;
                double centerV = (vMin + vMax) / 2;
                double tinyHoleSize = Math.Min(uMax - uMin, vMax - vMin) * 0.1;

                List<UV> tinyPoly = CreateRoundedRhombus(centerU, centerV, tinyHoleSize, tinyHoleSize, cornerRadius);
                polygons.Add(tinyPoly);
                return polygons;
            }

            double uSpacing = scale * spacing;
            double vSpacing = scale * spacing;

            int rows = Math.Max(1, (int)((vMax - vMin) / vSpacing) + 2);
            // Example: scale 1, spacing 1.5, U range 6. This gives a pitch of 1.5 and (int)4 + 2 =
            // 6 columns. Even-row centres are uMin + 0.4, 1.9, 3.4, 4.9, 6.4, 7.9, and the filter
            // drops the last two.
            int cols = Math.Max(1, (int)((uMax - uMin) / uSpacing) + 2);

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    double rowOffset = (row % 2 == 1) ? uSpacing / 2 : 0;
                    double centerU = uMin + col * uSpacing + rowOffset + holeWidth / 2;
                    double centerV = vMin + row * vSpacing + holeHeight / 2;

                    if (centerU >= uMin && centerU <= uMax && centerV >= vMin && centerV <= vMax)
                    {
                        List<UV> polygon = CreateRoundedRhombus(centerU, centerV, holeWidth, holeHeight, cornerRadius);
                        polygons.Add(polygon);
                    }
                }
            }

            return polygons;
        }

        /// <summary>Yıldız şekli deseni</summary>
        private static List<List<UV>> GenerateStarBurstPolygons(double uMin, double uMax, double vMin, double vMax, double scale, double spacing)
        {
            // Places 16-vertex stars on a square grid with pitch 0.8*scale*1.3*spacing. Outer
            // radius is 0.4*scale and inner radius is 0.12*scale. Nothing is clipped to the box.
            List<List<UV>> polygons = new List<List<UV>>();

            double starSize = 0.8 * scale;
            double starRadius = starSize * 0.5;
            double innerRadius = starRadius * 0.3;
            double uSpacing = starSize * 1.3 * spacing;
            // The U pitch is also used for rows, which keeps the grid square.
            int rows = (int)((vMax - vMin) / uSpacing) + 2;
            int cols = (int)((uMax - uMin) / uSpacing) + 2;

            // The loops run from -1 through rows and cols inclusive, so the grid starts one pitch
            // before uMin and vMin and extends past the far edges. Example: scale 1, spacing 1, U
            // range 5 gives a pitch of 1.04, cols = 4 + 2 = 6, and 8 columns from col -1 to col 6.
            for (int row = -1; row <= rows; row++)
            {
                for (int col = -1; col <= cols; col++)
                {
                    double x = uMin + (col) * uSpacing;
                    double y = vMin + (row) * uSpacing; // Kare olmalı
                    List<UV> polygon = CreateStarBurst(x, y, starRadius, innerRadius);
                    if (polygon.Count >= 3)
                    {
                        polygons.Add(polygon);
                    }
                }
            }

            return polygons;
        }

        /// <summary>Yuvarlatılmış rhombus oluştur</summary>
        private static List<UV> CreateRoundedRhombus(double centerU, double centerV, double width, double height, double cornerRadius)
        {
            // Builds the outline from four vertices at centre ± half width in U and ± half height
            // in V. The order is V-min, U-max, V-max, U-min, which runs counter-clockwise with U
            // to the right and V up. Each edge is sampled at 9 points (t = 0..1 in eighths),
            // giving 36 points. Each corner appears twice in a row, once as the end of one edge
            // and once as the start of the next.
            List<UV> points = new List<UV>();
            double halfWidth = width / 2;
            double halfHeight = height / 2;

            // Rhombus köşeleri - yuvarlatılacak şekilde
            // Üst köşe
            double topU = centerU;
            double topV = centerV - halfHeight;

            // Sağ köşe
            double rightU = centerU + halfWidth;
            double rightV = centerV;

            // Alt köşe
            double bottomU = centerU;
            double bottomV = centerV + halfHeight;

            // Sol köşe
            double leftU = centerU - halfWidth;
            double leftV = centerV;

            // Yuvarlatılmış köşeler için ara noktalar
            int segments = 8;

            // Üst köşeden sağ köşeye
            for (int i = 0; i <= segments; i++)
            {
                double t = i / (double)segments;
                double u = topU + (rightU - topU) * t;
                double v = topV + (rightV - topV) * t;

                // Yuvarlatma için ofset
                double offset = Math.Sin(t * Math.PI) * cornerRadius * 0.3;
                u -= offset * (rightV - topV) / Math.Sqrt((rightU - topU) * (rightU - topU) + (rightV - topV) * (rightV - topV));
                v += offset * (rightU - topU) / Math.Sqrt((rightU - topU) * (rightU - topU) + (rightV - topV) * (rightV - topV));
                points.Add(new UV(u, v));
            }

            // Sağ köşeden alt köşeye
            for (int i = 0; i <= segments; i++)
            {
                double t = i / (double)segments;
                double u = rightU + (bottomU - rightU) * t;
                double v = rightV + (bottomV - rightV) * t;

                // Yuvarlatma için ofset
                double offset = Math.Sin(t * Math.PI) * cornerRadius * 0.3;
                u -= offset * (bottomV - rightV) / Math.Sqrt((bottomU - rightU) * (bottomU - rightU) + (bottomV - rightV) * (bottomV - rightV));
                v += offset * (bottomU - rightU) / Math.Sqrt((bottomU - rightU) * (bottomU - rightU) + (bottomV - rightV) * (bottomV - rightV));
                points.Add(new UV(u, v));
            }

            // Alt köşeden sol köşeye
            for (int i = 0; i <= segments; i++)
            {
                double t = i / (double)segments;
                double u = bottomU + (leftU - bottomU) * t;
                double v = bottomV + (leftV - bottomV) * t;

                // Yuvarlatma için ofset
                double offset = Math.Sin(t * Math.PI) * cornerRadius * 0.3;
                u -= offset * (leftV - bottomV) / Math.Sqrt((leftU - bottomU) * (leftU - bottomU) + (leftV - bottomV) * (leftV - bottomV));
                v += offset * (leftU - bottomU) / Math.Sqrt((leftU - bottomU) * (leftU - bottomU) + (leftV - bottomV) * (leftV - bottomV));
                points.Add(new UV(u, v));
            }

            // Sol köşeden üst köşeye
            for (int i = 0; i <= segments; i++)
            {
                double t = i / (double)segments;
                double u = leftU + (topU - leftU) * t;
                double v = leftV + (topV - leftV) * t;

                // Yuvarlatma için ofset
                double offset = Math.Sin(t * Math.PI) * cornerRadius * 0.3;
                u -= offset * (topV - leftV) / Math.Sqrt((topU - leftU) * (topU - leftU) + (topV - leftV) * (topV - leftV));
                v += offset * (topU - leftU) / Math.Sqrt((topU - leftU) * (topU - leftU) + (topV - leftV) * (topV - leftV));
                points.Add(new UV(u, v));
            }

            return points;
        }

        /// <summary>Yıldız oluştur</summary>
        private static List<UV> CreateStarBurst(double centerU, double centerV, double starRadius, double innerRadius)
        {
            List<UV> points = new List<UV>();

            // Places 16 vertices at 22.5° steps, alternating between the outer radius (even i) and
            // the inner radius (odd i). The result is an 8-pointed star whose first tip is at
            // angle 0, on the +U side.
            int points_count = 16;

            for (int i = 0; i < points_count; i++)
            {
                double angle = 2 * Math.PI * i / points_count;
                double radius = (i % 2 == 0) ? starRadius : innerRadius;

                double u = centerU + radius * Math.Cos(angle);
                double v = centerV + radius * Math.Sin(angle);
                points.Add(new UV(u, v));
            }

            return points;
        }

        /// <summary>Paralelkenar şekli - eğik kenarlı</summary>
        private static List<List<UV>> GenerateParallelogramPolygons(double uMin, double uMax, double vMin, double vMax, double scale, double spacing)
        {
            // Places 30°-sheared parallelograms of 0.8*scale by 0.6*scale on a plain grid with
            // pitch scale*spacing. There is no row stagger and no clipping. Example: scale 1,
            // spacing 1, U range 3 gives (int)3 + 1 = 4 columns with centres at uMin + 0.4, 1.4,
            // 2.4, 3.4, the last of which lies past uMax.
            List<List<UV>> polygons = new List<List<UV>>();

            // Scale'e göre boyutları ayarla
            double width = 0.8 * scale;
            double height = 0.6 * scale;
            double skewAngle = 30.0 * Math.PI / 180.0; // 30 derece eğim
            double cornerRadius = 0.1 * scale;

            // This fallback is reached only when scale is not positive. It makes one outline at
            // the box centre, 10% of the smaller span wide and 0.6 of that tall.
            if (width <= 0 || height <= 0)
            {
                // Fallback
                double centerU = (uMin + uMax) / 2;
                double centerV = (vMin + vMax) / 2;
                double tinySize = Math.Min(uMax - uMin, vMax - vMin) * 0.1;
                double tinyHeight = tinySize * 0.6;

                List<UV> tinyPoly = CreateRoundedParallelogram(centerU, centerV, tinySize, tinyHeight, skewAngle, cornerRadius);
                polygons.Add(tinyPoly);
                return polygons;
            }

            // Grid üzerinde paralelkenarlar oluştur
            double uSpacing = scale * spacing;
            double vSpacing = scale * spacing;

            int rows = Math.Max(1, (int)((vMax - vMin) / vSpacing) + 1);
            int cols = Math.Max(1, (int)((uMax - uMin) / uSpacing) + 1);

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // Pattern merkezi
                    double centerU = uMin + col * uSpacing + width / 2;
                    double centerV = vMin + row * vSpacing + height / 2;

                    List<UV> polygon = CreateRoundedParallelogram(centerU, centerV, width, height, skewAngle, cornerRadius);
                    polygons.Add(polygon);
                }
            }

            return polygons;
        }

        /// <summary>Paralelkenar oluştur - eğik kenarlı</summary>
        private static List<UV> CreateRoundedParallelogram(double centerU, double centerV, double width, double height, double skewAngle, double cornerRadius)
        {
            // Shears a rectangle by halfHeight*tan(skewAngle): the bottom corners move that far
            // toward -U and the top corners toward +U. Example: centre (0,0), width 0.8, height
            // 0.6, 30° shear of about 0.173. This gives bottom-left (-0.573,-0.3), bottom-right
            // (0.227,-0.3), top-right (0.573,0.3) and top-left (-0.227,0.3).
            List<UV> points = new List<UV>();

            double halfWidth = width / 2;
            double halfHeight = height / 2;

            // Sol alt köşe - ana başlangıç noktası
            double bottomLeftU = centerU - halfWidth - halfHeight * Math.Tan(skewAngle);
            double bottomLeftV = centerV - halfHeight;

            // Sağ alt köşe
            double bottomRightU = centerU + halfWidth - halfHeight * Math.Tan(skewAngle);
            double bottomRightV = centerV - halfHeight;

            // Sağ üst köşe (skewed)
            double topRightU = centerU + halfWidth + halfHeight * Math.Tan(skewAngle);
            double topRightV = centerV + halfHeight;

            // Sol üst köşe (skewed)
            double topLeftU = centerU - halfWidth + halfHeight * Math.Tan(skewAngle);
            double topLeftV = centerV + halfHeight;

            // Kenarlar boyunca ara noktalar
            int segments = 8;

            // Alt kenar - sol alt köşeden sağ alt köşe
            for (int i = 0; i <= segments; i++)
            {
                double t = (double)i / segments;
                double u = bottomLeftU + (bottomRightU - bottomLeftU) * t;
                double v = bottomLeftV + (bottomRightV - bottomLeftV) * t;
                points.Add(new UV(u, v));
            }

            // Sağ kenar - sağ alt köşeden sağ üst köşe (eğimli)
            for (int i = 0; i <= segments; i++)
            {
                double t = (double)i / segments;
                double u = bottomRightU + (topRightU - bottomRightU) * t;
                double v = bottomRightV + (topRightV - bottomRightV) * t;
                points.Add(new UV(u, v));
            }

            // Üst kenar - sağ üst köşeden sol üst köşe
            for (int i = 0; i <= segments; i++)
            {
                double t = (double)i / segments;
                double u = topRightU + (topLeftU - topRightU) * t;
                double v = topRightV + (topLeftV - topRightV) * t;
                points.Add(new UV(u, v));
            }

            // Sol kenar - sol üst köşeden sol alt köşe (eğimli)
            for (int i = 0; i <= segments; i++)
            {
                double t = (double)i / segments;
                double u = topLeftU + (bottomLeftU - topLeftU) * t;
                double v = topLeftV + (bottomLeftV - topLeftV) * t;
                points.Add(new UV(u, v));
            }

            return points;
        }
    }
}
