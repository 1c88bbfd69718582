/*
 * Holds the job and helper objects that host inspection uses to change or read the open Revit
 * project. The Apply jobs (floors or ceilings from rooms, grid lines, schedule cell writes) work
 * on a Document, record what they create or change in the UndoLog they are given, and return a
 * one-line summary. ScheduleExportJob writes chosen schedules to CSV files under
 * Documents\Tortabex\<Safe(title)>, and ExportFileSearch and OwnFolderFilter later test file paths
 * against a project folder to rank or filter exports. ScheduleImport holds the parsed CSV, its
 * header and key column; HeaderScope, HeaderCandidate, UniqueColumn and KeyMatch read cells
 * through it. StandardsJob and StandardsFindings gather rule results as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using PetCompanion.Core.Chat;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace Tortabex.Pet
{
    // ** HOST INSPECTION
    internal sealed partial class PetHostInspection
    {
        private sealed partial class RoomSlabJob
        {
            /// <summary>
            /// Room UniqueIds. An id that doesn't resolve to a Room is passed over without adding
            /// to the skipped count.
            /// </summary>
            public System.Collections.Generic.List<string> uids;
            /// <summary>
            /// True creates ceilings instead of floors, and only then is height written.
            /// </summary>
            public bool ceilings;
            public Autodesk.Revit.DB.ElementId typeId;
            /// <summary>
            /// Written to the ceiling's height-above-level parameter, in Revit internal units.
            /// Floors never use it.
            /// </summary>
            public double height;

            internal System.String Apply(Autodesk.Revit.DB.Document d, Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                // Finish places the boundary on the room's finish faces rather than on wall
                // centerlines or cores.
                Autodesk.Revit.DB.SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
                // Counts rooms that yield no loops or whose creation throws.
                int skipped = 0;
                foreach (string uid in this.uids)
                {
                    Room room = d.GetElement(uid) as Room;
                    if (!(room is null))
                    {
                        try
                        {
                            // Turns each boundary segment list into one CurveLoop, appending
                            // curves in the order Revit returns them. A curve that doesn't join
                            // the previous one makes Append throw, and the catch below counts that
                            // room as skipped.
                            System.Collections.Generic.List<Autodesk.Revit.DB.CurveLoop> loops = System.Linq.Enumerable.ToList(
                                System.Linq.Enumerable.Select(
                                    (IEnumerable<IList<BoundarySegment>>)room.GetBoundarySegments(options),
                                    delegate (System.Collections.Generic.IList<Autodesk.Revit.DB.BoundarySegment> segments) {
                                        Autodesk.Revit.DB.CurveLoop loop = new Autodesk.Revit.DB.CurveLoop();
                                        foreach (Autodesk.Revit.DB.BoundarySegment segment in segments)
                                            loop.Append(segment.GetCurve());
                                        return loop;
                                    }
                                )
                            );
                            // An unplaced or unenclosed room gives no segment lists, so it is
                            // counted here and not created.
                            if (loops.Count == 0) { skipped += 1; continue; }
                            // Creates the element on the room's own level with the same typeId for
                            // either kind. The cast to Element gives both branches one type.
                            Element created = (this.ceilings
                                ? (Element)Ceiling.Create(d, (IList<CurveLoop>)loops, this.typeId, room.LevelId)
                                : Floor.Create(d, (IList<CurveLoop>)loops, this.typeId, room.LevelId));
                            if (this.ceilings)
                            {
                                // If the parameter is missing, ?. skips the write, and the ceiling
                                // keeps its default height.
                                created.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.Set(this.height);
                            }
                            // Records the new element so the change can be reverted through the
                            // log.
                            log.Added(created);
                        }
                        catch { skipped += 1; }
                    }
                }
                // The count comes from log.Created, so it covers everything recorded in that log.
                // Example: with an empty log, 3 room ids and 1 unplaced room, the result is
                // "Created 2 floor(s) from room boundaries, 1 room(s) skipped (no boundary,
                // unplaced or wrong type)."
                return string.Concat("Created ", log.Created.Count, " ", this.ceilings ? "ceiling(s)" : "floor(s)", " from room boundaries", skipped > 0 ? ", " + skipped + " room(s) skipped (no boundary, unplaced or wrong type)." : ".");
            }
        }

        private sealed class ScheduleExportJob
        {
            /// <summary>
            /// Incoming chat request. Only its "schedule" entry is read, and a null request reads
            /// as no schedule named.
            /// </summary>
            public System.Text.Json.Nodes.JsonObject request;

            public ScheduleExportJob()
            {
            }

            internal PetCompanion.Core.Chat.CapabilityResult Run(Autodesk.Revit.UI.UIApplication app)
            {
                // Holds the requested name that the selection lambda below compares against.
                Tortabex.Pet.PetHostInspection.ScheduleMatch search = new Tortabex.Pet.PetHostInspection.ScheduleMatch();
                Autodesk.Revit.DB.Document doc = app.ActiveUIDocument?.Document;
                if (doc == null) return Tortabex.Pet.PetHostInspection.Failed("No active project to export schedules from.");
                search.asked = Tortabex.Pet.PetHostInspection.Str(this.request?["schedule"]);
                // Only real model schedules — no templates, title-block revision or internal keynote schedules.
                System.Collections.Generic.List<Autodesk.Revit.DB.ViewSchedule> schedules = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Cast<Autodesk.Revit.DB.ViewSchedule>(new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))), (Autodesk.Revit.DB.ViewSchedule s) =>
                    !s.IsTemplate && !s.IsTitleblockRevisionSchedule && !s.IsInternalKeynoteSchedule
                ));
                if (schedules.Count == 0) return Tortabex.Pet.PetHostInspection.Failed("This project has no schedules to export.");
                // An empty request, "all" or "all schedules" exports every schedule kept above.
                string which = Tortabex.Pet.PetHostInspection.Norm(search.asked);
                // Any other request keeps schedules whose Norm'd name equals or contains the
                // Norm'd request, so text matching part of several names selects all of them.
                System.Collections.Generic.List<Autodesk.Revit.DB.ViewSchedule> selected = which == "" || which == "all" || which == "all schedules" ? schedules : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(schedules, (Autodesk.Revit.DB.ViewSchedule s) =>
                    Tortabex.Pet.PetHostInspection.Norm(s.Name) == Tortabex.Pet.PetHostInspection.Norm(search.asked) || Tortabex.Pet.PetHostInspection.Norm(s.Name).Contains(Tortabex.Pet.PetHostInspection.Norm(search.asked))
                ));
                // On no match, returns at most 40 schedule names under "available" so the reply
                // can list what exists.
                if (selected.Count == 0) return new PetCompanion.Core.Chat.CapabilityResult("Didn't find that schedule.", "Can't see '" + search.asked + "' among this project's schedules.", false, new System.Text.Json.Nodes.JsonObject { ["available"] = new System.Text.Json.Nodes.JsonArray((System.Linq.Enumerable.Take(System.Linq.Enumerable.Select(schedules, (Autodesk.Revit.DB.ViewSchedule s) => (System.Text.Json.Nodes.JsonNode)s.Name), 40)).ToArray()) }, null);
                // Files go under Documents\Tortabex\<safe project title>. ForeignRank and
                // OwnFolderFilter depend on this same layout to tell this project's exports apart.
                string folder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Tortabex", Tortabex.Pet.PetHostInspection.Safe(doc.Title));
                // Creates the folder when missing and does nothing when it already exists.
                System.IO.Directory.CreateDirectory(folder);
                Autodesk.Revit.DB.ViewScheduleExportOptions options = new ViewScheduleExportOptions
                {
                    FieldDelimiter = ",",
                    TextQualifier = ExportTextQualifier.DoubleQuote,
                    // Revit's own export writes the schedule's header/filter band as a first "title" row;
                    // every data-editing round trip in this project reuses rows.First() as the header, so a
                    // present title row makes it edit meaningless values (e.g. set "Description" to the
                    // title text) instead of the real column header line.
                    Title = false
                };
                System.Collections.Generic.List<string> files = new System.Collections.Generic.List<string>();
                // At most 50 schedules are exported per call. Further matches are dropped, and the
                // reported count reflects only the files written.
                foreach (Autodesk.Revit.DB.ViewSchedule s in System.Linq.Enumerable.Take(selected, 50))
                {
                    // The file name is Safe(schedule name) plus .csv.
                    // ScheduleImport.MatchesSchedule compares a file stem against the same Safe
                    // form to find the schedule again.
                    string name = Tortabex.Pet.PetHostInspection.Safe(s.Name) + ".csv";
                    s.Export(folder, name, options);
                    files.Add(name);
                }
                // Returns the folder and the bare file names, not full paths.
                return Tortabex.Pet.PetHostInspection.Done("Exported " + files.Count + " schedule(s) as CSV to " + folder + ".", new System.Text.Json.Nodes.JsonObject
                {
                    ["folder"] = folder,
                    ["files"] = new System.Text.Json.Nodes.JsonArray((System.Linq.Enumerable.Select(files, (string f) => (System.Text.Json.Nodes.JsonNode)f)).ToArray())
                }, null);
            }
        }

        /// <summary>
        /// Carries the requested schedule name so the name test can be passed around as a method.
        /// </summary>
        private sealed class ScheduleMatch
        {
            public System.String asked;

            public ScheduleMatch()
            {
            }

            internal System.Boolean Matches(Autodesk.Revit.DB.ViewSchedule s)
            {
                // Equality is covered by Contains, so this is effectively a substring test. When
                // Norm(asked) is empty, every schedule matches.
                return Tortabex.Pet.PetHostInspection.Norm(s.Name) == Tortabex.Pet.PetHostInspection.Norm(this.asked) || Tortabex.Pet.PetHostInspection.Norm(s.Name).Contains(Tortabex.Pet.PetHostInspection.Norm(this.asked));
            }
        }

        private sealed class StandardsJob
        {
            public System.Text.Json.Nodes.JsonObject request;

            /// <summary>
            /// Passed through to Standards so a long scan can be cancelled.
            /// </summary>
            public System.Threading.CancellationToken cancel;

            public StandardsJob()
            {
            }

            internal System.Text.Json.Nodes.JsonNode Run(Autodesk.Revit.UI.UIApplication app)
            {
                UIApplication a = app;
                JsonObject request = this.request;
                // A null request becomes an empty JsonObject, so Standards always receives an
                // object.
                return Tortabex.Pet.PetHostInspection.Standards(a, request != null ? request : new System.Text.Json.Nodes.JsonObject(), this.cancel);
            }
        }

        private sealed class StandardsFindings
        {
            /// <summary>
            /// Must be set before Add is called, because Add appends to it directly.
            /// </summary>
            public System.Text.Json.Nodes.JsonArray findings;

            public Autodesk.Revit.DB.Document doc;

            public StandardsFindings()
            {
            }

            internal void Add(System.String rule, System.Int32 count, System.Collections.Generic.IEnumerable<System.String> examples)
            {
                // Each rule gives one entry: the full count plus at most 6 examples. For example,
                // 20 offending elements give count 20 and 6 example strings.
                this.findings.Add(new JsonObject { ["rule"] = rule, ["count"] = count, ["examples"] = new System.Text.Json.Nodes.JsonArray((System.Linq.Enumerable.Take(examples, 6)).Select((string x) => (System.Text.Json.Nodes.JsonNode)x).ToArray()) });
            }
        }

        private sealed class BlankParameterCheck
        {
            public System.String parameter;

            public Tortabex.Pet.PetHostInspection.StandardsFindings scope;

            public BlankParameterCheck()
            {
            }

            internal System.Boolean IsBlank(Autodesk.Revit.DB.Element e)
            {
                // A value that is null, empty or only whitespace counts as blank. The parameter is
                // found and shown through the document held by scope.
                return System.String.IsNullOrWhiteSpace(Tortabex.Pet.PetHostInspection.Display(Tortabex.Pet.PetHostInspection.FindParameter(e, this.scope.doc, this.parameter), this.scope.doc));
            }
        }

        private sealed class OtherElementFilter
        {
            public Autodesk.Revit.DB.Element e;

            public System.Func<Autodesk.Revit.DB.Element, System.Boolean> filter;

            public OtherElementFilter()
            {
            }

            internal System.Boolean IsOther(Autodesk.Revit.DB.Element h)
            {
                // Compares ids, so an element is not counted against itself.
                return h.Id != this.e.Id;
            }
        }

        private sealed class ExportFileSearch
        {
            /// <summary>
            /// Must already be in Norm form, because the two match methods normalize only the file
            /// name.
            /// </summary>
            public System.String want;

            public Autodesk.Revit.DB.Document doc;

            public ExportFileSearch()
            {
            }

            internal System.Boolean IsExactMatch(System.IO.FileInfo f)
            {
                return Tortabex.Pet.PetHostInspection.Norm(System.IO.Path.GetFileNameWithoutExtension(f.Name)) == this.want;
            }

            internal System.Boolean IsPartialMatch(System.IO.FileInfo f)
            {
                // Substring test on the file stem. An empty want matches every file.
                return Tortabex.Pet.PetHostInspection.Norm(System.IO.Path.GetFileNameWithoutExtension(f.Name)).Contains(this.want);
            }

            internal System.Int32 ForeignRank(System.IO.FileInfo f)
            {
                // Returns 0 for files under ExportRoot\Safe(project title) and 1 otherwise, so an
                // ascending sort lists this project's exports first.
                return !f.FullName.StartsWith(System.IO.Path.Combine(Tortabex.Pet.PetHostInspection.ExportRoot, Tortabex.Pet.PetHostInspection.Safe(this.doc.Title)), System.StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }
        }

        private sealed class OwnFolderFilter
        {
            public System.String own;

            public OwnFolderFilter()
            {
            }

            internal System.Boolean IsOwn(System.IO.FileInfo f)
            {
                // A case-insensitive prefix test of the full path against the folder held in own.
                return f.FullName.StartsWith(this.own, System.StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ScheduleImport
        {
            /// <summary>
            /// File name without its extension, which is matched to a schedule name.
            /// </summary>
            public System.String stem;

            public Autodesk.Revit.DB.Document doc;

            public System.Collections.Generic.List<System.Collections.Generic.List<System.String>> rows;

            public System.Collections.Generic.List<System.String> header;

            /// <summary>
            /// Index into header of the column that identifies elements. Describe and KeyMatch both
            /// read it.
            /// </summary>
            public System.Int32 keyColumn;

            /// <summary>
            /// Triples of element id text, parameter name and new text value, consumed in order by
            /// Apply.
            /// </summary>
            public System.Collections.Generic.List<System.ValueTuple<System.String, System.String, System.String>> values;

            public System.String path;

            public ScheduleImport()
            {
            }

            internal System.Boolean MatchesSchedule(Autodesk.Revit.DB.ViewSchedule s)
            {
                // Templates are never matched. A stem equal to the Safe name, as ScheduleExportJob
                // writes it, matches, and so does one whose Norm form equals the schedule name's.
                return !s.IsTemplate && (Tortabex.Pet.PetHostInspection.Safe(s.Name) == this.stem || Tortabex.Pet.PetHostInspection.Norm(s.Name) == Tortabex.Pet.PetHostInspection.Norm(this.stem));
            }

            internal System.String CellValue(Autodesk.Revit.DB.Element e, System.String column)
            {
                System.String column2 = Tortabex.Pet.PetHostInspection.Norm(column);
                // Columns whose Norm form is Id, ElementId or Element ID return Id(e) rather than
                // a parameter value. Otherwise the lookup uses the raw column text, and a missing
                // value gives "".
                return !(column2 == "Id" || column2 == "ElementId" || column2 == "Element ID") ? Tortabex.Pet.PetHostInspection.Display(Tortabex.Pet.PetHostInspection.FindParameter(e, this.doc, column), this.doc)?.Trim() ?? "" : Tortabex.Pet.PetHostInspection.Id(e);
            }

            internal System.String Cell(System.Int32 row, System.Int32 col)
            {
                // Rows shorter than the header read their missing trailing cells as "".
                return col < this.rows[row].Count ? this.rows[row][col] : "";
            }

            internal System.String Describe(System.ValueTuple<Autodesk.Revit.DB.Element, System.String, System.String, System.String> x)
            {
                // Prefixes the line with the element's own key-column value so each change can be
                // traced to a row.
                System.String key = this.CellValue(x.Item1, this.header[this.keyColumn]);
                return $"{key}: {x.Item2} = {x.Item3} — {x.Item4}";
            }

            internal System.String Apply(Autodesk.Revit.DB.Document d, Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                System.Int32 failures = 0;
                System.String firstError = null;
                foreach (System.ValueTuple<System.String, System.String, System.String> entry in this.values)
                {
                    System.String id;
                    System.String parameterName;
                    System.String value;
                    id = entry.Item1;
                    parameterName = entry.Item2;
                    value = entry.Item3;
                    Autodesk.Revit.DB.Element element = d.GetElement(id);
                    System.Boolean readOnly = false;
                    // A missing element or parameter leaves parameter null. A found but read-only
                    // one sets readOnly. Either case counts as a failure without touching the log.
                    Autodesk.Revit.DB.Parameter parameter = ((element is null) ? null : Tortabex.Pet.PetHostInspection.Writable(element, d, parameterName, out readOnly));
                    if (parameter is null || readOnly) { failures++; continue; }
                    // Logged before the write so the log holds the value to restore. If the write
                    // fails, Changed is decremented so the summary counts only successful writes.
                    log.Parameter(element, parameter);
                    System.String error;
                    // Only the first write error is kept for the message. Later errors add only to
                    // failures.
                    if (!Tortabex.Pet.PetHostInspection.SetFromText(d, parameter, value, out error)) { failures++; firstError ??= parameterName + ": " + error; log.Changed--; }
                }
                // Example: with an empty log, 10 entries, 2 unknown ids and 1 rejected value give
                // "Wrote 7 cell(s) from x.csv. 3 cell(s) skipped (first: …)". Without a rejected
                // value, the text ends "3 cell(s) skipped."
                return "Wrote " + log.Changed + " cell(s) from " + System.IO.Path.GetFileName(this.path) + "." + (failures > 0 ? " " + failures + " cell(s) skipped" + (firstError != null ? " (first: " + firstError + ")." : ".") : "");
            }
        }

        private sealed class HeaderScope
        {
            /// <summary>
            /// Header names read by UniqueColumn.ValueOf by index, together with the import whose
            /// CellValue supplies the element values.
            /// </summary>
            public System.Collections.Generic.List<System.String> leaf;

            public Tortabex.Pet.PetHostInspection.ScheduleImport import;

            public HeaderScope()
            {
            }
        }

        private sealed class HeaderCandidate
        {
            public System.String candidate;

            public Tortabex.Pet.PetHostInspection.HeaderScope scope;

            public HeaderCandidate()
            {
            }

            internal System.Boolean Matches(System.String h)
            {
                // Header names are compared only in Norm form, so spelling differences Norm
                // removes don't matter.
                return Tortabex.Pet.PetHostInspection.Norm(h) == Tortabex.Pet.PetHostInspection.Norm(this.candidate);
            }
        }

        private sealed class UniqueColumn
        {
            public System.Int32 col;

            /// <summary>
            /// Maps a cell value to the single element that holds it in column col.
            /// </summary>
            public System.Collections.Generic.Dictionary<System.String, Autodesk.Revit.DB.Element> unique;

            public Tortabex.Pet.PetHostInspection.HeaderCandidate header;

            public UniqueColumn()
            {
            }

            internal System.String ValueOf(Autodesk.Revit.DB.Element e)
            {
                // Reads the element's value for the header named at col, using the import's rules,
                // including the Id column case.
                return this.header.scope.import.CellValue(e, this.header.scope.leaf[this.col]);
            }

            internal System.Boolean HasUniqueKey(System.Collections.Generic.List<System.String> x)
            {
                // The bounds check keeps short rows from throwing. Such rows simply have no usable
                // key.
                return this.col < x.Count && this.unique.ContainsKey(x[this.col]);
            }
        }

        private sealed class KeyMatch
        {
            public System.String key;

            public Tortabex.Pet.PetHostInspection.ScheduleImport import;

            public KeyMatch()
            {
            }

            internal System.Boolean Matches(Autodesk.Revit.DB.Element x)
            {
                // The element matches when its key-column value equals key, ignoring case.
                return System.String.Equals(this.import.CellValue(x, this.import.header[this.import.keyColumn]), this.key, System.StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class GridJob
        {
            public Autodesk.Revit.DB.Document doc;

            public System.String wantType;

            public System.Collections.Generic.List<System.ValueTuple<System.String, Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.XYZ>> lines;

            public Autodesk.Revit.DB.ElementId gridTypeId;

            public GridJob()
            {
            }

            internal Autodesk.Revit.DB.GridType TypeOf(System.Linq.IGrouping<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.Grid> g)
            {
                // Resolves a grouping's type id. The result is null when that id isn't a GridType.
                return this.doc.GetElement(g.Key) as Autodesk.Revit.DB.GridType;
            }

            internal System.Boolean MatchesType(Autodesk.Revit.DB.GridType g)
            {
                // Substring test on Norm'd names. An empty wantType matches any grid type.
                return Tortabex.Pet.PetHostInspection.Norm(g.Name).Contains(Tortabex.Pet.PetHostInspection.Norm(this.wantType));
            }

            internal System.String Apply(Autodesk.Revit.DB.Document d, Tortabex.Pet.PetHostInspection.UndoLog log)
            {
                foreach (System.ValueTuple<System.String, Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.XYZ> line in this.lines)
                {
                    System.String name;
                    Autodesk.Revit.DB.XYZ start;
                    Autodesk.Revit.DB.XYZ end;
                    name = line.Item1;
                    start = line.Item2;
                    end = line.Item3;
                    Autodesk.Revit.DB.Grid grid = Autodesk.Revit.DB.Grid.Create(d, Autodesk.Revit.DB.Line.CreateBound(start, end));
                    // A null gridTypeId leaves each grid on the document's default grid type.
                    if (this.gridTypeId != (Autodesk.Revit.DB.ElementId)null)
                    {
                        // A failed type change is ignored, and the grid is still created and
                        // logged.
                        try { grid.ChangeTypeId(this.gridTypeId); } catch { }
                    }
                    // A rejected name, such as one already used by another grid, leaves Revit's
                    // automatic name in place.
                    try { grid.Name = name; } catch { }
                    log.Added(grid);
                }
                // Lists the requested names, which may differ from the names actually applied when
                // a rename was rejected.
                return "Created " + log.Created.Count + " grid lines (" + (System.String.Join(", ", System.Linq.Enumerable.Select(this.lines, (System.ValueTuple<System.String, Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.XYZ> x) => x.Item1))) + ").";
            }
        }

        private sealed partial class ViewBatch
        {
            public System.Collections.Generic.List<System.ValueTuple<System.String, System.String, System.String>> rows;

            public Autodesk.Revit.DB.ElementId vftId;

            public System.Int32 scale;

            public ViewBatch()
            {
            }
        }
    }
}
