using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PetCompanion.Core.Assets;

namespace PetCompanion.Core.Config;

/// <summary>One sprite animation of pet-config.json: the atlas sheet it plays and the frame a one-shot holds.</summary>
public sealed record AnimationSettings
{
    public string Sheet { get; init; } = "";
    public int? HoldFrame { get; init; }
}

/// <summary>The pet's configuration (pet-config.json): artwork, timings and names.</summary>
public sealed record PetConfig
{
    /// <summary>The folder the config was read from; every relative path in it is under this.</summary>
    public string BaseDirectory { get; init; } = "";

    public BrandingConfig Branding { get; init; } = new();
    public CompanionSettings Companion { get; init; } = new();
    public MessageSettings Messages { get; init; } = new();
    public AudioSettings Audio { get; init; } = new();
    public IdleMotionSettings IdleMotion { get; init; } = new();
    public PoseMetrics PoseMetrics { get; init; } = PoseMetrics.Default;

    /// <summary>The part of each pose image that holds the character; null for the whole image.</summary>
    public PixelRect? PoseCrop { get; init; }

    /// <summary>The pose shown when a state's own artwork is missing.</summary>
    public string FallbackPose { get; init; } = "idle";

    /// <summary>Alpha below this is treated as fully transparent.</summary>
    public byte AlphaCutoff { get; init; } = 8;

    /// <summary>Height pose images are decoded at, in pixels.</summary>
    public int PoseDecodeHeight { get; init; } = 512;

    /// <summary>Pose name to image path, relative to <see cref="BaseDirectory"/>.</summary>
    public IReadOnlyDictionary<string, string> Poses { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Full path of the message file.</summary>
    public string MessagesFile { get; init; } = "";

    /// <summary>Full path of the sprite atlas; null when the pet has no sprite animations.</summary>
    public string? AtlasPath { get; init; }

    public IReadOnlyDictionary<string, AnimationSettings> Animations { get; init; } = new Dictionary<string, AnimationSettings>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Full path of the pose's image; null when the pose has none.</summary>
    public string? ResolvePosePath(string? pose) =>
        pose != null && Poses.TryGetValue(pose, out var relative) && relative.Length > 0
            ? Path.Combine(BaseDirectory, relative) : null;
}

/// <summary>The loaded config with what was wrong in the file.</summary>
public sealed record PetConfigResult(PetConfig Config, IReadOnlyList<string> Problems);

/// <summary>Reads pet-config.json. A missing or bad file gives the defaults and a problem, never an exception.</summary>
public static class PetConfigLoader
{
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static PetConfigResult Load(string path)
    {
        var problems = new List<string>();
        var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        Document? doc = null;
        try
        {
            if (PetAssets.Exists(path))
                doc = JsonSerializer.Deserialize<Document>(PetAssets.ReadAllText(path), ReadOptions);
            else
                problems.Add("Config file not found: " + Path.GetFileName(path) + "; defaults used.");
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            problems.Add("Config file unreadable (" + Path.GetFileName(path) + "): " + ex.Message + "; defaults used.");
        }
        doc ??= new Document();
        var config = new PetConfig
        {
            BaseDirectory = directory,
            Branding = doc.Branding ?? new(),
            Companion = doc.Companion ?? new(),
            Messages = doc.Messages ?? new(),
            // Effect files are named relative to the config, like every other path in it.
            Audio = doc.Audio is { } audio
                ? audio with { Effects = audio.Effects.ToDictionary(e => e.Key, e => Path.Combine(directory, e.Value), StringComparer.OrdinalIgnoreCase) }
                : new(),
            IdleMotion = doc.IdleMotion ?? new(),
            PoseCrop = doc.PoseCrop,
            FallbackPose = doc.FallbackPose ?? "idle",
            AlphaCutoff = doc.AlphaCutoff ?? 8,
            PoseDecodeHeight = doc.PoseDecodeHeight ?? 512,
            Poses = new Dictionary<string, string>(doc.Poses ?? new(), StringComparer.OrdinalIgnoreCase),
            MessagesFile = Path.Combine(directory, doc.MessagesFile ?? "pet-messages.json"),
            AtlasPath = string.IsNullOrWhiteSpace(doc.Atlas) ? null : Path.Combine(directory, doc.Atlas),
            Animations = new Dictionary<string, AnimationSettings>(doc.Animations ?? new(), StringComparer.OrdinalIgnoreCase),
        };
        return new PetConfigResult(config, problems);
    }

    private sealed class Document
    {
        public BrandingConfig? Branding { get; set; }
        public CompanionSettings? Companion { get; set; }
        public MessageSettings? Messages { get; set; }
        public AudioSettings? Audio { get; set; }
        public IdleMotionSettings? IdleMotion { get; set; }
        public PixelRect? PoseCrop { get; set; }
        public string? FallbackPose { get; set; }
        public byte? AlphaCutoff { get; set; }
        public int? PoseDecodeHeight { get; set; }
        public Dictionary<string, string>? Poses { get; set; }
        public string? MessagesFile { get; set; }
        public string? Atlas { get; set; }
        public Dictionary<string, AnimationSettings>? Animations { get; set; }
    }
}
