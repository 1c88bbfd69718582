using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Tortabex.Animation;

/// <summary>
/// A captured Tortabex result prepared for animation: one mesh record per animatable control, plus the static rest, plus the
/// compiled render buffers.
///
/// Assembly kinematics are fixed at capture time. The definition's playback shape and abstract channels are replaceable on the render
/// worker: the UI reads one snapshot at a time and publishes new ones atomically. Nothing reads the live Revit model
/// afterwards — every element is fully described in feet.
/// </summary>
public sealed class AnimationScene
{
 public AnimationSourceInfo Source { get; }
 public IReadOnlyList<AnimationPart> Parts { get; }
 public IReadOnlyList<SceneMaterial> Materials { get; }
 /// <summary>Static context geometry with the material slot each mesh is drawn with.</summary>
 public IReadOnlyList<(TriangleMesh Mesh, int Slot)> Context { get; }
 public AnimationProperties Capabilities { get; }
 public int TotalTriangles { get; }

 public SceneSun Sun { get; set; }

 public AnimationScene(AnimationSourceInfo source,
  IEnumerable<AnimationPart> parts,
  IEnumerable<SceneMaterial> materials,
  IEnumerable<(TriangleMesh Mesh, int Slot)> context = null)
 {
  Source = source ?? throw new ArgumentNullException(nameof(source));
  // Parts with no rest triangles are dropped here, so every later index into Parts, and every
  // triangle offset, counts only parts that draw something.
  Parts = (parts ?? Enumerable.Empty<AnimationPart>()).Where(p => p != null && p.Rest.TriangleCount > 0).ToList();
  Materials = (materials ?? Enumerable.Empty<SceneMaterial>()).ToList();
  // An empty material list gets one neutral slot, so slot 0 always exists for parts and context
  // meshes.
  if (Materials.Count == 0)
   Materials = new[] { new SceneMaterial("Neutral", 180, 186, 196) };
  // Triangle slots are stored as bytes, so more than 255 materials could not all be addressed.
  if (Materials.Count > 255)
   throw new ArgumentException("A Tortabex animation can use at most 255 material slots.", nameof(materials));
  Context = (context ?? Enumerable.Empty<(TriangleMesh, int)>()).Where(c => c.Mesh != null && c.Mesh.TriangleCount > 0).ToList();
  // The scene's capabilities are the union of every part's flags; a property any single part
  // supports shows up here.
  Capabilities = Parts.Aggregate(AnimationProperties.None, (acc, p) => acc | p.Supports);
  TotalTriangles = Parts.Sum(p => p.Rest.TriangleCount);
 }

 private readonly object _gate = new();
 private AnimationDefinition _definition;
 private SceneLayout _layout;
 private double _currentTime;
 public AnimationDefinition Definition { get { lock (_gate) return _definition; } }
 /// <summary>The time the model is currently rendered at — follows the scrubber, independent of playback.</summary>
 public double CurrentTime { get { lock (_gate) return _currentTime; } set { lock (_gate) _currentTime = Math.Max(0, value); } }

 /// <summary>
 /// Publishes a complete, immutable configuration snapshot. Existing rendered frames keep using the prior
 /// <see cref="SceneLayout"/>; subsequent frames use this one.
 /// </summary>
 public SceneLayout SetDefinition(AnimationDefinition definition)
 {
  // A null definition becomes default playback with no channels, so nothing counts as animated and
  // every part goes to the static bake.
  var next = BuildLayout(definition ?? new AnimationDefinition(new PlaybackSettings()));
  // The layout is built outside the lock; only the swap of definition and layout is guarded, so
  // readers always see a matching pair.
  lock (_gate)
  {
   _definition = next.Definition;
   _layout = next;
  }
  return next;
 }

 public SceneLayout Layout { get { lock (_gate) return _layout; } }

