/*
 * Turns a JSON request into a confirmable edit of the open Revit project: floor or ceiling plan
 * views per level, tags in the active view, a stack of new levels, or rooms in unroomed enclosed
 * spaces. Each planner reads the document and checks the request. When nothing can or need be
 * done, it throws CapabilityBlockedException with a user-facing reason. Otherwise it returns a
 * reply asking the user to confirm, plus an EditPlan whose Apply delegate does the work later
 * against the document it is handed. Plans carry UniqueIds and plain values rather than live
 * elements, and Apply looks each one up again, skipping any that no longer exist.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using System.Text.Json.Nodes;
using PetCompanion.Core.Chat;


namespace Tortabex.Pet;

/// <summary>
/// Host side of the companion tools. It reads the Revit project's state and plans
/// undoable edits (plan views, tags, levels, rooms). Each edit is previewed before
/// it is applied.
/// </summary>
internal sealed partial class PetHostInspection : ICompanionHostInspection, ICompanionProjectAnalysis,
    ICompanionProjectInventory, ICompanionToolLifecycle, ICompanionToolSettings, ICompanionSettingsHistory,
    ICompanionActivity, ICompanionExecution, ICompanionSelection, ICompanionExecutionAvailability,
    ICompanionExecutionProgress, ICompanionScheduleStudio, ICompanionSettingsCatalogue, ICompanionToolInputs,
    ICompanionToolFaceInputs, ICompanionToolAnimation, ICompanionProjectQuery, ICompanionProjectEdit,
    ICompanionViewImage
{
    /// <summary>One undoable amend that creates a floor or ceiling plan view for each level
    /// that lacks one, or for every level when asked. A named view template is optional.</summary>
    private static (string ReplyText, EditPlan Plan) PlanFloorPlans(Document doc, JsonObject r)
    {
        // Any kind whose Norm result contains "ceiling" selects ceiling plans; every other value,
        // including an empty one, selects floor plans.
        bool ceiling = Norm(Str(r["kind"])).Contains("ceiling");
        var family = ceiling ? ViewFamily.CeilingPlan : ViewFamily.FloorPlan;
        // The first view family type of the chosen family is used. A project with none of that
        // family cannot get plans, so the request stops here.
        var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == family)
            ?? throw new CapabilityBlockedException($"This project has no {family} view type to build from.");
        // Only levels that already carry a main plan of the requested family count as covered.
        // MainPlanOfLevel decides which plans qualify.
        var have = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => MainPlanOfLevel(v) && v.ViewType == (ceiling ? ViewType.CeilingPlan : ViewType.FloorPlan))
            .Select(v => v.GenLevel.Id).ToHashSet();
        // Levels are ordered by elevation, so both the missing list and the sample in the reply
        // run from lowest to highest.
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).ToList();
        // Only an explicit true for all_levels rebuilds plans for covered levels; null or false
        // keeps the default of uncovered levels only.
        bool every = Bool(r["all_levels"]) == true;
        var missing = levels.Where(l => every || !have.Contains(l.Id)).ToList();
        // The template is matched by name, ignoring case, against all views. An empty name or no
        // match leaves templateView null, and the plan goes ahead without a template and without
        // mentioning one.
        string tpl = Str(r["template"]);
        View? templateView = tpl.Length == 0 ? null
            : new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => v.Name.Equals(tpl, StringComparison.OrdinalIgnoreCase));
        // This check comes after the template lookup, so a bad template name never matters when
        // every level is already covered.
        if (missing.Count == 0)
            throw new CapabilityBlockedException(
                "Every level that needs a " + (ceiling ? "ceiling" : "floor") + " plan already has one.");
        // Level UniqueIds and the type's ElementId are captured so Apply can find them again in
        // the document it receives.
        var ids = missing.Select(l => l.UniqueId).ToList();
        ElementId vftId = vft.Id;
        string reply = $"That will create {(ceiling ? "ceiling" : "floor")} plans for {missing.Count} levels" +
            (templateView != null ? $" from template {templateView.Name}" : "") +
            ".  Say \"do it\" to confirm, or \"cancel\".  petctl:needs-target" +
            Sample(missing.Select(l => l.Name), missing.Count);
        return ($"{reply}", new EditPlan
        {
            Title = $"Create {missing.Count} {(ceiling ? "ceiling" : "floor")} plan views",
            Apply = (adoc, _) =>
            {
                var made = new List<string>();
                foreach (string id in ids)
                {
                    // A level deleted between planning and confirmation is skipped, so made.Count
                    // can end up below missing.Count.
                    var lv = (Level?)adoc.GetElement(id); if (lv == null) continue;
                    var nv = ViewPlan.Create(adoc, vftId, lv.Id);
                    if (templateView != null) nv.ViewTemplateId = templateView.Id;
                    // Each entry reads "viewName:templateName" when a template was applied, or
                    // just the view name otherwise.
                    made.Add(nv.Name + (templateView != null ? $":{templateView.Name}" : ""));
                }
                return $"Created {made.Count} new {(ceiling ? "ceiling" : "floor")} plan view{(made.Count == 1 ? "" : "s")}: {string.Join(", ", made)}.";
            }
        });
    }

    /// <summary>One undoable amend that tags every element of the category visible in the
    /// active view that has no tag yet, at its location point. Rooms get room tags and only
    /// on a plan. Other categories get independent tags on a plan or section, provided a tag
    /// type of the matching tag category is loaded.</summary>
    private static (string ReplyText, EditPlan Plan) PlanTags(Document doc, JsonObject r)
    {
        var view = doc.ActiveView;
        // Only plan and section views pass; schedules, sheets, 3D and drafting views are rejected
        // before any category lookup.
        if (view is not ViewPlan && view is not ViewSection)
            throw new CapabilityBlockedException(
                "Tags are orientation marks placed in a drawn view; this is a schedule or an unbuilt portion with no " +
                "model on screen to tag. Drag this palette onto a floor plan, ceiling plan, section or elevation to " +
                "use it, then ask again.");
        string wanted = Str(r["category"]);
        // An empty category request falls back to "Door".
        var category = FindCategory(doc, wanted.Length > 0 ? wanted : "Door")
            ?? throw new CapabilityBlockedException($"There is no \"{wanted}\" category here for tags, rooms or tag-this-category to act on.");
        // Rooms are recognised by comparing the category id to OST_Rooms, which switches both the
        // existing-tag scan and the tag creation below.
        bool rooms = category.Id.Value == (long)BuiltInCategory.OST_Rooms;
        if (rooms && view is not ViewPlan)
            throw new CapabilityBlockedException("Room tags are annotations a room's LOCATION marks on a plan, so they can only be added on a floor or ceiling plan.");
        // Only tags in this view count, so an element tagged in another view is still tagged here.
        var tagged = new HashSet<ElementId>();
        if (rooms)
        {
            // Room tags are keyed by the id of the room they mark; a tag whose Room is null adds
            // nothing.
            foreach (var t in new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_RoomTags).Cast<RoomTag>())
                if (((RoomTag)t).Room != null) tagged.Add(((RoomTag)t).Room.Id);
        }
        else
        {
            // Every local element any independent tag points at is collected, whatever its
            // category; the category filter is applied to the candidates below.
            foreach (var t in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                foreach (var local in t.GetTaggedLocalElementIds()) tagged.Add(local);
        }
        // Collecting with the view id limits candidates to elements visible in that view, and
        // element types are excluded.
        var todo = new FilteredElementCollector(doc, view.Id).OfCategoryId(category.Id).WhereElementIsNotElementType().ToElements()
            .Where(e => !tagged.Contains(e.Id)).ToList();
        if (todo.Count == 0)
            throw new CapabilityBlockedException(
                $"Every {category.Name} visible in \"{view.Name}\" already carries a tag of its own.");
        // The loaded-tag-type check runs only for non-room categories. Unmapped categories get
        // INVALID from TagCategoryFor and are rejected here too.
        if (!rooms)
        {
            var tagCat = TagCategoryFor(category);
            if (tagCat == BuiltInCategory.INVALID
                || new FilteredElementCollector(doc).OfCategory(tagCat).WhereElementIsElementType().Any() != true)
                throw new CapabilityBlockedException(
                    $"No {category.Name} tag type is loaded in this project, so the tags cannot be created. Load one " +
                    "(a Standard type of that category) and ask again.");
        }
        // UniqueIds of the elements and the view are captured for Apply to resolve again.
        var uids = todo.Select(e => e.UniqueId).ToList();
        string viewUid = view.UniqueId;
        string reply = $"That will tag {todo.Count} {category.Name} in {view.Name}" +
            @". Say ""do it"" to confirm, or ""cancel"".  petctl:needs-target";
        return ($"{reply}", new EditPlan
        {
            Title = $"Tag {todo.Count} {category.Name}",
            Size = todo.Count,
            Apply = (adoc, _) =>
            {
                // If the planned view no longer resolves, the apply document's active view is used
                // instead.
                var v = (View?)adoc.GetElement(viewUid) ?? adoc.ActiveView;
                uint done = 0;
                foreach (string u in uids)
                {
                    var el = adoc.GetElement(u); if (el == null) continue;
                    // Re-probe at apply time: the user may already have tagged some of these.
                    if (rooms
                            ? new FilteredElementCollector(adoc, v.Id).OfCategory(BuiltInCategory.OST_RoomTags).Cast<RoomTag>().Any(t => t.Room?.Id == el.Id)
                            : new FilteredElementCollector(adoc, v.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                                .Any(t => t.GetTaggedLocalElementIds().Contains(el.Id)))
                        continue;
                    // Elements placed by curve, such as walls or framing, are tagged at the
                    // curve's midpoint. Elements with neither location kind are skipped, so done
                    // can be lower than the planned count.
                    XYZ pt;
                    if (el.Location is LocationPoint lp) pt = lp.Point;
                    else if (el.Location is LocationCurve lc) pt = lc.Curve.Evaluate(0.5, true);
                    else continue;
                    Element? tag;
                    // A room tag takes the point's X and Y as its UV position in the view.
                    if (rooms)
                        tag = adoc.Create.NewRoomTag(new LinkElementId(el.Id), new UV(pt.X, pt.Y), v.Id);
                    else
                        tag = IndependentTag.Create(adoc, v.Id, new Reference(el), false,
                            TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, pt);
                    // Only non-null results count, so done reports tags actually created.
                    if (tag != null) done++;
                }
                // A zero count returns a message rather than throwing, so the amend still
                // completes with nothing in it.
                return done == 0
                    ? $"{category.Name} elements visible in {v.Name} could not be tagged here."
                    : $"Tagged {done} {category.Name}{(done == 1 ? "" : "s")} in {v.Name}.";
            }
        });
    }

    /// <summary>Returns the built-in tag category for a model category's instances.
    /// Returns INVALID when no tag category is mapped.</summary>
    private static BuiltInCategory TagCategoryFor(Category category) =>
        (BuiltInCategory)category.Id.Value switch
        {
            BuiltInCategory.OST_Walls => BuiltInCategory.OST_WallTags,
            BuiltInCategory.OST_Doors => BuiltInCategory.OST_DoorTags,
            BuiltInCategory.OST_Windows => BuiltInCategory.OST_WindowTags,
            BuiltInCategory.OST_Floors => BuiltInCategory.OST_FloorTags,
            BuiltInCategory.OST_Furniture => BuiltInCategory.OST_FurnitureTags,
            BuiltInCategory.OST_GenericModel => BuiltInCategory.OST_GenericModelTags,
            BuiltInCategory.OST_Casework => BuiltInCategory.OST_CaseworkTags,
            BuiltInCategory.OST_LightingFixtures => BuiltInCategory.OST_LightingFixtureTags,
            BuiltInCategory.OST_PlumbingFixtures => BuiltInCategory.OST_PlumbingFixtureTags,
            BuiltInCategory.OST_StructuralFraming => BuiltInCategory.OST_StructuralFramingTags,
            BuiltInCategory.OST_StructuralColumns => BuiltInCategory.OST_StructuralColumnTags,
            _ => BuiltInCategory.INVALID,
        };

    /// <summary>A level's own plan: a floor or ceiling plan cut at a level, not a template.</summary>
    private static bool MainPlanOfLevel(ViewPlan v)
        => !v.IsTemplate && v.GenLevel != null
           && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan);

    /// <summary>Converts a length string ("2.4 m", "2400 mm", "9 ft") to internal units.
    /// It uses the unit the numeral names, or metres when it names none. The fallback is
    /// returned when there is no number.</summary>
    private static double Meters(JsonNode? node, double fallback)
    {
        // SplitNumber yields a value and an optional unit. No value returns the fallback; a bare
        // number is read as metres. For example, "3" becomes 3 m converted to Revit's internal
        // feet, about 9.84.
        var (v, u) = SplitNumber(Str(node));
        return v == null ? fallback
            : u != null ? UnitUtils.ConvertToInternalUnits(v.Value, u)
            : UnitUtils.ConvertToInternalUnits(v.Value, UnitTypeId.Meters);
    }

    /// <summary>One undoable amend that stacks N levels above the highest one at a uniform
    /// height. Each level can optionally get a floor-plan view. Names continue the given base
    /// and skip names already taken.</summary>
    private static (string ReplyText, EditPlan Plan) PlanLevels(Document doc, JsonObject r)
    {
        // A missing or unparsable count becomes 0 and is rejected by the 1 to 60 range check.
        int count = Int(r["count"]) ?? 0;
        if (count < 1 || count > 60) throw new CapabilityBlockedException(
            "A project stacks between 1 and 60 added levels per amend; say a count in that range.");
        // The fallback of 0 means a missing height fails the next check. A step of exactly 1.5 m
        // is also rejected, because the test is less-than-or-equal.
        double step = Meters(r["height_m"], 0);
        if (step <= UnitUtils.ConvertToInternalUnits(1.5, UnitTypeId.Meters)) throw new CapabilityBlockedException(
            "The floors need a STORY height above 1.5 m; say one (3.2 m ground story, 3 m upper).");
        var all = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
        // In a project with no levels, stacking starts from elevation 0.
        double top = all.Count > 0 ? all[^1].Elevation : 0;
        string prefix = Str(r["base"]) is { Length: > 0 } b ? b : "Level ";
        // Taken names are compared ignoring case, so "level 3" blocks "Level 3".
        var taken = all.Select(l => l.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Numbering starts at the current level count. For example, with "Level 1" to "Level 3"
        // and count 2, n starts at 3, "Level 3" is taken, and the new names are "Level 4" and
        // "Level 5".
        int n = all.Count;
        var rows = new List<(string Name, double Elevation)>();
        for (int i = 1; i <= count; i++)
        {
            // Each generated name is added to taken at once, so two rows in the same request can
            // never share a name.
            string name; do name = prefix + n++; while (taken.Contains(name)); taken.Add(name);
            // Elevations step up from the top level. For example, with the top at 6 m and a 3 m
            // step, rows land at 9 m, 12 m, and so on.
            rows.Add((name, top + i * step));
        }
        // Plan views are made unless plans is explicitly false; a missing value counts as yes.
        bool plans = Bool(r["plans"]) != false;
        // With no floor-plan view family type, levels are still created but get no views, and the
        // reply leaves out the view phrase.
        var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
        string reply = $"That will add {count} levels above {(all.Count > 0 ? all[^1].Name : "the base")}, {FormatLength(step)} apart" +
            (plans && vft != null ? " — each gets its floor-plan view" : "") +
            ".  Say \"do it\" to confirm, or \"cancel\".  petctl:needs-target" +
            Sample(rows.Select(x => $"{x.Name} at {FormatLength(x.Elevation)}"), rows.Count);
        return ($"{reply}", new EditPlan
        {
            Title = $"Stack {count} levels",
            Apply = (adoc, _) =>
            {
                int made = 0;
                var ids = new List<string>();
                foreach (var (name, elev) in rows)
                {
                    Level l;
                    // On a failure, Apply returns at once. Levels created before it are kept, and
                    // the message wording depends on whether any were made.
                    try { l = Level.Create(adoc, elev); l.Name = name; }
                    catch (Exception e)
                    {
                        return made == 0
                            ? $"Revit declined a level at {FormatLength(elev)} ({e.Message}) — that height is probably too close to another level or to the project's elevation limits."
                            : $"Created {made} up front; Revit declined the level at {FormatLength(elev)} ({e.Message}). Undo (ctrl+Z) is one step if you want the whole {count} to go.";
                    }
                    // Each result entry is "name@uid:UniqueId" so later requests can refer to the
                    // exact level.
                    made++; ids.Add($"{name}@uid:{((Element)l).UniqueId}");
                    if (plans && vft != null)
                    {
                        // The new plan view takes the level's name.
                        var view = ViewPlan.Create(adoc, vft.Id, l.Id);
                        view.Name = name;
                    }
                }
                return $"Added {made} levels + their plan views: {string.Join(", ", ids)}.";
            }
        });
    }

    /// <summary>One undoable amend that places a new room in each enclosed space Revit
    /// reports without a room. It covers one level or all levels. The result reports the
    /// rooms placed and why any space was declined.</summary>
    private static (string ReplyText, EditPlan Plan) PlanRooms(Document doc, JsonObject r)
    {
        string wantedLevel = Str(r["level"]);
        // Words meaning every level clear the filter, so all levels are scanned.
        if (Norm(wantedLevel) is "all" or "every" or "all levels" or "every level") wantedLevel = "";
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
        // A list separated by commas or semicolons, or an unknown name longer than every level
        // name, is also treated as a request for all levels rather than an error.
        if (wantedLevel.Contains(',') || wantedLevel.Contains(';') ||
            (wantedLevel.Length > 0 && FindLevel(doc, wantedLevel) == null && wantedLevel.Length > levels.Max(l => l.Name.Length)))
            wantedLevel = "";
        if (wantedLevel.Length > 0)
        {
            // A short unknown name is treated as a typo and rejected, with the project's level
            // names listed.
            var target = FindLevel(doc, wantedLevel) ?? throw new CapabilityBlockedException(
                $"No \"{wantedLevel}\" level here (this project has {string.Join(", ", levels.Select(l => l.Name))}) to seed rooms on.");
            levels = new List<Level> { target };
        }
        var rows = new List<(string Level, string Uid, int New)>();
        // The last phase in the project is used; without phases, the phaseless topology overload
        // is called.
        var phase = doc.Phases.Cast<Phase>().LastOrDefault();
        int openSpaces = 0;
        string? topologyError = null;
        foreach (var l in levels)
        {
            int fresh = 0;
            try
            {
                // openSpaces counts every circuit on every level, while fresh counts only circuits
                // with no room in them.
                foreach (PlanCircuit c in (phase != null ? doc.get_PlanTopology(l, phase) : doc.get_PlanTopology(l)).Circuits)
                {
                    openSpaces++;
                    if (!c.IsRoomLocated) fresh++;
                }
            }
            catch (Exception e) { topologyError ??= e.Message; PetLog($"SeedRooms topology {l.Name}: {e}"); }
            if (fresh > 0) rows.Add((l.Name, l.UniqueId, fresh));
        }
        // The error chosen follows this order: a topology failure first, then no enclosed spaces
        // at all, then spaces that all hold rooms already.
        if (rows.Count == 0)
            throw new CapabilityBlockedException(topologyError != null
                ? $"Revit's room analysis rejected this model: {topologyError}"
                : openSpaces == 0
                    ? "Nothing" + (wantedLevel.Length > 0 ? " on " + levels[0].Name : "") +
                      " reads as an enclosed space — the spaces there are not bounded by walls (a missing wall, a columns-and-slab level, or simply a pixy in a household with no shell). Board a level that carries walls, or build the rooms by hand for the plates."
                    : "Every space Revit reports" + (wantedLevel.Length > 0 ? " on " + levels[0].Name : "") + " already holds a room.");
        int total = rows.Sum(x => x.New);
        string reply = $"That will place up to {total} new rooms (Revit numbers and names each).  Say \"do it\" to confirm, or \"cancel\".  petctl:needs-target" +
            Sample(rows.Select(x => $"{x.Level}: {x.New}"), rows.Count);
        return ($"{reply}", new EditPlan
        {
            Title = $"Seed {total} rooms",
            Size = total * 2,
            Apply = (adoc, _) =>
            {
                var applyPhase = adoc.Phases.Cast<Phase>().LastOrDefault();
                var placed = new List<string>();
                var reasons = new List<string>();
                bool fault = false;
                // remaining tracks how many rooms are still due on each level, taken from the
                // counts made at planning time.
                var remaining = rows.Select(x => x.New).ToArray();
                for (int i = 0; i < rows.Count; i++)
                {
                    // Each pass places at most one room. Success continues the loop; a missing
                    // level, no free circuit, a declined space or an exception all break to the
                    // next level.
                    while (remaining[i] > 0)
                    {
                        var l = adoc.GetElement(rows[i].Uid) as Level;
                        if (l == null) { reasons.Add($"{rows[i].Level}: gone"); break; }
                        try
                        {
                            // Topology is read again on every pass, so the circuit that now holds
                            // the room just placed is not picked again.
                            var c = (applyPhase != null ? adoc.get_PlanTopology(l, applyPhase) : adoc.get_PlanTopology(l)).Circuits
                                    .Cast<PlanCircuit>().FirstOrDefault(x => !x.IsRoomLocated);
                            if (c == null) { reasons.Add($"{rows[i].Level}: every space holds a room"); break; }
                            var rm = adoc.Create.NewRoom(null, c);
                            if (rm != null) { remaining[i]--; placed.Add($"{rows[i].Level}/{rm.Number}"); continue; }
                            reasons.Add($"{rows[i].Level}: Revit declined a space");
                        }
                        catch (Exception e)
                        {
                            // An exception marks fault, records the level and exception type, and
                            // logs the full error; the break below then ends that level.
                            fault = true; reasons.Add($"{rows[i].Level}: Revit declined ({e.Message} ({e.GetType().Name}))");
                            PetLog($"SeedRooms {rows[i].Level}: {e}");
                        }
                        break;
                    }
                }
                // When any room was placed, the reasons list is not shown, only a note if an
                // exception occurred. The reasons appear only when nothing was placed.
                return placed.Count > 0
                    ? $"Placed {placed.Count}: {string.Join(", ", placed)}" + (fault ? " (with a Revit-side error on one — see the log)." : ".")
                    : $"No room was added: {string.Join("; ", reasons)}.";
            }
        });
    }
}
