using Autodesk.Revit.DB;
using NetTopologySuite.Geometries;
using Floor = Autodesk.Revit.DB.Floor;
using Level = Autodesk.Revit.DB.Level;
using Line = Autodesk.Revit.DB.Line;
using Geometry = NetTopologySuite.Geometries.Geometry;
using Tortabex;
using Tortabex.Bim;
using Tortabex.Tools.GeometryBender;
using Vec3 = Tortabex.Animation.Vec3;
using Xunit;
using Transaction = Autodesk.Revit.DB.Transaction;

namespace Pixy.Tests;

public class GeometryTests
{
    private static readonly GeometryFactory Factory = new();

    private static NetTopologySuite.Geometries.Polygon Rectangle(double w, double h) =>
        Factory.CreatePolygon([new(0, 0), new(w, 0), new(w, h), new(0, h), new(0, 0)]);

    // ---- Floor tile layout ----

    [Fact]
    public void Tile_layout_fills_a_floor_with_whole_and_clipped_tiles()
    {
        var tiles = FloorTileLayout.Compute(Rectangle(10, 5), 3, 2, 0, 0, 0, out int candidates);

        // 4 columns (the last one clipped to 1 wide) by 3 rows (the last one clipped to 1 high).
        Assert.Equal(12, candidates);
        Assert.Equal(12, tiles.Count);
        Assert.Equal(50, tiles.Sum(t => t.Area), 9);
        Assert.Equal(6, tiles.Count(t => Math.Abs(t.Area - 6) < 1e-9));
        Assert.All(tiles, t => Assert.True(Rectangle(10, 5).Covers(t)));
    }

    [Fact]
    public void Tile_layout_rules_gaps_rotation_and_limits()
    {
        // Gaps leave uncovered strips: 2 x 2 tiles with a gap of 1 on a 5 x 5 floor.
        var gapped = FloorTileLayout.Compute(Rectangle(5, 5), 2, 2, 1, 1, 0, out _);
        Assert.Equal(4, gapped.Count);
        Assert.Equal(16, gapped.Sum(t => t.Area), 9);

        // A quarter turn keeps a square floor fully covered.
        var turned = FloorTileLayout.Compute(Rectangle(4, 4), 1, 2, 0, 0, 450, out _);
        Assert.Equal(16, turned.Sum(t => t.Area), 9);
        Assert.All(turned, t => Assert.Equal(1, t.EnvelopeInternal.Height, 9));

        Assert.Throws<ArgumentException>(() => FloorTileLayout.Compute(Rectangle(4, 4), 0, 1, 0, 0, 0, out _));
        Assert.Throws<ArgumentException>(() => FloorTileLayout.Compute(Rectangle(4, 4), 1, 1, -1, 0, 0, out _));
        Assert.Throws<ArgumentException>(() => FloorTileLayout.Compute(Rectangle(1000, 1000), 1, 1, 0, 0, 0, out _));
        Assert.Throws<InvalidOperationException>(() => FloorTileLayout.Compute(Rectangle(100, 100), 1, 1, 0, 0, 0, out _));
    }

    // ---- Floor splitting ----

    [Fact]
    public void Floor_outline_split_by_lines_becomes_floors_of_the_pieces()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var level = Level.Create(doc, 0);
        var type = new FloorType(doc, "Slab", 1);
        XYZ P(double x, double y) => new(x, y, 0);
        var outline = CurveLoop.Create([Line.CreateBound(P(0, 0), P(10, 0)), Line.CreateBound(P(10, 0), P(10, 6)),
            Line.CreateBound(P(10, 6), P(0, 6)), Line.CreateBound(P(0, 6), P(0, 0))]);
        var floor = Floor.Create(doc, [outline], type.Id, level.Id);

        var profile = FloorProfile.Read(floor);
        Assert.Equal(60, profile.Region.Area, 9);

        // Split lines cross the outline, as the Floor Splitter polygonizes them with the floor's boundary.
        var lines = new Geometry[]
        {
            Factory.CreateLineString([new(4, -1), new(4, 7)]),
            Factory.CreateLineString([new(-1, 3), new(4, 3)]),
            profile.Region.Boundary,
        };
        var polygonizer = new NetTopologySuite.Operation.Polygonize.Polygonizer();
        polygonizer.Add(NetTopologySuite.Operation.Union.UnaryUnionOp.Union(lines));
        var pieces = FloorProfile.Buildable(polygonizer.GetPolygons().Cast<NetTopologySuite.Geometries.Polygon>()
            .Where(piece => profile.Region.Covers(piece.InteriorPoint)), 1e-3);

