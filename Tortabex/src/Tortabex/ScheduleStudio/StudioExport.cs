/*
 * Writes a list of already computed schedule outputs to one file, as an Excel workbook, a CSV (or
 * a zip of CSVs), a PDF or a JSON document. Write rejects empty input and any output with a
 * validation line starting with "✗ ". It then has one format writer fill a temporary file beside
 * the target and moves that file over the target only after the writer returns and cancellation
 * has not been requested. All writers take their visible columns from Columns, and sheet and zip
 * entry names come from SafeName with a per-export set that keeps them unique. The PDF writer
 * splits columns into bands and measures text with Wrap and Fit.
 */
using System.Data; using System.Drawing; using System.IO; using System.IO.Compression; using System.Linq; using System.Text.Json; using System.Text.RegularExpressions;

namespace Tortabex.ScheduleStudio;

internal static class StudioExport
{
    // The formats Write writes, in the order the window's format combo offers them.
    internal static readonly string[] Formats = ["xlsx", "csv", "pdf", "json"];
    // The extension of the file Write writes: Csv zips several outputs, otherwise the format.
    internal static string Extension(string format, int outputs) => format == "csv" && outputs > 1 ? "zip" : format;

    /// <summary>
    /// All outputs' "✗ " validation lines, deduplicated and joined by newlines, become the
    /// exception message. Because the target is only replaced by File.Move with overwrite, a
    /// failing or cancelled export leaves any existing file at path as it was, and the finally
    /// removes the temporary file whenever the move did not happen.
    /// </summary>
    public static void Write(string path, string format, string project, IReadOnlyList<StudioOutput> outputs, CancellationToken cancel)
    {
        if (outputs.Count == 0) throw new InvalidOperationException("There is nothing to export.");
        // Export acts on the exact values the operation marked displayed; it never
        // re-reads Revit or recomputes the presentation.
        string[] incomplete = outputs.SelectMany(o => o.Validation).Where(v => v.StartsWith("✗ ")).Distinct().ToArray();
        if (incomplete.Length > 0) throw new InvalidOperationException(string.Join("\n", incomplete));
        // The "N" format gives 32 hex digits without hyphens, so two exports to the same path do
        // not share a temporary file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            cancel.ThrowIfCancellationRequested();
            switch (format)
            {
                case "xlsx": Excel(temp, project, outputs, cancel); break;
                case "csv": Csv(temp, outputs, cancel); break;
                case "pdf": Pdf(temp, project, outputs, cancel); break;
                case "json": Json(temp, project, outputs, cancel); break;
                default: throw new InvalidOperationException("Unknown export format.");
            }
            // Checked again so that a cancellation arriving while the writer finished still skips
            // the move.
            cancel.ThrowIfCancellationRequested();
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Keeps layout order and visible columns only; each visible column needs a field with the same
    /// key, or First throws and the export fails.
    /// </summary>
    private static List<(StudioColumn Column, StudioField Field)> Columns(StudioOutput output) =>
        output.Layout.Columns.Where(c => c.Visible).Select(c => (c, output.Fields.First(f => f.Key == c.Key))).ToList();
    /// <summary>
    /// Returns a name that is new in used, which the caller's set compares case-insensitively. Two
    /// outputs named "Doors" become "Doors" and "Doors 2".
    /// </summary>
    private static string SafeName(string name, ISet<string> used, int limit)
    {
        // Besides the platform's invalid file-name characters, these are the characters Excel
        // forbids in sheet names, so one cleaning serves both sheets and zip entries.
        HashSet<char> invalid = Path.GetInvalidFileNameChars().Concat("/\\?*[]:").ToHashSet();
        // Control characters also become underscores; Excel does not allow an apostrophe at either
        // end of a sheet name.
        string clean = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().Trim('\'');
        if (string.IsNullOrEmpty(clean)) clean = "Export";
        // Six characters are kept free for the " n" suffix: with limit 31 a 40-character name
        // keeps its first 25 characters.
        clean = clean[..Math.Min(limit - 6, clean.Length)];
        string result = clean; int n = 2;
        while (!used.Add(result)) result = clean + " " + n++;
        return result;
    }

    /// <summary>
    /// Builds one worksheet per output: headings in row 1, data from row 2, then a footer one blank
    /// row below the data. The file is created only after every sheet is built.
    /// </summary>
    private static void Excel(string path, string project, IReadOnlyList<StudioOutput> outputs, CancellationToken cancel)
    {
        using ClosedXML.Excel.XLWorkbook workbook = new();
        workbook.Properties.Title = project + " schedules";
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (StudioOutput output in outputs)
        {
            cancel.ThrowIfCancellationRequested();
            // Excel's worksheet limit is 1,048,576 rows; this check refuses outputs that come
            // close to it.
            if (output.Rows.Count > 1048000)
                throw new InvalidOperationException("This output has too many rows for one Excel worksheet.");
            // 31 is Excel's maximum sheet-name length.
            var sheet = workbook.AddWorksheet(SafeName(output.Name, names, 31));
            var columns = Columns(output);
            for (int i = 0; i < columns.Count; i++)
            {
                var (column, field) = columns[i];
                sheet.Cell(1, i + 1).Value = StudioPresentation.Heading(column, field, output.Layout);
                // Integer fields get "0"; other dimensions get "0" plus Precision zeros after a
                // point, so Precision 2 gives "0.00" and Precision 0 gives "0". The format only
                // affects cells written as numbers below.
                if (field.Dimension != StudioDimension.None)
                    sheet.Column(i + 1).Style.NumberFormat.Format = field.Dimension == StudioDimension.Integer ? "0" :
                        "0" + (output.Layout.Precision > 0 ? "." + new string('0', output.Layout.Precision) : "");
            }
            // row is the next sheet row, groupStart the first row of the open group, and current
            // the previous row's group label.
            int row = 2, groupStart = 2; string current = null;
            foreach (var r in output.Rows)
            {
                cancel.ThrowIfCancellationRequested();
                // Fold every group into its own outline section.
                if (!string.IsNullOrEmpty(output.Layout.GroupKey) && current != null && current != r.GroupLabel)
                { if (row > groupStart) sheet.Rows(groupStart, row - 1).Group(); groupStart = row; }
                // A group closes when a row's label differs from the previous row's. For labels A,
                // A, B, rows 2–3 are grouped when B reaches row 4.
                current = r.GroupLabel;
                for (int i = 0; i < columns.Count; i++)
                {
                    var value = r[columns[i].Column.Key];
                    // Null values leave the cell empty.
                    if (value == null) continue;
                    // Numeric types are written as numbers so the column number formats apply;
                    // everything else becomes text in the current culture.
                    if (value is double || value is int || value is long) sheet.Cell(row, i + 1).Value = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                    else sheet.Cell(row, i + 1).Value = Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? "";
                }
                row++;
            }
            // Closes the last group, whose end the loop never sees.
            if (!string.IsNullOrEmpty(output.Layout.GroupKey) && row > groupStart) sheet.Rows(groupStart, row - 1).Group();
            sheet.Range(1, 1, 1, columns.Count).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#132640");
            sheet.Range(1, 1, 1, columns.Count).Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
            sheet.Range(1, 1, 1, columns.Count).Style.Font.Bold = true;
            // Math.Max keeps the filter on the heading row when there are no data rows.
            sheet.Range(1, 1, Math.Max(1, row - 1), columns.Count).SetAutoFilter();
            sheet.SheetView.FreezeRows(1);
            // Widths are measured over at most the first 300 rows, then clamped to 10–65 so very
            // short or very long content stays readable.
            sheet.Columns(1, columns.Count).AdjustToContents(1, Math.Min(row, 300));
            foreach (var column in sheet.Columns(1, columns.Count)) column.Width = Math.Clamp(column.Width, 10, 65);
            row += 2;
            sheet.Cell(row++, 1).Value = project + " · exported " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            sheet.Cell(row++, 1).Value = $"{output.Rows.Count} rows; grouped by {output.Layout.GroupKey ?? "none"}";
            foreach (string total in output.Totals) sheet.Cell(row++, 1).Value = total;
            // Only non-"✗" validation lines can reach here, since Write rejects the others.
            foreach (string warning in output.Validation) sheet.Cell(row++, 1).Value = warning;
        }
        using FileStream stream = File.Create(path);
        workbook.SaveAs(stream);
    }

    /// <summary>
    /// Doubles use exactly Precision decimals in the invariant culture (3.14159 with Precision 2
    /// gives "3.14"); other values use invariant conversion, and null becomes "". Every cell is
    /// quoted with inner quotes doubled, so He said "x" becomes "He said ""x""". Only strings get
    /// the apostrophe prefix, so the string "-5" becomes '-5 while the number -5 stays numeric.
    /// </summary>
    private static string CsvCell(object value, StudioLayout layout)
    {
        string text = value is double d ? d.ToString("F" + layout.Precision, System.Globalization.CultureInfo.InvariantCulture)
            : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // Neutralise spreadsheet formula injection.
        if (value is string && text.TrimStart().Length > 0 && "=+-@".Contains(text.TrimStart()[0])) text = "'" + text;
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
    /// <summary>
    /// The true passed to UTF8Encoding writes a byte order mark so spreadsheet programs detect
    /// UTF-8. leaveOpen keeps the caller's stream, a file or a zip entry, open when the writer is
    /// disposed.
    /// </summary>
    private static void WriteCsv(Stream stream, StudioOutput output, CancellationToken cancel)
    {
        using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(true), 65536, true);
        var columns = Columns(output);
        // Headings go through CsvCell as strings, so they get the same quoting and formula prefix
        // as values.
        writer.WriteLine(string.Join(",", columns.Select(c => CsvCell(StudioPresentation.Heading(c.Column, c.Field, output.Layout), output.Layout))));
        foreach (var row in output.Rows)
        {
            cancel.ThrowIfCancellationRequested();
            writer.WriteLine(string.Join(",", columns.Select(c => CsvCell(row[c.Column.Key], output.Layout))));
        }
    }
    /// <summary>
    /// One output becomes a plain CSV at path; several become a zip with one entry per output,
    /// which matches Extension.
    /// </summary>
    private static void Csv(string path, IReadOnlyList<StudioOutput> outputs, CancellationToken cancel)
    {
        using FileStream stream = File.Create(path);
        if (outputs.Count == 1) { WriteCsv(stream, outputs[0], cancel); return; }
        using ZipArchive archive = new(stream, ZipArchiveMode.Create);
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (StudioOutput output in outputs)
        {
            using Stream entry = archive.CreateEntry(SafeName(output.Name, names, 100) + ".csv").Open();
            // The entry stream is disposed at the end of each iteration, which is needed because a
            // ZipArchive in Create mode can have only one entry open for writing.
            WriteCsv(entry, output, cancel);
        }
    }

    /// <summary>
    /// Writes project and export time, then per output its name, serialized layout, diagnostics,
    /// totals and rows. Each row carries its source identity and, per visible column, both the
    /// value recorded on the source and the displayed value. The writer is disposed before the
    /// stream, so it flushes into the file.
    /// </summary>
    private static void Json(string path, string project, IReadOnlyList<StudioOutput> outputs, CancellationToken cancel)
    {
        using FileStream stream = File.Create(path);
        using Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        writer.WriteString("project", project); writer.WriteString("exportedAt", DateTimeOffset.Now);
        writer.WriteStartArray("outputs");
        foreach (StudioOutput output in outputs)
        {
            writer.WriteStartObject(); writer.WriteString("name", output.Name);
            writer.WritePropertyName("recipe"); JsonSerializer.Serialize(writer, output.Layout);
            writer.WritePropertyName("diagnostics"); JsonSerializer.Serialize(writer, output.Validation);
            writer.WritePropertyName("totals"); JsonSerializer.Serialize(writer, output.Totals);
            writer.WriteStartArray("rows");
            foreach (StudioDisplayRow row in output.Rows)
            {
                cancel.ThrowIfCancellationRequested();
                writer.WriteStartObject(); writer.WriteNumber("elementId", row.Source.ElementId); writer.WriteString("uniqueId", row.Source.UniqueId); writer.WriteString("runId", row.Source.RunId); writer.WriteString("tool", row.Source.Tool); writer.WriteString("group", row.GroupLabel);
                writer.WriteString("category", row.Source.Text("Category")); writer.WriteString("typeName", row.Source.Text("TypeName"));
                writer.WriteStartArray("recordedValues");
                foreach (var (column, field) in Columns(output))
                {
                    writer.WriteStartObject(); writer.WriteString("parameter", field.ParameterName); writer.WriteString("column", column.Header);
                    // The property is omitted when the field has no parameter GUID.
                    if (field.ParameterGuid is Guid g) writer.WriteString("parameterGuid", g);
                    writer.WriteString("semantic", field.Dimension.ToString()); writer.WriteString("unit", StudioPresentation.Unit(field, output.Layout));
                    // "semantic" always carries the enum name; "dimension" is empty for any
                    // dimension other than these four.
                    writer.WriteString("dimension", field.Dimension switch { StudioDimension.Length => "length", StudioDimension.Area => "area", StudioDimension.Volume => "volume", StudioDimension.Angle => "angle", _ => "" });
                    writer.WritePropertyName("recordedValue"); JsonSerializer.Serialize(writer, row.Source.Value(field.Key));
                    writer.WritePropertyName("displayedValue"); JsonSerializer.Serialize(writer, row[field.Key]);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray(); writer.WriteEndObject();
            }
            writer.WriteEndArray(); writer.WriteEndObject();
        }
        writer.WriteEndArray(); writer.WriteEndObject();
    }

    /// <summary>
    /// Lays each output's columns out in bands on landscape A4 pages, drawing every row once per
    /// band, and saves the document once after all outputs.
    /// </summary>
    private static void Pdf(string path, string project, IReadOnlyList<StudioOutput> outputs, CancellationToken cancel)
    {
        // Called before any font is created below.
        StudioFontResolver.Ensure();
        using PdfSharp.Pdf.PdfDocument document = new();
        document.Info.Title = project + " schedules";
        PdfSharp.Drawing.XFont font = new("Segoe UI", 8), bold = new("Segoe UI", 8, PdfSharp.Drawing.XFontStyleEx.Bold);
        PdfSharp.Drawing.XFont title = new("Segoe UI", 15, PdfSharp.Drawing.XFontStyleEx.Bold);
        PdfSharp.Drawing.XSolidBrush navy = new(PdfSharp.Drawing.XColor.FromArgb(19, 38, 75));
        // One timestamp is shared by every page of the export.
        string exportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");

        foreach (StudioOutput output in outputs)
        {
            var columns = Columns(output);
            // Columns can exceed one landscape page; if an ID column is shown,
            // repeat it on every band that lacks it.
            (StudioColumn Column, StudioField Field) identity = columns.FirstOrDefault(c => c.Column.Key is "ElementId" or "UniqueId" or "RunId");
            // Visible columns are cut into bands of up to seven. When an ID column exists, bands
            // without it get it prepended: 16 columns with ElementId first give bands of 7, 8 and
            // 3. Without an ID column the default tuple's Column is null and nothing is repeated,
            // and with no visible columns the output draws nothing.
            var bands = columns.Chunk(7)
                .Select(b => identity.Column != null && b.All(c => c.Column.Key != identity.Column.Key) ? new[] { identity }.Concat(b).ToArray() : b)
                .ToArray();
            for (int bandIndex = 0; bandIndex < bands.Length; bandIndex++)
            {
            (StudioColumn Column, StudioField Field)[] band = bands[bandIndex];
            // Per-band state shared with newPage through its closure; lastGroup restarts for each
            // band.
            PdfSharp.Drawing.XGraphics graphics = null;
            double y = 0, tableWidth = 0;
            double[] widths = null, positions = null;
            string lastGroup = null;
            // Starts a page and recomputes the layout. Each column gets 55 points plus a share of
            // the remaining width proportional to Column.Width. A4 landscape is 842 points wide,
            // so tableWidth is 782, and weights 1 and 3 give 55+168=223 and 55+504=559.
            void newPage()
            {
                cancel.ThrowIfCancellationRequested();
                graphics?.Dispose();
                PdfSharp.Pdf.PdfPage page = document.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                page.Orientation = PdfSharp.PageOrientation.Landscape;
                graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                tableWidth = page.Width.Point - 60;
                double weight = band.Sum(c => c.Column.Width);
                widths = band.Select(c => 55 + (tableWidth - 55 * band.Length) * c.Column.Width / weight).ToArray();
                positions = new double[band.Length]; positions[0] = 30;
                for (int i = 1; i < band.Length; i++) positions[i] = positions[i - 1] + widths[i - 1];
                graphics.DrawString(Fit(graphics, output.Name, title, tableWidth), title, navy, new PdfSharp.Drawing.XRect(30, 24, tableWidth, 24), PdfSharp.Drawing.XStringFormats.TopLeft);
                graphics.DrawString(Fit(graphics, project + " · exported " + exportedAt + " · " + output.Rows.Count + " rows · columns " + (bandIndex + 1) + " of " + bands.Length, font, tableWidth), font, PdfSharp.Drawing.XBrushes.DimGray, new PdfSharp.Drawing.XPoint(30, 65));
                var headers = band.Select((c, i) => Wrap(graphics, StudioPresentation.Heading(c.Column, c.Field, output.Layout), bold, widths[i] - 8)).ToArray();
                // Eleven points per heading line plus padding; 13 lines give 153, over the limit,
                // and 12 give 142.
                double headerHeight = headers.Max(h => h.Count) * 11 + 10;
                if (headerHeight > 150) throw new InvalidOperationException("A column heading is too large for one PDF page.");
                graphics.DrawRectangle(navy, 30, 78, tableWidth, headerHeight);
                for (int i = 0; i < band.Length; i++)
                    for (int line = 0; line < headers[i].Count; line++)
                        graphics.DrawString(headers[i][line], bold, PdfSharp.Drawing.XBrushes.White, new PdfSharp.Drawing.XRect(positions[i] + 4, 83 + line * 11, widths[i] - 8, 12), PdfSharp.Drawing.XStringFormats.TopLeft);
                // PageCount counts the whole document, so numbering continues across outputs and
                // bands.
                graphics.DrawString("Page " + document.PageCount, font, PdfSharp.Drawing.XBrushes.DimGray, new PdfSharp.Drawing.XPoint(30, page.Height.Point - 20));
                y = 80 + headerHeight;
                // A page break inside a group repeats that group's label with "(continued)".
                if (!string.IsNullOrEmpty(lastGroup)) { graphics.DrawString(Fit(graphics, lastGroup + " (continued)", bold, tableWidth - 8), bold, navy, new PdfSharp.Drawing.XPoint(34, y + 12)); y += 20; }
            }
            try
            {
            newPage();
            foreach (StudioDisplayRow row in output.Rows)
            {
                cancel.ThrowIfCancellationRequested();
                // A row that begins below 490 starts on a new page.
                if (y > 490) newPage();
                if (!string.IsNullOrEmpty(output.Layout.GroupKey) && row.GroupLabel != lastGroup)
                {
                    graphics.DrawString(Fit(graphics, row.GroupLabel, bold, tableWidth - 8), bold, navy, new PdfSharp.Drawing.XPoint(34, y + 12));
                    y += 20; lastGroup = row.GroupLabel;
                }
                // Every cell is wrapped to its column, and the row is as tall as its longest cell.
                var lines = band.Select((c, i) => Wrap(graphics, StudioPresentation.Text(row[c.Column.Key], output.Layout), font, widths[i] - 8)).ToArray();
                int done = 0, maxLines = lines.Max(l => l.Count);
                while (done < maxLines)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Counts the 12-point lines that fit above 520 after padding: at y=400,
                    // (520-400-6)/12 = 9.5, so 9 lines.
                    int room = (int)((520 - y - 6) / 12);
                    // continue recomputes room on the fresh page.
                    if (room < 1) { newPage(); continue; }
                    int piece = Math.Min(room, maxLines - done);
                    for (int column = 0; column < band.Length; column++)
                        for (int line = 0; line < piece && done + line < lines[column].Count; line++)
                            graphics.DrawString(lines[column][done + line], font, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XRect(positions[column] + 4, y + 3 + line * 12, widths[column] - 8, 12), PdfSharp.Drawing.XStringFormats.TopLeft);
                    y += piece * 12 + 6;
                    done += piece;
                    graphics.DrawLine(PdfSharp.Drawing.XPens.LightGray, 30, y, 30 + tableWidth, y);
                    // The rest of a row too tall for the page continues on the next page.
                    if (done < maxLines) newPage();
                }
            }
            // Totals and then validation lines follow the rows, wrapped to the table width.
            foreach (string line in output.Totals.Concat(output.Validation))
                foreach (string wrapped in Wrap(graphics, line, font, tableWidth - 8))
                { if (y > 510) newPage(); graphics.DrawString(wrapped, font, PdfSharp.Drawing.XBrushes.DimGray, new PdfSharp.Drawing.XPoint(34, y + 13)); y += 16; }
            }
            finally { graphics?.Dispose(); }
            }
        }
        document.Save(path);
    }

    /// <summary>
    /// Splits text into lines that each fit width. Null becomes empty, carriage returns are
    /// dropped, and each paragraph, even an empty one, adds at least one line, so the result is
    /// never empty. That is why Fit can take element 0.
    /// </summary>
    private static List<string> Wrap(PdfSharp.Drawing.XGraphics graphics, string text, PdfSharp.Drawing.XFont font, double width)
    {
        List<string> lines = new();
        foreach (string paragraph in (text ?? "").Replace("\r", "").Split('\n'))
        {
            string rest = paragraph;
            if (rest.Length == 0) lines.Add("");
            while (rest.Length > 0)
            {
                if (graphics.MeasureString(rest, font).Width <= width) { lines.Add(rest); break; }
                // A binary search for the longest fitting prefix. Rounding mid up lets low = mid
                // move forward, and low never goes below 1, so a single character too wide to fit
                // still makes progress.
                int low = 1, high = rest.Length;
                while (low < high)
                { int mid = (low + high + 1) / 2; if (graphics.MeasureString(rest[..mid], font).Width <= width) low = mid; else high = mid - 1; }
                int take = low;
                // Never break inside a surrogate pair (an emoji or a rare CJK
                // character) — that would draw a lone surrogate in the PDF.
                if (take < rest.Length && char.IsHighSurrogate(rest[take - 1]) && take > 1) take--;
                // The search covers the whole prefix backwards. spaceAt > 0 rules out a space at
                // index 0, which would give an empty line. For "Door frame width" with a fitting
                // prefix of "Door fra", the line is "Door" and the rest becomes "frame width".
                int spaceAt = rest.LastIndexOf(' ', take - 1, take);
                if (spaceAt > 0) take = spaceAt;
                lines.Add(rest[..take]);
                rest = rest[take..].TrimStart(' ');
            }
        }
        return lines;
    }
    /// <summary>
    /// Newlines become spaces. Text that is too wide is wrapped to width minus the ellipsis width
    /// (at least 10 points), and only its first line is kept, followed by "…", so the cut usually
    /// falls on a word boundary.
    /// </summary>
    private static string Fit(PdfSharp.Drawing.XGraphics graphics, string text, PdfSharp.Drawing.XFont font, double width)
    {
        text = (text ?? "").Replace("\r", " ").Replace("\n", " ");
        if (graphics.MeasureString(text, font).Width <= width) return text;
        return Wrap(graphics, text, font, Math.Max(10, width - graphics.MeasureString("…", font).Width))[0] + "…";
    }
}
