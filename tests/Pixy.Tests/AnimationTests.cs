using Tortabex.Animation;
using FastPreview = Tortabex.PatternLab.FastPreview;
using Geo = Tortabex.PatternLab.Geo;
using V2 = Tortabex.PatternLab.V2;
using Xunit;

namespace Pixy.Tests;

public class AnimationTests
{
    // A 2 ft square in the XY plane around the origin, as two triangles.
    private static AnimationPart Square(double order = 0, int slot = 0) => new(
        TriangleMesh.FromTriangles(new[]
        {
            new[] { new Vec3(-1, -1, 0), new Vec3(1, -1, 0), new Vec3(1, 1, 0) },
            new[] { new Vec3(-1, -1, 0), new Vec3(1, 1, 0), new Vec3(-1, 1, 0) },
        }),
        slot, PartKinematics.None, Vec3.Zero, Vec3.UnitZ, Vec3.UnitX, order, AnimationProperties.All);

    private static AnimationScene Scene(params AnimationPart[] parts) =>
        new(new AnimationSourceInfo("test", "Test", "run"), parts, new[] { new SceneMaterial("Red", 200, 40, 40) });

    private static CameraSnapshot TopView() => new()
    {
        Eye = new Vec3(0, 0, 20), Forward = new Vec3(0, 0, -1), Up = Vec3.UnitY, Perspective = false,
        HorizontalExtent = 8, VerticalExtent = 6, TargetDistance = 20, NearDistance = 0.1,
        ViewPixelWidth = 64, ViewPixelHeight = 48,
    };

    [Fact]
    public void Frames_SampleTheTracksOverTime_AndTheSoftwareRendererDrawsThem()
    {
        var scene = Scene(Square());
        var playback = new PlaybackSettings { DurationSeconds = 2, FramesPerSecond = 10 };
        var slide = new AnimationChannel(AnimationProperty.Translation, ScalarTrack.FromTo(0, 2, Easing.Linear));
        var layout = scene.SetDefinition(new AnimationDefinition(playback, new[] { slide }));
        var buffer = AnimationScene.CreateFrameBuffer(layout);

        Assert.Equal(20, playback.FrameCount);
        var minX = new List<double>();
        for (int i = 0; i < playback.FrameCount; i += 5)
        {
            AnimationScene.EvaluateFrame(scene, layout, playback.TimeOfFrame(i), buffer);
            minX.Add(buffer.MinX);
        }
        // Frames 0, 5, 10, 15 are 0, 0.5, 1 and 1.5 s into a 2 s slide of 2 ft.
        Assert.Equal(new[] { -1.0, -0.5, 0.0, 0.5 }, minX.Select(x => Math.Round(x, 6)));

        using var renderer = new SoftwareFrameRenderer(TopView(), 64, 48, 1, false);
        renderer.Attach(scene, layout);
        AnimationScene.EvaluateFrame(scene, layout, 0, buffer);
        renderer.Present(buffer);
        byte[] first = (byte[])renderer.Image.Clone();
        AnimationScene.EvaluateFrame(scene, layout, 1.9, buffer);
        renderer.Present(buffer);

        Assert.Equal(64 * 48 * 4, first.Length);
        int centre = (24 * 64 + 32) * 4, corner = 0;
        Assert.NotEqual(first[corner + 2], first[centre + 2]);          // the square is drawn over the background
        Assert.True(first[centre + 2] > first[centre]);                   // in its red palette colour
        Assert.False(first.AsSpan().SequenceEqual(renderer.Image));       // and has moved by the later frame
    }

    [Fact]
    public void Tracks_EaseFromStartToEnd_AndThereAndBackReturns()
    {
        foreach (var easing in new[] { Easing.Linear, Easing.EaseOut, Easing.EaseInOut })
        {
            var track = ScalarTrack.FromTo(10, 20, easing);
            Assert.Equal(10, track.Evaluate(0), 9);
            Assert.Equal(20, track.Evaluate(1), 9);
            Assert.Equal(20, track.Evaluate(7), 9);                      // held at the end past it
            var back = ScalarTrack.ThereAndBack(10, 20, easing);
            Assert.Equal(20, back.Evaluate(0.5), 9);
            Assert.Equal(10, back.Evaluate(1), 9);
        }
        Assert.True(ScalarTrack.FromTo(0, 1, Easing.EaseOut).Evaluate(0.25) > 0.25);
        Assert.True(ScalarTrack.FromTo(0, 1, Easing.EaseInOut).Evaluate(0.25) < 0.25);
    }

    [Fact]
    public void Playback_NormalisesTimeAndCountsFrames()
    {
        var playback = new PlaybackSettings();
        Assert.Equal(180, playback.FrameCount);                          // six seconds at 30 fps
        Assert.Equal(0.5, playback.Normalize(3));
        Assert.Equal(1, playback.Normalize(60));
        Assert.Equal(0, playback.Normalize(-1));
        Assert.Equal(0, new PlaybackSettings { DurationSeconds = 0 }.Normalize(1));
        Assert.Equal(1, new PlaybackSettings { DurationSeconds = 0.01, FramesPerSecond = 30 }.FrameCount);
    }

