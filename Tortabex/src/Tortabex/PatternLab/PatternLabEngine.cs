/*
 * Turns panel settings into lists of hole polygons, solid polygons and guide lines for one chosen
 * pattern. Generate checks the size, sets a border margin, enlarges the cell when the estimated
 * piece count would pass MaxPieces, then builds a field function and a seeded Random and bundles
 * them in a Ctx. The pattern generator it dispatches to fills that Ctx's result. Afterwards the
 * result may be inverted to solids, adjusted by open-area zoning and warped by a cage, and Finish
 * then cleans, filters and caps the pieces. Areas freed by the cage are appended last, after
 * Finish has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex.PatternLab
{
    /// <summary>
    /// 将变分滑块 + 场强映射到每种图案的实例参数，然后按图案分派生成器。
    /// </summary>
    public static class PatternLabEngine
    {
        /// <summary>单次生成上下文：参数 + 场函数 + 随机源</summary>
        private sealed class Ctx
        {
            /// <summary>
            /// S is the caller's settings; the null-forgiving initialisers rely on Generate
            /// assigning every field before any generator reads them.
            /// </summary>
            public LabSettings S = null!;
            /// <summary>
            /// Cell is the cell size after any enlargement, Rib the rib width, M the border margin,
            /// V the variation clamped to 0..1.
            /// </summary>
            public double Cell, Rib, M, V;
            /// <summary>
            /// Field function of panel coordinates; generators use its value as a 0..1 weight for
            /// radii, probabilities and heights.
            /// </summary>
            public Func<double, double, double> F = null!;
            /// <summary>
            /// One Random for the whole run, so results depend on the order in which generators
            /// draw from it.
            /// </summary>
            public Random Rng = null!;
            /// <summary>
            /// Inner rectangle inset by M on every side; the clip polygon for Voronoi cells, bands
            /// and woven pieces.
            /// </summary>
            public List<V2> Region = null!;
            /// <summary>
            /// The result being filled; it is the same object Generate returns.
            /// </summary>
            public LabResult R = null!;

            /// <summary>
            /// Mix below blends this toward 0.5: with V = 0.5 and a field value of 0.9 it gives
            /// 0.25 + 0.45 = 0.7, and with V = 0 it gives 0.5 everywhere.
            /// </summary>
            public double At(V2 p) => F(p.X, p.Y);
            /// <summary>按变分 V 在均匀值 0.5 与场值之间插值。</summary>
            public double Mix(V2 p) => (1 - V) * 0.5 + V * At(p);
        }

        /// <summary>主入口。AsSolids 时反色：洞口改为实体。</summary>
        public static LabResult Generate(LabSettings s)
        {
            var result = new LabResult();
            // Missing settings or a non-positive size yield an empty result rather than an
            // exception.
            if (s == null || s.Width <= 0 || s.Height <= 0) return result;

            // 自定义图案的原生线条：直接生成模型线区域
            if (PatternLabCatalog.IsCustom(s.Pattern) && s.Custom?.NativeLines == true)
                return ModelLineRegions.Generate(s);

            // Floors keep the cell and rib positive so later divisions by the cell and rib-based
            // insets stay finite.
            double cell = Math.Max(0.05, s.CellFt);
            double rib = Math.Max(0.01, s.RibFt);
            // The margin is never thinner than one rib, so pieces stop at least a rib from the
            // panel edge.
            double m = Math.Max(rib, 0.066);            // 外框留边
            double w = s.Width - 2 * m, h = s.Height - 2 * m;

            // 可用区域过小则不生成
            if (PatternLabCatalog.IsCustom(s.Pattern) ? (w <= 0.05 || h <= 0.05) : (w <= cell * 0.5 || h <= cell * 0.5)) return result;

            // 片数上限防护：放不下就把胞元整体放大（式样观感比掉片重要）。
            double est = (w * h) / (cell * cell) * EstimateFactor(s.Pattern, s.Variation);
            // Scaling the cell by the square root of the overshoot brings the estimate down to
            // MaxPieces: for an area of 10, a cell of 0.5 and factor 1 the estimate is 40, and
            // with MaxPieces 10 the cell doubles to 1.0, giving an estimate of 10.
            if (est > s.MaxPieces) { cell *= Math.Sqrt(est / s.MaxPieces); result.CellEnlarged = true; }
            // Reports the cell size actually used so the caller can see any enlargement.
            result.UsedCellFt = cell;

            var field = Fields.Build(s);
            var rng = new Random(s.Seed);
            var region = Geo.Rect(m, m, s.Width - m, s.Height - m);
            // V is clamped here once, so every generator sees a variation in 0..1.
            var c = new Ctx { S = s, Cell = cell, Rib = rib, M = m, F = field, Rng = rng, Region = region, R = result, V = Fields.Clamp01(s.Variation) };

            // Each arm compares the name with a catalog value; a name that matches none adds
            // nothing, and the result is then only processed by the later steps.
            switch (s.Pattern)
            {
                case var _ when s.Pattern == PatternLabCatalog.Odonata: OpenFrameVoronoi(c, 1.0); break;
                case var _ when s.Pattern == PatternLabCatalog.Lichen: WordWall(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Cerulean: DensityBloom(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Luminescence: SplitCells(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Fibonacci: TerrainRelief(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Kawaii: TwoLayer(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Jasper: ShadowMap(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Mosaic: ShapeMorph(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Bubbles: CirclePacking(c); break;
                case var _ when s.Pattern == PatternLabCatalog.LeafFall: ContourSlots(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Honeycomb: Truchet(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Firefly: FlowSlots(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Iris: IrisHex(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Braille: Braille(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Pixel: PixelDissolve(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Sakura: Woven(c); break;
                case var _ when s.Pattern == PatternLabCatalog.Motif: MotifGrid(c); break;
                // The custom test comes last, so it is only reached when no built-in name matched.
                case var _ when PatternLabCatalog.IsCustom(s.Pattern): CustomPatternEngine.Generate(s, m, result); break;
            }

            // 反色：洞口改为实体
            if (s.AsSolids && !PatternLabCatalog.IsAlwaysSolid(s.Pattern) && s.Pattern != PatternLabCatalog.Kawaii)
            {
                // Inverted pieces get height 1 on layer 0, like the other full-height solids.
                foreach (var hole in result.Holes) result.Solids.Add(new LabPiece(hole.Pts, 1, 0));
                result.Holes.Clear();
            }

            // 开放区配比：按分区指定各区目标比例
            if (!string.IsNullOrEmpty(s.OpenAreaZoning) && s.OpenAreaTargets != null)
                ApplyOpenArea(c);

            // 变形笼（Cage）：图案生成完成后统一映射板片
            if (s.Cage != null && !s.Cage.IsIdentity) ApplyCage(c);

            // Finish replaces the hole and solid lists with filtered and capped copies.
            Finish(c);

            // 变形笼开放外框：笼子让出的区域作为洞口加入
            if (s.Cage is { CutOpen: true } && !s.AsSolids && !PatternLabCatalog.IsAlwaysSolid(s.Pattern))
            {
                // Freed areas are asked for over the full panel rectangle, margin included.
                foreach (var ring in s.Cage.FreedAreas(0, 0, s.Width, s.Height))
                {
                    // Rings come as coordinate tuples and are converted, made counter-clockwise
                    // and cleaned of edges under 0.01.
                    var pts = Geo.Clean(Geo.EnsureCcw(new List<V2>(ring.Select(q => new V2(q.Item1, q.Item2)))), 0.01);
                    // Slivers with area of 0.01 or less are skipped.
                    if (pts.Count < 3 || Math.Abs(Geo.SignedArea(pts)) <= 0.01) continue;
                    c.R.Holes.Add(new LabPiece(pts, 1, 0));
                }
            }

            return result;
        }

        /// <summary>开放区配比 → 按分区调整各胞元（PatternOpenArea）</summary>
        private static void ApplyOpenArea(Ctx c)
        {
            var s = c.S;
            try
            {
                // A result with any holes is treated as a hole pattern; otherwise the layer-0
                // solids are adjusted.
                bool fromHoles = c.R.Holes.Count > 0;   // 洞口类：pts=留空段；实体类：pts=填充段
                // Layer-1 solids such as the lower bands are left out of solid-pattern zoning.
                var pieces = fromHoles ? c.R.Holes : c.R.Solids.Where(p => p.Layer == 0).ToList();
                if (pieces.Count == 0) return;
                // One reaction value is produced per zone of the chosen zoning scheme.
                int n = PatternOpenArea.ZoneCount(s.OpenAreaZoning);
                var react = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Zones without a supplied target fall back to 0.3.
                    double t = i < s.OpenAreaTargets.Length ? s.OpenAreaTargets[i] : 0.3;
                    // For solid patterns a target of 0.3 open becomes 0.7, since the pieces are
                    // the filled parts.
                    react[i] = fromHoles ? t : 1.0 - t;    // 洞口类反应度=留空比例；实体类=反相
                }
                // Pieces are copied into Revit UV lists; the lists are passed to Apply and read
                // back afterwards.
                var cellPts = pieces.Select(p => p.Pts.Select(q => new UV(q.X, q.Y)).ToList()).ToList();
                // Zones are laid over the whole panel rectangle, not just the inner region.
                var bb = new BoundingBoxUV(0, 0, s.Width, s.Height);
                // The outer boundary is passed only when it is a real polygon with at least three
                // points.
                var frame = (s.Outer != null && s.Outer.Count >= 3) ? s.Outer.Select(q => new UV(q.X, q.Y)).ToList() : null;
                PatternOpenArea.Apply(cellPts, bb, frame, s.OpenAreaZoning, react);
                // Only entries still holding three or more points replace the original shapes; the
                // rest keep their old points.
                for (int i = 0; i < pieces.Count; i++)
                    if (cellPts[i] != null && cellPts[i].Count >= 3)
                        pieces[i].Pts = cellPts[i].Select(q => new V2(q.U, q.V)).ToList();
            }
            catch { /* 配比调制是增强项，失败不影响主生成 */ }
        }

        /// <summary>变形笼：将洞口、实体与样线按笼子变形</summary>
        private static void ApplyCage(Ctx c)
        {
            var s = c.S;
            var cage = s.Cage!;
            // Low-detail mode uses a coarser warp tolerance, 0.020 against 0.012.
            double tol = s.LowDetail ? 0.020 : 0.012;
            // Holes and solids are warped as polygons within the full panel rectangle.
            foreach (var hole in c.R.Holes) hole.Pts = cage.Warp(hole.Pts, 0, 0, s.Width, s.Height, tol);
            foreach (var solid in c.R.Solids) solid.Pts = cage.Warp(solid.Pts, 0, 0, s.Width, s.Height, tol);
            // Guide lines are warped only at their two end points.
            c.R.SwatchLines = c.R.SwatchLines.Select(
                l => (cage.WarpPoint(l.Item1, 0, 0, s.Width, s.Height), cage.WarpPoint(l.Item2, 0, 0, s.Width, s.Height))).ToList();
        }

        // ─────────────────────── 通用参数工具 ───────────────────────

        private static void MotifGrid(Ctx c)
        {
            var s = c.S;
            // Grid, motif and drive names are chosen through the motif catalog, with the matching
            // catalog parameter passed to each pick.
            string g = MotifCatalog.Pick(MotifCatalog.Grids, s.MotifGrid, PatternLabCatalog.MotifGridParam);
            string mo = MotifCatalog.Pick(MotifCatalog.Motifs, s.Motif, PatternLabCatalog.MotifParam);
            string dr = MotifCatalog.Pick(MotifCatalog.Drives, s.MotifDrive, PatternLabCatalog.MotifDriveParam);
            // The drive name decides by its keywords which of size, shade and rotation follow the
            // field; several can be on at once.
            bool byDensity = dr.Contains("疏密");
            // The default drive name also turns shading on.
            bool byColor = dr == PatternLabCatalog.MotifDriveParam || dr.Contains("着色");
            bool byRotate = dr.Contains("旋转");
            foreach (var cell in MotifEngine.Cells(g, c.Cell, c.M, c.M, s.Width - c.M, s.Height - c.M))
            {
                // Mix is taken at each cell's centre, so with V = 0 every cell gets 0.5.
                double mix = c.Mix(cell.C);                       // 场调制：均匀场 = 全局 0.5
                // Under density drive the motif scale runs from 0.12 at a mix of 0 to 1.0 at a mix
                // of 1; otherwise it is fixed at 0.9.
                double scale = byDensity ? 0.12 + 0.88 * mix : 0.9;
                double shade = byColor ? mix : 0.5;
                // Rotation reaches at most a quarter turn when the mix is 1.
                double rot = byRotate ? mix * Math.PI / 2 : 0;
                foreach (var m in MotifEngine.Motif(mo, cell, scale, shade, rot, c.Rib, s.LowDetail))
                    if (m.Count >= 3) c.R.Holes.Add(new LabPiece(m, 1, 0));
            }
        }

        /// <summary>
        /// Density factor in pieces per cell-squared of area, used only for the estimate in
        /// Generate.
        /// </summary>
        private static double EstimateFactor(string name, double v) => name switch
        {
            var _ when name == PatternLabCatalog.Cerulean => Math.Pow(1 + 3 * v, 2) * 0.45,
            var _ when name == PatternLabCatalog.Luminescence => 6,
            var _ when name == PatternLabCatalog.Bubbles => 4,
            var _ when name == PatternLabCatalog.Braille => 4.2,
            var _ when name == PatternLabCatalog.Firefly => 6,
            var _ when name == PatternLabCatalog.Sakura => 6,
            var _ when name == PatternLabCatalog.Kawaii => 4,
            var _ when name == PatternLabCatalog.Jasper => 2.4,
            var _ when name == PatternLabCatalog.Iris => 1.6,
            var _ when name == PatternLabCatalog.Honeycomb => 2,
            var _ when name == PatternLabCatalog.LeafFall => 1.5,
            var _ when name == PatternLabCatalog.Motif => 2.5,
            var _ when name == PatternLabCatalog.Custom => 0,   // 片数由图样本身决定，不参与兜底放大
            _ => 1,
        };

        // ─────────────────────── Voronoi 胞元类 ───────────────────────

        /// <summary>等间距泊松采样 + Voronoi 胞元（裁剪到内框）。</summary>
        private static List<List<V2>>? VoronoiCells(Ctx c, double spacing)
        {
            // A constant spacing function with a minimum just under it gives an evenly spread
            // Poisson sample, capped at MaxPieces points.
            var pts = Sampler.Poisson(c.Rng, c.M, c.M, c.S.Width - c.M, c.S.Height - c.M,
                _ => spacing, spacing * 0.999, spacing, c.S.MaxPieces);
            // Sites are turned into Voronoi cells clipped to the inner rectangle.
            return Voronoi.Cells(pts, c.Region);
        }

        /// <summary>
        /// Shrinks a cell into its hole: f = 1 leaves only a half-rib inset, and f = 0 insets
        /// almost to the inradius.
        /// </summary>
        private static List<V2> OpenCell(Ctx c, List<V2> cell, double f, double ribScale = 1)
        {
            double rib = c.Rib * ribScale;
            double maxIn = Geo.InRadius(cell);
            // With rib 0.05, inradius 0.3 and f = 0.5 the inset is 0.025 + 0.5 × 0.275 × 0.97 ≈
            // 0.158; the 0.97 keeps even f = 0 from collapsing the cell completely.
            double inset = rib / 2 + (1 - Fields.Clamp01(f)) * Math.Max(0, maxIn - rib / 2) * 0.97;
            // The inset rib/2 on each side leaves a full rib between neighbouring cells.
            return Geo.InsetConvex(cell, inset);
        }

        private static void OpenFrameVoronoi(Ctx c, double spacingScale)
        {
            foreach (var cell in VoronoiCells(c, c.Cell * spacingScale))
            {
                double fMix = c.Mix(Geo.Centroid(cell));
                // Lifting the mix to 0.06..1 means every cell opens at least a little.
                fMix = 0.06 + 0.94 * fMix;
                var hole = OpenCell(c, cell, fMix);
                if (hole.Count >= 3) c.R.Holes.Add(new LabPiece(hole, 1, 0));
            }
        }

        private static void WordWall(Ctx c)
        {
            foreach (var cell in VoronoiCells(c, c.Cell))
            {
                // Field values from 0.30 to 0.65 map onto 0..1, and values outside that range
                // saturate, which gives a sharp threshold look.
                double f = Fields.Clamp01((c.At(Geo.Centroid(cell)) - 0.30) / 0.35);
                // Smoothstep eases the ends; an input of 0.5 stays 0.5.
                f = f * f * (3 - 2 * f);
                // With V = 0 every cell opens at 0.45; with V = 1 the opening runs from 0.05 to
                // 1.0 with the field.
                double fm = (1 - c.V) * 0.45 + c.V * (0.05 + 0.95 * f);
                var hole = OpenCell(c, cell, fm);
                if (hole.Count >= 3) c.R.Holes.Add(new LabPiece(hole, 1, 0));
            }
        }

        private static void DensityBloom(Ctx c)
        {
            // Spacing falls from Cell where the field is 0 to Cell/(1+3V) where it is 1; with V =
            // 1 the densest spacing is a quarter cell.
            double minSp = c.Cell / (1 + 3 * c.V);
            var pts = Sampler.Poisson(c.Rng, c.M, c.M, c.S.Width - c.M, c.S.Height - c.M,
                p => c.Cell - (c.Cell - minSp) * c.At(p), minSp, c.Cell, c.S.MaxPieces);
            foreach (var cell in Voronoi.Cells(pts, c.Region))
            {
                // The rib is capped at 60% of the inradius so small dense cells still keep a hole.
                double rib = Math.Min(c.Rib, Geo.InRadius(cell) * 0.6);
                var hole = Geo.InsetConvex(cell, rib / 2);
                if (hole.Count >= 3) c.R.Holes.Add(new LabPiece(hole, 1, 0));
            }
        }

        /// <summary>大六边形按场递归细分为 Voronoi 子胞（最多两级）。</summary>
        private static void SplitCells(Ctx c)
        {
            // r is the hexagon circumradius; the horizontal pitch is √3·r, rows are 1.5·r apart
            // and odd rows shift by half a pitch.
            double r = c.Cell;
            // 细分阈值随变分 V 降低
            double thr0 = 0.55 - 0.40 * c.V;
            double thr1 = 0.85 - 0.35 * c.V;     // 二级细分门限
            double dx = Math.Sqrt(3) * r;
            // Three extra rows and columns, plus starting at -1, make sure hexagons overlapping
            // every edge are included before clipping.
            int rows = (int)(c.S.Height / (1.5 * r)) + 3, cols = (int)(c.S.Width / dx) + 3;
            for (int i = -1; i < rows; i++)
                for (int j = -1; j < cols; j++)
                {
                    var base1 = Geo.ClipConvex(Geo.RegularPolygon(
                        new V2(j * dx + ((i & 1) == 1 ? dx / 2 : 0), i * 1.5 * r), r, 6, Math.PI / 6), c.Region);
                    // Clipped fragments smaller than 8% of r² (a full hexagon is about 2.6 r²) are
                    // skipped.
                    if (base1.Count < 3 || Math.Abs(Geo.SignedArea(base1)) < r * r * 0.08) continue;
                    foreach (var (poly, lvl) in Split(c, base1, 0, thr0, thr1))
                    {
                        // Subdivided pieces use 70% of the half-rib inset so their small holes
                        // survive.
                        var hole = Geo.InsetConvex(poly, c.Rib / 2 * (lvl == 0 ? 1 : 0.7));
                        if (hole.Count >= 3) c.R.Holes.Add(new LabPiece(hole, 1, 0));
                    }
                }
        }

        private static IEnumerable<(List<V2> Poly, int Lvl)> Split(Ctx c, List<V2> poly, int level, double thr0, double thr1)
        {
            // A polygon subdivides at level 0 when its centroid field passes thr0 and at level 1
            // when it passes thr1; level-2 pieces are always returned as they are, so depth never
            // exceeds two.
            if ((level == 0 ? c.At(Geo.Centroid(poly)) > thr0 : (level == 1 && c.At(Geo.Centroid(poly)) > thr1)) == false)
            { yield return (poly, level); yield break; }
            var b = Geo.Bounds(poly);
            // The spacing target is about the side of one sixth of the area, times 0.75, so up to
            // six sites can fit.
            double minGap = Math.Sqrt(Math.Abs(Geo.SignedArea(poly)) / 6) * 0.75;
            var sites = new List<V2>();
            // Up to 600 random tries inside the bounding box, stopping once six sites are found.
            for (int t = 0; t < 600 && sites.Count < 6; t++)
            {
                var p = new V2(b.minX + c.Rng.NextDouble() * (b.maxX - b.minX), b.minY + c.Rng.NextDouble() * (b.maxY - b.minY));
                // A site must lie inside the polygon, away from its edges by 0.3 of the spacing
                // target, and at least that target from every accepted site.
                if (Geo.PointInPolygon(p, poly) && Geo.DistToPolygonEdges(p, poly) > minGap * 0.3 && sites.All(o => (o - p).Length > minGap))
                    sites.Add(p);
            }
            // With fewer than two sites no split is possible, so the polygon is returned at its
            // current level.
            if (sites.Count < 2) { yield return (poly, level); yield break; }
            // The polygon is copied before being made counter-clockwise and used as the Voronoi
            // clip, and each sub-cell is tested again one level deeper.
            foreach (var cell in Voronoi.Cells(sites, Geo.EnsureCcw(new List<V2>(poly))))
                foreach (var r in Split(c, cell, level + 1, thr0, thr1)) yield return (r.Poly, r.Lvl);
        }

        // ─────────────────────── 实体块 / 双层 / 三角网格 ───────────────────────

        /// <summary>地貌块：Voronoi 胞元内缩为实体，高度随场变化。</summary>
        private static void TerrainRelief(Ctx c)
        {
            foreach (var cell in VoronoiCells(c, c.Cell))
            {
                // Each cell becomes a solid inset by half a rib, leaving a full rib between
                // neighbours.
                var hole = Geo.InsetConvex(cell, c.Rib / 2);
                if (hole.Count < 3) continue;
                // Block height runs from 0.15 to 1.0 with the mixed field.
                double boxH = 0.15 + 0.85 * c.Mix(Geo.Centroid(cell));
                c.R.Solids.Add(new LabPiece(hole, boxH, 0));
            }
        }

        /// <summary>双层：上层 Voronoi 镂空，下层一组倾斜平行条带实体（第 1 层）。</summary>
        private static void TwoLayer(Ctx c)
        {
            // 上层：Voronoi 胞元，场控镂空
            foreach (var cell in VoronoiCells(c, c.Cell))
            {
                // Upper-layer openings stay between 0.78 and 1.0, so the top layer is mostly open.
                double f = 0.78 + 0.22 * c.At(Geo.Centroid(cell));
                var hole = OpenCell(c, cell, f);
                if (hole.Count >= 3) c.R.Holes.Add(new LabPiece(hole, 1, 0));
            }
            // 下层：沿驱动方向 +60° 的平行条带
            var dir = V2.FromAngle((c.S.DriverAngleDeg + 60) * Math.PI / 180);
            // Bands run along dir and are stacked along perp.
            var perp = dir.Perp;
            // Band pitch is at least three ribs, and thickness at least one rib or 32% of the
            // pitch.
            double baseStep = Math.Max(c.Cell * 0.28, c.Rib * 3), thick = Math.Max(c.Rib, baseStep * 0.32);
            var center = new V2(c.S.Width / 2, c.S.Height / 2);
            // Sweeping offsets and lengths of ±diagonal from the centre covers the whole panel at
            // any angle before clipping.
            double L = Math.Sqrt(c.S.Width * c.S.Width + c.S.Height * c.S.Height);
            for (double u = -L; u <= L; u += baseStep)
            {
                var p0 = center + perp * u - dir * L;
                var p1 = center + perp * u + dir * L;
                var band = Geo.EnsureCcw(new List<V2> { p0, p1, p1 + perp * thick, p0 + perp * thick });
                var clipped = Geo.ClipConvex(band, c.Region);
                // Bands are layer 1 at height 0.6, which separates them from the layer-0 hole
                // layer.
                if (clipped.Count >= 3) c.R.Solids.Add(new LabPiece(clipped, 0.6, 1));
            }
        }

        private static bool InsideRegion(Ctx c, List<V2> p)
        {
            // A small tolerance lets vertices lying exactly on the margin line count as inside.
            const double eps = 1e-9;
            foreach (var t in p)
                if (t.X < c.M - eps || t.Y < c.M - eps || t.X > c.S.Width - c.M + eps || t.Y > c.S.Height - c.M + eps)
                    return false;
            return true;
        }

        /// <summary>三角网格：交错正反三角形孔，按场缩放。</summary>
        private static void ShadowMap(Ctx c)
        {
            // s is the triangle side, h its height and amp its inradius s/(2√3).
            double s = c.Cell, h = s * Math.Sqrt(3) / 2, amp = s / (2 * Math.Sqrt(3));
            // Scaling about the centroid by k moves each edge inward by amp·(1−k), so this k
            // leaves half a rib on each side; for s = 0.5 and rib 0.05 it is about 0.827.
            double maxScale = Math.Max(0, (amp - c.Rib / 2) / amp);
            // Columns step by half a side because upright and inverted triangles alternate along a
            // row.
            int rows = (int)(c.S.Height / h) + 2, cols = (int)(c.S.Width / (s / 2)) + 3;
            for (int i = 0; i < rows; i++)
                for (int j = -1; j < cols; j++)
                {
                    double x = j * s / 2, y = i * h;
                    // An odd i+j gives a triangle pointing down, an even one a triangle pointing
                    // up, so neighbours share edges.
                    var tri = ((i + j) & 1) != 0
                        ? new List<V2> { new(x, y + h), new(x + s / 2, y), new(x + s, y + h) }
                        : new List<V2> { new(x, y), new(x + s, y), new(x + s / 2, y + h) };
                    tri = Geo.EnsureCcw(tri);
                    // Only triangles fully inside the margin are used; partial ones at the edge
                    // are dropped rather than clipped.
                    if (!InsideRegion(c, tri)) continue;
                    var ctr = Geo.Centroid(tri);
                    // Hole scale runs from 8% to 100% of maxScale with the mixed field.
                    double sc = 0.08 + 0.92 * c.Mix(ctr);                // 场调制：均匀场 = 全局 0.5
                    var hole = Geo.Scale(tri, ctr, maxScale * sc);
                    c.R.Holes.Add(new LabPiece(hole, 1, 0));
                }
        }

        /// <summary>形状包络半径：u=0 方形（×0.86），u=0.5 圆，u=1 内凹超椭圆（指数 0.55）。</summary>
        internal static double MorphRadius(double th, double u)
        {
            // Returns a radius multiplier for direction th: square for u = 0, circle for u = 0.5,
            // concave superellipse for u = 1, blended linearly in between.
            double c = Math.Abs(Math.Cos(th)), sn = Math.Abs(Math.Sin(th));
            // At 45° the square radius is √2 × 0.86 ≈ 1.216; along the axes it is 0.86.
            double r0 = (1 / Math.Max(c, sn)) * 0.86;                      // u=0 方形
            double rd = 1;                                                 // u=0.5 圆
            // The power 1.8181… is 1/0.55, which gives the superellipse radius; it is 1 along the
            // axes and about 0.40 at 45°.
            double r1 = Math.Min(1, 1 / Math.Pow(Math.Pow(c, 0.55) + Math.Pow(sn, 0.55), 1.8181818181818181));   // u=1 超椭圆
            // u = 0.25 lies halfway between the square and the circle.
            return u < 0.5 ? r0 + (rd - r0) * (u * 2) : rd + (r1 - rd) * ((u - 0.5) * 2);
        }

        private static void ShapeMorph(Ctx c)
        {
            // The radius limit leaves a rib between neighbouring cells plus an 8% reserve.
            double cell = c.Cell, maxR = (cell - c.Rib) / 2 * 0.92;
            // Centres step by one cell and are kept only where the whole cell fits inside the
            // margin; the 1e-9 absorbs rounding in the loop sum.
            for (double cy = c.M + cell / 2; cy <= c.S.Height - c.M - cell / 2 + 1e-9; cy += cell)
                for (double cx = c.M + cell / 2; cx <= c.S.Width - c.M - cell / 2 + 1e-9; cx += cell)
                {
                    var p = new V2(cx, cy);
                    // The raw field value, not the mix, chooses the shape at each centre.
                    double u = c.At(p);
                    // V scales every shape from 55% to 100% of maxR.
                    double r = 0.55 + 0.45 * c.V;
                    // 20 or 48 vertices per outline depending on detail.
                    int n = c.S.LowDetail ? 20 : 48;
                    var pts = new List<V2>(n);
                    for (int k = 0; k < n; k++)
                    {
                        double th = 2 * Math.PI * k / n;
                        // 半径不超过外接方形
                        pts.Add(p + V2.FromAngle(th)
                            * (maxR * r * Math.Min(1 / Math.Max(Math.Abs(Math.Cos(th)), Math.Abs(Math.Sin(th))), MorphRadius(th, u))));
                    }
                    c.R.Holes.Add(new LabPiece(pts, 1, 0));
                }
        }

        /// <summary>随机紧密堆积圆孔：半径随场在 minR~maxR 间变化，圆间净距 ≥ rib。</summary>
        private static void CirclePacking(Ctx c)
        {
            // The largest circle fills a cell diameter.
            double maxR = c.Cell / 2;
            // The smallest radius is 53% of maxR at V = 0 and 8% at V = 1, but never below 0.033.
            double minR = Math.Max(0.033, maxR * (0.08 + 0.45 * (1 - c.V)));
            double gap = c.Rib, M = c.M, minx = M, miny = M, maxx = c.S.Width - M, maxy = c.S.Height - M;
            // Buckets of 2·maxR + gap are wide enough that any circle too close to a candidate has
            // its centre in the candidate's own bucket or one next to it.
            double cell = maxR * 2 + gap;
            int gx = (int)Math.Ceiling((maxx - minx) / cell) + 1, gy = (int)Math.Ceiling((maxy - miny) / cell) + 1;
            var grid = new List<int>[gx, gy];
            var circles = new List<(V2 C, double R)>();
            // The dart budget grows with area over minR², capped at 600,000 tries.
            long budget = Math.Min(600_000, (long)((maxx - minx) * (maxy - miny) / (minR * minR) * 6) + 5000);
            int miss = 0;
            // Random darts stop when the budget is spent, MaxPieces circles exist, or too many
            // consecutive placements are rejected.
            for (long t = 0; t < budget && circles.Count < c.S.MaxPieces; t++)
            {
                var p = new V2(minx + c.Rng.NextDouble() * (maxx - minx), miny + c.Rng.NextDouble() * (maxy - miny));
                // The radius at the dart point follows the field, from minR to maxR.
                double rr = minR + (maxR - minR) * c.At(p);
                // Darts whose circle would cross the inner rectangle are skipped without counting
                // as a miss.
                if (p.X - rr < minx || p.Y - rr < miny || p.X + rr > maxx || p.Y + rr > maxy) continue;
                int hx = (int)((p.X - minx) / cell), hy = (int)((p.Y - miny) / cell);
                bool ok = true;
                for (int i = Math.Max(0, hx - 1); i <= Math.Min(gx - 1, hx + 1) && ok; i++)
                    for (int j = Math.Max(0, hy - 1); j <= Math.Min(gy - 1, hy + 1) && ok; j++)
                        if (grid[i, j] is { } bucket)
                            foreach (int ci in bucket)
                            {
                                var o = circles[ci]; double d = rr + o.R + gap;
                                // Squared centre distance is compared with the squared required
                                // spacing, avoiding a square root.
                                var dv = o.C - p; if (dv.Dot(o.C - p) < d * d) { ok = false; break; }
                            }
                // 40,000 rejected darts in a row end the packing early.
                if (!ok) { if (++miss > 40_000) break; continue; }
                miss = 0;
                (grid[hx, hy] ??= new List<int>()).Add(circles.Count);
                circles.Add((p, rr));
            }
            foreach (var (C, R) in circles)
                c.R.Holes.Add(new LabPiece(Geo.Circle(C, R, CircleSegments(R, c.S.LowDetail)), 1, 0));
        }

        /// <summary>圆的近似段数：按弦高容差计算，并限定上下限。</summary>
        internal static int CircleSegments(double r, bool lowDetail)
        {
            // Tolerance is the allowed chord sag; low detail allows twice as much.
            double tol = lowDetail ? 0.008 : 0.004;
            // Circles no larger than the tolerance get a hexagon.
            if (r <= tol) return 6;
            // A chord of angle 2·acos(1 − tol/r) sags by tol; for r = 0.1 and tol 0.004 that gives
            // ceil(π/0.284) = 12 segments.
            int need = (int)Math.Ceiling(Math.PI / Math.Acos(1 - tol / r));
            // Counts are clamped to 8..16 in low detail and 10..28 otherwise.
            return lowDetail ? Math.Max(8, Math.Min(16, need)) : Math.Max(10, Math.Min(28, need));
        }

        /// <summary>等高线槽：沿场的等高线切段加宽成槽，槽宽受局部梯度限制以保证相邻槽间距。</summary>
        private static void ContourSlots(Ctx c)
        {
            // Field sample spacing is a sixth of a cell, but never finer than 1/400 of the longer
            // side; for width 10 and cell 0.5 it is about 0.083.
            double spacingF = Math.Max(c.Cell / 6.0, Math.Max(c.S.Width, c.S.Height) / 400);
            double blockM = c.M;                                     // 场采样网格的起点
            // Samples start at the margin and cover the inner region.
            int nx = (int)((c.S.Width - 2 * c.M) / spacingF) + 1, ny = (int)((c.S.Height - 2 * c.M) / spacingF) + 1;
            var grid = new double[nx, ny];
            double gMin = double.MaxValue, gMax = double.MinValue;
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                {
                    double v = c.F(blockM + i * spacingF, blockM + j * spacingF);
                    grid[i, j] = v; gMin = Math.Min(gMin, v); gMax = Math.Max(gMax, v);
                }
            // A flat field has no contours, so nothing is produced.
            if (gMax - gMin < 1e-6) return;
            double slope = 0; int cnt = 0;
            // Mean gradient magnitude comes from central differences at every second interior
            // sample.
            for (int i = 1; i < nx - 1; i += 2)
                for (int j = 1; j < ny - 1; j += 2)
                {
                    double gx = (grid[i + 1, j] - grid[i - 1, j]) / (2 * spacingF), gy = (grid[i, j + 1] - grid[i, j - 1]) / (2 * spacingF);
                    slope += Math.Sqrt(gx * gx + gy * gy); cnt++;
                }
            // Grids too small for interior samples fall back to the field range over the panel
            // size.
            double meanSlope = cnt > 0 ? slope / cnt : (gMax - gMin) / Math.Max(c.S.Width, c.S.Height);
            // Levels are first spaced so that adjacent contours lie about 0.8 cell apart on
            // average.
            double contourInterval = Math.Max(1e-6, meanSlope * c.Cell * 0.8);
            // The count is kept between 4 and 90 levels.
            int nLevels = Math.Max(4, Math.Min(90, (int)((gMax - gMin) / contourInterval) - 1));
            // The interval is then recomputed so the levels split the range evenly; for a range of
            // 0..1 and 4 levels they are 0.2, 0.4, 0.6 and 0.8.
            contourInterval = (gMax - gMin) / (nLevels + 1);
            double slotBase = Math.Max(c.Rib, c.Cell * 0.14), minFeat = Math.Max(c.Rib * 2, 0.10);
            double chunk = c.Cell * 3.5;
            for (int ai = 1; ai <= nLevels; ai++)
            {
                double level = gMin + ai * contourInterval;
                // Base slot width grows from 45% of slotBase at the lowest level toward 135% at
                // the top when V = 1.
                double baseW = slotBase * (0.45 + 0.90 * c.V * ai / nLevels);     // 槽宽随等高线层级增加
                // Traced contours are given in panel coordinates through the grid origin and
                // spacing.
                foreach (var line0 in Contours.Trace(grid, blockM, blockM, spacingF, level))
                {
                    // Points closer than 0.7 of the sample spacing are thinned before chopping.
                    var line = Resample(line0, spacingF * 0.7);
                    if (line.Count < 2) continue;
                    // Each contour is cut into runs of about 3.5 cells, separated by gaps of at
                    // least minFeat.
                    foreach (var seg in Chop(line, chunk, minFeat))
                    {
                        double wMax = baseW;
                        foreach (var q in seg)
                        {
                            // The gradient is sampled again at every slot point so the width
                            // follows the local steepness.
                            double gx = (c.F(q.X + spacingF, q.Y) - c.F(q.X - spacingF, q.Y)) / (2 * spacingF), gy = (c.F(q.X, q.Y + spacingF) - c.F(q.X, q.Y - spacingF)) / (2 * spacingF);
                            double gl = Math.Sqrt(gx * gx + gy * gy);
                            // The gap between adjacent contours is about interval/gradient; the
                            // width is limited to 55% of that minus one rib.
                            if (gl > 1e-9) wMax = Math.Min(wMax, 0.55 * contourInterval / gl - c.Rib);    // 相邻等高线间保留 rib
                        }
                        // Slots narrower than 0.02 or 40% of a rib are dropped.
                        if (wMax < Math.Max(0.02, c.Rib * 0.4)) continue;
                        var hole = Geo.Thicken(seg, wMax);
                        // Four points are needed for a thickened strip to be kept.
                        if (hole.Count >= 4) c.R.Holes.Add(new LabPiece(hole, 1, 0));
                    }
                }
            }
        }

        private static List<V2> Resample(List<V2> line, double minStep)
        {
            // The first point is always kept, and each later point only if it lies at least
            // minStep from the last kept one.
            var res = new List<V2>();
            foreach (var q in line)
                if (res.Count == 0 || (q - res[res.Count - 1]).Length >= minStep) res.Add(q);
            // A line that collapses to one point keeps its original last point, so any input with
            // two or more points returns at least two.
            if (res.Count == 1 && line.Count > 1) res.Add(line[line.Count - 1]);
            return res;
        }

        /// <summary>按累计长度切段；每段之后跳过 bridge 长度再开新段，末段不足 bridge 则丢弃。</summary>
        private static IEnumerable<List<V2>> Chop(List<V2> line, double chunk, double bridge)
        {
            // cur is the run being built, run its length, and acc the gap length covered while
            // bridging.
            var cur = new List<V2> { line[0] }; double run = 0; bool bridging = false; double acc = 0;
            for (int i = 1; i < line.Count; i++)
            {
                double len = (line[i] - line[i - 1]).Length;
                if (bridging)                          // 间隔中：累计超过 bridge 才开下一段
                {
                    acc += len;
                    // Once the gap reaches bridge, the next run starts at the current point.
                    if (acc >= bridge) { bridging = false; cur = new List<V2> { line[i] }; run = 0; }
                    continue;
                }
                cur.Add(line[i]); run += len;
                // A run is emitted as soon as it reaches chunk length, so runs may overshoot chunk
                // by one step.
                if (run >= chunk)
                {
                    if (cur.Count >= 2) yield return cur;
                    bridging = true; acc = 0;
                }
            }
            // The final run is kept only if it is not inside a gap and is longer than bridge.
            if (!bridging && cur.Count >= 2 && run > bridge) yield return cur;
        }

        // ─────────────────────── 大格图案 ───────────────────────

        /// <summary>Truchet 四分之一圆弧带：每格两段弧，朝向随场随机翻转，否则按棋盘交替。</summary>
        private static void Truchet(Ctx c)
        {
            // Band width is r·(0.10 + 0.16V), at least one rib, and at most 0.45r minus a rib; for
            // r = 1, rib 0.05 and V = 0.5 it is 0.18.
            double r = c.Cell, rTile = Math.Min(r * 0.45 - c.Rib, Math.Max(c.Rib, r * (0.10 + 0.16 * c.V)));
            // A band of 0.01 or less would be too thin, so no tiles are drawn.
            if (rTile <= 0.01) return;
            // Arcs centred on tile corners with radius r/2 meet the edge midpoints, so bands
            // connect across tiles; with the 0.18 width the inner and outer radii are 0.41 and
            // 0.59.
            double pitch = r / 2, rIn = pitch - rTile / 2, rOut = pitch + rTile / 2;
            // Trimming each end by this angle on the inner radius pulls arc ends back about half a
            // rib plus 0.005 from the shared edge.
            double halfC = c.Rib / 2 + 0.005, aTan = halfC / rIn;
            for (double g = c.M; g + r <= c.S.Height - c.M + 1e-9; g += r)
                for (double x = c.M; x + r <= c.S.Width - c.M + 1e-9; x += r)
                {
                    // Integer tile indices drive the checkerboard fallback.
                    int i = (int)Math.Round((x - c.M) / r), j = (int)Math.Round((g - c.M) / r);
                    double f = c.At(new V2(x + r / 2, g + r / 2));
                    // With probability f·(0.3 + 0.7V) the orientation is a coin toss; otherwise it
                    // alternates by i + j parity.
                    bool flip = (c.Rng.NextDouble() < f * (0.3 + 0.7 * c.V)) ? c.Rng.NextDouble() < 0.5 : ((i + j) & 1) == 0;
                    // flip：以 SW、NE 角为圆心；否则以 SE、NW 角为圆心。
                    // 弧段两端各收 aTan，使相邻格的弧之间留出 rib。
                    (V2, double)[] sc = flip
                        ? new[] { (new V2(x, g), 0.0), (new V2(x + r, g + r), Math.PI) }
                        : new[] { (new V2(x + r, g), Math.PI / 2), (new V2(x, g + r), -Math.PI / 2) };
                    foreach (var (C, th0) in sc)
                        c.R.Holes.Add(new LabPiece(Geo.ArcBand(C, rIn, rOut, th0 + aTan, th0 + Math.PI / 2 - aTan, c.S.LowDetail ? 5 : 10), 1, 0));
                }
        }

        /// <summary>流向槽：泊松锚点按随机顺序放置胶囊槽，方向在驱动点附近绕行、远处趋向主方向；网格桶保证槽间净距 ≥ rib。</summary>
        private static void FlowSlots(Ctx c)
        {
            // The driver point is given as fractions of width and height.
            var driver = new V2(c.S.DriverX * c.S.Width, c.S.DriverY * c.S.Height);
            var baseDir = V2.FromAngle(c.S.DriverAngleDeg * Math.PI / 180);
            double diag = Math.Sqrt(c.S.Width * c.S.Width + c.S.Height * c.S.Height);
            double spacing = c.Cell * 0.32;
            var anchors = Sampler.Poisson(c.Rng, c.M, c.M, c.S.Width - c.M, c.S.Height - c.M,
                _ => spacing, spacing * 0.999, spacing, c.S.MaxPieces * 3);
            var slots = new List<(V2 A, V2 B, double W)>();
            double bucketSize = c.Cell * 1.2;
            int gx = (int)(c.S.Width / bucketSize) + 2, gy = (int)(c.S.Height / bucketSize) + 2;
            var grid = new List<int>[gx, gy];
            // Anchors are visited in a random order so no area fills first by position.
            foreach (var p in anchors.OrderBy(_ => c.Rng.Next()))
            {
                double v = c.Mix(p);
                var rel = p - driver;
                double dist = rel.Length + 1e-9;
                // The near weight is 1 at the driver and 0.368 at 35% of the diagonal away.
                double near = Math.Exp(-dist / (0.35 * diag));
                // Near the driver the direction follows the unit tangent around it; far away it
                // follows the base direction.
                var dir = (rel.Perp * (1 / dist) * near + baseDir * (1 - near)).Normalized();
                // Slot length runs 0.3..1.0 cells and width 0.8..1.4 of the base width with the
                // mixed field.
                double len = c.Cell * (0.3 + 0.7 * v), w = Math.Max(c.Rib, c.Cell * 0.1) * (0.8 + 0.6 * v);
                var a = p - dir * (len / 2);
                var b = p + dir * (len / 2);
                // The segment's bounding box, padded by w, must stay inside the margin.
                if (Math.Min(a.X, b.X) - w < c.M || Math.Min(a.Y, b.Y) - w < c.M || Math.Max(a.X, b.X) + w > c.S.Width - c.M || Math.Max(a.Y, b.Y) + w > c.S.Height - c.M) continue;
                // Slots are bucketed by anchor point, and only the 3×3 buckets around the anchor
                // are checked.
                int hx = (int)(p.X / bucketSize), hy = (int)(p.Y / bucketSize);
                bool ok = true;
                for (int i = Math.Max(0, hx - 1); i <= Math.Min(gx - 1, hx + 1) && ok; i++)
                    for (int j = Math.Max(0, hy - 1); j <= Math.Min(gy - 1, hy + 1) && ok; j++)
                        if (grid[i, j] is { } bucket)
                            foreach (int k in bucket)
                            {
                                var o = slots[k];
                                // Segment distance below the two half-widths plus a rib means the
                                // slots would come closer than a rib.
                                if (Geo.SegSegDist(a, b, o.A, o.B) < (w + o.W) / 2 + c.Rib) { ok = false; break; }
                            }
                if (!ok) continue;
                (grid[hx, hy] ??= new List<int>()).Add(slots.Count);
                slots.Add((a, b, w));
                // Placement stops once MaxPieces slots are accepted.
                if (slots.Count >= c.S.MaxPieces) break;
            }
            foreach (var (a, b, w) in slots)
                c.R.Holes.Add(new LabPiece(Geo.Capsule(a, b, w, c.S.LowDetail ? 3 : 6), 1, 0));
        }

        /// <summary>六边形虹膜：外六边形内开旋转的内六边形孔，开口大小与旋转随场变化，内外顶点连样线。</summary>
        private static void IrisHex(Ctx c)
        {
            // s is the hexagon circumradius; √3·s is both the width across flats and the
            // horizontal pitch.
            double s = c.Cell / 2, tileCircum = Math.Sqrt(3) * s;
            double rOut = s * Math.Cos(Math.PI / 6);            // 外六边形内切半径
            int rows = (int)(c.S.Height / (1.5 * s)) + 3, cols = (int)(c.S.Width / tileCircum) + 3;
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    // Odd rows shift half a pitch and rows are 1.5·s apart, starting at the
                    // margin.
                    var ctr = new V2(c.M + j * tileCircum + ((i & 1) == 1 ? tileCircum / 2 : 0), c.M + i * 1.5 * s);
                    var outer = Geo.RegularPolygon(ctr, s, 6, Math.PI / 6);
                    // Only hexagons fully inside the margin are used.
                    if (!InsideRegion(c, outer)) continue;
                    double f = c.Mix(ctr);
                    // The inner radius runs from 7% to 100% of the apothem minus half a rib.
                    double ri = Math.Max(0, rOut - c.Rib / 2) * (0.07 + 0.93 * f);        // 场调制虹膜开合：均匀场 = 全局 0.5
                    // Rotation goes from 0 at f = 1 to 60° at f = 0; 60° is a full hexagon
                    // symmetry step.
                    double rot = (1 - f) * Math.PI / 3;         // 场越低旋转越大
                    var inner = Geo.RegularPolygon(ctr, ri, 6, Math.PI / 6 + rot);
                    c.R.Holes.Add(new LabPiece(inner, 1, 0));
                    // Inner and outer vertices are paired by index, giving six guide lines per
                    // tile.
                    for (int k = 0; k < 6; k++) c.R.SwatchLines.Add((inner[k], outer[k]));  // 内外顶点连线
                }
        }

        // ─────────────────────── 盲文 ───────────────────────

        private static readonly Dictionary<char, string> BrailleMap = new()
        {
            ['a'] = "1", ['b'] = "12", ['c'] = "14", ['d'] = "145", ['e'] = "15",
            ['f'] = "124", ['g'] = "1245", ['h'] = "125", ['i'] = "24", ['j'] = "245",
            ['k'] = "13", ['l'] = "123", ['m'] = "134", ['n'] = "1345", ['o'] = "135",
            ['p'] = "1234", ['q'] = "12345", ['r'] = "1235", ['s'] = "234", ['t'] = "2345",
            ['u'] = "136", ['v'] = "1236", ['w'] = "2456", ['x'] = "1346", ['y'] = "13456",
            ['z'] = "1356", [' '] = "", ['.'] = "346", [','] = "2", ['!'] = "136",
            ['?'] = "134", ['-'] = "36", ['\''] = "3",
        };

        private static IEnumerable<string> BrailleCells(string text)
        {
            // Tracks whether a number run is open so the 3456 sign is emitted only once per run of
            // digits.
            bool num = false;
            foreach (char ch in text.ToLowerInvariant())
            {
                if (char.IsDigit(ch))
                {
                    if (!num) { yield return "3456"; num = true; }
                    // Digits reuse letters a–j: '1' maps to index 0, 'a', and '0' maps to index 9,
                    // 'j'.
                    yield return BrailleMap[(char)('a' + (ch - '0' + 9) % 10)];
                    continue;
                }
                // Any non-digit ends the number run.
                num = false;
                // Characters missing from the map become empty cells, the same as spaces.
                yield return BrailleMap.TryGetValue(ch, out var d) ? d : "";
            }
        }

        private static void Braille(Ctx c)
        {
            // Two trailing spaces separate the text from its repetition when cells wrap.
            var cells = BrailleCells((string.IsNullOrWhiteSpace(c.S.Text) ? PatternLabCatalog.BraillePlaceholder : c.S.Text.Trim()) + "  ").ToList();
            // If every cell is empty no dots exist, so nothing is drawn.
            if (cells.All(string.IsNullOrEmpty)) return;
            // Dot pitch is cell/2.4, and rows of cells are four dot pitches apart.
            double cell = c.Cell, dx = cell / 2.4, dy = 4 * dx;
            double rMin = dx * 0.38 * (0.75 + 0.25 * c.V);      // 凸点半径
            double rDot = dx * 0.10;                             // 非凸点位的小孔半径
            // Whole cells only; the leftover space is split equally on both sides.
            int cols = (int)((c.S.Width - 2 * c.M) / cell), rows = (int)((c.S.Height - 2 * c.M) / dy);
            if (cols < 1 || rows < 1) return;
            // Centres the grid horizontally and the two dot columns within each cell.
            double x0 = c.M + (c.S.Width - 2 * c.M - cols * cell) / 2 + (cell - dx) / 2;
            // The top dot row is placed so the grid is centred vertically, with rows laid out
            // downward.
            double yTop = c.S.Height - c.M - (c.S.Height - 2 * c.M - rows * dy) / 2 - (dy - 2 * dx) / 2;
            int ci = 0;
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    // Cells are reused cyclically when the text is shorter than the grid.
                    string cl = cells[ci++ % cells.Count];
                    for (int n = 1; n <= 6; n++)
                    {
                        // Dots 1–3 fall in the left column and 4–6 in the right, one dot pitch
                        // apart in each direction.
                        int col = n > 3 ? 1 : 0, row = (n - 1) % 3;
                        var pos = new V2(x0 + j * cell + col * dx, yTop - i * dy - row * dx);
                        bool raised = cl.IndexOf((char)('0' + n)) >= 0;
                        double rr = raised ? rMin : rDot;
                        // Dots under 0.012 radius are skipped, so cells below about 0.29 lose the
                        // small unraised dots.
                        if (rr < 0.012) continue;
                        c.R.Holes.Add(new LabPiece(Geo.Circle(pos, rr, raised ? c.S.LowDetail ? 10 : 20 : 6), 1, 0));
                    }
                }
        }

        /// <summary>像素消散：方格实体块，按场概率剔除，并随机旋转、缩小与降低高度。</summary>
        private static void PixelDissolve(Ctx c)
        {
            // step is the largest square side that still leaves a rib between cells.
            double cell = c.Cell, step = cell - c.Rib;
            for (double y = c.M; y + cell <= c.S.Height - c.M + 1e-9; y += cell)
                for (double x = c.M; x + cell <= c.S.Width - c.M + 1e-9; x += cell)
                {
                    var cp = new V2(x + cell / 2, y + cell / 2);
                    double f = c.At(cp);
                    // Smoothstep of the field times 0.97·(0.3 + 0.7V) is the removal chance, so
                    // even f = 1 keeps at least 3% of squares.
                    double dis = f * f * (3 - 2 * f) * 0.97 * (0.3 + 0.7 * c.V);
                    if (c.Rng.NextDouble() < dis) continue;
                    // The random tilt scales with the field, reaching ±40° at f = 1.
                    double jt = f * (c.Rng.NextDouble() * 2 - 1) * 40 * Math.PI / 180;   // 旋转扰动（≤±40°）
                    // Squares shrink randomly by up to 55% of f.
                    double scale = 1 - 0.55 * f * c.Rng.NextDouble();                    // 随机缩小
                    // A square of side horn tilted by jt spans horn·(|cos| + |sin|), so this cap
                    // keeps the span within step; at 30° it is step/1.366.
                    double horn = Math.Min(step * scale, step / (Math.Abs(Math.Cos(jt)) + Math.Abs(Math.Sin(jt))));  // 旋转后仍不超出 cell-rib
                    var solid = Geo.Rect(cp.X - horn / 2, cp.Y - horn / 2, cp.X + horn / 2, cp.Y + horn / 2);
                    // Height drops randomly by up to 35% of f.
                    double boxH = 1 - 0.35 * f * c.Rng.NextDouble();
                    c.R.Solids.Add(new LabPiece(Geo.Rotate(solid, cp, jt), boxH, 0));
                }
        }

        /// <summary>编织：沿 45° 方向排布的方块与经纬条带，按奇偶交替决定上下层高度。</summary>
        private static void Woven(Ctx c)
        {
            // b is the lattice pitch along the diagonal axes, and d the crossing-block size,
            // 45%–70% of b by V.
            double b = c.Cell, d = b * (0.45 + 0.25 * c.V);
            double over = 1, under = 0.6;
            var ea = V2.FromAngle(Math.PI / 4);
            var eb = V2.FromAngle(Math.PI - Math.PI / 4);
            var o = new V2(c.S.Width / 2, c.S.Height / 2);
            // Builds a parallelogram from coordinate ranges on the two diagonal axes around the
            // panel centre.
            List<V2> Quad(double a0, double a1, double b0, double b1) => new List<V2>
                { o + ea * a0 + eb * b0, o + ea * a1 + eb * b0, o + ea * a1 + eb * b1, o + ea * a0 + eb * b1 };
            // Lattice parity decides whether a strip half lies over or under.
            static bool A(int q, int r) => ((q + r) & 1) == 0;
            // R lattice steps reach past the half-diagonal, so the rotated lattice covers the
            // panel.
            int R = (int)((Math.Sqrt(c.S.Width * c.S.Width + c.S.Height * c.S.Height) / 2 + b) / b) + 1;
            for (int i = -R; i <= R; i++)
                for (int j = -R; j <= R; j++)
                {
                    double x = i * b, y = j * b;
                    // Each lattice point emits its d×d crossing block at full height.
                    TryEmit(c, Quad(x, x + d, y, y + d), over);
                    double xm = (x + d + (i + 1) * b) / 2;
                    // The strip along the first axis is split at its midpoint, and each half takes
                    // the parity of the lattice point it touches.
                    TryEmit(c, Quad(x + d, xm, y, y + d), A(i, j) ? over : under);
                    TryEmit(c, Quad(xm, (i + 1) * b, y, y + d), A(i + 1, j) ? over : under);
                    double ym = (y + d + (j + 1) * b) / 2;
                    // Strips along the second axis use the opposite parity, so they pass under
                    // where the first-axis strips pass over.
                    TryEmit(c, Quad(x, x + d, y + d, ym), A(i, j) ? under : over);
                    TryEmit(c, Quad(x, x + d, ym, (j + 1) * b), A(i, j + 1) ? under : over);
                }
        }

        private static void TryEmit(Ctx c, List<V2> p, double boxH)
        {
            // Pieces are clipped to the inner region, and those under 0.0015 area are dropped.
            var clipped = Geo.ClipConvex(Geo.EnsureCcw(p), c.Region);
            if (clipped.Count >= 3 && Math.Abs(Geo.SignedArea(clipped)) > 0.0015) c.R.Solids.Add(new LabPiece(clipped, boxH, 0));
        }

        /// <summary>生成后清理：去除过短边与过小片、校验在面内且避开开口，必要时去重叠并按上限截断。</summary>
        private static void Finish(Ctx c)
        {
            var s = c.S;
            const double minEdge = 0.010;
            const double minArea = 0.0012;
            // Holes must keep at least 0.02, or three quarters of a rib, from the outer boundary.
            double edgeMargin = Math.Max(0.02, c.Rib * 0.75);
            // Self-intersection and overlap checks run only for the contour-slot pattern.
            bool needOverlapCheck = s.Pattern == PatternLabCatalog.LeafFall;

            List<LabPiece> Filter(List<LabPiece> list, bool isHole)
            {
                var res = new List<LabPiece>(list.Count);
                foreach (var h in list)
                {
                    // Points are made counter-clockwise and edges under 0.010 removed before the
                    // area and fit checks.
                    var p = Geo.Clean(Geo.EnsureCcw(h.Pts), minEdge);
                    if (p.Count < 3) continue;
                    if (Math.Abs(Geo.SignedArea(p)) < minArea) continue;
                    if (needOverlapCheck && !IsSimple(p)) continue;    // 自交片丢弃
                    // Solids get zero margin and may touch the outer boundary.
                    if (!FitsFace(s, p, isHole ? edgeMargin : 0)) continue;
                    // Each kept piece's points are replaced by their cleaned copy.
                    h.Pts = p;
                    res.Add(h);
                }
                return res;
            }

            c.R.Holes = Filter(c.R.Holes, true);
            c.R.Solids = Filter(c.R.Solids, false);
            if (needOverlapCheck) c.R.Holes = DropOverlaps(c.R.Holes, Math.Max(0.006, c.Rib * 0.4));
            // Counts pieces over MaxPieces separately for holes and solids before the lists are
            // cut.
            c.R.OmittedAtLimit = Math.Max(0, c.R.Holes.Count - s.MaxPieces) + Math.Max(0, c.R.Solids.Count - s.MaxPieces);
            // Pieces past the cap are dropped in list order, so earlier pieces are kept.
            if (c.R.Holes.Count > s.MaxPieces) c.R.Holes = c.R.Holes.Take(s.MaxPieces).ToList();
            if (c.R.Solids.Count > s.MaxPieces) c.R.Solids = c.R.Solids.Take(s.MaxPieces).ToList();
        }

        /// <summary>片是否落在面内：顶点在外边界内（洞口需留 margin），不包住外边界顶点、不跨边界，且与开口保持间距。</summary>
        private static bool FitsFace(LabSettings s, List<V2> p, double margin)
        {
            // The outer-boundary tests apply only when an outline with at least three points is
            // given.
            if (s.Outer != null && s.Outer.Count >= 3)
            {
                // Every vertex must lie inside the outline and, for holes, at least margin from
                // its edges.
                foreach (var t in p) if (!Geo.PointInPolygon(t, s.Outer) || (margin > 0 && Geo.DistToPolygonEdges(t, s.Outer) < margin)) return false;
                foreach (var q in s.Outer) if (Geo.PointInPolygon(q, p)) return false;   // 片包住外边界顶点
                if (Geo.CrossesContour(p, s.Outer)) return false;   // 片的边跨过外边界
            }
            // Openings are kept clear unless the settings say pieces may cover them.
            if (s.Openings != null && !s.CoversOpenings)
                foreach (var op in s.Openings)
                {
                    if (op.Count < 3) continue;
                    var bo = Geo.Bounds(op); var bp = Geo.Bounds(p);
                    // The gap to an opening is at least 0.02 even for solids.
                    double gap = Math.Max(margin, 0.02);
                    // A bounding-box test skips the exact gap check for openings clearly far away.
                    if (bp.minX > bo.maxX + gap || bp.maxX < bo.minX - gap || bp.minY > bo.maxY + gap || bp.maxY < bo.minY - gap) continue;
                    if (Geo.PolygonGap(p, op) < gap) return false;
                }
            return true;
        }

        /// <summary>非相邻边不相交（简单多边形）。</summary>
        private static bool IsSimple(List<V2> p)
        {
            // Tests every pair of non-adjacent edges, so the cost is quadratic in the vertex
            // count.
            int n = p.Count;
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                {
                    // The first and last edges share a vertex, so that pair is skipped like other
                    // neighbours.
                    if (i == 0 && j == n - 1) continue;
                    if (Geo.SegmentsIntersect(p[i], p[(i + 1) % n], p[j], p[(j + 1) % n])) return false;
                }
            return true;
        }

        /// <summary>按网格桶去除与已保留片间距不足的片，先到先留。</summary>
        private static List<LabPiece> DropOverlaps(List<LabPiece> holes, double gap)
        {
            var kept = new List<LabPiece>();
            var bbs = new List<(double minX, double minY, double maxX, double maxY)>();
            // Unit-size buckets; each kept piece is registered in every bucket its gap-padded
            // bounds touch.
            double cell = 1.0;
            var grid = new Dictionary<(int, int), List<int>>();
            foreach (var h in holes)
            {
                var bb = Geo.Bounds(h.Pts);
                int i0 = (int)Math.Floor((bb.minX - gap) / cell), i1 = (int)Math.Floor((bb.maxX + gap) / cell);
                int j0 = (int)Math.Floor((bb.minY - gap) / cell), j1 = (int)Math.Floor((bb.maxY + gap) / cell);
                bool ok = true;
                // A piece registered in several buckets is compared only once per candidate.
                var checkedIdx = new HashSet<int>();
                for (int i = i0; i <= i1 && ok; i++)
                    for (int j = j0; j <= j1 && ok; j++)
                    {
                        if (!grid.TryGetValue((i, j), out var bucket)) continue;
                        foreach (int k in bucket)
                        {
                            if (!checkedIdx.Add(k)) continue;                  // 跨桶重复检查去重
                            var o = bbs[k];
                            // Bounding boxes that are apart by more than the gap skip the exact
                            // polygon gap test.
                            if (bb.maxX + gap < o.minX || bb.minX - gap > o.maxX || bb.maxY + gap < o.minY || bb.minY - gap > o.maxY) continue;
                            if (Geo.PolygonGap(h.Pts, kept[k].Pts) < gap) { ok = false; break; }
                        }
                    }
                // Pieces that come too close to a kept piece are dropped, so the earlier piece in
                // list order wins.
                if (!ok) continue;
                // The index is shared by the kept and bounds lists, so the buckets can find both.
                int idx = kept.Count;
                kept.Add(h); bbs.Add(bb);
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                        (grid.TryGetValue((i, j), out var b2) ? b2 : grid[(i, j)] = new List<int>()).Add(idx);
            }
            return kept;
        }
    }
}
