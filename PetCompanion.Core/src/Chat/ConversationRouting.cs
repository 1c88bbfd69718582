using System.Text.RegularExpressions;

namespace PetCompanion.Core.Chat;

internal static class ConversationRouting
{
    // A genuine rollback names settings. Plain "go ahead" and "proceed" approve a pending
    // change, so they must not enter the general question route. It can also name a tool:
    // "go back to the previous settings for height" rolls back only that tool.
    internal static bool SettingsRollback(string question, out string? qualifier)
    {
        // Anchored at both ends, so the whole normalized message must be the rollback phrase, with
        // at most "please" and a tool qualifier.
        var match = Regex.Match(
            Normalize(question),
            @"^(?:please )?(?:" +
            @"go back to (?:the )?(?:previous|prior|earlier|old|last) (?:one|settings|configuration|config|values)|" +
            @"(?:restore|bring back|put back) (?:the )?(?:previous|prior|last|earlier|old) (?:settings|configuration|config|values)|" +
            @"revert (?:the )?(?:settings|configuration|last (?:settings? )?change)|" +
            @"undo (?:that|the last|my last) (?:settings? )?change|" +
            @"use (?:the )?settings from before|" +
            @"رجع(?:ني)? (?:الإعدادات|الاعدادات|للإعدادات|للاعدادات|للي) (?:السابقة|السابقة دي|اللي فاتت|قبل كده|فات)|" +
            @"تراجع عن (?:آخر|اخر) (?:تغيير|تعديل)" +
            @")(?: (?:for|in|on|في) (?:the )?(?<tool>.+?))?(?: please)?$");
        // The qualifier is the raw text after "for/in/on/في", with a leading "the" dropped;
        // nothing checks it against real tool ids.
        qualifier = match.Groups["tool"].Success ? match.Groups["tool"].Value : null;
        return match.Success;
    }

