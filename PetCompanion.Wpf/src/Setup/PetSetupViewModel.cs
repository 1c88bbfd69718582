using System.ComponentModel;
using System.Runtime.CompilerServices;
using PetCompanion.Core;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Config;
using PetCompanion.Core.Messages;

namespace PetCompanion.Wpf.Setup;

/// <summary>
/// First-run personalization, and the single source of truth for the first-run design goal:
/// every behaviour's title, clear sentence, default, and live consequence live here, so the window
/// and its tests read one model (no UI-layout assertions).
///
/// Edits a draft, never the caller's object: cancelling the window reverts the whole walkthrough.
/// The preview line is derived from the same builder the settings screen summarizes with, so what
/// first run promises can never drift from what the screen says.
/// </summary>
public sealed class PetSetupViewModel : INotifyPropertyChanged
{
    private readonly PetPreferences _original;
    private readonly PetPreferences _draft;
    private readonly string _introTemplate;
    private string _nameText;

    /// <summary>The intro line says this when the name isn't known.</summary>
    public const string DefaultIntroduction = "Hi! I'm {name}. Let's make your Revit workflow easier!";

    /// <summary>Hand-written introductions for some of the names people pick.</summary>
    private static readonly Dictionary<string, string> Greetings =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Buddy"] = "Hey, I'm Buddy! I'll be right beside you whenever Revit needs an extra hand.",
            ["Mochi"] = "Hello, I'm Mochi! Let's build something great in Revit together.",
            ["Pip"] = "Hi, I'm Pip! Small robot, big help with your Revit tools.",
        };

    public PetSetupViewModel(PetPreferences preferences, IModelRecommendation recommendation,
        string greeting = null, bool cloudAvailable = false)
    {
        _original = preferences;
        // The draft is a copy, so cancelling leaves the caller's preferences untouched.
        _draft = preferences.Clone();
        _smartPetChoice = recommendation.Choice.Name;
        CloudAvailable = cloudAvailable;

        _introTemplate = MessageCatalog.IntroductionOr(greeting);
        // _nameText starts as the stored name, or Tortabex when none is stored.
        _nameText = preferences.CompanionName ?? "Tortabex";
        NameSuggestions = MessageCatalog.NameSuggestions;

        _recommended = recommendation.Recommended;

        // Every fixed size, so nothing in the list is Automatic.
        Func<SmartModelChoice, string> downloadFor = recommendation.DownloadFor;
        _downloadFor = downloadFor;
        FixedModels = new[] { SmartModelChoice.SmallFast, SmartModelChoice.MediumBalanced, SmartModelChoice.LargeQuality }
            .Select(c => (c, AiCatalog.Pick(c, new HardwareInfo(0, 0, ""))))
            .Select(m => (Choice: m.c, Name: ShortName(m.Item2), Level: Level(m.Item2), Size: AiCatalog.Size(m.Item2.File.Bytes),
                            Memory: AiCatalog.Size(AiModelPolicy.RequiredFreeMemory(m.Item2)),
                            About: m.Item2.Description,
                            Downloaded: downloadFor != null && downloadFor(m.c) == "",
                            Recommended: m.c == _recommended))
            .Select(o => new BrainOption(o.Choice, o.Name, o.Level, o.Size, o.Memory, o.About, o.Downloaded, o.Recommended))
            .ToArray();
        // The remembered fixed size starts as the stored one, else the recommended row, else the first row.
        _fixedChoice = FixedModels.FirstOrDefault(o => o.Choice == _draft.SmartModel)?.Choice
            ?? FixedModels.FirstOrDefault(o => o.Recommended)?.Choice
            ?? FixedModels[0].Choice;
        SmartPetDownload = recommendation.SmartPetDownload;
    }

    /// <summary>The model's title without its bracketed remark.</summary>
    public static string ShortName(AiModel model)
    {
        // Only a bracket after some text is cut. "Foo (fast)" gives "Foo", while a title starting
        // with " (" is kept whole.
        var cut = model.Title.IndexOf(" (", StringComparison.Ordinal);
        return cut > 0 ? model.Title.Substring(0, cut) : model.Title;
    }

    /// <summary>The automatic brain follows what this PC can actually carry.</summary>
    private static string Level(AiModel model) => AiModelPolicy.Capacity(model) switch
    {
        TaskComplexity.Lightweight => "Basic",
        TaskComplexity.Standard => "Balanced",
        _ => "Advanced",
    };

    /// <summary>
    /// The models to choose from, each with the size almost nobody knows offhand.
    /// </summary>
    public IReadOnlyList<BrainOption> FixedModels { get; }

    public bool SmartAutomatic
    {
        get => _draft.SmartModel == SmartModelChoice.Automatic;
        set
        {
            // This is one half of a radio pair with SmartFixed, so only the button being checked
            // acts. Unchecking is ignored, and so is re-checking when already automatic.
            if (!value || SmartAutomatic) return;
            _draft.SmartModel = SmartModelChoice.Automatic;
            RaiseBrain();
        }
    }

    public bool SmartFixed
    {
        get => !SmartAutomatic;
        set
        {
            // The fixed size is restored from _fixedChoice, which remembers the last size picked
            // even while Automatic was on.
            if (!value || !SmartAutomatic) return;
            _draft.SmartModel = _fixedChoice;
            RaiseBrain();
        }
    }

    private SmartModelChoice _fixedChoice;

    public BrainOption SelectedFixedModel
    {
        get => FixedModels.First(o => o.Choice == _fixedChoice);
        set
        {
            // A null value from the list control, or a re-pick of the same row, changes nothing
            // and raises no events.
            if (value is null || value.Choice == _fixedChoice) return;
            // Kept on its own, not through SmartModel: the shared property also steers
            // the settings screen and the cloud path, and they never see this page.
            _fixedChoice = value.Choice;
            // While Automatic is on, the pick is only remembered here. It reaches the draft when
            // SmartFixed is checked.
            if (SmartFixed) _draft.SmartModel = value.Choice;
            RaiseBrain();
        }
    }

    /// <summary>
    /// This covers every property that reads SmartModel or the chosen size, so the radio pair, the
    /// list and the notes stay in step.
    /// </summary>
    private void RaiseBrain()
    {
        Raise(nameof(SmartAutomatic));
        Raise(nameof(SmartFixed));
        Raise(nameof(SelectedFixedModel));
        Raise(nameof(ChosenBrain));
        Raise(nameof(SmartPetNote));
        Raise(nameof(AfterSetupNote));
        Raise(nameof(Account));
    }

    public bool ShowWithRevit
    {
        get => _draft.Startup == StartupMode.WhenRevitOpens;
        set
        {
            // Unchecking means Manual, not the previous mode. Startup is raised too because it
            // reads the same field.
            var mode = value ? StartupMode.WhenRevitOpens : StartupMode.Manual;
            if (_draft.Startup == mode) return;
            _draft.Startup = mode;
            Raise(nameof(ShowWithRevit));
            Raise(nameof(Startup));
        }
    }

    /// <summary>
    /// What the companion's own brain still has to download, empty when it is already on this PC.
    /// <c>null</c> when this PC can't run the companion's brain at all.
    /// </summary>
    public string? SmartPetDownload { get; }

    public bool SmartPetAvailable => SmartPetDownload is not null;

    public bool SmartPet
    {
        get => SmartPetAvailable && AiMode is { } m && AiChoiceModes.UsesLocal(m);
        set
        {
            // Turning the local brain on adds cloud when the account allows both. Turning it off
            // leaves cloud alone if usable, otherwise no AI (null).
            if (SmartPet == value) return;
            var account = Account;
            AiMode = value
                ? (account.Usable(AiChoice.LocalAndCloud)
                    ? AiChoice.LocalAndCloud : AiChoice.LocalOnly)
                : (account.Usable(AiChoice.CloudOnly) ? AiChoice.CloudOnly : null);
        }
    }

    /// <summary>
    /// The one rule that decides what may be selected and what the setup page shows: both brains
    /// on this PC and pixels can answer, else whatever this PC does offline, else cloud alone.
    /// </summary>
    public AiAccountView Account => new(
        LocalAvailable: SmartPetAvailable,
        LocalDownload: LocalDownload,
        PcLine: PcLine,
        CloudAvailable: CloudAvailable,
        SignedIn: _cloudSignedIn,
        HasPixels: _cloudHasPixels,
        Balance: _pixelBalance,
        LocalSize: SmartPetAvailable ? AutomaticBrain?.Size : null);

    private AiChoice? _aiMode;

    public AiChoice? AiMode
    {
        get
        {
            var account = Account;
            // The user's explicit pick wins only while the account still allows it. After signing
            // out or running out of pixels, the value falls through to the next rule.
            if (_aiMode is { } chosen && account.Usable(chosen)) return chosen;
            // Reopened after setup: what they ran last, as long as it still works.
            if (_original.OnboardingCompleted
                && account.Usable(AiChoiceModes.FromPreferences(_draft.BrainMode, _draft.SmartPetEnabled)))
                return AiChoiceModes.FromPreferences(_draft.BrainMode, _draft.SmartPetEnabled);
            // The last resort is the account's own recommendation, which may be null when neither
            // brain is usable.
            return account.Recommended;
        }
        set
        {
            // A mode the account can't use is dropped without raising events, so bindings snap
            // back to the old value. Null, meaning no AI, is always accepted.
            if (value is { } v && !Account.Usable(v)) return;
            _aiMode = value;
            RaiseAi();
        }
    }

    public bool LocalBrainVisible => SmartPet;

    private string? LocalDownload => SmartPetAvailable ? SmartPetDownload : null;

    private string? PcLine => SmartPetAvailable
        ? AutomaticBrain is { } model
            ? $"Local brain for this PC: {model.Name}, {model.Size}, picked from its memory and graphics card. Only this brain is downloaded."
            : null
        : CloudAvailable
            ? "This PC doesn't have enough free memory for the local AI, so its answers would come from the cloud."
            : null;

    private void RaiseAi()
    {
        Raise(nameof(AiMode)); Raise(nameof(Account));
        Raise(nameof(SmartPet)); Raise(nameof(LocalBrainVisible)); Raise(nameof(CloudOffer));
        Raise(nameof(AfterSetupNote));
    }

    /// <summary>Whether cloud answers are offered at all.</summary>
    public bool CloudAvailable { get; init; }

    /// <summary>
    /// The account state arrives after construction, so every AI-dependent property is re-raised.
    /// AiMode may resolve differently once cloud becomes usable or unusable.
    /// </summary>
    public void ApplyCloudAccount(bool signedIn, bool? hasPixels, int? balance = null)
    {
        _cloudSignedIn = signedIn;
        _cloudHasPixels = hasPixels;
        _pixelBalance = balance;
        Raise(nameof(CloudUpsellVisible));
        Raise(nameof(CloudNote));
        RaiseAi();
    }

    private bool _cloudSignedIn;
    private bool? _cloudHasPixels;
    private int? _pixelBalance;

    /// <summary>
    /// An unknown pixel state (null) counts as usable. Only an explicit false blocks cloud answers.
    /// </summary>
    private bool CloudUsable => _cloudSignedIn && _cloudHasPixels != false;

    public bool CloudOffer
    {
        get => CloudUsable && AiMode is { } m && AiChoiceModes.UsesCloud(m);
        set
        {
            // This mirrors SmartPet. Switching cloud off keeps the local brain when this PC has
            // one, otherwise no AI.
            if (CloudOffer == value) return;
            AiMode = value
                ? (SmartPetAvailable && Account.Usable(AiChoice.LocalAndCloud)
                    ? AiChoice.LocalAndCloud : AiChoice.CloudOnly)
                : (SmartPetAvailable ? AiChoice.LocalOnly : null);
        }
    }

    public bool CloudUpsellVisible => CloudAvailable && !CloudUsable;

    /// <summary>
    /// This uses the same test as CloudUsable, so the note and the cloud toggle always agree.
    /// </summary>
    public string CloudNote => _cloudSignedIn && _cloudHasPixels != false
        ? "Only when you press Answer in the Cloud: the question goes to Tortabex's server through your Tortabex AI account, 1 AI Pixel each. Nothing from your Revit project is sent."
        : _cloudSignedIn
            ? "Cloud answers need an AI Suite subscription with AI Pixels (1 per question). The AI on this PC stays free."
            : "The AI on this PC is free and needs no account. Cloud answers need a Tortabex account with AI Suite.";

    /// <summary>
    /// One row of the model list, in words: what it's called, how heavy it is, how much memory it
    /// needs, and what that buys. The size is the point, most people know model names and what
    /// RAM is for but not how a name maps onto the two.
    /// </summary>
    public sealed record BrainOption(SmartModelChoice Choice, string Name, string Level, string Size,
        string Memory, string Description, bool Downloaded, bool Recommended)
    {
        public string Label => $"{Name} · {Level}";
        public string Suited => Level switch
        {
            "Basic" => "Suitable for simple questions and straightforward guidance.",
            "Balanced" => "Suitable for everyday assistance and more involved questions.",
            _ => "Suitable for more complex reasoning, when your PC supports it.",
        };
        public string Detail => (Downloaded ? "On this PC" : $"{Size} download") + $" · needs about {Memory} free memory";
    }

    /// <summary>
    /// The automatic brain is matched by short display name, not by choice. It is null when the
    /// recommended name is not one of the fixed sizes.
    /// </summary>
    public BrainOption? AutomaticBrain => FixedModels.FirstOrDefault(o => o.Name.Equals(_smartPetChoice, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// What this walkthrough will set as the Smart Pet's brain: the one this PC picks when
    /// automatic, else the chosen one.
    /// </summary>
    public BrainOption? ChosenBrain => SmartAutomatic ? AutomaticBrain : SelectedFixedModel;

    public string? RecommendationNote =>
        _recommended is not null ? "Recommended for your PC: selected based on available memory and model compatibility." : null;

    private readonly SmartModelChoice? _recommended;
    private readonly Func<SmartModelChoice, string?> _downloadFor;

    private readonly string _smartPetChoice;

    public string SmartPetNote
    {
        get
        {
            // What the chosen size still has to download, empty when it is already on this PC.
            var fetch = _downloadFor != null ? _downloadFor(_draft.SmartModel) : SmartPetDownload;
            var shown = ChosenBrain;
            return (SmartAutomatic && shown is not null
                       ? $"Starts with the {shown.Name}. Download other brains later in Settings and Automatic uses each where it fits. "
                       : "")
                + (string.IsNullOrEmpty(fetch)
                       ? "Already on this PC, nothing to download."
                       : $"Downloads {fetch}{(shown is not null && fetch != shown.Size ? $" (with the {AiCatalog.Size(AiCatalog.Engine.Bytes)} AI engine)" : "")} once, in the background, while you keep working.");
        }
    }

    /// <summary>
    /// The "tells you when it's ready" line appears only when the local brain is chosen and still
    /// has something to download.
    /// </summary>
    public string AfterSetupNote => SmartPet && SmartPetAvailable
                                    && !string.IsNullOrEmpty(_downloadFor?.Invoke(_draft.SmartModel) ?? SmartPetDownload)
        ? $"{DisplayName} will finish setting up and help you get started with your Revit workflow. The brain downloads in the background; {DisplayName} tells you when it's ready."
        : $"{DisplayName} will finish setting up and help you get started with your Revit workflow.";

    /// <summary>
    /// Whether the walkthrough's mascot plays its sprites. This is the same one-switch motion
    /// policy the rest of the app uses (PetPreferences.ReducedMotion), not a toggle of its own.
    /// </summary>
    public bool AnimatePreview => !_draft.ReducedMotion;

    public IReadOnlyList<string> NameSuggestions { get; }

    public string CompanionName
    {
        get => _nameText;
        set
        {
            // No name stops the setup from leaving: Tortabex stands in until they type one.
            value ??= "";
            // _nameText keeps exactly what was typed, so the box doesn't rewrite itself
            // mid-typing. Only the draft gets the cleaned name.
            if (value == _nameText) return;
            _nameText = value;
            // A name that cleans to nothing saves as Tortabex, so the result always has a name.
            _draft.CompanionName = PetPreferences.CleanName(value) ?? "Tortabex";
            Raise(nameof(CompanionName));
            RaiseName();
        }
    }

    public string DisplayName => _draft.DisplayName;

    /// <summary>
    /// Tortabex always uses the intro template, even if a greeting entry is added for it. The lookup
    /// ignores case, so "mochi" gets Mochi's line.
    /// </summary>
    public string NamePreview =>
        Greetings.TryGetValue(DisplayName, out var known)
            && !DisplayName.Equals("Tortabex", StringComparison.OrdinalIgnoreCase)
            ? known
            : MessageCatalog.Personalize(_introTemplate, DisplayName);

    public string NameNote
    {
        get
        {
            var cleaned = PetPreferences.CleanName(_nameText);
            if (cleaned is null) return "A blank name keeps Tortabex.";
            // Null means there is nothing to say: the name saves exactly as typed, apart from
            // surrounding spaces.
            return cleaned != _nameText.Trim() ? $"Will be saved as “{cleaned}”." : null!;
        }
    }

    public void UseSuggestedName(string name) => CompanionName = name;

    /// <summary>
    /// What skipping finishes with: the behaviour settings back to the recommendation, the rest
    /// of the preferences as they were, and setup marked as done.
    /// </summary>
    public PetPreferences SkipResult()
    {
        // Skipping starts from the caller's preferences, not the draft, so the name and AI edits
        // made on these pages are discarded.
        var result = _original.Clone();
        var recommendation = PetPreferences.Recommended();
        result.Startup = recommendation.Startup;
        result.Navigation = recommendation.Navigation;
        result.Guidance = recommendation.Guidance;
        result.FirstOpen = recommendation.FirstOpen;
        result.Speech = recommendation.Speech;
        result.Idle = recommendation.Idle;
        result.OnboardingCompleted = true;
        // Normalize runs last so the forced values are checked along with the rest.
        result.Normalize();
        return result;
    }

    public StartupMode Startup
    {
        get => _draft.Startup;
        set => SetChoice(value, _draft.Startup, v => _draft.Startup = v);
    }

    public NavigationMode Navigation
    {
        get => _draft.Navigation;
        set => SetChoice(value, _draft.Navigation, v => _draft.Navigation = v);
    }

    public GuidanceLevel Guidance
    {
        get => _draft.Guidance;
        set => SetChoice(value, _draft.Guidance, v => _draft.Guidance = v);
    }

    public FirstOpenAction FirstOpen
    {
        get => _draft.FirstOpen;
        set => SetChoice(value, _draft.FirstOpen, v => _draft.FirstOpen = v);
    }

    public SpeechMode Speech
    {
        get => _draft.Speech;
        set => SetChoice(value, _draft.Speech, v => _draft.Speech = v);
    }

    public IdlePlacement Idle
    {
        get => _draft.Idle;
        set => SetChoice(value, _draft.Idle, v => _draft.Idle = v);
    }

    /// <summary>Current settings in plain English, the same summary the settings screen shows.</summary>
    public IReadOnlyList<SummaryLine> Preview => PreferenceSummary.Describe(_draft);

    public string PreviewText => PreferenceSummary.ToPlainText(_draft);

    /// <summary>One click back to the responsible defaults.</summary>
    public void UseRecommended()
    {
        // Only the six behaviour choices are reset. The name, startup-with-Revit checkbox state
        // aside, and the AI choice stay as edited.
        var recommendation = PetPreferences.Recommended();
        _draft.Startup = recommendation.Startup;
        _draft.Navigation = recommendation.Navigation;
        _draft.Guidance = recommendation.Guidance;
        _draft.FirstOpen = recommendation.FirstOpen;
        _draft.Speech = recommendation.Speech;
        _draft.Idle = recommendation.Idle;
        RaiseAll();
    }

    public PetPreferences Result()
    {
        // The draft is cloned so that calling Result repeatedly, or editing after it, never
        // changes a returned object.
        var result = _draft.Clone();
        result.OnboardingCompleted = true;
        if (SmartPetAvailable)
        {
            // SmartModel goes back to automatic; the booleans carry the choice.
            result.SmartModel = SmartModelChoice.Automatic;
            result.SmartPetEnabled = SmartPet;
            result.SmartPetDownloadApproved = SmartPet;
            result.SmartPetOffered = true;
        }

        // Without cloud, BrainMode is left as it was. With cloud but no AI chosen (null), Local is
        // saved.
        if (CloudAvailable)
            result.BrainMode = AiMode is { } mode
                ? AiChoiceModes.BrainMode(mode)
                : PetBrainMode.Local;
        result.Normalize();
        return result;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, for example "Guidance", so each
    /// setter raises itself.
    /// </summary>
    private void SetChoice<T>(T value, T current, Action<T> assign, [CallerMemberName] string name = null)
    {
        // An unchanged value raises nothing. Otherwise the property itself and both summaries
        // refresh, because the summaries read the whole draft.
        if (EqualityComparer<T>.Default.Equals(value, current)) return;
        assign(value);
        Raise(name);
        Raise(nameof(Preview));
        Raise(nameof(PreviewText));
    }

    private void RaiseName()
    {
        Raise(nameof(DisplayName));
        Raise(nameof(NamePreview));
        Raise(nameof(NameNote));
        Raise(nameof(AfterSetupNote));
        Raise(nameof(Preview));
        Raise(nameof(PreviewText));
    }

    private void RaiseAll()
    {
        // ShowWithRevit is not raised here, although it reads Startup.
        Raise(nameof(Startup));
        Raise(nameof(Navigation));
        Raise(nameof(Guidance));
        Raise(nameof(FirstOpen));
        Raise(nameof(Speech));
        Raise(nameof(Idle));
        Raise(nameof(Preview));
        Raise(nameof(PreviewText));
    }

    private void Raise(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
