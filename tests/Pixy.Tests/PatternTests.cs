using Tortabex.PatternLab;
using Xunit;

namespace Pixy.Tests;

/// <summary>The Pattern Lab: from settings on a face outline to pieces, and the rules under it.</summary>
public class PatternTests
{
    private static LabSettings Wall() => new()
    {
        Pattern = PatternLabCatalog.Odonata,
        Width = 10, Height = 5, CellFt = 1,
        Outer = Geo.Rect(0, 0, 10, 5),
        Openings = new List<List<V2>> { Geo.Rect(4, 1, 6, 3) },
    };

    [Fact]
    public void LabTurnsAFaceWithAnOpeningIntoHolesInsideItAndClearOfTheOpening()
    {
        var wall = Wall();
        wall.Pattern = PatternLabCatalog.Cerulean;   // a pattern that keeps clear of openings
        var result = PatternLabEngine.Generate(wall);

        Assert.NotEmpty(result.Holes);
        Assert.Empty(result.Solids);
        foreach (var hole in result.Holes)
        {
            Assert.All(hole.Pts, p => Assert.InRange(p.X, 0, 10));
            Assert.All(hole.Pts, p => Assert.InRange(p.Y, 0, 5));
            Assert.False(Geo.PointInPolygon(Geo.Centroid(hole.Pts), Geo.Rect(4, 1, 6, 3)));
        }
    }

    [Fact]
    public void LabClampsItsOptions()
    {
        // A cell below 0.05 ft is raised to it.
        var tiny = Wall();
        tiny.CellFt = 0.001; tiny.MaxPieces = int.MaxValue;
        Assert.Equal(0.05, PatternLabEngine.Generate(tiny).UsedCellFt, 9);

        // Too many pieces for the cap: the cell grows and the cap holds.
        var capped = Wall();
        capped.MaxPieces = 10;
        var result = PatternLabEngine.Generate(capped);
        Assert.True(result.CellEnlarged);
        Assert.True(result.UsedCellFt > 1);
        Assert.InRange(result.Holes.Count, 1, 10);

        // No area, no pieces.
        var flat = Wall();
        flat.Height = 0;
        Assert.Empty(PatternLabEngine.Generate(flat).Holes);
    }

    [Fact]
    public void VoronoiCellsTileTheRegionOneCellPerSeed()
    {
        var region = Geo.Rect(0, 0, 10, 10);
        var rng = new Random(3);
        var seeds = Enumerable.Range(0, 40).Select(_ => new V2(rng.NextDouble() * 10, rng.NextDouble() * 10)).ToList();

        var cells = Voronoi.Cells(seeds, region);

        Assert.Equal(seeds.Count, cells.Count);
        Assert.Equal(100, cells.Sum(c => Math.Abs(Geo.SignedArea(c))), 6);
        for (int i = 0; i < seeds.Count; i++)
            Assert.True(Geo.PointInPolygon(seeds[i], cells[i]));
        Assert.Empty(Voronoi.Cells(new List<V2>(), region));
    }

    [Fact]
    public void LabDriversMapNamesAndShapeTheirFieldWithinZeroToOne()
    {
        foreach (LabDriver d in Enum.GetValues<LabDriver>())
            Assert.Equal(d, PatternLabCatalog.ParseDriver(PatternLabCatalog.DriverName(d)));
        Assert.Equal(LabDriver.Point, PatternLabCatalog.ParseDriver("no such driver"));

        var s = Wall();
        s.Driver = LabDriver.Point;
        var point = Fields.Build(s);
        Assert.Equal(1, point(5, 2.5), 9);          // full at the driver point (the centre)
        Assert.True(point(0, 0) < point(3, 2));     // falling off with distance

        s.Invert = true;
        Assert.Equal(0, Fields.Build(s)(5, 2.5), 9);

        s.Invert = false;
        s.Driver = LabDriver.Line;                   // along X: 0 at one end, 1 at the other
        var line = Fields.Build(s);
        Assert.Equal(0, line(0, 0), 9);
        Assert.Equal(1, line(10, 5), 9);
        Assert.Equal(1, line(40, 5), 9);             // clamped past the panel

        foreach (LabDriver d in Enum.GetValues<LabDriver>().Where(d => d != LabDriver.Image && d != LabDriver.Text))
        {
            s.Driver = d;
            var f = Fields.Build(s);
            for (double x = -2; x <= 12; x += 1.5)
                for (double y = -2; y <= 7; y += 1.5)
                    Assert.InRange(f(x, y), 0, 1);
        }
    }

    [Fact]
    public void SelectionFieldFindsTheFieldWhoseOptionEndsWithTheValuesFingerprint()
    {
        // Two fields share name and label, as SelectionFilterData offers them: label, separator,
        // fingerprint. A value carrying the second one's fingerprint resolves to it alone.
        var first = new Tortabex.SelectionField("p:1", "Mark", "Walls", false, Tortabex.FilterKind.Text);
        var second = new Tortabex.SelectionField("p:2", "Mark", "Walls", false, Tortabex.FilterKind.Text);
        foreach (var f in new[] { first, second })
            f.Option = f.Label + Tortabex.SelectionField.FingerprintSeparator + f.Fingerprint;

        var value = "Mark (edited)" + Tortabex.SelectionField.FingerprintSeparator + second.Fingerprint;

        Assert.Same(second, Tortabex.SelectionField.Resolve(new[] { first, second }, value));
        Assert.Null(Tortabex.SelectionField.Resolve(new[] { first, second }, "Mark"));   // the name alone is ambiguous
    }
}