 private SceneLayout BuildLayout(AnimationDefinition definition)
 {
  var dynamic = new List<int>();
  var offsets = new List<int>();
  var staticParts = new List<int>();
  int dynTris = 0, statTris = 0;

  for (int i = 0; i < Parts.Count; i++)
  {
   var part = Parts[i];
   // A part is dynamic as soon as any one of its supported properties is animated; the rest are
   // baked once at time zero.
   if ((part.Supports & definition.AnimatedProperties) != 0)
   {
    dynamic.Add(i);
    // Offsets are running triangle sums. Parts of 10, 4 and 7 triangles start at 0, 10 and 14, for
    // 21 dynamic triangles in all.
    offsets.Add(dynTris);
    dynTris += part.Rest.TriangleCount;
   }
   else
   {
    staticParts.Add(i);
    statTris += part.Rest.TriangleCount;
   }
  }

  // The static record is identical on every frame, so its bake is done once.
  var staticBuf = new FrameBuffer(statTris);
  int w = 0;
  foreach (int idx in staticParts)
  {
   WritePart(Parts[idx], definition, 0, staticBuf, w);
   w += Parts[idx].Rest.TriangleCount;
  }
  staticBuf.TriangleCount = w;
  staticBuf.ComputeBounds();

  return new SceneLayout
  {
   Definition = definition,
   DynamicParts = dynamic.ToArray(),
   DynamicOffsets = offsets.ToArray(),
   DynamicTriangles = dynTris,
   Static = staticBuf
  };
 }

 /// <summary>
 /// Allocates the worker-owned render buffer for an immutable layout. This may be needed by more than one worker
 /// during a short configuration handoff, but normal playback reuses the same buffer tens of times a second.
 /// </summary>
 public static FrameBuffer CreateFrameBuffer(SceneLayout layout)
 {
  return new FrameBuffer(layout?.DynamicTriangles ?? 0);
 }

 /// <summary>Renders one animation frame into a caller-owned buffer. The operation is pure and safe on a worker.</summary>
 public static void EvaluateFrame(AnimationScene scene, SceneLayout layout, double seconds, FrameBuffer target)
 {
  if (scene == null || layout == null || target == null) return;
  // Parts write straight to DynamicOffsets, so a short buffer would overflow partway through a
  // frame rather than fail up front.
  if (target.Capacity < layout.DynamicTriangles)
   throw new ArgumentException("Target frame buffer is smaller than the immutable layout.", nameof(target));

  var def = layout.Definition;
  // Channels read the normalized time; the raw seconds are only stamped on the buffer.
  double t = def.Playback.Normalize(seconds);
  int count = layout.DynamicParts.Length;

  // Parallelism pays only when there are enough parts to amortise the fork. Keeping at least one logical processor
  // free leaves room for the interactive thread.
  if (count > 64)
  {
   var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
   // Each part writes a disjoint triangle range, so parallel writers never touch the same array
   // elements.
   Parallel.For(0, count, options, k => WritePart(scene.Parts[layout.DynamicParts[k]], def, t, target, layout.DynamicOffsets[k]));
  }
  else
  {
   for (int k = 0; k < count; k++)
    WritePart(scene.Parts[layout.DynamicParts[k]], def, t, target, layout.DynamicOffsets[k]);
  }

  target.TriangleCount = layout.DynamicTriangles;
  target.Time = seconds;
  target.ComputeBounds();
 }

