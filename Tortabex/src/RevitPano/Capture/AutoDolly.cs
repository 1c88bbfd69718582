using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using UIDocument = Autodesk.Revit.UI.UIDocument;

namespace RevitPano.Capture;

/// <summary>
/// Pulls the capture eye toward the first solid model element ahead of the camera, so the
/// capture lands at a sensible distance from the subject instead of floating far away from it.
/// Returns the unchanged eye when there is no subject ahead, the subject is already close,
/// or anything fails.
/// Geometry only — no Revit API transaction needed.
/// </summary>
public static class AutoDolly
{
    /// <summary>Fraction of the eye→subject distance covered by the dolly move.</summary>
    private const double DollyFraction = 0.25;
    /// <summary>The subject stands this fraction of its longest footprint extent away.</summary>
    private const double SubjectStandFraction = 0.8;
    /// <summary>At or under this distance to the subject, the eye stays put (already close).</summary>
    private const double KeepWithinFeet = 20.0;
    /// <summary>Never stand closer than this from the subject (feet).</summary>
    private const double MinStandFeet = 5.0;
    /// <summary>Elements whose near faces sit within this depth of the first hit are one cluster.</summary>
    private const double ClusterGapFeet = 30.0;

    /// <summary>
    /// subjectAzimuthRad is set only when the eye actually moves, and it stays null on every early
    /// return.
    /// </summary>
    public static XYZ ResolveEye(UIDocument uidoc, View3D view, out double? subjectAzimuthRad)
    {
        subjectAzimuthRad = null;
        var doc = uidoc.Document;
        var orient = view.GetOrientation();
        XYZ eye = orient.EyePosition;

        try
        {
            Log($"ResolveEye ENTER view='{view.Name}'");
            Log($"eye=({eye.X:F2},{eye.Y:F2},{eye.Z:F2})");

            XYZ direction = orient.ForwardDirection.Normalize();

            var hit = SubjectAlongRay(doc, view, eye, direction);
            Log("SubjectAlongRay result: " + (hit?.entryDist.ToString("F2") ?? "null"));

            // With no model element ahead along the view direction the eye stays where it is.
            if (hit is null) return eye;

            var box = hit.Value.box;
            XYZ subjectPoint = (box.Min + box.Max) / 2.0;
            // The aim point is the centre of the cluster box, which may lie off the original view
            // ray.
            XYZ toSubject = (subjectPoint - eye).Normalize();

            // The entry distance is measured again along the new direction to the centre, because
            // the cluster hit distance followed the forward ray.
            double? range = RayBoxEntry(eye, toSubject, box.Min, box.Max);

            if (range is null)
            {
                Log("RayBox null → returning eye unchanged");
                return eye;
            }

            double maxExtent = Math.Max(Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y),
                                        box.Max.Z - box.Min.Z);

            if (range.Value <= KeepWithinFeet)
            {
                Log($"range <= keep-within {KeepWithinFeet} → returning eye unchanged");
                return eye;
            }

            // Stand back from the subject — never inside its footprint. The hit distance is to the
            // nearest surface, which for a wide subject can be well short of clear framing.
            double standDist = Math.Max(MinStandFeet,
                Math.Max(range.Value * DollyFraction, maxExtent * SubjectStandFraction));
            // A subject large relative to its distance would need the eye to move backwards or not
            // at all, so the eye is left alone.
            if (standDist >= range.Value)
            {
                Log($"extent {maxExtent:F2}: standDist {standDist:F2} >= range {range.Value:F2} → returning eye unchanged");
                return eye;
            }

            XYZ target = eye + toSubject * (range.Value - standDist);
            // The azimuth is measured from +Y toward +X, so (1,0) gives 90° and (0,1) gives 0°.
            subjectAzimuthRad = Math.Atan2(toSubject.X, toSubject.Y);
            Log($"AutoDolly ENGAGED: dolled {range.Value - standDist:F2} ft " +
                $"→ {standDist:F2} ft from subject (extent={maxExtent:F2}) target=({target.X:F2},{target.Y:F2},{target.Z:F2}) subjectAz={subjectAzimuthRad * 180 / Math.PI:F2}deg");
            return target;
        }
        catch (Exception ex)
        {
            Log($"EXC {ex.GetType().Name}: {ex.Message} → returning eye unchanged");
            return eye;
        }
    }

    /// <summary>Dev trace (temp dir). Swallows all errors so a logging failure can never
    /// break a capture in front of a user.</summary>
    private static void Log(string line)
    {
        try
        {
            string path = Path.Combine(Path.GetTempPath(), "TortabexPano_autoDolly.txt");
            File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} {line}\n");
        }
        catch { /* swallow */ }
    }

    /// <summary>
    /// First element ahead of the eye along <paramref name="direction"/> that carries real
    /// geometry, located by clustering the near faces of the visible elements: everything within
    /// ClusterGapFeet of the first hit forms the subject cluster, returned as the union of those
    /// elements' bounding boxes (so a group of furniture yields the whole group).
    /// </summary>
    private static (BoundingBoxXYZ box, double entryDist)? SubjectAlongRay(
        Document doc, View3D view, XYZ eye, XYZ direction)
    {
        var candidates = new List<(double entry, BoundingBoxXYZ box, Element element)>();
        // Only elements visible in this view are collected, so hidden elements can never become
        // the subject.
        foreach (var elem in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
        {
            var cat = elem.Category;
            if (cat is null || cat.CategoryType != CategoryType.Model) continue;
            // Skip transparent/helper elements
            var bic = cat.BuiltInCategory;
            // These categories are left out of subject detection.
            if (bic == BuiltInCategory.OST_RoomSeparationLines
                || bic == BuiltInCategory.OST_Areas
                || bic == BuiltInCategory.OST_MedialAreas
                || bic == BuiltInCategory.OST_GenericModel) continue;
            BoundingBoxXYZ? box = elem.get_BoundingBox(view);
            if (box is null) continue;
            // Boxes the eye sits inside, or boxes behind it, return null from the ray test and are
            // excluded.
            double? entry = RayBoxEntry(eye, direction, box.Min, box.Max);
            if (entry is not null) candidates.Add((entry.Value, box, elem));
        }

        if (candidates.Count == 0) return null;

        // Sort by entry distance — first hit defines the subject. Cluster: all elements within
        // ClusterGapFeet of the first hit belong to the same subject.
        candidates.Sort((a, b) => a.entry.CompareTo(b.entry));
        double firstEntry = candidates[0].entry;
        double lastEntry  = firstEntry;
        var union = new BoundingBoxXYZ
        {
            Min = candidates[0].box.Min,
            Max = candidates[0].box.Max
        };
        int clusterCount = 0;
        foreach (var (entry, box, _) in candidates)
        {
            // The gap is counted from the furthest member so far, so a chain of elements each
            // within 30 ft can extend the cluster past 30 ft from the first hit.
            if (entry - lastEntry > ClusterGapFeet) break;
            lastEntry = Math.Max(lastEntry, entry);
            union.Min = new XYZ(Math.Min(union.Min.X, box.Min.X), Math.Min(union.Min.Y, box.Min.Y), Math.Min(union.Min.Z, box.Min.Z));
            union.Max = new XYZ(Math.Max(union.Max.X, box.Max.X), Math.Max(union.Max.Y, box.Max.Y), Math.Max(union.Max.Z, box.Max.Z));
            clusterCount++;
        }

        var firstElem = candidates[0].element;
        Log($"SubjectAlongRay: first={firstElem.Category?.Name}/'{firstElem.Name}' id={firstElem.Id} entryDist={firstEntry:F2} cluster={clusterCount} unionBox=({union.Min.X:F2},{union.Min.Y:F2},{union.Min.Z:F2})-({union.Max.X:F2},{union.Max.Y:F2},{union.Max.Z:F2})");

        return (union, firstEntry);
    }

    /// <summary>Slab-method ray/AABB intersection; null on miss or box fully behind the origin.</summary>
    private static double? RayBoxEntry(XYZ origin, XYZ direction, XYZ min, XYZ max)
    {
        double tMin = double.NegativeInfinity, tMax = double.PositiveInfinity;
        for (int axis = 0; axis < 3; axis++)
        {
            double o = axis == 0 ? origin.X : axis == 1 ? origin.Y : origin.Z;
            double d = axis == 0 ? direction.X : axis == 1 ? direction.Y : direction.Z;
            double lo = axis == 0 ? min.X : axis == 1 ? min.Y : min.Z;
            double hi = axis == 0 ? max.X : axis == 1 ? max.Y : max.Z;

            // A ray parallel to an axis misses unless its origin already lies between that axis's
            // slab bounds.
            if (Math.Abs(d) < 1e-9)
            {
                if (o < lo || o > hi) return null;
                continue;
            }
            double t1 = (lo - o) / d, t2 = (hi - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tMin = Math.Max(tMin, t1);
            tMax = Math.Min(tMax, t2);
            if (tMin > tMax) return null;
        }
        // A non-positive tMin means the origin is inside or past the box, and both cases count as
        // a miss.
        return tMin > 0 ? tMin : null;
    }
}
