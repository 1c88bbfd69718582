/*
 * Builds a relief skin on a wall inside one Revit transaction. It takes the largest near-vertical
 * planar face of the wall's first solid and builds a transform whose origin is that face's UV
 * bounding-box minimum corner and whose axes are the face's X vector, Y vector and normal. Each
 * pattern method draws its solids in that local frame: X runs across the face width, Y across its
 * height, and Z is extruded from 0 to the depth. The solids are then moved onto the face and
 * stored in one DirectShape. Any failure fills LastError and rolls the transaction back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>
    /// 幕墙表皮生成器 - 从实体面生成表皮图案
    /// </summary>
    public class CurtainFacadeGenerator
    {
        private readonly Document _document;
        private string _lastError = "";
        /// <summary>
        /// Created once per generator and never reseeded, so repeated Execute calls on one instance
        /// continue a single random sequence and the randomized patterns differ from run to run.
        /// </summary>
        private Random _random;

        /// <summary>
        /// Cleared at the start of every Execute call, so after a true result it is empty and after
        /// a false result it holds the reason.
        /// </summary>
        public string LastError => _lastError;

        public CurtainFacadeGenerator(Document doc)
        {
            _document = doc;
            _random = new Random();
        }

        /// <summary>
        /// Runs the whole pipeline: unit conversion, face lookup, pattern generation, filtering,
        /// transforming onto the face and creating the DirectShape. It returns true only after the
        /// transaction commits.
        /// </summary>
        public bool Execute(Wall wall, string patternType, double scaleMm, double depthMm, ElementId mullionTypeId)
        {
            _lastError = "";

            if (wall == null)
            {
                _lastError = "请先选择一个幕墙";
                return false;
            }

            // Revit stores lengths in feet, so millimetre inputs are divided by 304.8; for
            // example, scaleMm 609.6 becomes 2 ft.
            double scale = scaleMm / 304.8;
            double depth = depthMm / 304.8;

            using Transaction txn = new Transaction(_document, "AI幕墙表皮");
            // Start is outside the try, so an exception thrown while starting reaches the caller
            // instead of being written to LastError.
            txn.Start();

            try
            {
                // On failure this helper has already written LastError, so only the rollback is
                // left to do here.
                if (!GetSolidFaceGeometry(wall, out Face face, out Transform faceTransform, out double width, out double height))
                {
                    txn.RollBack();
                    return false;
                }

                var solids = new List<GeometryObject>();

                // An unrecognized pattern name falls back to the hexagon bump array, so the method
                // always produces some pattern.
                switch (patternType)
                {
                    case "凹凸板阵列":
                        solids = CreateBumpArray(width, height, scale, depth);
                        break;
                    case "波浪起伏":
                        solids = CreateWaveBumps(width, height, scale, depth);
                        break;
                    case "不规则镶板":
                        solids = CreateIrregularPanels(width, height, scale, depth);
                        break;
                    case "立体网格":
                        solids = CreateMeshLattice(width, height, scale, depth);
                        break;
                    case "模块化方块":
                        solids = CreateBlockArray(width, height, scale, depth);
                        break;
                    case "空间框架":
                        solids = CreateSpaceFrame(width, height, scale, depth);
                        break;
                    default:
                        solids = CreateBumpArray(width, height, scale, depth);
                        break;
                }

                if (solids == null || solids.Count == 0)
                {
                    _lastError = "生成表皮失败，请调整参数";
                    txn.RollBack();
                    return false;
                }

                var transformedSolids = new List<GeometryObject>();
                // Empty or zero-volume results from the generators are dropped before
                // transforming, because a DirectShape needs real solids.
                foreach (Solid solid in solids)
                {
                    if (solid == null) continue;
                    if (solid.Volume <= 0) continue;
                    transformedSolids.Add(SolidUtils.CreateTransformed(solid, faceTransform));
                }

                if (transformedSolids.Count == 0)
                {
                    _lastError = "几何体生成为空";
                    txn.RollBack();
                    return false;
                }

                // All pieces go into a single element, so the whole skin is selected and deleted
                // as one object.
                CreateDirectShape(transformedSolids, wall.Id);

                txn.Commit();
                return true;
            }
            catch (Exception ex)
            {
                _lastError = "发生错误: " + ex.Message + "\n" + ex.StackTrace;

                // Checking the state first avoids calling RollBack on a transaction that has
                // already committed or rolled back.
                if (txn.HasStarted() && !txn.HasEnded())
                {
                    txn.RollBack();
                }
                return false;
            }
        }

        /// <summary>
        /// Finds the face the skin is placed on and returns its extent along U and V plus the
        /// local-to-model transform. Returns false with LastError set when the wall has no solid or
        /// no suitable face.
        /// </summary>
        private bool GetSolidFaceGeometry(Wall wall, out Face surfaceFace, out Transform transform, out double width, out double height)
        {
            surfaceFace = null;
            transform = Transform.Identity;
            width = 0;
            height = 0;

            Options opts = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
            GeometryElement geomElem = wall.get_Geometry(opts);

            Solid targetSolid = null;
            // Only the first solid with positive volume is examined; any later solids are ignored.
            foreach (GeometryObject obj in geomElem)
            {
                if (obj is Solid solid && solid.Volume > 0)
                {
                    targetSolid = solid;
                    break;
                }
            }

            if (targetSolid == null)
            {
                _lastError = "几何体无效";
                return false;
            }

            Face bestFace = null;
            double bestFaceArea = -1;

            foreach (Face face in targetSolid.Faces)
            {
                if (face is PlanarFace planarFace)
                {
                    // |Z| < 0.1 keeps faces whose normal is within about 5.7° of horizontal, which
                    // means the face itself is near-vertical; tops and bottoms are excluded.
                    if (Math.Abs(planarFace.FaceNormal.Z) < 0.1)
                    {
                        // The comparison is strictly greater, so when two faces have equal area
                        // the first one found is kept.
                        if (face.Area > bestFaceArea)
                        {
                            bestFaceArea = face.Area;
                            bestFace = face;
                        }
                    }
                }
            }

            if (bestFace == null)
            {
                _lastError = "未找到立面";
                return false;
            }

            surfaceFace = bestFace;

            // The UV extents become the local width and height that every pattern fills, starting
            // from local (0,0).
            BoundingBoxUV bbox = bestFace.GetBoundingBox();
            width = bbox.Max.U - bbox.Min.U;
            height = bbox.Max.V - bbox.Min.V;

            if (surfaceFace is PlanarFace pf)
            {
                transform = Transform.Identity;
                // The origin is shifted to the (Min.U, Min.V) corner so that local (0,0,0) lands
                // on that corner of the face rather than on the face's own origin.
                transform.Origin = pf.Origin + pf.XVector.Multiply(bbox.Min.U) + pf.YVector.Multiply(bbox.Min.V);
                transform.BasisX = pf.XVector;
                transform.BasisY = pf.YVector;
                transform.BasisZ = pf.FaceNormal;
            }

            return true;
        }

        #region 六边形方案
        /// <summary>
        /// Hexagonal honeycomb. Each cell is a hollow hexagon ring, made by extruding an outer and
        /// an inner hexagon loop together along the normal by the full depth.
        /// </summary>
        private List<GeometryObject> CreateBumpArray(double width, double height, double scale, double depth)
        {
            var solids = new List<GeometryObject>();
            // With circumradius r = scale, a pointy-top hexagon is √3·r wide across its flats and
            // 2r tall. Rows step by 0.75 of that height (1.5r), so the cells nest. For scale 1 ft
            // that gives horizStep ≈ 1.732 and vertStep 1.5.
            double hexSize = scale * 2;
            double horizStep = Math.Sqrt(3) * scale;
            double vertStep = hexSize * 0.75;
            double depthTolerance = scale * 0.15;

            // The +2 adds spare columns and rows so the staggered grid still covers the far edges.
            // For example, width 10 ft and scale 1 give 5 + 2 = 7 columns.
            int cols = (int)(width / horizStep) + 2;
            int rows = (int)(height / vertStep) + 2;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    double x = col * horizStep;
                    // Odd rows shift by half a cell width, which gives the interlocking honeycomb
                    // layout.
                    if (row % 2 == 1)
                        x += horizStep / 2;
                    double y = row * vertStep;

                    // Centres up to one radius outside the face are still kept, so partial
                    // hexagons overhang all four edges.
                    if (x > -scale && x < width + scale && y > -scale && y < height + scale)
                    {
                        CurveLoop outerHex = CreateHexagon(new XYZ(x, y, 0), scale);
                        // The inner loop has radius 0.85·scale, so each ring is the band between
                        // the two hexagons; a scale of 1 ft leaves an open centre of radius 0.85
                        // ft.
                        CurveLoop innerHex = CreateHexagon(new XYZ(x, y, 0), scale - depthTolerance);

                        if (outerHex.HasPlane() && innerHex.HasPlane())
                        {
                            try
                            {
                                Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { outerHex, innerHex }, XYZ.BasisZ, depth);
                                solids.Add(solid);
                            }
                            catch { }
                        }
                    }
                }
            }

            return solids;
        }

        /// <summary>
        /// Builds a closed six-edge loop in the z = 0 plane. Its vertices lie at 30°, 90°, …, 330°,
        /// so a vertex points straight up (+Y) and the vertical sides are flat.
        /// </summary>
        private CurveLoop CreateHexagon(XYZ center, double radius)
        {
            var curves = new List<Curve>();
            for (int i = 0; i < 6; i++)
            {
                double angle1 = (60 * i + 30) * Math.PI / 180;
                double x1 = center.X + radius * Math.Cos(angle1);
                double y1 = center.Y + radius * Math.Sin(angle1);
                double angle2 = (60 * (i + 1) + 30) * Math.PI / 180;
                double x2 = center.X + radius * Math.Cos(angle2);
                double y2 = center.Y + radius * Math.Sin(angle2);
                Line line = Line.CreateBound(new XYZ(x1, y1, 0), new XYZ(x2, y2, 0));
                curves.Add(line);
            }
            return CurveLoop.Create(curves);
        }
        #endregion

        #region 波纹方案
        /// <summary>
        /// Despite the name, this produces randomly subdivided rectangles. Each cell is shrunk by a
        /// groove and extruded to a random height, which gives a stepped, uneven surface.
        /// </summary>
        private List<GeometryObject> CreateWaveBumps(double width, double height, double scale, double depth)
        {
            var solids = new List<GeometryObject>();
            var cells = new List<CellRect>();
            // The smallest cell size is held at 0.5 ft (152.4 mm), which limits how many cells the
            // recursion can create.
            if (scale < 0.5) scale = 0.5;

            SplitCellRecursive(new CellRect(0, 0, width, height), scale, cells, 0);
            // Each cell loses grooveWidth in width and in height, centred on the cell, which
            // leaves a gap of grooveWidth between neighbours.
            double grooveWidth = scale * 0.05;

            foreach (var cell in cells)
            {
                double baseWidth = cell.w - grooveWidth;
                double baseHeight = cell.h - grooveWidth;

                if (baseWidth > 0 && baseHeight > 0)
                {
                    double offsetX = cell.x + grooveWidth / 2;
                    double offsetY = cell.y + grooveWidth / 2;

                    // The extrusion ranges from 20% to 100% of depth; with depth 0.5 ft, a draw of
                    // 0.5 gives 0.5 × (0.2 + 0.4) = 0.3 ft.
                    double depthVariation = depth * (0.2 + 0.8 * _random.NextDouble());
                    CurveLoop outerLoop = new CurveLoop();
                    outerLoop.Append(Line.CreateBound(new XYZ(offsetX, offsetY, 0), new XYZ(offsetX + baseWidth, offsetY, 0)));
                    outerLoop.Append(Line.CreateBound(new XYZ(offsetX + baseWidth, offsetY, 0), new XYZ(offsetX + baseWidth, offsetY + baseHeight, 0)));
                    outerLoop.Append(Line.CreateBound(new XYZ(offsetX + baseWidth, offsetY + baseHeight, 0), new XYZ(offsetX, offsetY + baseHeight, 0)));
                    outerLoop.Append(Line.CreateBound(new XYZ(offsetX, offsetY + baseHeight, 0), new XYZ(offsetX, offsetY, 0)));

                    try
                    {
                        Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { outerLoop }, XYZ.BasisZ, depthVariation);
                        solids.Add(solid);
                    }
                    catch { }
                }
            }

            return solids;
        }

        /// <summary>
        /// Recursively cuts a rectangle into leaf cells and appends them to result. The depth
        /// argument is the recursion level, not an extrusion depth.
        /// </summary>
        private void SplitCellRecursive(CellRect rect, double minSize, List<CellRect> result, int depth)
        {
            // A rectangle is kept whole once either side is under twice the minimum size, or after
            // more than 8 levels, which caps the recursion depth.
            if (rect.w < minSize * 2 || rect.h < minSize * 2 || depth > 8)
            {
                result.Add(rect);
                return;
            }

            // From level 3 onwards each rectangle has about a 30% chance of staying whole, so cell
            // sizes vary across the face.
            if (depth > 2 && _random.NextDouble() > 0.7)
            {
                result.Add(rect);
                return;
            }

            // The longer side is cut at a random 30–70% point. A 10 × 4 ft face is therefore first
            // cut across its width, for example into 4.2 and 5.8 ft strips.
            if (rect.w > rect.h)
            {
                double splitRatio = 0.3 + 0.4 * _random.NextDouble();
                double newWidth = rect.w * splitRatio;
                SplitCellRecursive(new CellRect(rect.x, rect.y, newWidth, rect.h), minSize, result, depth + 1);
                SplitCellRecursive(new CellRect(rect.x + newWidth, rect.y, rect.w - newWidth, rect.h), minSize, result, depth + 1);
            }
            else
            {
                double splitRatio = 0.3 + 0.4 * _random.NextDouble();
                double newHeight = rect.h * splitRatio;
                SplitCellRecursive(new CellRect(rect.x, rect.y, rect.w, newHeight), minSize, result, depth + 1);
                SplitCellRecursive(new CellRect(rect.x, rect.y + newHeight, rect.w, rect.h - newHeight), minSize, result, depth + 1);
            }
        }
        #endregion

        #region 镶板方案
        /// <summary>
        /// Vertical fins along the face. Each fin is a narrow full-height rectangle centred on a
        /// multiple of scale and extruded to a depth set by a sine of its x position.
        /// </summary>
        private List<GeometryObject> CreateIrregularPanels(double width, double height, double scale, double depth)
        {
            var solids = new List<GeometryObject>();
            if (scale < 0.1) scale = 0.5;
            double panelWidth = scale * 0.15;

            // The count is floor(width/scale), and the loop includes it. A width of 3.5 with scale
            // 1 therefore gives fins at x = 0, 1, 2 and 3.
            int segments = (int)(width / scale);

            for (int i = 0; i <= segments; i++)
            {
                double x = i * scale;
                if (x > width) break;

                double waveY = Math.Sin(x * 2);
                // The depth runs from 40% to 100% of the input. At x = 1 ft, |sin 2| ≈ 0.909, so
                // the fin reaches about 0.945 × depth.
                double panelDepth = depth * (0.4 + 0.6 * Math.Abs(waveY));

                double baseX = x;
                // Fins are centred on x, so the first and last fins stick out half a fin width
                // past the face edges.
                double xLeft = baseX - panelWidth / 2;
                double xRight = baseX + panelWidth / 2;

                CurveLoop loop = new CurveLoop();
                loop.Append(Line.CreateBound(new XYZ(xLeft, 0, 0), new XYZ(xRight, 0, 0)));
                loop.Append(Line.CreateBound(new XYZ(xRight, 0, 0), new XYZ(xRight, height, 0)));
                loop.Append(Line.CreateBound(new XYZ(xRight, height, 0), new XYZ(xLeft, height, 0)));
                loop.Append(Line.CreateBound(new XYZ(xLeft, height, 0), new XYZ(xLeft, 0, 0)));

                try
                {
                    Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, panelDepth);
                    solids.Add(solid);
                }
                catch { }
            }

            return solids;
        }
        #endregion

        #region 网格方案
        /// <summary>
        /// A triangular grid of low pyramids. Each grid cell gives an upward triangle whose apex
        /// rises to the full depth and, except in the last column, a downward triangle whose apex
        /// rises to 70% of depth.
        /// </summary>
        private List<GeometryObject> CreateMeshLattice(double width, double height, double scale, double depth)
        {
            var solids = new List<GeometryObject>();
            if (scale < 0.1) scale = 0.5;
            // Rows step by the height of an equilateral triangle with side scale; for scale 1 that
            // is about 0.866.
            double vertStep = scale * Math.Sqrt(3) / 2;

            int cols = (int)(width / scale) + 2;
            int rows = (int)(height / vertStep) + 2;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    double x = col * scale;
                    if (row % 2 == 1) x += scale / 2;
                    double y = row * vertStep;

                    XYZ p1 = new XYZ(x, y, 0);
                    XYZ p2 = new XYZ(x + scale, y, 0);
                    XYZ p3 = new XYZ(x + scale / 2, y + vertStep, 0);
                    // The apex sits above the centroid of p1, p2 and p3, because (x + s/2, y +
                    // h/3) is the average of the three base points.
                    XYZ pFront = new XYZ(x + scale / 2, y + vertStep / 3, depth);

                    try
                    {
                        Solid tet = CreateTetrahedron(p1, p2, p3, pFront);
                        if (tet != null) solids.Add(tet);
                    }
                    catch { }

                    // The inverted triangle reaches half a cell to the right, so it is skipped in
                    // the last column.
                    if (col < cols - 1)
                    {
                        XYZ p4 = new XYZ(x + scale / 2, y + vertStep, 0);
                        XYZ p5 = new XYZ(x + scale * 1.5, y + vertStep, 0);
                        XYZ p6 = new XYZ(x + scale, y, 0);
                        // This is the centroid of p4, p6 and p5, since the mean of x is x + s and
                        // the mean of y is y + 2h/3, raised to 0.7·depth.
                        XYZ pBack = new XYZ(x + scale, y + vertStep * 2 / 3, depth * 0.7);

                        try
                        {
                            Solid tet2 = CreateTetrahedron(p4, p6, p5, pBack);
                            if (tet2 != null) solids.Add(tet2);
                        }
                        catch { }
                    }
                }
            }

            return solids;
        }

        /// <summary>
        /// Builds a closed four-face shell through TessellatedShapeBuilder. It returns the first
        /// built object when that object is a Solid and null otherwise, including when any
        /// exception is swallowed.
        /// </summary>
        private Solid CreateTetrahedron(XYZ p1, XYZ p2, XYZ p3, XYZ p4)
        {
            try
            {
                TessellatedShapeBuilder builder = new TessellatedShapeBuilder();
                builder.OpenConnectedFaceSet(true);

                var faceVertices1 = new List<XYZ> { p1, p3, p2 };
                builder.AddFace(new TessellatedFace(faceVertices1, ElementId.InvalidElementId));

                var faceVertices2 = new List<XYZ> { p1, p2, p4 };
                builder.AddFace(new TessellatedFace(faceVertices2, ElementId.InvalidElementId));

                var faceVertices3 = new List<XYZ> { p2, p3, p4 };
                builder.AddFace(new TessellatedFace(faceVertices3, ElementId.InvalidElementId));

                var faceVertices4 = new List<XYZ> { p3, p1, p4 };
                builder.AddFace(new TessellatedFace(faceVertices4, ElementId.InvalidElementId));

                builder.CloseConnectedFaceSet();
                builder.Target = TessellatedShapeBuilderTarget.AnyGeometry;
                // With AnyGeometry and Salvage the builder may return a mesh instead of a solid.
                // The `as Solid` cast then gives null, and the caller skips that piece.
                builder.Fallback = TessellatedShapeBuilderFallback.Salvage;
                builder.Build();

                TessellatedShapeBuilderResult result = builder.GetBuildResult();
                if (result.GetGeometricalObjects().Count > 0)
                {
                    return result.GetGeometricalObjects()[0] as Solid;
                }
            }
            catch { }

            return null;
        }
        #endregion

        #region 模块方案
        /// <summary>
        /// Running-bond blocks. Each brick is one scale wide and 0.3·scale tall, separated by a
        /// gap, and alternate courses shift by half a brick. Brick depth follows a sine of its
        /// position.
        /// </summary>
        private List<GeometryObject> CreateBlockArray(double width, double height, double scale, double depth)
        {
            var solids = new List<GeometryObject>();
            if (scale < 0.2) scale = 0.5;
            double vertStep = scale * 0.3;
            double gap = scale * 0.05;

            // Here cols counts the courses up the height and rows counts the bricks along the
            // width, and the loops below use them that way.
            int cols = (int)(height / vertStep) + 2;
            int rows = (int)(width / scale) + 2;

            for (int row = 0; row < cols; row++)
            {
                for (int col = 0; col < rows; col++)
                {
                    double x = col * scale;
                    if (row % 2 == 1) x += scale / 2;
                    double y = row * vertStep;

                    // Bricks may start up to one brick to the left of or below the face and end
                    // past its right or top edge, so the edges are covered with overhang.
                    if (x > -scale && x < width && y > -vertStep && y < height)
                    {
                        double waveIntensity = Math.Sin(x * 3 + y * 2);
                        // The sine maps to 0–1 and then to 30–100% of depth. Where sin(3x + 2y) =
                        // −1 the brick is 0.3·depth deep; where it is +1 the brick is the full
                        // depth.
                        double blockDepth = depth * (0.3 + 0.7 * (0.5 + 0.5 * waveIntensity));

                        CurveLoop loop = new CurveLoop();
                        // The block is inset by half the gap on each side. For scale 1 ft that
                        // gives 0.95 × 0.25 ft blocks with 0.05 ft joints.
                        double innerWidth = scale - gap;
                        double innerHeight = vertStep - gap;
                        double innerX = x + gap / 2;
                        double innerY = y + gap / 2;

                        loop.Append(Line.CreateBound(new XYZ(innerX, innerY, 0), new XYZ(innerX + innerWidth, innerY, 0)));
                        loop.Append(Line.CreateBound(new XYZ(innerX + innerWidth, innerY, 0), new XYZ(innerX + innerWidth, innerY + innerHeight, 0)));
                        loop.Append(Line.CreateBound(new XYZ(innerX + innerWidth, innerY + innerHeight, 0), new XYZ(innerX, innerY + innerHeight, 0)));
                        loop.Append(Line.CreateBound(new XYZ(innerX, innerY + innerHeight, 0), new XYZ(innerX, innerY, 0)));

                        try
                        {
                            solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, blockDepth));
                        }
                        catch { }
                    }
                }
            }

            return solids;
        }
        #endregion

        #region 格栅方案
        /// <summary>
        /// A diamond lattice. One family of strips runs at +45° and another at −45°, each strip is
        /// 0.15·scale wide, and every strip is extruded to the full depth as a separate solid that
        /// overlaps others at the crossings.
        /// </summary>
        private List<GeometryObject> CreateSpaceFrame(double width, double height, double scale, double depth)
        {
            var solids = new List<GeometryObject>();
            if (scale < 0.2) scale = 1;
            double railWidth = scale * 0.15;
            // Each family loops from −diagonalCount to diagonalCount − 1, giving 2·diagonalCount
            // strips. For width 10, height 4 and scale 1 that is 16, so 32 strips per family.
            int diagonalCount = (int)((width + height) / scale) + 2;

            // 第一组斜杆（向右上）
            for (int i = -diagonalCount; i < diagonalCount; i++)
            {
                double length = width + height;
                // The strip runs along (1,1), so (−1,1)/√2 is its in-plane perpendicular; half the
                // width is added and subtracted along it to get the four corners.
                XYZ railNormal = new XYZ(-1, 1, 0).Normalize();
                double offset = i * scale;

                // Each rail is a 45° strip starting below the face and ending above it. It extends
                // beyond the face and is not clipped.
                XYZ start = new XYZ(offset - height, -height, 0);
                // Start and end both lie on the line x − y = offset. Consecutive strips are
                // therefore scale apart along x and scale/√2 apart measured square to the strips.
                XYZ end = new XYZ(offset + length, length, 0);
                XYZ halfWidth = railNormal.Multiply(railWidth / 2);
                XYZ x1 = start - halfWidth;
                XYZ x2 = start + halfWidth;
                XYZ x3 = end + halfWidth;
                XYZ x4 = end - halfWidth;

                CurveLoop panelLoop = new CurveLoop();
                panelLoop.Append(Line.CreateBound(x1, x2));
                panelLoop.Append(Line.CreateBound(x2, x3));
                panelLoop.Append(Line.CreateBound(x3, x4));
                panelLoop.Append(Line.CreateBound(x4, x1));

                try
                {
                    solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { panelLoop }, XYZ.BasisZ, depth));
                }
                catch { }
            }

            // 第二组斜杆（向右下）
            for (int i = -diagonalCount; i < diagonalCount; i++)
            {
                double offset = i * scale;
                // This family runs along (1,−1), so (1,1)/√2 is its perpendicular.
                XYZ railNormal = new XYZ(1, 1, 0).Normalize();
                double length = width + height;

                // Both endpoints lie on x + y = offset + height, a −45° line reaching from above
                // the face to below it.
                XYZ start = new XYZ(offset - height, height * 2, 0);
                XYZ end = new XYZ(offset + length, height - length, 0);
                XYZ halfWidth = railNormal.Multiply(railWidth / 2);
                XYZ y1 = start - halfWidth;
                XYZ y2 = start + halfWidth;
                XYZ y3 = end + halfWidth;
                XYZ y4 = end - halfWidth;

                CurveLoop panelLoop = new CurveLoop();
                panelLoop.Append(Line.CreateBound(y1, y2));
                panelLoop.Append(Line.CreateBound(y2, y3));
                panelLoop.Append(Line.CreateBound(y3, y4));
                panelLoop.Append(Line.CreateBound(y4, y1));

                try
                {
                    solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { panelLoop }, XYZ.BasisZ, depth));
                }
                catch { }
            }

            return solids;
        }
        #endregion

        /// <summary>
        /// Must run inside the open transaction from Execute. The element is placed in the Walls
        /// category and takes the already-transformed solids as its shape.
        /// </summary>
        private void CreateDirectShape(List<GeometryObject> solids, ElementId hostId)
        {
            ElementId shapeCategoryId = new ElementId(BuiltInCategory.OST_Walls);

            DirectShape directShape = DirectShape.CreateElement(_document, shapeCategoryId);
            directShape.ApplicationId = "Tortabex";
            // A fresh GUID each time gives every generated skin its own ApplicationDataId, even
            // when it was made from the same wall.
            directShape.ApplicationDataId = Guid.NewGuid().ToString();
            directShape.SetShape(solids);
            directShape.Name = "表皮构件";
        }

        /// <summary>
        /// Axis-aligned rectangle in the face's local frame: x and y give its lower-left corner,
        /// and w and h give its size in feet.
        /// </summary>
        private struct CellRect
        {
            public double x, y, w, h;
            public CellRect(double xx, double yy, double ww, double hh)
            {
                x = xx; y = yy; w = ww; h = hh;
            }
        }
    }
}
