using Autodesk.Revit.DB;
using Tortabex;
using Xunit;

// Image to Blocks, Kinetic and Fin computations, on images and options made here.
public class KineticTests
{
    // A width by height Bgra32 image, white, with the pixels ink() names black.
    private static byte[] Image(int width, int height, Func<int, int, bool> ink)
    {
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                byte v = ink(x, y) ? (byte)0 : (byte)255;
                int i = (y * width + x) * 4;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = v;
                pixels[i + 3] = 255;
            }
        return pixels;
    }

    // The top face (z = 0.5) of an 8 by 4 ft slab.
    private static PlanarFace Wall()
    {
        XYZ[] c = { new(0, 0, 0), new(8, 0, 0), new(8, 4, 0), new(0, 4, 0) };
        var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList());
        Solid slab = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, 0.5);
        return slab.Faces.Cast<Face>().OfType<PlanarFace>().Single(f => f.FaceNormal.IsAlmostEqualTo(XYZ.BasisZ));
    }

    [Fact]
    public void ImageToBlocks_lays_a_block_on_each_grid_cell_the_image_inks()
    {
        // 8x4 image, ink in the left half and in the bottom-right pixel block: a 4x2 grid of 2 ft
        // blocks on an 8 by 4 ft face.
        byte[] pixels = Image(8, 4, (x, y) => x < 4 || (x >= 6 && y >= 2));

        var cells = ImageToBlocksPixelAnalyzer.CollectActiveCells(pixels, 8, 4, 32, 4, 2, 128, invert: false, BlockMode.Squares);
        var basis = FaceUvBasis.FromPlanarFace(Wall());
        ImageToBlocksUvLayout.ComputeMappedUvRange(basis, 8, 4, ImageToBlocksMappingMode.ScaleToFit,
            out double u0, out double u1, out double v0, out double v1);
        var blocks = ImageToBlocksMeshBuilder.BuildMeshChunks(basis, u0, u1, v0, v1, 4, 2, 0.25, cells, ElementId.InvalidElementId)
            .Cast<Solid>().ToList();

        Assert.Equal(new List<(int, int)> { (0, 0), (1, 0), (0, 1), (1, 1), (3, 1) }, cells);
        Assert.Equal(5, blocks.Count);
        Assert.All(blocks, b => Assert.Equal(2 * 2 * 0.25, b.Volume, 6));
        // Each block stands on the face over its own cell: cell (3, 1) covers x 6..8, y 2..4.
        var last = blocks[4].GetBoundingBox();
        XYZ min = last.Transform.OfPoint(last.Min), max = last.Transform.OfPoint(last.Max);
        Assert.True(min.IsAlmostEqualTo(new XYZ(6, 2, 0.5)) && max.IsAlmostEqualTo(new XYZ(8, 4, 0.75)), $"{min} {max}");
    }

    [Fact]
    public void ImageToBlocks_cells_follow_invert_and_the_shape_of_the_mode()
    {
        byte[] pixels = Image(8, 4, (x, y) => x < 4);
        var inverted = ImageToBlocksPixelAnalyzer.CollectActiveCells(pixels, 8, 4, 32, 4, 2, 128, invert: true, BlockMode.Average);
        Assert.Equal(new List<(int, int)> { (2, 0), (3, 0), (2, 1), (3, 1) }, inverted);

        // Only the corners of a 4x4 cell are ink: Squares needs half the cell (4 of 16 is not),
        // a circle leaves the corners out, Exact takes any ink.
        byte[] corners = Image(4, 4, (x, y) => (x == 0 || x == 3) && (y == 0 || y == 3));
        Assert.Empty(ImageToBlocksPixelAnalyzer.CollectActiveCells(corners, 4, 4, 16, 1, 1, 128, false, BlockMode.Squares));
        Assert.Empty(ImageToBlocksPixelAnalyzer.CollectActiveCells(corners, 4, 4, 16, 1, 1, 128, false, BlockMode.Circles));
        Assert.Single(ImageToBlocksPixelAnalyzer.CollectActiveCells(corners, 4, 4, 16, 1, 1, 128, false, BlockMode.Exact));
    }

    [Fact]
    public void ImageToBlocks_exact_mode_traces_regions_with_their_holes()
    {
        // A 5x5 ring (one hole in the middle) and a lone pixel that only touches it diagonally.
        bool Ink(int x, int y) => (x < 5 && y < 5 && !(x == 2 && y == 2)) || (x == 5 && y == 5);
        var grid = new bool[7 * 7];
        for (int p = 0; p < grid.Length; p++) grid[p] = Ink(p % 7, p / 7);

        var regions = ImageToBlocksVision.ExtractRegions(grid, 7, 7, 0.5);

        Assert.Equal(2, regions.Count);
        var ring = regions[0];
        Assert.Equal(24, ring.PixelCount);
        Assert.Equal((0, 0, 4), ring.Spans[0]);
        Assert.Single(ring.InnerPoints);
        Assert.Equal(4, ring.Outer.Count);      // the square outline fits to four straight sides
        Assert.Single(ring.Holes);
        Assert.Equal(4, ring.Holes[0].Count);
        Assert.Equal(1, regions[1].PixelCount);
        Assert.Equal(4, regions[1].OuterPoints.Count);
    }

    [Fact]
    public void ImageToBlocks_depth_takes_the_ink_then_a_seeded_random_then_the_full_depth()
    {
        Assert.Equal(1.5, ImageToBlocksVision.DepthFor(7, 1, 2, randomize: true, ink: 0.5));
        double random = ImageToBlocksVision.DepthFor(23, 1, 2, randomize: true);
        Assert.InRange(random, 1, 2);
        Assert.Equal(random, ImageToBlocksVision.DepthFor(23, 1, 2, randomize: true));
        Assert.Equal(2, ImageToBlocksVision.DepthFor(23, 1, 2, randomize: false));
        Assert.Equal(1, ImageToBlocksVision.DepthFor(23, 1, 0.5, randomize: true));
    }
}