 /// <summary>
 /// Evaluates every channel into the rigid placement a part should sit at at time <paramref name="t"/>.
 /// Channels compose: scale and rotation are taken about the part's own pivot, translation after them. A part that is
 /// hidden or collapsed to zero scale is reported as not moved.
 /// </summary>
 public static (Affine3 Transform, double State, bool Moved, PartKinematics Kinematics) EvaluatePose(AnimationPart part, AnimationDefinition def, double t)
 {
  // With no State channel the part keeps its captured base state and its primary kinematics.
  double state = part.BaseState;
  var kin = part.Kinematics;
  double scale = 1, rot = 0, slide = 0;
  bool moved = true;

  foreach (var ch in def.Channels)
  {
   if (!part.Supports.Has(ch.Property)) continue;
   double v = ch.ValueFor(t, part.Order);
   switch (ch.Property)
   {
    case AnimationProperty.State:
     // State is clamped to 0..1. With RelativeToBase a channel value of 0.5 on a base of 0.8 gives
     // 0.4.
     state = Math.Max(0, Math.Min(1, ch.RelativeToBase ? v * part.BaseState : v));
     // A variant name that the part does not have falls back to the primary kinematics instead of
     // failing.
     kin = ch.Variant != null && part.Variants.TryGetValue(ch.Variant, out var alt) ? alt : part.Kinematics;
     break;
    case AnimationProperty.Scale:
     // Scale channels multiply and rotation and translation channels add, so several channels on
     // one property stack.
     scale *= v;
     break;
    case AnimationProperty.Rotation:
     rot += v;
     break;
    case AnimationProperty.Translation:
     slide += v;
     break;
    case AnimationProperty.Visibility:
     // A part shows only once the reveal value reaches its Order: at 0.4, Order 0.3 is visible and
     // Order 0.5 is not. Zero, negative or NaN hides every part.
     if (!(v > 0) || v < part.Order - 1e-9) moved = false;
     break;
   }
  }

  var t3 = Affine3.Identity;
  // Kinematics come first, then scale, rotation and slide applied after them in that order; moving
  // any of these steps changes where the part ends up.
  if (kin.Kind == KinematicsKind.Hinge)
   t3 = Affine3.RotationAbout(kin.Pivot, kin.Axis, state * kin.MaxAngleRadians);
  else if (kin.Kind == KinematicsKind.Slide)
   t3 = Affine3.Translation(kin.Direction * (kin.Distance * state));
  if (Math.Abs(scale - 1) > 1e-12)
   t3 = Affine3.Then(t3, Affine3.ScaleAbout(part.Pivot, scale));
  if (Math.Abs(rot) > 1e-12)
   t3 = Affine3.Then(t3, Affine3.RotationAbout(part.Pivot, part.Axis, rot * Math.PI / 180.0));
  if (Math.Abs(slide) > 1e-12)
   t3 = Affine3.Then(t3, Affine3.Translation(part.Direction * slide));

  // A collapse to zero scale is geometric degeneracy, not a request to hide the element.
  if (Math.Abs(scale) < 1e-9) moved = false;

  return (t3, state, moved, kin);
 }

 /// <summary>
 /// Writes one part's triangles — and their flat normals — into the frame buffer. <paramref name="triOffset"/>
 /// is the part's first triangle in the compiled order, so the same routine serves the static and dynamic sets.
 /// </summary>
 private static void WritePart(AnimationPart part, AnimationDefinition def, double t, FrameBuffer dst, int triOffset)
 {
  var pose = EvaluatePose(part, def, t);
  var tr = pose.Transform;
  double state = pose.State;
  bool moved = pose.Moved;
  var kin = pose.Kinematics;

  int tris = part.Rest.TriangleCount;
  int v0 = triOffset * 9;
  // Slots above 255 are clamped to the last byte value instead of wrapping around.
  byte slot = (byte)Math.Min(255, part.MaterialSlot);
  var pos = dst.Positions;
  var nrm = dst.Normals;

  if (!moved)
  {
   // Hidden or collapsed geometry is written at its pivot, so every triangle is degenerate.
   float px = (float)part.Pivot.X, py = (float)part.Pivot.Y, pz = (float)part.Pivot.Z;
   // Every vertex collapses onto the pivot with an up normal, so the triangle count and offsets
   // stay fixed while nothing shows.
   for (int k = 0; k < tris * 9; k += 3)
   {
    pos[v0 + k] = px; pos[v0 + k + 1] = py; pos[v0 + k + 2] = pz;
    nrm[v0 + k] = 0; nrm[v0 + k + 1] = 0; nrm[v0 + k + 2] = 1;
   }
   for (int i = 0; i < tris; i++) dst.TriangleSlots[triOffset + i] = slot;
   return;
  }

  var src = part.Rest.Positions;
  float[] src2 = null;             // optional second shape for morphing
  double blend = 0;
  if (kin.Kind == KinematicsKind.Morph)
  {
   int n = kin.MorphSamples.Count;
   // State picks a place along the samples. With 5 samples, state 0.6 gives at 2.4, so samples 2
   // and 3 are blended at 0.4. State 1 clamps to the last pair with blend 1.
   double at = state * (n - 1);
   int i0 = Math.Max(0, Math.Min(n - 2, (int)Math.Floor(at)));
   blend = at - i0;
   src = kin.MorphSamples[i0];
   src2 = kin.MorphSamples[i0 + 1];
  }

  // The untouched copy is a shortcut only; the transformed path would give the same positions.
  bool rigidOnly = tr.IsIdentity;
  for (int k = 0; k < tris * 9; k += 3)
  {
   float x = src[k], y = src[k + 1], z = src[k + 2];
   if (src2 != null)
   {
    x = (float)(x + (src2[k] - x) * blend);
    y = (float)(y + (src2[k + 1] - y) * blend);
    z = (float)(z + (src2[k + 2] - z) * blend);
   }
   if (rigidOnly)
   {
    // The identity transform leaves the position untouched.
    pos[v0 + k] = x; pos[v0 + k + 1] = y; pos[v0 + k + 2] = z;
   }
   else
   {
    tr.Apply(x, y, z, pos, v0 + k);
   }
  }

  // Normals are recomputed flat from the placed triangles.
  for (int t2 = 0; t2 < tris; t2++)
  {
   int o = v0 + t2 * 9;
   // Normals are taken after placement, so they follow rotation and morphing; a triangle that has
   // collapsed gets an up normal.
   WriteFlatNormal(pos, nrm, o);
   dst.TriangleSlots[triOffset + t2] = slot;
  }
 }

