/*
 * Geometry support for laying copies of elements along a path in Revit. Curves are read from
 * elements, and several picked curves can be chained end to end and refitted as one Hermite
 * spline. CalculatePointsAndAngles then places points on a curve, either at a fixed spacing in
 * metres or as a fixed count. It can also give plan angles from the curve tangent, unwrapped so
 * that neighbouring angles differ by at most 180 degrees. CopyElement and RotateElement move a
 * copy to a point and turn it about a vertical axis; on any exception they give null or make no
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex.Tools.PathArray
{
    public static class GeometryHelper
    {
        /// <summary>
        /// Tries three sources in order: the geometry curve of a CurveElement, the curve of a
        /// LocationCurve, then the first Curve among the top-level objects of the element's
        /// geometry read with default Options. Returns null when none applies, including when the
        /// element has no geometry.
        /// </summary>
        public static Curve? GetCurveFromElement(Element element)
        {
            if (element is CurveElement curveElement)
                return curveElement.GeometryCurve;

            if (element.Location is LocationCurve locationCurve)
                return locationCurve.Curve;

            var geometry = element.get_Geometry(new Options());
            if (geometry != null)
            {
                foreach (var obj in geometry)
                {
                    if (obj is Curve curve)
                        return curve;
                    if (obj is Line line)
                        return line;
                }
            }

            return null;
        }

        public static double GetCurveLength(Curve curve)
        {
            return curve.Length;
        }

        /// <summary>
        /// Empty input gives null and a single curve comes back unchanged. Otherwise the curves are
        /// chained by OrderCurvesIntoPath and, if more than one is left, resampled and refitted as
        /// a single non-periodic HermiteSpline through the samples.
        /// </summary>
        public static Curve? JoinCurves(List<Curve> curves)
        {
            if (curves.Count == 0)
                return null;

            if (curves.Count == 1)
                return curves[0];

            var orderedCurves = OrderCurvesIntoPath(curves);

            if (orderedCurves.Count == 0)
                return null;

            if (orderedCurves.Count == 1)
                return orderedCurves[0];

            // Each curve is sampled at 21 evenly spaced normalized parameters (0, 0.05 … 1). A
            // sample within 0.001 ft of the previous kept point is skipped, so the shared end of
            // two touching curves is kept once: two chained lines give 21 + 20 = 41 points.
            var points = new List<XYZ>();
            foreach (var curve in orderedCurves)
            {
                int numSamples = 20;
                for (int i = 0; i <= numSamples; i++)
                {
                    double t = (double)i / numSamples;
                    XYZ point = curve.Evaluate(t, true);

                    if (points.Count == 0 || points.Last().DistanceTo(point) > 0.001)
                    {
                        points.Add(point);
                    }
                }
            }

            // All samples fell onto one point, so no spline can be built and the first ordered
            // curve is returned instead.
            if (points.Count < 2)
                return orderedCurves[0];

            try
            {
                var tangents = new List<XYZ>();
                for (int i = 0; i < points.Count; i++)
                {
                    XYZ tangent;
                    if (i == 0)
                        tangent = (points[1] - points[0]).Normalize();
                    else if (i == points.Count - 1)
                        tangent = (points[i] - points[i - 1]).Normalize();
                    else
                        tangent = (points[i + 1] - points[i - 1]).Normalize();
                    tangents.Add(tangent);
                }

                var spline = HermiteSpline.Create(points, false);
                return spline;
            }
            catch
            {
                // If spline creation throws, only the first curve of the chain is returned.
                return orderedCurves[0];
            }
        }

        /// <summary>
        /// Greedy chaining outward from both ends of the first curve. Each step takes the first
        /// remaining curve whose start or end lies within 0.01 ft of the current end, or else of
        /// the current start. A curve that matches the wrong way round is reversed, so the path
        /// keeps running forward.
        /// </summary>
        private static List<Curve> OrderCurvesIntoPath(List<Curve> curves)
        {
            if (curves.Count <= 1)
                return curves;

            var result = new List<Curve>();
            var remaining = new List<Curve>(curves.Skip(1));
            result.Add(curves[0]);

            double epsilon = 0.01;

            while (remaining.Count > 0)
            {
                XYZ currentEnd = result[result.Count - 1].GetEndPoint(1);
                bool found = false;

                for (int i = 0; i < remaining.Count; i++)
                {
                    var curve = remaining[i];
                    XYZ start = curve.GetEndPoint(0);
                    XYZ end = curve.GetEndPoint(1);

                    if (currentEnd.DistanceTo(start) < epsilon)
                    {
                        result.Add(curve);
                        remaining.RemoveAt(i);
                        found = true;
                        break;
                    }
                    else if (currentEnd.DistanceTo(end) < epsilon)
                    {
                        result.Add(curve.CreateReversed());
                        remaining.RemoveAt(i);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // Prepending is mirrored: a curve whose end meets the chain start is inserted
                    // as it is, and one whose start meets it is reversed first.
                    XYZ currentStart = result[0].GetEndPoint(0);
                    for (int i = 0; i < remaining.Count; i++)
                    {
                        var curve = remaining[i];
                        if (currentStart.DistanceTo(curve.GetEndPoint(1)) < epsilon)
                        {
                            result.Insert(0, curve);
                            remaining.RemoveAt(i);
                            found = true;
                            break;
                        }
                        else if (currentStart.DistanceTo(curve.GetEndPoint(0)) < epsilon)
                        {
                            result.Insert(0, curve.CreateReversed());
                            remaining.RemoveAt(i);
                            found = true;
                            break;
                        }
                    }
                }

                // No remaining curve touches either end of the chain, so the loop stops and the
                // leftover curves are left out of the result.
                if (!found)
                    break;
            }

            return result;
        }

        /// <summary>
        /// Tries, in order, the LocationPoint, the point at normalized parameter 0.5 of a
        /// LocationCurve, and the centre of the bounding box queried with a null view. Null when
        /// none of these exists.
        /// </summary>
        public static XYZ? GetElementLocation(Element element)
        {
            if (element.Location is LocationPoint locationPoint)
                return locationPoint.Point;

            if (element.Location is LocationCurve locationCurve)
                return locationCurve.Curve.Evaluate(0.5, true);

            var boundingBox = element.get_BoundingBox(null);
            if (boundingBox != null)
            {
                return new XYZ(
                    (boundingBox.Min.X + boundingBox.Max.X) / 2,
                    (boundingBox.Min.Y + boundingBox.Max.Y) / 2,
                    (boundingBox.Min.Z + boundingBox.Max.Z) / 2);
            }

            return null;
        }

        /// <summary>
        /// Averages the locations from GetElementLocation component by component, ignoring elements
        /// that have none. With no usable location the result is XYZ.Zero rather than null.
        /// </summary>
        public static XYZ GetCentroid(IList<Element> elements)
        {
            var points = new List<XYZ>();

            foreach (var element in elements)
            {
                var location = GetElementLocation(element);
                if (location != null)
                    points.Add(location);
            }

            if (points.Count == 0)
                return XYZ.Zero;

            double x = points.Average(p => p.X);
            double y = points.Average(p => p.Y);
            double z = points.Average(p => p.Z);

            return new XYZ(x, y, z);
        }

        /// <summary>
        /// Fixed factor of 3.28084 ft per metre; for example, 2 m gives 6.56168 ft.
        /// </summary>
        public static double MetersToFeet(double meters)
        {
            return meters * 3.28084;
        }

        /// <summary>
        /// tangentAngles stays empty unless CopyRotation is set. In that case it holds one angle in
        /// degrees per point, in the same order, unwrapped across the whole list.
        /// </summary>
        public static void CalculatePointsAndAngles(Curve curve, PathCopySettings settings, out List<XYZ> points, out List<double> tangentAngles)
        {
            if (settings.UseDistanceMode)
            {
                points = GetPointsAlongCurveByDistance(curve, settings.DistanceValue);
            }
            else
            {
                points = GetPointsAlongCurveByAmount(curve, settings.AmountValue);
            }

            tangentAngles = new List<double>();
            if (settings.CopyRotation)
            {
                foreach (var point in points)
                {
                    XYZ tangent = GetTangentAtPoint(curve, point);
                    double angle = GetTangentAngle(tangent);
                    tangentAngles.Add(angle);
                }
                tangentAngles = UnwrapAngles(tangentAngles);
            }
        }

        /// <summary>
        /// Gives only the start point when the spacing is zero or less, or longer than the curve.
        /// Otherwise points sit at arc lengths 0, d, 2d … while still below the curve length, so
        /// the end point is never added. For example, 1 m (3.28084 ft) on a 10 ft curve gives
        /// points at 0, 3.28, 6.56 and 9.84 ft.
        /// </summary>
        private static List<XYZ> GetPointsAlongCurveByDistance(Curve curve, double distanceMeters)
        {
            var points = new List<XYZ>();
            double distanceFeet = MetersToFeet(distanceMeters);
            double curveLength = curve.Length;

            if (distanceFeet <= 0 || distanceFeet > curveLength)
            {
                points.Add(curve.GetEndPoint(0));
                return points;
            }

            // Distances are walked on the tessellated polyline, scaled by
            // polylineLength/curveLength so they stay proportional along it. Each polyline point
            // is then projected back onto the true curve, and the polyline point itself is used
            // when Project returns null.
            var polyline = curve.Tessellate();
            double polylineLength = 0;
            for (int i = 1; i < polyline.Count; i++)
                polylineLength += polyline[i - 1].DistanceTo(polyline[i]);

            double currentDistance = 0;
            while (currentDistance < curveLength)
            {
                XYZ approx = GetPointAtDistance(polyline, currentDistance * polylineLength / curveLength);
                var projection = curve.Project(approx);
                XYZ point = projection != null ? projection.XYZPoint : approx;
                points.Add(point);
                currentDistance += distanceFeet;
            }

            return points;
        }

        /// <summary>
        /// Subtracts each segment length from distance until the distance falls inside a segment,
        /// then interpolates linearly along it. Zero-length segments are passed over, and a
        /// distance past the total length returns the last vertex.
        /// </summary>
        private static XYZ GetPointAtDistance(IList<XYZ> polyline, double distance)
        {
            for (int i = 1; i < polyline.Count; i++)
            {
                double segment = polyline[i - 1].DistanceTo(polyline[i]);
                if (segment > 0 && distance <= segment)
                    return polyline[i - 1] + (polyline[i] - polyline[i - 1]) * (distance / segment);
                distance -= segment;
            }
            return polyline[polyline.Count - 1];
        }

        /// <summary>
        /// Places amount points at evenly spaced normalized parameters with both ends included:
        /// amount 5 gives 0, 0.25, 0.5, 0.75 and 1. Amount 1, or any amount below 1, gives only the
        /// start point.
        /// </summary>
        private static List<XYZ> GetPointsAlongCurveByAmount(Curve curve, int amount)
        {
            var points = new List<XYZ>();

            if (amount < 1)
            {
                points.Add(curve.GetEndPoint(0));
                return points;
            }

            int divisions = amount > 1 ? amount - 1 : 1;

            for (int i = 0; i < amount; i++)
            {
                double parameter = amount > 1 ? (double)i / divisions : 0.0;
                XYZ point = curve.Evaluate(parameter, true);
                points.Add(point);
            }

            return points;
        }

        /// <summary>
        /// Projects the point to get its raw parameter, then returns the normalized first
        /// derivative there. If that throws or Project returns null, it falls back to the
        /// start-to-end chord direction, and last of all to the X axis.
        /// </summary>
        private static XYZ GetTangentAtPoint(Curve curve, XYZ point)
        {
            try
            {
                var projectionResult = curve.Project(point);
                if (projectionResult != null)
                {
                    var derivatives = curve.ComputeDerivatives(projectionResult.Parameter, false);
                    return derivatives.BasisX.Normalize();
                }
            }
            catch { }

            try
            {
                XYZ start = curve.GetEndPoint(0);
                XYZ end = curve.GetEndPoint(1);
                return (end - start).Normalize();
            }
            catch { }

            return XYZ.BasisX;
        }

        /// <summary>
        /// Plan angle of the tangent in degrees from Atan2, ignoring Z, in the range -180 to 180.
        /// </summary>
        private static double GetTangentAngle(XYZ tangentVector)
        {
            double angleRad = Math.Atan2(tangentVector.Y, tangentVector.X);
            return angleRad * 180.0 / Math.PI;
        }

        /// <summary>
        /// Shifts each angle by whole turns of 360 until it lies within 180 of the previous
        /// unwrapped value, so a run of rotations has no jump. Example: 170 followed by -175 gives
        /// a difference of -345, so -175 becomes 185.
        /// </summary>
        private static List<double> UnwrapAngles(List<double> angleList)
        {
            if (angleList.Count == 0)
                return angleList;

            var unwrappedList = new List<double> { angleList[0] };

            for (int i = 1; i < angleList.Count; i++)
            {
                double currentAngle = angleList[i];
                double previousUnwrapped = unwrappedList[unwrappedList.Count - 1];

                double diff = currentAngle - previousUnwrapped;

                while (diff > 180.0)
                {
                    currentAngle -= 360.0;
                    diff = currentAngle - previousUnwrapped;
                }

                while (diff < -180.0)
                {
                    currentAngle += 360.0;
                    diff = currentAngle - previousUnwrapped;
                }

                unwrappedList.Add(currentAngle);
            }

            return unwrappedList;
        }

        /// <summary>
        /// Copies by pure translation from sourcePoint to targetPoint and returns the first new
        /// element. Any exception or empty result gives null.
        /// </summary>
        public static Element? CopyElement(Document doc, Element element, XYZ sourcePoint, XYZ targetPoint)
        {
            try
            {
                var translation = targetPoint - sourcePoint;
                var elementIds = new List<ElementId> { element.Id };
                var copiedIds = ElementTransformUtils.CopyElements(doc, elementIds, translation);

                if (copiedIds != null && copiedIds.Count > 0)
                {
                    return doc.GetElement(copiedIds.First());
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Builds a 2 ft vertical line through axisPoint as the axis, converts degrees to radians
        /// and rotates about it. Any exception is ignored and leaves the element unrotated.
        /// </summary>
        public static void RotateElement(Document doc, Element element, XYZ axisPoint, double angleDegrees)
        {
            try
            {
                var axisStart = new XYZ(axisPoint.X, axisPoint.Y, axisPoint.Z - 1);
                var axisEnd = new XYZ(axisPoint.X, axisPoint.Y, axisPoint.Z + 1);
                var line = Line.CreateBound(axisStart, axisEnd);

                double angleRad = angleDegrees * Math.PI / 180.0;

                ElementTransformUtils.RotateElement(doc, element.Id, line, angleRad);
            }
            catch { }
        }
    }
}