public class FinTests
{
    // The front face (y = 0, facing -Y) of a 10 ft long, 4 ft high, 1 ft thick wall.
    internal static PlanarFace WallFront()
    {
        XYZ[] c = { new(0, 0, 0), new(10, 0, 0), new(10, 1, 0), new(0, 1, 0) };
        var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList());
        Solid wall = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, 4);
        return wall.Faces.Cast<Face>().OfType<PlanarFace>().Single(f => f.FaceNormal.IsAlmostEqualTo(-XYZ.BasisY));
    }

    [Fact]
    public void Fins_stand_along_the_run_at_their_width_and_spacing()
    {
        // 1 ft fins 1 ft apart on a 10 ft run: five fins, the full 4 ft high, 0.1 ft deep.
        var options = new FinGeneratorOptions { PanelWidthCm = 30.48, PanelSpacingCm = 30.48, PanelDepthCm = 3.048, EdgeMarginCm = 0 };
        var fins = new List<FinGeneratorEngine.FinPanelInfo>();

        var solids = FinGeneratorEngine.ComputePanelSolidsForFace(WallFront(), options, 0.005, 0.0025,
            out int dropped, out int failed, out _, fins);

        Assert.Equal((5, 0, 0), (solids.Count, dropped, failed));
        Assert.Equal(new[] { 0.5, 2.5, 4.5, 6.5, 8.5 }, fins.Select(f => Math.Round(f.EdgeCenter.X, 6)));
        // Each hangs from the top of the wall, on its face.
        Assert.All(fins, f => Assert.True(f.EdgeCenter.IsAlmostEqualTo(new XYZ(f.EdgeCenter.X, 0, 4)), f.EdgeCenter.ToString()));
        Assert.All(fins, f => Assert.Equal(4, f.HeightFt, 6));
        Assert.All(solids, s => Assert.Equal(1 * 0.1 * 4, s.Volume, 6));
    }
}

public class FinRuleTests
{
    private static FinGeneratorOptions Foot() =>
        new() { PanelWidthCm = 30.48, PanelSpacingCm = 30.48, PanelDepthCm = 3.048, EdgeMarginCm = 0 };

