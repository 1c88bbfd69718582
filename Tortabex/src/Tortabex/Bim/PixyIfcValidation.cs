/*
 * Checks that elements carrying an ownership record come out of Revit's IFC4 export as the IFC
 * class and predefined type declared on them, and can write the outcome back onto each element.
 * Run collects the owned, non-detached instances and isolates them in a new 3D view inside a
 * transaction that is rolled back after exporting. It then parses the exported file statement by
 * statement with ReadIfc. Each element is looked up by its IFC GlobalId, taken from the IFC_GUID
 * parameter or compressed from the export id, and failing that by its element id as the tag; every
 * element gets one row comparing expected and exported values. ScheduleAutomation separately reads
 * and stores a three-value schedule mode in settings.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace Tortabex.Bim
{
    internal sealed class IfcCheckRow
    {
        public string? Element { get; set; }
        public string? Tool { get; set; }
        public string? Role { get; set; }
        public string? Expected { get; set; }
        public string? Exported { get; set; }
        /// <summary>
        /// Stays false unless the element was found and both the class and the predefined type
        /// checks passed.
        /// </summary>
        public bool Ok;
        public string? Result { get; set; }
    }

    internal sealed class IfcCheckReport
    {
        public string? File;
        public string? Version;
        public string? Problem;
        public int PixyPropertyValues;
        public int StatusesWritten;
        public List<IfcCheckRow> Rows = new();
        public int Passed => Rows.Count(r => r.Ok);
    }

    internal static class PixyIfcValidation
    {
        /// <summary>
        /// Prefix of the status text written for elements whose export matched.
        /// </summary>
        public const string StatusVerified = "Verified by IFC export";
        /// <summary>
        /// Digit alphabet used by Compress: a character's position is its digit value, from 0 to
        /// 63.
        /// </summary>
        private const string Base64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        /// <summary>
        /// Matches one complete statement of the form #id=TYPE(args); and captures the type name
        /// and the whole argument text up to the final closing parenthesis.
        /// </summary>
        private static readonly Regex Line = new(@"^#\d+\s*=\s*(?<type>[A-Z0-9]+)\((?<args>.*)\);$",
            RegexOptions.Compiled);

        public static IfcCheckReport Run(Document doc, string exportFile, bool writeStatus)
        {
            var report = new IfcCheckReport { Version = "IFC4" };
            var owned = ZalnoNiaStorage.AllOwned(doc)
                .Select(e => new { Element = e, Rec = ZalnoNiaStorage.ReadOwn(e) })
                .Where(x => x.Rec != null && !x.Rec.Detached && x.Element.Category != null
                    && x.Element is not ElementType)
                .ToList();
            // With nothing to check, no view is created and no export runs.
            if (owned.Count == 0)
            {
                report.Problem = "No Pixy model elements to check.";
                return report;
            }

            report.File = Path.GetFullPath(exportFile);
            var folder = Path.GetDirectoryName(report.File)!;
            var file = Path.GetFileName(report.File);
            var ok = false;
            // Creating the view and changing its isolation modify the document, so they need a
            // transaction; it is never committed, so the view does not remain.
            using (var t = new Transaction(doc, "ZalnoNia automatic IFC check"))
            {
                t.Start();
                try
                {
                    // Throwing here is caught below and reported as the report's Problem.
                    var viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(v => v.ViewFamily == ViewFamily.ThreeDimensional)
                        ?? throw new InvalidOperationException("No 3D View Family Type. IFC export requires one even when using a filter.");
                    var view = View3D.CreateIsometric(doc, viewType.Id);
                    var ids = owned.Select(o => o.Element.Id).ToList();
                    // The temporary isolation is made permanent so that the filter view passed to
                    // the export shows only the owned elements.
                    view.IsolateElementsTemporary(ids);
                    view.ConvertTemporaryHideIsolateToPermanent();
                    doc.Regenerate();
                    var options = new IFCExportOptions
                    {
                        FileVersion = IFCVersion.IFC4,
                        ExportBaseQuantities = true,
                        FilterViewId = view.Id,
                    };
                    options.AddOption("ExportAsCustomPropertySets", "true");
                    options.AddOption("ExportPropertySetsAsTables", "true");
                    options.AddOption("SitePlacement", "ship");
                    ok = doc.Export(folder, file, options);
                }
                catch (Exception ex)
                {
                    report.Problem = "Automatic IFC export failed: " + ex.Message;
                }
                finally
                {
                    // The rollback runs after both success and failure, so the export happens
                    // while the temporary view still exists.
                    if (t.GetStatus() == TransactionStatus.Started)
                    {
                        t.RollBack();
                    }
                }
            }
            if (!ok || !File.Exists(report.File))
            {
                // ??= keeps an exception message already recorded and supplies a generic one
                // otherwise.
                report.Problem ??= "Revit did not produce an IFC file.";
                return report;
            }

            var entities = ReadIfc(report.File, out var pixyValues);
            report.PixyPropertyValues = pixyValues;
            // Duplicate ids keep the first entity found; lookups are ordinal and case-sensitive
            // because the compressed id alphabet mixes upper and lower case.
            var byGuid = entities.Where(e => e.Guid != null)
                .GroupBy(e => e.Guid!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var byTag = entities.Where(e => e.Tag != null)
                .GroupBy(e => e.Tag!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var writes = new List<(Element Element, string Value)>();
            foreach (var item in owned)
            {
                var e = item.Element;
                var rec = item.Rec!;
                var row = new IfcCheckRow
                {
                    Element = $"{e.Category?.Name} {e.Id}",
                    Tool = rec.Tool,
                    Role = rec.Role,
                };
                var expectedEntity = Read(e, BuiltInParameter.IFC_EXPORT_ELEMENT_AS);
                var expectedType = Read(e, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE);
                // For example, IfcSlab with predefined type FLOOR gives IfcSlab.FLOOR; a missing
                // class gives not declared even when a type is set.
                row.Expected = string.IsNullOrWhiteSpace(expectedEntity)
                    ? "not declared"
                    : expectedEntity + (string.IsNullOrWhiteSpace(expectedType) ? "" : "." + expectedType);
                IfcEntity? found = null;
                var expectedGuid = ExpectedGuid(doc, e);
                if (expectedGuid != null)
                {
                    byGuid.TryGetValue(expectedGuid, out found);
                }
                if (found == null)
                {
                    // The fallback compares the element id's text with each entity's tag argument.
                    byTag.TryGetValue(e.Id.ToString(), out found);
                }
                if (found == null)
                {
                    row.Exported = "missing";
                    row.Result = "problem: the IFC file does not contain this element";
                }
                else
                {
                    row.Exported = found.Entity + (found.PredefinedType != null ? "." + found.PredefinedType : "");
                    // An undeclared class accepts any exported class. A declared type requires the
                    // export to carry a predefined type, compared trimmed and case-insensitively,
                    // so IfcSlab matches IFCSLAB.
                    var entityOk = string.IsNullOrWhiteSpace(expectedEntity) || Same(found.Entity, expectedEntity);
                    var typeOk = string.IsNullOrWhiteSpace(expectedType)
                        || (found.PredefinedType != null && Same(found.PredefinedType, expectedType));
                    row.Ok = entityOk && typeOk;
                    // A class mismatch is reported ahead of a type mismatch.
                    row.Result = row.Ok ? "passed" : !entityOk ? "problem: Revit exported a different IFC class" : "problem: predefined type changed";
                }
                report.Rows.Add(row);
                // Status text is prepared for every row, including when writeStatus is false.
                writes.Add((e, row.Ok
                    ? $"{StatusVerified} {report.Version} {DateTime.Now:yyyy-MM-dd HH:mm} — {row.Exported}"
                    : $"Automatic IFC check problem {DateTime.Now:yyyy-MM-dd HH:mm} — {row.Result}" +
                      (row.Exported != "missing" ? $" Exported as {row.Exported}" : "")));
            }
            if (writeStatus)
            {
                // A separate, committed transaction; each write is guarded so one failing element
                // does not stop the others, and only successful Set calls are counted.
                using var t = new Transaction(doc, "ZalnoNia IFC check result");
                t.Start();
                foreach (var (e, status) in writes)
                {
                    try
                    {
                        var p = e.LookupParameter(ZalnoNiaParameters.IfcStatus.Name);
                        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String && p.Set(status))
                        {
                            report.StatusesWritten++;
                        }
                    }
                    catch
                    {
                    }
                }
                t.Commit();
            }
            return report;
        }

        /// <summary>
        /// Compares trimmed text ignoring case; two nulls count as equal.
        /// </summary>
        private static bool Same(string a, string b)
        {
            return string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the parameter's string value, or null when it is absent, has no value or the
        /// call throws.
        /// </summary>
        private static string? Read(Element e, BuiltInParameter bip)
        {
            try
            {
                var p = e.get_Parameter(bip);
                return p != null && p.HasValue ? p.AsString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// An explicit IFC_GUID value wins; otherwise the element's export id is compressed into
        /// the same 22-character form.
        /// </summary>
        private static string? ExpectedGuid(Document doc, Element e)
        {
            try
            {
                var p = e.get_Parameter(BuiltInParameter.IFC_GUID);
                if (p != null && p.HasValue && !string.IsNullOrWhiteSpace(p.AsString()))
                {
                    return p.AsString().Trim();
                }
            }
            catch
            {
            }
            try
            {
                return Compress(ExportUtils.GetExportId(doc, e.Id));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns the GUID's 16 bytes into 22 characters: the first byte gives 2 digits, then bytes
        /// 1 to 15 in five groups of three give 4 digits each (24 bits as four 6-bit digits). For
        /// example, a first byte of 255 gives digits 3 and 63, written as 3$.
        /// </summary>
        internal static string Compress(Guid guid)
        {
            var hex = guid.ToString("N");
            var bytes = new byte[16];
            for (var i = 0; i < 16; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            var sb = new StringBuilder(22);
            Append(sb, bytes[0], 2);
            for (var i = 1; i < 16; i += 3)
            {
                Append(sb, (bytes[i] << 16) | (bytes[i + 1] << 8) | bytes[i + 2], 4);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes value in base 64 with the most significant digit first, padded on the left with
        /// the zero digit to exactly digits characters; higher digits beyond that are dropped.
        /// </summary>
        private static void Append(StringBuilder sb, int value, int digits)
        {
            var chars = new char[digits];
            for (var i = digits - 1; i >= 0; i--)
            {
                chars[i] = Base64[value % 64];
                value /= 64;
            }
            sb.Append(chars);
        }

        private sealed class IfcEntity
        {
            public string? Entity;
            public string? Guid;
            public string? Tag;
            public string? PredefinedType;
        }

        /// <summary>
        /// Joins physical lines until one ends with a semicolon, so a statement spread over several
        /// lines is parsed as one. It counts single values mentioning PixyGenerated, skips
        /// relationship and project statements, and keeps entities whose first argument looks like
        /// a quoted id and that have at least 8 arguments.
        /// </summary>
        private static List<IfcEntity> ReadIfc(string file, out int pixyValues)
        {
            var entities = new List<IfcEntity>();
            pixyValues = 0;
            var pending = new StringBuilder();
            foreach (var raw in File.ReadLines(file))
            {
                pending.Append(raw.Trim());
                if (!raw.TrimEnd().EndsWith(";", StringComparison.Ordinal))
                {
                    continue;
                }
                var statement = pending.ToString();
                pending.Clear();
                var match = Line.Match(statement);
                if (!match.Success)
                {
                    continue;
                }
                var type = match.Groups["type"].Value;
                // These values only feed the count and are not kept as entities.
                if (type == "IFCPROPERTYSINGLEVALUE" && statement.IndexOf("PixyGenerated", StringComparison.Ordinal) >= 0)
                {
                    pixyValues++;
                    continue;
                }
                if (type.StartsWith("IFCRELDEFINES", StringComparison.Ordinal)
                    || type.StartsWith("IFCPROJECT", StringComparison.Ordinal))
                {
                    continue;
                }
                var fields = Split(match.Groups["args"].Value);
                // Fewer than 8 arguments leaves no tag position at index 7, and a first argument
                // that is not a quoted 22-character id means the statement is not a product with a
                // GlobalId.
                if (fields.Count < 8 || !IsGuid(fields[0]))
                {
                    continue;
                }
                // The predefined type is read from index 10 for doors and windows, 9 for spaces
                // and 8 otherwise. Only an enumeration value, written between dots, is taken, so
                // .FLOOR. becomes FLOOR while $ gives null.
                var typeIndex = type is "IFCDOOR" or "IFCDOORSTANDARDCASE" or "IFCWINDOW" or "IFCWINDOWSTANDARDCASE"
                    ? 10 : type == "IFCSPACE" ? 9 : 8;
                entities.Add(new IfcEntity
                {
                    Entity = Pretty(type),
                    Guid = Unquote(fields[0]),
                    Tag = Unquote(fields[7]),
                    PredefinedType = fields.Count > typeIndex && fields[typeIndex].StartsWith(".", StringComparison.Ordinal)
                        ? fields[typeIndex].Trim('.') : null,
                });
            }
            return entities;
        }

        private static bool IsGuid(string arg)
        {
            // 24 characters are the 22-character compressed id plus its two quotes.
            return arg.Length == 24 && arg[0] == '\'' && arg[^1] == '\'';
        }

        private static string? Unquote(string arg)
        {
            // Unquoted arguments such as $ give null, so an unset tag never matches an element id.
            return arg.Length < 2 || arg[0] != '\'' || arg[^1] != '\''
                ? null : arg.Substring(1, arg.Length - 2);
        }

        /// <summary>
        /// Splits only at top-level commas outside quotes, so nested lists stay whole. For example,
        /// 'a,b',(1,2),.X. gives three fields: 'a,b', (1,2) and .X.
        /// </summary>
        private static List<string> Split(string text)
        {
            var output = new List<string>();
            var depth = 0;
            var start = 0;
            var inString = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '\'')
                {
                    inString = !inString;
                    continue;
                }
                if (inString)
                {
                    continue;
                }
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
                else if (c == ',' && depth == 0)
                {
                    output.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            output.Add(text.Substring(start).Trim());
            return output;
        }

        /// <summary>
        /// Maps an upper-case entity name to the name shown in rows.
        /// </summary>
        private static readonly Dictionary<string, string> Known = new[]
        {
            "IFCROOF","IFCSLAB","IFCWALL","IFCWALLSTANDARDCASE",
            "IFCBEAM","IFCMEMBER","IFCCURTAINWALL","IFCRAILING",
            "IFCSTAIR","IFCRAMP","IFCDOOR","IFCWINDOW",
            "IFCCOLUMN","IFCCOVERING","IFCPLATE","IFCFOOTING",
            "IFCFURNISHINGELEMENT","IFCPIPESEGMENT","IFCDUCTSEGMENT","IFCDISTRIBUTIONELEMENT",
            "IFCFLOWTERMINAL","IFCSPACE","IFCTRANSPORTATIONDEVICE",
        }.ToDictionary(n => n.ToUpperInvariant(), n => n);

        private static string Pretty(string upper)
        {
            // Names not listed are returned unchanged.
            return Known.TryGetValue(upper, out var value) ? value : upper;
        }
    }

    internal static class ScheduleAutomation
    {
        public const string Off = "Off";
        public const string Ask = "Ask";
        public const string Auto = "Auto";

        /// <summary>
        /// Any stored value other than Off or Auto, including null or a failed settings load, reads
        /// as Ask. The setter normalises the same way and does nothing when settings cannot be
        /// loaded or saved.
        /// </summary>
        public static string Mode
        {
            get
            {
                try
                {
                    var mode = DalvaLia.Core.Settings.Load()?.BimScheduleMode;
                    return mode == Off || mode == Auto ? mode : Ask;
                }
                catch
                {
                    return Ask;
                }
            }
            set
            {
                try
                {
                    var settings = DalvaLia.Core.Settings.Load();
                    if (settings == null)
                    {
                        return;
                    }
                    settings.BimScheduleMode = value == Off || value == Auto ? value : Ask;
                    settings.Save();
                }
                catch
                {
                }
            }
        }

        public static string Describe(string mode)
        {
            // Unknown modes fall through to the Ask wording, matching Mode's default.
            return mode switch
            {
                Off => "scheduling disabled",
                Auto => "write schedule data automatically",
                _ => "ask before writing schedule data",
            };
        }
    }
}
