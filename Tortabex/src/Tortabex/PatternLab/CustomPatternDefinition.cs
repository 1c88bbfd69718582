using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tortabex.PatternLab;

/// <summary>
/// Persisted definition of a user-authored pattern (produced by the Pattern Lab).
/// </summary>
public sealed class CustomPatternDefinition
{
    public const int CurrentVersion = 2;

    /// <summary>
    /// Named literals let NaN and Infinity round-trip through JSON instead of failing to parse.
    /// Sanitize then replaces them or NativeProblem rejects them. Enums are written as names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// True for a definition made of native line work instead of hatch fills.
    /// </summary>
    public bool NativeLines { get; set; }

    public int Version { get; set; } = CurrentVersion;
    public string Name { get; set; } = "Custom";
    public CustomMode Mode { get; set; } = CustomMode.Tile;
    public ProfileInterpretation Interpretation { get; set; }
    public TileSizing Sizing { get; set; }

    public double AreaWidth { get; set; } = 3000;
    public double AreaHeight { get; set; } = 2000;

    public CustomPlacement Placement { get; set; }
    public double TileWidth { get; set; } = 300;
    public double TileHeight { get; set; } = 300;
    public double SpacingX { get; set; }
    public double SpacingY { get; set; }

    public double RotationDeg { get; set; }
    public double Scale { get; set; } = 1.0;
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public bool MirrorX { get; set; }
    public bool MirrorY { get; set; }
    public bool StaggerRows { get; set; }
    public bool StaggerColumns { get; set; }
    public CustomDistribution Distribution { get; set; }
    public CustomRepeatDirection RepeatDirection { get; set; }

    public double StrokeWidth { get; set; } = 20;
    public bool StrokeOpenPaths { get; set; } = true;

    public double GridMm { get; set; } = 10;
    public bool Snap { get; set; } = true;
    public bool ShowGrid { get; set; } = true;

    public List<CustomShape> Shapes { get; set; } = new();

    /// <summary>
    /// The repeated tile boundary traced on the canvas — ring vertices in
    /// mm, optionally closed (first ≈ last).
    /// </summary>
    public List<double[]> TileBoundary { get; set; } = new();

    /// <summary>
    /// The frame is the tile size in Tile mode and the whole area size in every other mode.
    /// </summary>
    // ── drawing-mode panel settings: choices stored by their index in the custom panel ──
    public int TileSizeMode { get; set; }
    public int OpenSide { get; set; }
    public int SizingMode { get; set; }
    public int TileSemantics { get; set; }
    public int CornerShape { get; set; }
    public int CornersMode { get; set; }
    public double AngleRangeDeg { get; set; } = 1.0;

    // The panel's names for settings the definition already holds.
    [JsonIgnore] public double WidthMm { get => TileWidth; set => TileWidth = value; }
    [JsonIgnore] public double HeightMm { get => TileHeight; set => TileHeight = value; }
    [JsonIgnore] public double CenterXMm { get => OffsetX; set => OffsetX = value; }
    [JsonIgnore] public double CenterYMm { get => OffsetY; set => OffsetY = value; }
    [JsonIgnore] public double AngleStartDeg { get => RotationDeg; set => RotationDeg = value; }
    [JsonIgnore] public double BoundaryOffsetMm { get => StrokeWidth; set => StrokeWidth = value; }

    /// <summary>A definition that carries only this one's drawing source: native lines and their placement.</summary>
    public CustomPatternDefinition CloneDrawingSource() => new() { NativeLines = NativeLines, Placement = Placement };

    /// <summary>Gives the target this drawing source; a definition without native lines leaves it as it is.</summary>
    public void ApplyDrawingSourceTo(CustomPatternDefinition target)
    {
        if (!NativeLines) return;
        target.NativeLines = true;
        target.Placement = Placement;
    }

    [JsonIgnore] public double FrameWidth => Mode == CustomMode.Tile ? TileWidth : AreaWidth;
    [JsonIgnore] public double FrameHeight => Mode == CustomMode.Tile ? TileHeight : AreaHeight;

    /// <summary>
    /// An empty custom canvas drawing made of native line work only.
    /// </summary>
    public static CustomPatternDefinition EmptyDrawing() =>
        new() { NativeLines = true, Mode = CustomMode.Freeform, Placement = CustomPlacement.ActualSize };

