/*
 * AnimationLibrary.Load reads the atlas JSON through PetAssets. For each configured animation,
 * BuildClip looks up its sheet, checks the PNG header with PngInfo, validates every frame with
 * ValidateFrame and builds an AnimationClip. A failure is reported as text into the caller's
 * problems collection and drops only that clip; unreadable atlas JSON instead drops them all. Each
 * clip precomputes its end frame and durations, so FrameAt can map an elapsed time to a frame
 * index and IsFinishedAt can tell when a one-shot has reached its end. Clips are looked up by key
 * without regard to case, and Get returns null for a null or unknown key.
 */
using System.Text.Json;
using PetCompanion.Core.Assets;
using PetCompanion.Core.Config;

namespace PetCompanion.Core.Animation;

public readonly record struct PixelPoint(int X, int Y);

public sealed record AnimationFrame(
    int Index,
    PixelRect Source,
    PixelPoint Pivot,
    TimeSpan Duration);

public sealed class AnimationClip
{
    /// <summary>
    /// Rejects an empty frame list and then derives EndFrame and the two durations; holdFrame only
    /// matters when loop is false.
    /// </summary>
    public AnimationClip(string key, string sheetPath, IReadOnlyList<AnimationFrame> frames, bool loop, int? holdFrame, double characterHeight)
    {
        if (frames.Count == 0)
        {
            throw new ArgumentException("A clip needs at least one frame.", nameof(frames));
        }

        Key = key;
        SheetPath = sheetPath;
        Frames = frames;
        Loop = loop;
        HoldFrame = holdFrame;
        CharacterHeight = characterHeight;
        // A looping clip ends on its final frame, and a one-shot ends on holdFrame when one is
        // given. Example: 4 frames, not looping, hold 2 gives 2; looping gives 3.
        EndFrame = loop ? frames.Count - 1 : holdFrame ?? frames.Count - 1;
        CycleDuration = TimeSpan.FromTicks(frames.Sum(f => f.Duration.Ticks));
        // Sums only the frames before EndFrame, so this is the moment EndFrame first appears.
        // Example: 100, 100, 100 ms with hold 1 gives PlayDuration 100 ms, while CycleDuration is
        // 300 ms.
        PlayDuration = TimeSpan.FromTicks(frames.Take(EndFrame).Sum(f => f.Duration.Ticks));
    }

    public string Key { get; }
    public string SheetPath { get; }
    public IReadOnlyList<AnimationFrame> Frames { get; }
    public bool Loop { get; }
    public int? HoldFrame { get; }
    public double CharacterHeight { get; }

    /// <summary>Last frame actually shown: the hold frame, or the final frame of a looping sheet.</summary>
    public int EndFrame { get; }

    public TimeSpan CycleDuration { get; }
    public TimeSpan PlayDuration { get; }

    /// <summary>Frame index a playback at <paramref name="elapsed"/> shows (extra art past EndFrame never appears).</summary>
    public int FrameAt(TimeSpan elapsed)
    {
        // A negative time is treated as the start of playback.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        if (Loop)
        {
            // Wraps into a single cycle: with a 300 ms cycle, 350 ms becomes 50 ms and maps to
            // frame 0.
            elapsed = TimeSpan.FromTicks(elapsed.Ticks % CycleDuration.Ticks);
        }
        else if (elapsed >= PlayDuration)
        {
            // Once PlayDuration is reached a one-shot stays on EndFrame, so frames after a hold
            // frame never appear.
            return EndFrame;
        }

        // Walks the cumulative durations and returns the first frame whose end lies after elapsed;
        // with 100 ms frames, 150 ms gives frame 1.
        var total = TimeSpan.Zero;
        for (var i = 0; i < Frames.Count; i++)
        {
            total += Frames[i].Duration;
            if (elapsed < total)
            {
                return i;
            }
        }

        return Loop ? 0 : EndFrame;
    }