    private static List<FinGeneratorEngine.FinPanelInfo> Lay(FinGeneratorOptions options)
    {
        var fins = new List<FinGeneratorEngine.FinPanelInfo>();
        FinGeneratorEngine.ComputePanelSolidsForFace(FinTests.WallFront(), options, 0.005, 0.0025, out _, out _, out _, fins);
        return fins;
    }

    [Fact]
    public void Fin_count_follows_the_run_the_margins_and_the_limit()
    {
        Assert.Equal(0, FinGeneratorEngine.CandidateCount(0.5, 1, 2));   // narrower than one fin
        Assert.Equal(1, FinGeneratorEngine.CandidateCount(1, 1, 2));
        Assert.Equal(5, FinGeneratorEngine.CandidateCount(10, 1, 2));

        var margins = Foot();
        margins.EdgeMarginCm = 30.48;                                    // 8 ft of run left
        Assert.Equal(new[] { 1.5, 3.5, 5.5, 7.5 }, Lay(margins).Select(f => Math.Round(f.EdgeCenter.X, 6)));

        var limited = Foot();
        limited.Limit = 2;
        Assert.Equal(2, Lay(limited).Count);
    }

    [Fact]
    public void Fin_height_follows_the_generating_area_and_its_side()
    {
        var options = Foot();
        options.EnableHeight = true;
        options.Handles = new() { new() { Position = 0, Height = 0.25 }, new() { Position = 1, Height = 0.25 } };
        // The area takes the lower quarter, so fins hang from the top over the other 3 ft.
        var above = Lay(options);
        Assert.All(above, f => Assert.Equal(3, f.HeightFt, 6));
        Assert.All(above, f => Assert.Equal(4, f.EdgeCenter.Z, 6));

        // Below: the area itself is filled, standing up from the bottom.
        options.GeneratingAreaBelow = true;
        var below = Lay(options);
        Assert.All(below, f => Assert.Equal(1, f.HeightFt, 6));
        Assert.All(below, f => Assert.Equal(0, f.EdgeCenter.Z, 6));
        Assert.All(below, f => Assert.True(f.HeightAxis.IsAlmostEqualTo(XYZ.BasisZ)));
    }

    [Fact]
    public void Fin_rotation_presets_turn_fins_within_the_angle()
    {
        Assert.Equal(0, FinGeneratorEngine.CalculatePresetRotationOffset(3, 5, "None", 60, 1));
        Assert.Equal(new[] { 0.0, 15, 30, 45, 60 }, Enumerable.Range(0, 5).Select(i => FinGeneratorEngine.CalculatePresetRotationOffset(i, 5, "Linear", 60, 1)));
        Assert.Equal(new[] { 60.0, -60, 60 }, Enumerable.Range(0, 3).Select(i => FinGeneratorEngine.CalculatePresetRotationOffset(i, 3, "Alternating", 60, 1)));
        double scattered = FinGeneratorEngine.CalculatePresetRotationOffset(2, 5, FinGeneratorEngine.ScatteredRotationPreset, 60, 7);
        Assert.InRange(scattered, -60, 60);
        Assert.Equal(scattered, FinGeneratorEngine.CalculatePresetRotationOffset(2, 5, FinGeneratorEngine.ScatteredRotationPreset, 60, 7));

        // A quarter turn stands the last fin edge-on: its 1 ft width now reaches out of the wall.
        var options = Foot();
        options.EnableRotation = true;
        options.RotationPreset = "Linear";
        options.RotationMaxAngleDeg = 90;
        var fins = new List<FinGeneratorEngine.FinPanelInfo>();
        var solids = FinGeneratorEngine.ComputePanelSolidsForFace(FinTests.WallFront(), options, 0.005, 0.0025, out _, out _, out _, fins);
        Assert.Equal(Math.PI / 2, fins[4].RotationRad, 9);
        var box = solids[4].GetBoundingBox();
        double reach = box.Transform.OfPoint(box.Max).Y - box.Transform.OfPoint(box.Min).Y;
        Assert.Equal(1, reach, 6);
    }