 /// <summary>The part laid out at its captured create-time placement with a time of zero — the as-built shape.</summary>
 public static float[] PartAsBuilt(AnimationPart part)
 {
  var buf = new FrameBuffer(part.Rest.TriangleCount);
  // Default playback has no channels, so this is the base state with primary kinematics, not the
  // pose at any chosen time.
  WritePart(part, new AnimationDefinition(new PlaybackSettings()), 0, buf, 0);
  return buf.Positions;
 }

 internal static void WriteFlatNormal(float[] pos, float[] nrm, int o)
 {
  float ux = pos[o + 3] - pos[o], uy = pos[o + 4] - pos[o + 1], uz = pos[o + 5] - pos[o + 2];
  float vx = pos[o + 6] - pos[o], vy = pos[o + 7] - pos[o + 1], vz = pos[o + 8] - pos[o + 2];
  float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
  float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
  // A degenerate triangle gets a fixed up normal instead of the NaN that dividing by zero would
  // give.
  if (len < 1e-12f) { nx = 0; ny = 0; nz = 1; }
  else { nx /= len; ny /= len; nz /= len; }
  for (int k = 0; k < 9; k += 3) { nrm[o + k] = nx; nrm[o + k + 1] = ny; nrm[o + k + 2] = nz; }
 }

 /// <summary>
 /// Bakes the context geometry into one flat-shaded block, so animated action is placed against what the model
 /// actually contains rather than against empty space.
 /// </summary>
 public FrameBuffer BuildContextBuffer()
 {
  var buf = new FrameBuffer(Context.Sum(c => c.Mesh.TriangleCount));
  int t = 0;
  foreach (var (mesh, slot) in Context)
  {
   // Context positions are copied without any transform, so they must already be in scene feet.
   Array.Copy(mesh.Positions, 0, buf.Positions, t * 9, mesh.Positions.Length);
   for (int i = 0; i < mesh.TriangleCount; i++)
   {
    WriteFlatNormal(buf.Positions, buf.Normals, (t + i) * 9);
    // Context slots are clamped on both sides because they come in unchecked, unlike part slots.
    buf.TriangleSlots[t + i] = (byte)Math.Min(255, Math.Max(0, slot));
   }
   t += mesh.TriangleCount;
  }
  buf.TriangleCount = t;
  buf.ComputeBounds();
  return buf;
 }
}

/// <summary>
/// Identity of the tool run a captured scene came from.
/// </summary>
public sealed class AnimationSourceInfo
{
 public string ToolId { get; }
 public string Title { get; }
 public string RunKey { get; }
 public IReadOnlyList<long> ModelElementIds { get; }

 public AnimationSourceInfo(string toolId, string title, string runKey, IEnumerable<long> modelElementIds = null)
 {
  ToolId = toolId ?? string.Empty;
  Title = title ?? string.Empty;
  RunKey = runKey ?? string.Empty;
  // Duplicate element ids are removed; the order of first appearance is kept.
  ModelElementIds = (modelElementIds ?? Enumerable.Empty<long>()).Distinct().ToList();
 }
}
