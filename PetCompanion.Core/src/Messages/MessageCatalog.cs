using System.Text.Json;
using PetCompanion.Core.Assets;

namespace PetCompanion.Core.Messages;

/// <summary>Named speech keys for one pet, so a pet can swap its words without touching the
/// interaction state machine. Keys are matched case-insensitively; a missing key yields null.</summary>
public sealed class MessageCatalog
{
    private readonly Dictionary<string, string> _messages;

    public MessageCatalog(IDictionary<string, string> messages)
    {
        // Copied into a case-insensitive dictionary, so later changes to the caller's dictionary
        // do not show here.
        _messages = new Dictionary<string, string>(messages, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Placeholder for the pet's display name, substituted when a line is shown. Message
    /// files cannot know the pet's name — it comes from settings.</summary>
    public const string NameToken = "{name}";

    public int Count => _messages.Count;

    /// <summary>The display name read at the moment a line is shown — never captured, so renaming
    /// takes effect on the next message instead of waiting for a restart.</summary>
    public Func<string?>? NameProvider { get; set; }

    /// <summary>Returns the current text for a reaction key, personalized. Null when the key is
    /// absent, so every call site must handle null.</summary>
    public string? Get(string key)
    {
        // Translation happens before the name is substituted, so translations must keep the {name}
        // token.
        return Template(key) is { } template ? Personalize(template, CurrentName()) : null;
    }

    /// <summary>Installed by the host: English template → localized text, or null to keep the
    /// English.</summary>
    public Func<string, string?>? Translator { get; set; }

    /// <summary>The template for a key, passed through <see cref="Translator"/> when one is
    /// installed, or null when the key is absent. A translator that fails or returns null leaves
    /// the English template.</summary>
    public string? Template(string key)
    {
        if (!_messages.TryGetValue(key, out var t))
        {
            return null;
        }

        try
        {
            // A null translation keeps the English template.
            return Translator?.Invoke(t) ?? t;
        }
        catch
        {
            // Any exception from the translator falls back to the English template rather than
            // losing the line.
            return t;
        }
    }

    /// <summary>Substitute arguments into a placeholder message. Use this — never build the string
    /// with interpolation — so the wording stays in the catalog.</summary>
    public string? Format(string key, params object?[] args)
    {
        // A missing key yields null before any formatting is tried.
        if (Template(key) is not { } template)
        {
            return null;
        }

        // A template that does not format with the given arguments is shown as it stands.
        string formatted;
        try
        {
            // The name token must survive format() untouched and be substituted afterwards,
            // exactly like Personalize, or it would be read as a placeholder.
            formatted = string.Format(
                template.Replace(NameToken, "\uE000", StringComparison.Ordinal), args);
        }
        catch (FormatException)
        {
            // On a format mismatch the template is shown unformatted, still with its name token.
            formatted = template;
        }

        // The private-use character is turned back into the token and then personalized, as in
        // Get.
        return Personalize(
            formatted.Replace("\uE000", NameToken, StringComparison.Ordinal),
            CurrentName());
    }

    /// <summary>Replaces the name token; blank names fall back to the canonical "Pixy".
    /// Culture-invariant deliberately: this is a literal token, not a language-sensitive match.</summary>
    public static string Personalize(string text, string? name) =>
        text.Replace(NameToken, string.IsNullOrWhiteSpace(name) ? "Pixy" : name, StringComparison.Ordinal);

    private string? CurrentName()
    {
        try
        {
            // Read on every call, so a changed name shows on the next message.
            return NameProvider?.Invoke();
        }
        catch (Exception)
        {
            // A provider that throws must not take a message down with it; the token then
            // degrades to the default pet name inside Personalize.
            return null;
        }
    }

    /// <summary>Loads a pet message file, tolerating comments and trailing commas. A missing,
    /// empty or unreadable file gives the default catalog rather than a crash.</summary>
    public static MessageCatalog Load(string path, ICollection<string>? problems = null)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(
                PetAssets.ReadAllText(path),
                new JsonSerializerOptions
                {
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                });
            // Null or an empty object counts as no entries and falls through to the defaults.
            if (parsed is { Count: > 0 })
            {
                return new MessageCatalog(parsed);
            }

            // Reported and then replaced by the built-in catalog below.
            problems?.Add("Message file has no entries: " + Path.GetFileName(path));
        }
        // Malformed JSON is caught along with I/O failures so one bad file cannot leave a pet
        // without words.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // This exception boundary reports through the problem channel; declaring the reads
            // would make ordinary file-system exceptions part of every caller's contract.
            problems?.Add("Message file unreadable (" + Path.GetFileName(path) + "): " + ex.Message);
        }

        // Reached on both the empty and the unreadable paths.
        return CreateDefault();
    }

    /// <summary>Names offered when the user names the pet; any valid one- or two-word name is allowed.</summary>
    public static IReadOnlyList<string> NameSuggestions { get; } = new[] { "Pixy", "Buddy", "Mochi", "Pip" };

    /// <summary>The introduction template given, or the built-in one when it is blank.</summary>
    public static string IntroductionOr(string? template) =>
        string.IsNullOrWhiteSpace(template) ? "Hi! I'm {name}. Let's make your Revit workflow easier!" : template;

    /// <summary>The built-in English lines, used when no message file can be loaded.</summary>
    public static MessageCatalog CreateDefault() => new(new Dictionary<string, string>
    {
        ["greeting"] = "Hi, I'm {name}. How can I help?",
        ["introduction"] = "Hi! I'm {name}. Let's make your Revit workflow easier!",
        ["setup_complete"] = "All set. Click me whenever you need a hand.",
        ["welcome_back"] = "Let's try this together.",
        ["look_here"] = "Look over here!",
        ["thinking"] = "Hmm, let me think…",
        ["listening"] = "I'm listening.",
        ["success"] = "Nice work!",
        ["error"] = "That didn't work. Let's try again.",
        ["reset"] = "Back home.",
        ["paused"] = "Paused.",
        ["menu_help"] = "Help me…",
        ["menu_take_break"] = "Take a break",
        ["menu_mute"] = "Mute",
        ["menu_hover"] = "Explain what I hover over",
        ["menu_celebrate"] = "Celebrate",
        ["menu_think"] = "Think",
        ["menu_point_right"] = "Point right",
        ["menu_walk_left"] = "Walk left",
        ["menu_walk_right"] = "Walk right",
        ["menu_walk_home"] = "Go back to your corner",
        ["menu_settings"] = "Settings…",
        ["menu_exit"] = "Exit",
    });
}
