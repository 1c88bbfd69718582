using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Life;

namespace PetCompanion.Core.Config;

/// <summary>What the user chose for the pet: saved with the user settings.</summary>
public sealed class PetPreferences
{
    /// <summary>The name the user gave the pet; empty keeps the product's own name.</summary>
    public string CompanionName { get; set; } = "";

    /// <summary>The name the pet answers to.</summary>
    [JsonIgnore]
    public string DisplayName => CleanName(CompanionName) ?? "Pixy";

    public bool OnboardingCompleted { get; set; }
    public StartupMode Startup { get; set; } = StartupMode.ManualButton;
    public FirstOpenAction FirstOpen { get; set; } = FirstOpenAction.HelpMenu;
    public NavigationMode Navigation { get; set; } = NavigationMode.WalkToTool;
    public IdlePlacement Idle { get; set; } = IdlePlacement.LastPosition;
    public SpeechMode Speech { get; set; } = SpeechMode.ShortMessages;
    public PersonalityLevel Personality { get; set; } = PersonalityLevel.Normal;
    public GuidanceLevel Guidance { get; set; } = GuidanceLevel.Balanced;

    public bool AudioMuted { get; set; }
    public double AudioVolume { get; set; } = 0.6;
    public bool SoundEffects { get; set; } = true;
    public bool SpokenMessages { get; set; } = true;

    /// <summary>Seconds a message stays up; null uses the configured duration.</summary>
    public double? SpeechSeconds { get; set; }

    public double CharacterScale { get; set; } = 1.0;
    public double AnimationSpeed { get; set; } = 1.0;
    public bool IdleAnimation { get; set; } = true;
    public bool ReducedMotion { get; set; }
    public bool DoNotDisturb { get; set; }
    public bool IsSnoozed { get; set; }
    public bool ExplainOnHover { get; set; }
    public bool MuteIntroShown { get; set; }
    public bool BreakReminders { get; set; } = true;
    public bool SaveReminders { get; set; } = true;
    public int BreakGameBest { get; set; }

    public bool SmartPetEnabled { get; set; }
    public bool SmartPetOffered { get; set; }
    public bool SmartPetDownloadApproved { get; set; }
    public PetBrainMode BrainMode { get; set; } = PetBrainMode.LocalWithCloudOffer;
    public SmartModelChoice SmartModel { get; set; } = SmartModelChoice.Auto;
    public bool AllowTinyModel { get; set; } = true;
    public bool AllowSmallModel { get; set; } = true;
    public bool AllowLargeModel { get; set; } = true;
    public bool KeepModelWarm { get; set; }

    public bool CloudConsentGiven { get; set; }
    public bool CloudProjectContext { get; set; }
    public bool CloudProjectTools { get; set; }

    public bool LocalBridgeEnabled { get; set; }
    public bool LocalBridgeSelection { get; set; }

    public string? CurrentTutorialId { get; set; }
    public int? CurrentTutorialStep { get; set; }
    public List<string> CompletedTutorials { get; set; } = new();
    public List<string> ExplainedTools { get; set; } = new();
    public List<string> DismissedHints { get; set; } = new();

    /// <summary>Tool ids most recent first.</summary>
    public List<string> RecentTools { get; set; } = new();

    /// <summary>How many tools <see cref="RecentTools"/> keeps.</summary>
    public const int RecentLimit = 8;

    /// <summary>The pet may greet when the user has not asked for quiet.</summary>
    [JsonIgnore]
    public bool AllowsGreeting => !DoNotDisturb && !IsSnoozed && Speech != SpeechMode.Silent;

    /// <summary>Messages may be spoken aloud.</summary>
    [JsonIgnore]
    public bool AllowsSpokenMessages => !AudioMuted && SpokenMessages && Speech != SpeechMode.Silent;

    /// <summary>The pet may walk across the screen to show something.</summary>
    [JsonIgnore]
    public bool AllowsMovement => !ReducedMotion && Navigation != NavigationMode.ExplainOnly;

