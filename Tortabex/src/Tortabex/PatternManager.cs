using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex
{
    /// <summary>
    /// The live preview's way into the generator: one face's pattern as curve loops on the face,
    /// from the same polygons the generator cuts.
    /// </summary>
    internal static class PatternManager
    {
        internal static class PatternType
        {
            /// <summary>The custom (model line) pattern type, as the lab catalog names it.</summary>
            public static string Custom => PatternLab.PatternLabCatalog.Custom;
        }

        /// <summary>
        /// The pattern polygons of the referenced face as closed loops on its surface. Where a
        /// boundary is given, only polygons whose centre lies inside its first loop are kept.
        /// Segments shorter than the document's short-curve tolerance are skipped.
        /// </summary>
        internal static List<CurveLoop> Generate(Document doc, Reference faceRef, List<CurveLoop> boundary, PatternOptions options)
        {
            var face = doc.GetElement(faceRef)?.GetGeometryObjectFromReference(faceRef) as Face;
            if (face == null) return new List<CurveLoop>();
            var polygons = new PatternGenerator(doc, null).ComputePatternPolygons(face, options);
            var outline = boundary?.FirstOrDefault()?.Select(c => c.GetEndPoint(0)).ToList();
            double shortCurve = doc.Application.ShortCurveTolerance;
            var loops = new List<CurveLoop>();
            foreach (var polygon in polygons)
            {
                var points = polygon.Select(uv => face.Evaluate(uv)).ToList();
                if (points.Count < 3) continue;
                if (outline != null && !Inside(Centre(points), outline)) continue;
                var loop = new CurveLoop();
                for (int i = 0; i < points.Count; i++)
                {
                    XYZ a = points[i], b = points[(i + 1) % points.Count];
                    if (a.DistanceTo(b) > shortCurve) loop.Append(Line.CreateBound(a, b));
                }
                if (loop.NumberOfCurves() >= 3) loops.Add(loop);
            }
            return loops;
        }

        private static XYZ Centre(List<XYZ> points) =>
            new XYZ(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));

        // Even-odd test in the plane of the outline's best-fitting axes (the two largest spans).
        private static bool Inside(XYZ p, List<XYZ> outline)
        {
            double Span(Func<XYZ, double> axis) => outline.Max(axis) - outline.Min(axis);
            var axes = new Func<XYZ, double>[] { q => q.X, q => q.Y, q => q.Z }.OrderByDescending(Span).Take(2).ToArray();
            bool inside = false;
            for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
            {
                double xi = axes[0](outline[i]), yi = axes[1](outline[i]), xj = axes[0](outline[j]), yj = axes[1](outline[j]);
                double x = axes[0](p), y = axes[1](p);
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }
    }
}