    [Fact]
    public void Fin_options_are_refused_without_surfaces_or_with_sizes_out_of_range()
    {
        var options = Foot();
        Assert.False(options.TryValidate(out string message));
        Assert.Contains("surface", message);

        options.Faces.Add(new FinGeneratorFaceSelection { StableFaceReference = "wall" });
        Assert.True(options.TryValidate(out _));
        options.PanelWidthCm = 0.1;
        Assert.False(options.TryValidate(out _));
        options.PanelWidthCm = 30;
        options.PanelSpacingCm = -1;
        Assert.False(options.TryValidate(out _));
    }

    [Fact]
    public void Every_listed_relief_shape_draws_its_own_field()
    {
        // Sampled over a 5 by 5 grid, no two listed shapes give the same field.
        var fields = FinReliefSettings.Shapes.Select(shape => string.Join(",",
            from u in new[] { 0.1, 0.3, 0.5, 0.7, 0.9 }
            from v in new[] { 0.1, 0.3, 0.5, 0.7, 0.9 }
            select FinRelief.Evaluate(new FinReliefSettings { Enabled = true, Shape = shape }, u, v).ToString("F6")));
        Assert.Equal(FinReliefSettings.Shapes.Length, fields.Distinct().Count());
    }
}

public class KineticRegionTests
{
    private static List<Tortabex.PatternLab.V2> Square(double x0, double y0, double x1, double y1) =>
        new() { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };

    [Fact]
    public void Kinetic_cells_are_kept_whole_inside_the_facade_clipped_at_its_edge_and_dropped_outside()
    {
        // A 2 by 2 ft facade as two triangles.
        var facade = new KineticFacadeRegion(new List<List<Tortabex.PatternLab.V2>>
        {
            new() { new(0, 0), new(2, 0), new(2, 2) },
            new() { new(0, 0), new(2, 2), new(0, 2) },
        }, 0.001);

        Assert.Null(facade.Intersect(Square(0.5, 0.5, 1.5, 1.5)));
        var edge = facade.Intersect(Square(1.5, 0, 2.5, 1));
        Assert.Equal(0.5, edge.Sum(p => Math.Abs(Tortabex.PatternLab.Geo.SignedArea(p))), 9);
        Assert.Empty(facade.Intersect(Square(3, 3, 4, 4)));
    }
}

// The Kinetic facade's panel layout, on the preview's stand-in facade (400 by 250 cm, no host face).
public class KineticLayoutTests
{
    private const double Module = 90 * 0.0328084;                      // one 90 cm panel, in feet
    private const double FacadeArea = (400 * 0.0328084) * (250 * 0.0328084);

    private static KineticGeneratorOptions Options() => new()
    {
        PanelType = FamilyPanelTypeLabels.RotatingRect,
        Driver = KineticGeneratorEngine.DriverNames[0],
    };

    private static double Area(IEnumerable<UV> ring) =>
        Math.Abs(Tortabex.PatternLab.Geo.SignedArea(ring.Select(p => new Tortabex.PatternLab.V2(p.U, p.V)).ToList()));

    // What each cell puts on the facade: its trimmed fragments, or the whole panel.
    private static double Covered(KineticGeneratorEngine.PreviewLayout layout) =>
        layout.Cells.Sum(c => c.Fragments != null ? c.Fragments.Sum(Area) : Area(c.VertsUV));

    [Fact]
    public void Kinetic_panels_tile_the_facade_whole_inside_trimmed_at_its_edges_and_turn_with_the_grid()
    {
        var layout = KineticGeneratorEngine.GetPreviewLayout(null, Options());

        // 90 cm panels over 400 by 250 cm: five columns by three rows, the last column and row
        // trimmed to the facade, and together they cover it exactly.
        Assert.Equal(15, layout.Cells.Count);
        Assert.Equal(7, layout.Cells.Count(c => c.Fragments != null));
        Assert.All(layout.Cells.Where(c => c.Fragments == null), c => Assert.Equal(Module * Module, Area(c.VertsUV), 9));
        Assert.Equal(FacadeArea, Covered(layout), 6);
        Assert.Equal(0, layout.LayoutAngle);
        Assert.All(layout.Cells, c => Assert.Equal(0, c.OpenT));       // no fade: every panel closed

        // Turned a quarter by hand: the same eight whole panels now stand along the other side.
        var turned = Options();
        turned.Alignment = KineticGeneratorOptions.AlignManual;
        turned.GridRotation = 90;
        var quarter = KineticGeneratorEngine.GetPreviewLayout(null, turned);

        Assert.Equal(Math.PI / 2, quarter.LayoutAngle, 9);
        Assert.Equal(Math.PI / 2, quarter.ScreenRotationRadians, 9);
        Assert.Equal(8, quarter.Cells.Count(c => c.Fragments == null));
        Assert.Equal(FacadeArea, Covered(quarter), 6);
        Assert.All(quarter.Cells.Where(c => c.Fragments == null), c => Assert.All(c.VertsUV, p => Assert.InRange(p.U, -1e-9, 250 * 0.0328084 + 1e-9)));
    }

