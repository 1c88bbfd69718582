using ClosedXML.Excel;
using Tortabex.ScheduleStudio;
using Xunit;

namespace Pixy.Tests;

public class StudioTests
{
    private static List<StudioField> Fields() =>
    [
        new StudioField { Key = "Name", Header = "Name", Dimension = StudioDimension.Text },
        new StudioField { Key = "Count", Header = "Count", Dimension = StudioDimension.Integer },
        new StudioField { Key = StudioFields.Length, Header = "Length", Dimension = StudioDimension.Length, CanTotal = true },
    ];

    private static StudioRow Row(long id, string name, int count, double length) => new()
    {
        ElementId = id, UniqueId = "u" + id, Tool = "Boolean", RunId = "run",
        Values = { ["Name"] = name, ["Count"] = count, [StudioFields.Length] = length },
    };

    private static StudioSchedule Schedule(params StudioFilter[] filters) => new()
    {
        Name = "Booleans", Tool = "Boolean",
        Layout = new StudioLayout
        {
            Columns =
            [
                new StudioColumn { Key = "Name", Header = "Name", Visible = true },
                new StudioColumn { Key = "Count", Header = "Count", Visible = true },
                new StudioColumn { Key = StudioFields.Length, Header = "Length", Visible = true },
            ],
            Filters = [.. filters],
            SortKey = StudioFields.Length,
            Search = "",
        },
    };

    private static List<StudioRow> Rows() =>
    [
        Row(1, "Beam", 2, 10.0),
        Row(2, "Column", 3, 4.5),
        Row(3, "Slab", 1, 7.25),
        new StudioRow { ElementId = 4, Tool = "Scale", Values = { ["Name"] = "Other tool" } },
    ];

    [Fact]
    public void Export_in_each_format_the_window_offers_writes_an_xlsx_that_reads_back_and_a_pdf()
    {
        var output = StudioPresentation.Build(Schedule(), Rows(), Fields());
        var dir = Directory.CreateTempSubdirectory("studio");
        try
        {
            // The window's format combo holds StudioExport.Formats, and the extension is the format.
            foreach (var format in StudioExport.Formats)
                StudioExport.Write(Path.Combine(dir.FullName, "out." + format), format, "Project", [output], CancellationToken.None);
            string xlsx = Path.Combine(dir.FullName, "out.xlsx"), pdf = Path.Combine(dir.FullName, "out.pdf");

            using (var book = new XLWorkbook(xlsx))
            {
                var sheet = book.Worksheet("Booleans");
                Assert.Equal("Name", sheet.Cell(1, 1).GetString());
                // Sorted by length: Column 4.5, Slab 7.25, Beam 10; the other tool's row is left out.
                Assert.Equal(["Column", "Slab", "Beam"], new[] { 2, 3, 4 }.Select(r => sheet.Cell(r, 1).GetString()));
                Assert.Equal(7.25, sheet.Cell(3, 3).GetDouble());
                Assert.Equal(3, sheet.Cell(2, 2).GetDouble());
                Assert.True(sheet.Cell(5, 1).IsEmpty());
            }
            var bytes = File.ReadAllBytes(pdf);
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
            Assert.Empty(Directory.GetFiles(dir.FullName, "*.tmp"));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void Csv_of_two_schedules_is_the_zip_the_window_names_zip()
    {
        var outputs = new[] { "Booleans", "Scale" }.Select(name => { var s = Schedule(); s.Name = name; return StudioPresentation.Build(s, Rows(), Fields()); }).ToList();
        var dir = Directory.CreateTempSubdirectory("studio");
        try
        {
            // The window's save dialog takes its name from StudioExport.Extension.
            string path = Path.Combine(dir.FullName, "Pixy schedules." + StudioExport.Extension("csv", outputs.Count));
            StudioExport.Write(path, "csv", "Project", outputs, CancellationToken.None);
            Assert.EndsWith(".zip", path);
            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            Assert.Equal(["Booleans.csv", "Scale.csv"], zip.Entries.Select(e => e.FullName));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void Build_totals_only_eligible_measures_and_reports_missing_values()
    {
        var rows = Rows();
        rows.Add(Row(5, "Broken", 1, -2));
        rows.Add(Row(6, "NaN", 1, double.NaN));
        var output = StudioPresentation.Build(Schedule(), rows, Fields());

        Assert.Contains(output.Totals, t => t.StartsWith("Length: 21.75 "));
        Assert.Contains("Length: 1 non-finite source values.", output.Validation);
        Assert.Contains("Length: 1 malformed or negative measures are excluded from totals.", output.Validation);
        Assert.Contains("5 elements have no Mark.", output.Validation);
    }

    [Fact]
    public void Display_shows_square_and_cubic_feet_in_centimetres()
    {
        var layout = new StudioLayout { AreaUnit = "cm2", VolumeUnit = "cm3" };
        Assert.Equal(929.0304, (double)StudioPresentation.Display(1.0, new StudioField { Dimension = StudioDimension.Area }, layout)!, 9);
        Assert.Equal(28316.846592, (double)StudioPresentation.Display(1.0, new StudioField { Dimension = StudioDimension.Volume }, layout)!, 9);
    }

    [Theory]
    [InlineData(nameof(StudioFilterOperator.GreaterThan), "5", new[] { "Slab", "Beam" })]
    [InlineData(nameof(StudioFilterOperator.LessThan), "5", new[] { "Column" })]
    [InlineData(nameof(StudioFilterOperator.Equals), "abc", new string[0])]
    public void Numeric_filters_compare_as_numbers(string op, string value, string[] expected)
    {
        var output = StudioPresentation.Build(Schedule(new StudioFilter { Key = StudioFields.Length, Operator = Enum.Parse<StudioFilterOperator>(op), Value = value }), Rows(), Fields());
        Assert.Equal(expected, output.Rows.Select(r => (string)r["Name"]));
    }

    [Theory]
    [InlineData(nameof(StudioFilterOperator.Contains), "L", new[] { "Column", "Slab" })]
    [InlineData(nameof(StudioFilterOperator.NotEquals), "beam", new[] { "Column", "Slab" })]
    [InlineData(nameof(StudioFilterOperator.Empty), "", new string[0])]
    [InlineData(nameof(StudioFilterOperator.NotEmpty), "", new[] { "Column", "Slab", "Beam" })]
    public void Text_filters_ignore_case(string op, string value, string[] expected)
    {
        var output = StudioPresentation.Build(Schedule(new StudioFilter { Key = "Name", Operator = Enum.Parse<StudioFilterOperator>(op), Value = value }), Rows(), Fields());
        Assert.Equal(expected, output.Rows.Select(r => (string)r["Name"]));
    }

    [Fact]
    public void Layout_normalize_clamps_width_and_precision_and_drops_unknown_keys()
    {
        var layout = new StudioLayout
        {
            Columns = [new StudioColumn { Key = "Name", Width = 2000 }, new StudioColumn { Key = "Gone" }],
            Filters = [new StudioFilter { Key = "Gone" }],
            SortKey = "Gone",
            Precision = 9,
        };
        layout.Normalize(Fields());
        Assert.Equal(["Name", "Count", StudioFields.Length], layout.Columns.Select(c => c.Key));
        Assert.Equal(800, layout.Columns[0].Width);
        Assert.Equal("Name", layout.Columns[0].Header);
        Assert.Empty(layout.Filters);
        Assert.Null(layout.SortKey);
        Assert.Equal(6, layout.Precision);
    }
}
