using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PetCompanion.Core.Animation;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Guidance;
using PetCompanion.Core.Config;
using PetCompanion.Core.Assets;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Life;
using PetCompanion.Core.Messages;
using PetCompanion.Core.Navigation;
using PetCompanion.Wpf.Audio;
using PetCompanion.Wpf.Rendering;
namespace PetCompanion.Wpf;
/// <summary>
/// The per-process pet state – loaded assets, catalogs and the greeting policy – built once by
/// the add-in at start-up and handed to each pet window.
/// </summary>
public sealed class PetSession 
{
    private PetSession(
        PetConfig config,
        MessageCatalog messages,
        AnimationLibrary animations,
        IPetLog log,
        string? settingsPath,
        ToolCatalog tools,
        GuidanceCatalog guidance,
        FeatureGuide features,
        TroubleshootingCatalog troubleshooting,
        List<string> problems,
        ProductKnowledge product,
        string assetsDirectory)
    {
        Troubleshooting = troubleshooting;
        Config = config;
        Messages = messages;
        Tools = tools;
        Features = features;
        Guidance = guidance;
        Log = log;
        SettingsPath = settingsPath;
        StartupProblems = problems;
        // Only the default settings location carries settings over from the legacy path; an
        // explicit path, such as one given to Create, is loaded as it stands, so migration never
        // reads another user's old file into it.
        Settings = (settingsPath == UserSettings.DefaultPath)
            ? UserSettings.LoadWithMigration(settingsPath, UserSettings.LegacyPath, problems)
            : UserSettings.Load(settingsPath, problems);
        Greeting = new GreetingPolicy(config.Messages.GreetingInterval);
        Poses = new PoseImageCache(config, log);
        Animations = animations;
        Frames = new SpriteFrameCache(log, config.AlphaCutoff);
        AssetReport = AssetValidator.ValidatePoses(config);
        // Messages read the display name through this delegate on every use, so a rename in
        // preferences shows up without reloading the catalog.
        Messages.NameProvider = () => Preferences.DisplayName;
        // Audio gets the preferences through a delegate rather than a snapshot, so volume and mute
        // changes apply without rebuilding PetAudio.
        Audio = new PetAudio(config.Audio, () => Preferences, log);
        // A missing instructions file leaves Instructions empty instead of failing start-up.
        var instructions = Path.Combine(assetsDirectory, "pet-instructions.md");
        var knowledge = new PetKnowledge(tools, features, guidance, troubleshooting)
        {
            Product = product,
            Handbook = PixyHandbook.Load(Path.Combine(assetsDirectory, PixyHandbook.FileName)),
            Instructions = PetAssets.Exists(instructions) ? PetAssets.ReadAllText(instructions) : "",
            SourcePaths = new[] { "pet-tools.json", "pet-features.json", "pet-guidance.json", "pet-troubleshooting.json", "tortabex-product-knowledge.json" }
                .ToDictionary(name => name, name => PetAssets.Describe(Path.Combine(assetsDirectory, name)), StringComparer.Ordinal),
        };
        // Gaps in the catalogs are logged, not added to problems, so an incomplete knowledge set
        // still produces a working pet.
        foreach (var gap in knowledge.Gaps())
            log.Warn($"Pet knowledge: {gap}");
        // Brain and Assistant take preferences and name as delegates, so they always see the
        // current settings; Assistant must be built after Brain because it wraps it.
        Brain = new SmartPet(() => Preferences, knowledge, () => CompanionName, log);
        Assistant = new ProductBrain(Brain, product, knowledge);
        // The pet's own self-service endpoint. It stays down unless the user switches it on,
        // because a machine-wide local service is something the user should ask for.
        Bridge = new PetCompanion.Core.Chat.LocalBridge(knowledge, () => Assistant.HostInspection,
            () => Preferences.LocalBridgeSelection, log);
    }
    public Func<SaveStatus?> SaveStatus { get; set; } = () => null;
    public LocalBridge Bridge { get; }
    /// <summary>Start or stop the local connection to match the current setting.</summary>
    public void ApplyBridge()
    {
        // Start or stop failures are logged and swallowed, so a busy port or a refused listener
        // never takes down the pet or its host.
        try
        {
            if (Preferences.LocalBridgeEnabled) Bridge.Start();
            else Bridge.Stop();
        }
        catch (Exception ex) { Log.Warn($"Local connection: {ex.Message}"); }
    }
    public void ReleaseBridge()
    {
        // Shutdown steps each catch their own failure, so one failing dispose cannot stop the
        // others from running.
        try { Bridge.Dispose(); } catch (Exception ex) { Log.Warn($"Local connection: shutdown failed: {ex.Message}"); }
    }
    /// <summary>The full assistant brain – PetKnowledge plus optional AI.</summary>
    public SmartPet Brain { get; }
    /// <summary>Product navigation brain. This sits above SmartPet.</summary>
    public ProductBrain Assistant { get; }
    /// <summary>Opens the user's support channel; wired by the composition root.</summary>
    public Action? ContactSupport { get; set; }
    public Action? OpenAccount { get; set; }
    public Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<ChatReply>>? OpenTool { get; set; }
    public Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<string>>? CloseTool { get; set; }
    public Action? OpenSettings { get; set; }
    public Func<FeatureSuggestion, System.Threading.CancellationToken, System.Threading.Tasks.Task<FeatureDelivery>>? SendSuggestion { get; set; }
    public Func<(string Title, string Text, bool AttachLog)>? SuggestionSender { get; set; }
    public string? TortabexVersion { get; set; }
    public IRevitUiLocator? RevitUi { get; set; }
    /// <summary>Dispose the assistant brain on shutdown.</summary>
    public void ReleaseBrain()
    {
        try { Brain.Dispose(); }
        catch (Exception ex) { Log.Warn($"Smart Pet: shutdown failed: {ex.Message}"); }
    }
    public PetConfig Config { get; }
    public MessageCatalog Messages { get; }
    public ToolCatalog Tools { get; }
    public FeatureGuide Features { get; }
    public TroubleshootingCatalog Troubleshooting { get; }
    public GuidanceCatalog Guidance { get; }
    public IPetLog Log { get; }
    public GreetingPolicy Greeting { get; }
    public PoseImageCache Poses { get; }
    public AnimationLibrary Animations { get; }
    public SpriteFrameCache Frames { get; }
    public UserSettings Settings { get; }
    public PetPreferences Preferences => Settings.Preferences;
    /// <summary>The name the pet answers to: the user's name if they've chosen one, else the product name.</summary>
    /// <remarks>Everything a person <i>reads</i> should use this, so the pet can speak in its own
    /// name while command handlers and the add-in's own entry keep using <c>Config.Companion.Name</c>,
    /// which is what those are compared against.</remarks>
    public string CompanionName => Preferences.DisplayName;
    /// <summary>What the user's own audio settings are allowed to do; the overlay picks the text.</summary>
    public PetAudio Audio { get; }
    /// <summary>
    /// A user-set speech time overrides the configured duration; for example 8 seconds becomes an
    /// 8-second TimeSpan whatever the config says.
    /// </summary>
    public TimeSpan SpeechDuration => Preferences.SpeechSeconds is { } seconds
        ? TimeSpan.FromSeconds(seconds) : Config.Messages.DisplayDuration;
    /// <summary>
    /// Height and menu walk scale together, so a pet at scale 1.5 with a configured height of 100
    /// is drawn at 150 and walks half again as far.
    /// </summary>
    public double CharacterHeight => Config.Companion.CharacterHeight * Preferences.CharacterScale;
    public double GlideSpeed => Config.Companion.GlideSpeed * Preferences.AnimationSpeed;
    /// <summary>The menu option's "walk to the control" goes only this far: a short stroll, never the roaming a gesture allows.</summary>
    public double MenuWalkDistance => Config.Companion.MenuWalkDistance * Preferences.CharacterScale;
    /// <summary>
    /// Reduced motion wins over the animation setting: animation runs only when both allow it.
    /// </summary>
    public bool AnimationEnabled => Settings.AnimationEnabled && !Preferences.ReducedMotion;
    public string? SettingsPath { get; }
    public AssetReport AssetReport { get; private set; }
    public IReadOnlyList<string> StartupProblems { get; }
    /// <summary>
    /// Build the session from an assets directory. Any number of problems can come back in the
    /// list; the caller reports them and changes nothing in Revit.
    /// </summary>
    public static PetSession Create(string assetsDirectory, IPetLog log, string? settingsPath = null)
    {
        // Every loader appends to this one list instead of throwing, so any mix of bad files still
        // yields a session and the caller sees all problems at once.
        var problems = new List<string>();
        var product = ProductKnowledge.Load(Path.Combine(assetsDirectory, "tortabex-product-knowledge.json"), problems);
        var configResult = PetConfigLoader.Load(Path.Combine(assetsDirectory, "pet-config.json"));
        problems.AddRange(configResult.Problems);
        // The messages file path comes from the loaded config, so config must load first; the
        // guidance, feature and troubleshooting catalogs likewise need tools loaded before them.
        var messages = MessageCatalog.Load(configResult.Config.MessagesFile, problems);
        var animations = AnimationLibrary.Load(configResult.Config, problems);
        var tools = ToolCatalog.Load(Path.Combine(assetsDirectory, "pet-tools.json"), problems);
        var guidance = GuidanceCatalog.Load(
            Path.Combine(assetsDirectory, "pet-guidance.json"), tools, problems);
        var features = FeatureGuide.Load(
            Path.Combine(assetsDirectory, "pet-features.json"), tools, problems);
        var troubleshooting = TroubleshootingCatalog.Load(
            Path.Combine(assetsDirectory, "pet-troubleshooting.json"), tools, problems);
        // A null settingsPath becomes the default path here, which is what makes the constructor
        // choose the migrating load.
        var session = new PetSession(
            configResult.Config, messages, animations, log, settingsPath ?? UserSettings.DefaultPath, tools, guidance, features, troubleshooting, problems, product, assetsDirectory);
        // Problems are logged after construction, so those found while loading user settings are
        // included.
        foreach (var problem in problems) log.Warn($"Startup: {problem}");
        log.Info($"Assets: {session.AssetReport.Summary}");
        log.Info($"Tools: {session.Tools.Tools.Count} catalogued in {session.Tools.Categories.Count} categories");
        log.Info($"Guidance: {session.Guidance.Tutorials.Count} tutorial(s), {session.Guidance.Workflows.Count} workflow(s)");
        log.Info($"Features: {session.Features.Count} tool(s) written up");
        log.Info($"Troubleshooting: {session.Troubleshooting.Tips.Count} verified tip(s)");
        foreach (var missing in session.AssetReport.Problems) log.Warn($"Asset {missing}");
        log.Info($"Animations: {animations.Clips.Count} clip(s) valid: {string.Join(", ", animations.Clips.Select(c => c.Key))}");
        return session;
    }
    // Richer artwork for the active tool, kept out of PoseImageCache: it must never be confused
    // with a lifecycle pose name. Missing and unreadable both mean "no artwork", so this returns
    // null rather than throwing.
    private readonly Dictionary<string, ImageSource?> _effects = new(StringComparer.OrdinalIgnoreCase);
    public const string SparkleArt = "pet/effects/pet_sparkle.png";
    public const string HighlightArt = "pet/effects/pet_highlight.png";
    public const string ArrowArt = "pet/ui/pet_attention_arrow.png";
    /// <summary>The piece of tape drawn over a mouth that is being covered – see <see cref="MouthAnchorsFile"/>.</summary>
    public const string TapeArt = "pet/ui/pet_mouth_tape.png";
    public const string MouthAnchorsFile = "pet/mouth-anchors.json";
    private IReadOnlyDictionary<string, (double X, double Y)>? _mouthAnchors;
    /// <summary>
    /// Where each pose's mouth is, as a fraction of the artwork – from
    /// <c>pet/mouth-anchors.json</c>.
    /// </summary>
    /// <remarks>
    /// The JSON the user edits makes a pose that does not exist harmless, so extra entries and an
    /// unopenable file both come back as no anchors: tape then simply does not appear, the way
    /// missing artwork produces no sparkle.
    /// </remarks>
    public IReadOnlyDictionary<string, (double X, double Y)> MouthAnchors =>
        _mouthAnchors ??= LoadMouthAnchors();
    private IReadOnlyDictionary<string, (double X, double Y)> LoadMouthAnchors()
    {
        // Keys match pose names case-insensitively, so "Idle" and "idle" find the same anchor.
        var anchors = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var path = Path.Combine(Config.BaseDirectory, MouthAnchorsFile);
            if (!PetAssets.Exists(path)) return anchors;
            using var document = JsonDocument.Parse(PetAssets.ReadAllText(path));
            foreach (var entry in document.RootElement.EnumerateObject())
            {
                // An entry without numeric x and y throws and ends the whole read, leaving only
                // the anchors read before it.
                var x = entry.Value.GetProperty("x").GetDouble();
                var y = entry.Value.GetProperty("y").GetDouble();
                // Only points strictly inside the artwork are kept; 0, 1 or any value outside that
                // range is dropped silently.
                if (x > 0 && x < 1 && y > 0 && y < 1) anchors[entry.Name] = (x, y);
            }
        }
        catch (Exception ex) { Log.Warn("Mouth anchors unreadable: " + ex.Message); }
        return anchors;
    }
    public ImageSource? Effect(string relativePath)
    {
        // A missing or unreadable effect is cached as null too, so the disk is tried and the
        // warning logged only once per path.
        if (_effects.TryGetValue(relativePath, out var cached)) return cached;
        ImageSource? image = null;
        try
        {
            var full = Path.Combine(Config.BaseDirectory, relativePath);
            if (PetAssets.Exists(full))
            {
                using var stream = PetAssets.OpenRead(full);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                // OnLoad reads the whole image before the stream is disposed at the end of this
                // block; without it the bitmap would try to read a closed stream.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Frozen images can be shared across threads and windows without copying.
                bitmap.Freeze();
                image = bitmap;
            }
            else Log.Warn($"Effect artwork missing: {relativePath}");
        }
        catch (Exception ex) { Log.Warn($"Effect artwork unreadable ({relativePath}): {ex.Message}"); }
        _effects[relativePath] = image;
        return image;
    }
    /// <summary>
    /// Re-examine the backgrounds after the user has put new files into the images folder.
    /// </summary>
    /// <remarks>Cached raw bytes are dropped so the transparency result cannot be a stale one.</remarks>
    public AssetReport RevalidateAssets()
    {
        // The report is rebuilt before the caches are cleared, so the next draw reloads images
        // that match the new report.
        AssetReport = AssetValidator.ValidatePoses(Config);
        Poses.Clear();
        Frames.Clear();
        Log.Info($"Revalidated assets: {AssetReport.Summary}");
        return AssetReport;
    }
    /// <summary>
    /// Release the decoded images so the process can shrink its working set.
    /// </summary>
    public void ReleaseImages()
    {
        Poses.Clear();
        Frames.Clear();
    }
    public void ReleaseAudio()
    {
        try { Audio.Dispose(); }
        catch (Exception ex) { Log.Warn($"Pet audio: shutdown failed: {ex.Message}"); }
    }
    /// <summary>Persists the user settings.</summary>
    public void SaveSettings()
    {
        // A failed save is only logged; the settings in memory stay as the user set them.
        if (!Settings.TrySave(SettingsPath)) Log.Warn("Settings could not be saved");
    }
}
