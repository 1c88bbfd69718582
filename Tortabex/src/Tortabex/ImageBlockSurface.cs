/*
 * Places a pixel image on a Revit face and builds solids that follow it. The constructor reads the
 * face's UV box and its derivatives at the box centre to get a drawing frame, optionally shrinks
 * it to the pixel aspect ratio, and extrudes the face trim into a mask solid. Planar faces use a
 * real 3D frame; cylindrical and ruled faces stay in an unrolled flat frame whose X/Y are model
 * lengths from the UV minimum, and At maps those points back onto the face. Clip, Frame and Lift
 * all rely on that frame, while CheckOverlap keeps a list of placed solids and a check counter
 * that persist across calls. With a null face the frame stays on world axes at the given size and
 * there is no mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Tortabex;

/// <summary>
/// Maps normalized image coordinates onto a planar, cylindrical or ruled face, clips pixel solids to the face boundary,
/// checks placed solids for overlaps and lifts cap faces into solids that follow the surface.
/// Curved faces are unrolled into a flat UV frame whose boundary is rebuilt from straight segments.
/// </summary>
internal sealed class ImageBlockSurface {
    internal readonly Face Face;
    internal readonly XYZ Normal;
    internal readonly bool Curved;
    /// <summary>
    /// For planar faces these form the 3D drawing frame; for curved faces they keep world axes, so
    /// points stay in unrolled coordinates.
    /// </summary>
    private readonly XYZ origin, right, up;
    /// <summary>
    /// uScale and vScale are the derivative lengths at the UV box centre. They turn parameter spans
    /// into model lengths for the whole face.
    /// </summary>
    private readonly double width, height, uScale, vScale, u0, v0;
    private readonly Solid? mask;
    /// <summary>
    /// True only for a planar face bounded by one loop of four lines whose ends meet the four UV
    /// box corners. Grid cells on such a face skip clipping.
    /// </summary>
    private readonly bool rectangular;
    private readonly double tolerance;
    /// <summary>
    /// Accumulates solids over every CheckOverlap call, so later batches are tested against earlier
    /// ones.
    /// </summary>
    private readonly List<BoundedSolid> placed = [];
    private int overlapChecks;

    internal ImageBlockSurface(Face? face, double w, double h, double maxDepth, double tol, bool fit, int pixelWidth, int pixelHeight) {
        Face = face!; tolerance = tol; width = w; height = h;
        origin = XYZ.Zero; right = XYZ.BasisX; up = XYZ.BasisY; Normal = XYZ.BasisZ;
        if (face == null) return;
        Curved = face is not PlanarFace;
        if (Curved && face is not CylindricalFace && face is not RuledFace)
            throw new InvalidOperationException(pxLoc.Frame("solida_e_\u00fanicamente_planos_y_c\u00edlindricos_en_esta_versi\u00f3n"));
        var box = face.GetBoundingBox(); u0 = box.Min.U; v0 = box.Min.V;
        var derivatives = face.ComputeDerivatives((box.Min + box.Max) * .5); uScale = derivatives.BasisX.GetLength(); vScale = derivatives.BasisY.GetLength();
        double uLength = (box.Max.U - u0) * uScale, vLength = (box.Max.V - v0) * vScale;
        // The face is rejected when either side measures no more than the tolerance.
        if (Math.Min(uLength, vLength) <= tol) throw new InvalidOperationException(pxLoc.Frame("la_cara_es_menor_que_la_tolerancia"));
        if (!Curved) { origin = face.Evaluate(box.Min); right = derivatives.BasisX.Normalize(); up = derivatives.BasisY.Normalize(); Normal = face.ComputeNormal((box.Min + box.Max) * .5); }
        width = uLength; height = vLength;
        // Fit example: a 10 by 4 face with 100 by 100 pixels gives scale min(0.1, 0.04) = 0.04, so
        // the image becomes 4 by 4.
        if (fit) { double scale = Math.Min(width / (double)pixelWidth, height / (double)pixelHeight); width = pixelWidth * scale; height = pixelHeight * scale; }
        // Centres the shrunk image: in the 10 by 4 example the origin moves 3 along right and 0
        // along up.
        origin += right * ((uLength - width) * .5) + up * ((vLength - height) * .5);
        var trim = Curved ? CurvedTrim() : face.GetEdgesAsCurveLoops();
        if (face is PlanarFace && trim.Count == 1 && trim[0].NumberOfCurves() == 4 && trim[0].All(c => c is Line)) {
            var corners = (new[] { box.Min.U, box.Max.U }).SelectMany(u => new[] { box.Min.V, box.Max.V }, (u, v) => face.Evaluate(new UV(u, v))).ToList();
            // Corners are compared only with each curve's start point, within 1e-8.
            rectangular = corners.All(p => trim[0].Any(c => c.GetEndPoint(0).DistanceTo(p) < 1e-8));
        }
        // Extruded along Normal by maxDepth plus four tolerances. For curved faces the trim lies
        // at Z = 0 in the unrolled plane and Normal stays world Z.
        mask = GeometryCreationUtilities.CreateExtrusionGeometry(trim, Normal, maxDepth + tol * 4);
    }

    /// <summary>
    /// y runs downward from the top edge: (0.5, 0) maps to origin + half the width along right +
    /// the full height along up.
    /// </summary>
    internal XYZ Point(double x, double y) => origin + x * width * right + (1 - y) * height * up;
    /// <summary>
    /// The larger per-pixel extent is returned, so a square pixel of this size covers a cell in
    /// both directions.
    /// </summary>
    internal double PixelSize(int w, int h) => Math.Max(width / w, height / h);
    /// <summary>
    /// Converts a projected X/Y position to its source-surface UV value. The UV bounding box min corresponds to projected zero.
    /// </summary>
    private UV ToUv(XYZ p) => new(u0 + p.X / uScale, v0 + p.Y / vScale);
    /// <summary>
    /// For curved faces p.Z is ignored; the unrolled X/Y is turned into UV and offset along the
    /// face normal at that UV.
    /// </summary>
    private XYZ At(XYZ p, double depth) {
        if (!Curved) return p + depth * Normal;
        var uv = ToUv(p); return Face.Evaluate(uv) + depth * Face.ComputeNormal(uv);
    }
    /// <summary>
    /// Each edge becomes one straight segment in the unrolled frame. This only holds for edges that
    /// keep U or V fixed and whose UV chord stays within tolerance/8 of the edge at nine samples.
    /// </summary>
    private IList<CurveLoop> CurvedTrim() {
        var loops = new List<CurveLoop>();
        foreach (EdgeArray loop in Face.EdgeLoops) {
            var result = new CurveLoop();
            foreach (Edge edge in loop) {
                var tessellation = edge.TessellateOnFace(Face).ToList(); if (tessellation.Count < 2) throw new InvalidOperationException(pxLoc.Frame("una_arista_de_borde_no_produce_segmentos"));
                var source = edge.AsCurveFollowingFace(Face);
                // Orders the tessellation to start at the end nearer the curve's start point.
                // Unbound curves use the edge's flip flag instead.
                if (source.IsBound && Face.Evaluate(tessellation.Last()).DistanceTo(source.GetEndPoint(0)) < Face.Evaluate(tessellation[0]).DistanceTo(source.GetEndPoint(0))) tessellation.Reverse();
                else if (!source.IsBound && edge.IsFlippedOnFace(Face)) tessellation.Reverse();
                UV first = tessellation.First(), last = tessellation.Last();
                if (tessellation.Any(p => Math.Abs(p.U - first.U) * uScale > 1e-7) && tessellation.Any(p => Math.Abs(p.V - first.V) * vScale > 1e-7))
                    throw new InvalidOperationException(pxLoc.Frame("el_borde_de_la_cara_cruza_ambas_direcciones"));
                for (int sample = 0; sample <= 8; sample++) {
                    var point = Face.Evaluate(first + (last - first) * (sample / 8.0));
                    if (source.Distance(point) > tolerance / 8) throw new InvalidOperationException(pxLoc.Frame("el_muestreo_de_la_frontera_excede_la_tolerancia"));
                }
                result.Append(Line.CreateBound(P(first), P(last)));
            }
            loops.Add(result);
        }
        return loops;
        XYZ P(UV uv) => new((uv.U - u0) * uScale, (uv.V - v0) * vScale, 0);
    }
    internal Solid? Clip(Solid solid, bool gridCell, out bool clipped) {
        // Without a mask, or for a grid cell on a rectangular planar face, the input solid is
        // returned unchanged.
        clipped = false; if (mask == null || (rectangular && gridCell)) return solid;
        var result = BooleanOperationsUtils.ExecuteBooleanOperation(solid, mask, BooleanOperationsType.Intersect);
        // An empty intersection yields null, meaning the solid lies entirely outside the face.
        if (result == null || result.Faces.Size == 0 || result.Volume <= 0) return null;
        // clipped is set only when the volume changed by more than max(1e-8 relative, 1e-12).
        clipped = Math.Abs(result.Volume - solid.Volume) > Math.Max(solid.Volume * 1e-8, 1e-12); return result;
    }
    /// <summary>
    /// Returns an origin, normal and width direction on the face for placing text on a cap.
    /// </summary>
    internal (XYZ Origin, XYZ Normal, XYZ Width) Frame(Face? cap, XYZ? preferred) {
        var point = preferred;
        var projection = point == null ? null : cap.Project(point);
        // The preferred point is kept only if it lies on the cap within 1e-8 and inside it.
        // Otherwise the centroid of the cap mesh triangle with the largest area is used.
        if (projection == null || projection.XYZPoint.DistanceTo(point) > 1e-8 || !cap.IsInside(projection.UVPoint)) {
            var mesh = cap.Triangulate();
            var triangle = Enumerable.Range(0, mesh.NumTriangles).Select(mesh.get_Triangle).OrderByDescending(t => ((t.get_Vertex(1)-t.get_Vertex(0)).CrossProduct(t.get_Vertex(2)-t.get_Vertex(0))).GetLength()).First();
            point = (triangle.get_Vertex(0)+triangle.get_Vertex(1)+triangle.get_Vertex(2))/3.0;
        }
        if (Face != null) {
            UV? uv = Curved ? ToUv(point) : Face.Project(point)?.UVPoint;
            if (uv == null || !Face.IsInside(uv)) throw new InvalidOperationException(pxLoc.Frame("la_ubicaci\u00f3n_del_texto_no_pertenece_a_la_cara"));
        }
        // A curved face's point is in unrolled coordinates, so it is mapped onto the surface. The
        // width direction is taken from the U derivative there.
        return Curved ? (At(point, 0d), Face.ComputeNormal(ToUv(point)), Face.ComputeDerivatives(ToUv(point)).BasisX.Normalize()) : (point, Normal, right);
    }
    internal bool OverlapBudgetExceeded => overlapChecks > 25000;
    private sealed record BoundedSolid(Solid Solid, XYZ Min, XYZ Max);
    /// <summary>
    /// Bounds are world-aligned boxes built from the eight transformed corners. Boxes that only
    /// touch are not tested, and each Boolean test counts against the 25000 budget.
    /// </summary>
    internal void CheckOverlap(IEnumerable<Solid> solids) {
        var added = new List<BoundedSolid>();
        foreach (var solid in solids) {
            var box = solid.GetBoundingBox(); try {
            var pts = new[] { box.Min.X, box.Max.X }.SelectMany(x => new[] { box.Min.Y, box.Max.Y }, (x,y) => new { x,y }).SelectMany(p => new[] { box.Min.Z, box.Max.Z }, (p,z) => box.Transform.OfPoint(new XYZ(p.x,p.y,z))).ToList();
            XYZ boxMin = new XYZ(pts.Min(p=>p.X), pts.Min(p=>p.Y), pts.Min(p=>p.Z)), boxMax = new XYZ(pts.Max(p=>p.X), pts.Max(p=>p.Y), pts.Max(p=>p.Z));
            // Candidates include solids added earlier in this same batch.
            foreach (var other in placed.Concat(added).Where(o => !(o.Min.X >= boxMax.X || o.Max.X <= boxMin.X || o.Min.Y >= boxMax.Y || o.Max.Y <= boxMin.Y || o.Min.Z >= boxMax.Z || o.Max.Z <= boxMin.Z))) {
                if (++overlapChecks > 25000) throw new InvalidOperationException(pxLoc.Frame("la_prueba_de_intersecci\u00f3n_excedi\u00f3_el_presupuesto_de_esta_revisi\u00f3n"));
                using var overlap = BooleanOperationsUtils.ExecuteBooleanOperation(solid, other.Solid, BooleanOperationsType.Intersect);
                if (overlap.Faces.Size > 0 && overlap.Volume > 1e-12) throw new InvalidOperationException(pxLoc.Frame("las_celdas_de_la_cuadr\u00edcula_o_del_texto_se_intersecan"));
            }
            added.Add(new BoundedSolid(solid, boxMin, boxMax)); } finally { box?.Dispose(); }
        }
        // Solids join the placed list only after the whole batch passes, so a batch that throws
        // leaves the list unchanged.
        placed.AddRange(added);
    }
    internal Solid Lift(Face? cap, double depth, ElementId? material) {
        var vertices = new Dictionary<(double X, double Y, double Z), XYZ>();
        // Cached by X, Y and offset, so every use of a shared vertex gets the same XYZ and
        // neighbouring faces meet exactly.
        XYZ V(XYZ p, double offset) { var key = (p.X, p.Y, offset); if (!vertices.TryGetValue(key, out var point)) vertices[key] = point = At(p, offset); return point; }
        var mesh = cap.Triangulate(1); var triangles = new List<Triangle>();
        for (int i=0;i<mesh.NumTriangles;i++) {
            var t=mesh.get_Triangle(i); var a=t.get_Vertex(0); var b=t.get_Vertex(1); var c=t.get_Vertex(2);
            // Orient every cap triangle counter-clockwise in the projected plane.
            triangles.Add((b-a).CrossProduct(c-a).Z>0?new Triangle(a,b,c):new Triangle(a,c,b));
        }
        // Split triangles at their edge midpoints until the lifted surface stays within tolerance of each flat triangle.
        bool CancelableEdge(XYZ a,XYZ b){var m=(a+b)/2;return new[]{0.0,depth}.Any(d=>V(m,d).DistanceTo((V(a,d)+V(b,d))/2)>tolerance);}
        bool CancelableTriangle(Triangle t)=>CancelableEdge(t.A,t.B)||CancelableEdge(t.B,t.C)||CancelableEdge(t.C,t.A)||V((t.A+t.B+t.C)/3,depth).DistanceTo((V(t.A,depth)+V(t.B,depth)+V(t.C,depth))/3)>tolerance;
        // Each pass quarters every triangle. Passes stop once the count exceeds 2048, so a
        // finished subdivision stays at 8192 or fewer.
        while(triangles.Any(CancelableTriangle)){if(triangles.Count>2048)throw new InvalidOperationException(pxLoc.Frame("la_cara_requiere_demasiadas_teselaciones"));var previous=triangles;triangles=new List<Triangle>(previous.Count*4);foreach(var(a,b,c)in previous){var ab=(a+b)/2;var bc=(b+c)/2;var ca=(c+a)/2;triangles.Add(new(a,ab,ca));triangles.Add(new(ab,b,bc));triangles.Add(new(ca,bc,c));triangles.Add(new(ab,bc,ca));}}
        // Catches a starting mesh that was already too large and needed no subdivision.
        if(triangles.Count>8192)throw new InvalidOperationException(pxLoc.Frame("la_cara_requiere_demasiadas_teselaciones"));
        using var shell = new TessellatedShapeBuilder(); shell.OpenConnectedFaceSet(true); var boundary = new Dictionary<((double X,double Y),(double X,double Y)), (XYZ Start, XYZ End)>();
        // Edges are keyed by their projected X/Y ends. An edge whose reverse is already stored
        // cancels it, so only unshared boundary edges remain.
        void Wall(XYZ from, XYZ to) { var start = (from.X, from.Y); var end = (to.X, to.Y); if (!boundary.Remove((end,start))) boundary.Add((start,end), (from,to)); }
        foreach (var triangle in triangles) {
            var (a,b,c) = triangle;
            var point = ToUv((a+b+c)/3); if (!Face.IsInside(point)) throw new InvalidOperationException(pxLoc.Frame("la_malla_no_pertenece_a_la_cara"));
            // The base winding is made to agree with the face normal. The base is then written
            // reversed and the offset cap forward, so the two point away from each other.
            var normal = Face.ComputeNormal(point); if ((V(b,0)-V(a,0)).CrossProduct(V(c,0)-V(a,0)).DotProduct(normal)<0) (b,c)=(c,b);
            // The offset cap must stay front-facing; otherwise the shell between the two surfaces would cross itself.
            if ((V(b,depth)-V(a,depth)).CrossProduct(V(c,depth)-V(a,depth)).DotProduct(normal)<=0) throw new InvalidOperationException(pxLoc.Frame("las_p_xeles_ocultan_el_extruido_de_fondo"));
            shell.AddFace(new TessellatedFace(new[]{V(a,0),V(c,0),V(b,0)}, material)); shell.AddFace(new TessellatedFace(new[]{V(a,depth),V(b,depth),V(c,depth)}, material));
            Wall(a,b);Wall(b,c);Wall(c,a);
        }
        // Close the shell with side walls along the edges that no two triangles share.
        foreach (var(a,b)in boundary.Values){shell.AddFace(new TessellatedFace(new[]{V(a,0d),V(b,0d),V(b,depth)},material));shell.AddFace(new TessellatedFace(new[]{V(a,0d),V(b,depth),V(a,depth)},material));}
        // Abort fallback means the builder gives up instead of producing a partial shape. The
        // result must be exactly one solid with positive volume.
        shell.CloseConnectedFaceSet(); shell.Target=TessellatedShapeBuilderTarget.Solid; shell.Fallback=TessellatedShapeBuilderFallback.Abort; shell.Build();
        var result=shell.GetBuildResult(); return !result.HasInvalidData && result.GetGeometricalObjects().SingleOrDefault() is Solid solid && solid.Volume>0 ? solid : throw new InvalidOperationException(pxLoc.Frame("revit_rechaz\u00f3_el_s\u00f3lido_del_texto"));
    }
    private record Triangle(XYZ A,XYZ B,XYZ C);
}
