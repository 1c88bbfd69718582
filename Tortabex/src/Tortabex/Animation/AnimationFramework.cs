using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.UI;

namespace Tortabex.Animation
{
    /// <summary>
    /// The shared entry of every tool's Animate (and Fabricate) button: captures the tool's run,
    /// starts a preview on the active 3D view and opens the player beside it. One player at a
    /// time; opening another closes the first.
    /// </summary>
    public static class AnimationFramework
    {
        private static AnimationPlayer s_current;
        private static bool s_fabricationRequested;
        private static TaskCompletionSource<string> s_autoPlay;

        /// <summary>True while a player is open (the static previews hold back meanwhile).</summary>
        public static bool IsOpen => s_current != null;

        public static bool IsOpenFor(string toolId) =>
            s_current != null && string.Equals(s_current.ToolId, toolId, StringComparison.OrdinalIgnoreCase);

        public static void CloseCurrent()
        {
            var current = s_current;
            s_current = null;
            current?.Close();
        }

        /// <summary>The Animate button was pressed: the next Open plays the animation.</summary>
        public static void RequestAnimation() => s_fabricationRequested = false;

        /// <summary>The Fabricate button was pressed: the next Open opens on fabrication.</summary>
        public static void RequestFabrication() => s_fabricationRequested = true;

        /// <summary>The next Open starts playing at once; the task tells how that went.</summary>
        public static Task<string> RequestAutoPlay()
        {
            s_autoPlay?.TrySetResult("Replaced by a newer request.");
            s_autoPlay = new TaskCompletionSource<string>();
            return s_autoPlay.Task;
        }

        /// <summary>Runs in the Revit context: captures <paramref name="source"/> and opens the player.</summary>
        public static void Open(UIApplication app, IAnimationSource source)
        {
            // The fabrication pack is not part of this player yet; the request is consumed here.
            s_fabricationRequested = false;
            var autoPlay = s_autoPlay;
            s_autoPlay = null;
            CloseCurrent();

            AnimationPreviewSession session;
            IReadOnlyList<MotionPreset> presets;
            try
            {
                var doc = app?.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active document.");
                var capture = source.Capture(doc, new AnimationCaptureLimits());
                if (capture?.Scene == null || capture.Scene.Parts.Count == 0)
                    throw new InvalidOperationException("This result has nothing to animate.");
                presets = capture.Presets.Count > 0
                    ? capture.Presets
                    : GenericMotionPresets.For(capture.Scene.Capabilities, TypicalPartSize(capture.Scene)).ToList();
                session = AnimationPreviewSession.Start(app, source, Definition(new PlaybackSettings(), presets.Take(1)), null, capture);
            }
            catch (Exception ex)
            {
                autoPlay?.TrySetResult(ex.Message);
                MessageBox.Show(ex.Message, AnimationPlayer.AnimateHeading, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ViewContextSnapshot backdrop = null;
            try
            {
                backdrop = ViewContextReader.Capture(session.Document, session.ViewId, session.Scene.Source.ModelElementIds.ToList());
            }
            catch
            {
                // The export then draws the animated parts alone.
            }

            var player = new AnimationPlayer(source.ToolId, source.DisplayName, session, presets, backdrop);
            player.Closed += (_, _) =>
            {
                if (ReferenceEquals(s_current, player)) s_current = null;
            };
            s_current = player;
            player.Show();
            if (autoPlay != null)
            {
                session.Play();
                autoPlay.TrySetResult("Playing " + source.DisplayName + ".");
            }
        }

        /// <summary>The definition that plays the chosen presets with their own values.</summary>
        internal static AnimationDefinition Definition(PlaybackSettings playback, IEnumerable<MotionPreset> chosen) =>
            new AnimationDefinition(playback, chosen.Select(p => p.ToChannel(p.Start, p.End, p.Easing, p.Stagger, p.ThereAndBack)));

        /// <summary>The median of the parts' largest extents, in feet.</summary>
        internal static double TypicalPartSize(AnimationScene scene)
        {
            var sizes = new List<double>();
            foreach (var part in scene.Parts)
            {
                var p = part.Rest.Positions;
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                for (int i = 0; i < p.Length; i += 3)
                {
                    minX = Math.Min(minX, p[i]); maxX = Math.Max(maxX, p[i]);
                    minY = Math.Min(minY, p[i + 1]); maxY = Math.Max(maxY, p[i + 1]);
                    minZ = Math.Min(minZ, p[i + 2]); maxZ = Math.Max(maxZ, p[i + 2]);
                }
                sizes.Add(Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ)));
            }
            if (sizes.Count == 0) return 1;
            sizes.Sort();
            return sizes[sizes.Count / 2];
        }
    }
}
