/*
 * Each nested class holds its inputs in fields and exposes one Read or Run method that takes a
 * UIApplication and returns a snapshot of the active Revit document: tool-input evidence, the
 * current selection, one selected element, a model-category inventory, quantities, one parameter
 * across the selection, or a query or health result. The other small classes hold captured state
 * so that their methods can be passed to LINQ as predicates, selectors or orderings. Every reader
 * first checks ActiveUIDocument and returns an empty result with a message when there is none.
 * Scans over selections or the model walk ids in ascending order, stop at a count cap or once
 * AnalysisBudget has elapsed, and report that they were truncated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Text.Json;
using System.Text.Json.Nodes;
using PetCompanion.Core.Chat;

namespace Tortabex.Pet;

internal sealed partial class PetHostInspection :
    ICompanionHostInspection, ICompanionProjectAnalysis, ICompanionProjectInventory, ICompanionToolLifecycle, ICompanionToolSettings, ICompanionSettingsHistory, ICompanionActivity, ICompanionExecution, ICompanionSelection, ICompanionExecutionAvailability, ICompanionExecutionProgress, ICompanionScheduleStudio, ICompanionSettingsCatalogue, ICompanionToolInputs, ICompanionToolFaceInputs, ICompanionToolAnimation, ICompanionProjectQuery, ICompanionProjectEdit, ICompanionViewImage
{
    private sealed partial class ToolInputRead {
        /// <summary>
        /// Copied unchanged into the evidence so the result can be tied to the tool that asked for
        /// it.
        /// </summary>
        public string toolId;

        /// <summary>
        /// When set and it returns a non-null sequence, its elements take precedence over picked.
        /// </summary>
        public Func<UIApplication, IEnumerable<Element>> contextReader;

        /// <summary>
        /// Fallback elements used only when contextReader is absent or returns null.
        /// </summary>
        public IEnumerable<Element> picked;

        internal CapabilityResult Read(UIApplication app) {
            DocumentMatch match = new DocumentMatch();
            match.doc = app.ActiveUIDocument?.Document;
            if (match.doc == null) {
                // Without an active document nothing can be matched, so a failure result is
                // returned before either element source is read.
                return CapabilityResult.Fail(bva.epy.brQ());
            }

            // Precedence: context elements first, then picked, then an empty array, so the code
            // below never sees null.
            IEnumerable<Element> elements = contextReader?.Invoke(app);
            if (elements == null) {
                elements = picked;
                if (elements == null) {
                    elements = Array.Empty<Element>();
                }
            }

            // Keeps only valid elements of the active document and removes duplicates by id value,
            // so the same element supplied twice gives one row.
            Element[] found = elements.Where(match.Belongs).DistinctBy(e => {
                return e.Id.Value;
            } ).ToArray();
            // Only the first 10 elements become rows. The row delegate is created on first use and
            // cached in SharedTests.row, so later reads reuse it.
            var rows = found.Take(10).Select(SharedTests.row ?? (SharedTests.row = new Func<Element, ToolInputRow<string, string, string, double[], double?, double?, ElementParameter[], bool>>(SharedTests.Instance.Row))).ToArray();
            // The title, message and success flag all depend on whether anything was found. For
            // example, 12 found elements give 10 rows, a message containing 12 and a more flag of
            // true because 12 exceeds 10.
            return new CapabilityResult(found.Length > 0 ? bva.epy.BDW() : bva.epy.BPO(), found.Length > 0 ? bva.epy.brv() + found.Length + bva.epy.brW() : bva.epy.brV(), found.Length > 0, JsonSerializer.SerializeToNode(new ToolInputEvidence<string, string, string, DateTimeOffset, ToolInputRow<string, string, string, double[], double?, double?, ElementParameter[], bool>[], bool, string>(bva.epy.brw(), toolId, PetHostInspection.DocumentId(match.doc), DateTimeOffset.UtcNow, rows, found.Length > 10, bva.epy.brX())));
        }
    }

    /// <summary>One element row of a tool-input read, and the read itself, as serialised evidence.</summary>
    private sealed record ToolInputRow<T1, T2, T3, T4, T5, T6, T7, T8>(T1 id, T2 category, T3 type, T4 box, T5 length, T6 area, T7 parameters, T8 truncated);

    /// <summary>
    /// The positional order here (kind, toolId, documentId, readAt, elements, more, note) must
    /// match the argument order in ToolInputRead.Read, because the generic parameters are bound
    /// only at that call.
    /// </summary>
    private sealed record ToolInputEvidence<T1, T2, T3, T4, T5, T6, T7>(T1 kind, T2 toolId, T3 documentId, T4 readAt, T5 elements, T6 more, T7 note);

    /// <summary>The shared element-row and fill-pattern tests, with their cached delegates.</summary>
    private sealed class SharedTests {
        /// <summary>
        /// Single instance whose methods back the cached static delegates.
        /// </summary>
        public static readonly SharedTests Instance = new SharedTests();

        /// <summary>
        /// Filled lazily by ToolInputRead.Read on the first read and reused afterwards.
        /// </summary>
        public static Func<Element, ToolInputRow<string, string, string, double[], double?, double?, ElementParameter[], bool>> row;

        /// <summary>
        /// Holds a delegate over IsSolidFill once one has been stored.
        /// </summary>
        public static Func<FillPatternElement, bool> isSolidFill;

        /// <summary>
        /// Passing null to get_BoundingBox asks for the model bounding box rather than a
        /// view-specific one. The box is flattened as min X, Y, Z then max X, Y, Z, or left empty
        /// when the element has none. The type name falls back to the element name when there is no
        /// ElementType.
        /// </summary>
        internal ToolInputRow<string, string, string, double[], double?, double?, ElementParameter[], bool> Row(Element e) {
            // Set through ref by Parameters when it cuts the parameter list short, and then stored
            // in the row.
            var truncated = false;
            var box = e.get_BoundingBox(null);
            var type = e.Document.GetElement(e.GetTypeId()) as ElementType;
            return new ToolInputRow<string, string, string, double[], double?, double?, ElementParameter[], bool>(
                e.Id.Value.ToString(CultureInfo.InvariantCulture),
                PetHostInspection.Text(e.Category?.Name),
                PetHostInspection.Text(type?.Name ?? e.Name),
                box == null ? Array.Empty<double>() : new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z },
                PetHostInspection.Number(e, BuiltInParameter.CURVE_ELEM_LENGTH, bva.epy.BcY()),
                PetHostInspection.Number(e, BuiltInParameter.HOST_AREA_COMPUTED, bva.epy.Bcy()),
                PetHostInspection.Parameters(e, ref truncated).ToArray(),
                truncated);
        }

        // The solid fill, so a colour override fills the surface rather than hatching it.
        internal bool IsSolidFill(FillPatternElement p) => p.GetFillPattern().IsSolidFill;
    }

    /// <summary>One parameter tested against the words of a parameter question.</summary>
    private sealed class ParameterWordMatch {
        /// <summary>
        /// The parameter under test. Its Definition must be non-null before HasWord runs;
        /// ParameterByWords checks this first.
        /// </summary>
        public Parameter c;

        /// <summary>
        /// Only the parameter name is normalised here, so callers must pass words that are already
        /// in the normalised form.
        /// </summary>
        internal bool HasWord(string w) => PetHostInspection.MatchesWord(PetHostInspection.Norm(c.Definition.Name), w);
    }

    private sealed class DocumentMatch {
        /// <summary>
        /// Must be set before Belongs is used as a filter.
        /// </summary>
        public Document doc;

        /// <summary>
        /// Null elements and elements that are no longer valid objects are rejected before their
        /// Document is touched. Only elements whose Document equals doc pass.
        /// </summary>
        internal bool Belongs(Element e) {
            if (e is not null && e.IsValidObject) {
                return ((object)e.Document).Equals((object)doc);
            }
            return false;
        }
    }

    private sealed class SelectionReader {
        /// <summary>
        /// When false, no parameter lists are read at all, whatever the size of the selection.
        /// </summary>
        public bool parameters;

        internal SelectionInspection Read(UIApplication app) {
            SelectionTypes types = new SelectionTypes();
            DateTimeOffset readAt = DateTimeOffset.UtcNow;
            types.ui = app.ActiveUIDocument;
            if (types.ui == null) {
                return new SelectionInspection(readAt, 0, Array.Empty<SelectedElement>(), false, bva.epy.brL());
            }

            var ids = types.ui.Selection.GetElementIds();
            var selected = new List<SelectedElement>();
            // Full element and type parameters are read only when exactly one element is selected.
            var single = parameters && ids.Count == 1;
            var sharedType = false;
            // For 2 to 500 selected elements, checks whether all of them share one valid type.
            // Above 500 the check is skipped to bound its cost. For example, three walls of the
            // same type set sharedType to true.
            if (parameters && ids.Count > 1 && ids.Count <= 500) {
                List<ElementId> distinctTypes = ids.Select(types.TypeOf).Distinct().ToList();
                sharedType = distinctTypes.Count == 1 && distinctTypes[0] != ElementId.InvalidElementId;
            }

            // At most 20 elements are listed, taken in ascending id order. The reported total
            // still comes from ids.Count.
            foreach (var id in ids.OrderBy(i => i.Value).Take(20))
            {
                Element element = types.ui.Document.GetElement(id);
                if (element == null) continue;

                ElementType type = types.ui.Document.GetElement(element.GetTypeId()) as ElementType;
                // One flag is shared by reference across the element and type Parameters calls for
                // this element.
                var complete = false;
                IReadOnlyList<ElementParameter> elementParameters = !single ? Array.Empty<ElementParameter>() : PetHostInspection.Parameters(element, ref complete);
                // Type parameters are read in single mode, or in shared-type mode only for the
                // first element added. That way a type shared by the whole selection appears once
                // rather than on every row.
                IReadOnlyList<ElementParameter> typeParameters = !(single || (sharedType && selected.Count == 0)) || type == null ? Array.Empty<ElementParameter>() : PetHostInspection.Parameters(type, ref complete);

                selected.Add(new SelectedElement(id.Value.ToString(CultureInfo.InvariantCulture), PetHostInspection.Text(element.Category?.Name), PetHostInspection.Text(element.Name), PetHostInspection.Text(type?.FamilyName), PetHostInspection.Text(type?.Name), elementParameters, typeParameters, complete));
            }

            // The total is the full selection count. The flag is true when parameters were
            // gathered in either single or shared-type mode, and a null message marks success.
            return new SelectionInspection(readAt, ids.Count, selected, single || sharedType, null)
            {
                DocumentId = PetHostInspection.DocumentId(types.ui.Document)
            };
        }
    }

    /// <summary>
    /// Holds the UIDocument so TypeOf can be passed as a method group to Select.
    /// </summary>
    private sealed class SelectionTypes {
        public UIDocument ui;

        internal ElementId TypeOf(ElementId id) {
            // An id with no element maps to InvalidElementId, which stops the shared-type test
            // from succeeding.
            return ui.Document.GetElement(id)?.GetTypeId() ?? ElementId.InvalidElementId;
        }
    }

    private sealed class ElementReader {
        /// <summary>
        /// Element id as text. It must parse as an invariant-culture integer.
        /// </summary>
        public string elementId;

        internal SelectionInspection Read(UIApplication app) {
            DateTimeOffset readAt = DateTimeOffset.UtcNow;
            UIDocument ui = app.ActiveUIDocument;
            if (ui == null) {
                return new SelectionInspection(readAt, 0, Array.Empty<SelectedElement>(), false, bva.epy.brL());
            }

            // Text that is not an integer gives an error result instead of an exception.
            if (!long.TryParse(elementId, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)) {
                return new SelectionInspection(readAt, 0, Array.Empty<SelectedElement>(), false, bva.epy.brx());
            }

            ElementId id = new ElementId(value);
            // The element is resolved only when its id is in the current selection; an existing
            // element that is not selected is reported as not found.
            Element element = ui.Selection.GetElementIds().Contains(id) ? ui.Document.GetElement(id) : null;
            if (element == null) {
                return new SelectionInspection(readAt, 0, Array.Empty<SelectedElement>(), false, bva.epy.brY());
            }

            ElementType type = ui.Document.GetElement(element.GetTypeId()) as ElementType;
            var complete = false;
            // Unlike SelectionReader, this reader always reads both element and type parameters.
            IReadOnlyList<ElementParameter> elementParameters = PetHostInspection.Parameters(element, ref complete);
            IReadOnlyList<ElementParameter> typeParameters = type == null ? Array.Empty<ElementParameter>() : PetHostInspection.Parameters(type, ref complete);

            return new SelectionInspection(readAt, 1, new[]
            {
                new SelectedElement(id.Value.ToString(CultureInfo.InvariantCulture), PetHostInspection.Text(element.Category?.Name), PetHostInspection.Text(element.Name), PetHostInspection.Text(type?.FamilyName), PetHostInspection.Text(type?.Name), elementParameters, typeParameters, complete)
            }, true, null)
            {
                DocumentId = PetHostInspection.DocumentId(ui.Document)
            };
        }
    }

    private sealed class InventoryReader {
        /// <summary>
        /// Must be one of two accepted values. One of them limits the scan to the active view.
        /// </summary>
        public string scope;

        public CancellationToken cancel;

        internal ProjectInventory Read(UIApplication app) {
            DateTimeOffset readAt = DateTimeOffset.UtcNow;
            UIDocument ui = app.ActiveUIDocument;
            if (ui == null) {
                return new ProjectInventory(readAt, bva.epy.cD(), bva.epy.cD(), scope, bva.epy.cD(), 0, Array.Empty<ProjectCategoryCount>(), false, bva.epy.brL());
            }

            Document doc = ui.Document;
            // Any other scope throws an ArgumentException rather than returning a result with a
            // message.
            if (scope != bva.epy.bry() && scope != bva.epy.BQP()) {
                throw new ArgumentException(bva.epy.brZ());
            }

            // A view-scoped scan of a view that cannot be iterated returns an empty inventory with
            // a message instead of building a collector.
            if (scope == bva.epy.BQP() && !FilteredElementCollector.IsViewValidForElementIteration(doc, ui.ActiveView.Id)) {
                return new ProjectInventory(readAt, PetHostInspection.DocumentId(doc), PetHostInspection.Text(doc.Title), scope, PetHostInspection.Text(ui.ActiveView.Name), 0, Array.Empty<ProjectCategoryCount>(), false, bva.epy.brz());
            }

            var clock = Stopwatch.StartNew();
            // The collector is disposed by the using block once the result has been built.
            using (FilteredElementCollector collector = scope == bva.epy.BQP() ? new FilteredElementCollector(doc, ui.ActiveView.Id) : new FilteredElementCollector(doc)) {
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                int scanned = 0;
                int total = 0;
                bool truncated = false;
                // Walks non-type, view-independent elements and checks for cancellation on each
                // one.
                foreach (Element element in collector.WhereElementIsNotElementType().WhereElementIsViewIndependent()) {
                    cancel.ThrowIfCancellationRequested();
                    // The post-increment means that 20000 elements are examined and the loop stops
                    // on the next one. It also stops once the time budget is exceeded. Either way
                    // the result is marked truncated.
                    if (scanned++ >= 20000 || clock.Elapsed > PetHostInspection.AnalysisBudget) {
                        truncated = true;
                        break;
                    }

                    Category category = element.Category;
                    // Elements without a category or outside model categories are skipped and do
                    // not add to the total.
                    if (category == null || category.CategoryType != CategoryType.Model) {
                        continue;
                    }

                    string name = PetHostInspection.Text(category.Name);
                    // Counts are keyed by the cleaned category name with ordinal comparison, so
                    // names that differ only in case stay separate.
                    counts[name] = counts.TryGetValue(name, out int count) ? count + 1 : 1;
                    total++;
                }

                // Categories are sorted by descending count and then by name. The view name is
                // filled only for the view scope.
                return new ProjectInventory(readAt, PetHostInspection.DocumentId(doc), PetHostInspection.Text(doc.Title), scope, scope == bva.epy.BQP() ? PetHostInspection.Text(ui.ActiveView.Name) : bva.epy.cD(), total, counts.OrderByDescending(p => p.Value).ThenBy(p => p.Key).Select(p => new ProjectCategoryCount(p.Key, p.Value)).ToArray(), truncated, null);
            }
        }
    }

    private sealed class QuantityReader {
        public CancellationToken cancel;

        internal QuantityInspection Read(UIApplication app) {
            DateTimeOffset readAt = DateTimeOffset.UtcNow;
            UIDocument ui = app.ActiveUIDocument;
            if (ui == null) {
                return new QuantityInspection(readAt, 0, Array.Empty<ElementQuantity>(), false, bva.epy.brL());
            }

            var ids = ui.Selection.GetElementIds();
            var clock = Stopwatch.StartNew();
            var quantities = new List<ElementQuantity>();
            bool truncated = false;
            // Works through ids in ascending order and stops when MaxAnalysed quantities have been
            // gathered or the budget has elapsed. Ids whose element is missing are skipped and do
            // not count towards the cap.
            foreach (ElementId id in ids.OrderBy(i => i.Value)) {
                cancel.ThrowIfCancellationRequested();
                if (quantities.Count >= MaxAnalysed || clock.Elapsed > PetHostInspection.AnalysisBudget) {
                    truncated = true;
                    break;
                }

                Element element = ui.Document.GetElement(id);
                if (element == null) continue;

                ElementType type = ui.Document.GetElement(element.GetTypeId()) as ElementType;
                quantities.Add(new ElementQuantity(
                    id.Value.ToString(CultureInfo.InvariantCulture),
                    PetHostInspection.Text(element.Category?.Name),
                    PetHostInspection.Text(type?.FamilyName),
                    PetHostInspection.Text(type?.Name ?? element.Name),
                    PetHostInspection.Number(element, BuiltInParameter.CURVE_ELEM_LENGTH, bva.epy.BcY()),
                    PetHostInspection.Number(element, BuiltInParameter.HOST_AREA_COMPUTED, bva.epy.Bcy()),
                    PetHostInspection.Number(element, BuiltInParameter.HOST_VOLUME_COMPUTED, bva.epy.BcZ()),
                    PetHostInspection.Thickness(element, type)));
            }

            // Reports the full selection size alongside the possibly shorter list of quantities.
            return new QuantityInspection(readAt, ids.Count, quantities, truncated, null);
        }
    }

    private sealed class ParameterReader {
        /// <summary>
        /// Parameter name passed directly to LookupParameter, first on the element and then on its
        /// type.
        /// </summary>
        public string name;

        internal ParameterAcrossSelection Read(UIApplication app) {
            DateTimeOffset readAt = DateTimeOffset.UtcNow;
            UIDocument ui = app.ActiveUIDocument;
            if (ui == null) {
                return new ParameterAcrossSelection(readAt, 0, name, Array.Empty<ParameterReading>(), false, bva.epy.brL());
            }

            var ids = ui.Selection.GetElementIds();
            var clock = Stopwatch.StartNew();
            var readings = new List<ParameterReading>();
            bool truncated = false;
            foreach (ElementId id in ids.OrderBy(i => i.Value)) {
                // Caps the number of readings at MaxCompared and stops when the time budget has
                // elapsed.
                if (readings.Count >= MaxCompared || clock.Elapsed > PetHostInspection.AnalysisBudget) {
                    truncated = true;
                    break;
                }

                Element element = ui.Document.GetElement(id);
                if (element == null) continue;

                ElementType type = ui.Document.GetElement(element.GetTypeId()) as ElementType;
                string source;
                // An instance parameter wins over a type parameter of the same name. source
                // records which one was found, or a third label when neither has it.
                Parameter parameter = element.LookupParameter(name);
                if (parameter != null) {
                    source = bva.epy.aDk();
                } else {
                    parameter = type?.LookupParameter(name);
                    source = parameter != null ? bva.epy.Hq() : bva.epy.cD();
                }

                // A reading is still added when the parameter is missing, with a null value, so
                // every resolved element appears.
                readings.Add(new ParameterReading(
                    id.Value.ToString(CultureInfo.InvariantCulture),
                    PetHostInspection.Text(element.Category?.Name),
                    PetHostInspection.Text(type?.Name ?? element.Name),
                    source,
                    parameter == null ? null : PetHostInspection.Value(parameter, ui.Document)));
            }

            return new ParameterAcrossSelection(readAt, ids.Count, name, readings, truncated, null);
        }
    }

    private sealed class QueryRunner {
        public JsonObject query;

        public CancellationToken cancel;

        internal JsonNode Run(UIApplication app) {
            // A null query is replaced with an empty JsonObject before it reaches Query.
            return PetHostInspection.Query(app, query ?? new JsonObject(), cancel);
        }
    }

    private sealed class HealthRunner {
        public CancellationToken cancel;

        internal JsonNode Run(UIApplication app) {
            // Forwards the captured token so the health check can be cancelled.
            return PetHostInspection.Health(app, cancel);
        }
    }

    private sealed class TargetScan {
        public Document doc;

        public Targets t;

        /// <summary>
        /// Maps each condition to its number of matches. Every condition passed to Unmet must be a
        /// key, or the indexer throws.
        /// </summary>
        public Dictionary<Condition, int> found;

        internal Element ElementOf(long value) {
            return doc.GetElement(new ElementId(value));
        }

        /// <summary>
        /// A condition is unmet only when it matched nothing and its Op is neither of the two
        /// operators that are satisfied by zero matches.
        /// </summary>
        internal bool Unmet(Condition c) {
            if (found[c] != 0) {
                return false;
            }
            string op = c.Op;
            return !(op == bva.epy.bqQ() || op == bva.epy.BPO());
        }
    }

    private sealed class LevelMatch {
        /// <summary>
        /// Level-name prefix in normalised form. It is compared against Norm(level.Name).
        /// </summary>
        public string want;

        /// <summary>
        /// A level matches when its normalised name starts with want followed by either of two
        /// suffix strings.
        /// </summary>
        internal bool Matches(Level level) {
            return PetHostInspection.Norm(level.Name).StartsWith(want + bva.epy.CY()) || PetHostInspection.Norm(level.Name).StartsWith(want + bva.epy.Bt());
        }
    }

    private sealed class ElementScan {
        public Element element;

        public TargetScan scan;

        internal bool Holds(Condition c) {
            // Binds a single element to the scan's document so a condition can be tested through a
            // Func.
            return c.Holds(element, scan.doc);
        }
    }

    private sealed class NearbyScan {
        public BoundingBoxXYZ box;

        public ElementScan element;

        /// <summary>
        /// Uses an inclusive comparison: a gap exactly equal to Within counts as near.
        /// </summary>
        internal bool Near(BoundingBoxXYZ other) {
            return PetHostInspection.Gap(box, other) <= element.scan.t.Within;
        }
    }

    private sealed class TextMatch {
        public string text;

        /// <summary>
        /// Built on the first ContainsAll call and reused afterwards. The lambda reads the text
        /// field each time, so later changes to text are still seen.
        /// </summary>
        public Func<string, bool> containsWord;

        internal bool ContainsAll(string[] words) {
            Func<string, bool> func = containsWord;
            if (func == null) {
                func = containsWord = new Func<string, bool>(p => PetHostInspection.MatchesWord((text), (p)));
            }
            // An empty word array passes, because All is true over an empty sequence.
            return words.All(func);
        }
    }

    private sealed class ElementSearch {
        public Document doc;

        public string[] words;

        /// <summary>
        /// The search text is rebuilt and normalised on every call. Each word must be a plain
        /// substring of it, which is looser than the word match used by TextMatch, and the words
        /// themselves are not normalised here.
        /// </summary>
        internal bool Matches(Element e) {
            SearchTextMatch match = new SearchTextMatch();
            match.text = PetHostInspection.Norm(PetHostInspection.SearchText(e, doc));
            return words.All(new Func<string, bool>(match.Contains));
        }

        /// <summary>
        /// Only spatial elements with positive area are searched, so rooms or spaces with zero area
        /// never match.
        /// </summary>
        internal bool MatchesPlacedSpace(Element e) {
            SpatialElement space = e as SpatialElement;
            if (space != null && space.Area > 0.0) {
                return Matches(e);
            }
            return false;
        }
    }

    private sealed class SearchTextMatch {
        public string text;

        internal bool Contains(string w) {
            // Case-sensitive ordinal substring test.
            return text.Contains(w);
        }
    }

    private sealed class RankingRows {
        /// <summary>
        /// Selects between the count and the summed double of each pair.
        /// </summary>
        public string measure;

        public Targets t;

        /// <summary>
        /// For the count measure the weight is the count in Item1; for any other measure it is
        /// Item2.
        /// </summary>
        internal double Weight(KeyValuePair<string, (int, double)> p) {
            if (!(measure == bva.epy.BpK())) {
                return p.Value.Item2;
            }
            return p.Value.Item1;
        }

        internal JsonNode Row(KeyValuePair<string, (int, double)> p) {
            var row = new JsonObject
            {
                [bva.epy.aaN()] = p.Key,
                [bva.epy.BpK()] = p.Value.Item1
            };
            var key = measure == bva.epy.BpK() ? bva.epy.bSA() : bva.epy.Bpw();
            // For the count measure the value is the share of t.Elements as a percentage. For
            // example, 5 of 20 elements gives 25, and an empty element list gives 0 instead of
            // dividing by zero. Otherwise Item2 is rounded.
            row[key] = measure == bva.epy.BpK() ? PetHostInspection.Round(t.Elements.Count == 0 ? 0.0 : 100.0 * p.Value.Item1 / t.Elements.Count) : PetHostInspection.Round(p.Value.Item2);
            return row;
        }
    }

    private sealed partial class ParameterByWords {
        /// <summary>
        /// Normalised words that must all occur in a parameter's name.
        /// </summary>
        public string[] words;

        /// <summary>
        /// A null owner yields null. Otherwise the result is the parameter with a definition and a
        /// value whose name holds every word, with the shortest name winning. For example, a
        /// matching 11-character name beats a matching 16-character one, and ties keep the
        /// Parameters enumeration order because OrderBy is stable.
        /// </summary>
        internal Parameter Matching(Element owner) {
            if (owner == null) {
                return null;
            }

            return owner.Parameters.Cast<Parameter>().Where<Parameter>(new Func<Parameter, bool>((Parameter c) => {
                ParameterWordMatch match = new ParameterWordMatch();
                        match.c = c;
                        return (match.c.Definition != null) && (match.c.HasValue) && words.All(new Func<string, bool>(match.HasWord));
            })).OrderBy<Parameter, int>(new Func<Parameter, int>((Parameter c) => {
                return c.Definition.Name.Length;
            })).FirstOrDefault<Parameter>();
        }
    }
}