    /// <summary>
    /// A loop never finishes; a one-shot counts as finished as soon as EndFrame is reached, not
    /// when that frame's duration runs out.
    /// </summary>
    public bool IsFinishedAt(TimeSpan elapsed) => !Loop && elapsed >= PlayDuration;
}

/// <summary>Builds validated clips from atlas.json + the per-sheet PNGs.</summary>
public sealed class AnimationLibrary
{
    private readonly Dictionary<string, AnimationClip> _clips;

    private AnimationLibrary(Dictionary<string, AnimationClip> clips) => _clips = clips;

    public static AnimationLibrary Empty { get; } = new(new Dictionary<string, AnimationClip>(StringComparer.OrdinalIgnoreCase));

    public IReadOnlyCollection<AnimationClip> Clips => _clips.Values;

    public AnimationClip? Get(string? key) => key is not null && _clips.TryGetValue(key, out var clip) ? clip : null;

    public static AnimationLibrary Load(PetConfig config, ICollection<string> problems)
    {
        // With no atlas path or no configured animations nothing is loaded and no problem is
        // reported.
        if (config.AtlasPath is null || config.Animations.Count == 0)
        {
            return Empty;
        }

        Dictionary<string, AtlasSheetDto>? atlas;
        try
        {
            atlas = JsonSerializer.Deserialize<Dictionary<string, AtlasSheetDto>>(
                PetAssets.ReadAllText(config.AtlasPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A read or parse failure disables every animation and is reported once instead of
            // propagating.
            problems.Add($"Sprite atlas unreadable ({Path.GetFileName(config.AtlasPath)}); all animations use static poses: " + ex.Message);
            return Empty;
        }

        if (atlas is null)
        {
            problems.Add("Sprite atlas is empty; all animations use static poses.");
            return Empty;
        }

        // Sheet file names from the config are resolved relative to the atlas's own directory.
        var atlasDir = Path.GetDirectoryName(config.AtlasPath) ?? ".";
        var clips = new Dictionary<string, AnimationClip>(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, settings) in config.Animations)
        {
            var clip = BuildClip(key, settings, atlas, atlasDir, out var clipProblems);
            if (clip is not null)
            {
                // The dictionary ignores case, so a later key differing only in case replaces an
                // earlier clip.
                clips[key] = clip;
            }

            foreach (var problem in clipProblems)
            {
                problems.Add($"Animation '{key}': {problem}");
            }

            if (clip is null)
            {
                problems.Add($"Animation '{key}' disabled; its states use static poses.");
            }
        }

        return new AnimationLibrary(clips);
    }

    private static AnimationClip? BuildClip(string key, AnimationSettings settings, Dictionary<string, AtlasSheetDto> atlas, string atlasDir, out List<string> problems)
    {
        // Every null return leaves at least one reason here; warnings can also accompany a clip
        // that is built.
        problems = [];
        if (!atlas.TryGetValue(settings.Sheet, out var sheet) || sheet is null)
        {
            problems.Add($"sheet '{settings.Sheet}' not found in atlas");
            return null;
        }

        var sheetPath = Path.Combine(atlasDir, settings.Sheet);
        var png = PngInfo.TryRead(sheetPath);
        if (png is null)
        {
            problems.Add($"sheet file missing or not a PNG ({settings.Sheet})");
            return null;
        }

        if (!png.HasAlphaChannel)
        {
            // A missing alpha channel is only a warning; the clip is still built.
            problems.Add("sheet has no alpha channel");
        }

        // image_size must be exactly two numbers equal to the width and height read from the PNG
        // header.
        if (sheet.Image_Size is not { Length: 2 } size || size[0] != png.Width || size[1] != png.Height)
        {
            problems.Add($"atlas image_size does not match the file ({png.Width}x{png.Height})");
            return null;
        }

        var frames = new List<AnimationFrame>();
        var frameHeights = new List<int>();
        var raw = sheet.Frames ?? [];
        // An empty frame list, or a frame_count that disagrees with the number of entries, rejects
        // the sheet.
        if (raw.Length == 0 || raw.Length != sheet.Frame_Count)
        {
            problems.Add($"frame list ({raw.Length}) does not match frame_count ({sheet.Frame_Count})");
            return null;
        }

        for (var i = 0; i < raw.Length; i++)
        {
            var f = raw[i];
            // The first invalid frame rejects the whole clip.
            var ok = ValidateFrame(f, i, png.Width, png.Height);
            if (ok is not null)
            {
                problems.Add($"frame {i}: {ok}");
                return null;
            }

            // ValidateFrame has already checked the lengths of these arrays, so the null-forgiving
            // accesses hold.
            var src = f.Source_Rect!;
            frames.Add(new AnimationFrame(i, new PixelRect(src[0], src[1], src[2], src[3]), new PixelPoint(f.Pivot![0], f.Pivot![1]), TimeSpan.FromMilliseconds(f.Duration_Ms)));
            // Visible height is the fourth bounds entry minus the second, which ValidateFrame
            // requires to be positive.
            frameHeights.Add(f.Visible_Bounds![3] - f.Visible_Bounds![1]);
        }

        if (settings.HoldFrame is { } hold && (hold < 0 || hold >= frames.Count))
        {
            problems.Add($"holdFrame {hold} is outside 0..{frames.Count - 1}");
            return null;
        }

        // A looping sheet keeps its clip, but the hold frame is dropped when the clip is built.
        if (settings.HoldFrame is not null && sheet.Loop)
        {
            problems.Add("holdFrame is ignored for looping sheets");
        }

        // Median visible height across frames.
        frameHeights.Sort();
        // For an even count this takes the upper middle value: heights 40, 42, 44, 46 give 44.
        var characterHeight = frameHeights[frameHeights.Count / 2];

        return new AnimationClip(key, sheetPath, frames, sheet.Loop, sheet.Loop ? null : settings.HoldFrame, characterHeight);
    }

    /// <summary>Null when the frame entry is usable; otherwise the reason it is not.</summary>
    internal static string? ValidateFrame(AtlasFrameDto f, int expectedIndex, int imageWidth, int imageHeight)
    {
        // Each entry's index must equal its position in the frames array.
        if (f.Index != expectedIndex)
        {
            return $"index {f.Index} out of order";
        }

        if (f.Source_Rect is not { Length: 4 } rect)
        {
            return "source_rect must be [x, y, width, height]";
        }

        if (rect[2] <= 0 || rect[3] <= 0)
        {
            return "source_rect has no area";
        }

        // Example: a 64-wide rect at x 960 fits a 1024-wide sheet exactly, while at x 961 it does
        // not.
        if (rect[0] < 0 || rect[1] < 0 || rect[0] + rect[2] > imageWidth || rect[1] + rect[3] > imageHeight)
        {
            return "source_rect lies outside the sheet";
        }

        // The pivot is relative to the frame and may sit on its right or bottom edge.
        if (f.Pivot is not { Length: 2 } pivot || pivot[0] < 0 || pivot[1] < 0 || pivot[0] > rect[2] || pivot[1] > rect[3])
        {
            return "pivot missing or outside the frame";
        }

        if (f.Duration_Ms <= 0 || f.Duration_Ms > 10000)
        {
            return "duration_ms must be between 1 and 10000";
        }

        if (f.Visible_Bounds is not { Length: 4 } bounds || bounds[3] - bounds[1] <= 0)
        {
            return "visible_bounds missing or empty";
        }

        return null;
    }

    // DTOs mirror the atlas.json layout.
    internal sealed class AtlasSheetDto
    {
        public string? Image { get; set; }
        public int[]? Image_Size { get; set; }
        public int Frame_Count { get; set; }
        public bool Loop { get; set; }
        public AtlasFrameDto[]? Frames { get; set; }
    }

    internal sealed class AtlasFrameDto
    {
        public int Index { get; set; }
        public int[]? Source_Rect { get; set; }
        public int[]? Pivot { get; set; }
        public int[]? Visible_Bounds { get; set; }
        public int Duration_Ms { get; set; }
    }
}
