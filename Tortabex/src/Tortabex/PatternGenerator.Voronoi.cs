/*
 * Produces and post-processes the UV polygons that the pattern generator lays onto a Revit face.
 * The Voronoi path takes the face's UV bounds and boundary loop and insets the boundary by the
 * margin, first in 3D through Face.Evaluate, OffsetPolygon3D and Face.Project, or otherwise in UV.
 * It then builds Voronoi cells inside the inset's bounding box, shifts them into face UV
 * coordinates, drops cells with short edges and clips the rest against the inset loop, falling
 * back to one hexagon when nothing survives. Helpers jitter polygons or seed points from a fixed
 * seed, recentre polygon sets, and estimate spacing and size. CreatePatternGeometry hands finished
 * polygons to hole or extrusion creation, and CreatePatternHoleSolid turns one polygon into a
 * solid extruded from the face.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>
    /// Core pattern generation engine for Revit walls
    /// </summary>
    public partial class PatternGenerator
    {
        /// <summary>
        /// Applies randomization to polygons by jittering their centers while preserving shape and size
        /// </summary>
        private static List<List<UV>> RandomizePatternPolygons(List<List<UV>> polygons, double minU, double maxU, double minV, double maxV, double strength, int seed)
        {
            // Null or empty input is returned as the same object, not a copy; otherwise a new list
            // is built, and polygons with fewer than three vertices are left out of it.
            if (polygons == null || polygons.Count == 0)
            {
                return polygons;
            }
            
            // Scale strength: 0-100 -> 0.0-1.0
            double randomStrength = Math.Max(0, Math.Min(100, strength)) / 100.0;
            // Strength is clamped to 0..100 before scaling, so 150 acts as 1.0 and 40 as 0.4. A
            // fixed seed makes the same inputs give the same jitter on every run.
            Random random = new Random(seed);
            
            List<List<UV>> randomizedPolygons = new List<List<UV>>();
            
            // Calculate average spacing between polygons to prevent too much overlap
            double avgSpacing = CalculateGridSpacing(polygons);
            
            // Spacing is measured once over the whole input before any polygon moves, so every
            // polygon's offset limit uses the same original spacing.
            foreach (List<UV> polygon in polygons)
            {
                if (polygon == null || polygon.Count < 3)
                {
                    continue;
                }
                
                // Calculate polygon center
                UV originalCenter = CalculatePolygonCenter(polygon);
                
                // Get bounding box for size calculation
                var bbox = CalculatePolygonBoundingBox(polygon);
                // The larger bounding-box side stands in for the polygon's size, treating it like
                // a square of that side when limiting moves and clamping the center.
                double polygonSize = Math.Max(bbox.width, bbox.height);
                
                // Calculate random offset based on strength and grid spacing
                // Allow polygons to move up to 25% of grid spacing, but constrained by safe bounds
                double maxOffset = Math.Min((avgSpacing - polygonSize) / 2, avgSpacing * 0.25) * randomStrength;
                
                // Generate random offset in both U and V directions
                double offsetU = (random.NextDouble() - 0.5) * 2.0 * maxOffset;
                // Each offset lies in [-maxOffset, maxOffset). Example: spacing 2, size 1 and
                // strength 0.4 give min((2 - 1) / 2, 0.5) * 0.4 = 0.2, so each axis moves by less
                // than 0.2. U and V draw from the same generator in turn, so adding or removing a
                // polygon changes the draws of all later ones.
                double offsetV = (random.NextDouble() - 0.5) * 2.0 * maxOffset;
                
                // Calculate new center with offset, ensure it stays within safe bounds
                UV newCenter = new UV(
                    Math.Max(minU + polygonSize / 2, Math.Min(maxU - polygonSize / 2, originalCenter.U + offsetU)),
                    Math.Max(minV + polygonSize / 2, Math.Min(maxV - polygonSize / 2, originalCenter.V + offsetV))
                );
                
                // Scale factor to preserve exact size (1.0 = no scaling, just translation)
                double scale = 1.0;
                
                // Transform polygon: translate to center, scale (no-op), translate to new center
                List<UV> transformedPolygon = new List<UV>();
                // The new center is clamped so that half the size fits inside the given bounds on
                // each side. Every vertex then moves by the same center difference, so the outline
                // and its vertex order stay unchanged and only its position shifts.
                foreach (UV vertex in polygon)
                {
                    // Translate vertex relative to original center
                    double relU = vertex.U - originalCenter.U;
                    double relV = vertex.V - originalCenter.V;
                    
                    // Scale relative coordinates
                    double scaledU = relU * scale;
                    double scaledV = relV * scale;
                    
                    // Translate to new center
                    double finalU = newCenter.U + scaledU;
                    double finalV = newCenter.V + scaledV;
                    
                    transformedPolygon.Add(new UV(finalU, finalV));
                }
                
                randomizedPolygons.Add(transformedPolygon);
            }
            
            // The output holds one entry per input polygon with at least three vertices, in input
            // order.
            return randomizedPolygons;
        }
        
        /// <summary>
        /// Calculates the average grid spacing between polygon centers
        /// </summary>
        private static double CalculateGridSpacing(List<List<UV>> polygons)
        {
            // Fewer than two polygons, or fewer than two usable centers below, give a default
            // spacing of 1.0.
            if (polygons == null || polygons.Count < 2)
            {
                return 1.0;
            }
            
            // Calculate centers of all polygons
            List<UV> centers = new List<UV>();
            // Only polygons with at least three vertices contribute a center, the same filter the
            // randomizer uses.
            foreach (List<UV> polygon in polygons)
            {
                if (polygon != null && polygon.Count >= 3)
                {
                    centers.Add(CalculatePolygonCenter(polygon));
                }
            }
            
            if (centers.Count < 2)
            {
                return 1.0;
            }
            
            // Find minimum distance between any two centers (approximates grid spacing)
            double minDistance = double.MaxValue;
            for (int i = 0; i < centers.Count; i++)
            {
                // Each center is compared only with the next nine in list order, so the result
                // approximates nearest-neighbour distance only when nearby polygons also sit close
                // together in the list. Example: 100 centers need fewer than 900 distance checks
                // instead of 4950.
                for (int j = i + 1; j < Math.Min(i + 10, centers.Count); j++) // Check nearby centers only
                {
                    double distance = Math.Sqrt(
                        Math.Pow(centers[i].U - centers[j].U, 2) + 
                        Math.Pow(centers[i].V - centers[j].V, 2)
                    );
                    // Distances at or below LabSurfaceMicroOffset are ignored, so coincident or
                    // duplicate centers do not collapse the spacing to zero.
                    if (distance > LabSurfaceMicroOffset && distance < minDistance)
                    {
                        minDistance = distance;
                    }
                }
            }
            
            // If no pair passes the filter, minDistance stays at double.MaxValue, which is
            // positive and so is returned as is.
            return minDistance > 0 ? minDistance : 1.0;
        }
        
        /// <summary>
        /// Calculates the centroid (center) of a polygon
        /// </summary>
        private static UV CalculatePolygonCenter(List<UV> polygon)
        {
            // Null or empty input yields the origin rather than throwing.
            if (polygon == null || polygon.Count == 0)
            {
                return new UV(0, 0);
            }
            
            double sumU = 0;
            double sumV = 0;
            
            foreach (UV vertex in polygon)
            {
                sumU += vertex.U;
                sumV += vertex.V;
            }
            
            // This is the plain average of the vertices, not an area centroid, so where vertices
            // crowd on one side the result leans toward that side. Example: (0,0), (2,0), (2,2),
            // (0,2) give (1,1).
            return new UV(sumU / polygon.Count, sumV / polygon.Count);
        }

        /// <summary>
        /// Centers all polygons in UV space to align with the wall surface center
        /// </summary>
        private static List<List<UV>> CenterPolygonsUV(List<List<UV>> polygons, double targetMinU, double targetMaxU, double targetMinV, double targetMaxV)
        {
            // Null or empty input is returned as the same object.
            if (polygons == null || polygons.Count == 0)
            {
                return polygons;
            }

            // Calculate the bounding box of all polygons
            double polyMinU = double.MaxValue, polyMaxU = double.MinValue;
            double polyMinV = double.MaxValue, polyMaxV = double.MinValue;
            int validVertices = 0;

            // The bounding box covers every finite vertex of every polygon. NaN or infinite
            // coordinates are skipped here but are still shifted and copied below.
            foreach (List<UV> polygon in polygons)
            {
                if (polygon == null || polygon.Count == 0) continue;
                
                foreach (UV vertex in polygon)
                {
                    if (double.IsNaN(vertex.U) || double.IsInfinity(vertex.U) || 
                        double.IsNaN(vertex.V) || double.IsInfinity(vertex.V))
                    {
                        continue;
                    }
                    
                    if (vertex.U < polyMinU) polyMinU = vertex.U;
                    if (vertex.U > polyMaxU) polyMaxU = vertex.U;
                    if (vertex.V < polyMinV) polyMinV = vertex.V;
                    if (vertex.V > polyMaxV) polyMaxV = vertex.V;
                    validVertices++;
                }
            }

            // A set with zero width or zero height, such as a single point or a horizontal line,
            // has no usable box, so the input is returned unchanged.
            if (validVertices == 0 || polyMinU >= polyMaxU || polyMinV >= polyMaxV)
            {
                return polygons; // Return as-is if no valid vertices
            }

            // Calculate centers
            double polyCenterU = (polyMinU + polyMaxU) / 2.0;
            double polyCenterV = (polyMinV + polyMaxV) / 2.0;
            // Only the box centers are matched. The set is translated but never scaled, so it can
            // still extend past the target bounds if it is larger than them.
            double targetCenterU = (targetMinU + targetMaxU) / 2.0;
            double targetCenterV = (targetMinV + targetMaxV) / 2.0;

            // Calculate offset to center polygons
            double offsetU = targetCenterU - polyCenterU;
            // Example: polygons spanning U 0..2 with a target of U 1..5 give centers 1 and 3, so
            // every U moves by +2.
            double offsetV = targetCenterV - polyCenterV;

            // Apply offset to all polygons
            List<List<UV>> centeredPolygons = new List<List<UV>>();
            // Null or empty polygons are dropped from the result, so the output can be shorter
            // than the input.
            foreach (List<UV> polygon in polygons)
            {
                if (polygon == null || polygon.Count == 0) continue;
                
                List<UV> centeredPolygon = new List<UV>();
                foreach (UV vertex in polygon)
                {
                    centeredPolygon.Add(new UV(
                        vertex.U + offsetU,
                        vertex.V + offsetV
                    ));
                }
                centeredPolygons.Add(centeredPolygon);
            }

            return centeredPolygons;
        }

        /// <summary>
        /// Calculates the bounding box of a polygon
        /// </summary>
        private static (double width, double height) CalculatePolygonBoundingBox(List<UV> polygon)
        {
            // Returns width and height as maxima minus minima; an empty polygon gives (0, 0).
            if (polygon == null || polygon.Count == 0)
            {
                return (0, 0);
            }
            
            double minU = double.MaxValue, maxU = double.MinValue;
            double minV = double.MaxValue, maxV = double.MinValue;
            
            foreach (UV vertex in polygon)
            {
                minU = Math.Min(minU, vertex.U);
                maxU = Math.Max(maxU, vertex.U);
                minV = Math.Min(minV, vertex.V);
                maxV = Math.Max(maxV, vertex.V);
            }
            
            return (maxU - minU, maxV - minV);
        }

        /// <summary>
        /// Calculates average polygon size for collision detection
        /// </summary>
        private static double CalculateAveragePolygonSize(List<List<UV>> polygons)
        {
            // Averages each polygon's larger bounding-box side over polygons with at least three
            // vertices, and returns 0 when none qualify. Example: boxes of 1x2 and 3x1 give (2 +
            // 3) / 2 = 2.5.
            if (polygons == null || polygons.Count == 0)
            {
                return 0;
            }

            double totalSize = 0;
            int count = 0;

            foreach (List<UV> polygon in polygons)
            {
                if (polygon == null || polygon.Count < 3) continue;

                var bbox = CalculatePolygonBoundingBox(polygon);
                totalSize += Math.Max(bbox.width, bbox.height);
                count++;
            }

            return count > 0 ? totalSize / count : 0;
        }

        /// <summary>
        /// Check if a polygon would collide with existing polygons
        /// </summary>
        private static bool CheckCollision(UV center, double size, List<List<UV>> existingPolygons, double minSpacing)
        {
            // Each existing polygon is treated as a circle whose diameter is its larger
            // bounding-box side, centered on its vertex average. A collision is reported at the
            // first polygon that is too close, without checking the rest.
            foreach (List<UV> existingPolygon in existingPolygons)
            {
                if (existingPolygon == null || existingPolygon.Count < 3) continue;

                UV existingCenter = CalculatePolygonCenter(existingPolygon);
                var existingBbox = CalculatePolygonBoundingBox(existingPolygon);
                double existingSize = Math.Max(existingBbox.width, existingBbox.height);

                double distance = Math.Sqrt(Math.Pow(center.U - existingCenter.U, 2) + Math.Pow(center.V - existingCenter.V, 2));
                // Example: sizes 1 and 2 with minSpacing 0.5 need centers at least 1.5 + 0.5 = 2.0
                // apart, so 1.9 counts as a collision. Existing polygons with fewer than three
                // vertices are skipped.
                double minDistance = (size + existingSize) / 2.0 + minSpacing;

                if (distance < minDistance)
                {
                    return true; // Collision detected
                }
            }

            return false; // No collision
        }

        /// <summary>
        /// The face argument is accepted but not read; the result is whatever
        /// GenerateCircularPolygons gives for the same bounds, scale and spacing.
        /// </summary>
        private static List<List<UV>> GenerateAdaptiveCircularPolygons(double uMin, double uMax, double vMin, double vMax, 
            double scale, double spacing, Autodesk.Revit.DB.Face face)
        {
            // Fall back to standard generation
            return GenerateCircularPolygons(uMin, uMax, vMin, vMax, scale, spacing);
        }
        
        /// <summary>
        /// Passes its arguments straight to GenerateHexagonalPolygons; the rectangular and
        /// triangular variants below pass theirs through in the same way.
        /// </summary>
        private static List<List<UV>> GenerateHexagonalFilletPolygons(double uMin, double uMax, double vMin, double vMax, 
            double scale, double spacing)
        {
            // Use hexagonal pattern with spacing
            return GenerateHexagonalPolygons(uMin, uMax, vMin, vMax, scale, spacing);
        }
        
        private static List<List<UV>> GenerateRectangularFilletPolygons(double uMin, double uMax, double vMin, double vMax, 
            double scale, double spacing)
        {
            // Use rectangular pattern with spacing
            return GenerateRectangularPolygons(uMin, uMax, vMin, vMax, scale, spacing);
        }
        
        private static List<List<UV>> GenerateTriangularFilletPolygons(double uMin, double uMax, double vMin, double vMax, 
            double scale, double spacing)
        {
            // Use triangular pattern with spacing
            return GenerateTriangularPolygons(uMin, uMax, vMin, vMax, scale, spacing);
        }

        /// <summary>
        /// Randomizes seed points by wrapping each one in a square, passing the squares to
        /// ApplyRandomizationWithAutoStrength and reading back each returned polygon's vertex
        /// average. The list is returned unchanged when it is null or empty or when strength does
        /// not exceed LabSurfaceMicroOffset.
        /// </summary>
        private static List<Point2D> ApplySeedRandomization(List<Point2D> seeds, double width, double height, double strength, int seed, double spacing)
        {
            if (seeds == null || seeds.Count == 0 || strength < LabSurfaceMicroOffset)
            {
                return seeds;
            }
            
            // Build small quadrilaterals around the seed points so they can be randomized as polygons
            List<List<UV>> seedPolygons = new List<List<UV>>();
            // Each square has a half-side of 0.4 times the spacing, with LabSurfaceMicroOffset as
            // a floor. Example: spacing 1 gives squares reaching from seed - 0.4 to seed + 0.4, so
            // each is 0.8 wide.
            double offset = Math.Max(LabSurfaceMicroOffset, spacing * 0.4);
            foreach (Point2D seedPt in seeds)
            {
                List<UV> smallPolygon = new List<UV>
                {
                    new UV(seedPt.X - offset, seedPt.Y - offset),
                    new UV(seedPt.X + offset, seedPt.Y - offset),
                    new UV(seedPt.X + offset, seedPt.Y + offset),
                    new UV(seedPt.X - offset, seedPt.Y + offset)
                };
                seedPolygons.Add(smallPolygon);
            }
            
            // The bounds are the local 0..width and 0..height frame the seeds live in, not face UV
            // coordinates.
            List<List<UV>> randomizedSeeds = ApplyRandomizationWithAutoStrength(seedPolygons, 0, width, 0, height, strength, seed, 0.1);
            
            // Extract center points from randomized polygons
            List<Point2D> randomizedPoints = new List<Point2D>();
            // Points are read back in the order of the returned polygons. The vertex average of an
            // unmoved square equals its seed, so a polygon that comes back untouched yields the
            // original point.
            foreach (List<UV> polygon in randomizedSeeds)
            {
                UV center = CalculatePolygonCenter(polygon);
                randomizedPoints.Add(new Point2D(center.U, center.V));
            }
            
            return randomizedPoints;
        }

        /// <summary>
        /// Generate pattern using Voronoi diagram on UV surface
        /// Handles non-convex boundaries with potential holes (doors, windows)
        /// </summary>
        private List<List<UV>> GenerateVoronoiPolygons(
            double uMin, double uMax, double vMin, double vMax,
            int randomSeed,
            List<UV> uvBoundary,  // UV boundary (may have non-convex areas)
            int numCells,          // User's seed count
            double margin,         // User-defined margin in model units (will be converted to feet)
            Autodesk.Revit.DB.Face face,  // Revit face for reprojection
            bool randomizePattern = false,  // Option to randomize pattern
            double strength = 0.0)           // Strength parameter (0-100%) for randomization
        {
            // Validate inputs to prevent infinite loops and invalid cells
            if (uMax <= uMin || vMax <= vMin || 
                double.IsNaN(uMin) || double.IsNaN(uMax) || double.IsNaN(vMin) || double.IsNaN(vMax) ||
                double.IsInfinity(uMin) || double.IsInfinity(uMax) || double.IsInfinity(vMin) || double.IsInfinity(vMax))
            {
                // Reversed, empty, NaN or infinite bounds skip all generation and return the
                // single fallback hexagon.
                return CreateVoronoiFallback(uMin, uMax, vMin, vMax);
            }
            
            // Ensure uvBoundary is valid
            if (uvBoundary == null || uvBoundary.Count < 3)
            {
                // Create default boundary from UV bounds
                uvBoundary = new List<UV>
                {
                    new UV(uMin, vMin),
                    new UV(uMax, vMin),
                    new UV(uMax, vMax),
                    new UV(uMin, vMax)
                };
            }
            
            // Limit margin to prevent clipping
            double uRange = uMax - uMin;
            // A missing boundary, or one with fewer than three points, was replaced above by the
            // rectangle of the bounds, so later steps always have a loop to work with.
            double vRange = vMax - vMin;
            // minDimension drives every margin cap. Example: a U range of 4 and a V range of 2
            // give minDimension 2, so margin is capped at 0.5 and a negative margin becomes 0.
            double minDimension = Math.Min(uRange, vRange);
            // The uncapped value is kept because the feet conversion below starts from it, while
            // the clamped margin is used only by the UV fallback offset.
            double requestedMargin = margin;
            margin = Math.Max(0, Math.Min(margin, minDimension * 0.25)); // Max 25% of smallest dimension
            
            // Limit numCells to prevent excessive computation
            numCells = Math.Max(3, Math.Min(numCells, 500));
            
            // Ensure minimum cell size (prevent too small cells that can't be clipped properly)
            double minDesiredCellSize = 0.01;
            // A second cap keeps at least about 0.01 UV units per cell along each axis. It runs
            // after the 3..500 clamp, so a very thin range can bring the count under 3. Example:
            // ranges of 10 and 0.5 limit 200 requested cells to about 50.
            int maxCellsByDensity = (int)(uRange / minDesiredCellSize);
            int maxCellsByDensityV = (int)(vRange / minDesiredCellSize);
            if (numCells > maxCellsByDensity || numCells > maxCellsByDensityV)
            {
                // Reduce numCells if it would create cells too small
                numCells = Math.Min(maxCellsByDensity, maxCellsByDensityV);
            }
            
            // Convert margin to feet (Revit internal units)
            double marginInFeet = Math.Max(0, Math.Min(requestedMargin * 0.0328083989501312, minDimension * 0.25));
            
            // Step 1: Create inset boundary on UV surface if margin > 0
            // CRITICAL: Use 3D geometry offsetting to properly respect concave features
            // (pockets, windows, doors) without extending into openings
            List<UV> insetBoundary = null;
            
            // marginInFeet multiplies the uncapped requested margin by the conversion factor and
            // then caps it at a quarter of minDimension, so a request of 30 becomes about 0.98
            // before the cap. The geometric inset runs only when a face is supplied.
            if (uvBoundary != null && uvBoundary.Count >= 3 && face != null)
            {
                try
                {
                    // Step 1: Validate and filter boundary points
                    List<UV> validBoundary = new List<UV>();
                    // Points with NaN or infinite coordinates are dropped before evaluation, so
                    // the 3D loop can have fewer vertices than the UV boundary.
                    foreach (UV uv in uvBoundary)
                    {
                        if (!double.IsNaN(uv.U) && !double.IsNaN(uv.V) && 
                            !double.IsInfinity(uv.U) && !double.IsInfinity(uv.V))
                        {
                            validBoundary.Add(uv);
                        }
                    }
                    
                    if (validBoundary.Count >= 3)
                    {
                        // Step 2: Evaluate UV boundary to 3D world coordinates
                        List<XYZ> xyzPoints = new List<XYZ>();
                        foreach (UV uv in validBoundary)
                {
                    try
                    {
                                // Each remaining UV point is evaluated on the face. Points that
                                // throw or give NaN are skipped silently, so vertex order is kept
                                // but gaps can appear.
                                XYZ xyz = face.Evaluate(uv);
                                if (xyz != null && !double.IsNaN(xyz.X) && !double.IsNaN(xyz.Y) && !double.IsNaN(xyz.Z))
                    {
                                    xyzPoints.Add(xyz);
                                }
                            }
                            catch { }
                        }
                        
                        // The margin is negated so that OffsetPolygon3D moves vertices toward the
                        // loop's interior, because its edge normals point outward.
                        if (xyzPoints.Count >= 3)
                        {
                            // Step 3: Use geometric inset to properly handle concave features
                            List<XYZ> insetXYZPoints = OffsetPolygon3D(xyzPoints, -Math.Abs(marginInFeet));
                            
                            // Step 4: Project 3D insetted points back to UV
                            insetBoundary = new List<UV>();
                            foreach (XYZ xyz in insetXYZPoints)
                            {
                                try
                                {
                                    // Inset points are mapped back to UV with Face.Project. A null
                                    // result or an exception drops that point from the inset loop.
                                    IntersectionResult result = face.Project(xyz);
                                    if (result != null && result.UVPoint != null)
                                    {
                                        insetBoundary.Add(result.UVPoint);
                                    }
                                }
                                catch { }
                            }
                            
                            // Step 5: Validate inset boundary
                            if (insetBoundary.Count < 3)
                            {
                                // With fewer than three projected points the inset is discarded,
                                // and the UV fallback below is tried.
                                insetBoundary = null;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any other failure in the 3D path also leads to the UV fallback.
                    insetBoundary = null;
                }
                
                // Fallback: UV-space offset if geometric inset fails
                if (insetBoundary == null)
                {
                    try
                    {
                        // The fallback distance is the clamped margin times minDimension divided
                        // by 100, not marginInFeet. Example: margin 0.5 and minDimension 2 give
                        // 0.01 UV units. If this also throws, insetBoundary stays null.
                        double uvMargin = margin * minDimension / 100.0;
                        insetBoundary = OffsetUvPolygon(uvBoundary, -Math.Abs(uvMargin));
                    }
                    catch
                    {
                        insetBoundary = null;
                    }
                }
            }
            
            // Step 6: Determine placement bounds
            double placementMinU, placementMaxU, placementMinV, placementMaxV;
            
            // Cells are placed in the inset's bounding box when an inset exists, and otherwise in
            // the full bounds. A null face always takes the second path, so no clipping happens
            // later either.
            if (insetBoundary != null && insetBoundary.Count >= 3)
            {
                // Use insetBoundary bounds for placement area
                placementMinU = insetBoundary.Min(uv => uv.U);
                placementMaxU = insetBoundary.Max(uv => uv.U);
                placementMinV = insetBoundary.Min(uv => uv.V);
                placementMaxV = insetBoundary.Max(uv => uv.V);
            }
            else
            {
                // Fallback to full UV bounds
                placementMinU = uMin;
                placementMaxU = uMax;
                placementMinV = vMin;
                placementMaxV = vMax;
            }
            
            double placementURange = placementMaxU - placementMinU;
            double placementVRange = placementMaxV - placementMinV;
            
            // Generate Voronoi cells in placement area
            VoronoiGenerator voronoi = null;
            try
            {
                // Randomized mode needs both the flag and a strength above LabSurfaceMicroOffset;
                // otherwise the cell count and randomSeed go to VoronoiGenerator directly.
                if (randomizePattern && strength > LabSurfaceMicroOffset)
                { 
                    // Generate pseudorandomized seed points
                    Random rng = new Random(randomSeed);
                    List<Point2D> pseudorandomSeeds = new List<Point2D>();
                    for (int i = 0; i < numCells; i++)
                    {
                        // Seeds are drawn uniformly in the local frame 0..placementURange by
                        // 0..placementVRange. placementMinU and placementMinV are added back only
                        // when cells are converted to UV.
                        double randomU = rng.NextDouble() * placementURange;
                        double randomV = rng.NextDouble() * placementVRange;
                        pseudorandomSeeds.Add(new Point2D(randomU, randomV));
                    }

                    // Calculate spacing for spatial randomization
                    double spacing = Math.Sqrt(placementURange * placementVRange / Math.Max(1, numCells));
                    // Spacing is the side of a square with the average cell area. Example: a 4 by
                    // 2 placement area with 8 cells gives sqrt(8 / 8) = 1. The same randomSeed
                    // drives both the seed draw and the jitter.
                    List<Point2D> randomizedSeeds = ApplySeedRandomization(pseudorandomSeeds, placementURange, placementVRange, strength, randomSeed, spacing);
                    voronoi = new VoronoiGenerator(placementURange, placementVRange, randomizedSeeds);
                }
                else
                {
                    voronoi = new VoronoiGenerator(placementURange, placementVRange, numCells, randomSeed);
                }
            }
            catch (Exception)
            {
                // A constructor failure falls back to the hexagon on the full bounds, not on the
                // placement bounds.
                return CreateVoronoiFallback(uMin, uMax, vMin, vMax);
            }
            
            List<List<Point2D>> localCells = null;
            try
            {
                // Use 50 points per edge for smooth Voronoi cell boundaries
                localCells = voronoi.GenerateCellPolygons(50);
            }
            catch (Exception)
            {
                // Errors while building cell outlines take the same fallback.
                return CreateVoronoiFallback(uMin, uMax, vMin, vMax);
            }
            
            // Step 3: Convert to UV coordinates
            List<List<UV>> polygonsUV = new List<List<UV>>();
            // Any cell with an edge shorter than this, measured after duplicate cleanup, is
            // discarded whole rather than repaired.
            double minPolygonSize = 0.005; // Minimum edge length (UV space)
            
            if (localCells != null)
            {
                foreach (List<Point2D> localCell in localCells)
                {
                    if (localCell != null && localCell.Count >= 3)
                    {
                        List<UV> polygon2D = new List<UV>();
                        foreach (Point2D point in localCell)
                        {
                            if (point != null)
                            {
                                // Local cell coordinates are shifted by the placement minimum and
                                // then clamped into the full UV bounds, which can flatten parts of
                                // a cell onto the edges of the bounds.
                                double localU = placementMinU + point.X;
                                double localV = placementMinV + point.Y;
                                
                                localU = Math.Max(uMin, Math.Min(uMax, localU));
                                localV = Math.Max(vMin, Math.Min(vMax, localV));
                                
                                if (!double.IsNaN(localU) && !double.IsNaN(localV) && 
                                    !double.IsInfinity(localU) && !double.IsInfinity(localV))
                                {
                                    polygon2D.Add(new UV(localU, localV));
                                }
                            }
                        }
                        
                        // Remove duplicate consecutive points and degenerate edges
                        polygon2D = RemoveDuplicatePoints(polygon2D, 0.000001);
                        
                        // RemoveDuplicatePoints has already merged runs of points closer than
                        // 1e-6. The edge check below covers the remaining edges, including the
                        // closing edge from the last vertex back to the first.
                        if (polygon2D.Count >= 3)
                        {
                            // Check for degenerate edges - potential cause of triangles
                            bool hasDegenerateEdges = false;
                            for (int i = 0; i < polygon2D.Count; i++)
                            {
                                UV p1 = polygon2D[i];
                                UV p2 = polygon2D[(i + 1) % polygon2D.Count];
                                double edgeLength = Math.Sqrt(Math.Pow(p2.U - p1.U, 2) + Math.Pow(p2.V - p1.V, 2));
                                // Edge is too small if it's less than minPolygonSize
                                if (edgeLength < minPolygonSize)
                                {
                                    hasDegenerateEdges = true;
                                    break;
                                }
                            }
                            
                            // Only add polygons without degenerate edges
                            if (!hasDegenerateEdges)
                            {
                                polygonsUV.Add(polygon2D);
                            }
                        }
                    }
                }
            }
            
            // Step 4: Clip polygons to valid boundary
            if (insetBoundary != null && insetBoundary.Count >= 3)
            {
                // This excludes Voronoi cell areas outside the valid wall boundary
                List<List<UV>> clippedPolygons = new List<List<UV>>();
                // Each cell is clipped against the inset loop. Cells that throw, vanish, or shrink
                // below three points after cleanup are dropped without affecting the others.
                foreach (List<UV> polygon in polygonsUV)
                {
                    try
                    {
                        List<UV> clipped = SutherlandHodgmanClip(polygon, insetBoundary);
                        if (clipped != null && clipped.Count >= 3)
                        {
                            clipped = RemoveDuplicatePoints(clipped, 0.000001);
                            if (clipped.Count >= 3)
                            {
                                clippedPolygons.Add(clipped);
                            }
                        }
                    }
                    catch { }
                }
                // Without an inset this block is skipped, and cells keep only the clamp to the UV
                // bounds applied above.
                polygonsUV = clippedPolygons;
            }
            
            // Step 5: Final validation
            if (polygonsUV.Count == 0)
            {
                // An empty result, whether from filtering or from clipping, is replaced by the
                // fallback hexagon, so every return from this method holds at least one polygon.
                return CreateVoronoiFallback(uMin, uMax, vMin, vMax);
            }
            
            return polygonsUV;
        }
        
        /// <summary>
        /// Creates a single hexagon as fallback when Voronoi generation fails
        /// </summary>
        private List<List<UV>> CreateVoronoiFallback(double uMin, double uMax, double vMin, double vMax)
        {
            double uCenter = (uMin + uMax) / 2.0;
            double vCenter = (vMin + vMax) / 2.0;
            // The hexagon's circumradius is 30% of the smaller range. Example: U 0..4 and V 0..2
            // give center (2, 1), radius 0.6 and a first vertex at (2.6, 1), with the rest
            // following counterclockwise every 60 degrees.
            double radius = Math.Min(uMax - uMin, vMax - vMin) * 0.3;
            
            List<UV> circle = new List<UV>();
            for (int i = 0; i < 6; i++)
            {
                double angle = 2.0 * Math.PI * i / 6.0;
                double u = uCenter + radius * Math.Cos(angle);
                double v = vCenter + radius * Math.Sin(angle);
                circle.Add(new UV(u, v));
            }
            
            return new List<List<UV>> { circle };
        }
        
        /// <summary>
        /// Remove duplicate consecutive points and degenerate edges
        /// </summary>
        private List<UV> RemoveDuplicatePoints(List<UV> polygon, double tolerance)
        {
            // Inputs with fewer than three points come back as the same object.
            if (polygon == null || polygon.Count < 3)
            {
                return polygon;
            }
            
            List<UV> cleaned = new List<UV>();
            for (int i = 0; i < polygon.Count; i++)
            {
                UV curr = polygon[i];
                UV next = polygon[(i + 1) % polygon.Count];
                double dist = Math.Sqrt(Math.Pow(next.U - curr.U, 2) + Math.Pow(next.V - curr.V, 2));
                // A point is kept only when the next point, wrapping to the first, lies at least
                // tolerance away, so in a run of near-equal points the last one survives. Example:
                // A, A', B with A' within tolerance of A keeps A' and B.
                if (dist >= tolerance)
                {
                    cleaned.Add(curr);
                }
            }
            
            // If cleanup would leave fewer than three points, the original list is returned
            // uncleaned.
            if (cleaned.Count < 3)
            {
                return polygon;
            }
            return cleaned;
        }
        
        /// <summary>
        /// Offsets a polygon by a given distance (3D version for 3D points)
        /// </summary>
        private List<XYZ> OffsetPolygon3D(List<XYZ> xyzPoints, double offsetDist)
        {
            // Moves each vertex of a closed 3D loop along the averaged in-plane normals of its two
            // edges; the caller above passes a negative distance to move inward.
            int count = xyzPoints.Count;
            if (count < 3)
            {
                return xyzPoints;
            }
            
            List<XYZ> offsetPoints = new List<XYZ>();
            
            // Plane normal of the loop, taken relative to the first point
            XYZ planeNormal = XYZ.Zero;
            // Summing the cross products of a fan from the first vertex gives twice the loop's
            // area vector, so by the right-hand rule the normal follows the loop's own winding.
            for (int i = 0; i < count; i++)
            {
                XYZ a = xyzPoints[i] - xyzPoints[0];
                XYZ b = xyzPoints[(i + 1) % count] - xyzPoints[0];
                planeNormal = planeNormal + a.CrossProduct(b);
            }
            planeNormal = planeNormal.Normalize();
            
            // For each point, compute the average normal of adjacent edges
            for (int i = 0; i < count; i++)
            {
                XYZ prev = xyzPoints[(i - 1 + count) % count];
                XYZ curr = xyzPoints[i];
                XYZ next = xyzPoints[(i + 1) % count];
                
                // Edge vectors
                XYZ edgePrev = (curr - prev).Normalize();
                XYZ edgeNext = (next - curr).Normalize();
                
                // Perpendicular to each edge within the plane of the polygon
                XYZ normalPrev = edgePrev.CrossProduct(planeNormal).Normalize();
                // Because planeNormal follows the winding, an edge direction crossed with it
                // points out of the loop, so a positive distance moves a vertex outward and a
                // negative one moves it inward.
                XYZ normalNext = edgeNext.CrossProduct(planeNormal).Normalize();
                
                // Average the two normals
                XYZ avgNormal = (normalPrev + normalNext).Normalize();
                
                // Offset the point
                XYZ offsetPoint = curr + avgNormal * offsetDist;
                // Moving along the unit bisector by the distance leaves the vertex nearer than
                // that distance to each edge at corners. Example: at a right-angle corner an
                // offset of 1 puts the new vertex about 0.707 from each neighbouring edge line.
                offsetPoints.Add(offsetPoint);
            }
            
            return offsetPoints;
        }
        
        /// <summary>
        /// Simple UV polygon offset for fallback
        /// </summary>
        private List<UV> OffsetUvPolygon(List<UV> uvPoints, double offsetDist)
        {
            // A 2D offset that uses each edge's left-hand normal (-dy, dx) in place of a plane
            // normal. Loops with fewer than three points come back as the same list.
            int count = uvPoints.Count;
            if (count < 3)
            {
                return uvPoints;
            }
            
            List<UV> offsetPoints = new List<UV>();
            
            // For each point, compute the average normal of adjacent edges
            for (int i = 0; i < count; i++)
            {
                UV prev = uvPoints[(i - 1 + count) % count];
                UV curr = uvPoints[i];
                UV next = uvPoints[(i + 1) % count];
                
                // Edge vectors
                double dxPrev = curr.U - prev.U;
                double dyPrev = curr.V - prev.V;
                double dxNext = next.U - curr.U;
                double dyNext = next.V - curr.V;
                
                // Normalize
                double lenPrev = Math.Sqrt(dxPrev * dxPrev + dyPrev * dyPrev);
                double lenNext = Math.Sqrt(dxNext * dxNext + dyNext * dyNext);
                
                if (lenPrev > 0 && lenNext > 0)
                {
                    double nxPrev = dxPrev / lenPrev;
                    double nyPrev = dyPrev / lenPrev;
                    double nxNext = dxNext / lenNext;
                    double nyNext = dyNext / lenNext;
                    
                    // Perpendicular vectors
                    double perpXPrev = -nyPrev;
                    double perpYPrev = nxPrev;
                    double perpXNext = -nyNext;
                    // Positive distances move toward the left of the direction of travel, so which
                    // side counts as inward depends on whether the loop runs clockwise or
                    // counterclockwise.
                    double perpYNext = nxNext;
                    
                    // Average the two perpendiculars
                    double avgPerpX = perpXPrev + perpXNext;
                    double avgPerpY = perpYPrev + perpYNext;
                    
                    // Normalize
                    double avgLen = Math.Sqrt(avgPerpX * avgPerpX + avgPerpY * avgPerpY);
                    if (avgLen > 0)
                    {
                        avgPerpX /= avgLen;
                        avgPerpY /= avgLen;
                        
                        // Offset the point
                        UV offsetPoint = new UV(
                            curr.U + avgPerpX * offsetDist,
                            curr.V + avgPerpY * offsetDist
                        );
                        offsetPoints.Add(offsetPoint);
                    }
                    else
                    {
                        // A vertex whose two edge normals cancel exactly stays in place.
                        offsetPoints.Add(curr);
                    }
                }
                else
                {
                    // A vertex that shares its position with a neighbour also stays in place, so
                    // every branch adds exactly one point and the output has one point per input
                    // point.
                    offsetPoints.Add(curr);
                }
            }
            
            return offsetPoints;
        }
        
        /// <summary>
        /// Sutherland-Hodgman polygon clipping algorithm
        /// Clips subject polygon against clip polygon, keeping only the part inside
        /// </summary>
        private static List<UV> SutherlandHodgmanClip(List<UV> subjectPolygon, List<UV> clipPolygon)
        {
            // Check if a point is inside an edge (left side)
            bool Inside(UV p, UV edgeStart, UV edgeEnd)
            {
                // Left-of-edge test using the 2D cross product; points on the edge count as
                // inside. Example: edge (0,0)->(1,0) and point (0.5,1) give 1 * 1 - 0 * 0.5 = 1,
                // which is inside. The clip loop therefore has to run counterclockwise for its
                // interior to count as inside.
                double cross = (edgeEnd.U - edgeStart.U) * (p.V - edgeStart.V) -
                              (edgeEnd.V - edgeStart.V) * (p.U - edgeStart.U);
                return cross >= 0;
            }
            
            // Find intersection between two lines
            UV Intersection(UV p1, UV p2, UV cp1, UV cp2)
            {
                UV dc = new UV(cp1.U - cp2.U, cp1.V - cp2.V);
                UV dp = new UV(p1.U - p2.U, p1.V - p2.V);
                double n1 = cp1.U * cp2.V - cp1.V * cp2.U;
                double n2 = p1.U * p2.V - p1.V * p2.U;
                double n3 = dc.U * dp.V - dc.V * dp.U;
                
                // Intersects the two infinite lines using determinants. When they are parallel,
                // the end point p2 is returned instead of dividing by zero.
                if (n3 == 0) return p2; // Parallel lines
                
                double x = (n1 * dp.U - n2 * dc.U) / n3;
                double y = (n1 * dp.V - n2 * dc.V) / n3;
                return new UV(x, y);
            }
            
            // A null for either polygon gives null, which the caller skips.
            if (subjectPolygon == null || clipPolygon == null)
            {
                return null;
            }
            
            // Each pass keeps the part of the current result on the inside of one clip edge. After
            // all edges the result is the intersection for a convex, counterclockwise clip loop.
            List<UV> outputList = subjectPolygon;
            
            // Clip against each edge of clip polygon
            for (int i = 0; i < clipPolygon.Count; i++)
            {
                List<UV> inputList = outputList;
                outputList = new List<UV>();
                
                // Once a pass empties the polygon, the remaining edges are skipped and the empty
                // list is returned.
                if (inputList.Count == 0) break;
                
                UV edgeStart = clipPolygon[i];
                UV edgeEnd = clipPolygon[(i + 1) % clipPolygon.Count];
                
                // S starts at the last vertex, so the closing edge from the last vertex to the
                // first is handled in the first step.
                UV S = inputList.Last();
                
                foreach (UV E in inputList)
                {
                    bool SInside = Inside(S, edgeStart, edgeEnd);
                    bool EInside = Inside(E, edgeStart, edgeEnd);
                    
                    // The four edge cases are handled as follows. Inside to inside keeps E.
                    // Outside to inside adds the crossing and then E. Inside to outside adds only
                    // the crossing, and outside to outside adds nothing.
                    if (EInside)
                    {
                        if (!SInside)
                        {
                            outputList.Add(Intersection(S, E, edgeStart, edgeEnd));
                        }
                        outputList.Add(E);
                    }
                    else if (SInside)
                    {
                        outputList.Add(Intersection(S, E, edgeStart, edgeEnd));
                    }
                    S = E;
                }
            }
            
            return outputList;
        }

        /// <summary>
        /// Creates pattern geometry (holes or extrusions) from polygon UV coordinates
        /// </summary>
        private int CreatePatternGeometry(Document doc, Autodesk.Revit.DB.Face face, 
            List<List<UV>> polygonsUV, PatternOptions options, string wallId)
        {
            try
            {
                // Null or empty input creates nothing and reports 0.
                if (polygonsUV == null || polygonsUV.Count == 0)
                {
                    return 0;
                }

                // options.CreateHoles chooses between hole creation and extrusion creation. The
                // returned count comes from whichever helper runs, and exceptions propagate to the
                // caller.
                if (options.CreateHoles)
                {
                    return CreateFlatWallHoles(doc, face, polygonsUV, options, wallId);
                }
                else
                {
                    return CreatePatternExtrusions(doc, face, polygonsUV, options, wallId);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates a solid from UV polygon vertices by projecting them onto the wall face
        /// </summary>
        private Autodesk.Revit.DB.Solid CreatePatternHoleSolid(
            Autodesk.Revit.DB.Face face, 
            List<UV> polyUV, 
            double wallThickness)
        {
            try
            {
                List<XYZ> vertices3D = new List<XYZ>();
                // Each UV vertex is evaluated on the face. Vertices that throw or return null are
                // skipped, so the solid follows only the points that evaluated.
                foreach (UV uv in polyUV)
                {
                    try
                    {
                        XYZ point3D = face.Evaluate(uv);
                        if (point3D != null)
                {
                            vertices3D.Add(point3D);
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }

                if (vertices3D.Count < 3)
                {
                    return null;
                }

                List<Curve> curves = new List<Curve>();
                for (int i = 0; i < vertices3D.Count; i++)
                {
                    XYZ p1 = vertices3D[i];
                    XYZ p2 = vertices3D[(i + 1) % vertices3D.Count];
                    
                    // Edges at or below LabSurfaceMicroOffset are skipped and Line.CreateBound
                    // failures are swallowed, so a polygon can lose edges here.
                    if (p1.DistanceTo(p2) > LabSurfaceMicroOffset)
                    {
                        try
                        {
                            Line line = Line.CreateBound(p1, p2);
                            if (line != null)
                            {
                                curves.Add(line);
                            }
                        }
                        catch { }
                    }
                }

                if (curves.Count < 3)
                {
                    return null;
                }

                // CurveLoop.Create throws when the curves are not contiguous, for instance after
                // an edge was skipped above. That exception lands in the outer catch and yields
                // null.
                CurveLoop loop = CurveLoop.Create(curves);
                if (loop == null || loop.IsOpen())
                {
                    return null;
                }

                // The extrusion direction comes from GetRobustFaceNormal using the evaluated
                // vertices; a null normal means no solid is made.
                XYZ normal = GetRobustFaceNormal(face, vertices3D);
                if (normal == null)
                {
                    return null;
                }

                // The single profile loop is extruded along that normal by wallThickness. Any
                // failure in this method returns null rather than throwing.
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop },
                    normal,
                    wallThickness);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
