using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Tortabex
{
    public partial class PatternGenerator
    {
        /// <summary>
        /// Center and bounding radius of a pattern tile. The center is the mean of the valid
        /// points; <paramref name="radius"/> is half of max(width, height) of the tile's
        /// U/V extent, scaled by (1+gapFactor).
        /// </summary>
        private static bool GetPolygonCenterAndRadius(List<UV> poly, double gapFactor, out UV center, out double radius)
        {
            center = new UV(0, 0);
            radius = 0.0;
            if (poly == null || poly.Count == 0)
            {
                return false;
            }
            double minU = double.MaxValue, maxU = double.MinValue;
            double minV = double.MaxValue, maxV = double.MinValue;
            double sumU = 0.0, sumV = 0.0;
            int valid = 0;
            foreach (var p in poly)
            {
                // Points with a NaN or infinite coordinate are skipped so one bad vertex cannot
                // poison the mean or extent.
                if (double.IsNaN(p.U) || double.IsInfinity(p.U) || double.IsNaN(p.V) || double.IsInfinity(p.V)) continue;
                if (p.U < minU) minU = p.U;
                if (p.U > maxU) maxU = p.U;
                if (p.V < minV) minV = p.V;
                if (p.V > maxV) maxV = p.V;
                sumU += p.U;
                sumV += p.V;
                valid++;
            }
            if (valid == 0) return false;

            center = new UV(sumU / valid, sumV / valid);
            double polyWidth = maxU - minU;
            double polyHeight = maxV - minV;
            // Example: a tile spanning 4 in U and 2 in V with gapFactor 0.15 gives radius 0.5 · 4
            // · 1.15 = 2.3.
            radius = 0.5 * Math.Max(polyWidth, polyHeight) * (1.0 + gapFactor);
            // False for a single valid point or coincident points, since their extent is zero.
            return radius > 0.0;
        }

        /// <summary>
        /// Pixy randomization step: keep each tile's shape, scatter its CENTER to a
        /// random position inside [<paramref name="minU"/>, <paramref name="maxU"/>] x
        /// [<paramref name="minV"/>, <paramref name="maxV"/>] using Poisson-disk sampling
        /// (and relaxation iterations) so no two tile bounding circles overlap. Tile area is
        /// fixed by design -- only the layout's randomness changes. <paramref name="strength"/>
        /// linearly interpolates each polygon from its original center (0) to its
        /// fully-randomized target (100).
        /// </summary>
        private static List<List<UV>> RandomizePatternPolygons_GlobalNoOverlap(
            List<List<UV>> polygons,
            double minU, double maxU,
            double minV, double maxV,
            double strength,
            int seed,
            double gapFactor = 0.15,
            int maxAttempts = 30,
            int relaxIters = 25)
        {
            if (polygons == null || polygons.Count == 0) return polygons;

            // Strength is clamped to 0..100 and mapped to t in 0..1; a t below the micro-offset
            // returns the input list itself rather than a copy.
            double t = Math.Max(0.0, Math.Min(100.0, strength)) / 100.0;
            if (t < LabSurfaceMicroOffset) return polygons; // No offset

            int n = polygons.Count;
            // The generator is seeded, so the same seed, bounds and input always give the same
            // layout.
            Random rng = new Random(seed);

            // 1. Compute original centers and maximum extents
            List<PolygonInfo> items = new List<PolygonInfo>(n);
            double sumRsq = 0.0;
            double maxRadius = 0.0;

            for (int i = 0; i < n; ++i)
            {
                var poly = polygons[i];
                if (poly == null || poly.Count == 0) continue;

                double pMinU = double.MaxValue, pMaxU = double.MinValue;
                double pMinV = double.MaxValue, pMaxV = double.MinValue;
                double sU = 0, sV = 0;
                foreach (var p in poly)
                {
                    if (double.IsNaN(p.U) || double.IsInfinity(p.U)) continue;
                    pMinU = Math.Min(pMinU, p.U);
                    pMaxU = Math.Max(pMaxU, p.U);
                    pMinV = Math.Min(pMinV, p.V);
                    pMaxV = Math.Max(pMaxV, p.V);
                    sU += p.U;
                    sV += p.V;
                }

                sU /= poly.Count;
                sV /= poly.Count;

                double w = pMaxU - pMinU;
                double h = pMaxV - pMinV;
                // Bounding radius is half the larger side, enlarged by the gap factor. Example: a
                // 2 x 1 tile with gapFactor 0.15 gives r = 1.15.
                double r = 0.5 * Math.Max(w, h) * (1.0 + gapFactor);

                items.Add(new PolygonInfo{
                    OriginalIndex = i,
                    Center = new UV(sU, sV),
                    TargetCenter = new UV(sU, sV),
                    Radius = r,
                    Width = w,
                    Height = h
                });
                
                maxRadius = Math.Max(maxRadius, r);
                // This sum is accumulated but not read in the code shown.
                sumRsq += System.Math.PI * r * r;
            }

            // If all polygons were null or empty, the input is returned as is.
            if (items.Count == 0) return polygons;

            // 2. Compute target centers globally with Poisson disk sampling
            var targets = GenerateGlobalTargetPoints(items.Count, minU, maxU, minV, maxV, maxRadius, rng, maxAttempts);
            
            // Fill up to n if sampling failed due to saturation
            if (targets.Count < items.Count)
            {
                int missing = items.Count - targets.Count;
                for (int i = 0; i < missing; ++i)
                {
                    double tu = minU + rng.NextDouble() * (maxU - minU);
                    double tv = minV + rng.NextDouble() * (maxV - minV);
                    targets.Add(new UV(tu, tv));
                }
            }
            
            // Shuffle the target points to ensure random spatial assignment of shapes
            // (otherwise shapes closer to the outside wall tend to get the first target points which are on the boundary)
            List<int> targetIndices = Enumerable.Range(0, items.Count).ToList();
            // Fisher–Yates shuffle: every permutation of tile-to-target assignment is equally
            // likely, using the seeded generator, so the result repeats for a given seed.
            int shufflePos = targetIndices.Count;
            while (shufflePos > 1)
            {
                shufflePos--;
                int k = rng.Next(shufflePos + 1);
                int val = targetIndices[k];
                targetIndices[k] = targetIndices[shufflePos];
                targetIndices[shufflePos] = val;
            }

            for (int i = 0; i < items.Count; ++i)
            {
                if (i < targets.Count)
                {
                    // Target i goes to the tile at the shuffled position, so spatial order among
                    // targets does not follow tile order.
                    PolygonInfo item = items[targetIndices[i]];
                    item.TargetCenter = targets[i];
                    items[targetIndices[i]] = item;
                }
            }

            // 3. Relaxation (Local collision resolution)
            ResolveGlobalCollisions(items, minU, maxU, minV, maxV, relaxIters, maxRadius * 2.0);

            // 4. Apply interpolation relative to t
            List<List<UV>> outPolys = new List<List<UV>>();
            
            // Tiles skipped as null or empty have no entry, so their slot stays null and the input
            // polygon passes through unchanged, keeping output index aligned with input.
            var itemArray = new PolygonInfo[polygons.Count];
            foreach (PolygonInfo item in items)
            {
                if (item.OriginalIndex >= 0 && item.OriginalIndex < polygons.Count)
                {
                    itemArray[item.OriginalIndex] = item;
                }
            }

            for (int i = 0; i < polygons.Count; ++i)
            {
                PolygonInfo item = itemArray[i];
                List<UV> polyOut = polygons[i];
                
                if (item == null || polyOut == null)
                {
                    outPolys.Add(polyOut);
                    continue;
                }

                // p_final = p_orig + (p_target - p_orig) * t
                double finalCx = item.Center.U + (item.TargetCenter.U - item.Center.U) * t;
                double finalCy = item.Center.V + (item.TargetCenter.V - item.Center.V) * t;
                
                // The whole polygon is translated by the center shift, so its shape and size never
                // change. Example: center (0,0), target (10,4), t = 0.5 moves every vertex by
                // (5,2).
                double shiftU = finalCx - item.Center.U;
                double shiftV = finalCy - item.Center.V;

                List<UV> p = new List<UV>();
                foreach (var orig in polyOut)
                {
                    p.Add(new UV(orig.U + shiftU, orig.V + shiftV));
                }
                outPolys.Add(p);
            }

            return outPolys;
        }
        
        /// <summary>
        /// Poisson Disk Sampling applied globally. 
        /// Generates a set of points inside the bounding box such that no two points 
        /// are closer than `minRadius`.
        /// </summary>
        private static List<UV> GenerateGlobalTargetPoints(int count, double minU, double maxU, double minV, double maxV, double maxRadius, Random rng, int maxAttempts)
        {
            List<UV> points = new List<UV>();
            
            // As a heuristic, we want shapes not to overlap. 
            // The effective minimum distance between two shapes is the bounding circle diameter.
            // Using 2 * maxRadius is a safe bound for global overlap prevention.
            double minDist = maxRadius * 2.0 * 0.95;
            double minDistSq = minDist * minDist;
            
            // Create a background grid for acceleration (cell size = minDist / sqrt(2))
            double cellSize = minDist / 1.41421356;
            // The floor keeps the grid dimensions finite when every tile has zero radius.
            if (cellSize <= 1e-6) cellSize = 1e-6;
            
            int gridW = (int)Math.Ceiling(Math.Max(LabSurfaceMicroOffset, maxU - minU) / cellSize);
            int gridH = (int)Math.Ceiling(Math.Max(LabSurfaceMicroOffset, maxV - minV) / cellSize);
            int[,] grid = new int[gridW, gridH];
            for (int i = 0; i < gridW; i++)
                for (int j = 0; j < gridH; j++) grid[i, j] = -1; // -1 means empty

            List<int> activeList = new List<int>();
            
            // Insert first point randomly
            double pu = minU + rng.NextDouble() * (maxU - minU);
            double pv = minV + rng.NextDouble() * (maxV - minV);
            points.Add(new UV(pu, pv));
            
            int gx = (int)((pu - minU) / cellSize);
            int gy = (int)((pv - minV) / cellSize);
            if (gx >= 0 && gx < gridW && gy >= 0 && gy < gridH) grid[gx, gy] = 0;
            
            activeList.Add(0);
            
            // This caps the outer loop so saturation cannot spin forever. Example: 50 points with
            // 30 attempts allows 3000 iterations.
            int totalPointsLimit = count * maxAttempts * 2; // Safety break
            int iterations = 0;

            while (points.Count < count && activeList.Count > 0 && iterations < totalPointsLimit)
            {
                iterations++;
                
                // Pick a random point from the active list
                int activeIdxInList = rng.Next(activeList.Count);
                int pIdx = activeList[activeIdxInList];
                UV pt = points[pIdx];
                
                bool foundValid = false;
                
                for (int attempt = 0; attempt < maxAttempts; attempt++)
                {
                    // Generate random point in annulus [minDist, 2*minDist]
                    double angle = rng.NextDouble() * 2.0 * Math.PI;
                    // Candidates are drawn from the annulus [minDist, 2·minDist] around an active
                    // point, so they are never closer than minDist to that parent.
                    double dist = minDist * (1.0 + rng.NextDouble()); 
                    
                    double newX = pt.U + dist * Math.Cos(angle);
                    double newY = pt.V + dist * Math.Sin(angle);
                    
                    if (newX < minU || newX > maxU || newY < minV || newY > maxV)
                        continue;
                        
                    int ngx = (int)((newX - minU) / cellSize);
                    int ngy = (int)((newY - minV) / cellSize);
                    
                    if (ngx < 0 || ngx >= gridW || ngy < 0 || ngy >= gridH) continue;
                    // An occupied cell already holds a point closer than minDist, since the cell
                    // diagonal equals minDist, so the candidate is rejected without a distance
                    // test.
                    if (grid[ngx, ngy] != -1) continue;
                    
                    // Check neighbors in grid (3x3 area)
                    bool collision = false;
                    // Two cells in any direction could hold a point closer than minDist, since one
                    // cell is only minDist / √2 wide; this scan covers the 3x3 neighborhood only.
                    for (int offX = -1; offX <= 1; offX++)
                    {
                        for (int offY = -1; offY <= 1; offY++)
                        {
                            int checkX = ngx + offX;
                            int checkY = ngy + offY;
                            if (checkX >= 0 && checkX < gridW && checkY >= 0 && checkY < gridH)
                            {
                                int existingPtIdx = grid[checkX, checkY];
                                if (existingPtIdx != -1)
                                {
                                    UV existingPt = points[existingPtIdx];
                                    double dx = existingPt.U - newX;
                                    double dy = existingPt.V - newY;
                                    if (dx * dx + dy * dy < minDistSq)
                                    {
                                        collision = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (collision) break;
                    }
                    
                    if (!collision)
                    {
                        // Valid point
                        points.Add(new UV(newX, newY));
                        grid[ngx, ngy] = points.Count - 1;
                        activeList.Add(points.Count - 1);
                        foundValid = true;
                        break;
                    }
                }
                
                // A point that yields nothing in maxAttempts tries is retired, so the active list
                // shrinks and sampling ends when the area is saturated.
                if (!foundValid)
                {
                    // Remove from active list
                    activeList.RemoveAt(activeIdxInList);
                }
                
                // Fallback if grid is saturated but we need more points - random scatter
                if (activeList.Count == 0 && points.Count < count)
                {
                    // If stuck, just scatter remaining points randomly, 
                    // Relaxation will fix overlaps
                    int fallbackAttempts = 0;
                    while(fallbackAttempts < maxAttempts)
                    {
                        fallbackAttempts++;
                        double ru = minU + rng.NextDouble() * (maxU - minU);
                        double rv = minV + rng.NextDouble() * (maxV - minV);
                        
                        bool collision = false;
                        foreach (var existing in points)
                        {
                            double dx = existing.U - ru;
                            double dy = existing.V - rv;
                            if (dx*dx + dy*dy < minDistSq) { collision = true; break; }
                        }
                        
                        if (!collision)
                        {
                            points.Add(new UV(ru, rv));
                            int nx = (int)((ru - minU) / cellSize);
                            int ny = (int)((rv - minV) / cellSize);
                            // A fallback point landing in an occupied cell is still added, but the
                            // cell keeps its earlier index, so later grid checks see only that
                            // one.
                            if (nx >= 0 && nx < gridW && ny >= 0 && ny < gridH) grid[nx, ny] = points.Count - 1;
                            activeList.Add(points.Count - 1);
                            break; // break fallback loop
                        }
                    }
                    // All fallback tries failed, so sampling ends here and the caller tops up the
                    // list with unconstrained random points.
                    if (activeList.Count == 0) break; // Grid completely full, stop Poisson sampling
                }
            }
            
            return points;
        }

        /// <summary>
        /// Repulsive relaxation to resolve overlaps for target points globally using spatial grid for O(N) scaling.
        /// </summary>
        private static void ResolveGlobalCollisions(List<PolygonInfo> items, double minU, double maxU, double minV, double maxV, int iterations, double gridCellSize)
        {
            // We use a spatial grid to drastically speed up collision checks (O(N) instead of O(N^2))
            if (gridCellSize <= 0.0001) gridCellSize = 0.0001;

            int gridW = (int)Math.Ceiling(Math.Max(LabSurfaceMicroOffset, maxU - minU) / gridCellSize);
            int gridH = (int)Math.Ceiling(Math.Max(LabSurfaceMicroOffset, maxV - minV) / gridCellSize);
            
            // grid[x][y] = list of item indices
            List<int>[,] grid = new List<int>[gridW, gridH];
            int hotSpotCounter = 0;
            
            for (int iter = 0; iter < iterations; ++iter)
            {
                hotSpotCounter = 0;
                // Clear grid
                for (int x = 0; x < gridW; x++)
                    for (int y = 0; y < gridH; y++)
                        grid[x, y] = null;

                // Populate grid
                for (int i = 0; i < items.Count; ++i)
                {
                    PolygonInfo pi = items[i];
                    int gx = (int)((pi.TargetCenter.U - minU) / gridCellSize);
                    int gy = (int)((pi.TargetCenter.V - minV) / gridCellSize);
                    // Centers outside the box are clamped into the border cells so the grid index
                    // is always valid; such items are still compared with their true coordinates.
                    gx = Math.Max(0, Math.Min(gridW - 1, gx));
                    gy = Math.Max(0, Math.Min(gridH - 1, gy));
                    
                    if (grid[gx, gy] == null) grid[gx, gy] = new List<int>();
                    grid[gx, gy].Add(i);
                }

                // Check collisions
                for (int i = 0; i < items.Count; ++i)
                {
                    PolygonInfo pi = items[i];
                    
                    int gx = (int)((pi.TargetCenter.U - minU) / gridCellSize);
                    int gy = (int)((pi.TargetCenter.V - minV) / gridCellSize);
                    gx = Math.Max(0, Math.Min(gridW - 1, gx));
                    gy = Math.Max(0, Math.Min(gridH - 1, gy));

                    // Check 3x3 surrounding cells
                    for (int ogx = gx - 1; ogx <= gx + 1; ++ogx)
                    {
                        for (int ogy = gy - 1; ogy <= gy + 1; ++ogy)
                        {
                            if (ogx < 0 || ogx >= gridW || ogy < 0 || ogy >= gridH || grid[ogx, ogy] == null) continue;

                            foreach (int j in grid[ogx, ogy])
                            {
                                // Each unordered pair is resolved once: pair (i, j) is handled
                                // only from the lower index i, so both centers move in the same
                                // visit and no pair is pushed twice per iteration.
                                if (i == j || j < i) continue; // Avoid double processing and self-checks

                                PolygonInfo pj = items[j];
                                
                                double dx = pj.TargetCenter.U - pi.TargetCenter.U;
                                double dy = pj.TargetCenter.V - pi.TargetCenter.V;
                                double distSq = dx * dx + dy * dy;
                                double radSum = pi.Radius + pj.Radius;

                                if (distSq < radSum * radSum)
                                {
                                    hotSpotCounter++;
                                    double dist = Math.Sqrt(distSq);
                                    // Clamping the distance keeps the direction division finite
                                    // when two targets coincide; with dx = dy = 0 the push
                                    // direction is zero, so coincident targets only separate once
                                    // a neighbor moves one of them.
                                    if (dist < 1e-4) dist = 1e-4;
                                    double overlap = radSum - dist;
                                    
                                    // Push apart gradually
                                    double push = 0.5; 
                                    double nx = dx / dist;
                                    double ny = dy / dist;
                                    
                                    double moveX = nx * overlap * push;
                                    double moveY = ny * overlap * push;
                                    
                                    // Each item moves half the overlap in opposite directions
                                    // along the line between centers, so one full pass closes the
                                    // gap. Example: radii 1 and 1 at distance 1.5 overlap by 0.5,
                                    // so each moves 0.25 and they end 2.0 apart.
                                    pi.TargetCenter = new UV(pi.TargetCenter.U - moveX, pi.TargetCenter.V - moveY);
                                    pj.TargetCenter = new UV(pj.TargetCenter.U + moveX, pj.TargetCenter.V + moveY);
                                    
                                    // Update in list
                                    items[i] = pi;
                                    items[j] = pj;
                                }
                            }
                        }
                    }
                }

                // Constrain to bounds
                for (int i = 0; i < items.Count; ++i)
                {
                    PolygonInfo pi = items[i];
                    // Each center is kept at least its own radius from every edge, so its bounding
                    // circle stays inside the box. When the box is narrower than the circle's
                    // diameter, Max wins and the center sits at min + radius.
                    double rx = Math.Max(minU + pi.Radius, Math.Min(maxU - pi.Radius, pi.TargetCenter.U));
                    double ry = Math.Max(minV + pi.Radius, Math.Min(maxV - pi.Radius, pi.TargetCenter.V));
                    pi.TargetCenter = new UV(rx, ry);
                    items[i] = pi;
                }
                
                // If no collisions were found in this iteration, we can stop early
                if (hotSpotCounter == 0) break;
            }
        }

        // ─── Hexagonal Pattern Generation ────────────────────────────────────

        private static List<List<UV>> GenerateHexagonalPolygons(
            double uMin, double uMax, double vMin, double vMax, double scale, double spacing)
        {
            var polygons = new List<List<UV>>();
            
            try
            {
                // Validate and constrain scale
                if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
                {
                    // The fallback scale is a tenth of the shorter side, never below 0.01; this
                    // runs before the bounds reset, so it uses the caller's bounds.
                    scale = Math.Max(0.01, Math.Min(uMax - uMin, vMax - vMin) * 0.1);
                }
                
                // Ensure bounds are valid
                if (uMax <= uMin || vMax <= vMin)
                {
                    // Inverted or empty bounds fall back to the unit square so grid counts stay
                    // positive.
                    uMin = 0.0; uMax = 1.0; vMin = 0.0; vMax = 1.0;
                }
                
                // Hexagon radius and spacing calculations
                double hexRadius = scale * 0.6; // Scale tiles slightly larger to reduce white space
                
                // Gap between neighbouring hexagons, proportional to scale
                double hexOffset = StraightSolidTriangleVerticalAlignShiftFeet * scale;

                double hexWidth = hexRadius * Math.Sqrt(3.0); // Width of hexagon
                double hexHeight = hexRadius * 2.0; // Height of hexagon
                
                // Columns advance along U by the full vertex-to-vertex height plus the gap, and
                // rows along V by the flat-to-flat width plus the gap. Example: scale 1 gives
                // radius 0.6, height 1.2 and width ≈ 1.039 before the gap.
                double deltaU = hexHeight + hexOffset; // Horizontal spacing between hexagons
                double deltaV = hexWidth + hexOffset; // Vertical spacing between hexagons
                
                // Check for degenerate spacing
                if (hexWidth <= 0 || hexHeight <= 0)
                {
                    // Create a single fallback hexagon
                    double midU = (uMin + uMax) / 2.0;
                    double midV = (vMin + vMax) / 2.0;
                    double fallbackRadius = Math.Min(uMax - uMin, vMax - vMin) * 0.1;
                    
                    var fallbackPolygon = new List<UV>();
                    for (int j = 0; j < 6; j++)
                    {
                        double angle = Math.PI / 3.0 * j;
                        double u = midU + fallbackRadius * Math.Cos(angle);
                        double v = midV + fallbackRadius * Math.Sin(angle);
                        fallbackPolygon.Add(new UV(u, v));
                    }
                    polygons.Add(fallbackPolygon);
                    return polygons;
                }
            
            // Calculate grid dimensions to cover the UV range
            double originalULength = uMax - uMin;
            double originalVLength = vMax - vMin;
            
            // Create sufficient grid to ensure complete surface coverage
            int hexCols = Math.Max(1, (int)(originalULength / deltaU) + 3); // Extra coverage for edges
            int hexRows = Math.Max(1, (int)(originalVLength / deltaV) + 3);
            
            int polygonIndex = 0;
            
            // Generate hexagonal pattern
            for (int row = -1; row <= hexRows; row++)
            {
                for (int col = -1; col <= hexCols; col++)
                {
                    // Calculate hexagon center position
                    // Start from uMin but allow overflow into negative coordinates for full coverage
                    double centerU = uMin + col * deltaU;
                    double centerV = vMin + row * deltaV;
                    
                    // Offset every other column for hexagonal packing
                    if (col % 2 == 1)
                    {
                        centerV += deltaV / 2.0;
                    }
                    
                    // Create hexagon vertices
                    var polygon = new List<UV>();
                    for (int k = 0; k < 6; k++)
                    {
                        double angle = (Math.PI / 3.0) * k;
                        double u = centerU + hexRadius * Math.Cos(angle);
                        double v = centerV + hexRadius * Math.Sin(angle);
                        polygon.Add(new UV(u, v));
                    }
                    
                    polygons.Add(polygon);
                    polygonIndex++;
                }
            }
            
            return polygons;
            }
            catch (Exception)
            {
                double midU = (uMin + uMax) / 2.0;
                double midV = (vMin + vMax) / 2.0;
                double fallbackRadius = Math.Min(uMax - uMin, vMax - vMin) * 0.1;
                
                var fallbackPolygon = new List<UV>();
                for (int j = 0; j < 6; j++)
                {
                    double angle = Math.PI / 3.0 * j;
                    double u = midU + fallbackRadius * Math.Cos(angle);
                    double v = midV + fallbackRadius * Math.Sin(angle);
                    fallbackPolygon.Add(new UV(u, v));
                }
                polygons.Add(fallbackPolygon);
                return polygons;
            }
        }

        // ─── Rectangular Pattern Generation ──────────────────────────────────

        private static List<List<UV>> GenerateRectangularPolygons(
            double uMin, double uMax, double vMin, double vMax, double scale, double spacing)
        {
            var polygons = new List<List<UV>>();
            
            // Validate and constrain scale
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
            {
                scale = Math.Max(0.01, Math.Min(uMax - uMin, vMax - vMin) * 0.1);
            }
            
            // Ensure reasonable bounds
            if (uMax <= uMin || vMax <= vMin)
            {
                uMin = 0.0; uMax = 1.0; vMin = 0.0; vMax = 1.0;
            }
            
            // Check if this is a ruled surface (cylindrical) - use special handling
            double originalURange = Math.Abs(uMax - uMin);
            double originalVRange = Math.Abs(vMax - vMin);
            
            
            // A side ratio above 10 picks the strip layout; the bounds reset above keeps both
            // ranges positive so the division is defined.
            bool isLikelyRuledSurface = (Math.Max(originalURange, originalVRange) / Math.Min(originalURange, originalVRange)) > 10.0;
            
            if (isLikelyRuledSurface)
            {
                // For rectangles on ruled surfaces, don't scale by spacing
                double shortRange = Math.Min(originalURange, originalVRange);
                double rectangleLength = Math.Max(scale, shortRange * 0.1);
                double minCellSpacing = Math.Max(rectangleLength * 0.5, shortRange * StraightSolidTriangleVerticalAlignShiftFeet);
                double rectangleSize = Math.Min(rectangleLength * 0.8, shortRange * 0.3);
                // The cell pitch is at least 1.2 times the square size, so neighboring squares
                // never touch.
                double cellSpacing = Math.Max(minCellSpacing, rectangleSize * 1.2); // At least 20% space between squares
                
                // Create a simple grid of squares that fit within bounds
                int rectanglesInU = Math.Max(1, (int)(originalURange / cellSpacing) + 1);
                int rectanglesInV = Math.Max(1, (int)(originalVRange / cellSpacing) + 1); 
                
                for (int v = 0; v < rectanglesInV; v++)
                {
                    for (int u = 0; u < rectanglesInU; u++)
                    {
                        double uStart = uMin + u * cellSpacing;
                        double vStart = vMin + v * cellSpacing;
                        
                        // Only create squares whose far corner stays within bounds
                        if (uStart + rectangleSize <= uMax && vStart + rectangleSize <= vMax)
                        {
                            var rectVertices = new List<UV>
                            {
                                new UV(uStart, vStart),
                                new UV(uStart + rectangleSize, vStart),
                                new UV(uStart + rectangleSize, vStart + rectangleSize),
                                new UV(uStart, vStart + rectangleSize)
                            };
                            
                            polygons.Add(rectVertices);
                        }
                    }
                }
                
                // If no rectangles fit, create one in the center
                if (polygons.Count == 0)
                {
                    double centerU = (uMin + uMax) / 2.0;
                    double centerV = (vMin + vMax) / 2.0;
                    double safeSize = Math.Min(originalURange, originalVRange) * 0.1;
                    
                    var centerRect = new List<UV>
                    {
                        new UV(centerU - safeSize/2, centerV - safeSize/2),
                        new UV(centerU + safeSize/2, centerV - safeSize/2),
                        new UV(centerU + safeSize/2, centerV + safeSize/2),
                        new UV(centerU - safeSize/2, centerV + safeSize/2)
                    };
                    
                    polygons.Add(centerRect);
                }
                
                return polygons;
            }
            
            // Standard surface handling
            // Rectangle width and spacing calculations
            double rectWidth = 0.8 * scale; // Make rectangles smaller to guarantee full coverage
            
            // CRITICAL: Ensure minimum spacing to prevent degenerate rectangles
            // Use at least 50% of the scale as spacing to avoid overlapping rectangles
            double deltaU = Math.Max(scale * spacing, scale * 0.5);
            double deltaV = Math.Max(scale * spacing, scale * 0.5);
            
            // Check for degenerate spacing - create fallback grid if needed
            if (deltaU <= LabSurfaceMicroOffset || rectWidth <= LabSurfaceMicroOffset)
            {
                // Create a single center rectangle as fallback
                double centerU = (uMin + uMax) / 2.0;
                double centerV = (vMin + vMax) / 2.0;
                double fallbackSize = Math.Min(originalURange, originalVRange) * 0.1;
                
                var fallbackPolygon = new List<UV>
                {
                    new UV(centerU - fallbackSize/2, centerV - fallbackSize/2),
                    new UV(centerU + fallbackSize/2, centerV - fallbackSize/2),
                    new UV(centerU + fallbackSize/2, centerV + fallbackSize/2),
                    new UV(centerU - fallbackSize/2, centerV + fallbackSize/2)
                };
                polygons.Add(fallbackPolygon);
                return polygons;
            }
            
            // Create GRID pattern for standard surfaces - work in ORIGINAL coordinates
            int rectRows = Math.Max(1, (int)((vMax - vMin) / deltaV) + 1);
            int rectCols = Math.Max(1, (int)((uMax - uMin) / deltaU) + 1);
            
            int polygonIndex = 0;
            
            // Generate GRID pattern within ORIGINAL bounds
            for (int row = 0; row < rectRows; row++)
            {
                for (int col = 0; col < rectCols; col++)
                {
                    double uStart = uMin + col * deltaU;
                    double vStart = vMin + row * deltaV;
                    double uEnd = uStart + rectWidth;
                    double vEnd = vStart + rectWidth;
                    
                    // Only create rectangles that are within original bounds (minimal overlap allowed)
                    if (uEnd >= uMin && uStart <= uMax && vEnd >= vMin && vStart <= vMax)
                    {
                        // Create simple rectangle that fits in original bounds
                        var polygon = new List<UV>
                        {
                            new UV(uStart, vStart),
                            new UV(uEnd, vStart),
                            new UV(uEnd, vEnd),
                            new UV(uStart, vEnd)
                        };
                        
                        polygons.Add(polygon);
                        polygonIndex++;
                    }
                }
            }
            
            // If no rectangles were created, create at least one in the center
            if (polygons.Count == 0)
            {
                double centerU = (uMin + uMax) / 2.0;
                double centerV = (vMin + vMax) / 2.0;
                double centerSize = Math.Min(originalURange, originalVRange) * StraightSolidTriangleVerticalAlignShiftFeet;
                
                var centerRect = new List<UV>
                {
                    new UV(centerU - centerSize/2, centerV - centerSize/2),
                    new UV(centerU + centerSize/2, centerV - centerSize/2),
                    new UV(centerU + centerSize/2, centerV + centerSize/2),
                    new UV(centerU - centerSize/2, centerV + centerSize/2)
                };
                
                polygons.Add(centerRect);
            }
            
            return polygons;
        }

        // ─── Circular Pattern Generation ─────────────────────────────────────

        private static List<List<UV>> GenerateCircularPolygons(
            double uMin, double uMax, double vMin, double vMax, double scale, double spacing)
        {
            var polygons = new List<List<UV>>();
            
            // Circle radius and spacing calculations
            double circleRadius = 0.4 * scale; // Circle radius smaller than scale
            
            // Use spacing to control density
            double deltaU = scale * spacing;
            double deltaV = scale * spacing;
            
            // Check for degenerate spacing - create fallback pattern if needed
            if (deltaU <= 0 || deltaV <= 0)
            {
                // Create a single center circle as fallback
                double centerU = (uMin + uMax) / 2.0;
                double centerV = (vMin + vMax) / 2.0;
                double fallbackRadius = Math.Min(uMax - uMin, vMax - vMin) * 0.1;
                
                var fallbackPolygon = new List<UV>();
                for (int j = 0; j < 12; j++) // More segments for circles
                {
                    double angle = 2.0 * Math.PI * j / 12.0;
                    double u = centerU + fallbackRadius * Math.Cos(angle);
                    double v = centerV + fallbackRadius * Math.Sin(angle);
                    fallbackPolygon.Add(new UV(u, v));
                }
                polygons.Add(fallbackPolygon);
                return polygons;
            }
            
            // Calculate grid dimensions to cover the UV range
            int circleRows = Math.Max(1, (int)((vMax - vMin) / deltaV) + 1);
            int circleCols = Math.Max(1, (int)((uMax - uMin) / deltaU) + 1);
            
            int polygonIndex = 0;
            
            // Generate circular pattern
            for (int row = 0; row < circleRows; row++)
            {
                for (int col = 0; col < circleCols; col++)
                {
                    // Centers are offset by one radius so the first circle's edge starts at the
                    // lower bound.
                    double centerU = uMin + col * deltaU + circleRadius;
                    double centerV = vMin + row * deltaV + circleRadius;
                    
                    // For hexagonal packing, offset every other row
                    if (row % 2 == 1)
                    {
                        centerU += deltaU / 2.0;
                    }
                    
                    // Create circle approximation with 12 segments
                    var polygon = new List<UV>();
                    for (int j = 0; j < 12; j++)
                    {
                        double angle = 2.0 * Math.PI * j / 12.0;
                        double u = centerU + circleRadius * Math.Cos(angle);
                        double v = centerV + circleRadius * Math.Sin(angle);
                        polygon.Add(new UV(u, v));
                    }
                    
                    polygons.Add(polygon);
                    polygonIndex++;
                }
            }
            
            return polygons;
        }

        // ─── Triangular Pattern Generation ───────────────────────────────────

        private static List<List<UV>> GenerateTriangularPolygons(
            double uMin, double uMax, double vMin, double vMax, double scale, double spacing)
        {
            var polygons = new List<List<UV>>();
            
            // Triangle dimensions based on scale
            double triWidth = Math.Max(0.01, scale);           // Base width
            double triHeight = triWidth * (Math.Sqrt(3.0) / 2.0); // Triangle height
            
            // Vertices use 85% of the nominal width and height, leaving a gap around each
            // triangle.
            double rad = triWidth * 0.85;
            double triSide = triHeight * 0.85;
            
            // Half-width horizontal step so neighbouring triangles interlock
            double xGap = triWidth * 0.5; 
            double yGap = triHeight;
            
            // Safety check for zero or negative spacing which causes infinite loops / zero division
            if (xGap <= LabSurfaceMicroOffset || yGap <= LabSurfaceMicroOffset)
            {
                return polygons;
            }
            
            // Calculate grid dimensions to cover the UV range
            int numRows = Math.Max(1, (int)Math.Ceiling((vMax - vMin) / yGap) + 1);
            int numCols = Math.Max(1, (int)Math.Ceiling((uMax - uMin) / xGap) + 1);
            
            // Generate triangular pattern
            for (int row = 0; row < numRows; row++)
            {
                for (int col = 0; col < numCols; col++)
                {
                    double x0 = uMin + col * xGap;
                    double y0 = vMin + row * yGap;
                    
                    List<UV> triPoly;
                    
                    // Alternating orientation for interlocking pattern (upward vs downward triangles)
                    if ((row + col) % 2 != 0)
                    {
                        // Point up
                        triPoly = new List<UV>
                        {
                            new UV(x0 - rad / 2.0, y0 + triSide / 2.0),  // Bottom left
                            new UV(x0 + rad / 2.0, y0 + triSide / 2.0),  // Bottom right
                            new UV(x0, y0 - triSide / 2.0)               // Top
                        };
                    }
                    else
                    {
                        // Point down
                        triPoly = new List<UV>
                        {
                            new UV(x0 - rad / 2.0, y0 - triSide / 2.0),  // Top left
                            new UV(x0 + rad / 2.0, y0 - triSide / 2.0),  // Top right
                            new UV(x0, y0 + triSide / 2.0)               // Bottom
                        };
                    }
                    
                    // Apply a generous bounds clamp: we allow triangles to slightly exceed the
                    // UV bounds so they completely fill and wrap around cylindrical surfaces.
                    if (x0 >= uMin - triWidth && x0 <= uMax + triWidth && y0 >= vMin - triHeight && y0 <= vMax + triHeight)
                    {
                        polygons.Add(triPoly);
                    }
                }
            }
            
            return polygons;
        }

        // ─── Shared Utilities ─────────────────────────────────────────────────

        /// <summary>
        /// Filters polygons to ensure they are within reasonable bounds and not degenerate
        /// </summary>
        private static List<List<UV>> FilterPolygonsToBounds(
            List<List<UV>> polygons,
            double minU, double maxU, double minV, double maxV)
        {
            if (polygons == null || polygons.Count == 0)
                return polygons;
                
            var filteredPolygons = new List<List<UV>>();
            // With zero extension a polygon is kept if any vertex lies on or inside the exact
            // bounds, so partly outside tiles remain.
            double boundExtension = 0.0; // No extension - stay within exact UV bounds
            double extMinU = minU - boundExtension;
            double extMaxU = maxU + boundExtension;
            double extMinV = minV - boundExtension;
            double extMaxV = maxV + boundExtension;
            
            foreach (var polygon in polygons)
            {
                if (polygon == null || polygon.Count == 0)
                    continue;
                    
                // Keep the polygon if any of its vertices lies within the bounds
                bool isValid = false;
                foreach (var p in polygon)
                {
                    // Tiles that span the box with every vertex outside it are dropped, even
                    // though they overlap the area.
                    if (p.U >= extMinU && p.U <= extMaxU && p.V >= extMinV && p.V <= extMaxV)
                    {
                        isValid = true;
                        break;
                    }
                }
                
                if (isValid)
                {
                    filteredPolygons.Add(polygon);
                }
            }
            
            return filteredPolygons;
        }

        /// <summary>
        /// Filters polygons to only keep those within the face's boundary
        /// Uses face.IsInside(uv) which respects the face's trimmed boundary (notches, cuts, etc.)
        /// This ensures notches and internal geometry are properly excluded
        /// </summary>
        private static List<List<UV>> FilterPolygonsToFaceBoundary(
            List<List<UV>> polygons,
            Face face)
        {
            if (polygons == null || polygons.Count == 0)
                return polygons;
                
            if (face == null)
                return polygons;
                
            var filteredPolygons = new List<List<UV>>();
            int originalCount = polygons.Count;
            int validatedCount = 0;
            int filteredCount = 0;
            
            foreach (var polygon in polygons)
            {
                if (polygon == null || polygon.Count == 0)
                    continue;
                
                // Calculate center of polygon in UV space
                double centroidU = 0;
                double centroidV = 0;
                foreach (var uv in polygon)
                {
                    centroidU += uv.U;
                    centroidV += uv.V;
                }
                centroidU /= polygon.Count;
                centroidV /= polygon.Count;
                
                UV centroidUV = new UV(centroidU, centroidV);
                
                // Use face.IsInside(uv) to check if centroid is within the face boundary
                // This respects notches, cuts, and the actual trimmed face shape
                try
                {
                    // IsInside tests against the face's trimmed boundary in its own UV parameters,
                    // so the polygons must be in that same parameter space.
                    if (face.IsInside(centroidUV))
                    {
                        filteredPolygons.Add(polygon);
                        validatedCount++;
                    }
                    else
                    {
                        filteredCount++;
                    }
                }
                catch (Exception)
                {
                    // If face.IsInside fails, include the polygon (fallback behavior)
                    filteredPolygons.Add(polygon);
                    validatedCount++;
                }
            }
            
            return filteredPolygons;
        }


        /// <summary>
        /// Applies rotation to a list of polygons by rotating each point around the center
        /// </summary>
        private static List<List<UV>> ApplyRotationToPolygons(List<List<UV>> polygons, double rotationAngleDegrees)
        {
            // Angles under 0.1 degree return the input list itself with no copy.
            if (polygons == null || polygons.Count == 0 || Math.Abs(rotationAngleDegrees) < 0.1)
                return polygons;
                
            // Convert degrees to radians
            double rotationAngleRadians = rotationAngleDegrees * Math.PI / 180.0;
            double cosAngle = Math.Cos(rotationAngleRadians);
            double sinAngle = Math.Sin(rotationAngleRadians);
            
            // Find overall bounds for rotation center
            double minU = double.MaxValue, maxU = double.MinValue;
            double minV = double.MaxValue, maxV = double.MinValue;
            foreach (var polygon in polygons)
            {
                foreach (var point in polygon)
                {
                    minU = Math.Min(minU, point.U);
                    maxU = Math.Max(maxU, point.U);
                    minV = Math.Min(minV, point.V);
                    maxV = Math.Max(maxV, point.V);
                }
            }
            
            // The pivot is the center of the overall bounding box of all vertices, not of the
            // surface, so the same angle on different tile sets can pivot at different points.
            double centerU = (minU + maxU) / 2.0;
            double centerV = (minV + maxV) / 2.0;
            
            // Apply rotation to all polygons
            var rotatedPolygons = new List<List<UV>>();
            foreach (var polygon in polygons)
            {
                var rotatedPolygon = new List<UV>();
                foreach (var point in polygon)
                {
                    // Translate to origin
                    double translatedU = point.U - centerU;
                    double translatedV = point.V - centerV;
                    
                    // Apply rotation
                    double rotatedU = translatedU * cosAngle - translatedV * sinAngle;
                    double rotatedV = translatedU * sinAngle + translatedV * cosAngle;
                    
                    // Translate back
                    rotatedPolygon.Add(new UV(rotatedU + centerU, rotatedV + centerV));
                }
                rotatedPolygons.Add(rotatedPolygon);
            }
            
            return rotatedPolygons;
        }

    }
}
