/*
 * Handles one navigation request by branching on its 'what' word. Opening a view searches
 * printable views, sheets and schedules by name, view kind and sheet number. Resetting clears the
 * active view's temporary hide/isolate. Every other word sends the request through Ranking and
 * Select, then through an optional sort by MeasureOf and a limit, and finally selects, isolates,
 * sets a section box or zooms to the result. Ranking returns a normalised copy of the request, and
 * NavItem shapes at most ten elements for the reply data. Isolating, resetting and setting a
 * section box each run in their own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet;

internal sealed partial class PetHostInspection : ICompanionHostInspection, ICompanionProjectAnalysis,
    ICompanionProjectInventory, ICompanionToolLifecycle,
    ICompanionToolSettings, ICompanionSettingsHistory,
    ICompanionActivity, ICompanionExecution, ICompanionSelection,
    ICompanionExecutionAvailability, ICompanionExecutionProgress,
    ICompanionScheduleStudio, ICompanionSettingsCatalogue, ICompanionToolInputs,
    ICompanionToolFaceInputs, ICompanionToolAnimation,
    ICompanionProjectQuery, ICompanionProjectEdit, ICompanionViewImage
{
    /// <summary>
    /// Open a view or sheet by name or number, clear the temporary hide/isolate
    /// of the active view, or select, isolate, section-box or show the elements
    /// the request resolves to, and say what is on screen. Only the view and the
    /// selection change: nothing is added, moved or edited.
    /// </summary>
    private static CapabilityResult Navigate(UIApplication app,
        JsonObject r,
        System.Threading.CancellationToken cancel)
    {
        // With no active UI document there is no project open, so the request fails before
        // anything is read.
        UIDocument? uiDoc = app.ActiveUIDocument;
        if (uiDoc is null)
            return Failed(PetStrings.NoProject());

        Document doc = uiDoc.Document;
        // The branch is chosen by comparing this lower-cased word against the PetStrings values.
        string what = Str(r[PetStrings.ParamWhat()]).ToLowerInvariant();

        if (what == PetStrings.WhatView())
        {
            // The first key in this list whose value has text wins. For example, if both the view
            // key and the name key are given, the view key's value is used. If none has text, the
            // blank string is used.
            string asked = new[]
                {
                    PetStrings.KeyView(), PetStrings.KeyViewName(), PetStrings.KeyTarget(), PetStrings.KeyName(),
                    PetStrings.WordSheet(), PetStrings.KeyNumber(), PetStrings.KeyTitle(), PetStrings.KeyOpen(),
                }
                .Select(v => Str(r[v])).FirstOrDefault(v => v.Length > 0) ?? PetStrings.Blank();

            // Printable views, sheets and schedules; templates are left out.
            List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && (v.CanBePrinted
                    || v is ViewSheet || v is ViewSchedule))
                .ToList();

            // The normalised request drives all the matching below, and an empty result fails at
            // once asking what to open.
            string want = Norm(asked);
            if (want.Length == 0)
            {
                return Failed(PetStrings.NavNeedWhat());
            }

            // Which kind of view, so a plan name finds the plan and not a
            // same-named sheet or section.
            HashSet<string> typeWords = new(StringComparer.Ordinal)
            {
                PetStrings.WordThe(), PetStrings.WordFloor(), PetStrings.WordCeiling(),
                PetStrings.WordSection(), PetStrings.WordElevation(), PetStrings.KeyView(),
                PetStrings.Word3D(), PetStrings.WordSheet(), PetStrings.WordSheets(),
                PetStrings.WordPlan(), PetStrings.WordSchedule(), PetStrings.WordLevel(), PetStrings.WordShow(),
            };
            // Dropping the type words leaves only the distinctive part of the name. For instance,
            // if the words for level, floor and plan are in the set, a request made of those words
            // plus a 2 leaves core as just the 2.
            string core = string.Join(PetStrings.Space(), want.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(w => !typeWords.Contains(w)));
            // The checks run in this order, so wording that names both ceiling and floor picks a
            // ceiling plan. Wording with no kind leaves kind null, and byType then stays empty.
            ViewType? kind = want.Contains(PetStrings.WordCeiling()) ? ViewType.CeilingPlan
                : want.Contains(PetStrings.WordFloor()) ? ViewType.FloorPlan
                : want.Contains(PetStrings.WordSection()) ? ViewType.Section
                : want.Contains(PetStrings.WordElevation()) ? ViewType.Elevation
                : want.Contains(PetStrings.WordSheet()) ? ViewType.DrawingSheet
                : want.Contains(PetStrings.Word3D()) ? ViewType.ThreeD
                : null;

            // byType narrows the search to the view kind named in the wording, so a name match
            // inside it wins over a same-named view of another kind.
            List<View> byType = kind is null
                ? new List<View>()
                : views.Where(v => v.ViewType == kind).ToList();

            // The cascade tries, in turn: an exact core name within the kind, then the shortest
            // name containing core within the kind, then an exact core name across all views.
            // After that it tries a sheet whose number equals the whole normalised request, an
            // exact full-request name, and finally any name containing the request, ignoring case.
            // Sheet numbers are compared with the normalised text, not the raw text.
            View? target =
                (core.Length > 0 ? (byType.FirstOrDefault(v => v.Name.Equals(core, StringComparison.Ordinal))
                    ?? byType.Where(v => v.Name.Contains(core, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(v => v.Name.Length).FirstOrDefault()
                    ?? views.FirstOrDefault(v =>
                        v.Name.Equals(core, StringComparison.Ordinal))) : null)
                ?? views.FirstOrDefault(v => v is ViewSheet sheet
                    && !string.IsNullOrWhiteSpace(sheet.SheetNumber) && sheet.SheetNumber == want)
                ?? views.FirstOrDefault(v => v.ViewType == ViewType.DrawingSheet
                    && ((ViewSheet)v).SheetNumber == want)
                ?? views.FirstOrDefault(v => v.Name.Equals(want, StringComparison.Ordinal))
                ?? views.FirstOrDefault(v => v.Name.Contains(want, StringComparison.OrdinalIgnoreCase));

            // The failure reply lists at most 60 views, sorted by type and then name, with each
            // sheet prefixed by its number.
            if (target == null)
            {
                // Say what IS there, so the reply can say "the sheet is called
                // A-103" rather than "I could not find that view".
                return new CapabilityResult(PetStrings.StatusNotFound(), PetStrings.NavNoView() + asked
                    + PetStrings.Period(), false, new JsonObject
                {
                    [PetStrings.KeyStatus()] = PetStrings.StatusNoSuchView(),
                    [PetStrings.KeyAvailable()] = new JsonArray(views
                        .OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name).Take(60)
                        .Select(v => (JsonNode)(v.ViewType.ToString() + PetStrings.ColonSpace()
                            + (v is ViewSheet s ? s.SheetNumber + PetStrings.DashSpace() : PetStrings.Blank())
                            + v.Name)).ToArray()),
                });
            }

            // The change is requested on the UI document rather than made in a transaction, and
            // the reply names the target view and its type.
            uiDoc.RequestViewChange(target);
            string answer = PetStrings.NavOpened() + target.ViewType + PetStrings.NavOpenedName() + target.Name
                + PetStrings.Period();
            return Done(answer, new JsonObject
            {
                [PetStrings.KeyView()] = target.Name,
                [PetStrings.KeyType()] = target.ViewType.ToString(),
            });
        }

        if (what == PetStrings.WhatReset())
        {
            // Clearing temporary hide/isolate is a view operation, not an
            // element one: it needs no targets.
            View active = doc.ActiveView;
            // Clearing the temporary mode changes the view's state, so it is wrapped in its own
            // transaction, as the isolate and section-box changes are.
            using (Transaction t = new(doc, PetStrings.TxResetIsolate()))
            {
                t.Start();
                active.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                t.Commit();
            }
            return Done(PetStrings.ResetDone() + active.Name + PetStrings.Period(),
                new JsonObject { [PetStrings.KeyView()] = active.Name });
        }

        // The rest need the elements the user meant; they are ranked and
        // limited the same way, with one element as the default limit.
        r = Ranking(r, 1);
        // Ranking has already normalised the request. If Select reports an error, its status is
        // returned, with the detail text used as the message when the message is empty.
        Targets resolved = Select(uiDoc, r, cancel);
        if (resolved.Error is not null)
            return new CapabilityResult(Str(resolved.Error[PetStrings.KeyStatus()]),
                Str(resolved.Error[PetStrings.KeyMessage()]).Length > 0
                    ? Str(resolved.Error[PetStrings.KeyMessage()]) : Str(resolved.Error[PetStrings.KeyDetail()]),
                false, resolved.Error);
        List<Element> elements = resolved.Elements;

        // Order and measure here are the values Ranking wrote, so the order is either the
        // ascending or the descending word whenever it is set.
        string kind2 = Str(r[PetStrings.KeyOrder()]).ToLowerInvariant();
        string measure = Str(r[PetStrings.KeyMeasure()]).ToLowerInvariant();
        if (kind2.Length > 0 && (measure == PetStrings.MeasureSize() || measure == PetStrings.MeasureArea()
            || measure == PetStrings.MeasureLength()))
        {
            // Elements are sorted largest first, and the list is reversed for ascending wording.
            // An element with no measure counts as zero, so it ends up last when descending and
            // first when ascending. For example, areas 5, 0 and 12 give 12, 5, 0, or 0, 5, 12 when
            // ascending.
            elements = elements.Select(e => (e, d: MeasureOf(e, measure))).OrderByDescending(x => x.d)
                .Select(x => x.Item1).ToList();
            elements = (kind2 == PetStrings.OrderAscending() || kind2 == PetStrings.WordAscending()
                || kind2 == PetStrings.WordSmallest() || kind2 == PetStrings.WordLowest()
                ? elements.AsEnumerable().Reverse() : elements).ToList();
        }
        // The limit is applied after sorting, so it keeps the largest or smallest N. A missing,
        // zero or negative limit keeps every element. Ranking adds the default limit of one only
        // when the request has order or measure wording.
        int limit = Int(r[PetStrings.KeyLimit()]) ?? 0;
        if (limit > 0) elements = elements.Take(limit).ToList();
        // An empty result is reported as a success with a count of zero, not as a failure.
        if (elements.Count == 0)
            return new CapabilityResult(PetStrings.StatusNothing(),
                PetStrings.NoneFound() + resolved.Describe() + PetStrings.NoneFoundEnd(), true,
                new JsonObject { [PetStrings.KeyCount()] = 0 });

        List<ElementId> ids = elements.Select(e => e.Id).ToList();
        // The count covers every element, but the items array holds at most the first ten.
        JsonObject data = new()
        {
            [PetStrings.KeyCount()] = elements.Count,
            [PetStrings.KeyDescription()] = resolved.Describe(),
            [PetStrings.KeyItems()] = new JsonArray(elements.Take(10)
                .Select(e => (JsonNode)NavItem(doc, e)).ToArray()),
        };

        if (what == PetStrings.WhatSelect())
        {
            uiDoc.Selection.SetElementIds(ids);
            return Done(PetStrings.Selected() + ids.Count + PetStrings.Space() + resolved.Describe()
                + PetStrings.SelectedEnd(), data);
        }

        if (what == PetStrings.WhatIsolate())
        {
            View active = doc.ActiveView;
            // A collector scoped to the active view yields the ids present in that view, and only
            // those can be isolated there.
            HashSet<ElementId> here = new FilteredElementCollector(doc, active.Id).ToElementIds().ToHashSet();
            List<ElementId> shown = ids.Where(here.Contains).ToList();
            // If none of the targets are in the view, the reply names the view and nothing is
            // changed.
            if (shown.Count == 0)
                return new CapabilityResult(PetStrings.StatusNothing(), PetStrings.IsolateNoneShown() + ids.Count
                    + PetStrings.Space() + resolved.Describe()
                    + PetStrings.NotInView() + active.Name + PetStrings.IsolateNoneShownEnd(),
                    true, data);
            using (Transaction t = new(doc, PetStrings.TxIsolate()))
            {
                t.Start();
                active.IsolateElementsTemporary(shown);
                t.Commit();
            }
            // The selection is set to the isolated elements, so it matches what remains on screen.
            uiDoc.Selection.SetElementIds(shown);
            data[PetStrings.KeyShown()] = shown.Count;
            return Done(PetStrings.Isolated() + shown.Count + PetStrings.Space() + resolved.Describe()
                + PetStrings.InActiveView() + active.Name + PetStrings.IsolatedEnd(), data);
        }

        if (what == PetStrings.WhatSectionBox())
        {
            // A section box needs a 3D view that is not a template.
            if (doc.ActiveView is not View3D isoView || isoView.IsTemplate)
                return Failed(PetStrings.NeedView3D());
            // Bounds combines the elements' boxes for this view. A null result means no element
            // had bounds, so no box is set.
            BoundingBoxXYZ? box = Bounds(elements, isoView);
            if (box is null)
                return Failed(PetStrings.NoBounds());
            // Half a metre, converted to internal units, is added on every side, so each axis of
            // the box grows by one metre in total.
            double pad = UnitUtils.ConvertToInternalUnits(0.5, UnitTypeId.Meters);
            box.Min -= new XYZ(pad, pad, pad);
            box.Max += new XYZ(pad, pad, pad);
            using (Transaction t = new(doc, PetStrings.TxSectionBox()))
            {
                t.Start();
                // The box is set and switched on in the same transaction, so it shows as soon as
                // the change is committed.
                isoView.SetSectionBox(box);
                isoView.IsSectionBoxActive = true;
                t.Commit();
            }
            return Done(PetStrings.SectionBoxSet() + isoView.Name + PetStrings.SectionBoxAround()
                + elements.Count + PetStrings.Space() + resolved.Describe()
                + PetStrings.SectionBoxEnd(), data);
        }

        // Any other 'what' word selects all the targets and then zooms to those visible in the
        // active view.
        uiDoc.Selection.SetElementIds(ids);
        View? view = doc.ActiveView;
        // No active view, a perspective 3D view, a sheet or a schedule all give an empty visible
        // set, so the zoom is skipped and the not-visible reply follows.
        HashSet<ElementId> visible = view is not (null or View3D { IsPerspective: true } or ViewSheet or ViewSchedule)
            ? new FilteredElementCollector(doc, view.Id).ToElementIds().ToHashSet()
            : new HashSet<ElementId>();
        List<ElementId> inView = ids.Where(visible.Contains).ToList();
        if (inView.Count > 0)
        {
            // Errors from ShowElements are ignored, so the selection made above still stands and
            // the reply is still sent.
            try { uiDoc.ShowElements(inView); } catch { /* selected elements can't be zoomed to */ }
            return Done(PetStrings.Zoomed() + ids.Count + PetStrings.Space()
                + resolved.Describe() + PetStrings.InActiveView()
                + view!.Name + PetStrings.Period(), data);
        }
        // A level hint is given only for a single element whose level resolves to a Level.
        // Otherwise the unknown-level text is used.
        string atLevel = elements.Count == 1
            && doc.GetElement(LevelOf(elements[0])) is Level level
            ? PetStrings.OnLevel() + level.Name + PetStrings.OnLevelEnd()
            : PetStrings.LevelUnknown();
        // The null-conditional covers the case of no active view.
        return Done(PetStrings.Selected() + ids.Count + PetStrings.Space() + resolved.Describe()
            + PetStrings.NotVisibleIn() + view?.Name + PetStrings.NotVisibleEnd() + atLevel, data);
    }

    /// <summary>
    /// Fill the order, measure and limit of a ranked request from their
    /// synonyms and from the wording of the request.
    /// </summary>
    /// <summary>The measure an order asks for: area, length, or (for size) volume; zero when the element has none.</summary>
    private static double MeasureOf(Element e, string measure)
        => Measure(e, measure == PetStrings.MeasureArea() ? "area" : measure == PetStrings.MeasureLength() ? "length" : "volume") ?? 0;

    /// <summary>One element as the navigation reply lists it.</summary>
    private static JsonObject NavItem(Document doc, Element e) => new()
    {
        ["id"] = Id(e),
        ["name"] = e.Name,
        ["category"] = e.Category?.Name,
        ["type"] = TypeName(e, doc),
        ["level"] = LevelName(e, doc),
    };

    /// <summary>
    /// The method works on a deep clone, so the caller's request is left unchanged. A null
    /// defaultLimit leaves the limit unset when none is given.
    /// </summary>
    internal static JsonObject Ranking(JsonObject r,
        int? defaultLimit)
    {
        r = (JsonObject)r.DeepClone();
        // A synonym is copied into order only while order is still empty, so the first non-empty
        // synonym in this list wins and an explicit order is kept until it is rewritten below.
        foreach (string kind in new[] { PetStrings.KeySort(), PetStrings.KeySortBy(), PetStrings.KeyRank(), PetStrings.KeyOrderBy(), PetStrings.KeyDirection() })
        {
            if (Str(r[PetStrings.KeyOrder()]).Length == 0 && Str(r[kind]).Length > 0)
            {
                r[PetStrings.KeyOrder()] = r[kind]!.DeepClone();
            }
        }
        // The first limit synonym that is present is copied as whatever JSON value it holds.
        // Navigate later reads it as an integer.
        foreach (string limit in new[] { PetStrings.KeyTop(), PetStrings.KeyMax(), PetStrings.KeyFirst(), PetStrings.KeyTake(), PetStrings.KeyMaxResults() })
        {
            if (r[PetStrings.KeyLimit()] is null && r[limit] is not null)
            {
                r[PetStrings.KeyLimit()] = r[limit]!.DeepClone();
            }
        }
        string haystack = (Str(r[PetStrings.KeyOrder()]) + PetStrings.Space()
            + Str(r[PetStrings.KeyMeasure()])).ToLowerInvariant();
        // With no order or measure wording, the copy returns with only the synonyms filled. No
        // measure is inferred and no default limit is added, so Navigate then keeps every resolved
        // element.
        if (haystack.Trim().Length == 0)
        {
            return r;
        }
        // A measure that is already size, area or length is kept. Anything else is inferred from
        // the wording, checking size first. The large word counts as size unless the long word
        // also appears, and size is also the fallback.
        string measure = Str(r[PetStrings.KeyMeasure()]);
        if (measure != PetStrings.MeasureSize() && measure != PetStrings.MeasureArea() && measure != PetStrings.MeasureLength())
        {
            r[PetStrings.KeyMeasure()] = haystack.Contains(PetStrings.MeasureSize()) || haystack.Contains(PetStrings.WordBiggest())
                    || (haystack.Contains(PetStrings.WordLarge()) && !haystack.Contains(PetStrings.WordLong()))
                ? PetStrings.MeasureSize()
                : haystack.Contains(PetStrings.MeasureArea()) ? PetStrings.MeasureArea()
                : haystack.Contains(PetStrings.WordLong()) || haystack.Contains(PetStrings.WordShortest())
                    || haystack.Contains(PetStrings.MeasureLength()) ? PetStrings.MeasureLength()
                : PetStrings.MeasureSize();
        }
        // The direction is always rewritten from the wording, so a given order is normalised: any
        // hint of small, shortest, smallest, fewest, minimum, lowest or ascending gives ascending,
        // and everything else, including an unknown word, gives descending.
        r[PetStrings.KeyOrder()] = haystack.Contains(PetStrings.WordSmall()) || haystack.Contains(PetStrings.WordShortest())
            || haystack.Contains(PetStrings.WordSmallest()) || haystack.Contains(PetStrings.WordFewest())
            || haystack.Contains(PetStrings.WordMinimum()) || haystack.Contains(PetStrings.WordLowest())
            || haystack.Contains(PetStrings.WordAscending()) || haystack.Contains(PetStrings.OrderAscending())
            ? PetStrings.OrderAscending()
            : PetStrings.OrderDescending();
        // The default limit fills in only when neither the limit key nor any of its synonyms
        // supplied a value.
        if (r[PetStrings.KeyLimit()] is null && defaultLimit.HasValue)
        {
            r[PetStrings.KeyLimit()] = defaultLimit.Value;
        }
        return r;
    }
}
