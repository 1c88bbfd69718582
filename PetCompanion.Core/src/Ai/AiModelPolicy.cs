using PetCompanion.Core.Config;

namespace PetCompanion.Core.Ai;

/// <summary>How much thought a request needs.</summary>
public sealed record TaskAssessment(TaskComplexity Level, IReadOnlyList<string> Signals);

/// <summary>What the pet recommends for this machine, and whether it can actually run: the reason is shown to the user.</summary>
public sealed record ModelRecommendation(
    AiModel Model,
    string Reason,
    string Performance,
    bool Fits);

/// <summary>
/// The pet's own policy: it estimates how much reasoning a request needs and how much memory this machine
/// has free right now, then keeps the reply inside a model that can actually do both.
/// </summary>
public static class AiModelPolicy
{
    /// <summary>How much reasoning a model can manage.</summary>
    public static TaskComplexity Capacity(AiModel model) => model switch
    {
        _ when model == AiCatalog.Large => TaskComplexity.Complex,
        _ when model == AiCatalog.Small => TaskComplexity.Moderate,
        _ => TaskComplexity.Simple
    };

    /// <summary>The memory a model needs free before it starts: its file, the window's working memory, and Revit itself.</summary>
    public static long RequiredFreeMemory(AiModel model) =>
        model.File.Bytes
        + RevitReserve
        + (model == AiCatalog.Tiny ? 512L << 20 : model == AiCatalog.Small ? 1024L << 20 : 1536L << 20);

    /// <summary>Leaving Revit this much of memory to itself when sizing a model.</summary>
    public const long RevitReserve = 2048L << 20;

    /// <summary>
    /// Whether a model fits in the free memory. A model being considered to run must fit while Revit is
    /// open; one already running only needs a safety margin, since its own memory counts as free too.
    /// With no reading, it falls back to what the machine is: anything no larger than what Auto would pick fits.
    /// </summary>
    public static bool Fits(AiModel model, HardwareInfo hardware, bool running = false)
    {
        // With no free-memory reading, fit is judged by capacity: a model fits when it reasons no
        // more than what Auto would pick for this hardware.
        if (hardware.AvailableMemoryBytes <= 0)
        {
            return Capacity(model) <= Capacity(AiCatalog.Pick(SmartModelChoice.Auto, hardware));
        }
        // A running model already holds its memory, so it only needs 1 GB spare; a new one needs
        // its file, the Revit reserve and its working memory, for example Tiny needs 491,400,032 +
        // 2 GB + 512 MB, about 2.9 GB.
        return running
            ? hardware.AvailableMemoryBytes >= 1024L << 20
            : hardware.AvailableMemoryBytes >= RequiredFreeMemory(model);
    }

    /// <summary>Whether the user has allowed this model at all: Options, Model permissions.</summary>
    public static bool Permitted(PetPreferences preferences, AiModel model) =>
        model == AiCatalog.Tiny ? preferences.AllowTinyModel
        : model == AiCatalog.Small ? preferences.AllowSmallModel
        : preferences.AllowLargeModel;

    /// <summary>
    /// The largest model the machine can manage, for showing what it recommends: among the models the
    /// user allows, the largest one that fits in free memory, falling back to the smallest allowed one.
    /// </summary>
    public static ModelRecommendation Recommend(PetPreferences preferences, HardwareInfo hardware)
    {
        // Models is ordered smallest first, so allowed and feasible keep that order and the last
        // feasible entry is the largest.
        var allowed = Models.Where(m => Permitted(preferences, m)).ToList();
        // If the user allows nothing, Small is recommended anyway so there is always a target.
        if (allowed.Count == 0)
        {
            allowed.Add(AiCatalog.Small);
        }

        var feasible = allowed.Where(m => Fits(m, hardware)).ToList();
        // When nothing fits, the smallest allowed model is named and Fits is reported false.
        var target = feasible.LastOrDefault() ?? allowed[0];

        var memory = hardware.AvailableMemoryBytes > 0
            ? AiCatalog.Size(hardware.AvailableMemoryBytes) + " free with Revit open"
            : "free memory couldn't be read";
        var reason = feasible.Count > 0
            ? $"{target.Title} is the largest allowed brain that fits: it needs about {AiCatalog.Size(RequiredFreeMemory(target))} free, keeping {AiCatalog.Size(RevitReserve)} for Revit, and this PC has {memory}."
            : $"No allowed brain fits the free memory right now ({memory}); {target.Title} needs about {AiCatalog.Size(RequiredFreeMemory(target))}. Close other programs and recheck, or the built-in answers are used.";

        // The graphics card counts only when it holds the model file plus 512 MB.
        var performance = hardware.GpuMemoryBytes >= target.File.Bytes + (512L << 20)
            ? "It can run on the graphics card: replies in a few seconds."
            : hardware.LogicalProcessors >= 8
            ? "It runs on the processor: expect a few seconds, up to about twenty for long answers."
            : "It runs on the processor of a smaller PC: long answers can take half a minute or more.";

        return new ModelRecommendation(target, reason, performance, feasible.Count > 0);
    }

