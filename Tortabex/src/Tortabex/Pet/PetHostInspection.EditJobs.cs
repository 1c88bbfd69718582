/*
 * Nested job and predicate classes that carry out edits to a Revit document: coloring or clearing
 * element overrides, applying view templates, making sheets, plans, levels, rooms and tags, and
 * copying elements between levels. Each job class is filled with data in advance, mostly unique-id
 * strings, names and type ids. Its Apply method then re-fetches those elements from the Document,
 * records each one with the UndoLog, makes the change, and returns a one-line summary built from
 * the log's Changed or Created counts. The small match classes each hold one value and expose a
 * predicate that LINQ calls such as Any, Count or FirstOrDefault take as a delegate. Apply methods
 * modify the document, so in Revit they can only run inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PetCompanion.Core.Chat;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Tortabex.Pet
{
    internal sealed partial class PetHostInspection : ICompanionHostInspection, ICompanionProjectAnalysis, ICompanionProjectInventory, ICompanionToolLifecycle, ICompanionToolSettings, ICompanionSettingsHistory, ICompanionActivity, ICompanionExecution, ICompanionSelection, ICompanionExecutionAvailability, ICompanionExecutionProgress, ICompanionScheduleStudio, ICompanionSettingsCatalogue, ICompanionToolInputs, ICompanionToolFaceInputs, ICompanionToolAnimation, ICompanionProjectQuery, ICompanionProjectEdit, ICompanionViewImage
    {
        sealed partial class ColorJob
        {
            /// <summary>
            /// Color per grouping key; every key that appears in uids or keys must be present here,
            /// or the indexer throws KeyNotFoundException.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.Color> colors;
            /// <summary>
            /// Elements paired with their grouping key, used only to count how many elements share
            /// a key.
            /// </summary>
            public System.Collections.Generic.List<(Autodesk.Revit.DB.Element, string)> rows;
            /// <summary>
            /// Pairs of element unique id and grouping key, which Apply colors one by one.
            /// </summary>
            public System.Collections.Generic.List<(string, string)> uids;
            public System.Collections.Generic.List<string> keys;
            public string viewUid;
            public string name;
            /// <summary>
            /// Caches the KeyColor delegate after first use, so later Apply calls reuse it instead
            /// of building a new one.
            /// </summary>
            public System.Func<string, string> keyColor;

            /// <summary>
            /// Builds "key=R,G,B×count" by counting rows whose key matches. For example, key "A"
            /// with color (255,0,0) on three rows gives "A=255,0,0×3".
            /// </summary>
            internal string DescribeKey(string k)
            {
                var a = new PetHostInspection.RowKeyMatch();
                a.k = k;
                return $"{a.k}={colors[a.k].Red},{colors[a.k].Green},{colors[a.k].Blue}×{rows.Count(a.HasKey)}";
            }
            /// <summary>
            /// Sets the same color on projection and cut lines of each listed element in one view,
            /// plus solid surface and cut fill when a solid fill pattern exists. It returns a
            /// summary listing at most eight keys.
            /// </summary>
            internal string Apply(Autodesk.Revit.DB.Document d, global::Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                var view = (Autodesk.Revit.DB.View)d.GetElement(viewUid);
                // The solid-fill test delegate is stored in a shared static field the first time
                // it is needed, then reused on every later call.
                var pattern = new FilteredElementCollector(d).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                                .FirstOrDefault(PetHostInspection.SharedTests.isSolidFill ?? (PetHostInspection.SharedTests.isSolidFill = PetHostInspection.SharedTests.Instance.IsSolidFill));
                foreach (var u in uids)
                {
                    var id = u.Item1;
                    var key = u.Item2;
                    var e = d.GetElement(id);
                    // Elements deleted since the job was built are skipped silently and not
                    // counted.
                    if (e == null) continue;
                    var c = colors[key];
                    var o = new OverrideGraphicSettings()
                        .SetProjectionLineColor(c)
                        .SetCutLineColor(c);
                    // Without a solid fill pattern only line colors are set, so elements are
                    // outlined rather than filled.
                    if (pattern != null)
                        o.SetSurfaceForegroundPatternId(pattern.Id)
                         .SetSurfaceForegroundPatternColor(c)
                         .SetCutForegroundPatternId(pattern.Id)
                         .SetCutForegroundPatternColor(c);
                    // The element is recorded with the log before its overrides are replaced, so
                    // the earlier state is captured, and log.Changed supplies the count in the
                    // summary.
                    log.Override(view, e);
                    view.SetElementOverrides(e.Id, o);
                }
                // With ten keys, the first eight appear as "k=R,G,B" joined by " · ", followed by
                // " · …".
                return $"coloured {log.Changed} in {view.Name} ⟪{name}⟫: " +
                       string.Join(" · ", keys.Take(8)
                           .Select(keyColor ?? (keyColor = KeyColor))) +
                       (keys.Count > 8 ? " · …" : "") + " · undoable";
            }
            internal string KeyColor(string k) => $"{k}={colors[k].Red},{colors[k].Green},{colors[k].Blue}";
        }
        sealed class RowKeyMatch
        {
            public string k;
            public RowKeyMatch()
            {
            }
            /// <summary>
            /// Compares the pair's key with the stored key, as the predicate for Count in
            /// DescribeKey.
            /// </summary>
            internal bool HasKey(System.ValueTuple<Autodesk.Revit.DB.Element, string> x) => x.Item2 == this.k;
        }
        /// <summary>
        /// Resets graphic overrides on listed elements of one view. IsColored is the filter used to
        /// find elements carrying a line or fill color override.
        /// </summary>
        sealed class ClearColorsJob
        {
            public Autodesk.Revit.DB.View view;
            public string viewUid;
            public System.Collections.Generic.List<string> uids;
            public ClearColorsJob()
            {
            }
            /// <summary>
            /// Reports an element as colored when its projection line color or surface foreground
            /// pattern color is set. ColorJob always sets the line color, so its elements match
            /// even when no fill was applied.
            /// </summary>
            internal bool IsColored(Autodesk.Revit.DB.Element e)
            {
                // Any exception while reading overrides counts as not colored, so one bad element
                // cannot abort a whole filter pass.
                try
                {
                    var o = this.view.GetElementOverrides(e.Id);
                    return o.ProjectionLineColor.IsValid || o.SurfaceForegroundPatternColor.IsValid;
                }
                catch { return false; }
            }
            internal string Apply(Autodesk.Revit.DB.Document d, global::Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                var v = (Autodesk.Revit.DB.View)d.GetElement(this.viewUid);
                foreach (var u in this.uids)
                {
                    var e = d.GetElement(u);
                    if (e == null) continue;
                    log.Override(v, e);
                    // A fresh OverrideGraphicSettings carries no overrides, so this removes every
                    // override on the element in that view, not only colors.
                    v.SetElementOverrides(e.Id, new OverrideGraphicSettings());
                }
                return $"cleared {log.Changed} override(s) in {v.Name} · undoable";
            }
        }
        /// <summary>
        /// Matches views by an exact ViewType when kind is set, otherwise by a substring of the
        /// normalised ViewType name.
        /// </summary>
        sealed class ViewKindMatch
        {
            public string type;
            public System.Nullable<Autodesk.Revit.DB.ViewType> kind;
            public ViewKindMatch()
            {
            }
            internal bool Matches(Autodesk.Revit.DB.View v)
            {
                if (this.kind.HasValue)
                {
                    var a = v.ViewType;
                    // Because HasValue was already checked, this reduces to an equality test on
                    // the stored kind.
                    return a == this.kind.GetValueOrDefault() & this.kind.HasValue;
                }
                else
                    return global::Tortabex.Pet.PetHostInspection.Norm(v.ViewType.ToString()).Contains(this.type);
            }
        }
        sealed class ViewNamesMatch
        {
            public System.Collections.Generic.List<string> names;
            public ViewNamesMatch()
            {
            }
            /// <summary>
            /// A view matches when its normalised name equals or contains any of the listed names.
            /// </summary>
            internal bool Matches(Autodesk.Revit.DB.View v)
            {
                var a = new PetHostInspection.NamedView();
                a.v = v;
                return this.names.Any(a.NameMatches);
            }
        }
        sealed class NamedView
        {
            public Autodesk.Revit.DB.View v;
            public NamedView()
            {
            }
            /// <summary>
            /// The equality test is covered by Contains, so in effect any normalised name
            /// containing n matches.
            /// </summary>
            internal bool NameMatches(string n) => global::Tortabex.Pet.PetHostInspection.Norm(this.v.Name) == n || global::Tortabex.Pet.PetHostInspection.Norm(this.v.Name).Contains(n);
        }
        /// <summary>
        /// Assigns one view template to a set of views. NameEquals and NameContains support an
        /// exact-then-partial search for the requested template, and Accepts selects views that can
        /// take it.
        /// </summary>
        sealed class TemplateJob
        {
            public string asked;
            public Autodesk.Revit.DB.View template;
            public System.Collections.Generic.List<string> uids;
            public Autodesk.Revit.DB.ElementId templateId;
            public TemplateJob()
            {
            }
            internal bool NameEquals(Autodesk.Revit.DB.View v) => global::Tortabex.Pet.PetHostInspection.Norm(v.Name) == global::Tortabex.Pet.PetHostInspection.Norm(this.asked);
            internal bool NameContains(Autodesk.Revit.DB.View v) => global::Tortabex.Pet.PetHostInspection.Norm(v.Name).Contains(global::Tortabex.Pet.PetHostInspection.Norm(this.asked));
            /// <summary>
            /// Excludes views that already use this template, so they are not counted as changed.
            /// </summary>
            internal bool Accepts(Autodesk.Revit.DB.View v) => v.IsValidViewTemplate(this.template.Id) && v.ViewTemplateId != this.template.Id;
            /// <summary>
            /// Views that no longer exist, or whose id now resolves to something other than a View,
            /// are skipped. Each remaining view is logged before its template id is replaced.
            /// </summary>
            internal string Apply(Autodesk.Revit.DB.Document d, global::Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                foreach (var u in this.uids)
                {
                    if (d.GetElement(u) is not Autodesk.Revit.DB.View v) continue;
                    log.Template(v);
                    v.ViewTemplateId = this.templateId;
                }
                return $"applied {this.template.Name} to {log.Changed} view(s) · undoable";
            }
        }
        sealed class TitleBlockMatch
        {
            public string asked;
            public TitleBlockMatch()
            {
            }
            /// <summary>
            /// Matches against "family name + space + type name", so a request can name either
            /// part, e.g. a family name alone.
            /// </summary>
            internal bool Matches(Autodesk.Revit.DB.ElementType b) => global::Tortabex.Pet.PetHostInspection.Norm(b.FamilyName + " " + b.Name).Contains(global::Tortabex.Pet.PetHostInspection.Norm(this.asked));
        }
        sealed class SheetsJob
        {
            public System.Collections.Generic.HashSet<string> existing;
            public System.Collections.Generic.List<System.ValueTuple<string, string>> sheets;
            public Autodesk.Revit.DB.ElementId block;
            public SheetsJob()
            {
            }
            /// <summary>
            /// A sheet counts as existing when its number, Item1, is already in the set; names are
            /// not compared.
            /// </summary>
            internal bool Exists(System.ValueTuple<string, string> s) => this.existing.Contains(s.Item1);
            /// <summary>
            /// Creates one sheet per (number, name) pair on the given title block, setting number
            /// and name after creation. Only the first eight numbers are listed in the summary.
            /// </summary>
            internal string Apply(Autodesk.Revit.DB.Document d, global::Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                foreach (var ns in this.sheets)
                {
                    var n = ns.Item1;
                    var name = ns.Item2;
                    var sh = Autodesk.Revit.DB.ViewSheet.Create(d, this.block);
                    sh.SheetNumber = n;
                    sh.Name = name;
                    log.Added(sh);
                }
                return $"made {log.Created.Count} sheet(s) · undoable: " +
                       string.Join(" · ", this.sheets.Take(8).Select(s => s.Item1)) +
                       (this.sheets.Count > 8 ? " · …" : "") + "; view them in the viewer";
            }
        }
        /// <summary>
        /// Makes one sheet per view and places that view on it as a viewport. IsUnplaced selects
        /// views not yet on a sheet, leaving out 3D views unless threeD is set.
        /// </summary>
        sealed class SheetsForViewsJob
        {
            public System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> placed;
            public bool threeD;
            public System.Collections.Generic.List<System.ValueTuple<string, string, string>> rows;
            public Autodesk.Revit.DB.ElementId block;
            public SheetsForViewsJob()
            {
            }
            internal bool IsUnplaced(Autodesk.Revit.DB.View v) => !this.placed.Contains(v.Id) && (this.threeD || v.ViewType != Autodesk.Revit.DB.ViewType.ThreeD);
            /// <summary>
            /// Each row is (view unique id, sheet number, sheet title); rows whose view no longer
            /// exists are skipped without being counted.
            /// </summary>
            internal string Apply(Autodesk.Revit.DB.Document d, global::Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                var skipped = 0;
                foreach (var r in this.rows)
                {
                    var m = r.Item1;
                    var number = r.Item2;
                    var title = r.Item3;
                    if (!(d.GetElement(m) is Autodesk.Revit.DB.View v)) continue;
                    var sh = Autodesk.Revit.DB.ViewSheet.Create(d, this.block);
                    sh.SheetNumber = number;
                    sh.Name = title;
                    log.Added(sh);
                    // Regenerates so the new sheet's outline reflects its title block before the
                    // center point is read.
                    d.Regenerate();
                    var outline = sh.Outline;
                    // Uses the sheet outline's center when it is wider than 0.1; otherwise falls
                    // back to (1.4, 0.95). For example, an outline from (0,0) to (2.8,1.9) gives
                    // exactly that center.
                    var c = outline != null && outline.Max.U - outline.Min.U > 0.1
                        ? new Autodesk.Revit.DB.XYZ((outline.Min.U + outline.Max.U) / 2, (outline.Min.V + outline.Max.V) / 2, 0)
                        : new Autodesk.Revit.DB.XYZ(1.4, 0.95, 0);
                    // Views Revit refuses to place leave the sheet behind empty and are counted in
                    // skipped.
                    if (Autodesk.Revit.DB.Viewport.CanAddViewToSheet(d, sh.Id, v.Id))
                        log.Added(Autodesk.Revit.DB.Viewport.Create(d, sh.Id, v.Id, c));
                    else skipped++;
                }
                // The count here is the row count, reported whether or not each sheet received a
                // viewport.
                return $"made {this.rows.Count} sheet(s) with viewports" +
                       (skipped > 0 ? $", {skipped} view(s) skipped (cropped, a template, or 3D) — name them" : "") +
                       " · undoable";
            }
        }
        /// <summary>
        /// Creates plan views for levels using a view family type. The predicates pick the family
        /// type, existing main plans, levels still lacking a plan and a template view by name.
        /// </summary>
        sealed class FloorPlansJob
        {
            public Autodesk.Revit.DB.ViewFamily family;
            public bool ceiling;
            public bool every;
            public System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> have;
            public string template;
            public System.Collections.Generic.List<string> ids;
            public Autodesk.Revit.DB.ElementId vftId;
            public Autodesk.Revit.DB.View templateView;
            public FloorPlansJob()
            {
            }
            internal bool IsFamily(Autodesk.Revit.DB.ViewFamilyType v) => v.ViewFamily == this.family;
            /// <summary>
            /// Counts only non-template plans of the requested kind, floor or ceiling, that are
            /// tied to a level.
            /// </summary>
            internal bool IsMainPlan(Autodesk.Revit.DB.ViewPlan v) => !v.IsTemplate && v.ViewType == (this.ceiling ? Autodesk.Revit.DB.ViewType.CeilingPlan : Autodesk.Revit.DB.ViewType.FloorPlan) && v.GenLevel != null;
            /// <summary>
            /// When every is set, each level qualifies even if it already has a plan.
            /// </summary>
            internal bool LacksPlan(Autodesk.Revit.DB.Level l) => this.every || !this.have.Contains(l.Id);
            internal bool IsTemplateNamed(Autodesk.Revit.DB.View v) => v.IsTemplate && global::Tortabex.Pet.PetHostInspection.Norm(v.Name).Contains(global::Tortabex.Pet.PetHostInspection.Norm(this.template));
            /// <summary>
            /// Creates one plan per listed level and applies the template only when Revit reports
            /// it valid for the new view.
            /// </summary>
            internal string Apply(Autodesk.Revit.DB.Document d, global::Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                foreach (var u in this.ids)
                {
                    if (!(d.GetElement(u) is Autodesk.Revit.DB.Level l)) continue;
                    var v = Autodesk.Revit.DB.ViewPlan.Create(d, this.vftId, l.Id);
                    log.Added(v);
                    if (this.templateView != null && v.IsValidViewTemplate(this.templateView.Id))
                        v.ViewTemplateId = this.templateView.Id;
                }
                return $"made {log.Created.Count} {(this.ceiling ? "ceiling" : "floor")} plan(s) " +
                       "· undoable; name them with system.settingsscope";
            }
        }
        /// <summary>
        /// Tags elements of one category in a view. Rooms get room tags, and other elements get
        /// category tags placed at their location point.
        /// </summary>
        sealed class TagsJob
        {
            public System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> tagged;
            public bool rooms;
            public string viewUid;
            public System.Collections.Generic.List<string> uids;
            public Autodesk.Revit.DB.Category category;
            public TagsJob()
            {
            }
            /// <summary>
            /// Excludes already tagged elements and those without a location point. When rooms is
            /// set, each element is cast to Room, so all must be rooms, and rooms with zero area
            /// are excluded.
            /// </summary>
            internal bool IsTaggable(Autodesk.Revit.DB.Element e) => !this.tagged.Contains(e.Id)
                                && global::Tortabex.Pet.PetHostInspection.Point(e) != null
                                && (!this.rooms || ((Autodesk.Revit.DB.Architecture.Room)e).Area > 0);
            /// <summary>
            /// Deleted elements, elements without a point, null tags and any exception from tag
            /// creation all increase skipped instead of stopping the loop.
            /// </summary>
            internal string Apply(Autodesk.Revit.DB.Document d, global::Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                var view = (Autodesk.Revit.DB.View)d.GetElement(this.viewUid);
                int skipped = 0;
                foreach (var u in this.uids)
                {
                    var e = d.GetElement(u);
                    var p = e == null ? null : global::Tortabex.Pet.PetHostInspection.Point(e);
                    if (p == null) { skipped++; continue; }
                    try
                    {
                        // Room tags take a planar UV from the point's X and Y. Other tags are
                        // added by category with no leader and horizontal orientation.
                        Autodesk.Revit.DB.Element tag = e is Autodesk.Revit.DB.Architecture.Room rm
                            ? d.Create.NewRoomTag(new Autodesk.Revit.DB.LinkElementId(rm.Id), new Autodesk.Revit.DB.UV(p.X, p.Y), view.Id)
                            : (Autodesk.Revit.DB.Element)Autodesk.Revit.DB.IndependentTag.Create(d, view.Id, new Autodesk.Revit.DB.Reference(e), false,
                                Autodesk.Revit.DB.TagMode.TM_ADDBY_CATEGORY, Autodesk.Revit.DB.TagOrientation.Horizontal, p);
                        if (tag != null) { log.Added(tag); } else skipped++;
                    }
                    catch { skipped++; }
                }
                return $"tagged {log.Created.Count} {this.category.Name} in {view.Name} · undoable" +
                       (skipped > 0 ? $" ({skipped} left untagged — not in this view)" : "");
            }
        }
        /// <summary>
        /// Creates levels from (name, elevation) rows and, when plans is set and a view family type
        /// is given, a plan view for each new level.
        /// </summary>
        sealed class LevelsJob
        {
            public System.Collections.Generic.List<System.ValueTuple<string, double>> rows;
            public bool plans;
            public Autodesk.Revit.DB.ViewFamilyType vft;
            public LevelsJob()
            {
            }
            internal string Apply(Autodesk.Revit.DB.Document d, global::Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                foreach (var nz in this.rows)
                {
                    var n = nz.Item1;
                    var z = nz.Item2;
                    // Elevation z is in Revit internal length units.
                    var l = Autodesk.Revit.DB.Level.Create(d, z);
                    l.Name = n;
                    log.Added(l);
                    if (this.plans && this.vft != null)
                        log.Added(Autodesk.Revit.DB.ViewPlan.Create(d, this.vft.Id, l.Id));
                }
                return $"made {this.rows.Count} level(s) " + string.Join(" · ", this.rows.Select(x => x.Item1)) + " · undoable";
            }
        }
        /// <summary>
        /// Places rooms in every closed area of each listed level that has no room yet.
        /// </summary>
        sealed class RoomsJob
        {
            public System.Collections.Generic.List<System.ValueTuple<string, string, int>> rows;
            public RoomsJob()
            {
            }
            /// <summary>
            /// Each row's Item2 is a level unique id; rows whose level no longer exists are
            /// skipped.
            /// </summary>
            internal string Apply(Autodesk.Revit.DB.Document d, global::Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                var skipped = 0;
                foreach (var r in this.rows)
                {
                    var id = r.Item2;
                    if (!(d.GetElement(id) is Autodesk.Revit.DB.Level level)) continue;
                    // Uses the last phase in the document's phase list when one exists, otherwise
                    // the topology without a phase.
                    var phase = d.Phases.Cast<Autodesk.Revit.DB.Phase>().LastOrDefault();
                    // Only circuits not already holding a room are kept, so existing rooms are not
                    // duplicated.
                    var circuits = (phase != null ? d.get_PlanTopology(level, phase) : d.get_PlanTopology(level)).Circuits
                             .Cast<Autodesk.Revit.DB.PlanCircuit>().Where(c => !c.IsRoomLocated).ToList();
                    foreach (var c in circuits)
                    {
                        try
                        {
                            // A null result or any exception counts the circuit as left unplaced.
                            var room = d.Create.NewRoom(null, c);
                            if (room != null) log.Added(room);
                            else skipped++;
                        }
                        catch { skipped++; }
                    }
                }
                return $"placed {log.Created.Count} room(s)" +
                       (skipped > 0 ? $", {skipped} closed area(s) left unplaced (overlaps or no level)" : "") +
                       " — each in its closed area, numbers unassigned · undoable";
            }
        }
        /// <summary>
        /// Copies elements from a source level onto other levels. The predicates choose levels
        /// above the source, resolve names to levels, and exclude the source itself.
        /// </summary>
        sealed class CopyToLevelsJob
        {
            public Autodesk.Revit.DB.Level source;
            public Autodesk.Revit.DB.Document doc;
            public System.Collections.Generic.List<string> uids;
            public System.Collections.Generic.List<string> targetIds;
            public CopyToLevelsJob()
            {
            }
            /// <summary>
            /// The 1e-6 tolerance keeps levels at the same elevation as the source from counting as
            /// above it.
            /// </summary>
            internal bool IsAbove(Autodesk.Revit.DB.Level l) => l.Elevation > this.source.Elevation + 1e-6;
            internal Autodesk.Revit.DB.Level LevelNamed(string n) => global::Tortabex.Pet.PetHostInspection.FindLevel(this.doc, n);
            internal bool IsOtherLevel(Autodesk.Revit.DB.Level l) => l != null && l.Id != this.source.Id;
            /// <summary>
            /// Each element is copied separately in place to each target level, then either
            /// rehosted to the target or moved up by the elevation difference.
            /// </summary>
            internal string Apply(Autodesk.Revit.DB.Document d, global::Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                var elems = uids.Select(d.GetElement).Where(e => e != null).ToList();
                // Re-fetches the source level by unique id so its elevation is read from document
                // d.
                var srcLevel = (Autodesk.Revit.DB.Level)d.GetElement(this.source.UniqueId);
                int fellBack = 0;
                foreach (var tid in this.targetIds)
                {
                    var target = (Autodesk.Revit.DB.Level)d.GetElement(tid);
                    foreach (var e in elems)
                    {
                        // The zero offset copies in place; the later steps give each copy its
                        // target position.
                        var fresh = Autodesk.Revit.DB.ElementTransformUtils.CopyElements(d, new List<Autodesk.Revit.DB.ElementId>() { e.Id }, Autodesk.Revit.DB.XYZ.Zero);
                        foreach (var id in fresh)
                        {
                            var c = d.GetElement(id);
                            if (c == null) continue;
                            log.Added(c);
                            // Only the first id returned is treated as the copy of e; any further
                            // ids are logged but neither rehosted nor moved.
                            if (id == fresh.First())
                            {
                                if (global::Tortabex.Pet.PetHostInspection.Rehost(c, e, target)) continue;
                                // When rehosting fails, the copy is shifted by the elevation gap.
                                // For example, source 0 and target 12 move it up by 12, and it is
                                // counted as fallen back.
                                Autodesk.Revit.DB.ElementTransformUtils.MoveElement(d, id,
                                    new Autodesk.Revit.DB.XYZ(0, 0, target.Elevation - srcLevel.Elevation));
                                fellBack++;
                            }
                        }
                    }
                }
                // The copied count is elements times target levels, computed rather than read from
                // the log.
                return $"copied {elems.Count * this.targetIds.Count} element(s) onto {this.targetIds.Count} " +
                       "level(s) — list copies appear as 'Model Lines (copy)' for system.row move · undoable" +
                       (fellBack > 0 ? $"; {fellBack} kept the copied position (not host-moved)" : "");
            }
        }
        sealed partial class SlabTypeMatch
        {
            public string asked;
            public System.Collections.Generic.List<string> uids;
            public bool ceilings;
            public Autodesk.Revit.DB.ElementId typeId;
            public double height;
            public SlabTypeMatch()
            {
            }
            /// <summary>
            /// Matches element types whose normalised name contains the requested text.
            /// </summary>
            internal bool Matches(Autodesk.Revit.DB.ElementType x) => global::Tortabex.Pet.PetHostInspection.Norm(x.Name).Contains(global::Tortabex.Pet.PetHostInspection.Norm(this.asked));
        }
    }
}