    [Fact]
    public void Kinetic_hex_panels_cover_the_facade_once_and_triangle_rows_alternate()
    {
        // Hexagons trimmed at the edges and whole inside cover the facade exactly, with no overlap.
        var hex = Options();
        hex.PanelType = FamilyPanelTypeLabels.HexPanel;
        Assert.Equal(FacadeArea, Covered(KineticGeneratorEngine.GetPreviewLayout(null, hex)), 6);

        // Al Bahar triangles: the second row starts half a panel aside from the first.
        var tri = Options();
        tri.PanelType = FamilyPanelTypeLabels.AlBahar;
        var rows = KineticGeneratorEngine.GetPreviewLayout(null, tri).Cells
            .GroupBy(c => Math.Round(c.Center.V, 6)).OrderBy(g => g.Key).Select(g => g.Min(c => c.Center.U)).ToList();
        Assert.Equal(Module / 2, Math.Abs(rows[1] - rows[0]), 9);
    }

    [Fact]
    public void Kinetic_panels_open_by_the_fade_and_pockets_drop_the_same_cells_for_the_same_seed()
    {
        // Fade on at no intensity: every panel rests half open.
        var fade = Options();
        fade.FadeEnabled = true;
        fade.FadeIntensity = 0;
        Assert.All(KineticGeneratorEngine.GetPreviewLayout(null, fade).Cells, c => Assert.Equal(0.5, c.OpenT));

        var full = KineticGeneratorEngine.GetPreviewLayout(null, Options()).Cells.Select(c => (Math.Round(c.Center.U, 9), Math.Round(c.Center.V, 9))).ToList();
        var pocketed = Options();
        pocketed.PocketPercent = 60;
        var kept = KineticGeneratorEngine.GetPreviewLayout(null, pocketed).Cells.Select(c => (Math.Round(c.Center.U, 9), Math.Round(c.Center.V, 9))).ToList();

        Assert.True(kept.Count < full.Count);
        Assert.Subset(full.ToHashSet(), kept.ToHashSet());
        Assert.Equal(kept, KineticGeneratorEngine.GetPreviewLayout(null, pocketed).Cells.Select(c => (Math.Round(c.Center.U, 9), Math.Round(c.Center.V, 9))));
    }

    [Fact]
    public void Kinetic_layout_refuses_a_scale_that_is_not_a_positive_number()
    {
        foreach (double scale in new[] { 0, -1, double.NaN })
        {
            var options = Options();
            options.Scale = scale;
            Assert.Throws<InvalidOperationException>(() => KineticGeneratorEngine.GetPreviewLayout(null, options));
        }
        // With faces chosen but none captured, there is nothing to lay out.
        var faces = Options();
        faces.Faces.Add(new KineticGeneratorFaceSelection { StableFaceReference = "wall" });
        Assert.Null(KineticGeneratorEngine.GetPreviewLayout(null, faces));
    }
}