    /// <summary>
    /// Deep copy — round-trips through JSON so the copy shares no mutable state.
    /// </summary>
    public CustomPatternDefinition Clone() =>
        TryParse(ToJson(), out var copy, out var error) ? copy!
            : throw new InvalidOperationException(error);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Parses stored JSON; returns null on any failure or invalid content.</summary>
    public static CustomPatternDefinition? Parse(string? json) =>
        TryParse(json, out var def, out _) ? def : null;

    /// <summary>
    /// Strict parse that reports why a definition was rejected.
    /// </summary>
    public static bool TryParse(string? json, out CustomPatternDefinition? def, out string? error)
    {
        def = null;
        error = null;
        if (string.IsNullOrWhiteSpace(json)) { error = "empty"; return false; }
        try
        {
            def = JsonSerializer.Deserialize<CustomPatternDefinition>(json, Json);
        }
        catch (JsonException ex)
        {
            // Only the text before the first period of the serializer message is kept, which gives
            // a short reason.
            error = "not valid JSON — " + ex.Message.Split('.')[0];
            return false;
        }
        catch (Exception ex) { error = ex.Message; return false; }

        if (def == null) { error = "no pattern data"; return false; }
        // Version 0, which comes from an explicit 0 in the file, and any newer version are
        // rejected.
        if (def.Version is < 1 or > CurrentVersion)
        {
            error = $"version {def.Version} not supported";
            // The rejected object is cleared so callers never receive data that failed a check.
            def = null;
            return false;
        }

        // Native definitions are checked only, never repaired; any failure rejects the whole file.
        // Fill definitions are always accepted once they have been clamped.
        if (def.NativeLines)
        {
            error = def.NativeProblem();
            if (error != null) { def = null; return false; }
        }
        else
        {
            // Fill-based definition: structural checks only.
            def.Sanitize();
        }
        return true;
    }

    /// <summary>
    /// Structural validity of a native-lines definition, before any generation.
    /// </summary>
    private string? NativeProblem()
    {
        // A null shape makes Any true (null Kind differs from Freehand), so the check stops before
        // Sum can dereference it. Native shapes must be freehand, with at least 2 points when open
        // and 3 when closed, and no more than 50000 points in total.
        bool badGeometry = Shapes == null || Shapes.Count > 2000
            || Shapes.Any(s => s?.Kind != CustomShapeKind.Freehand
                || !IsSanePointList(s.Points)
                || s.Points.Count < (s.Closed ? 3 : 2))
            || Shapes.Sum(s => s.Points.Count) > 50000
            || !IsSanePointList(TileBoundary)
            || (TileBoundary.Count is > 0 and < 3); // 1-2 vertices = a silent full-cell tile
        if (badGeometry)
            return "geometry is too large or malformed";
        if (!Enum.IsDefined(Mode) || !Enum.IsDefined(Interpretation) || !Enum.IsDefined(Sizing)
            || !Enum.IsDefined(Distribution) || !Enum.IsDefined(RepeatDirection)
            || !new[] { AreaWidth, AreaHeight, TileWidth, TileHeight, OffsetX, OffsetY,
                SpacingX, SpacingY, RotationDeg, StrokeWidth, Scale }.All(double.IsFinite)
            || Scale is < 0.05 or > 50 || StrokeWidth is < 0.5 or > 5000
            || TileWidth <= 0 || TileHeight <= 0)
            return "invalid or missing pattern data";
        return null;
    }