        Assert.Equal([12, 12, 36], pieces.Select(piece => Math.Round(piece.Area)).Order());
        FloorProfile.CheckRegion(profile.Region, NetTopologySuite.Operation.Union.UnaryUnionOp.Union(pieces.Cast<Geometry>().ToList()));
        foreach (var piece in pieces)
        {
            var made = FloorProfile.Read(FloorProfile.Create(doc, piece, type.Id, level.Id, 0, false, profile.Native));
            FloorProfile.CheckRegion(piece, made.Region);
            Assert.Equal(level.Id, made.Level);
        }
    }

    [Fact]
    public void Floor_profile_rules_drop_slivers_and_refuse_a_missing_footprint()
    {
        var sliver = Factory.CreatePolygon([new(0, 0), new(5, 0), new(5, 1e-4), new(0, 1e-4), new(0, 0)]);
        var holed = Factory.CreatePolygon(Factory.CreateLinearRing([new(0, 0), new(4, 0), new(4, 4), new(0, 4), new(0, 0)]),
            [Factory.CreateLinearRing([new(1, 1), new(1, 1.0001), new(3, 1.0001), new(3, 1), new(1, 1)])]);
        var kept = FloorProfile.Buildable([sliver, holed], 1e-3);
        Assert.Single(kept);
        Assert.Equal(0, kept[0].NumInteriorRings);

        Assert.Throws<InvalidOperationException>(() => FloorProfile.CheckRegion(Rectangle(4, 4), Rectangle(4, 3.9)));
        FloorProfile.CheckRegion(Rectangle(4, 4), Rectangle(4, 4 + 1e-6));

        var loops = FloorProfile.Loops(Rectangle(4, 4), 0, 1e-3, []);
        Assert.Equal(4, loops.Single().Count());
        Assert.Throws<InvalidOperationException>(() => FloorProfile.Loops(sliver, 0, 1e-3, []));
    }

    // ---- Scale ----

    [Fact]
    public void Scale_options_clamp_factors_and_tell_identity_and_uniform()
    {
        Assert.Equal(100, Tortabex.Tools.Scale.ScaleOptions.Clamp(250));
        Assert.Equal(0.01, Tortabex.Tools.Scale.ScaleOptions.Clamp(0));
        var options = new Tortabex.Tools.Scale.ScaleOptions();
        Assert.True(options.IsIdentity);
        Assert.Equal(Tortabex.Tools.Scale.ScaleOrigin.Centre, options.Origin);
        options.FactorX = options.FactorY = options.FactorZ = 2;
        Assert.True(options.IsUniform);
        Assert.False(options.IsIdentity);
        options.FactorZ = 0.5;
        Assert.False(options.IsUniform);
    }

    private static DirectShape Box(Document doc, double x, double y, double z, XYZ? at = null)
    {
        XYZ P(double a, double b) => new XYZ(a, b, 0) + (at ?? XYZ.Zero);
        var loop = CurveLoop.Create([Line.CreateBound(P(0, 0), P(x, 0)), Line.CreateBound(P(x, 0), P(x, y)),
            Line.CreateBound(P(x, y), P(0, y)), Line.CreateBound(P(0, y), P(0, 0))]);
        var shape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        shape.SetShape(new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, z) });
        return shape;
    }

    private static (XYZ Min, XYZ Max) Bounds(IEnumerable<GeometryObject> geometry)
    {
        var points = geometry.SelectMany(g => g switch
        {
            Solid s => new[] { s.GetBoundingBox().Min, s.GetBoundingBox().Max },
            Mesh m => m.Vertices.ToArray(),
            _ => Array.Empty<XYZ>(),
        }).ToList();
        return (new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
    }

    private static void Near(XYZ expected, XYZ actual) =>
        Assert.True(expected.IsAlmostEqualTo(actual, 1e-9), $"expected {expected.X},{expected.Y},{expected.Z} got {actual.X},{actual.Y},{actual.Z}");

    [Fact]
    public void Scale_about_the_base_grows_an_element_where_it_stands()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var options = new Tortabex.Tools.Scale.ScaleOptions { FactorX = 2, FactorY = 2, FactorZ = 2, Origin = Tortabex.Tools.Scale.ScaleOrigin.Base };

        var scaled = Tortabex.Tools.Scale.ScaleEngine.ComputeScaledGeometry(Box(doc, 2, 2, 2), options, out bool approximated, out string? error);

        // A uniform factor takes the exact path: one solid, eight times the volume, grown about the
        // bottom centre (1, 1, 0) so it still sits on z = 0.
        Assert.Null(error);
        Assert.False(approximated);
        var solid = Assert.IsType<Solid>(Assert.Single(scaled));
        Assert.Equal(64, solid.Volume, 9);
        Near(new XYZ(-1, -1, 0), solid.GetBoundingBox().Min);
        Near(new XYZ(3, 3, 4), solid.GetBoundingBox().Max);
    }

    [Fact]
    public void Scale_rules_origins_per_axis_factors_and_elements_without_solids()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var box = Box(doc, 2, 2, 2);

        // Factors per axis rebuild the triangles about the corner, which stays put.
        var stretched = Tortabex.Tools.Scale.ScaleEngine.ComputeScaledGeometry(box,
            new Tortabex.Tools.Scale.ScaleOptions { FactorX = 2, FactorY = 1, FactorZ = 0.5, Origin = Tortabex.Tools.Scale.ScaleOrigin.Corner },
            out bool approximated, out string? error);
        Assert.Null(error);
        Assert.True(approximated);
        var (min, max) = Bounds(stretched);
        Near(XYZ.Zero, min);
        Near(new XYZ(4, 2, 1), max);

        // About the centre a shrink keeps the middle (1, 1, 1) fixed.
        var shrunk = Tortabex.Tools.Scale.ScaleEngine.ComputeScaledGeometry(box,
            new Tortabex.Tools.Scale.ScaleOptions { FactorX = 0.5, FactorY = 0.5, FactorZ = 0.5 }, out _, out _);
        (min, max) = Bounds(shrunk);
        Near(new XYZ(0.5, 0.5, 0.5), min);
        Near(new XYZ(1.5, 1.5, 1.5), max);

        var empty = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        Assert.Empty(Tortabex.Tools.Scale.ScaleEngine.ComputeScaledGeometry(empty, new Tortabex.Tools.Scale.ScaleOptions { FactorX = 2 }, out _, out error));
        Assert.Equal("No solid geometry to scale.", error);
    }

    [Fact]
    public void Scale_about_the_shared_selection_centre_moves_two_elements_toward_it()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        Element left = Box(doc, 2, 2, 2), right = Box(doc, 2, 2, 2, new XYZ(4, 0, 0));
        // The window's third origin item, cast as BuildOptions casts the combo index.
        var options = new Tortabex.Tools.Scale.ScaleOptions { FactorX = 0.5, FactorY = 0.5, FactorZ = 0.5, Origin = (Tortabex.Tools.Scale.ScaleOrigin)2 };

        var result = Tortabex.Tools.Scale.ScaleEngine.Apply(doc, [left, right], options);

        // Both halve about (3, 1, 1), the centre of the box around the pair.
        Assert.Equal(2, result.ElementsScaled);
        Near(new XYZ(1.5, 0.5, 0.5), left.get_BoundingBox(null).Min);
        Near(new XYZ(2.5, 1.5, 1.5), left.get_BoundingBox(null).Max);
        Near(new XYZ(3.5, 0.5, 0.5), right.get_BoundingBox(null).Min);
        Near(new XYZ(4.5, 1.5, 1.5), right.get_BoundingBox(null).Max);
    }

    // ---- Selection filter rules ----

    private static readonly FilterUnit Metre = new("m", 0, 1 / 0.3048, ["m"]);
    private static readonly FilterUnit Millimetre = new("mm", 0, 1 / 304.8, ["mm"]);

    [Fact]
    public void Filter_rule_reads_operators_units_and_ranges()
    {
        Assert.Equal((FilterOp.AtLeast, "5 m"), FilterRule.SplitExpression(" >= 5 m"));
        Assert.Equal((FilterOp.EqualsValue, "Wall"), FilterRule.SplitExpression("Wall"));
        Assert.Equal((FilterOp.Less, "3"), FilterRule.SplitExpression("≺ 3"));
        Assert.Equal((FilterOp.Greater, "3"), FilterRule.SplitExpression("≻ 3"));

        var rule = FilterRule.Create(FilterKind.Number, FilterOp.Between, "2 m <=> 500", false, [Metre, Millimetre], Millimetre);
        // The bare 500 takes the other bound's unit (metres), and the bounds are stored in feet.
        Assert.True(rule.Matches(FilterKind.Number, FilterValue.Number(3 / 0.3048)));
        Assert.False(rule.Matches(FilterKind.Number, FilterValue.Number(1 / 0.3048)));
        Assert.False(rule.Matches(FilterKind.Number, FilterValue.Blank));

        var typed = FilterRule.Create(FilterKind.Number, FilterOp.EqualsValue, "300", false, [Metre, Millimetre], Millimetre);
        Assert.True(typed.Matches(FilterKind.Number, FilterValue.Number(300 / 304.8)));
    }

    [Fact]
    public void Filter_rule_reads_the_between_prefix_as_a_range()
    {
        var (op, remainder) = FilterRule.SplitExpression("≥≤ 2 m <=> 5 m");
        Assert.Equal((FilterOp.Between, "2 m <=> 5 m"), (op, remainder));

        var rule = FilterRule.Create(FilterKind.Number, op, remainder, false, [Metre, Millimetre], Millimetre);
        Assert.True(rule.Matches(FilterKind.Number, FilterValue.Number(3 / 0.3048)));
        Assert.False(rule.Matches(FilterKind.Number, FilterValue.Number(6 / 0.3048)));
    }

    [Fact]
    public void Filter_rule_rules_by_kind()
    {
        Assert.True(FilterRule.Allows(FilterKind.Integer, FilterOp.Greater));
        Assert.False(FilterRule.Allows(FilterKind.Text, FilterOp.Greater));
        Assert.False(FilterRule.Allows(FilterKind.Number, FilterOp.Contains));

        var text = FilterRule.Create(FilterKind.Text, FilterOp.Contains, "all", false, [], null);
        Assert.True(text.Matches(FilterKind.Text, new FilterValue("WALL")));
        var sensitive = FilterRule.Create(FilterKind.Text, FilterOp.Contains, "all", true, [], null);
        Assert.False(sensitive.Matches(FilterKind.Text, new FilterValue("WALL")));

        Assert.True(FilterRule.Create(FilterKind.Reference, FilterOp.Empty, "", false, [], null).Matches(FilterKind.Reference, FilterValue.Blank));
        Assert.True(FilterRule.Create(FilterKind.Reference, FilterOp.EqualsValue, "42", false, [], null).Matches(FilterKind.Reference, FilterValue.Integer(42)));
        Assert.Throws<FormatException>(() => FilterRule.Create(FilterKind.Reference, FilterOp.EqualsValue, "x", false, [], null));
        Assert.Throws<FormatException>(() => FilterRule.Create(FilterKind.Number, FilterOp.Greater, "5 parsecs", false, [Metre], Metre));
        Assert.Throws<FormatException>(() => FilterRule.Create(FilterKind.Integer, FilterOp.Greater, "", false, [], null));
    }

    [Fact]
    public void Selection_write_keeps_partial_results_and_restores_on_refusal()
    {
        var selection = new List<int> { 9 };
        Assert.Equal("2/3 selected (1 cannot be selected: worksets, links, underlays, hosted families, group members). Nothing was selected instead.",
            SelectionWrite.Apply([1, 2], 3, () => selection, ids => { selection = [.. ids]; }));

        selection = [9];
        var ex = Assert.Throws<InvalidOperationException>(() =>
            SelectionWrite.Apply([1, 2], 2, () => selection, ids => { selection = ids.Contains(1) ? [.. ids, 7] : [.. ids]; }));
        Assert.StartsWith("Selection failed and the previous selection was restored", ex.Message);
        Assert.Equal([9], selection);
    }

    // ---- BIM quantities ----

    private static DirectShape Shape(Document doc, params XYZ[][] faces)
    {
        using var builder = new TessellatedShapeBuilder { Target = TessellatedShapeBuilderTarget.Mesh, Fallback = TessellatedShapeBuilderFallback.Mesh };
        builder.OpenConnectedFaceSet(false);
        foreach (var face in faces) builder.AddFace(new TessellatedFace(face, ElementId.InvalidElementId));
        builder.CloseConnectedFaceSet();
        builder.Build();
        var shape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        shape.SetShape(builder);
        return shape;
    }

    private static XYZ[][] Cube(double s)
    {
        XYZ P(double x, double y, double z) => new(x * s, y * s, z * s);
        return
        [
            [P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0)],
            [P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1)],
            [P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1)],
            [P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1)],
            [P(1, 1, 0), P(0, 1, 0), P(0, 1, 1), P(1, 1, 1)],
            [P(0, 1, 0), P(0, 0, 0), P(0, 0, 1), P(0, 1, 1)],
        ];
    }

    [Fact]
    public void Bim_quantities_measure_area_and_volume_of_a_closed_shape()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var cube = Shape(doc, Cube(2));

        var result = BimQuantities.Compute(cube, BimQuantityMode.DirectShape);

        Assert.Equal(24, result.Area!.Value, 9);
        Assert.Equal(8, result.Volume!.Value, 9);
        Assert.Equal(BimFormula.KEY_ST_MATCHES_NATIVE, result.Status);
        Assert.Equal(BimFormula.KEY_SRC_GEOMETRY_TESSELLATION, result.Source);
        Assert.StartsWith("24|", result.Fingerprint);
        Assert.EndsWith("|0,0,0,2,2,2", result.Fingerprint);
    }

    [Fact]
    public void Bim_quantities_rules_open_shapes_modes_and_fingerprints()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var open = Shape(doc, Cube(1)[..5]);

        // An open mesh proves its area but never a volume.
        var area = BimQuantities.Compute(open, BimQuantityMode.DirectShape);
        Assert.Equal(5, area.Area!.Value, 9);
        Assert.Null(area.Volume);
        Assert.Equal(BimFormula.KEY_ST_AREA_ONLY, area.Status);

        var native = BimQuantities.Compute(open, BimQuantityMode.Native);
        Assert.Null(native.Area);
        Assert.Equal(BimFormula.KEY_ST_NATIVE, native.Status);

        var none = BimQuantities.Compute(open, BimQuantityMode.None);
        Assert.Equal("none", none.Status);
        Assert.Equal(none.Fingerprint, BimQuantities.CurrentFingerprint(open));
        Assert.NotEqual(none.Fingerprint, BimQuantities.CurrentFingerprint(Shape(doc, Cube(1))));

        // An element with no geometry is incomplete, and its fingerprint marks the missing box.
        var empty = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        var incomplete = BimQuantities.Compute(empty, BimQuantityMode.DirectShape);
        Assert.Equal(BimFormula.KEY_ST_INCOMPLETE, incomplete.Status);
        Assert.EndsWith("|" + QuantityExtractor.IsNA, incomplete.Fingerprint);
    }

    [Fact]
    public void Bim_parameters_each_get_their_own_stable_guid()
    {
        var guids = ZalnoNiaParameters.All.Select(p => p.Guid).ToList();
        Assert.Equal(guids.Count, guids.Distinct().Count());
        Assert.DoesNotContain(Guid.Empty, guids);
        Assert.Equal(new BimParamDef("x", "Pixy_Tool", BimParamKind.Text, "g", "m").Guid, ZalnoNiaParameters.Tool.Guid);
        Assert.Equal(StorageType.ElementId, ZalnoNiaParameters.Material.Storage);
        Assert.Equal(StorageType.Double, ZalnoNiaParameters.Area.Storage);
    }

    [Fact]
    public void Bim_ifc_class_by_category_names_fixtures_planting_and_equipment()
    {
        var doc = new Document();
        string ByCategory(BuiltInCategory category) => PixyIfc.Map(BimTool.AiModeler, "", doc, new ElementId(category)).Entity!;

        Assert.Equal("IfcLightFixture", ByCategory(BuiltInCategory.OST_LightingFixtures));
        Assert.Equal("IfcSanitaryTerminal", ByCategory(BuiltInCategory.OST_PlumbingFixtures));
        Assert.Equal("IfcGeographicElement", ByCategory(BuiltInCategory.OST_Planting));
        Assert.Equal("IfcBuildingElementProxy", ByCategory(BuiltInCategory.OST_SpecialityEquipment));
    }

    // ---- Geometry Bender ----

    private static void Near(Vec3 expected, Vec3 actual, double tolerance = 1e-9) =>
        Assert.True((expected - actual).Length < tolerance, $"expected {expected.X},{expected.Y},{expected.Z} got {actual.X},{actual.Y},{actual.Z}");

    private static readonly Vec3[] LPath = [new(0, 0, 0), new(5, 0, 0), new(5, 5, 0)];

    [Fact]
    public void Bend_path_carries_an_orthonormal_frame_without_twist()
    {
        var path = new BendPath(LPath, Vec3.UnitZ);

        Assert.Equal(10, path.Length, 12);
        Assert.False(path.IsStraight);
        Near(new Vec3(2.5, 0, 0), path.At(2.5).P);
        var (p, t, y, z) = path.At(0);
        Near(new Vec3(0, 0, 0), p);
        Near(Vec3.UnitX, t);
        Near(Vec3.UnitY, y);
        Near(Vec3.UnitZ, z);
        // At the end the frame has turned with the path about up, and up stays up.
        (p, t, y, z) = path.At(10);
        Near(new Vec3(5, 5, 0), p);
        Near(Vec3.UnitY, t);
        Near(new Vec3(-1, 0, 0), y);
        Near(Vec3.UnitZ, z);
        // Between the ends the tangent turns gradually and the frame stays orthonormal.
        (_, t, y, z) = path.At(2.5);
        Assert.True(t.Y > 0 && t.Y < Math.Sqrt(0.5));
        Assert.Equal(0, t.Dot(y), 12);
        Assert.Equal(1, y.Length, 12);
        Near(t.Cross(y), z);
    }

    [Fact]
    public void Bend_engine_maps_a_strip_onto_the_path()
    {
        var strip = new BendSource { UniqueId = "strip", Name = "strip", Triangles =
        [
            new BendTriangle(new Vec3(0, 0, 0), new Vec3(10, 0, 0), new Vec3(10, 0, 1), 0),
            new BendTriangle(new Vec3(0, 0, 0), new Vec3(10, 0, 1), new Vec3(0, 0, 1), 0),
        ] };
        var basis = BendBasis.Automatic(BendEngine.Vertices(strip));
        Near(new Vec3(0, 0, 0.5), basis.Start);
        Near(new Vec3(10, 0, 0.5), basis.End);

        var result = BendEngine.Compute([strip], basis, LPath, new BendSettings(), true, CancellationToken.None);

        var vertices = result.Parts.Single().Triangles.SelectMany(t => new[] { t.A, t.B, t.C }).ToList();
        Assert.True(result.TriangleCount > 2);
        Assert.Empty(result.NativeTransforms);
        // The strip's ends land on the path's ends, centred on it across the strip's height.
        Assert.Contains(vertices, v => (v - new Vec3(0, 0, -0.5)).Length < 1e-9);
        Assert.Contains(vertices, v => (v - new Vec3(5, 5, 0.5)).Length < 1e-9);
        Assert.All(vertices, v => Assert.InRange(v.Z, -0.5 - 1e-9, 0.5 + 1e-9));

        // Along a straight path the map is a rigid move that takes the strip's axis onto the path.
        var straight = BendEngine.Compute([strip], basis, [new(0, 0, 0), new(0, 10, 0)], new BendSettings(), true, CancellationToken.None);
        var move = straight.NativeTransforms["strip"];
        Near(new Vec3(0, 0, 0), move.Apply(basis.Start));
        Near(new Vec3(0, 10, 0), move.Apply(basis.End));
    }

    [Fact]
    public void Bend_rules_reject_unusable_paths_and_settings()
    {
        Assert.Throws<InvalidOperationException>(() => new BendPath([new(0, 0, 0), new(0, 0, 1e-9)], Vec3.UnitZ));
        Assert.Throws<InvalidOperationException>(() => new BendPath([new(0, 0, 0), new(5, 0, 0), new(0, 0.1, 0)], Vec3.UnitZ));
        Assert.Throws<InvalidOperationException>(() => new BendPath([new(0, 0, 0), new(double.NaN, 0, 0)], Vec3.UnitZ));
        Assert.Throws<InvalidOperationException>(() => new BendPath(LPath, Vec3.UnitZ).At(10.1));

        var crossing = new BendPath([new(0, 0, 0), new(4, 0, 0), new(4, 2, 0), new(2, 2, 0), new(2, -2, 0)], Vec3.UnitZ);
        Assert.Throws<InvalidOperationException>(() => crossing.CheckCrossings(CancellationToken.None));
        new BendPath(LPath, Vec3.UnitZ).CheckCrossings(CancellationToken.None);

        // Collinear points drop out with edge joins, and only real turns count as corners.
        var joined = new BendPath([new(0, 0, 0), new(2, 0, 0), new(5, 0, 0), new(5, 5, 0)], Vec3.UnitZ, edgeJoins: true);
        Assert.Equal(3, joined.Points.Length);
        Assert.Equal([5.0], joined.Corners);

        var basis = new BendBasis { Start = new Vec3(0, 0, 0), End = new Vec3(10, 0, 0) };
        var path = new BendPath(LPath, Vec3.UnitZ);
        Assert.Throws<InvalidOperationException>(() => new BendMap(basis, path, new BendSettings { Start = 0.6, End = 0.5 }));
        Assert.Throws<InvalidOperationException>(() => new BendMap(basis, path, new BendSettings { Intensity = double.NaN }));
        Assert.Throws<InvalidOperationException>(() => BendBasis.Automatic([]));
        Assert.Throws<InvalidOperationException>(() => BendBasis.Automatic([new Vec3(1, 1, 0), new Vec3(1, 1, 5)], Vec3.UnitX));
        // Intensity 0 leaves the source where it is.
        Near(new Vec3(3, 0, 0.2), new BendMap(basis, path, new BendSettings { Intensity = 0 }).Apply(new Vec3(3, 0, 0.2)));
    }

    // ---- Pixy Array ----

    [Fact]
    public void Array_along_axes_turns_each_copy_by_its_place_in_the_run()
    {
        var options = new Tortabex.Tools.PixyArray.ArrayOptions
        {
            EnableX = true, CountX = 3, SpacingXFt = 2, EnableY = true, CountY = 2, SpacingYFt = 5,
            EnableRotation = true, RotationStartDeg = 0, RotationEndDeg = 90,
        };

        var placements = Tortabex.Tools.PixyArray.ArrayEngine.ComputePlacements(options, null, out string note);

        Assert.Null(note);
        Assert.Equal([(0.0, 0.0), (2.0, 0.0), (4.0, 0.0), (0.0, 5.0), (2.0, 5.0), (4.0, 5.0)], placements.Select(p => (p.Offset.X, p.Offset.Y)));
        // Copy i of 6 turns i/5 of the way from 0 to 90 degrees; only the first stands for the source.
        Assert.Equal(Enumerable.Range(0, 6).Select(i => Math.Round(i * 18 * Math.PI / 180, 12)), placements.Select(p => Math.Round(p.RotationRad, 12)));
        Assert.Equal([true, false, false, false, false, false], placements.Select(p => p.IsSource));
        Assert.All(placements, p => Assert.Equal(1, p.Scale));
    }

    [Fact]
    public void Array_path_rules_count_spacing_closed_loops_and_limits()
    {
        var line = Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0));
        var byCount = new Tortabex.Tools.PixyArray.ArrayOptions { Mode = Tortabex.Tools.PixyArray.ArrayMode.AlongPath, PathCount = 5 };
        Assert.Equal([0, 2.5, 5, 7.5, 10], Tortabex.Tools.PixyArray.ArrayEngine.ComputePlacements(byCount, line, out _).Select(p => Math.Round(p.Offset.X, 9)));

        // By distance an open path keeps whole steps only: 10 ft at 3 ft gives 0, 3, 6 and 9.
        var bySpacing = new Tortabex.Tools.PixyArray.ArrayOptions
        {
            Mode = Tortabex.Tools.PixyArray.ArrayMode.AlongPath, PathSpacing = Tortabex.Tools.PixyArray.ArraySpacingMode.DistanceBetweenCopies, PathSpacingFt = 3,
        };
        Assert.Equal([0, 3, 6, 9], Tortabex.Tools.PixyArray.ArrayEngine.ComputePlacements(bySpacing, line, out _).Select(p => Math.Round(p.Offset.X, 9)));

        // On a closed loop the station that would land back on the start is dropped.
        XYZ P(double x, double y) => new(x, y, 0);
        var square = new List<Curve> { Line.CreateBound(P(0, 0), P(4, 0)), Line.CreateBound(P(4, 0), P(4, 4)), Line.CreateBound(P(4, 4), P(0, 4)), Line.CreateBound(P(0, 4), P(0, 0)) };
        bySpacing.PathSpacingFt = 4;
        Assert.Equal([(0.0, 0.0), (4.0, 0.0), (4.0, 4.0), (0.0, 4.0)],
            Tortabex.Tools.PixyArray.ArrayEngine.ComputePathPlacements(bySpacing, square, out _).Select(p => (Math.Round(p.Offset.X, 9), Math.Round(p.Offset.Y, 9))));

        Assert.Empty(Tortabex.Tools.PixyArray.ArrayEngine.ComputePlacements(byCount, null, out string note));
        Assert.Equal("Pick a path.", note);
        bySpacing.PathSpacingFt = 0;
        Assert.Throws<ArgumentException>(() => Tortabex.Tools.PixyArray.ArrayEngine.ComputePlacements(bySpacing, line, out _));
        var tooMany = new Tortabex.Tools.PixyArray.ArrayOptions { CountX = 50, EnableY = true, CountY = 50 };
        Assert.Empty(Tortabex.Tools.PixyArray.ArrayEngine.ComputePlacements(tooMany, null, out note));
        Assert.Equal("2500 copies is more than 2000. Reduce a count.", note);
        var scaled = new Tortabex.Tools.PixyArray.ArrayOptions { EnableScale = true, ScaleEnd = 200 };
        Assert.Throws<ArgumentException>(() => Tortabex.Tools.PixyArray.ArrayEngine.ComputePlacements(scaled, null, out _));
    }

    // ---- Filler ----

    private static readonly List<XYZ> FillBoundary = [new(0, 0, 0), new(10, 0, 0), new(10, 6, 0), new(0, 6, 0)];

    [Fact]
    public void Filler_grid_fills_a_boundary_with_whole_footprints()
    {
        var options = new Tortabex.Tools.Filler.FillerOptions { Pattern = Tortabex.Tools.Filler.FillPattern.Grid, SpacingFt = 0 };

        var placements = Tortabex.Tools.Filler.FillerEngine.ComputePlacements(FillBoundary, 0, new XYZ(2, 2, 0), options, out string note);

        // 2 ft footprints with no spacing: 5 columns by 3 rows, centred one pitch apart from (1, 1).
        Assert.Equal(15, placements.Count);
        Assert.Equal(new[] { 1.0, 3, 5, 7, 9 }, placements.Select(p => p.Position.X).Distinct().Order());
        Assert.Equal(new[] { 1.0, 3, 5 }, placements.Select(p => p.Position.Y).Distinct().Order());
        Assert.All(placements, p => { Assert.Equal(0, p.Position.Z); Assert.Equal(0, p.RotationRad); Assert.Equal(1, p.Scale); });
        Assert.Equal("15 valid (grid; cannot grow beyond its pitch) instances in 1 loop(s), 0 outside, 0 collision-limited", note);
    }

    [Fact]
    public void Filler_rules_stagger_margin_variation_scatter_and_bad_values()
    {
        var footprint = new XYZ(2, 2, 0);
        // Odd rows shift half a pitch, so their last copy falls outside.
        var staggered = Tortabex.Tools.Filler.FillerEngine.ComputePlacements(FillBoundary, 0, footprint,
            new Tortabex.Tools.Filler.FillerOptions { Pattern = Tortabex.Tools.Filler.FillPattern.Staggered, SpacingFt = 0 }, out string note);
        Assert.Equal(14, staggered.Count);
        Assert.Contains(", 1 outside,", note);

        // A margin keeps whole footprints off the edge: only (3|5|7, 3) stay.
        var margin = Tortabex.Tools.Filler.FillerEngine.ComputePlacements(FillBoundary, 0, footprint,
            new Tortabex.Tools.Filler.FillerOptions { SpacingFt = 0, EdgeMarginFt = 1 }, out note);
        Assert.Equal([(3.0, 3.0), (5.0, 3.0), (7.0, 3.0)], margin.Select(p => (p.Position.X, p.Position.Y)).Order());
        Assert.Contains(", 12 outside,", note);

        // A variation profile sets the scale from the place in the boundary instead of the draw.
        var varied = Tortabex.Tools.Filler.FillerEngine.ComputePlacements(FillBoundary, 0, footprint,
            new Tortabex.Tools.Filler.FillerOptions { SpacingFt = 0, RandomScale = true, ScaleMin = 0.5, ScaleMax = 1, VaryProfile = "Left to right" }, out _);
        Assert.All(varied, p => Assert.Equal(0.5 + 0.5 * p.Position.X / 10, p.Scale, 12));

        // Scatter keeps its clearance and repeats itself for one seed.
        var scatter = new Tortabex.Tools.Filler.FillerOptions { Pattern = Tortabex.Tools.Filler.FillPattern.Scatter, ScatterCount = 12, MinDistanceFt = 1, Seed = 7 };
        var first = Tortabex.Tools.Filler.FillerEngine.ComputePlacements(FillBoundary, 0, new XYZ(0.5, 0.5, 0), scatter, out _);
        var again = Tortabex.Tools.Filler.FillerEngine.ComputePlacements(FillBoundary, 0, new XYZ(0.5, 0.5, 0), scatter, out _);
        Assert.NotEmpty(first);
        Assert.Equal(first.Select(p => (p.Position.X, p.Position.Y)), again.Select(p => (p.Position.X, p.Position.Y)));
        Assert.All(first, p => Assert.All(first.Where(q => q != p), q => Assert.True(p.Position.DistanceTo(q.Position) >= 1)));

        Assert.Throws<ArgumentException>(() => Tortabex.Tools.Filler.FillerEngine.ComputePlacements(FillBoundary, 0, footprint,
            new Tortabex.Tools.Filler.FillerOptions { SpacingFt = -1 }, out _));
        Assert.Throws<ArgumentException>(() => Tortabex.Tools.Filler.FillerEngine.ComputePlacements(FillBoundary, 0, footprint,
            new Tortabex.Tools.Filler.FillerOptions { Pattern = Tortabex.Tools.Filler.FillPattern.Scatter, ScatterCount = 0 }, out _));
    }

    // ---- Path array ----

    [Fact]
    public void Path_copies_fall_along_the_curve_by_amount_or_distance_with_unwrapped_turns()
    {
        var line = Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0));
        Tortabex.Tools.PathArray.GeometryHelper.CalculatePointsAndAngles(line, new Tortabex.Tools.PathArray.PathCopySettings { AmountValue = 5 }, out var points, out var angles);
        Assert.Equal([0, 2.5, 5, 7.5, 10], points.Select(p => Math.Round(p.X, 9)));
        Assert.Empty(angles);

        // 1 m is 3.28084 ft: whole steps only, the end is not added.
        Tortabex.Tools.PathArray.GeometryHelper.CalculatePointsAndAngles(line,
            new Tortabex.Tools.PathArray.PathCopySettings { UseDistanceMode = true, DistanceValue = 1 }, out points, out _);
        Assert.Equal([0, 3.28084, 6.56168, 9.84252], points.Select(p => Math.Round(p.X, 9)));

        // Round three quarters of a circle the tangent turns on past 180 degrees instead of jumping back.
        var arc = Arc.Create(XYZ.Zero, 1, 0, 1.5 * Math.PI, XYZ.BasisX, XYZ.BasisY);
        Tortabex.Tools.PathArray.GeometryHelper.CalculatePointsAndAngles(arc,
            new Tortabex.Tools.PathArray.PathCopySettings { AmountValue = 4, CopyRotation = true }, out points, out angles);
        Assert.Equal([90, 180, 270, 360], angles.Select(a => Math.Round(a, 6)));
    }

    [Fact]
    public void Path_joins_curves_on_both_sides_of_the_first_and_spaces_by_length_on_any_curve()
    {
        // The first curve picked is the middle one: the curve before it stays in the path.
        var joined = Tortabex.Tools.PathArray.GeometryHelper.JoinCurves(
            [Line.CreateBound(new XYZ(1, 0, 0), new XYZ(2, 0, 0)), Line.CreateBound(XYZ.Zero, new XYZ(1, 0, 0)), Line.CreateBound(new XYZ(2, 0, 0), new XYZ(3, 0, 0))]);
        Assert.Equal(0, joined!.GetEndPoint(0).X, 9);
        Assert.Equal(3, joined.GetEndPoint(1).X, 9);

        // A straight 10 ft spline whose parameter runs faster at its end still gets copies 1 m apart.
        var spline = NurbSpline.CreateCurve(2, [0, 0, 0, 1, 1, 1], [XYZ.Zero, new XYZ(1, 0, 0), new XYZ(10, 0, 0)]);
        Tortabex.Tools.PathArray.GeometryHelper.CalculatePointsAndAngles(spline,
            new Tortabex.Tools.PathArray.PathCopySettings { UseDistanceMode = true, DistanceValue = 1 }, out var points, out _);
        Assert.Equal([0, 3.28084, 6.56168, 9.84252], points.Select(p => Math.Round(p.X, 6)));
    }

    // ---- Booleans ----

    [Fact]
    public void Boolean_difference_cuts_the_tool_out_of_the_target()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var target = Box(doc, 4, 4, 4);
        var tool = Box(doc, 2, 2, 2, new XYZ(3, 3, 3));

        var outputs = Tortabex.Tools.Booleans.BooleanEngine.ComputeOutputs([target], [tool], null,
            new Tortabex.Tools.Booleans.BooleanOptions { Operation = Tortabex.Tools.Booleans.BooleanOp.Difference }, out string note);

        // The tool overlaps one unit cube of the 4 ft target: the remainder keeps 63 of its 64.
        Assert.Null(note);
        var output = Assert.Single(outputs);
        Assert.Same(target, output.Source);
        Assert.Equal(63, Assert.Single(output.Solids).Volume, 6);
        Assert.True(output.Inputs.SetEquals([target.Id, tool.Id]));
    }

    [Fact]
    public void Boolean_rules_split_intersect_union_and_refused_picks()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var target = Box(doc, 4, 4, 4);
        var tool = Box(doc, 2, 2, 2, new XYZ(3, 3, 3));
        Tortabex.Tools.Booleans.BooleanOptions Op(Tortabex.Tools.Booleans.BooleanOp op) => new() { Operation = op };

        // Split keeps the remainder and then the overlap; Intersect only the overlap.
        var split = Tortabex.Tools.Booleans.BooleanEngine.ComputeOutputs([target], [tool], null, Op(Tortabex.Tools.Booleans.BooleanOp.Split), out _);
        Assert.Equal([63.0, 1.0], Assert.Single(split).Solids.Select(s => Math.Round(s.Volume, 6)));
        var overlap = Tortabex.Tools.Booleans.BooleanEngine.ComputeOutputs([target], [tool], null, Op(Tortabex.Tools.Booleans.BooleanOp.Intersect), out _);
        Assert.Equal(1, Assert.Single(Assert.Single(overlap).Solids).Volume, 6);

        // Union makes one output from every target, sourced from the first.
        var beside = Box(doc, 2, 2, 2, new XYZ(6, 0, 0));
        var union = Assert.Single(Tortabex.Tools.Booleans.BooleanEngine.ComputeOutputs([target, beside], [], null, Op(Tortabex.Tools.Booleans.BooleanOp.Union), out _));
        Assert.Same(target, union.Source);
        Assert.Equal(72, Assert.Single(union.Solids).Volume, 6);

        // An element picked twice, or a tool that misses the target, refuses the whole edit.
        Assert.Empty(Tortabex.Tools.Booleans.BooleanEngine.ComputeOutputs([target], [target], null, Op(Tortabex.Tools.Booleans.BooleanOp.Difference), out string note));
        Assert.StartsWith("A pick can reference an element only once", note);
        var apart = Box(doc, 1, 1, 1, new XYZ(10, 10, 10));
        Assert.Empty(Tortabex.Tools.Booleans.BooleanEngine.ComputeOutputs([target], [apart], null, Op(Tortabex.Tools.Booleans.BooleanOp.Difference), out note));
        Assert.EndsWith(": the cut failed", note);
    }

    // ---- Face Editor ----

    private static Reference TopFace(DirectShape shape) =>
        shape.get_Geometry(new Options()).OfType<Solid>().Single().Faces.Cast<Face>().OfType<PlanarFace>().Single(f => f.FaceNormal.Z > 0.5).Reference;

    private static List<(XYZ Min, XYZ Max, double Volume)> Pieces(IEnumerable<Tortabex.Tools.FaceExtrude.FaceExtrudeOutput> outputs) =>
        outputs.SelectMany(o => o.Solids).Select(s => (s.GetBoundingBox().Min, s.GetBoundingBox().Max, s.Volume)).ToList();

    [Fact]
    public void Face_editor_extrudes_a_grid_of_segments_off_the_picked_face()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var top = TopFace(Box(doc, 4, 4, 1));
        var options = new Tortabex.Tools.FaceExtrude.FaceExtrudeOptions { Horizontal = 2, Vertical = 2, DepthFt = 0.5 };

        var outputs = Tortabex.Tools.FaceExtrude.FaceExtrudeEngine.ComputeOutputs(doc, [top], options, out string note);

        // The 4 ft top face splits into four 2 ft squares, each raised 0.5 ft off it.
        Assert.Null(note);
        var output = Assert.Single(outputs);
        Assert.Equal(top.ConvertToStableRepresentation(doc), output.FaceStableRef);
        Assert.Equal(4, output.SegmentsConsidered);
        var pieces = Pieces(outputs);
        Assert.Equal(4, pieces.Count);
        Assert.All(pieces, p =>
        {
            Assert.Equal(2, p.Volume, 9);
            Assert.Equal(1, p.Min.Z, 9);
            Assert.Equal(1.5, p.Max.Z, 9);
        });
        Assert.Equal([(0.0, 0.0), (0.0, 2.0), (2.0, 0.0), (2.0, 2.0)], pieces.Select(p => (Math.Round(p.Min.X, 9), Math.Round(p.Min.Y, 9))).Order());
    }

    [Fact]
    public void Face_editor_rules_gap_direction_curves_thinning_and_depth()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var top = TopFace(Box(doc, 4, 4, 1));
        List<Tortabex.Tools.FaceExtrude.FaceExtrudeOutput> Run(Tortabex.Tools.FaceExtrude.FaceExtrudeOptions options, out string note) =>
            Tortabex.Tools.FaceExtrude.FaceExtrudeEngine.ComputeOutputs(doc, [top], options, out note);

        // The gap is shared between neighbours: every 2 ft cell loses a quarter foot on each side.
        var gapped = Pieces(Run(new() { Horizontal = 2, Vertical = 2, DepthFt = 0.5, GapFt = 0.5 }, out _));
        Assert.All(gapped, p => Assert.Equal(1.125, p.Volume, 9));
        Assert.Contains(gapped, p => p.Min.IsAlmostEqualTo(new XYZ(0.25, 0.25, 1), 1e-9) && p.Max.IsAlmostEqualTo(new XYZ(1.75, 1.75, 1.5), 1e-9));

        // Flipped, the segments go into the element instead of out of it; one cell is the whole face.
        Assert.All(Pieces(Run(new() { Horizontal = 2, Vertical = 2, DepthFt = 0.5, FlipDirection = true }, out _)), p =>
        {
            Assert.Equal(0.5, p.Min.Z, 9);
            Assert.Equal(1, p.Max.Z, 9);
        });
        Assert.Equal(8, Assert.Single(Pieces(Run(new() { Horizontal = 1, Vertical = 1, DepthFt = 0.5 }, out _))).Volume, 9);

        // Without extrusion each segment's outline is kept as curves; thinning everything leaves no output.
        var curves = Assert.Single(Run(new() { Horizontal = 2, Vertical = 2, ExtrudeEnabled = false }, out _));
        Assert.Empty(curves.Solids);
        Assert.Equal(16, curves.Curves.Count);
        Assert.Empty(Run(new() { Horizontal = 2, Vertical = 2, ThinOutEnabled = true, ThinOutFraction = 1 }, out _));

        Assert.Empty(Run(new() { DepthFt = 1e-6 }, out string note));
        Assert.Equal("Polish size is too small; enter a larger size.", note);
    }

    [Fact]
    public void Face_editor_keeps_trimmed_segments_when_tilted()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        // A right triangle with 4 ft legs: of a 2 x 2 grid one cell lies inside, two straddle the slope.
        var loop = CurveLoop.Create([Line.CreateBound(XYZ.Zero, new XYZ(4, 0, 0)), Line.CreateBound(new XYZ(4, 0, 0), new XYZ(0, 4, 0)),
            Line.CreateBound(new XYZ(0, 4, 0), XYZ.Zero)]);
        var wedge = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        wedge.SetShape(new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, 1) });

        var output = Assert.Single(Tortabex.Tools.FaceExtrude.FaceExtrudeEngine.ComputeOutputs(doc, [TopFace(wedge)],
            new() { Horizontal = 2, Vertical = 2, DepthFt = 0.5, TiltEnabled = true, TiltDegrees = 20 }, out string note));

        Assert.Null(note);
        Assert.Equal(3, output.SegmentsConsidered);
        Assert.Equal(2, output.SegmentsTrimmed);
        Assert.Equal(3, output.Solids.Count);
    }

    // ---- Relations ----

    [Fact]
    public void Relation_records_a_pattern_run_and_reads_back_its_settings()
    {
        var doc = new Document();
        using var tx = new Transaction(doc, "test");
        tx.Start();
        var wall = Box(doc, 4, 4, 1);
        var made = Box(doc, 1, 1, 1, new XYZ(0, 0, 1));
        var options = new PatternOptions { PatternType = "Hexagon", HoleBias = 0.25, MaterialId = new ElementId(42L) };

        Tortabex.Relations.TortabexRelations.RecordPattern(doc, wall, TopFace(wall), options, 2.5, [made.Id, made.Id]);

        var record = Assert.Single(Tortabex.Relations.TortabexRelations.All(doc));
        Assert.Equal(Tortabex.Relations.TortabexRelations.PatternTool, record.Tool);
        Assert.Equal(wall.UniqueId, record.SourceUniqueId);
        Assert.Equal([made.UniqueId], record.Generated);
        Assert.Equal(Tortabex.Bim.TortabexLang.RelationStateOk, record.State);
        // The settings carry the area scale and the options the regeneration runs with.
        Assert.Equal(2.5, record.AreaScale);
        var decoded = Tortabex.Relations.TortabexRelations.DecodeOptions(record.Settings);
        Assert.Equal("Hexagon", decoded.PatternType);
        Assert.Equal(0.25, decoded.HoleBias);
        Assert.Equal(42L, decoded.MaterialId.Value);

        // Recording the same source and face again updates the one record.
        Tortabex.Relations.TortabexRelations.RecordPattern(doc, wall, TopFace(wall), options, 1, [wall.Id], create: false);
        Assert.Equal(1.0, Assert.Single(Tortabex.Relations.TortabexRelations.All(doc)).AreaScale);
    }
}