    /// <summary>Puts the tool first in <see cref="RecentTools"/>, keeping at most <see cref="RecentLimit"/>.</summary>
    public void NoteRecent(string toolId)
    {
        if (string.IsNullOrWhiteSpace(toolId)) return;
        RecentTools.RemoveAll(t => string.Equals(t, toolId, StringComparison.OrdinalIgnoreCase));
        RecentTools.Insert(0, toolId);
        if (RecentTools.Count > RecentLimit) RecentTools.RemoveRange(RecentLimit, RecentTools.Count - RecentLimit);
    }

    /// <summary>A copy that shares no list with this one.</summary>
    public PetPreferences Clone()
    {
        var copy = (PetPreferences)MemberwiseClone();
        copy.CompletedTutorials = new List<string>(CompletedTutorials);
        copy.ExplainedTools = new List<string>(ExplainedTools);
        copy.DismissedHints = new List<string>(DismissedHints);
        copy.RecentTools = new List<string>(RecentTools);
        return copy;
    }

    /// <summary>This build's recommended values.</summary>
    public static PetPreferences Recommended() => new();

    /// <summary>Brings values read from a file or typed in back into range.</summary>
    public void Normalize()
    {
        CompanionName = CleanName(CompanionName) ?? "";
        AudioVolume = Math.Clamp(AudioVolume, 0, 1);
        CharacterScale = Math.Clamp(CharacterScale, 0.5, 2.0);
        AnimationSpeed = Math.Clamp(AnimationSpeed, 0.5, 2.0);
        if (SpeechSeconds is { } seconds) SpeechSeconds = Math.Clamp(seconds, 1, 60);
        if (CurrentTutorialStep is < 0) CurrentTutorialStep = null;
        if (RecentTools.Count > RecentLimit) RecentTools.RemoveRange(RecentLimit, RecentTools.Count - RecentLimit);
    }

    /// <summary>
    /// A usable name of one or two words: letters, digits, spaces, hyphens and apostrophes, at
    /// most 24 characters, inner spaces collapsed. Null when nothing usable is left.
    /// </summary>
    public static string? CleanName(string? name)
    {
        if (name == null) return null;
        var kept = new string(name.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '\'').ToArray());
        var words = kept.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2);
        var cleaned = string.Join(" ", words);
        if (cleaned.Length > 24) cleaned = cleaned[..24].TrimEnd();
        return cleaned.Length == 0 ? null : cleaned;
    }
}

/// <summary>The user's settings file: preferences and where the pet stood.</summary>
public sealed class UserSettings
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PetCompanion", "settings.json");

    /// <summary>Where settings lived before they moved to the local profile.</summary>
    public static string LegacyPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PetCompanion", "settings.json");

    public PetPreferences Preferences { get; set; } = new();
    public bool AnimationEnabled { get; set; } = true;
    public double? CompanionX { get; set; }
    public double? CompanionY { get; set; }

    /// <summary>
    /// Reads the file; a missing file gives defaults, an unreadable one gives defaults and a
    /// problem. Never throws.
    /// </summary>
    public static UserSettings Load(string? path, ICollection<string>? problems = null)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new UserSettings();
        try
        {
            var settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path), Options) ?? new UserSettings();
            settings.Preferences ??= new PetPreferences();
            settings.Preferences.Normalize();
            return settings;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            problems?.Add("Settings unreadable (" + Path.GetFileName(path) + "): " + ex.Message);
            return new UserSettings();
        }
    }

    /// <summary>Loads <paramref name="path"/>; when it does not exist yet, the legacy file is read and saved to it.</summary>
    public static UserSettings LoadWithMigration(string path, string legacyPath, ICollection<string>? problems = null)
    {
        if (File.Exists(path) || !File.Exists(legacyPath)) return Load(path, problems);
        var settings = Load(legacyPath, problems);
        if (!settings.TrySave(path)) problems?.Add("Settings could not be moved to " + path);
        return settings;
    }

    /// <summary>Writes the file through a temporary one; false when it could not be written.</summary>
    public bool TrySave(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Options));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }
}
