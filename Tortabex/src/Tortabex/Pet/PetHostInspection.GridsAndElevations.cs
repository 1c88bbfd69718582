/*
 * Turns parsed chat requests into previewed Revit edits: a new grid system laid beside any
 * existing grids, and four interior elevations for each placed room. Each planner checks the
 * request and the model up front, throwing CapabilityBlockedException when it cannot go ahead.
 * Otherwise it returns a readable summary and an EditPlan whose Apply delegate makes the changes
 * later against the document it is given. Wall placement and symbol lookup helpers sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet;

internal sealed partial class PetHostInspection
{
    // "add a grid 2 x 3 at 6 m"
    private static (string, EditPlan) PlanGrids(Document doc, JsonObject r)
    {
        // A missing count reads as zero, so asking only for "across" gives a row of vertical lines
        // and no horizontal ones.
        int across = Int(r["across"]) ?? 0, down = Int(r["down"]) ?? 0;
        if (across < 0 || down < 0 || across + down == 0 || across > 60 || down > 60)
            throw new CapabilityBlockedException("A grid system is built from up to 60 vertical lines across and 60 horizontal lines down — name at least one count, and keep each within 60.");
        // Vertical spacing falls back to the horizontal spacing, so a single "6 m" spaces both
        // directions.
        double deltaX = Meters(r["deltaX"], 0), deltaY = Meters(r["deltaY"], deltaX);
        double min = UnitUtils.ConvertToInternalUnits(1, UnitTypeId.Meters);
        // Spacing only matters when a direction has two or more lines, and the check requires at
        // least one meter.
        if ((across > 1 && deltaX < min) || (down > 1 && deltaY < min))
            throw new CapabilityBlockedException("Grid lines at 0.3 m or closer are treated as duplicates and Revit refuses them — space the lines further apart.");

        // Every line runs this far past the outermost crossing line at both ends.
        double bubble = UnitUtils.ConvertToInternalUnits(2, UnitTypeId.Meters);
        // Example: 2 across and 3 down at 6 m gives width 6 m and depth 12 m, so vertical lines
        // run from -2 m to 14 m in Y and horizontal ones span 6 m plus 2 m at each end.
        double width = Math.Max(across - 1, 0) * deltaX, depth = Math.Max(down - 1, 0) * deltaY;
        // With only one direction requested, the lines get a length of at least 10 m instead of
        // the zero span of the missing direction.
        double rise = width > 0 ? width : Math.Max(depth, UnitUtils.ConvertToInternalUnits(10, UnitTypeId.Meters));
        double run  = depth > 0 ? depth : Math.Max(width, UnitUtils.ConvertToInternalUnits(10, UnitTypeId.Meters));
        var existing = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
        var names = existing.Select(g => g.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool Plain(GridType g) =>
            !g.Name.Contains("2D", StringComparison.OrdinalIgnoreCase);
        bool Bubbled(GridType g) =>
            Plain(g) && !g.Name.Contains("No Bubble", StringComparison.OrdinalIgnoreCase);

        // The new block starts 10 m past the largest X of any existing grid end point, so it does
        // not overlap; with no grids it starts at the origin.
        double south = existing.Count == 0
            ? 0
            : existing.SelectMany(g => new[] { g.Curve.GetEndPoint(0), g.Curve.GetEndPoint(1) }).Max(p => p.X)
              + UnitUtils.ConvertToInternalUnits(10, UnitTypeId.Meters);
        // Vertical lines take numbers from 1 and horizontal lines take Letters from index 0,
        // skipping any name already used (case-insensitively). Each new name joins the set, so
        // later lines in the same plan cannot reuse it.
        int number = 1, letter = 0;
        var lines = new List<(string Name, XYZ A, XYZ B)>();
        for (int i = 0; i < across; i++)
        {
            while (names.Contains(number.ToString(System.Globalization.CultureInfo.InvariantCulture))) number++;
            var name = number++.ToString(System.Globalization.CultureInfo.InvariantCulture); names.Add(name);
            var x = south + i * deltaX;
            lines.Add((name, new XYZ(x, -bubble, 0), new XYZ(x, run + bubble, 0)));
        }
        for (int i = 0; i < down; i++)
        {
            while (names.Contains(Letters(letter))) letter++;
            var name = Letters(letter++); names.Add(name);
            var y = i * deltaY;
            lines.Add((name, new XYZ(south - bubble, y, 0), new XYZ(south + rise + bubble, y, 0)));
        }

        var types = new FilteredElementCollector(doc).OfClass(typeof(GridType)).Cast<GridType>().ToList();
        // Existing grid types sorted by how many grids use them, so the most common style is tried
        // first.
        var baseline = existing.GroupBy(g => g.GetTypeId()).OrderByDescending(g => g.Count())
            .Select(g => doc.GetElement(g.Key) as GridType).Where(g => g != null).Cast<GridType>().ToList();
        var wantType = Str(r["gridType"]);
        var type = wantType is { Length: > 0 }
            ? types.FirstOrDefault(g => g.Name.Contains(wantType, StringComparison.OrdinalIgnoreCase))
            : null;
        // Fallback order: a bubbled type in use, any bubbled type, a non-2D type in use, any
        // non-2D type. A requested name that matches nothing also lands here. If all fail, typeId
        // stays null and Grid.Create's default type is kept.
        type ??= baseline.FirstOrDefault(Bubbled) ?? types.FirstOrDefault(Bubbled)
              ?? baseline.FirstOrDefault(Plain)    ?? types.FirstOrDefault(Plain);
        var typeId = type?.Id;

        // lines holds the vertical lines first, so index across-1 is the last vertical and index
        // across is the first horizontal. Both are read only when that direction has lines.
        var lead = new[] {
            $"Draw a {lines.Count}-line grid",
            across <= 0 ? ""
                : $"\n{across} vertical lines, {lines.First().Name} to {lines[across - 1].Name}, {FormatMeters(deltaX)} apart.",
            down <= 0 ? ""
                : $"{(across > 0 ? "\nThen" : "\nJust")} {down} horizontal lines, {lines[across].Name} to {lines[^1].Name}, {FormatMeters(deltaY)} apart.",
            existing.Count > 0 ? $"\n{existing.Count} existing grids stay as they are; the new ones sit off to the side."
                : "\nNo existing grids anywhere in this project.",
            type != null ? "\nBubbled in the style of " + type.Name : "",
            "\nNew lines are numbered and lettered past the names already taken."
        };
        var plan = new EditPlan {
            Title = $"Add {lines.Count}-line grid",
            Apply = (Document d, UndoLog undo) => {
                foreach (var (name, a, b) in lines)
                {
                    // The end points were worked out when planning, so every line is created as
                    // previewed.
                    var grid = Grid.Create(d, Line.CreateBound(a, b));
                    grid.Name = name;
                    if (typeId != null) grid.ChangeTypeId(typeId);
                }
                return "Done — the project has a new grid system.";
            }
        };
        return (string.Concat(lead), plan);
    }

    /// <summary>
    /// Picks whichever of X or Y dominates the direction, with ties going to X, and describes its
    /// sign.
    /// </summary>
    private static string Facing(XYZ looking) =>
        Math.Abs(looking.X) >= Math.Abs(looking.Y) ? (looking.X > 0 ? "up into the world's +X" : "along the world's -X")
                                                   : (looking.Y > 0 ? "up into the world's +Y" : "along the world's -Y");

    // "draw the room elevations — four per room, 1:50"
    private static (string, EditPlan) PlanRoomElevations(Document doc, Targets t, JsonObject r)
    {
        // Only rooms with area and a location count, which excludes unplaced and unenclosed rooms.
        var rooms = t.Elements.OfType<Autodesk.Revit.DB.Architecture.Room>()
            .Where(x => x.Area > 0 && x.Location != null).ToList();
        if (rooms.Count == 0) throw new CapabilityBlockedException("There are no placed rooms in the project to view.");
        if (rooms.Count > 60)
            throw new CapabilityBlockedException(
                $"There are {rooms.Count} rooms here, and four interior elevations each would open {rooms.Count * 4} new views in one go. Select a handful of rooms first, then ask again.");

        var elevationType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                                .Where(v => v.ViewFamily == ViewFamily.Elevation).ToList();
        // Prefers an elevation type whose name mentions Interior, otherwise takes the first
        // elevation type found.
        var type = elevationType.FirstOrDefault(v => v.Name.Contains("Interior", StringComparison.OrdinalIgnoreCase))
                   ?? elevationType.FirstOrDefault()
                   ?? throw new CapabilityBlockedException("❌ There is no elevation view type in the model to build the view from.");
        var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan && v.GenLevel != null).ToList();

        var rows = new List<(string Room, string Plan, string Name)>();
        int leftOut = 0;
        foreach (var room in rooms)
        {
            // The first non-template floor plan on the room's level hosts the marker. Rooms on a
            // level without one are counted and skipped, not blocked.
            var plan = plans.FirstOrDefault(v => v.GenLevel!.Id == room.LevelId);
            if (plan == null) { leftOut++; continue; }
            // UniqueIds are stored rather than elements so that Apply looks them up again in its
            // own document. The label falls back to just the number when the room has no name.
            rows.Add((room.UniqueId, plan.UniqueId,
                (room.Number + " " + room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()).Trim()));
        }
        if (rows.Count == 0)
            throw new CapabilityBlockedException("None of those rooms sits on a level that has a floor plan view, so there is nowhere to anchor an elevation to — open its floor plan first.");

        // A missing or non-positive scale gives 1:50 in metric projects and 1:48 otherwise.
        int scale = Int(r["scale"]) is int asked && asked > 0
            ? asked
            : (doc.DisplayUnitSystem == DisplayUnit.METRIC ? 50 : 48);
        var vftId = type.Id;
        var lead = new[] {
            $"{rows.Count} rooms, {rows.Count * 4} new interior elevations — four per room, in its own intent folder — at 1:{scale}, each cropped to its room.",
            rows.Count > 20 ? "\nThat is over 20 new views; undo safely removes them." : "",
            "\nRooms: ",
            Sample(rows.Select(x => x.Name), rows.Count),
            leftOut > 0 ? $"\n{leftOut} rooms left out — on a level with no floor plan view." : ""
        };
        var plan2 = new EditPlan {
            Title = $"Draw elevations of {rows.Count} rooms",
            Size = rows.Count * 5,
            Apply = (Document d, UndoLog undo) => {
                var vft = (ViewFamilyType)d.GetElement(vftId);
                var taken = new FilteredElementCollector(d).OfClass(typeof(View)).Cast<View>()
                    .Select(v => v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                int built = 0;
                foreach (var (roomId, planId, name) in rows)
                {
                    var room    = (Autodesk.Revit.DB.Architecture.Room)d.GetElement(roomId);
                    var viewPlan = (ViewPlan)d.GetElement(planId);
                    // The room's location point centres the marker, with the origin used when the
                    // location is not a point.
                    var p = (room.Location as LocationPoint)?.Point ?? new XYZ(0, 0, 0);
                    var marker = ElevationMarker.CreateElevationMarker(d, vft.Id, p, scale);
                    for (int k = 0; k < 4; k++)
                    {
                        // The four marker slots give four views from the same point.
                        var section = marker.CreateElevation(d, viewPlan.Id, k);
                        // A view's ViewDirection points toward the viewer, so its negation is the
                        // direction the elevation looks.
                        var looking = section.ViewDirection.Negate();
                        section.CropBoxActive = true;
                        section.get_Parameter(BuiltInParameter.VIEWER_CROP_REGION)?.Set(1);
                        section.Scale = scale;
                        section.DetailLevel = ViewDetailLevel.Fine;
                        section.DisplayStyle = Autodesk.Revit.DB.DisplayStyle.Shading;
                        // These shared parameters are set only where the project defines them;
                        // otherwise the lookup is null and the call is skipped.
                        section.LookupParameter("Intent::Folder")?.Set("Elevations/Interiors");
                        section.LookupParameter("Intent::Category")?.Set("Room elevation");
                        section.LookupParameter("Intent::Status")?.Set("Design intent");
                        var baseTitle = $"Elevation: {name} — looking {Facing(looking)}";
                        var title = baseTitle;
                        // HashSet.Add fails on a taken title, so the loop tries "(2)", "(3)" and
                        // so on. The winning title is kept in the set for later views in the same
                        // run.
                        for (int n = 2; !taken.Add(title); n++) title = $"{baseTitle} ({n})";
                        section.Name = title;
                        built++;
                    }
                }
                return $"Done — {built} elevation view{(built == 1 ? "" : "s")} of {rows.Count} room{(rows.Count == 1 ? "" : "s")}, each cropped to its room and titled by what it faces.";
            }
        };
        return (string.Concat(lead), plan2);
    }

    private static void BesideWall(
        Document d, FamilyInstance instance, Wall wall, XYZ at, bool flip)
    {
        // Uses the wall's horizontal normal, reversed unless flip is set, as the direction the
        // instance should face and be pushed along.
        var normal = new XYZ(wall.Orientation.X, wall.Orientation.Y, 0).Normalize();
        if (!flip) normal = normal.Negate();
        var facing = new XYZ(instance.FacingOrientation.X, instance.FacingOrientation.Y, 0);
        // An instance with no horizontal facing, for example one pointing straight up, is not
        // turned.
        if (facing.GetLength() > 1e-9)
        {
            double turn = facing.Normalize().AngleOnPlaneTo(normal, XYZ.BasisZ);
            if (Math.Abs(turn) > 1e-6)
                ElementTransformUtils.RotateElement(d, instance.Id, Line.CreateUnbound(at, XYZ.BasisZ), turn);
        }
        // Regenerating makes the bounding box reflect the rotation before it is measured.
        d.Regenerate();
        var box = instance.get_BoundingBox(null);
        if (box == null) return;
        // The smallest offset along the normal from the point at to any of the eight box corners,
        // i.e. how far the back of the instance sits from at.
        double nearest = new[] { box.Min.X, box.Max.X }
            .SelectMany(x => new[] { box.Min.Y, box.Max.Y }
            .SelectMany(y => new[] { box.Min.Z, box.Max.Z }
            .Select(z => new XYZ(x, y, z)))).Min(p => normal.DotProduct(p - at));
        double standOff = UnitUtils.ConvertToInternalUnits(0.02, UnitTypeId.Meters);
        // Example: a 0.2 m wall with the nearest corner at -0.3 m gives a push of 0.1 + 0.02 + 0.3
        // = 0.42 m. The corner ends 0.12 m out, which is 2 cm off the face when at lies on the
        // wall's centreline.
        double push = wall.Width / 2 + standOff - nearest;
        if (Math.Abs(push) > 1e-6)
            ElementTransformUtils.MoveElement(d, instance.Id, normal * push);
    }

    private static FamilySymbol? FindSymbol(Document doc, string asked)
    {
        var families = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
        var want = Norm(asked);
        // Tries the family and type names joined, then the type name alone, then the family name
        // alone. At each stage the first match in collector order wins, and null means nothing
        // matched.
        return families.FirstOrDefault(f => Norm(f.Family.Name + f.Name) == want)
            ?? families.FirstOrDefault(f => Norm(f.Name) == want)
            ?? families.FirstOrDefault(f => Norm(f.Family.Name) == want);
    }
}