    /// <summary>
    /// Estimates how much thought a question needs from what it asks, not how long it is: a short question
    /// can be the difficult one, a long one a lookup. Simple is greetings, thanks and bare lookups; Complex
    /// is multi-step work, comparisons, analysis and reviews of project data; everything between is Moderate.
    /// </summary>
    public static TaskAssessment Assess(string question, int toolsMentioned = 0)
    {
        // Lower-cased and trimmed so the anchored patterns below match regardless of case or
        // surrounding spaces.
        var text = question.ToLowerInvariant().Trim();
        var signals = new List<string>();

        // Simple needs a greeting or short acknowledgement with up to 25 more characters, or a
        // short "what is" or "where is" lookup of at most six words; anything else counts as at
        // least Moderate.
        var isSimple = System.Text.RegularExpressions.Regex.IsMatch(text,
            @"^(hi|hello|hey|thanks|thank you|thx|ok|okay|cool|great|nice|yes|yep|no|nope|bye|good (morning|afternoon|evening))\b[\w\s!.,]{0,25}$")
            || (System.Text.RegularExpressions.Regex.IsMatch(text, @"^(where('s| is)|what('s| is)) [\w\s-]{1,30}\??$")
                && text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Length <= 6);

        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"\b(step by step|steps|workflow|plan|and then|after that|first\b.*\bthen)\b"))
        {
            signals.Add("several steps");
        }
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"\b(compare|comparison|difference|differ|versus|vs\.?|which is better)\b"))
        {
            signals.Add("a comparison");
        }
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"\b(analy[sz]\w*|diagnos\w*|audit|troubleshoot\w*|why (is|does|did|isn'?t|doesn'?t|won'?t))\b"))
        {
            signals.Add("analysis or diagnosis");
        }
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"\b(selected|selection|parameters?|quantit\w*|schedules?|elements?|project data|model data)\b"))
        {
            signals.Add("project data");
        }
        // More than one question mark counts as several questions; a single trailing one does not.
        if (System.Linq.Enumerable.Count(text, c => c == '?') > 1)
        {
            signals.Add("several questions");
        }
        if (toolsMentioned > 1)
        {
            signals.Add("several tools");
        }

        // Two or more signals make the request Complex; one signal, or text that is not simple,
        // makes it Moderate; "hi there" with no signals stays Simple.
        var level = signals.Count >= 2 ? TaskComplexity.Complex
            : signals.Count == 1 || !isSimple ? TaskComplexity.Moderate
            : TaskComplexity.Simple;
        return new TaskAssessment(level, signals);
    }

    /// <summary>All models the pet knows about, smallest first.</summary>
    public static IReadOnlyList<AiModel> Models { get; } = new[] { AiCatalog.Tiny, AiCatalog.Small, AiCatalog.Large };

    /// <summary>
    /// The model for this request: the one this machine's hardware calls for when it is installed,
    /// otherwise the largest installed one that fits in free memory, falling back to the smallest installed one.
    /// </summary>
    public static AiModel? Select(
        PetPreferences preferences,
        HardwareInfo hardware,
        Func<AiModel, bool> installed,
        TaskAssessment task,
        AiModel? running)
    {
        // Models is smallest first, so choices keeps that order for the fallback below.
        var choices = Models.Where(installed).ToList();
        if (choices.Count == 0)
        {
            return null;
        }

        var target = AiCatalog.ForDevice(hardware);
        // The model the hardware calls for wins whenever it is installed, without a free-memory
        // check.
        if (choices.Contains(target))
        {
            return target;
        }
        // Otherwise the largest installed model that fits is used, with the running model judged
        // by the looser running margin; if none fits, the smallest installed one.
        return choices.Where(m => Fits(m, hardware, m == running)).ToList().LastOrDefault() ?? choices[0];
    }

    /// <summary>
    /// The note added when a request is heavier than the chosen model is known to manage. The note carries
    /// the limitation; it never wraps or refuses anything, and a fixed choice gets the sharper wording.
    /// </summary>
    public static string Limitation(AiModel model, TaskAssessment task, bool fixedChoice)
    {
        // Only Complex requests on a model with lower capacity get a note; an empty string means
        // no note.
        if (task.Level != TaskComplexity.Complex || Capacity(model) >= task.Level)
        {
            return "";
        }
        return fixedChoice
            ? "This task may require stronger reasoning than your selected model can provide. You can continue with the current model or change it in Settings."
            : $"Heads-up: this looks like a bigger request ({string.Join(", ", task.Signals)}), and {model.Title} may be less accurate on it.";
    }
}

/// <summary>
/// What the setup shows about the local model: the model chosen for this PC (by its short
/// name), the choice recommended, what each choice still has to download ("" when nothing),
/// and the download the smart pet needs now, if any.
/// </summary>
public interface IModelRecommendation
{
    (string Name, AiModel Model) Choice { get; }
    SmartModelChoice? Recommended { get; }
    Func<SmartModelChoice, string> DownloadFor { get; }
    string? SmartPetDownload { get; }
}
