using System;
using System.Collections.Generic;
using System.Linq;

namespace Tortabex.Animation
{
  public static class AnimationPropertyExtensions
  {
    /// <summary>
    /// Each property maps to one bit, so a property's enum value must stay below 32 to fit the flag
    /// set.
    /// </summary>
    public static AnimationProperties Flag(this AnimationProperty p) => (AnimationProperties)(1 << (int)p);
    public static bool Has(this AnimationProperties set, AnimationProperty p) => (set & p.Flag()) != 0;
  }

  /// <summary>One animated value: a 0..1 curve driving a property, with an
  /// optional per-part ordering offset.</summary>
  public sealed class AnimationChannel
  {
    public AnimationProperty Property { get; }
    public ScalarTrack Track { get; }
    /// <summary>0..1 ordering fraction for parts in the same group (later parts lag behind earlier
    /// ones). 0 = every part eases on the same curve; e.g. 0.4 means each part holds back for
    /// ~40% of its own ease before starting, so the group unfolds in sequence.</summary>
    public double Stagger { get; }
    /// <summary>Only for <see cref="AnimationProperty.State"/>: interpret the curve as a 0..1
    /// blend between the part's rest position and its most-extended pose.</summary>
    public bool RelativeToBase { get; }
    /// <summary>Only for <see cref="AnimationProperty.State"/>: which variant this channel drives.
    /// <c>null</c> = drive the family state.</summary>
    public string Variant { get; }

    public AnimationChannel(AnimationProperty property, ScalarTrack track, double stagger = 0, bool relativeToBase = false, string variant = null)
    {
      Property = property;
      Track = track ?? throw new ArgumentNullException(nameof(track));
      // Keep a small floor so the largest legal stagger still has time to ease.
      Stagger = Math.Max(0, Math.Min(0.95, double.IsNaN(stagger) ? 0 : stagger));
      // The base-relative blend and the variant only mean something for State, so other properties
      // drop them.
      RelativeToBase = relativeToBase && property == AnimationProperty.State;
      Variant = property == AnimationProperty.State ? variant : null;
    }

    /// <summary>Value for a part at order position <paramref name="order"/> (0..1 within its group):
    /// it eases on a window that starts after its own dwell, so later parts lag earlier ones. With
    /// <see cref="Stagger"/> 0 every part evaluates the same as the raw track.</summary>
    public double ValueFor(double t, double order)
    {
      // Visibility ignores stagger, so every part in a group shows or hides together.
      if (Property == AnimationProperty.Visibility || Stagger <= 0)
        return Track.Evaluate(t);
      // Dwell is how far into the timeline this part waits; e.g. Stagger 0.4, order 0.5 gives a
      // dwell of 0.2.
      double dwell = Stagger * Math.Max(0, Math.Min(1, order));
      // Dividing by 1 - Stagger gives every part the same window length; with Stagger 0.4 and
      // dwell 0.2, the part at order 0.5 eases over t 0.2..0.8.
      double local = (t - dwell) / (1.0 - Stagger);
      return Track.Evaluate(Math.Max(0, Math.Min(1, local)));
    }
  }

  public sealed class AnimationDefinition
  {
    public PlaybackSettings Playback { get; }
    public IReadOnlyList<AnimationChannel> Channels { get; }
    /// <summary>Union of all channel properties.</summary>
    public AnimationProperties AnimatedProperties { get; }

    public AnimationDefinition(PlaybackSettings playback, IEnumerable<AnimationChannel> channels = null)
    {
      Playback = playback ?? new PlaybackSettings();
      // Null channels are dropped here, so later code can read every channel's property without
      // checking.
      Channels = (channels ?? Enumerable.Empty<AnimationChannel>()).Where(c => c != null).ToList();
      // The union is fixed at construction; the channel list is copied, so it cannot change
      // afterwards.
      AnimatedProperties = Channels.Aggregate(AnimationProperties.None, (acc, c) => acc | c.Property.Flag());
    }
  }

  /// <summary>A part's rest geometry: triangle-soup positions, 9 floats/tri.</summary>
  public sealed class TriangleMesh
  {
    public float[] Positions { get; }
    public int TriangleCount => Positions.Length / 9;

    public TriangleMesh(float[] positions)
    {
      Positions = positions ?? Array.Empty<float>();
      // Nine floats make one triangle: three vertices of X, Y and Z.
      if (Positions.Length % 9 != 0)
        throw new ArgumentException("Triangle soup length must be a multiple of 9.", nameof(positions));
    }

    public static TriangleMesh FromTriangles(IEnumerable<Vec3[]> triangles)
    {
      var flat = new List<float>();
      if (triangles != null)
        foreach (Vec3[] t in triangles)
        {
          // Null or short entries are skipped, and only the first three vertices of a longer array
          // are used.
          if (t == null || t.Length < 3) continue;
          for (int v = 0; v < 3; v++)
          { flat.Add((float)t[v].X); flat.Add((float)t[v].Y); flat.Add((float)t[v].Z); }
        }
      return new TriangleMesh(flat.ToArray());
    }

    public static readonly TriangleMesh Empty = new TriangleMesh(Array.Empty<float>());
  }

