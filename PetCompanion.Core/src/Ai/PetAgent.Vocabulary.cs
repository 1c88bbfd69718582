/*
 * Holds the agent's fixed vocabulary: compiled regular expressions that sort a chat message into
 * kinds of request (open, close, apply, generate, read values or ranges, ask about the selection
 * or a failure), the tool table that describes each callable tool with a JSON Schema for its
 * arguments, and a helper that pulls the "status" field out of a JSON reply. Every member is
 * static, so it is built once when the class is first used and shared by all PetAgent instances.
 * The patterns hold no state and can be tested one by one; several overlap on purpose, so one
 * message can match more than one of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PetCompanion.Core.Chat;

namespace PetCompanion.Core.Ai {
public sealed partial class PetAgent {
            /// <summary>
            /// The Latin alternatives sit inside a word-boundary group, so "what's selected"
            /// matches but "unselected" does not, because there is no boundary between "n" and "s".
            /// The Arabic alternatives come after the closing \b, so they match anywhere in the
            /// text, with no boundary needed.
            /// </summary>
            internal static readonly Regex SelectionAsk = new Regex(
                @"\b(selected|selection|s[ée]lectionn\w*|seleccion\w*|selezion\w*|selecion\w*|ausgew[äa]hlt\w*|markiert\w*)\b|محدد|المحدد|مختار|اخترت|حددت|متحدد",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// Anchored at both ends, so the whole message must be a bare open command, with any
            /// number of leading affirmations each followed by punctuation or a space. "yes, please
            /// open it." matches: "yes," and "please " fill the repeat, then "open", " it" and the
            /// final ".". "open the pattern tool" fails, because "the" is not one of it/that/this
            /// and $ then needs the end.
            /// </summary>
            internal static Regex OpenItAsk = new Regex(
                @"^(?:(?:yes|ok(?:ay)?|please|sure|go ahead)[,!. ]+)*(?:open|launch|start)(?:\s+(?:it|that|this)(?:\s+(?:one|tool|window))?)?[.! ]*$",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// Unanchored, unlike OpenItAsk, so "can you open the settings" matches. Trailing \b
            /// keeps "opened" or "starter" from counting.
            /// </summary>
            internal static readonly Regex OpenAsk =
                new Regex(@"\b(open|launch|bring up|start up)\b", RegexOptions.IgnoreCase);
            /// <summary>
            /// Only the start has a \b. The set/change/switch and make branches allow 1 to 30
            /// word-or-space characters between the verb and the value, which keeps a match within
            /// a short clause. "set the spacing to 200" matches through "set ", "the ", the lazy
            /// "spacing" and " to 2". "make the gap 5" matches the make branch.
            /// </summary>
            internal static readonly Regex ApplyAsk =
                new Regex(@"\b(fill (it |them |those |these )?in|fill in|put (it |them |those |these )?in|apply (it|them|those|these|that)|(set|change|switch) (the |its )?[\w ]{1,30}? to \w|make (the |its )?[\w ]{1,30}? \d)",
                            RegexOptions.IgnoreCase);
            /// <summary>
            /// Matches questions about whether a Pixy tool exists for a job. For example, "is there
            /// a way" matches through "is there (a|any) (pixy )?(tool|way)", and "which tool"
            /// matches without the word pixy.
            /// </summary>
            internal static Regex WhichToolAsk = new Regex(
                @"\b(anything (in|from) pixy|which (pixy )?tool|what (pixy )?tool|can pixy|does pixy (have|do)|is there (a|any) (pixy )?(tool|way)|quick way|pixy (tool )?for (this|that))\b",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// Targets questions about the values in force rather than advice on them. For example,
            /// "what are the settings now" matches on "settings now", and "read them back" matches
            /// the read-back branch.
            /// </summary>
            internal static readonly Regex CurrentValuesAsk =
                new Regex(@"\b(set to|read (it |them |me )?back|what (will|would) it (use|generate|make)|current (settings|values)|(settings|values) (right now|now|currently)|still (picked|selected))\b",
                            RegexOptions.IgnoreCase);
            /// <summary>
            /// Two literals are joined. The first holds the word-bounded group. The second starts
            /// with "|" at the top level, so the Arabic and CJK terms match without boundaries.
            /// "min" and "max" match only as whole words, so "minute" does not match.
            /// </summary>
            internal static readonly Regex RangeAsk =
                new Regex(@"\b(range|minimum|maximum|min|max|limits?|plage|rango|bereich|intervallo|faixa|aral[ıi]k|диапазон\w*)\b" +
                            @"|نطاق|مدى|اقل قيمة|أقل قيمة|اعلى قيمة|أعلى قيمة|أقصى|اقصى|الحد|范围|範囲|범위",
                            RegexOptions.IgnoreCase);
            /// <summary>
            /// Repeats RangeAsk's English range words and adds questions about a setting's meaning.
            /// "what does the offset mean" matches with "offset" as the 1 to 30 character middle.
            /// "what is this depth for" matches the second form.
            /// </summary>
            internal static readonly Regex SettingMeaningAsk = new Regex(
                @"\b(range|minimum|maximum|min|max|limits?|what does (the |this |that )?[\w ]{1,30} (do|mean|control)|what is (the |this )?[\w ]{1,30} for)\b",
                RegexOptions.IgnoreCase);
            internal static readonly Regex PermissionAsk =
                new Regex(@"\b(would you like me to|do you want me to|shall i|should i|want me to|would you like to see|would you like the)\b[^.?!]*\?\s*$",
                            RegexOptions.IgnoreCase);
    /// <summary>
    /// Each entry pairs a tool name and description with a JSON Schema object for its arguments.
    /// Simple argument lists go through Schema with (name, type, description) tuples. Entries that
    /// need enums, numeric bounds, arrays, booleans or a custom required list are built by hand.
    /// project_inventory and selection_quantities have an empty required array, so every argument
    /// is optional, and their offsets are limited to 0 to 20000. project_query requires category
    /// and measure. tool_details reads ToolProfile.PartNames while this static array is being
    /// built.
    /// </summary>
    internal static readonly AiTool[] Tools = new[]
    {
        new AiTool("inspect_access",
            "Observe current ribbon flags and last applied access gates. Effective plan and exact denial reason may be unavailable; never infer ownership.",
            Schema(("scope", "string", "all, Modify, Generate or AI Suite"))),
        new AiTool("inspect_selection",
            "Read current selected Revit elements; optionally instance and type parameters. Multiple selections are summarized; name one of them in element to read that one in full.",
            new JsonObject {
                ["type"] = "object",
                ["properties"] = new JsonObject {
                    ["parameters"] = new JsonObject { ["type"] = "boolean", ["description"] = "Include parameter data" },
                    ["element"] = new JsonObject { ["type"] = "string", ["description"] = "Optional: the selected thing the user named, e.g. 'valve box', to read it within a mixed selection" }
                },
                ["required"] = new JsonArray { "parameters" }
            }),
        new AiTool("project_inventory",
            "Read what is in the open project WITHOUT selecting anything. Use document for the whole active project (default), view only if the user asks about the active view. Reports bounded category counts and explicit limits; does not change the model or selection.",
            new JsonObject {
                ["type"] = "object",
                ["properties"] = new JsonObject {
                    ["scope"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray { "document", "view" } },
                    ["offset"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 20000, ["description"] = "Category page offset; omit or use 0 first, then use next_offset." }
                },
                ["required"] = new JsonArray()
            }),
        new AiTool("project_query",
            "Answer a question about the whole open project WITHOUT selecting anything: how many, which ones, total area/volume/length, broken down by type, level or a parameter. Revit filters, counts and totals; report its numbers as given. Examples: 'how many doors on Level 1' = category Doors, level Level 1; 'total wall area by type' = category Walls, measure area, group_by type; 'which doors have no fire rating' = category Doors, parameter Fire Rating, op missing, list true; 'walls taller than 4 m' = category Walls, parameter Height, op greater, value 4 m, list true; 'the stairs near the core' = category Stairs, near core, list true; 'doors within 2 m of the lobby' = category Doors, near lobby, within 2 m, list true ('near X', 'next to X', 'within N of X', 'close to X' all fill near, and the distance fills within); 'any toilets on level 2' = category Rooms, level Level 2, name_contains wc|toilet|restroom|washroom, list true. An unknown_parameter result lists the real names: ask again with the closest one.",
            new JsonObject {
                ["type"] = "object",
                ["properties"] = new JsonObject {
                    ["category"] = new JsonObject { ["type"] = "string", ["description"] = "Revit category, e.g. Walls, Doors, Windows, Rooms, Floors, Furniture" },
                    ["level"] = new JsonObject { ["type"] = "string", ["description"] = "Optional: one level name to restrict to. Omit it for the whole project; for 'by level' use group_by level instead" },
                    ["name_contains"] = new JsonObject { ["type"] = "string", ["description"] = "Optional words the element's name, type, mark, number or comments contain. For a meaning, list what it could be called, separated by |, e.g. lobby|foyer|entrance or wc|toilet|restroom" },
                    ["near"] = new JsonObject { ["type"] = "string", ["description"] = "Optional: only elements near something named like this (a room name or number, or an element's name), e.g. core or 101 for 'near the core'; Revit measures the distance" },
                    ["within"] = new JsonObject { ["type"] = "string", ["description"] = "With near: how close, e.g. 3 m (default 5 m)" },
                    ["parameter"] = new JsonObject { ["type"] = "string", ["description"] = "Optional filter: a parameter name, e.g. Height, Fire Rating, Comments, Mark" },
                    ["op"] = new JsonObject {
                        ["type"] = "string",
                        ["enum"] = new JsonArray { "equals", "not_equals", "contains", "not_contains", "missing", "present", "greater", "less", "greater_or_equal", "less_or_equal" },
                        ["description"] = "How parameter is compared: greater for 'taller/more than', less for 'under', missing for 'has no value'"
                    },
                    ["value"] = new JsonObject { ["type"] = "string", ["description"] = "Value for op; numbers may carry a unit like '4 m' or '900 mm'" },
                    ["where"] = new JsonObject {
                        ["type"] = "array",
                        ["description"] = "Optional extra conditions when more than one is needed, all must hold",
                        ["items"] = new JsonObject {
                            ["type"] = "object",
                            ["properties"] = new JsonObject {
                                ["parameter"] = new JsonObject { ["type"] = "string", ["description"] = "Parameter name as Revit shows it" },
                                ["op"] = new JsonObject {
                                    ["type"] = "string",
                                    ["enum"] = new JsonArray { "equals", "not_equals", "contains", "not_contains", "missing", "present", "greater", "less", "greater_or_equal", "less_or_equal" }
                                },
                                ["value"] = new JsonObject { ["type"] = "string", ["description"] = "Value; numbers may carry a unit like '4 m' or '900 mm'" }
                            },
                            ["required"] = new JsonArray { "parameter", "op" }
                        }
                    },
                    ["measure"] = new JsonObject {
                        ["type"] = "string",
                        ["enum"] = new JsonArray { "count", "area", "volume", "length" },
                        ["description"] = "Required. area whenever the question mentions area or m² (then the answer gives the total area), volume for m³, length for lengths; count for how many"
                    },
                    ["group_by"] = new JsonObject { ["type"] = "string", ["description"] = "Optional: type, family, level, or a parameter name" },
                    ["list"] = new JsonObject { ["type"] = "boolean", ["description"] = "List the matching elements (up to 25)" }
                },
                ["required"] = new JsonArray { "category", "measure" }
            }),
        new AiTool("model_health",
            "Check the open model's health: Revit warnings grouped by kind, purgeable unused items, imported vs linked CAD, unloaded links, in-place families, unplaced/unenclosed rooms and repeated room numbers, repeated marks, views not on sheets, file size. Read-only; explain each finding and its usual fix.",
            Schema()),
        new AiTool("selection_quantities",
            "Read freshly selected elements' individual lengths (m), areas (m²) and volumes (m³), with IDs, plus group totals. Use this for area/dimensions of each selected element; no reselection needed. Follow next_offset for more elements; null is unavailable, not zero.",
            new JsonObject {
                ["type"] = "object",
                ["properties"] = new JsonObject { ["offset"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 20000, ["description"] = "Element page offset; omit or use 0 first, then use next_offset." } },
                ["required"] = new JsonArray()
            }),
        new AiTool("compare_parameter",
            "Compare one named parameter across the selected elements: which values occur, how often, and which elements lack it.",
            Schema(("parameter", "string", "The parameter name exactly as Revit shows it, e.g. 'Comments' or 'System Type'"))),
        new AiTool("license_inventory",
            "Read signed-in license records using the existing account integration. Historical inventory, never effective entitlement, plan or balance.",
            Schema()),
        new AiTool("checkout_options",
            "List exact supported new-purchase products and billing/capacity choices; not a personal upgrade offer.",
            Schema()),
        new AiTool("search_product",
            "Read an indexed public product article by exact id, or search reviewed product facts; never an account lookup.",
            Schema(("query", "string", "Exact article id from the product index, or a product, plan, policy or installation question"))),
        new AiTool("search_tools",
            "Search catalogue candidates for a concrete tool task. Matches are not recommendations: check their actual purpose against the user's goal. Review, diagnosis and planning do not automatically need a modeling tool.",
            Schema(("query", "string", "The job or words to search for, e.g. 'perforated wall pattern'"))),
        new AiTool("tool_details",
            "Everything Pixy knows about one Pixy tool: where it is, what it does, its features, what it needs, tutorials and workflows. Ask for one part to get it in full.",
            new JsonObject {
                ["type"] = "object",
                ["properties"] = new JsonObject {
                    ["tool_id"] = new JsonObject { ["type"] = "string", ["description"] = "A tool id from the list, e.g. 'pattern-generator'" },
                    ["part"] = new JsonObject { ["type"] = "string", ["description"] = "Optional: " + string.Join(", ", ToolProfile.PartNames) + " or all" }
                },
                ["required"] = new JsonArray { "tool_id" }
            }),
        new AiTool("pixy_guide",
            "Ask Pixy's built-in guide. Best for step-by-step how-tos, comparing tools, and troubleshooting ('it didn't work', 'it's greyed out').",
            Schema(("question", "string", "The user's question, rephrased to stand on its own"))),
        new AiTool("recent_activity",
            "What happened in this Revit session, oldest first: Pixy windows opened, hidden while picking and closed; tool settings at opening and the user's later changes; Apply clicks; model changes per transaction with the categories added; Revit warnings and errors; Pixy messages; selection and view changes. Read-only.",
            Schema(("max", "integer", "How many recent events, 1 to 60; 30 is usual"))),
        new AiTool("tool_settings",
            "Read a Pixy tool's settings: exact keys, kinds, units, ranges, choices, what each means, and the live values when its window is open. Empty tool_id reads the open tool.",
            new JsonObject {
                ["type"] = "object",
                ["required"] = new JsonArray { "tool_id" },
                ["properties"] = new JsonObject {
                    ["tool_id"] = new JsonObject { ["type"] = "string", ["description"] = "Exact tool ID; empty reads the most recently open tool." },
                    ["field_keys"] = new JsonObject {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Optional setting keys to read in full when the full schema is too large."
                    }
                }
            }),
        new AiTool("revit_context",
            "Cached Revit view/selection summary, potentially stale. Use inspect_selection for current elements and parameters.",
            Schema())
    };

            /// <summary>
            /// Uses an ordinal comparer, so lookups are case-sensitive and every entry is
            /// lowercase. "Walls" misses unless the caller lowercases it first.
            /// </summary>
            internal static readonly HashSet<string> NotSettingWords = new HashSet<string>(StringComparer.Ordinal)
            {
                "select", "selected", "selection", "wall", "walls", "face", "faces", "side", "sides",
                "generate", "model", "panel", "panels", "enabled", "output"
            };

            /// <summary>
            /// Has two branches before the extension. One is a drive path such as C:\Shots\wall
            /// 1.png, where spaces are allowed, and it stops lazily at the first image extension.
            /// The other is a bare name with no whitespace, slash, backslash or colon, such as
            /// "shot.jpeg" in "see shot.jpeg". The trailing \b keeps "x.pngs" from matching.
            /// </summary>
            internal static readonly Regex ImageName = new Regex(@"(?:[A-Za-z]:\\[^""'<>|?*\r\n]+?|[^\s""'<>|?*\\/:]+)\.(?:png|jpe?g|bmp|webp)\b",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// These Arabic verb and word lists are built through ArabicWords from "|"-separated
            /// alternatives. Several words appear twice, with and without a diacritic mark such as
            /// the shadda or hamza, so both spellings are listed explicitly.
            /// </summary>
            internal static readonly Regex ArabicOpenAsk = ArabicWords("افتح|افتحي|شغل|شغّل|اظهر|أظهر");
            internal static readonly Regex ArabicCloseAsk = ArabicWords("سكر|اقفل|أغلق|سكّر");
            internal static readonly Regex ArabicApplyAsk = ArabicWords("غير|غيّر|عدل|عدّل|اضبط|حط|ضع|عبي|عبّي|فعل|فعّل|طفي|حول|حوّل|خلي|خلّي");
            internal static readonly Regex ArabicGenerateAsk = ArabicWords("ولد|ولّد|نفذ|نفّذ|ارسم|طبق|طبّق|سوي|سوّي|اعمل|أنشئ|انشئ");
            internal static readonly Regex ArabicValuesAsk = ArabicWords("قيم|القيم|إعدادات|اعدادات|الإعدادات|الاعدادات|اقترح|انصح|تنصح");
            /// <summary>
            /// Matches wording about the current state. It is the Arabic counterpart that can be
            /// checked beside ArabicValuesAsk to tell "what is set now" apart from a request for
            /// advice.
            /// </summary>
            internal static readonly Regex ArabicCurrentAsk = ArabicWords("الحالية|الحالي|حاليا|حالياً|الحين|مضبوط");
            internal static readonly Regex ArabicStatusAsk = ArabicWords("ليش|لماذا|ايش صار|وش صار|فشل|خطأ|غلط");
            internal static readonly Regex ArabicMoreAsk = ArabicWords("قل|قول|اشرح|وريني|اعطني");
            /// <summary>
            /// Built directly, without IgnoreCase. Either question mark, Arabic or Latin, anywhere
            /// is enough. Otherwise a question word must stand alone between start or whitespace
            /// and whitespace or end, rather than using \b.
            /// </summary>
            internal static readonly Regex ArabicQuestionAsk = new Regex(@"[؟?]|(^|\s)(كم|ايش|إيش|وش|ما|ماذا|هل|كيف|ليش|لماذا|متى|وين|أين|اين|شو|ايه|إيه)(\s|$)");
            /// <summary>
            /// Only the start of the verb is bounded, by the start of the text or whitespace. A
            /// verb with letters attached after it still matches. Its list is separate from the
            /// open, close, apply and generate lists, and is not the same as their union, so a word
            /// added to one of those lists must also be added here to count as an action.
            /// </summary>
            internal static readonly Regex ArabicActionAsk = new Regex(@"(^|\s)(افتح|افتحي|شغل|شغّل|سكر|اقفل|أغلق|غير|غيّر|عدل|عدّل|اضبط|حط|ضع|عبي|عبّي|فعل|فعّل|طفي|ولد|ولّد|نفذ|نفّذ|ارسم|طبق|طبّق|سوي|سوّي|اعمل|حول|حوّل)");

            /// <summary>
            /// "run it", "re-run" and "rerun" all match through the run and re-?run branches. The
            /// trailing \b keeps "placement" from matching "place".
            /// </summary>
            internal static readonly Regex TaskGenerateAsk = new Regex(
                @"\b(generate|regenerate|run (it|this|that|the tool|again)|create|build|go ahead|do it|re-?run|apply (it|the pattern|this) (to|on)|put (it|this|the pattern) on|place)\b",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// "hide" counts as a close request. \b on both sides keeps "closed" or "exits" from
            /// matching.
            /// </summary>
            internal static readonly Regex CloseAsk = new Regex(@"\b(close|exit|dismiss|hide)\b", RegexOptions.IgnoreCase);

            internal static readonly Regex ValuesAsk = new Regex(
                @"\b(values?|settings?|numbers?|recommend|suggest|what (should|would|do) (i|you) (set|use|put|pick|choose)|which (size|scale|spacing|width|depth|type))\b",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// The ?! and !? pairs sit outside the bounded group, so "it did what?!" matches even
            /// without any listed word. "didn'?t" accepts both "didn't" and "didnt".
            /// </summary>
            internal static readonly Regex StatusAsk = new Regex(
                @"\b(what happened|why|fail(ed|s)?|error|what (does|is|was) (that|this|it)|what do you mean|did it|didn'?t|what went wrong)\b|\?!|!\?",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// "turn the grid on" matches: the optional "the " is followed by \w* "grid" and then "
            /// on". "turn it off" matches with an empty \w*. "enable" or "disable" anywhere is
            /// enough on its own.
            /// </summary>
            internal static readonly Regex SwitchAsk = new Regex(
                @"\b(turn|switch)\s+(it\s+|the\s+)?\w*\s*(on|off)\b|\b(enable|disable)\b",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// The lookbehind rejects digits that follow a letter or digit, so "Level2" yields
            /// nothing. A number is either followed by one of the listed unit suffixes that is not
            /// followed by a letter, or by no letter at all. "200mm" matches whole, and "5 m"
            /// matches only "5". mm is listed before m, so "4mm" is taken as millimetres.
            /// </summary>
            internal static readonly Regex StandaloneNumber = new Regex(
                @"(?<![\p{L}\p{Nd}])\p{Nd}+(?:[.,]\p{Nd}+)?(?:(?:cm|mm|m|ft|in|deg|x)(?!\p{L})|(?!\p{L}))",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// Counts as English only by matching one of these short common words as a whole word,
            /// such as "it" in "open it". A message made of setting names and numbers alone does
            /// not match.
            /// </summary>
            internal static readonly Regex EnglishMarkers = new Regex(
                @"\b(the|and|what|is|it|to|of|for|this|that|me|my|please|open|set|change|fill|generate|how|which|can|you|i|in|on|with|don'?t)\b",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// Finds a second request after an open command. "open the pattern tool and set spacing
            /// to 200" matches, while "open it" does not. Without Singleline, ".*" stops at a
            /// newline, so both parts must be on the same line.
            /// </summary>
            internal static readonly Regex MoreThanOpen = new Regex(
                @"\b(and|then)\b.*\b(tell|show|what|set|change|fill|switch|explain|read|how)\b",
                RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns the top-level "status" of a JSON reply as text, or "" when it cannot be read.
    /// '{"status":"ok"}' gives "ok", because JsonNode.ToString returns a string value without
    /// quotes. A number gives its digits.
    /// </summary>
    internal static string StatusOf(string json)
    {
        // Only JsonException is caught. Any other exception from parsing passes to the caller.
        try
        {
            // Each empty case falls through to "". A null input skips parsing. A non-object root
            // such as [1,2] fails the "as JsonObject" cast. A missing "status", or one set to JSON
            // null, makes the indexer return null.
            return (json == null ? null : JsonNode.Parse(json) as JsonObject)?["status"]?.ToString() ?? "";
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is treated like a reply without a status, so callers compare against
            // "" and never see the exception.
            return "";
        }
    }
}
}