    /// <summary>
    /// Clamps shapes and geometry into safe ranges (validates imported files).
    /// </summary>
    public void Sanitize()
    {
        Name = string.IsNullOrWhiteSpace(Name) ? "Custom" : Name.Trim();
        // Name is trimmed before it is cut, so the limit counts visible characters. It never ends
        // up empty.
        if (Name.Length > 80) Name = Name[..80];

        AreaWidth = Math.Clamp(Sane(AreaWidth, 3000), 50, 200_000);
        AreaHeight = Math.Clamp(Sane(AreaHeight, 2000), 50, 200_000);
        TileWidth = Math.Clamp(Sane(TileWidth, 300), 5, 50_000);
        TileHeight = Math.Clamp(Sane(TileHeight, 300), 5, 50_000);
        // TileWidth is clamped first because it sets the lower bound here. Negative spacing lets
        // tiles overlap by up to 90%; a 300 mm tile allows spacing down to -270.
        SpacingX = Math.Clamp(Sane(SpacingX, 0), -TileWidth * 0.9, 50_000);
        SpacingY = Math.Clamp(Sane(SpacingY, 0), -TileHeight * 0.9, 50_000);
        // The remainder keeps the sign, so -450 becomes -90 and 720 becomes 0. The result stays in
        // the open range (-360, 360).
        RotationDeg = Sane(RotationDeg, 0) % 360;
        Scale = Math.Clamp(Sane(Scale, 1), 0.05, 50);
        OffsetX = Math.Clamp(Sane(OffsetX, 0), -100_000, 100_000);
        OffsetY = Math.Clamp(Sane(OffsetY, 0), -100_000, 100_000);
        GridMm = Math.Clamp(Sane(GridMm, 10), 0.5, 5000);

        Shapes ??= new();
        var clean = new List<CustomShape>();
        foreach (var sh in Shapes)
        {
            // Null shapes are dropped. After 2000 kept shapes the loop still runs but adds nothing
            // more.
            if (sh == null || clean.Count >= 2000) continue;
            // Non-finite points and points with fewer than 2 values are removed. Extra values are
            // dropped, each coordinate is clamped to ±1e6, and at most 5000 points are kept.
            sh.Points = (sh.Points ?? new())
                .Where(p => p != null && p.Length >= 2
                    && double.IsFinite(p[0]) && double.IsFinite(p[1]))
                .Select(p => new[] { Math.Clamp(p[0], -1_000_000, 1_000_000),
                                     Math.Clamp(p[1], -1_000_000, 1_000_000) })
                .Take(5000)
                .ToList();
            sh.StrokeMm = Math.Clamp(Sane(sh.StrokeMm, 20), 0.5, 5000);
            sh.Cx = Sane(sh.Cx, 0);
            sh.Cy = Sane(sh.Cy, 0);
            sh.Rx = Math.Clamp(Sane(sh.Rx, 0), 0, 1_000_000);
            sh.Ry = Math.Clamp(Sane(sh.Ry, 0), 0, 1_000_000);
            sh.RotationDeg = Sane(sh.RotationDeg, 0);
            sh.StartDeg = Sane(sh.StartDeg, 0);
            sh.SweepDeg = Math.Clamp(Sane(sh.SweepDeg, 360), -360, 360);
            // Optional parallel arrays must never be null — downstream building
            // indexes them directly.
            sh.CornerRadii = (sh.CornerRadii ?? new()).Select(r => Math.Clamp(Sane(r, 0), 0, 100_000)).ToList();
            sh.SharpPoints ??= new();
            sh.Tension = Math.Clamp(Sane(sh.Tension, 0), 0, 1);
            sh.NormalizePointLists();
            // A shape is kept only if it has no problem after clamping. Invalid shapes disappear
            // without any error being reported.
            if (sh.Problem() == null) clean.Add(sh);
        }
        Shapes = clean;
        // Sanitized data is stamped as the current version, so it saves in the current format.
        Version = CurrentVersion;
    }

    /// <summary>
    /// Each point must have exactly two finite coordinates with a magnitude below 1e8. An empty
    /// list passes.
    /// </summary>
    internal static bool IsSanePointList(List<double[]>? pts) =>
        pts != null && pts.Count <= 5000
        && pts.All(p => p != null && p.Length == 2
            && p.All(v => double.IsFinite(v) && Math.Abs(v) < 1e8));

    internal static double Sane(double v, double fallback) =>
        double.IsFinite(v) ? v : fallback;

    /// <summary>Human-readable one-line description for the library card.</summary>
    public string Summary()
    {
        int n = Shapes.Count;
        // Handles the singular case and empty lists; dimensions are rounded to whole millimetres.
        string shapes = n == 1 ? "1 shape" : n == 0 ? "no shapes" : $"{n} shapes";
        string dims = Mode == CustomMode.Tile
            ? $"{TileWidth:0}×{TileHeight:0} mm"
            : $"{AreaWidth:0}×{AreaHeight:0} mm";
        return $"{dims} · {shapes}";
    }
}