    /// <summary>Whether a rollback's qualifier names this tool: its id, or words of its name.</summary>
    internal static bool Qualifies(string qualifier, Catalog.ToolEntry tool)
    {
        var words = Normalize(qualifier);
        return words.Length > 0 && (string.Equals(words, tool.Id, StringComparison.OrdinalIgnoreCase)
            || tool.Name.Contains(words, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>An earlier message may be recalled for this turn unless it is this very message.</summary>
    internal static bool FallbackRetrievableUserMemory(string note, string query) =>
        !string.Equals(note.Trim(), query.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Only trailing punctuation is removed, so "cancel!" matches "cancel" while "cancel, please"
    /// does not. The curly apostrophe is folded so "don’t run" matches too.
    /// </summary>
    internal static string Normalize(string value) =>
        Regex.Replace(value.Trim().ToLowerInvariant().Replace('’', '\''), @"[.!?؟،,]+$", "").Trim();

    // Keep this grammar narrow, so that a correction or navigation request does not enter the
    // pending-control path.
    internal static string PendingControl(string question) => Normalize(question) switch
    {
        "cancel" or "الغي" or "ألغي" or "متنفذش" or "cancel that" or "cancel it" or "forget it"
            or "don't run" or "do not run" or "don't run it" or "stop" or "stop it" or "never mind"
            or "إلغاء" or "الغاء" or "وقف" => "cancel",
        "apply" or "طبقهم" or "طبقها" or "apply these" or "apply those" or "use these" or "use those"
            or "apply them" or "apply it" or "use them" or "apply the settings" or "apply the suggestions"
            or "apply the suggested settings" => "apply",
        "resume" or "confirmed" or "كمل" or "كمّل" or "خلصت" or "i've done it" or "i have done it"
            or "i did it" or "i am done" or "done" or "it's done" or "it is done" or "i'm done" or "تم"
            or "continue" or "proceed" or "keep going" or "go on" or "go ahead" or "carry on"
            or "do it" or "finished" => "resume",
        _ => "",
    };

    internal static bool ExplicitApproval(string question) => ApprovalText.Approves(question);

    // "What is ..." is an explanation only if it is not an instruction to run a tool or change
    // the user's state.
    internal static bool InformationOnly(string question, string intent)
    {
        // Action and state words veto the explanation path first, even when intent already says
        // tool_help.
        if (Regex.IsMatch(question,
            @"\b(open|close|apply|generate|create|run|execute|select|selected|current|now|this (wall|floor|project)|my (account|plan|license|licence|balance)|buy|checkout|cancel|undo|continue)\b|حدد|المحدد|الحالي|دلوقتي|افتح|اقفل|طبق|نفذ|انشئ|أنشئ|رصيدي|حسابي|اشتراكي|كمل",
            RegexOptions.IgnoreCase))
        {
            return false;
        }
        // Project, element or failure words point at the user's own model or a fault, not a
        // general explanation.
        if (Regex.IsMatch(question,
            @"\b(project|document|view|elements?|quantities|dimensions|area|volume|length|disabled|failed|error|not working)\b|المشروع|العناصر|مساحة|ابعاد|أبعاد|عطل|مش شغال",
            RegexOptions.IgnoreCase))
        {
            return false;
        }
        return intent == "tool_help" || intent == "product_info" ||
               Regex.IsMatch(question.Trim(),
                @"^(what (is|are|does|plans|other plans)|how (does|do i use|to use|to get)|tell me about|explain|describe|which (plans|tools)|can you explain|why |ما هو|ما هي|ايه|إيه|اشرح|ازاي استخدم|إزاي استخدم|كيف استخدم|كيف أستخدم|كيف احصل|قولي عن|قول لي عن)\b",
                RegexOptions.IgnoreCase);
    }

    // The dominant script of a text, by counting Unicode letter categories.
    //
    // Latin covers several alphabets, so those are read as Latin and French is not mistaken for
    // Turkish. Arabic and the CJK scripts are distinct, so a reply that drifts there is caught
    // too. It is a heuristic; treat it as a backstop, not a language classifier.
    private static string Script(string text, int minimumLetters = 5)
    {
        var counts = ScriptCounts(text);
        // Japanese also uses Han. Its kana prove it, and Han alone does not prove Chinese.
        if (counts.GetValueOrDefault("japanese") >= 3)
        {
            return "japanese";
        }
        var top = counts.OrderByDescending(p => p.Value).FirstOrDefault();
        // The top script needs the minimum count and at least 70% of all letters. Example: 8 Latin
        // and 4 Arabic gives 8 < 8.4, so the result is "" (mixed).
        return top.Value >= minimumLetters && top.Value >= counts.Values.Sum() * 0.7
            ? top.Key
            : "";
    }

    private static Dictionary<string, int> ScriptCounts(string text)
    {
        var counts = new Dictionary<string, int>();
        // Only char.IsLetter counts, so digits and punctuation never affect shares. Characters
        // outside the ranges count as "other".
        foreach (var c in text.Where(char.IsLetter))
        {
            var script =
                (c >= '\u0600' && c <= '\u08FF') || (c >= '\uFB50' && c <= '\uFEFF') ? "arabic"
                : c >= '\u0590' && c <= '\u05FF' ? "hebrew"
                : c >= '\u0400' && c <= '\u052F' ? "cyrillic"
                : c >= '\u0370' && c <= '\u03FF' ? "greek"
                : c >= '\u0900' && c <= '\u097F' ? "devanagari"
                : c >= '\u3040' && c <= '\u30FF' ? "japanese"
                : c >= '\uAC00' && c <= '\uD7AF' ? "korean"
                : c >= '\u4E00' && c <= '\u9FFF' ? "han"
                : c >= '\u0E00' && c <= '\u0E7F' ? "thai"
                : (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '\u00C0' && c <= '\u024F') ? "latin"
                : "other";
            counts[script] = counts.GetValueOrDefault(script) + 1;
        }
        return counts;
    }

    internal static bool NeedsLanguageRepair(string question, string reply)
    {
        // A request to translate or answer in another language is explicit. Never "repair"
        // that back into the question's language.
        if (Regex.IsMatch(question, @"\b(translate|translation|reply in|respond in|answer in|speak in|write in)\b|ترجم|كلمني|باللغة", RegexOptions.IgnoreCase))
        {
            return false;
        }
        var expected = QuestionScript(question);
        if (ClearEnglishInstruction(question))
        {
            // The reply must at least look English; one in another script is repaired.
            return Script(reply, 2) is not ("" or "latin");
        }
        var replyScripts = ScriptCounts(reply);
        var replyLetters = replyScripts.Values.Sum();
        if (expected is not ("" or "other" or "latin"))
        {
            // A non-Latin question accepts a reply carrying at least 4 letters and 20% in its
            // script. Example: 10 Arabic among 40 letters passes.
            if (replyScripts.GetValueOrDefault(expected) is var expectedCount &&
                expectedCount >= 4 &&
                expectedCount >= replyLetters * 0.20)
            {
                return false;
            }
        }
        else if (expected == "latin" &&
                 replyScripts.Where(p => p.Key is not ("latin" or "other")).Select(p => p.Value).DefaultIfEmpty(0).Max() is var foreignCount &&
                 foreignCount >= 20 && foreignCount >= replyLetters * 0.25)
        {
            return true;
        }
        var replyScript = Script(reply);
        if (expected is not ("" or "other") && replyScript is not ("" or "other") && expected != replyScript)
        {
            return true;
        }
        // Latin to Latin: repaired when the question has at least 4 words, under 8% common English
        // words, and the reply is over 12% English, as with a French question answered in English.
        return expected == replyScript && replyScript == "latin" && EnglishShare(question) < 0.08 && EnglishShare(reply) > 0.12 && Regex.Matches(question, @"\p{L}+").Count >= 4;
    }

    // These are direct instructions that can appear with explanatory words ("open ... and
    // explain"), but the user still intentionally typed them in a Latin-script language. A Han
    // or Arabic reply for such a turn is a model language error, not something to preserve.
    internal static bool ClearEnglishInstruction(string question) =>
        QuestionScript(question) == "latin"
        && PetCompanion.Core.Messages.PetLanguage.RomanizedHint(question).Length == 0
        && Regex.IsMatch(
            question.Trim(),
            @"^(?:(?:please|now|i want(?: to)?|want to|i would like to|can you|could you)\s+)*(?:open|close|apply|generate|create|run|set|change|select|read)\b",
            RegexOptions.IgnoreCase);

    // The script a language's own native name is written in: ar -> Arabic, ja -> Japanese.
    //
    // Used to catch a language tag that says one language and writes another: "ja" with a
    // French body, "ar" with an English one. The body is what the person reads.
    internal static string LanguageScript(string code)
    {
        try
        {
            // Unknown tags yield "", which callers treat as "no script constraint".
            var culture = global::System.Globalization.CultureInfo.GetCultureInfo(code);
            // The Japanese native name is written in Han alone, but Japanese text reads as
            // "japanese" through its kana, so that tag maps there directly.
            return culture.TwoLetterISOLanguageName == "ja" ? "japanese" : Script(culture.NativeName, 2);
        }
        catch (global::System.Globalization.CultureNotFoundException)
        {
            return "";
        }
    }

    // Whether a tagged language is the right answer for this message.
    //
    // A tag is only a claim. This measures the message itself rather than trusting the
    // detector, and code and message must agree.
    internal static bool LanguageFitsMessage(string message, string code, bool romanized)
    {
        if (!Regex.IsMatch(code, @"^[a-zA-Z]{2,3}(?:-[a-zA-Z0-9]{2,8})*$"))
        {
            return false;
        }
        var messageScript = QuestionScript(message);
        var language = LanguageScript(code);
        return
            // Romanized Arabic is Arabic written in Latin letters, such as "kean yomkin". Any
            // tag fits it.
            (romanized && messageScript is "latin" or "" or "other")
            || messageScript is "" or "other"
            || language is "" or "other"
            || messageScript == language;
    }

    internal static bool InScriptOf(string text, string language)
    {
        var script = LanguageScript(language);
        // Latin, unknown or other target languages always pass; only a non-Latin target has its
        // script checked.
        return script is "" or "other" or "latin" || Script(text, 1) == LanguageScript(language);
    }

    // The same check for a finished reply, before it is spoken or shown.
    //
    // Language and script are not the same question. A French answer can be correctly tagged
    // "fr" and still be written in Han.
    internal static bool ReplyNeedsLanguageCheck(string message, string reply, string language = "")
    {
        if (ReplyNeedsRepair(message, reply, language))
        {
            return true;
        }
        // A non-English Latin tag with a Latin reply of three or more words is checked, since
        // script alone cannot tell French from English.
        if (language.Length > 0
            && !language.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase)
            && LanguageScript(language) == "latin"
            && Script(reply, 2) == "latin"
            && Words(reply) >= 3)
        {
            return true;
        }
        // An English tag is flagged when a reply of eight or more words has under 5% common
        // English words.
        return language.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase)
            && Script(reply, 2) == "latin"
            && Words(reply) >= 8
            && EnglishShare(reply) < 0.05;
    }

    internal static bool ReplyNeedsRepair(string message, string reply, string language = "")
    {
        if (language.Length > 0)
        {
            var expected = LanguageScript(language);
            var replyScript = Script(reply, 2);
            if (expected is not ("" or "other") && replyScript is not ("" or "other"))
            {
                if (expected != replyScript)
                {
                    return true;
                }
                // A non-Latin match is accepted, and so is English; only a non-English Latin tag
                // goes on to the English-share test.
                if (expected != "latin" ||
                    language.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                // A "fr" reply that is over 12% common English words with three or more words is
                // treated as English and repaired.
                if (Words(reply) >= 3 &&
                    EnglishShare(reply) > 0.12)
                {
                    return true;
                }
            }
        }
        // Reached when there is no tag, the scripts are unclear, or a Latin tag passed the share
        // test.
        return NeedsLanguageRepair(message, reply);
    }

    internal static int Words(string text) => Regex.Matches(text ?? "", @"\p{L}+").Count;

    internal static string QuestionScript(string question)
    {
        // "ezay adef alegra?" is Arabic with English characters. A Latin-script letter count says
        // English and would then force the answer back out of Arabic.
        if (PetCompanion.Core.Messages.PetLanguage.RomanizedHint(question).Length > 0)
        {
            // A romanized hint overrides the letter count, so Latin letters that read as Arabic
            // never make the question English.
            return "arabic";
        }
        var dominant = Script(question, 2);
        if (dominant is "" or "latin")
        {
            // A mostly English question can still contain a meaningful native-language phrase.
            // Pick the strongest non-Latin script from those letters instead of returning "other".
            var embedded = Script(Regex.Replace(question, @"[A-Za-zÀ-ɏ]+", " "), dominant == "" ? 5 : 10);
            if (embedded is not ("" or "other")) return embedded;
        }
        return dominant;
    }

    // Is the question clearly NOT English?
    //
    // Only for certainty, never to choose English. A terse question with no dominant script is
    // left to the model.
    internal static bool LikelyNonEnglish(string question)
    {
        var script = QuestionScript(question);
        // Latin text includes languages that happen not to use English word markers, such as
        // French ELIGIBILITE/doivent. Latin text counts as non-English only when it is long
        // enough and holds almost no English words.
        return script is not ("" or "other" or "latin")
            || (script == "latin" && Words(question) >= 4 && EnglishShare(question) < 0.08);
    }

    // Whether two texts are written in the same script. Romanized Arabic counts as Arabic, and
    // a first text with no clear script matches anything.
    internal static bool SameScript(string text, string other)
    {
        var textScript = PetCompanion.Core.Messages.PetLanguage.RomanizedHint(text).Length > 0 ? "arabic" : Script(text, 3);
        var otherScript = PetCompanion.Core.Messages.PetLanguage.RomanizedHint(other).Length > 0 ? "arabic" : Script(other, 2);
        // Only the first text's unclear script matches anything; an unclear second text against a
        // clear first one does not match.
        return textScript is "" or "other" || textScript == otherScript;
    }

    // How English a text reads, from 0 to 1: the share of its words that are common English
    // words.
    internal static double EnglishShare(string text)
    {
        var words = Regex.Matches(text ?? "", @"\p{L}+").Select(m => m.Value).ToArray();
        // Empty or letterless text gives 0. Example: "open the wall" gives 1 of 3, about 0.33.
        return words.Length == 0 ? 0 : (double)words.Count(EnglishWords.Contains) / words.Length;
    }

    private static readonly HashSet<string> EnglishWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "is", "are", "was", "were", "been", "it", "to", "of", "this", "that",
        "these", "those", "with", "you", "your", "can", "could", "would", "should", "be",
        "which", "what", "how", "if", "not", "has", "have", "had", "its", "they", "them",
        "their", "from", "by", "at", "use", "then", "when", "there", "here", "also", "but",
        "only", "just", "than", "about", "nothing", "already", "opened", "filled", "generated",
        "changed", "applied", "selected", "please",
    };
}
