namespace Tortabex.Tools.GeometryBender;

using System.Windows.Media;
using System.Windows.Media.Media3D;
using Tortabex.Animation;
using Tortabex.Preview;

/// <summary>
/// A layered bend preview. The bent parts are drawn in the accent colour, the source elements in a
/// faint secondary colour, and the face guides and bend axis as thin tubes. Each layer is one
/// material, so the bent result stays readable however many elements it holds.
/// </summary>
internal sealed class BendPreviewScene
{
    /// <summary>The lit, frozen scene with every preview layer.</summary>
    internal Model3DGroup Model;

    /// <summary>
    /// Always the origin after Build, because every vertex is shifted by the bounds centre before
    /// it is drawn.
    /// </summary>
    internal Point3D Centre;

    /// <summary>
    /// Always 1 after Build, because every vertex is divided by the half-diagonal of the bounds.
    /// </summary>
    internal double Radius;

    /// <summary>The bent parts' raw triangles, one vertex array per part.</summary>
    internal ModelPreview.PreparedPreview Overlay;

    /// <summary>
    /// Build once, centred at the bounds of everything shown and normalised to unit size, so the
    /// scene framing is independent of project origin and scale.
    /// <paramref name="faceGuides"/> are the candidate faces' 3D footprints, drawn as red tubes;
    /// without them the path itself is drawn.
    /// </summary>
    internal static BendPreviewScene Build(
        BendResult result,
        IReadOnlyList<BendSource> sources,
        BendBasis basis,
        Vec3[] path,
        Color accent,
        CancellationToken cancel,
        IReadOnlyList<Vec3[]> faceGuides = null)
    {
        // With no face guides the path is the only guide, so it is both drawn and counted in the
        // bounds.
        IReadOnlyList<Vec3[]> guides = faceGuides ?? new[] { path };
        Vec3 lo = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
        Vec3 hi = new Vec3(double.MinValue, double.MinValue, double.MinValue);
        foreach (Vec3 p in result.Parts.SelectMany(BendEngine.Vertices)
            .Concat(sources.SelectMany(BendEngine.Vertices))
            .Concat(guides.SelectMany(g => g))
            .Concat(new[] { basis.Start, basis.End }))
        {
            // One NaN or infinite vertex would make the bounds, and so every scaled position,
            // non-finite; failing here keeps the scene from rendering as garbage.
            if (!BendPath.Finite(p))
            {
                throw new InvalidOperationException("The bend preview encountered a non-finite element.");
            }

            lo = new Vec3(Math.Min(lo.X, p.X), Math.Min(lo.Y, p.Y), Math.Min(lo.Z, p.Z));
            hi = new Vec3(Math.Max(hi.X, p.X), Math.Max(hi.Y, p.Y), Math.Max(hi.Z, p.Z));
        }

        Vec3 origin = lo + (hi - lo) * 0.5;
        // The 0.01 floor keeps a single point or empty input from dividing by zero in the scaling.
        // For example, bounds from (0,0,0) to (6,8,0) give a radius of 5.
        double radius = Math.Max((hi - lo).Length * 0.5, 0.01);
        // Empty input leaves lo at MaxValue and hi at MinValue, so their difference overflows to
        // infinity and is caught here.
        if (!double.IsFinite(radius))
        {
            throw new InvalidOperationException("The bend preview produced a non-finite scene.");
        }

        Model3DGroup model = new Model3DGroup();
        model.Children.Add(new AmbientLight(Color.FromRgb(150, 150, 150)));
        model.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -1, -2)));

        void Layer(System.Collections.Generic.IEnumerable<BendTriangle> triangles, Color colour, double opacity)
        {
            // Frozen brushes, materials and meshes can be shared and read off the thread that
            // built them.
            SolidColorBrush brush = new SolidColorBrush(colour) { Opacity = opacity };
            brush.Freeze();
            DiffuseMaterial material = new DiffuseMaterial(brush);
            material.Freeze();
            MeshGeometry3D mesh = new MeshGeometry3D();
            int n = 0;
            int count = 0;

            // Emits the current mesh as a double-sided chunk and starts a new one.
            void Flush()
            {
                if (n == 0)
                {
                    return;
                }

                mesh.Freeze();
                // The back material makes faces show from either side, whatever their winding.
                GeometryModel3D geometry = new GeometryModel3D(mesh, material) { BackMaterial = material };
                geometry.Freeze();
                model.Children.Add(geometry);
                mesh = new MeshGeometry3D();
                n = 0;
            }

            foreach (BendTriangle t in triangles)
            {
                // Cancellation is checked once every 1024 triangles, which keeps the check cheap
                // on large inputs.
                if ((count++ & 1023) == 0)
                {
                    cancel.ThrowIfCancellationRequested();
                }

                // Chunks are capped at 18000 vertices.
                if (n >= 18000)
                {
                    Flush();
                }

                foreach (Vec3 v in new[] { t.A, t.B, t.C })
                {
                    Vec3 s = (v - origin) * (1.0 / radius);
                    mesh.Positions.Add(new Point3D(s.X, s.Y, s.Z));
                    mesh.TriangleIndices.Add(n++);
                }
            }

            Flush();
        }

        Layer(result.Parts.SelectMany(p => p.Triangles), accent, 1.0);

        // The source elements are thinned to about 40000 triangles.
        int total = sources.Sum(p => p.Triangles.Count);
        // For example, 100000 triangles give a stride of 3, so every third triangle is kept, about
        // 33334 in all.
        int stride = Math.Max(1, (int)Math.Ceiling(total / 40000.0));
        Layer(sources.SelectMany(p => p.Triangles).Where((_, i) => i % stride == 0), PixyStyles.TextSecondary, 0.15);

        foreach (Vec3[] guide in guides)
        {
            Layer(Tube(guide), PixyStyles.AccentRed, 1.0);
        }

        Layer(Tube(new[] { basis.Start, basis.End }), PixyStyles.PrimaryBlue, 1.0);

        // Build returns a frozen model, so a caller cannot add layers afterwards.
        model.Freeze();
        return new BendPreviewScene
        {
            Model = model,
            Centre = new Point3D(0, 0, 0),
            Radius = 1,
            Overlay = ModelPreview.Prepare(Overlay()),
        };

        // A square tube around the polyline so it reads as a 3D curve; long polylines are
        // sampled down to about 512 segments.
        IEnumerable<BendTriangle> Tube(IReadOnlyList<Vec3> points)
        {
            // For example, 2000 points give a step of 4, about 500 segments; the last segment is
            // clamped to the final point.
            int samples = Math.Max(1, (int)Math.Ceiling((points.Count - 1) / 512.0));
            // The tube's thickness scales with the scene radius, so it stays the same width on
            // screen at any model size.
            double tube = radius * 0.003;
            for (int i = 0; i < points.Count - 1; i += samples)
            {
                Vec3 a = points[i];
                Vec3 b = points[Math.Min(i + samples, points.Count - 1)];
                Vec3 axis = (b - a).Normalized(Vec3.UnitX);
                // The up vector is taken at right angles to the axis, so right and forward form a
                // square cross-section of half-width tube.
                Vec3 up = BendBasis.SafeUp(axis, Vec3.UnitZ).Cross(axis);
                Vec3 right = up.Normalized(Vec3.UnitY) * tube;
                Vec3 forward = axis.Cross(right);
                Vec3[] dirs = { right, forward, -right, -forward };
                for (int j = 0; j < 4; j++)
                {
                    int k = (j + 1) % 4;
                    // The -1 marks tube triangles as belonging to no source element.
                    yield return new BendTriangle(a + dirs[j], b + dirs[j], b + dirs[k], -1L);
                    yield return new BendTriangle(a + dirs[j], b + dirs[k], a + dirs[k], -1L);
                }
            }
        }

        // Each bent part's triangles as a flat x,y,z vertex array.
        IEnumerable<float[]> Overlay()
        {
            foreach (BendSource part in result.Parts)
            {
                // Nine floats per triangle, that is three vertices of x, y and z. These stay in
                // project coordinates and are not normalised like the scene.
                float[] data = new float[part.Triangles.Count * 9];
                int index = 0;
                foreach (BendTriangle t in part.Triangles)
                {
                    foreach (Vec3 v in new[] { t.A, t.B, t.C })
                    {
                        data[index++] = (float)v.X;
                        data[index++] = (float)v.Y;
                        data[index++] = (float)v.Z;
                    }
                }

                yield return data;
            }
        }
    }
}
