/*
 * Builds the panel geometry pieces for the kinetic generator. AddTriangle projects a triangle to
 * local 2D and, when a mask solid is set, tests it against the mask and splits partly covered
 * triangles until they are inside, outside or too deep. HexCells and RectCells lazily yield grid
 * cells that overhang the requested range. The small context classes carry the options, layout and
 * cage values that lambdas or helpers need. MeshBatch turns queued triangle lists into geometry
 * and falls back to building items one by one when a combined build fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using InvalidOperationException = System.InvalidOperationException;

namespace Tortabex
{
    public static partial class KineticGeneratorEngine
    {
        private sealed partial class Generation
        {
            /// <summary>
            /// A triangle whose extruded prism loses nothing to the mask is counted as omitted. One
            /// the mask removes entirely is kept. A partly covered one is halved at the midpoint of
            /// its longest side, down to depth 6, so one input can end as at most 64 pieces. Any
            /// exception other than RegenerationFailedException omits the triangle, and
            /// RegenerationFailedException propagates to the caller.
            /// </summary>
            internal void AddTriangle(XYZ a, XYZ b, XYZ c, int depth)
            {
                var poly = PatternLab.Geo.EnsureCcw(new List<PatternLab.V2>{ ToLocal(a), ToLocal(b), ToLocal(c) });
                // The area is compared with tolerance squared, so a tolerance of 0.01 drops
                // triangles with a local area of 0.0001 or less.
                if (PatternLab.Geo.SignedArea(poly) <= tolerance*tolerance) { omitted++; return; }
                if (mask != null)
                {
                    // The checks counter is shared across all calls, recursive ones included, so
                    // once MaxTrimChecks is exceeded every later masked triangle is omitted.
                    checks++; if (checks > MaxTrimChecks) { omitted++; return; }
                    try
                    {
                        using (var loop = CurveLoop.Create(new Curve[]{ Line.CreateBound(a,b), Line.CreateBound(b,c), Line.CreateBound(c,a) }))
                        using (var tri = GeometryCreationUtilities.CreateExtrusionGeometry(new[]{ loop }, basis.Normal, 1.0))
                        using (var cut = BooleanOperationsUtils.ExecuteBooleanOperation(tri, mask, BooleanOperationsType.Difference))
                        {
                            // The Difference result is the part of the prism outside the mask, so
                            // a volume above tolerance squared means the triangle is not fully
                            // covered.
                            if (cut.Volume > tolerance*tolerance)
                            {
                                // When the removed volume (prism minus remainder) is below
                                // tolerance, the mask does not touch the triangle, so it is
                                // omitted rather than split.
                                if (depth >= 6 || tri.Volume - cut.Volume <= tolerance*tolerance) { omitted++; return; }
                                var l1=a.DistanceTo(b); var l2=b.DistanceTo(c); var l3=c.DistanceTo(a);
                                // If b–c is longest, (a,b,c) becomes (b,c,a). Otherwise, if c–a is
                                // at least a–b, it becomes (c,a,b). Either way the longest side
                                // ends up as a–b, and the midpoint m is taken on that side.
                                if (l2>=l1 && l2>=l3) { var ta=a; a=b; b=c; c=ta; }
                                else if (l3>=l1) { var ta=a; a=c; c=b; b=ta; }
                                // rotation preserves the triangle winding while placing its longest side first
                                var m=(a+b)*0.5; AddTriangle(a,m,c,depth+1); AddTriangle(m,b,c,depth+1); return;
                            }
                        }
                    }
                    catch (Exception e) when(!(e is RegenerationFailedException)) { omitted++; return; }
                }
                triangles.Add(poly);
            }
            /// <summary>
            /// Gives the parameter along VAxis that reaches the level's elevation, measured from
            /// the basis origin. For example, an elevation of 10, origin Z of 4 and VAxis.Z of 0.5
            /// give 12.
            /// </summary>
            internal double LevelParameter(Level lv) { return (lv.ProjectElevation-basis.Origin.Z)/basis.VAxis.Z; }
            /// <summary>
            /// This is an even-odd test. A ring is a hole when its first vertex lies inside an odd
            /// number of the rings before it, so any enclosing ring must come earlier in ordered.
            /// </summary>
            internal bool IsHole(List<PatternLab.V2> r,int i){ return ordered.Take(i).Count(other=>PatternLab.Geo.PointInPolygon(r[0],other))%2==1; }
        }

        private sealed class ParentSlit
        {
            public double cs, sn;
            public List<List<PatternLab.V2>> loops;
            /// <summary>
            /// Rotates by minus the angle whose cosine is cs and sine is sn. With cs=0 and sn=1,
            /// (1,0) maps to (0,-1).
            /// </summary>
            internal PatternLab.V2 Rotate(PatternLab.V2 p) { return new PatternLab.V2(p.X*cs+p.Y*sn, -p.X*sn+p.Y*cs); }
            internal List<PatternLab.V2> RotateRing(List<PatternLab.V2> r) { return r.Select(Rotate).ToList(); }
            /// <summary>
            /// Uses the same even-odd rule as Generation.IsHole, but against the parent loops that
            /// precede index i.
            /// </summary>
            internal bool IsHole(List<PatternLab.V2> r,int i){ return loops.Take(i).Count(parent=>PatternLab.Geo.PointInPolygon(r[0],parent))%2==1; }
            internal List<PatternLab.V2> RotateTriangle(List<PatternLab.V2> t) { return t.Select(Rotate).ToList(); }
        }

        private sealed class QuadRegionSolidContext
        {
            public KineticGeneratorOptions options;
            public FaceLayout f;
            public PatternLab.PatternCage cage;

            /// <summary>
            /// Returns the first grid line at or below min that is aligned to the chosen start plus
            /// the offset. C# % keeps the dividend's sign, which the final branch handles. With
            /// min=2, start=min, an offset of 0.5 ft and period 3, extra is 0.5 and the result is
            /// -0.5, so lines fall at 2.5, 5.5 and so on. With start=0, extra is (0-2)%3 = -2 and
            /// the result is 0.
            /// </summary>
            public double GridStart(double min, double max, double offset, double period)
            {
                double start=options.GridOrigin==bva.epy.aLa()?0:options.GridOrigin==bva.epy.nV()?(min+max)/2:min;
                double extra=(start-min+CmToFt(offset))%period;
                return min+(extra>0?extra-period:extra);
            }

            public UV Warp(UV p) { return f.Warp(cage,p); }
        }

        private sealed class CellInset
        {
            public PanelCell cell;
            public double clearance;
            public List<PatternLab.V2> polygon;
            public QuadRegionSolidContext region;

            /// <summary>
            /// Scales a point toward the cell centre by clearance, so a value of 0.8 moves a point
            /// 1 ft from the centre to 0.8 ft. For one panel type only U is scaled and V is left
            /// unchanged.
            /// </summary>
            internal PatternLab.V2 Shrink(PatternLab.V2 p)
            {
                return new PatternLab.V2(cell.Center.U+(p.X-cell.Center.U)*clearance,
                    region.options.PanelType==bva.epy.aLj()?p.Y:cell.Center.V+(p.Y-cell.Center.V)*clearance);
            }
            /// <summary>
            /// Only an exact zero gap counts as touching, with no tolerance.
            /// </summary>
            internal bool Touches(List<PatternLab.V2> h) { return PatternLab.Geo.PolygonGap(h,polygon)==0d; }
        }

        private sealed class PointProbe
        {
            public PatternLab.V2 c;
            internal bool IsInside(List<PatternLab.V2> area) { return PatternLab.Geo.PointInPolygon(c,area); }
        }

        private sealed class PreviewSampler
        {
            public KineticGeneratorOptions options;
            public FaceLayout f;
            public double? sunlight;

            internal PreviewCellData ToPreview(PanelCell cell)
            {
                // Copies the cell's vertices, centre, lift and fragments as they are. The only
                // value computed here is the openness, which also uses the optional sunlight
                // value.
                return new PreviewCellData{VertsUV=cell.Verts, Center=cell.Center, Lift=cell.Lift, Fragments=cell.Fragments, OpenT=Openness(options,cell,f,sunlight)};
            }
            internal List<UV> ToFace(List<PatternLab.V2> a) { return a.Select(p=>f.FromFace(p)).ToList(); }
        }

        private sealed class CageMapper
        {
            public PatternLab.PatternCage cage;
            public FaceLayout f;
            public double w, h;

            /// <summary>
            /// cage.Map returns normalized coordinates, which are scaled by w and h from the face
            /// origin FU0/FV0 before being converted back to face UV.
            /// </summary>
            internal UV MapPoint(double s, double t)
            {
                var (a, b) = cage.Map(s,t);
                return f.FromFace(new PatternLab.V2(f.FU0+a*w, f.FV0+b*h));
            }
        }

        private sealed class CageRow
        {
            public double t;
            public CageMapper mapper;
            /// <summary>
            /// k from 0 to 40 gives 41 samples over s in [0,1]; for example, k=20 gives s=0.5.
            /// CageColumn samples t the same way.
            /// </summary>
            internal UV Sample(int k) { return mapper.MapPoint(k/40d,t); }
        }

        private sealed class CageColumn
        {
            public double s0;
            public CageMapper mapper;
            internal UV Sample(int k) { return mapper.MapPoint(s0,k/40d); }
        }

        private sealed class MeshBatch
        {
            public List<(List<XYZ[]>, List<XYZ[]>)> batch;
            public List<GeometryObject> geos;
            public FacePreviewBoundary captured;

            /// <summary>
            /// The whole batch is first built as one mesh, and geos is extended only after every
            /// check passes, so a failed combined build adds nothing. After that, each item is
            /// retried on its own so that one bad item does not drop the others. Each failed item
            /// is counted and its message recorded. The batch is cleared afterwards unless a
            /// RegenerationFailedException escapes.
            /// </summary>
            internal void Flush(ref MeshBuildState state)
            {
                if (batch.Count == 0) return;
                try
                {
                    var built = BuildMesh(batch.SelectMany(m=>m.Item1).ToList(), batch.SelectMany(m=>m.Item2).ToList(), state.smid, state.mmid);
                    if (built == null) throw new InvalidOperationException(bva.epy.bKq());
                    bool merged = batch.Count > 1;
                    if (merged)
                    {
                        string type = state.options.PanelType;
                        // For two particular panel types, a merged build that contains a Mesh is
                        // rejected by the throw below. That sends those batches down the per-item
                        // path.
                        merged = type == bva.epy.aLJ() || type == bva.epy.aLi();
                    }
                    if (merged && built.Any(g=>g is Mesh)) throw new InvalidOperationException(bva.epy.bKR());
                    geos.AddRange(built);
                    state.res.PlannedPanels += batch.Count;
                }
                catch (Exception e) when(!(e is RegenerationFailedException))
                {
                    state.res.BatchRetries++;
                    foreach (var item in batch)
                    {
                        try
                        {
                            var single = BuildMesh(item.Item1, item.Item2, state.smid, state.mmid);
                            if (single == null) throw new InvalidOperationException(bva.epy.bKr());
                            geos.AddRange(single);
                            state.res.PlannedPanels++;
                        }
                        catch (Exception ex) when(!(ex is RegenerationFailedException))
                        {
                            state.res.SolidFailures++;
                            state.res.SetError(ex.Message);
                        }
                    }
                }
                batch.Clear();
            }

            /// <summary>
            /// Rejects any edge, the closing edge included, that is shorter than the tolerance. The
            /// summed cross products equal twice the polygon's vector area. For a right triangle
            /// with legs of 1, the length is 1, which passes any tolerance below 1.
            /// </summary>
            internal bool IsValid(XYZ[] t)
            {
                double tol = captured.Tolerance;
                for (int i = 0; i < t.Length; i++)
                    if (t[i].DistanceTo(t[(i+1)%t.Length]) < tol) return false;
                XYZ sum = XYZ.Zero;
                for (int i = 0; i < t.Length; i++) sum += t[i].CrossProduct(t[(i+1)%t.Length]);
                return sum.GetLength() > tol*tol;
            }

            internal bool IsDegenerate(XYZ[] t) { return !IsValid(t); }
        }

        private sealed class LocalField
        {
            public FaceLayout layout;
            public double h;
            public Func<double,double,double> local;
            public double u0, v0;
            public bool invert;

            internal List<PatternLab.V2> ToLayout(List<PatternLab.V2> r) { return r.Select(Shift).ToList(); }
            internal PatternLab.V2 Shift(PatternLab.V2 p) { return new PatternLab.V2(p.X-layout.U0, p.Y-layout.V0); }
            internal double ShiftV(double v) { return v-layout.V0; }
            /// <summary>
            /// Excludes a band 0.5 wide at each end. For h=10, only v strictly between 0.5 and 9.5
            /// is interior.
            /// </summary>
            internal bool IsInterior(double v) { return v > 0.5 && v < h-0.5; }
            /// <summary>
            /// Evaluates the local function relative to (u0,v0), optionally flips it as 1-a, then
            /// clamps the result to [0,1].
            /// </summary>
            internal double Value(double u, double v)
            {
                double a = local(u-u0, v-v0);
                return Clamp01(invert ? 1d-a : a);
            }
        }

        private sealed class CosineWave
        {
            public double cx, dx, cy, dy, wl;
            /// <summary>
            /// Ranges over [0,1]. The value is 1 where the projection of (x,y)-(cx,cy) onto (dx,dy)
            /// is a multiple of wl, and 0 at half of wl.
            /// </summary>
            internal double Value(double x, double y) { return 0.5+0.5*Math.Cos(2*Math.PI*((x-cx)*dx+(y-cy)*dy)/wl); }
        }

        /// <summary>
        /// Hexagons have corners at 30+60k degrees, and odd rows are shifted by half a step. Rows
        /// and columns start at -1 and run two past the range, so cells straddling the edges are
        /// included. In C#, -1%2 is -1, so row -1 counts as odd.
        /// </summary>
        private static IEnumerable<PanelCell> HexCells(double uMin, double uMax, double vMin, double vMax, double sizeU, double sizeV, CornerJitter jitter)
        {
            double stepU = sizeU*Math.Sqrt(3d);
            double stepV = sizeV*1.5;
            int rows = (int)((vMax-vMin)/stepV)+3;
            int cols = (int)((uMax-uMin)/stepU)+3;
            int[] cornerU = {1,0,-1,-1,0,1};
            int[] cornerV = {1,2,1,-1,-2,-1};
            for (int row = -1; row < rows; row++)
            {
                double v = vMin+row*stepV;
                bool odd = row%2 != 0;
                double shift = odd ? stepU*0.5 : 0d;
                for (int col = -1; col < cols; col++)
                {
                    double u = uMin+col*stepU+shift;
                    var verts = new UV[6];
                    double[] lift = jitter != null ? new double[6] : null;
                    for (int k = 0; k < 6; k++)
                    {
                        if (jitter != null)
                        {
                            // Corners are keyed on a half-step lattice, and neighbouring hexes
                            // pass the same keys for a shared corner. For k=0, gu*stepU/2 resolves
                            // to u+stepU/2 and gv*sizeV/2 resolves to v+sizeV/2, which is the same
                            // point as the unjittered corner at 30 degrees.
                            long gu = 2L*col+(odd?1:0)+cornerU[k];
                            long gv = 3L*row+cornerV[k];
                            UV d = jitter.Offset(gu, gv, sizeU*0.24, sizeV*0.24);
                            verts[k] = new UV(uMin+gu*stepU*0.5+d.U, vMin+gv*sizeV*0.5+d.V);
                            lift[k] = jitter.Lift(gu, gv);
                        }
                        else
                        {
                            double angle = (30+60*k)*Math.PI/180d;
                            verts[k] = new UV(u+sizeU*Math.Cos(angle), v+sizeV*Math.Sin(angle));
                        }
                    }
                    yield return new PanelCell{Center=new UV(u,v), Verts=verts, Lift=lift};
                }
            }
        }

        private static IEnumerable<PanelCell> RectCells(double uMin, double uMax, double vMin, double vMax, double cw, double ch, bool brick, CornerJitter jitter)
        {
            var grid = new GridContext{jitter=jitter, cw=cw, ch=ch, uMin=uMin, vMin=vMin};
            int rows = (int)((vMax-grid.vMin)/grid.ch)+2;
            int cols = (int)((uMax-grid.uMin)/grid.cw)+2;
            for (int row = -1; row < rows; row++)
            {
                double v = grid.vMin+row*grid.ch;
                double shift = brick && row%2 != 0 ? grid.cw*0.5 : 0d;
                for (int col = -1; col < cols; col++)
                {
                    double u = grid.uMin+col*grid.cw+shift;
                    // Jittered corners are used only for non-brick grids, where corners are
                    // shared. The centre stays the unjittered cell centre in both cases.
                    UV[] verts = grid.jitter != null && !brick
                        ? new[]{ GridPoint(col,row,ref grid), GridPoint(col+1,row,ref grid), GridPoint(col+1,row+1,ref grid), GridPoint(col,row+1,ref grid) }
                        : new[]{ new UV(u,v), new UV(u+grid.cw,v), new UV(u+grid.cw,v+grid.ch), new UV(u,v+grid.ch) };
                    yield return new PanelCell{Verts=verts, Center=new UV(u+grid.cw*0.5, v+grid.ch*0.5)};
                }
            }
        }
    }
}
