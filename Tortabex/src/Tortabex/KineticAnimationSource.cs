/*
 * Exposes the kinetic generator as an animation source. Register adds it to the animation registry
 * with every animation property. Capture validates the stored options, refreshes each face
 * selection and captures through KineticGeneratorEngine. It then rebuilds the preset list from the
 * captured presets, an optional fade preset and two fixed presets. The order of that list depends
 * on whether the sun option is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.Animation;


namespace Tortabex
{
    public sealed class KineticAnimationSource : Tortabex.Animation.IAnimationSource
    {
        public const string KineticToolId = "kinetic-generator";

        private readonly KineticGeneratorOptions _options;

        public string ToolId => bva.epy.ud();

        public string DisplayName => bva.epy.TY();

        public static void Register()
        {
            Tortabex.Animation.AnimationRegistry.Register(new AnimationToolRegistration
            {
                ToolId = bva.epy.ud(),
                DisplayName = bva.epy.TY(),
                Properties = AnimationProperties.All
            });
        }

        public KineticAnimationSource(KineticGeneratorOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(bva.epy.BbA());
            }

            // Options must be non-null; Capture reads only the value returned by
            // KineticVariants.Clone, never the caller's instance.
            _options = KineticVariants.Clone(options);
        }

        public Tortabex.Animation.AnimationCaptureResult Capture(Autodesk.Revit.DB.Document doc, AnimationCaptureLimits limits)
        {
            // Invalid options stop the capture before any document work, and the validation
            // message becomes the exception text.
            if (!_options.TryValidate(out var error))
            {
                throw new InvalidOperationException(error);
            }

            foreach (KineticGeneratorFaceSelection selection in _options.Faces)
            {
                // A failure refreshing one selection is swallowed, so the remaining faces are
                // still refreshed and capture goes ahead.
                try
                {
                    KineticGeneratorEngine.RefreshFaceSelection(doc, selection);
                }
                catch
                {
                }
            }

            AnimationCaptureResult captured = KineticGeneratorEngine.CaptureAnimation(doc, _options, limits ?? new AnimationCaptureLimits());
            // A null preset collection from the engine becomes an empty list, so the later add or
            // insert never receives null.
            List<MotionPreset> list = ((captured.Presets != null) ? captured.Presets.ToList() : null) ?? new List<MotionPreset>();
            List<MotionPreset> sunPresets = list;
            List<MotionPreset> combined = new List<MotionPreset>();
            // With the sun enabled, the captured presets lead the list, ahead of the fade and
            // fixed presets.
            if (_options.Sun != null && _options.Sun.Enabled)
            {
                combined.AddRange(sunPresets);
            }

            if (_options.FadeEnabled)
            {
                // Fade animates State from 0 to 1 and back, relative to the base, with a wider
                // stagger (0.45) than the fixed presets (0.35).
                combined.Add(new MotionPreset
                {
                    Id = bva.epy.bKS(),
                    Label = bva.epy.bKs(),
                    Property = AnimationProperty.State,
                    Start = 0.0,
                    End = 1.0,
                    Min = 0.0,
                    Max = 1.0,
                    Unit = bva.epy.Oo(),
                    DisplayFactor = 100.0,
                    Easing = Easing.EaseInOut,
                    Stagger = 0.45,
                    ThereAndBack = true,
                    RelativeToBase = true,
                    Description = bva.epy.bKT()
                });
            }

            // Both presets are always appended, and only the first one plays there and back.
            combined.AddRange(new List<MotionPreset>
            {
                new MotionPreset
                {
                    Id = bva.epy.bKt(),
                    Label = bva.epy.bKU(),
                    Property = AnimationProperty.State,
                    Start = 0.0,
                    End = 1.0,
                    Min = 0.0,
                    Max = 1.0,
                    Unit = bva.epy.Oo(),
                    DisplayFactor = 100.0,
                    Easing = Easing.EaseInOut,
                    Stagger = 0.35,
                    ThereAndBack = true,
                    Description = bva.epy.bKu()
                },
                new MotionPreset
                {
                    Id = bva.epy.bKV(),
                    Label = bva.epy.Pr(),
                    Property = AnimationProperty.State,
                    Start = 0.0,
                    End = 1.0,
                    Min = 0.0,
                    Max = 1.0,
                    Unit = bva.epy.Oo(),
                    DisplayFactor = 100.0,
                    Easing = Easing.EaseInOut,
                    Stagger = 0.35,
                    Description = bva.epy.bKv()
                }
            });
            // With the sun off, the captured presets go after fade when fade is on, or after both
            // fixed presets otherwise. For example, [fade, A, B] becomes [fade, captured..., A,
            // B], while [A, B] becomes [A, B, captured...].
            if (_options.Sun == null || !_options.Sun.Enabled)
            {
                combined.InsertRange(Math.Min(combined.Count, _options.FadeEnabled ? 1 : 2), sunPresets);
            }

            captured.Presets = combined;
            return captured;
        }
    }
}