// The Kinetic job on a wall in a model: from its options to the panels it writes on the face.
public class KineticGenerateTests
{
    // A 400 by 250 cm wall face, looking along -Y, chosen in options of the given panel and motion.
    private static KineticGeneratorOptions OnWall(Document doc, out DirectShape wall, string panel = "Hex Panel", string motion = "Rotate")
    {
        XYZ[] c = { new(0, 0, 0), new(400 * 0.0328084, 0, 0), new(400 * 0.0328084, 1, 0), new(0, 1, 0) };
        var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList());
        wall = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        wall.SetShape(new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, 250 * 0.0328084) });
        var face = wall.get_Geometry(new Options()).OfType<Solid>().Single().Faces.Cast<Face>().OfType<PlanarFace>()
            .Single(f => f.FaceNormal.IsAlmostEqualTo(-XYZ.BasisY));
        var options = new KineticGeneratorOptions { Driver = KineticGeneratorEngine.DriverNames[0], PanelType = panel, BrickMotion = motion };
        options.Faces.Add(new KineticGeneratorFaceSelection
        {
            FaceReference = face.Reference, HostElementId = wall.Id,
            StableFaceReference = face.Reference.ConvertToStableRepresentation(doc), FaceArea = face.Area
        });
        return options;
    }

    [Fact]
    public void Kinetic_writes_a_panel_on_each_cell_of_the_face_in_one_shape()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var options = OnWall(doc, out var wall);                                   // hex panels

        KineticGeneratorResult result = KineticGeneratorEngine.Generate(doc, options, null);

        // The run lays out the cells the preview shows for the face; each becomes a panel, the
        // ones the face's edge clips as well.
        var layout = KineticGeneratorEngine.GetPreviewLayout(options.Faces[0].PreviewBoundary, options);
        var whole = layout.Cells.Where(cell => cell.Fragments == null).ToList();
        Assert.Equal(layout.Cells.Count, result.RequestedModules);
        Assert.Equal(layout.Cells.Count - whole.Count, result.ClippedModules);
        Assert.Equal(2, whole.Count);
        Assert.Equal(layout.Cells.Count, result.CreatedPanels);

        // Written as one shape beside the wall, the clipped panels kept within the face (its U
        // runs along X and V up Z).
        var written = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Single(e => e.Id != wall.Id);
        Assert.StartsWith("Kinetic-" + wall.Id, written.Name);
        AssertOnWall(new[] { written });
    }

    // Every vertex of the shapes lies within the wall face of OnWall.
    private static void AssertOnWall(IEnumerable<DirectShape> shapes)
    {
        var points = shapes.SelectMany(e => e.get_Geometry(new Options()).OfType<Solid>()).SelectMany(p => p.Faces.Cast<Face>())
            .SelectMany(f => f.Triangulate().Vertices).ToList();
        Assert.NotEmpty(points);
        Assert.All(points, p => Assert.True(p.X > -1e-6 && p.X < 400 * 0.0328084 + 1e-6 && p.Z > -1e-6 && p.Z < 250 * 0.0328084 + 1e-6, p.ToString()));
    }

    [Fact]
    public void Kinetic_grid_turned_by_hand_keeps_every_panel_on_the_face()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var options = OnWall(doc, out var wall);
        options.Alignment = KineticGeneratorOptions.AlignManual;
        options.GridRotation = 30;

        Assert.True(KineticGeneratorEngine.Generate(doc, options, null).CreatedPanels > 0);

        AssertOnWall(new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Where(e => e.Id != wall.Id));
    }

    [Fact]
    public void Kinetic_with_bim_output_on_a_second_generate_replaces_the_first_runs_panels()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var options = OnWall(doc, out _);
        List<ElementId> Panels() => new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements()
            .Where(e => e.Name?.StartsWith("Kinetic-") == true).Select(e => e.Id).ToList();
        // As the window's Generate runs it with BIM output on: the run BimRun.Begin gives when the toggle is on
        // (BeginManaged, so the test neither saves the toggle nor turns it on for tests running beside it).
        var first = Tortabex.Bim.BimRun.BeginManaged(doc, Tortabex.Bim.BimTool.Kinetic);
        KineticGeneratorEngine.Generate(doc, options, first);
        first.Commit();
        var before = Panels();
        var second = Tortabex.Bim.BimRun.BeginManaged(doc, Tortabex.Bim.BimTool.Kinetic);
        KineticGeneratorEngine.Generate(doc, options, second);
        second.Commit();

        var after = Panels();

        Assert.NotEmpty(before);
        Assert.Equal(before.Count, after.Count);
        Assert.Empty(after.Intersect(before));
    }

    [Fact]
    public void Kinetic_window_panel_choices_pass_validation_and_panel_a_wall()
    {
        // The window's Quad in common bond and Brick in running bond, as BuildOptions makes them
        // (PanelKeys[0] and [5], the bond combo's motion by index; the window's PanelKeys are these).
        foreach (var (panel, motion) in new[] { (KineticGeneratorOptions.PanelKeys[0], KineticGeneratorOptions.BrickMotions[0]),
                                                (KineticGeneratorOptions.PanelKeys[5], KineticGeneratorOptions.BrickMotions[1]) })
        {
            var doc = new Document();
            using var tx = new Transaction(doc, "test");
            tx.Start();
            var options = OnWall(doc, out _, panel, motion);
            Assert.True(options.TryValidate(out string why), why);

            var result = KineticGeneratorEngine.Generate(doc, options, null);

            Assert.True(result.ClippedModules > 0);
            Assert.Equal((result.RequestedModules, 0), (result.CreatedPanels, result.SolidFailures));
        }
    }
}

