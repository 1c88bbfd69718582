using Tortabex.PatternLab;
using Xunit;
using RevitDB = Autodesk.Revit.DB;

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
    public void CageMirrorDragOfACentreHandleLeavesItsRowSymmetric()
    {
        // A 5 x 3 cage: the middle handle dragged sideways past where it would push its
        // neighbour keeps its x, and both neighbours stay at rest.
        var cage = new PatternCage(5, 3) { Mirror = true };
        cage.MoveHandle(2, 1, 0.7, 0.6);

        Assert.Equal((0.5, 0.6), cage.Handle(2, 1));
        Assert.Equal(cage.Rest(1, 1), cage.Handle(1, 1));
        Assert.Equal(cage.Rest(3, 1), cage.Handle(3, 1));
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

    // A wall face in the XZ plane, W ft wide and H ft high, with optional openings as (x0, z0, x1, z1).
    private static RevitDB.PlanarFace WallFace(double w, double h, params (double X0, double Z0, double X1, double Z1)[] openings)
    {
        RevitDB.CurveLoop Loop(double x0, double z0, double x1, double z1)
        {
            var c = new[] { new RevitDB.XYZ(x0, 0, z0), new RevitDB.XYZ(x1, 0, z0), new RevitDB.XYZ(x1, 0, z1), new RevitDB.XYZ(x0, 0, z1) };
            return RevitDB.CurveLoop.Create(Enumerable.Range(0, 4)
                .Select(i => (RevitDB.Curve)RevitDB.Line.CreateBound(c[i], c[(i + 1) % 4])).ToList());
        }
        var loops = new List<RevitDB.CurveLoop> { Loop(0, 0, w, h) };
        loops.AddRange(openings.Select(o => Loop(o.X0, o.Z0, o.X1, o.Z1)));
        return new RevitDB.PlanarFace(RevitDB.XYZ.Zero, RevitDB.XYZ.BasisX, RevitDB.XYZ.BasisZ, loops);
    }

    private static List<List<RevitDB.UV>> Pieces(RevitDB.Face face, Tortabex.PatternOptions options) =>
        new Tortabex.PatternGenerator(null, null).ComputePatternPolygons(face, options);

    private static RevitDB.UV Centre(List<RevitDB.UV> p) => new(p.Average(q => q.U), p.Average(q => q.V));

    private static double Area(List<RevitDB.UV> p)
    {
        double s = 0;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) s += (p[j].U + p[i].U) * (p[j].V - p[i].V);
        return Math.Abs(s / 2);
    }

    [Fact]
    public void GeneratorLaysAHexagonPatternOnAWallFaceAroundItsWindow()
    {
        var face = WallFace(10, 5, (4, 1, 6, 3));
        var options = new Tortabex.PatternOptions { PatternType = Tortabex.PatternTypeNames.HEXAGONAL, Scale = 1.0 };

        var pieces = Pieces(face, options);

        Assert.True(pieces.Count > 10);
        foreach (var piece in pieces)
        {
            Assert.Equal(6, piece.Count);
            var c = Centre(piece);
            Assert.InRange(c.U, 0, 10);
            Assert.InRange(c.V, 0, 5);
            Assert.False(c.U > 4 && c.U < 6 && c.V > 1 && c.V < 3);   // none in the window
        }
    }

    [Fact]
    public void GeneratorClampsThePatternSizeToTheFaceAndCapsThePieces()
    {
        var square = WallFace(10, 10);
        int Count(double scale) => Pieces(square, new Tortabex.PatternOptions { PatternType = Tortabex.PatternTypeNames.HEXAGONAL, Scale = scale }).Count;

        // Between 5% and half of the shorter side: 0.001 draws as 0.5, 100 as 5.
        Assert.Equal(Count(0.5), Count(0.001));
        Assert.Equal(Count(5), Count(100));
        Assert.True(Count(0.5) > Count(5));

        // A long face caps the output at 1000 pieces.
        var wall = WallFace(40, 5);
        Assert.Equal(1000, Pieces(wall, new Tortabex.PatternOptions { PatternType = Tortabex.PatternTypeNames.HEXAGONAL, Scale = 0.001 }).Count);
    }

    [Fact]
    public void VoronoiKeepsItsMarginFromTheEdgesOfAWallFace()
    {
        // The fixed 5 cm margin (about 0.16 ft) on a 4 by 4 ft wall; each corner moves that far
        // along its bisector, so the cells keep over 0.11 ft from every edge.
        var pieces = Pieces(WallFace(4, 4), new Tortabex.PatternOptions { PatternType = Tortabex.PatternTypeNames.VORONOI, Scale = 42, Spacing = 25 });
        const double margin = 0.11;

        Assert.NotEmpty(pieces);
        Assert.All(pieces.SelectMany(p => p), q =>
        {
            Assert.InRange(q.U, margin, 4 - margin);
            Assert.InRange(q.V, margin, 4 - margin);
        });
    }

    [Fact]
    public void FadeShrinksPiecesMoreTheFartherTheyAreFromTheOrigin()
    {
        var face = WallFace(10, 5);
        var full = Pieces(face, new Tortabex.PatternOptions { PatternType = Tortabex.PatternTypeNames.HEXAGONAL, Scale = 1.0 });
        // Origin 0/0 is the top-left corner of the face.
        var faded = Pieces(face, new Tortabex.PatternOptions
        {
            PatternType = Tortabex.PatternTypeNames.HEXAGONAL, Scale = 1.0,
            EnableFading = true, FadeIntensity = 1, FadeOriginX = 0, FadeOriginY = 0
        });

        Assert.Equal(full.Count, faded.Count);
        var ratios = full.Select((p, i) => Area(faded[i]) / Area(p)).ToList();
        Assert.All(ratios, r => Assert.InRange(r, 0.01 - 1e-9, 1 + 1e-9));   // scaled 0.1..1 in length
        double Distance(List<RevitDB.UV> p) { var c = Centre(p); return Math.Sqrt(c.U * c.U + (c.V - 5) * (c.V - 5)); }
        int near = Enumerable.Range(0, full.Count).OrderBy(i => Distance(full[i])).First();
        int far = Enumerable.Range(0, full.Count).OrderBy(i => Distance(full[i])).Last();
        Assert.True(ratios[near] > ratios[far]);
        Assert.Equal(0.01, ratios[far], 6);
    }

    // A design explorer candidate on a 10 × 10 ft face without openings.
    private static Tortabex.ExplorerCandidate Candidate(params List<V2>[] shapes) => new()
    {
        Outer = Geo.Rect(0, 0, 10, 10), Openings = new List<List<V2>>(), Shapes = shapes.ToList(), Holes = true
    };

    // Sixteen 2 × 2 ft pieces on a 2.5 ft grid: 64% of the face cut away.
    private static Tortabex.ExplorerCandidate EvenCandidate() =>
        Candidate(Enumerable.Range(0, 16).Select(i => Geo.Rect(i % 4 * 2.5, i / 4 * 2.5, i % 4 * 2.5 + 2, i / 4 * 2.5 + 2)).ToArray());

    [Fact]
    public void ExplorerScoresAnEvenCandidateOnTargetFullAndAnUnevenOneLower()
    {
        var even = EvenCandidate();
        var uneven = Candidate(Geo.Rect(0, 0, 2, 2), Geo.Rect(3, 0, 5, 2), Geo.Rect(6, 0, 8, 2), Geo.Rect(0, 3, 2, 5),
            Geo.Rect(3, 3, 5, 5), Geo.Rect(9, 9, 9.1, 9.1), Geo.Rect(9, 0, 9.1, 0.1));
        foreach (var c in new[] { even, uneven })
        {
            Tortabex.ExplorerScoring.Measure(c);
            Tortabex.ExplorerScoring.Score(c, 0.64, 5, preferEven: true);
        }

        Assert.Equal(0.64, even.Ratio, 9);
        Assert.Equal((16, 0), (even.Count, even.Slivers));
        Assert.Equal(100, even.Score);
        Assert.Equal(2, uneven.Slivers);          // the two tiny pieces, under 8% of the median
        Assert.True(uneven.Score < even.Score);
    }

    [Fact]
    public void ExplorerCardLabelsItsValuesFromThePatternSchema()
    {
        var knob = Tortabex.Pet.ToolSettings.PatternToolSettings.Schema.Settings.First(d => d.Explorable);
        var card = EvenCandidate();
        card.Values[knob.Key] = "2.5";
        card.Values["no such setting"] = "1";   // a key the schema does not hold shows as itself

        Assert.Equal(knob.Label + " 2.5 · no such setting 1", Tortabex.ExplorerView.Values(card));
    }

    [Fact]
    public void ExplorerScoringRules()
    {
        // A failed candidate scores nothing and gives its error as the reason.
        var failed = Candidate();
        failed.Error = "select a surface first";
        Tortabex.ExplorerScoring.Score(failed, 0.5, 5, true);
        Assert.Equal(0, failed.Score);
        Assert.Equal(new[] { "select a surface first" }, failed.Why);

        // A candidate without pieces is measured as an error.
        var empty = Candidate();
        Tortabex.ExplorerScoring.Measure(empty);
        Assert.Equal("no interior divisions", empty.Error);

        // Over the piece cap the size share shrinks in proportion: 16 pieces against 8 keep half of 25.
        var capped = EvenCandidate();
        Tortabex.ExplorerScoring.Measure(capped);
        Tortabex.ExplorerScoring.Score(capped, 0.64, 5, true, maxPieces: 8);
        Assert.Equal(87.5, capped.Score);

        // The sampled settings cover every stratum of every axis exactly once.
        var samples = Tortabex.ExplorerScoring.Samples(10, 3, 7);
        for (int d = 0; d < 3; d++)
            Assert.Equal(Enumerable.Range(0, 10), samples.Select(s => (int)(s[d] * 10)).OrderBy(k => k));
    }

    [Fact]
    public void AiPlannerReadsAPlainValueReplyAsNoDirections()
    {
        Assert.Empty(Tortabex.PatternAiPlanner.Parse("5", "Voronoi_Map"));
    }
}
