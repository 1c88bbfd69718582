using System.Collections.Generic;

namespace Tortabex.Animation;

/// <summary>A ready-made motion that the viewer can turn into an animation channel.</summary>
public sealed class MotionPreset
{
 public string Id { get; set; }
 public string Label { get; set; }
 public AnimationProperty Property { get; set; }
 public double Start { get; set; }
 public double End { get; set; }
 public double Min { get; set; }
 public double Max { get; set; }
 public string Unit { get; set; } = string.Empty;
 public double DisplayFactor { get; set; } = 1;
 public Easing Easing { get; set; } = Easing.EaseInOut;
 public double Stagger { get; set; }
 public bool ThereAndBack { get; set; }
 public string Description { get; set; } = string.Empty;
 public bool RelativeToBase { get; set; }
 public string Variant { get; set; }
 public double? ClockStartHour { get; set; }
 public double? ClockEndHour { get; set; }

 public AnimationChannel ToChannel(double start, double end, Easing easing, double stagger, bool thereAndBack)
 {
  // There-and-back tracks return to the start value by the end instead of holding at the end
  // value.
  var track = thereAndBack ? ScalarTrack.ThereAndBack(start, end, easing) : ScalarTrack.FromTo(start, end, easing);
  return new AnimationChannel(Property, track, stagger, RelativeToBase, Variant);
 }
}

/// <summary>The universal verbs, instantiated for the exact scene and capability vector the tool captured.</summary>
public static class GenericMotionPresets
{
 public static IEnumerable<MotionPreset> For(AnimationProperties caps, double typicalPartSizeFeet)
 {
  // The slide stroke is half the typical part size, rounded to hundredths and never below 0.25 ft.
  // A 3 ft part gives 1.5 ft; a 0.2 ft part gives 0.25 ft.
  double stroke = System.Math.Max(0.25, System.Math.Round(typicalPartSizeFeet * 0.5, 2));
  // Presets are offered only for properties the capture supports, so the viewer never shows a verb
  // that would move nothing.
  if (caps.Has(AnimationProperty.Visibility))
   yield return new MotionPreset
   {
    Id = "visibility", Label = "Reveal / hide", Property = AnimationProperty.Visibility,
    Start = 0, End = 1, Min = 0, Max = 1, Unit = "percent", DisplayFactor = 100,
    Easing = Easing.Linear, Description = "Each part switches in at its own time"
   };
  if (caps.Has(AnimationProperty.Rotation))
   yield return new MotionPreset
   {
    Id = "rotate", Label = "Rotate", Property = AnimationProperty.Rotation,
    Start = 0, End = 360, Min = -720, Max = 720, Unit = "degrees",
    Easing = Easing.EaseInOut, Stagger = 0.3,
    Description = "Spins the element about its own center"
   };
  if (caps.Has(AnimationProperty.Translation))
   yield return new MotionPreset
   {
    Id = "slide", Label = "Slide", Property = AnimationProperty.Translation,
    Start = 0, End = stroke, Min = -50, Max = 50, Unit = "feet",
    Easing = Easing.EaseInOut, Stagger = 0.3, ThereAndBack = true,
    Description = "Slides along the element's own direction of depth"
   };
  if (caps.Has(AnimationProperty.Scale))
   yield return new MotionPreset
   {
    Id = "grow", Label = "Grow from zero", Property = AnimationProperty.Scale,
    Start = 0, End = 1, Min = 0, Max = 5, Unit = "factor",
    Easing = Easing.EaseOut, Stagger = 0.5,
    Description = "Scales the element out of its own center"
   };
 }
}

/// <summary>
/// Triangle budgets for one capture.
/// </summary>
public sealed class AnimationCaptureLimits
{
 public int TriangleBudget { get; set; } = 1_200_000;
 public int AnimatedTriangleBudget { get; set; } = 350_000;
}

/// <summary>
/// Result of capturing a tool run for animation.
/// </summary>
public sealed class AnimationCaptureResult
{
 public AnimationScene Scene { get; set; }
 public IReadOnlyList<MotionPreset> Presets { get; set; } = System.Array.Empty<MotionPreset>();
 public List<float[]> FabricationPieces { get; set; }
 public List<string> Notes { get; } = new();
}

/// <summary>
/// Declares a tool that can produce animatable scenes and the properties it can animate.
/// </summary>
public sealed class AnimationToolRegistration
{
 public string ToolId { get; set; }
 public string DisplayName { get; set; }
 public AnimationProperties Properties { get; set; }
}

/// <summary>
/// Thread-safe registry of tools that support animation.
/// </summary>
public static class AnimationRegistry
{
 /// <summary>Content of the Animate and Fabricate buttons until their icon is set.</summary>
 public const string AnimateColor = "";

 private static readonly object Gate = new();
 private static readonly Dictionary<string, AnimationToolRegistration> Tools =
  new(System.StringComparer.OrdinalIgnoreCase);

 /// <summary>Registers or replaces a generator. Requires at least one animated property.</summary>
 public static void Register(AnimationToolRegistration registration)
 {
  if (registration == null || string.IsNullOrWhiteSpace(registration.ToolId)) return;
  // A tool with no animatable property is ignored, so IsSupported only reports tools that can
  // animate something.
  if (registration.Properties == AnimationProperties.None) return;
  lock (Gate)
  {
   // Tool ids ignore case, so a re-registration differing only in case replaces the earlier entry.
   Tools[registration.ToolId] = registration; // idempotent re-registration
  }
 }

 /// <summary>Thread-safe lookup.</summary>
 public static bool IsSupported(string toolId)
 {
  if (string.IsNullOrEmpty(toolId)) return false;
  lock (Gate) return Tools.ContainsKey(toolId);
 }

 /// <summary>Returns the registration, or null if the tool is unknown. Thread-safe.</summary>
 public static AnimationToolRegistration Get(string toolId)
 {
  if (string.IsNullOrEmpty(toolId)) return null;
  lock (Gate)
  {
   return Tools.TryGetValue(toolId, out var r) ? r : null;
  }
 }

 /// <summary>Snapshot of all current registrations. Thread-safe.</summary>
 public static IReadOnlyList<AnimationToolRegistration> All
 {
  get
  {
   // The copy is made under the lock, so callers can iterate it while other threads register
   // tools.
   lock (Gate) return new List<AnimationToolRegistration>(Tools.Values);
  }
 }
}