    [Fact]
    public void Channels_StaggerLaterParts_AndRevealByOrder()
    {
        var rise = new AnimationChannel(AnimationProperty.Translation, ScalarTrack.FromTo(0, 1, Easing.Linear), stagger: 0.5);
        Assert.Equal(0.5, rise.ValueFor(0.25, 0), 9);                    // the first part is under way
        Assert.Equal(0, rise.ValueFor(0.25, 1), 9);                      // the last still waits
        Assert.Equal(1, rise.ValueFor(1, 1), 9);                         // and arrives by the end

        var reveal = new AnimationChannel(AnimationProperty.Visibility, ScalarTrack.FromTo(0, 1, Easing.Linear), stagger: 0.5);
        var definition = new AnimationDefinition(new PlaybackSettings(), new[] { reveal });
        Assert.True(AnimationScene.EvaluatePose(Square(order: 0.3), definition, 0.4).Moved);
        Assert.False(AnimationScene.EvaluatePose(Square(order: 0.5), definition, 0.4).Moved);
        Assert.False(AnimationScene.EvaluatePose(Square(order: 0), definition, 0).Moved);
    }

    [Fact]
    public void Layout_BakesUnanimatedPartsOnce_AndAnimatesOnlyThoseWhosePropertyIsDriven()
    {
        var fixedPart = new AnimationPart(Square().Rest, 0, PartKinematics.None, Vec3.Zero, Vec3.UnitZ, Vec3.UnitX, 0,
            AnimationProperties.Visibility);
        var scene = Scene(Square(), fixedPart);
        var spin = new AnimationChannel(AnimationProperty.Rotation, ScalarTrack.FromTo(0, 90, Easing.Linear));
        var layout = scene.SetDefinition(new AnimationDefinition(new PlaybackSettings(), new[] { spin }));

        Assert.Equal(2, layout.DynamicTriangles);
        Assert.Equal(2, layout.Static.TriangleCount);
        Assert.Equal(AnimationProperties.Rotation, layout.Definition.AnimatedProperties);
        Assert.Equal(0, scene.SetDefinition(null).DynamicTriangles);
        Assert.Throws<ArgumentException>(() => AnimationScene.EvaluateFrame(scene, layout, 0, new FrameBuffer(1)));
    }

    [Fact]
    public void Export_IsRefusedUpFront_WithoutACamera_AnOutputPath_OrAnEncoderOnTheMachine()
    {
        var scene = Scene(Square());
        var layout = scene.SetDefinition(new AnimationDefinition(new PlaybackSettings()));
        var video = new VideoExportOptions { OutputPath = Path.Combine(Path.GetTempPath(), "pixy-no-encoder.mp4") };

        Assert.Throws<InvalidOperationException>(() => { _ = VideoExporter.ExportAsync(scene, layout, null, video, null, CancellationToken.None); });
        Assert.Throws<ArgumentException>(() => { _ = VideoExporter.ExportAsync(scene, layout, TopView(), new VideoExportOptions(), null, CancellationToken.None); });

        if (OperatingSystem.IsWindows() || VideoEncoderCatalog.FindAvailable(out _) != null) return;
        // No encoder anywhere: the video is refused before a frame is drawn (saving frames only is the way left).
        var refused = Assert.Throws<InvalidOperationException>(() => { _ = VideoExporter.ExportAsync(scene, layout, TopView(), video, null, CancellationToken.None); });
        Assert.Contains("No video encoder found", refused.Message);
        Assert.False(File.Exists(video.OutputPath));
    }

    private static object Call(string name, params object[] args) => typeof(Tortabex.PatternGenerator)
        .GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, args)!;

    [Fact]
    public void FadeHolesStayClosedWhereAPieceIsKept_AndHingedDoorsSwingTheSameWhereverTheyStand()
    {
        // Holes mode: the left piece keeps its size, the right one fades to half; only the right
        // one is cut from the slab and given a morphing unit.
        var map = Tortabex.PatternLab.FaceMap.PlanarMap(10, 5, new double[3], new[] { 1.0, 0, 0 }, new[] { 0, 1.0, 0 }, new[] { 0, 0, 1.0 });
        var outer = Geo.Rect(0, 0, 10, 5);
        var full = new List<List<V2>> { Geo.Rect(2, 2, 3, 3), Geo.Rect(6, 2, 7, 3) };
        var faded = new List<List<V2>> { full[0], Geo.Rect(6.25, 2.25, 6.75, 2.75) };
        var units = new List<AnimationUnit>();
        Call("BuildFadeUnits", new Tortabex.PatternOptions { CreateHoles = true }, outer, new List<List<V2>>(),
            map, 0.0, 0.5, faded, full, units);
        var oneHole = new List<float>();
        FastPreview.Slab(oneHole, map, outer, new List<List<V2>> { full[1] }, 0.001, 0.501, 0);

        Assert.Equal(2, units.Count);
        Assert.Equal(oneHole.Count / 9, units[0].Mesh.TriangleCount);

        // A 1 by 2 ft door at the frame's left edge and the same door 4 ft along move alike.
        var door = Geo.Rect(0, 0, 1, 2);
        var moved = door.Select(p => new V2(p.X + 4, p.Y)).ToList();
        var here = (Func<V2, double, V2>)Call("OpeningMotion", "HingedDoor", door, new V2(0.5, 1));
        var there = (Func<V2, double, V2>)Call("OpeningMotion", "HingedDoor", moved, new V2(4.5, 1));
        foreach (double t in new[] { 0, 0.5, 1 })
            for (int i = 0; i < door.Count; i++)
            {
                Assert.Equal(here(door[i], t).X + 4, there(moved[i], t).X, 9);
                Assert.Equal(here(door[i], t).Y, there(moved[i], t).Y, 9);
            }
    }
}
