using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex;

// Small box solids built from the face's UV basis rather than Revit's
// axes, so the blocks follow the face whatever its orientation.

public static class ImageToBlocksMeshBuilder
{
    /// Minimum block edge length in feet.
    private const double MinEdgeLength = 0.003;

    /// <summary>
    /// Returns one solid per cell; cells may be any subset of the grid, and an empty or null list
    /// yields an empty list.
    /// </summary>
    public static List<GeometryObject> BuildMeshChunks(
        FaceUvBasis basis,
        double uMapMin, double uMapMax,
        double vMapMin, double vMapMax,
        int blocksX, int blocksY,
        double thickness,
        IReadOnlyList<(int col, int row)> cells,
        ElementId materialId,
        bool randomizeThickness = false,
        double minThicknessFeet = 0.0,
        Func<int, int, double> cellThickness = null)   // optional per-(col,row) thickness
    {
        // output as geometry chunks
        var chunks = new List<GeometryObject>();
        if (cells == null || cells.Count == 0) return chunks;

        // Normalize the face normal once
        XYZ n = basis.Normal.Normalize();

        // Thickness of the extrusion
        double minThickness = Math.Max(MinEdgeLength, minThicknessFeet);
        // Depth is never below 0.003 ft or the caller's minimum, because zero-depth extrusions
        // fail.
        double depth = Math.Max(thickness, minThickness);

        // Grid geometry
        double uMapRange = uMapMax - uMapMin;
        double vMapRange = vMapMax - vMapMin;
        // Zero or negative block counts are treated as 1 to avoid division by zero.
        double uPerBlock = uMapRange / Math.Max(blocksX, 1); // Min 1 for Div
        double vPerBlock = vMapRange / Math.Max(blocksY, 1);

        // Half-extents
        double halfU = uPerBlock * 0.5;
        double halfV = vPerBlock * 0.5;

        int skipped = 0;

        foreach (var (col, row) in cells)
        {
            try
            {
                // UV Center
                double uCenter = uMapMin + (col + 0.5) * uPerBlock;
                // Cell (0,0) sits at the UV minimum corner; rows advance along V and columns along
                // U.
                double vCenter = vMapMin + (row + 0.5) * vPerBlock;

                // 3D layout
                XYZ bl = basis.EvaluateUv(uCenter - halfU, vCenter - halfV);
                XYZ br = basis.EvaluateUv(uCenter + halfU, vCenter - halfV);
                XYZ tr = basis.EvaluateUv(uCenter + halfU, vCenter + halfV);
                XYZ tl = basis.EvaluateUv(uCenter - halfU, vCenter + halfV);

                // Skip Flats
                if (bl.DistanceTo(br) < MinEdgeLength ||
                    bl.DistanceTo(tl) < MinEdgeLength)
                {
                    skipped++;
                    continue;
                }

                // Curveloop
                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(bl, br));
                loop.Append(Line.CreateBound(br, tr));
                loop.Append(Line.CreateBound(tr, tl));
                loop.Append(Line.CreateBound(tl, bl));

                // Toggle for Thickness 
                double t = (cellThickness != null)
                    ? Math.Max(minThickness, cellThickness(col, row))   // per-block value from image logic
                    : (randomizeThickness && depth > minThickness
                        ? ImageToBlocksVision.DepthFor(row * blocksX + col, minThickness, depth, true)
                        : depth);

                // Extrudes along the face normal, so blocks stand out from the face whatever its
                // orientation.
                Solid ex = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop }, n, t);

                if (ex != null && ex.Volume > 0)
                    chunks.Add(ex);
            }
            catch (Exception)
            {
                skipped++;
                continue;
            }
        }

        return chunks;
    }
}
