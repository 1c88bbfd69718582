using System;
using System.Collections.Generic;
using System.Linq;

namespace Tortabex.Animation
{
  /// <summary>Dense per-triangle frame output: 9 position floats, 9 normal floats
  /// and one material slot per triangle.</summary>
  public sealed class FrameBuffer
  {
    public float[] Positions { get; }
    public float[] Normals { get; }
    public byte[] TriangleSlots { get; }
    public int Capacity { get; }
    public int TriangleCount { get; internal set; }
    public double Time { get; internal set; }
    public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
    /// <summary>
    /// After ComputeBounds on at least one triangle, min is never above max; the extra check also
    /// covers bounds never computed.
    /// </summary>
    public bool HasBounds => TriangleCount > 0 && MinX <= MaxX;

    public FrameBuffer(int triangleCapacity)
    {
      // A negative capacity becomes an empty buffer, so the arrays are never given a negative
      // length.
      Capacity = Math.Max(0, triangleCapacity);
      Positions = new float[Capacity * 9];
      Normals = new float[Capacity * 9];
      TriangleSlots = new byte[Capacity];
    }

    internal void ComputeBounds()
    {
      // These starting extremes are overwritten by the first vertex, so they never remain in a
      // non-empty result.
      double minX = double.MaxValue, minY = minX, minZ = minX, maxX = double.MinValue, maxY = maxX, maxZ = maxX;
      int vertexCount = TriangleCount * 9;
      // The step of 3 walks one vertex at a time, so every vertex of every triangle counts toward
      // the bounds.
      for (int i = 0; i < vertexCount; i += 3)
      {
        float x = Positions[i], y = Positions[i + 1], z = Positions[i + 2];
        if (x < minX) minX = x; if (x > maxX) maxX = x;
        if (y < minY) minY = y; if (y > maxY) maxY = y;
        if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
      }
      MinX = minX; MinY = minY; MinZ = minZ; MaxX = maxX; MaxY = maxY; MaxZ = maxZ;
    }
  }

  /// <summary>Sun direction for one variant, either fixed or interpolated along a path
  /// of waypoints by that variant's state channel.</summary>
  public sealed class SceneSun
  {
    /// <summary>The key's variant label, e.g. <c>"Day"</c>.</summary>
    public string Variant { get; set; }
    /// <summary>The sun's direction when no path applies. <c>null</c> = no light.</summary>
    public Vec3? Fixed { get; set; }
    /// <summary>Ordered sun-arc waypoints. Empty = <see cref="Fixed"/> is used.</summary>
    public IReadOnlyList<Vec3?> Path { get; set; } = Array.Empty<Vec3?>();

    /// <summary>The sun direction for this frame: <see cref="Fixed"/> when there is no state channel
    /// for <see cref="Variant"/> or no path, otherwise an interpolation between neighbouring
    /// <see cref="Path"/> waypoints. <paramref name="t"/> is raw state 0..1.</summary>
    public Vec3? At(AnimationDefinition def, double t)
    {
      // When several State channels target the same variant, the last one wins.
      AnimationChannel ch = def?.Channels.LastOrDefault(c => c.Property == AnimationProperty.State && c.Variant == Variant);
      if (ch == null || Path.Count == 0) return Fixed;
      // The eased value is mapped onto waypoint segments; e.g. with 4 waypoints, a value of 0.5
      // gives f = 1.5.
      double f = Math.Max(0, Math.Min(1, ch.Track.Evaluate(t))) * (Path.Count - 1);
      // The index is capped at the second-to-last waypoint, so f = Count - 1 still lands on the
      // final segment with a blend of 1.
      int i = Math.Min(Path.Count - 2, (int)Math.Floor(f));
      // This check comes after the index is computed because a single waypoint gives i = -1, which
      // must not be used.
      if (Path.Count == 1) return Path[0];
      Vec3? a = Path[i], b = Path[i + 1];
      // When one end of the segment has no direction, the other end is returned unblended, or null
      // when both are missing.
      if (!a.HasValue || !b.HasValue) return a ?? b;
      // If the blend collapses toward zero length, the segment's start waypoint is used as the
      // direction.
      return Vec3.Lerp(a.Value, b.Value, f - i).Normalized(a.Value);
    }
  }

  /// <summary>Static/dynamic split of a scene: <see cref="Static"/> holds the unmoving
  /// geometry, <see cref="DynamicParts"/> the parts animated per frame.</summary>
  public sealed class SceneLayout
  {
    internal int[] DynamicParts;
    internal int[] DynamicOffsets;
    public int DynamicTriangles { get; internal set; }
    public FrameBuffer Static { get; internal set; }
    /// <summary>The definition this layout was built from.</summary>
    public AnimationDefinition Definition { get; internal set; }
  }
}
