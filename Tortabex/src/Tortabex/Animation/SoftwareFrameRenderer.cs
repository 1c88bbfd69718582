using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Tortabex.Animation
{
    /// <summary>
    /// A self-contained software 3D renderer.
    ///
    /// It reads <see cref="FrameBuffer"/> snapshots and turns them into a BGRA image
    /// entirely on the CPU, working from palette colours rather than from any material
    /// appearance system.
    ///
    /// How it shades, deliberately simple but predictable:
    ///   * every triangle is filled with a flat base colour from the scene palette, so a
    ///     solid reads as a solid shape;
    ///   * a headlight attached to the camera gives the form a light face, a mid face and a
    ///     shadowed face, so corners stay legible;
    ///   * optionally, a sun with a shadow map replaces the headlight;
    ///   * an outline is drawn wherever a face meets background or a clearly farther surface.
    ///
    /// Geometry is rendered from a perspective or parallel camera, projected on the CPU at a
    /// supersampled resolution and averaged down to the output size.
    /// </summary>
    public sealed class SoftwareFrameRenderer : IAnimationRenderer, IDisposable
    {
        private CameraSnapshot _camera;
        private readonly int _width;
        private readonly int _height;
        private readonly int _ss;
        private readonly bool _outlines;

        private (byte R, byte G, byte B)[] _palette;
        private FrameBuffer _static;
        private FrameBuffer _context;
        private ViewContextSnapshot _backdrop;

        // The context and static floor never move, so their pixels are cached once per batch:
        // every frame then starts from that copy instead of refilling the buffer and
        // re-rasterising triangles that cannot have changed.
        private int[] _baseColor;
        private float[] _baseDepth;

        private readonly int[] _color;
        private readonly float[] _depth;
        private readonly bool[] _edge;

        // camera basis (world) and view window
        private Vec3 _eye, _f, _u, _r, _light;
        private double _halfW, _halfH, _offX, _offY, _target, _near;
        private bool _persp;

        private readonly byte[] _image;

        public byte[] Image
        {
            get
            {
                return _image;
            }
        }

        public int Width
        {
            get
            {
                return _width;
            }
        }

        public int Height
        {
            get
            {
                return _height;
            }
        }

        public string Name
        {
            get
            {
                return bva.epy.bMw();
            }
        }

        public SoftwareFrameRenderer(CameraSnapshot camera, int width,
                                     int height, int supersample = 2,
                                     bool outlines = true)
        {
            if (camera == null || !camera.IsUsable)
            {
                throw new ArgumentException(bva.epy.bMX(), bva.epy.bMx());
            }

            _camera = camera.Clone();
            // Output sizes are raised to at least 16, and supersample is held to 1..3, so a
            // supersample of 5 becomes 3 and 0 becomes 1.
            _width = Math.Max(16, width);
            _height = Math.Max(16, height);
            _ss = Math.Max(1, Math.Min(3, supersample));
            _outlines = outlines;

            // Each pixel buffer holds the supersampled grid, for example 800 x 600 at supersample
            // 2 gives 1600 x 1200 = 1,920,000 entries; colour, depth and edge arrays share this
            // indexing.
            int n = (_width * _ss) * (_height * _ss);
            _color = new int[n];
            _depth = new float[n];
            _edge =  new bool[n];
            // BGRA, produced directly so the viewport can hand it to a bitmap with no conversion.
            _image = new byte[(_width * _height) * 4];
            SetCamera(_camera);
        }

        public void SetCamera(CameraSnapshot camera)
        {
            if (camera == null || !camera.IsUsable)
            {
                return;
            }

            _camera = camera.Clone();
            // The baked pair depends on the camera, so it has to be rebuilt with it.
            _baseColor = null;
            _baseDepth = null;
            _eye = _camera.Eye;
            _f =  _camera.Forward.Normalized(Vec3.UnitY);
            Vec3 up = _camera.Up.Normalized(Vec3.UnitZ);
            _r = _f.Cross(up).Normalized(Vec3.UnitX);
            _u = _r.Cross(_f).Normalized(Vec3.UnitZ);
            _persp = _camera.Perspective;
            // Clamped above zero because it scales every projected coordinate under perspective.
            _target = Math.Max(1e-06, _camera.TargetDistance);
            // A non-positive near distance falls back to 0.1, and anything under 0.05 is raised to
            // 0.05, so the perspective divide never approaches zero.
            _near =  Math.Max(0.05, _camera.NearDistance > 0d ? _camera.NearDistance : 0.1);
            _offX = _camera.HorizontalOffset;
            _offY = _camera.VerticalOffset;

            double halfW = _camera.HorizontalExtent * 0.5;
            double halfH = _camera.VerticalExtent * 0.5;
            double aspect = (double)(_width) / (double)(_height);
            // The window is widened on one axis to match the image aspect. For a 10 x 5 view
            // (aspect 2) rendered into 800 x 600 (aspect 1.33), halfH grows from 2.5 to 5 / 1.33 =
            // 3.75 and halfW stays 5.
            double wantAspect = halfW / halfH;
            // never let the image crop the view sideways
            if (aspect >  wantAspect)
            {
                halfW = halfH * aspect;
            }
            else   // image is narrower than the view: widen vertically instead
            {
                halfH = halfW / aspect;
            }
            _halfW = halfW;
            _halfH =  halfH;

            // headlight travelling with the camera: from the upper-left of the view, so the
            // upper-left of every face is the lit one
            _light = (_u * 0.65 - _r * 0.35 - _f * 0.55)
                          .Normalized(Vec3.UnitZ);
        }

        public void Attach(AnimationScene scene, SceneLayout layout)
        {
            _palette = SceneColors.Palette(scene?.Materials);
            _static =  layout?.Static;
            // With a backdrop set, it stands in for the scene's own context.
            _context = (_backdrop != null) ? null : scene?.BuildContextBuffer();
            _baseColor = null;
            _baseDepth = null;
        }

        /// <summary>
        /// Background reference geometry, drawn with its own palette. Pass <c>null</c> to
        /// remove it. Changing it discards the cached pair, so set it between renders.
        /// </summary>
        public void SetBackdrop(ViewContextSnapshot backdrop)
        {
            _backdrop = backdrop;
            _baseColor = null;
            _baseDepth = null;
        }

        public void Present(FrameBuffer frame)
        {
            if (_palette == null)
            {
                _palette = SceneColors.Palette(null);
            }

            // The sun path redraws every layer each frame and never reads or writes the cached
            // pair.
            if (_sun.HasValue)
            {
                // Sun mode: the shadow map includes this frame's geometry, so the cached
                // pair cannot be used.
                FillBackground();
                BuildShadowMap(frame);
                if (_backdrop != null)
                {
                    Draw(_backdrop.Buffer, _backdrop.Palette);
                }
                Draw(_context, _palette);
                Draw(_static, _palette);
                Draw(frame, _palette);
                if (_outlines)
                {
                    Outline();
                }
                Downsample();
                return;
            }

            // A new camera or a new background invalidates the baked pair.
            if (_baseColor == null)
            {
                FillBackground();
                // The backdrop is drawn with its own palette.
                if (_backdrop != null)
                {
                    Draw(_backdrop.Buffer, _backdrop.Palette);
                }
                Draw(_context, _palette);
                Draw(_static, _palette);
                // The cache holds copies, so later frames drawn into _color and _depth never alter
                // it.
                _baseColor = (int[])_color.Clone();
                _baseDepth = (float[])_depth.Clone();
            }
            else
            {
                // Restoring both arrays resets the colours and also the depth test, so this
                // frame's triangles compete only with the cached layers.
                Array.Copy(_baseColor, _color, _color.Length);
                Array.Copy(_baseDepth, _depth, _depth.Length);
            }
            Draw(frame, _palette);

            if (_outlines)
            {
                Outline();
            }
            Downsample();
        }

        private void FillBackground()
        {
            int rowW = (_width * _ss);
            int h = (_height * _ss);
            for (int y = 0; y < h; y++)
            {
                // very light vertical gradient
                double v = (double)(y) / (double)(Math.Max(1, h - 1));
                int R = (int)(232 + 18 * v);
                int G = (int)(237 + 14 * v);
                int B = (int)(244 + 9 * v);
                int px = ((255 << 24) | (R << 16)) | (G << 8) | B;
                int row = (y * rowW);
                for (int x = 0; x < rowW; x++)
                {
                    _color[row + x] = px;
                    // Negative infinity marks background. Any drawn depth beats it in the test,
                    // and Outline and Jump treat it as open air.
                    _depth[row + x] = float.NegativeInfinity;
                }
            }
        }

        public void Detach()
        {
            _static = null;
            _context = null;
            _backdrop = null;
            _sun = null;
            _shadow = null;
            _baseColor = null;
            _baseDepth = null;
        }

        public void Dispose()
        {
            Detach();
        }

        private void Draw(FrameBuffer buf, (byte R, byte G, byte B)[] palette)
        {
            if (buf == null || buf.TriangleCount == 0)
            {
                return;
            }

            // Backdrop triangles carry their own palette, which is not the scene's.
            float[] p = buf.Positions;
            float[] nrm = buf.Normals;
            // Clipping a triangle against a single plane yields at most four vertices, which is
            // why both scratch arrays are sized 4.
            Vec3[] clip = new Vec3[4];
            Vec3[] outc =  new Vec3[4];
            for (int t = 0; t < buf.TriangleCount; t++)
            {
                int b9 = (t * 9);
                Vec3 A = new Vec3(p[b9], p[(b9 + 1)], p[(b9 + 2)]);
                Vec3 Bp = new Vec3(p[(b9 + 3)], p[(b9 + 4)], p[(b9 + 5)]);
                Vec3 C = new Vec3(p[(b9 + 6)], p[(b9 + 7)], p[(b9 + 8)]);
                // a triangle collapsed to a single point has no face
                if (((A.X == Bp.X) && (A.Y == Bp.Y)) && ((A.Z == Bp.Z) && (A.X == C.X)) && ((A.Y == C.Y)) && ((A.Z == C.Z)))
                {
                    continue;
                }

                Vec3 n = new Vec3(nrm[b9], nrm[(b9 + 1)], nrm[(b9 + 2)]);
                int fill;
                int unlit = 0;
                if (_sun.HasValue)
                {
                    (int Sun, int Shade) fk = ShadeSun(palette, buf.TriangleSlots[t], n, A);
                    fill = fk.Sun;
                    unlit = fk.Shade;
                }
                else
                {
                    fill = Shade(palette, buf.TriangleSlots[t], n, A);
                }
                Vec3 vA = ToView(A);
                Vec3 vB = ToView(Bp);
                Vec3 vC = ToView(C);

                if (!_persp)
                {
                    RasterTriangle(Project(vA), Project(vB), Project(vC), fill, unlit);
                    continue;
                }

                // perspective: clip against the near plane before projecting / dividing by depth
                clip[0] = vA;
                clip[1] = vB;
                clip[2] = vC;
                int count = ClipNear(clip, 3, outc);
                if (count < 3)
                {
                    continue;
                }

                SV q0 = Project(outc[0]);
                // The clipped polygon, three or four vertices, is drawn as a fan from its first
                // vertex.
                for (int i = 1; i + 1 <  count; i++)
                {
                    RasterTriangle(q0, Project(outc[i]), Project(outc[(i + 1)]), fill, unlit);
                }
            }
        }

        // view space: x right, y up, z along the view direction (camera at the origin)
        private Vec3 ToView(Vec3 p)
        {
            Vec3 q = p - _eye;
            return new Vec3(q.Dot(_r), q.Dot(_u), q.Dot(_f));
        }

        // Sutherland-Hodgman against the near plane z = near
        private int ClipNear(Vec3[] input, int count, Vec3[] output)
        {
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                Vec3 cur = input[i];
                Vec3 nxt = input[(i + 1) % count];
                bool curIn = cur.Z >= _near;
                bool nxtIn = nxt.Z >= _near;
                // The length guard keeps output within its four slots.
                if (curIn && n <  output.Length)
                {
                    output[n++] = cur;
                }

                if ((curIn != nxtIn) && n <  output.Length)
                {
                    // The crossing point is found by linear interpolation on z. For example, cur.Z
                    // = 0.0, nxt.Z = 1.0 and near = 0.1 give s = 0.1.
                    double s = ((_near - cur.Z) / (nxt.Z - cur.Z));
                    output[n++] = Vec3.Lerp(cur, nxt, s);
                }
            }
            return n;
        }

        private SV Project(Vec3 v)
        {
            // project onto the view plane at the target distance
            double px;
            double py;
            double vis;
            if (_persp)
            {
                // Clamping z guards the divide for any vertex that still sits in front of the near
                // plane.
                double z = Math.Max(_near, v.Z);
                px = v.X * (_target / z);
                py = v.Y * (_target / z);
                // The depth value grows as the surface comes nearer in both modes (1/z here, -z in
                // parallel), so the raster keeps the larger value.
                vis = (1d / z);
            }
            else
            {
                px = v.X;
                py = v.Y;
                vis =  -v.Z;
            }
            // the offset recentres the view window
            double rx = (px - _offX) / _halfW;
            double ry = (py - _offY) / _halfH;
            int W = (_width * _ss);
            int H = (_height * _ss);
            // y flips: view up is the image's top row
            return new SV() {X = (rx * 0.5 + 0.5) * W, Y = (0.5 - ry * 0.5)
                                                              * H, C = vis, VX = v.X, VY = v.Y, VZ = v.Z};
        }

        private int Shade((byte R, byte G, byte B)[] palette, byte slot,
                          Vec3 normal, Vec3 point)
        {
            Vec3 toEye = _persp ? (_eye - point) : (-_f);
            // a face seen from behind takes the lighting of its front, so one-sided meshes
            // still read as solid instead of showing a hole
            if (normal.Dot(toEye) < 0d)
            {
                normal = -normal;
            }

            double diffuse = Math.Max(0d, normal.Dot(_light));
            double fill = (Math.Max(0d, normal.Dot(toEye.Normalized(-_f))) * 0.18);
            // a base colour no face can dip below, plus the real lighting on top of it
            double k = Math.Min(1.15, (0.36 + 0.62 * diffuse) + fill);

            (byte R, byte G, byte B) col = palette[(slot)];
            int r = Clamp((col.R * k));
            int g = Clamp((col.G * k));
            int b = Clamp((col.B * k));
            // Packed as opaque ARGB in an int. Downsample and Outline unpack it with the same
            // shifts.
            return ((((255 << 24) | (r << 16)) | (g << 8) | b));
        }

        private static int Clamp(double v)
        {
            if (v <  0d)
            {
                return 0;
            }

            if (v > 255d)
            {
                return 255;
            }
            // The cast truncates, so 254.9 becomes 254.
            return (int)v;
        }

        // ----------------------------------------------------------------------- sun & shadow

        private Vec3? _sun;
        private float[] _shadow;
        private const int ShadowSize = 2048;
        // orthonormal basis of the plane perpendicular to the sun
        private Vec3 _lx;
        private Vec3 _ly;
        private double _sMinX;
        private double _sMinY;
        private double _sScale;
        private double _sBias;

        /// <summary>
        /// Light the scene as if the sun stood at <paramref name="towardsSun"/> -- the unit
        /// vector pointing towards the sun, in the scene's own coordinates (Z up) -- rendering a
        /// shadow map and shading directly lit surfaces against it.
        /// <c>null</c> restores the camera-attached shading.
        /// </summary>
        public void SetSun(Vec3? towardsSun)
        {
            // A non-null sun is normalised, with UnitZ passed as the fallback to Normalized.
            _sun =  towardsSun.HasValue ? towardsSun.GetValueOrDefault().Normalized(Vec3.UnitZ) : ((Vec3?)null);
            if (_sun.HasValue)
            {
                // The cached pair was shaded without the sun and must not leak through.
                _baseColor = null;
                _baseDepth = null;
            }
        }
        private (int Sun, int Shade) ShadeSun((byte R, byte G,
                                               byte B)[] palette, byte slot, Vec3 normal, Vec3 point)
        {
            Vec3 toEye = _persp ? (_eye - point) : (-_f);
            // a face seen from behind takes the lighting of its front
            if (normal.Dot(toEye) < 0d)
            {
                normal = -normal;
            }

            Vec3 s = _sun.Value;
            double ndl = Math.Max(0d, normal.Dot(s));
            // upward faces get a little sky light on top of the ambient shade
            double shade = 0.3 + (0.1 * Math.Max(0d, normal.Z));
            // Lit faces range from the shade level up to 1.2. Shade alone stays between 0.3 and
            // 0.4, with 0.4 for a face pointing straight up.
            double lit = Math.Min(1.2, (shade + 0.85 * ndl));
            (byte R, byte G, byte B) c = palette[(slot)];
            int Pack(double k)
            {
                // Blue alone is scaled by an extra 1.04, which gives both sun tones a slight cool
                // cast.
                return ((((255 << 24) | (Clamp((c.R * k)) << 16)) | (Clamp((c.G * k)) << 8)) | Clamp((c.B * k * 1.04)));
            }
            return (Pack(lit), Pack(shade));
        }

        private bool InSun(Vec3 p)
        {
            if (_shadow == null)
            {
                return true;
            }

            double u = ((p.Dot(_lx) - _sMinX) * _sScale);
            double v = ((p.Dot(_ly) - _sMinY) * _sScale);
            int col = (int)(u);
            int row = (int)(v);
            if ((col < 0) || (row < 0) || (col >= ShadowSize) || (row >= ShadowSize))
            {
                // outside the occluders' footprint there is nothing to be shadowed by
                return true;
            }

            float occ = _shadow[((row * ShadowSize + col))];
            // lit unless an occluder's recorded height lies clearly above this point,
            // measured towards the sun
            return float.IsNegativeInfinity(occ) ||
                   (p.Dot(_sun.Value) >=
                    (occ - _sBias));
        }

        private void BuildShadowMap(FrameBuffer frame)
        {
            Vec3 s = _sun.Value;
            // A basis spanning the plane perpendicular to the sun: every occluder is
            // recorded against its (x, y) position there, and every receiver is looked up by
            // the same coordinates.
            _lx = (s.Cross((Math.Abs(s.Z) < 0.95) ? Vec3.UnitZ : Vec3.UnitX))
                       .Normalized(Vec3.UnitX);
            _ly = _lx.Cross(s).Normalized(Vec3.UnitY);

            // Everything that can cast: the backdrop, the context, the static floor and this frame.
            FrameBuffer[] casters = new FrameBuffer[]
            {
                _backdrop?.Buffer, _context, _static,
                frame
            };

            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (FrameBuffer cb in casters)
            {
                if (cb == null)
                {
                    continue;
                }

                float[] p = cb.Positions;
                // This walks the positions in steps of three, one vertex at a time, nine floats
                // per triangle.
                for (int k = 0; k < (cb.TriangleCount * 9); k +=
                                                               3)
                {
                    Vec3 q = new Vec3(p[k], p[(k + 1)], p[(k + 2)]);
                    double gx = q.Dot(_lx);
                    double gy = q.Dot(_ly);
                    if (minX > gx)
                    {
                        minX = gx;
                    }
                    if (maxX <  gx)
                    {
                        maxX = gx;
                    }
                    if (minY > gy)
                    {
                        minY = gy;
                    }
                    if (maxY <  gy)
                    {
                        maxY = gy;
                    }
                }
            }
            // Only reached when no caster has any triangle. The map is dropped, and InSun then
            // reports every point as lit.
            if (minX >  maxX)
            {
                _shadow = null;
                return;
            }

            _sMinX = minX;
            _sMinY = minY;
            // The larger footprint side fills ShadowSize - 2 texels. For example, a 100-unit span
            // gives 2046 / 100 = 20.46 texels per unit and a bias of 2.5 / 20.46 + 0.01, about
            // 0.132 units.
            _sScale = ((ShadowSize - 2)
                               / Math.Max(1e-06, Math.Max(maxX - minX, maxY - minY)));
            // bias of a few texels, converted to world units
            _sBias = ((2.5
                                 / _sScale) + 0.01);

            if (_shadow == null)
            {
                _shadow = new float[(ShadowSize * ShadowSize)];
            }
            // The map is reused across frames but cleared every time, because this frame's
            // geometry is among the casters.
            for (int i = 0; i < _shadow.Length; i++)
            {
                _shadow[i] = float.NegativeInfinity;
            }

            foreach (FrameBuffer cb in casters)
            {
                if (cb == null)
                {
                    continue;
                }

                float[] p = cb.Positions;
                for (int t = 0; t < cb.TriangleCount; t++)
                {
                    int k = (t * 9);
                    ShadowTriangle(Light(new Vec3(p[k], p[(k + 1)], p[(k + 2)]), s), Light(new Vec3(p[(k + 3)], p[(k + 4)], p[(k + 5)]), s), Light(new Vec3(p[(k + 6)], p[(k + 7)], p[(k + 8)]), s));
                }
            }
        }

        private (double U, double V, double H) Light(Vec3 p, Vec3 sun)
        {
            return (((p.Dot(_lx) - _sMinX) * _sScale), ((p.Dot(_ly) - _sMinY) * _sScale), p.Dot(sun));
        }

        // Rasterise one occluder triangle into the shadow map: for every texel the triangle
        // covers, record the highest occluder face along the sun direction.
        private void ShadowTriangle((double U, double
                                     V, double H) a, (double U, double V, double H) b, (double U, double V, double H) c)
        {
            // Either winding is accepted: dividing by the signed area makes the weights positive
            // inside for both orientations.
            double area = ((b.U - a.U) * (c.V - a.V)
                                    - ((b.V - a.V) * (c.U - a.U)));
            if (Math.Abs(area) <  1e-12)
            {
                return;
            }

            int minX = Math.Max(0, (int)Math.Floor(Math.Min(a.U, Math.Min(b.U, c.U))));
            int maxX = Math.Min((ShadowSize - 1), (int)Math.Ceiling(Math.Max(a.U, Math.Max(b.U, c.U))));
            int minY = Math.Max(0, (int)Math.Floor(Math.Min(a.V, Math.Min(b.V, c.V))));
            int maxY = Math.Min((ShadowSize - 1), (int)Math.Ceiling(Math.Max(a.V, Math.Max(b.V, c.V))));
            double inv = (1d / area);
            for (int row = minY; row <= maxY; row++)
            {
                double pv = (row + 0.5);
                for (int col = minX; col <= maxX; col++)
                {
                    double pu = (col + 0.5);
                    double wa = (((b.U - pu) * (c.V - pv)
                                           - ((b.V - pv) * (c.U - pu))) * inv);
                    double wb = (((c.U - pu) * (a.V - pv)
                                           - ((c.V - pv) * (a.U - pu))) * inv);
                    double wc = ((1d - wa) - wb);
                    if ((wa <  0d) || (wb < 0d) || (wc < 0d))
                    {
                        continue;
                    }

                    float h = (float)((((wa * a.H) + (wb * b.H))
                                               + (wc * c.H)));
                    int ti = ((row * ShadowSize) + col);
                    // Only the highest height per texel survives, so the order in which casters
                    // are drawn does not matter.
                    if (h > _shadow[ti])
                    {
                        _shadow[ti] = h;
                    }
                }
            }
        }

        /// <summary>
        /// The dark colour is used only in sun mode, where it fills pixels whose surface InSun
        /// reports as shaded.
        /// </summary>
        private void RasterTriangle(SV A, SV B, SV C, int color, int dark = 0)
        {
            double area = ((B.X - A.X) * (C.Y - A.Y)
                                    - ((B.Y - A.Y) * (C.X - A.X)));
            // Triangles seen edge-on project to almost no area and would give unstable weights, so
            // they are skipped.
            if (Math.Abs(area) <  1e-09)
            {
                return;   // edge-on: no face, nothing to fill
            }

            int ssW = (_width * _ss);
            int ssH = (_height * _ss);
            int minX = Math.Max(0, (int)Math.Floor(Math.Min(A.X, Math.Min(B.X, C.X))));
            int maxX = Math.Min((ssW - 1), (int)Math.Ceiling(Math.Max(A.X, Math.Max(B.X, C.X))));
            int minY = Math.Max(0, (int)Math.Floor(Math.Min(A.Y, Math.Min(B.Y, C.Y))));
            int maxY = Math.Min((ssH - 1), (int)Math.Ceiling(Math.Max(A.Y, Math.Max(B.Y, C.Y))));
            if ((minX >  maxX) || (minY > maxY))
            {
                return;
            }

            double inv = (1d / area);
            for (int y = minY; y <= maxY; y++)
            {
                double py = (y + 0.5);
                int rowBase = (y * ssW);
                for (int x = minX; x <= maxX; x++)
                {
                    double px = (x + 0.5);
                    // barycentric weights of this pixel centre: all three are >= 0 inside
                    double wa = (((B.X - px) * (C.Y - py)
                                           - ((B.Y - py) * (C.X - px))) * inv);
                    double wb = (((C.X - px) * (A.Y - py)
                                           - ((C.Y - py) * (A.X - px))) * inv);
                    double wc = ((1d - wa) - wb);
                    if ((wa <  0d) || (wb < 0d) || (wc < 0d))
                    {
                        continue;
                    }

                    float dpt = (float)((((wa * A.C) + (wb * B.C))
                                               + (wc * C.C)));
                    int idx = (rowBase + x);
                    // A larger depth value is nearer. Ties keep the earlier pixel, so layers drawn
                    // first (backdrop, context, static) win exact ties.
                    if (dpt <= _depth[(idx)])
                    {
                        continue;
                    }

                    _depth[(idx)] = dpt;
                    if (!_sun.HasValue)
                    {
                        _color[(idx)] = color;
                        continue;
                    }

                    // Where does this pixel's surface lie in the scene? Under perspective the
                    // depth interpolates as 1/z, so the screen-space weights are corrected back
                    // first.
                    double ga = wa;
                    double gb = wb;
                    double gc = wc;
                    if (_persp)
                    {
                        // The weights are multiplied by each vertex's 1/z and renormalised, which
                        // recovers true view-space weights from the screen-space ones.
                        ga *= A.C;
                        gb *= B.C;
                        gc *= C.C;
                        double gs = ga + gb + gc;
                        if (gs > 1e-12)
                        {
                            ga /= gs;
                            gb /= gs;
                            gc /= gs;
                        }
                    }
                    double vx = ((ga * A.VX) + (gb * B.VX)) + (gc * C.VX);
                    double vy = ((ga * A.VY) + (gb * B.VY)) + (gc * C.VY);
                    double vz = ((ga * A.VZ) + (gb * B.VZ)) + (gc * C.VZ);
                    // Mapping the view position back through the camera basis gives the world
                    // point that the shadow map is looked up with.
                    Vec3 world = _eye + (_r * vx) + (_u * vy) + (_f * vz);
                    _color[(idx)] = InSun(world) ? color : dark;
                }
            }
        }

        // Silhouette / edge lines: a covered pixel is marked when a neighbour one output pixel
        // away is background or a clearly farther surface, and marked pixels are then darkened
        // in their own colour.
        private void Outline()
        {
            int W = (_width * _ss);
            int H = (_height * _ss);
            // In world units, so the line keeps its thickness relative to the view size.
            double orthoTol = Math.Max(_halfW, _halfH) * (4.0 / 1000.0);
            // Neighbours are sampled one output pixel away, so the line stays the same width at
            // any supersample.
            int s = _ss;

            bool[] mask = _edge;
            // The mask is cleared each call because it is shared across frames.
            Array.Clear(mask, 0, mask.Length);

            for (int y = 0; y <  H; y++)
            {
                for (int x = 0; x <  W; x++)
                {
                    int i = (y * W + x);
                    float d = _depth[(i)];
                    if (float.IsNegativeInfinity(d))
                    {
                        continue;
                    }

                    // Boundary: an uncovered neighbour, or a depth drop large enough that this
                    // face is the near side of a hole.
                    bool b =  Jump(d, ((((x + s) < W)) ? _depth[((i + s))] : d), orthoTol)
                               || Jump(d, ((((y + s) < H)) ? _depth[((i + (s * W)))] : d), orthoTol)
                               || Jump(d, ((((x - s) >= 0)) ? _depth[((i - s))] : d), orthoTol)
                               || Jump(d, ((((y - s) >= 0)) ? _depth[((i - (s * W)))] : d), orthoTol);
                    if (b)
                    {
                        mask[(i)] = true;
                    }
                }
            }

            for (int i = 0; i <  mask.Length; i++)
            {
                if (!mask[(i)])
                {
                    continue;
                }

                int c = _color[(i)];
                // drawn in the model's own colour, just much darker -- so it reads as a
                // tonal line rather than a black one
                int rr = (((((c >>
                                  16) & 255)
                                 * 45)
                                / 100));
                int gg = (((((c >>
                                   8) & 255)
                                  * 45)
                                 / 100));
                int bb = (((c & 255) * 45) / 100);
                _color[(i)] = (((((255 << 24) | (rr << 16)) | (gg << 8)) | bb));
            }
        }

        /// <summary>
        /// Is the neighbour <paramref name="other"/> across a boundary from a face at depth
        /// <paramref name="d"/>? Background always is; a nearer neighbour never is; a farther
        /// one is when the gap is larger than a relative threshold (perspective) or than
        /// <paramref name="orthoTol"/> (parallel).
        /// </summary>
        private bool Jump(float d, float other, double orthoTol)
        {
            // Open air alone reads as a silhouette.
            if (float.IsNegativeInfinity(other))
            {
                return true;
            }

            if (other <= d)
            {
                return false;   // neighbour is nearer: occlusion, not an outline
            }

            if (_persp)
            {
                // The threshold is relative under perspective. For example, d = 0.5 and other =
                // 0.51 give a ratio of 0.0196, above 0.012, which counts as a boundary.
                return (((other - d)
                            / Math.Max(1e-09, other)) > (0.012));
            }
            return ((other - d) > orthoTol);
        }

        private void Downsample()
        {
            int rowW = (_width * _ss);
            // Each output pixel averages ss x ss samples, for example 4 at supersample 2. Integer
            // division truncates the average.
            int area = (_ss * _ss);
            for (int y = 0; y <  _height; y++)
            {
                for (int x = 0; x <  _width; x++)
                {
                    int accR = 0;
                    int accG = 0;
                    int accB = 0;
                    for (int sy = 0; sy <  _ss; sy++)
                    {
                        int src = (((y * _ss) + sy) * rowW)
                                           + (x * _ss);
                        for (int sx = 0; sx <  _ss; sx++)
                        {
                            int c = _color[(src + sx)];
                            accR += ((c >> 16) & 255);
                            accG += ((c >> 8) & 255);
                            accB += (c & 255);
                        }
                    }

                    int o = ((y * _width) + x) * 4;
                    // Written in B, G, R, A order.
                    Image[(o)] = ((byte)(accB / area));
                    Image[(o + 1)] = ((byte)(accG / area));
                    Image[(o + 2)] = ((byte)(accR / area));
                    Image[(o + 3)] = ((byte)255);
                }
            }
        }

        private struct SV
        {
            public double X;
            public double Y;
            public double C; // depth value: 1 / view depth under perspective
                             // view-space position, kept for the sun test, which must reason in
                             // space rather than against the projected pixel
            public double VX;
            public double VY;
            public double VZ;
        }
    }
}
