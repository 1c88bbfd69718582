using System.Text.RegularExpressions;

namespace PetCompanion.Core.Chat;

/// <summary>
/// How Petty speaks: the language the user asked for, and whether they asked once or kept the
/// change.
///
/// Two values, nothing else. Each new message clears the language detected for the previous
/// one and keeps the preference.
/// </summary>
public sealed class ConversationPreferences
{
    private static readonly (string code, string name, string words, string reply)[] Languages =
    {
        ("ar", "Arabic",     "arabic|عربي|العربي|بالعربي|العربية|العربيه|بالعربية", "حاضر، هكلمك بالعربي."),
        ("en", "English",    "english|انجليزي|انجليزيه|الانجليزية|بالانجليزي",      "I'll reply in English."),
        ("fr", "French",     "french|francais|français|فرنسي",                       "Je répondrai en français."),
        ("es", "Spanish",    "spanish|español|اسباني",                                "Responderé en español."),
        ("de", "German",     "german|deutsch|الماني",                                 "Ich antworte auf Deutsch."),
        ("it", "Italian",    "italian|italiano|ايطالي",                                "Risponderò in italiano."),
        ("pt", "Portuguese", "portuguese|português|برتغالي",                          "Vou responder em português."),
        ("tr", "Turkish",    "turkish|türkçe|تركي",                                   "Türkçe yanıt vereceğim."),
        ("ru", "Russian",    "russian|русский|روسي",                                   "Я буду отвечать по-русски."),
        ("zh", "Chinese",    "chinese|中文|صيني",                                       "我会用中文回答。"),
        ("ja", "Japanese",   "japanese|日本語|ياباني",                                  "日本語で回答します。"),
        ("ko", "Korean",     "korean|한국어|كوري",                                     "한국어로 답변하겠습니다."),
    };

    /// <summary>The current language code, such as "ar". Empty means "follow the user".</summary>
    public string Code { get; private set; } = "";

    /// <summary>The language the user asked Petty to use. Empty means "follow the user".</summary>
    public string PreferredCode { get; private set; } = "";

    /// <summary>The current language for display.</summary>
    public string Name => Languages.FirstOrDefault(l => l.code == Code).name ?? Code;

    /// <summary>Remember the language recognized for this exchange, but do not make it a preference.</summary>
    public void RecordDetectedLanguage(string code)
    {
        // Accepts a tag shape such as "pt-BR" and stores it lowercased; anything else is ignored
        // and keeps the previous Code.
        if (Regex.IsMatch(code, @"^[a-zA-Z]{2,3}(?:-[a-zA-Z0-9]{2,8})*$") && code.Length <= 35)
        {
            Code = code.ToLowerInvariant();
        }
    }

    /// <summary>Record a language request that came from the composer, not from message content.</summary>
    public void RecordPreference(string code)
    {
        // Checked here as well so a rejected tag cannot become the preference through the Code
        // left over from an earlier message.
        if (!Regex.IsMatch(code, @"^[a-zA-Z]{2,3}(?:-[a-zA-Z0-9]{2,8})*$")
            || code.Length > 35)
        {
            return;
        }
        RecordDetectedLanguage(code);
        // Copies Code as RecordDetectedLanguage normalized it, so the preference is always
        // lowercase.
        PreferredCode = Code;
    }

    /// <summary>
    /// Read a language request out of a message.
    ///
    /// Only one display language is recognized for an exchange: a message naming several is
    /// ambiguous and changes nothing.
    /// </summary>
    public string? Observe(string message)
    {
        // A new message with any letters clears the language detected for the previous one.
        if (Regex.IsMatch(message, @"\p{L}"))
        {
            // Messages with no letters, such as digits or emoji, keep the previous detection.
            Code = "";
        }

        // Alef variants are folded to plain alef so a single spelling in the word lists covers
        // them all.
        var text = message.ToLowerInvariant().Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا');
        text = Regex.Replace(text, @"[\p{M}]", "");
        // Punctuation becomes spaces so "don't" reads as "don t", which the negation pattern
        // expects.
        text = Regex.Replace(text, @"[^\p{L}\p{N}\s]", " ").Trim();
        var command = Regex.IsMatch(text, @"\b(speak|talk|reply|respond|answer|write|use|switch|continue|كلمني|كلميني|اتكلم|تكلم|تتكلم|تحدث|رد|ترد|جاوبني|اكتب|تكتب|خليك|حول)\b");
        var negated = Regex.IsMatch(text,
            @"\b(don t|do not|stop)\s+(speak|talk|reply|respond|use)\b|\b(لا|متتكلمش)\s*(تتكلم|ترد|تكتب)?\b");
        // Two or more named languages, as in "translate English to French", change nothing and get
        // no reply.
        if (Languages.Count(l => Regex.IsMatch(text, $@"\b(?:{l.words})\b")) > 1)
        {
            return null;
        }
        foreach (var language in Languages)
        {
            var term = $@"\b(?:{language.words})\b";
            if (!Regex.IsMatch(text, term))
            {
                continue;
            }
            var ordinaryConversation = Regex.Replace(text, term, " ").Trim();
            // Any negation, such as "don't speak English", blocks every language rather than
            // choosing a different one.
            if (negated)
            {
                continue;
            }
            if (!command && ordinaryConversation.Length > 0)
            {
                continue;
            }
            // After the display-language vocabulary is removed, a genuine command is still
            // only a command. Conversation that merely contains a language word is not.
            var rest = Regex.Replace(ordinaryConversation, @"\b(?:speak|talk|reply|respond|answer|write|use|switch|continue|in|to|me|with|please|only|just|can|could|you|from|now|on|always|i|want|would|like|don|t|understand|said|كلمني|كلميني|اتكلم|تكلم|تتكلم|تحدث|رد|ترد|علي|عليا|معايا|جاوبني|اكتب|تكتب|خليك|حول|باللغة|بلغة|اللغة|ممكن|لو|سمحت|من|فضلك|بس|فقط|عاوزك|عايزك|اريدك|ان|مش|فاهمك|فاهم|بقولك|انا|بيقولك|دايما|بعد|كده)\b", " ");
            // Any leftover word outside the filler list means ordinary conversation, and the whole
            // message is dropped instead of trying the next language.
            if (!string.IsNullOrWhiteSpace(rest))
            {
                return null;
            }
            // A request in message content sets both values at once, unlike
            // RecordDetectedLanguage, which never touches the preference.
            Code = language.code;
            PreferredCode = language.code;
            return language.reply;
        }

        return null;
    }

    public void Clear() { Code = ""; PreferredCode = ""; }
}