public class KineticRuleTests
{
    private static KineticGeneratorOptions Valid()
    {
        var options = new KineticGeneratorOptions { Driver = KineticGeneratorEngine.DriverNames[0] };
        options.Faces.Add(new KineticGeneratorFaceSelection { StableFaceReference = "wall" });
        return options;
    }

    [Fact]
    public void Kinetic_options_are_refused_at_the_first_problem()
    {
        Assert.True(Valid().TryValidate(out string none));
        Assert.Equal(string.Empty, none);

        var noFace = Valid();
        noFace.Faces.Clear();
        noFace.Scale = 0;                                                // faces are checked first
        Assert.False(noFace.TryValidate(out string message));
        Assert.Contains("surface", message);

        var cases = new (Action<KineticGeneratorOptions> Break, string Says)[]
        {
            (o => o.Scale = 0, "Scale"),
            (o => o.OffsetX = double.PositiveInfinity, "finite"),
            (o => o.PanelType = "hex panel", "panel type"),
            (o => o.Irregularity = 1.5, "Irregularity"),
            (o => o.BrickMotion = "Slide", "brick motion"),
            (o => o.DepthCm = 1, "depth"),
            (o => o.BrickGapPercent = 61, "gap"),
            (o => o.Driver = "Insolation", "driver"),
        };
        foreach (var (breakIt, says) in cases)
        {
            var options = Valid();
            breakIt(options);
            Assert.False(options.TryValidate(out string why));
            Assert.Contains(says, why);
        }
    }

    [Fact]
    public void Kinetic_report_counts_what_was_skipped_and_tells_the_first_failure()
    {
        var report = new KineticGenerationReport { RequestedModules = 10, CreatedPanels = 12 };
        Assert.Equal(0, report.SkippedModules);
        report.CreatedPanels = 7;
        report.ClippedModules = 2;
        Assert.Equal("7 panels created, 2 clipped, 3 skipped, 0 solid failures, 0 faces without panels.", report.Summary);
        report.PanelsCapped = true;
        report.MaterialFailures = 1;
        Assert.EndsWith("Creation capped at 5,000 panels. Material assignment failed for some panels.", report.Summary);
        Assert.Equal(report.Summary, report.BuildFailureMessage());      // panels exist: the counts

        var failed = new KineticGenerationReport();
        Assert.StartsWith("No manufacturable", failed.BuildFailureMessage());
        failed.SolidFailures = 1;
        Assert.StartsWith("Kinetic panels were identified", failed.BuildFailureMessage());
        failed.ClippedCellFallbacks = 2;
        Assert.StartsWith("Funny Boundary added 2", failed.BuildFailureMessage());
        failed.SetError(" ");
        failed.SetError("first");
        failed.SetError("second");
        failed.SetError("first");
        Assert.Equal("first", failed.BuildFailureMessage());
        Assert.Equal(new[] { "first", "second" }, failed.Warnings.OrderBy(w => w));
    }
}