  public sealed class PartKinematics
  {
    public KinematicsKind Kind { get; private set; }
    /// <summary>Hinge: a point on the revolute axis line.</summary>
    public Vec3 Pivot { get; private set; }
    public Vec3 Axis { get; private set; }
    /// <summary>Hinge: the largest rotation (radians) this part reaches, at percent=1.</summary>
    public double MaxAngleRadians { get; private set; }
    /// <summary>Slide: direction the part moves along (normalized at construction).</summary>
    public Vec3 Direction { get; private set; }
    /// <summary>Slide: travel distance at percent=1 along <see cref="Direction"/>.</summary>
    public double Distance { get; private set; }
    /// <summary>Morph: keyframe vertex samples, all of the same length.</summary>
    public IReadOnlyList<float[]> MorphSamples { get; private set; }

    public static PartKinematics Hinge(Vec3 pivot, Vec3 axis, double maxAngleRadians)
      => new PartKinematics { Kind = KinematicsKind.Hinge, Pivot = pivot, Axis = axis.Normalized(Vec3.UnitZ), MaxAngleRadians = maxAngleRadians };

    public static PartKinematics Slide(Vec3 direction, double distance)
      => new PartKinematics { Kind = KinematicsKind.Slide, Direction = direction.Normalized(Vec3.UnitZ), Distance = distance };

    /// <summary>Morph through at least two vertex samples of equal length.</summary>
    public static PartKinematics Morph(IReadOnlyList<float[]> samples)
    {
      if (samples == null || samples.Count < 2) throw new ArgumentException("Morph needs at least two samples.", nameof(samples));
      // All samples are checked against the first one's length; matching the rest mesh is checked
      // by the part that owns them.
      int n = samples[0].Length;
      foreach (float[] s in samples) if (s == null || s.Length != n) throw new ArgumentException("Every morph sample must be a vertex array the same length as the rest mesh's.", nameof(samples));
      return new PartKinematics { Kind = KinematicsKind.Morph, MorphSamples = samples };
    }

    public static readonly PartKinematics None = new PartKinematics { Kind = KinematicsKind.None };
  }

  public sealed class AnimationPart
  {
    public TriangleMesh Rest { get; }
    /// <summary>Zero-based material slot this part emits under; negative values are treated as 0.</summary>
    public int MaterialSlot { get; }
    public PartKinematics Kinematics { get; }
    public Vec3 Pivot { get; }
    public Vec3 Axis { get; }
    public Vec3 Direction { get; }
    /// <summary>0..1 ordering position within this part's group, 0 if ungrouped; feeds
    /// <see cref="AnimationChannel.ValueFor"/> to offset each part's ease period.</summary>
    public double Order { get; }
    /// <summary>The part's rest state value, clamped to 0..1.</summary>
    public double BaseState { get; }
    public AnimationProperties Supports { get; }
    /// <summary>The piece's logical identity within its group, e.g. <c>"hub"</c>, <c>"arm-0"</c>,
    /// <c>"spoke-7"</c>.</summary>
    public string Key { get; }
    /// <summary>Optional per-variant motion targets, keyed by variant label.</summary>
    public IReadOnlyDictionary<string, PartKinematics> Variants { get; }

    public AnimationPart(TriangleMesh rest, int materialSlot, PartKinematics kinematics, Vec3 pivot, Vec3 axis, Vec3 direction,
      double order, AnimationProperties supports, double baseState = 0, string key = null, IReadOnlyDictionary<string, PartKinematics> variants = null)
    {
      Rest = rest ?? TriangleMesh.Empty;
      MaterialSlot = Math.Max(0, materialSlot);
      Kinematics = kinematics ?? PartKinematics.None;
      // Only the first sample is compared, because the morph factory already made all samples the
      // same length.
      if (Kinematics.Kind == KinematicsKind.Morph && Kinematics.MorphSamples[0].Length != Rest.Positions.Length)
        throw new ArgumentException("Morph sample vertex count must match the rest mesh's.", nameof(kinematics));
      // Each variant's morph samples must also match this rest mesh's vertex count.
      Variants = variants ?? new Dictionary<string, PartKinematics>();
      foreach (PartKinematics v in Variants.Values)
        if (v.Kind == KinematicsKind.Morph && v.MorphSamples[0].Length != Rest.Positions.Length)
          throw new ArgumentException("Variant morph sample vertex count must match the rest mesh's.", nameof(variants));
      // A part with variants always advances state, even without kinematics of its own.
      if (Kinematics.Kind == KinematicsKind.None && Variants.Count > 0) supports |= AnimationProperties.State;
      Pivot = pivot;
      // Fallback: +Z.
      Axis = axis.Normalized(Vec3.UnitZ);
      Direction = direction.Normalized(Vec3.UnitZ);
      // NaN becomes 0 here instead of propagating into the stagger dwell.
      Order = Math.Max(0, Math.Min(1, double.IsNaN(order) ? 0 : order));
      BaseState = Math.Max(0, Math.Min(1, double.IsNaN(baseState) ? 0 : baseState));
      // State is removed only when the part has neither kinematics nor variants, since there is
      // then nothing to move.
      Supports = Kinematics.Kind == KinematicsKind.None && Variants.Count == 0 ? (supports & ~AnimationProperties.State) : supports;
      Key = key;
    }
  }

  public sealed class SceneMaterial
  {
    public string Name { get; }
    public byte R { get; }
    public byte G { get; }
    public byte B { get; }
    public SceneMaterial(string name, byte r, byte g, byte b) { Name = name; R = r; G = g; B = b; }
  }
}
