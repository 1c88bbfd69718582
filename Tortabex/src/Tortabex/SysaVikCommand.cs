using System.Text;
using System.Text.Json.Nodes;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Chat;
using Tortabex.Pet.ToolSettings;
using Tortabex.Relations;

namespace Tortabex;

internal static class SysaVikCommand
{
    // Pixy reads a prose request about a command and produces the change. It never parses the prose itself: the model publishes the request as strict JSON against a schema
    // built from the tool's OWN settings (key, kind, allowed choices), then that JSON goes through the same apply path the panels use. A key the schema doesn't contain
    // simply can't be produced, so the model can't invent state; a wrong or missing answer applies nothing.
    internal sealed class Outcome
    {
        public IReadOnlyList<string> Changes = Array.Empty<string>();
        public string? Question;
        public string? Problem;
        public string? Summary;
    }

    /// <summary>
    /// One pass, with the tool the user has OPEN as the ONLY authority. The screen's control set -- keys, labels and chip values read from its own bindings --
    /// is the one block in the prompt and the only place keys come from; a key that isn't in the set is dropped and never written.
    /// The earlier exchange is read next to that set as reference, never as a source. An answer to a question Pixy asked is applied or said plainly to have missed.
    /// </summary>
    public static async Task<Outcome> RunAsync(System.Windows.Window window, string toolId, string request, string earlier,
        string? asked, CancellationToken cancel)
    {
        var outcome = new Outcome();
        toolId = ToolSchemas.IdOf(toolId);
        var route = PatternUI.AiRoute(out var ai, false);
        if (route == ToolAiRoute.None)
        {
            outcome.Problem = "No AI is linked yet. Pixy's settings has the setup path.";
            return outcome;
        }
        if (!ToolSchemas.All.TryGetValue(toolId, out var schema))
        {
            outcome.Problem = "Pixy doesn't have this tool's settings.";
            return outcome;
        }
        var binder = PixyToolSettings.BinderOf(window);
        if (binder == null)
        {
            outcome.Problem = "The window that's open isn't one Pixy can control right now.";
            return outcome;
        }
        // Only settings that this window actually binds are offered, so the prompt and the
        // response enum never name a key that can't be written.
        var keys = schema.Settings.Where(d => binder.Map.ContainsKey(d.Key)).ToList();

        // The control set in human terms: what each setting is, what it's currently doing (read live), and the choices it can actually take. This is the entire
        // vocabulary -- the model asks for these keys and nothing else.
        var system = "You operate " + schema.ToolName + " for Pixy. " + PixyIdentity.DialoguePosture + PixyIdentity.TutorNote
            + " Below is its control set, read from the open window: each SETTING has a key, its kind, its CURRENT value, and where the kind is a choice, its allowed "
            + "values. Turn the user's request into JSON naming only setting keys and allowed values from THIS list -- a key that isn't in it cannot be used. If part of "
            + "the request isn't something this window can do, leave it out and say so in summary. Only set something the request clearly asks to change. Do NOT reason: "
            + "this is mapping a request onto settings, not analysis.";

        var user = new StringBuilder();
        user.AppendLine("The tool the user has open: " + schema.ToolName);
        if (!string.IsNullOrWhiteSpace(schema.Notes))
            user.AppendLine("About it: " + Trim(schema.Notes, 1600));
        user.AppendLine("Its controls:");
        foreach (var def in keys)
        {
            var binding = binder.Map[def.Key];
            // A binding whose reader faults still appears in the list, assumed active and with a
            // blank current value, rather than aborting the whole pass.
            var active = true; try { active = binding.Active?.Invoke() ?? true; } catch { }
            var current = ""; try { current = binding.Get?.Invoke() ?? ""; } catch { }
            var kind = def.Kind switch
            {
                SettingKind.Number or SettingKind.Integer => (string.IsNullOrEmpty(def.Unit) ? "" : def.Unit + ", ") + F(def.Min) + " to " + F(def.Max),
                SettingKind.Choice => "choose exactly: " + string.Join(", ", Choices(def, binding).Take(40)),
                SettingKind.Toggle => "on or off",
                _ => "unit/text"
            };
            user.AppendLine($"- {def.Key}. {def.Label}. {def.Kind}. {kind}. Where I am now: {Trim(current, 40)}{(active ? "" : " (not shown on the current mode)")}. Meaning: {Trim(def.Meaning, 240)}");
        }
        // The window's own note on state the control list can't show. Best-effort.
        try
        {
            var context = binder.ContextReader?.Invoke();
            if (!string.IsNullOrWhiteSpace(context)) user.AppendLine("Note: " + Trim(context, 300));
        }
        catch { }
        user.AppendLine();

        // The earlier conversation, as reference only.
        if (!string.IsNullOrWhiteSpace(earlier))
            user.AppendLine("For reference, the latest conversation between pixy and the user about this same workflow (their words and how pixy answered, newest first, it's "
                + "about what they're working in now, not just this screen): " + Trim(earlier, 500));
        // An answer to a question Pixy asked a moment ago: the request names the settings, the question says what exactly. Tell the model so it needn't rediscover
        // what is being changed.
        if (asked != null)
        {
            user.AppendLine("Pixy just asked the user: " + Trim(asked, 200));
            user.AppendLine("Their request reply: " + Trim(request, 300));
            user.AppendLine("Apply both together.");
        }
        else
            user.AppendLine("The user's request: " + Trim(request, 600));

        string? raw;
        try
        {
            raw = await StructuredAiCompatibility.Request(ai!, system, user.ToString(), ResponseSchema(keys.Select(k => k.Key)),
                700, cancel, false, Guid.NewGuid().ToString("n"));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            var cloudProblem = StructuredAiCompatibility.CloudProblem(ai!, ex);
            // A cloud-specific problem is reported in its own words. Anything else falls through
            // to the generic "couldn't reach" message.
            if (cloudProblem != null) { outcome.Problem = cloudProblem; return outcome; }
            raw = null;
        }
        if (raw == null)
        {
            if (route == ToolAiRoute.Local) PatternUI.RestLocalAi();                        // A local model that won't answer in time shouldn't be left warm either.
            outcome.Problem = "Pixy couldn't reach an answer for that right now. Nothing was applied; try again in a moment.";
            return outcome;
        }

        // Coerce to the control set: known key, chip label matched through ToolPresets.Coerce. Anything else is dropped, never guessed into a change.
        var changes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var r = JsonNode.Parse(raw);
            // A missing or non-array "changes" is treated as an empty list rather than a parse
            // failure.
            foreach (var c in r?["changes"] as JsonArray ?? new JsonArray())
            {
                if (c is not JsonObject o) continue;
                var key = Text(o["setting"]);
                var value = Text(o["value"]);
                // The key must be in the window's binder map as well as in the schema enum,
                // because the binder is what actually writes it. An empty key or value is skipped
                // rather than applied as a blank.
                if (key.Length == 0 || value.Length == 0 || !binder.Map.ContainsKey(key)) continue;
                if (schema.Find(key) is { } hit)
                    value = ToolPresets.Coerce(hit, Choices(hit, binder.Map[key]).ToList(), value) ?? value;
                // The dictionary ignores case, so when the model repeats a key in any casing, the
                // last entry wins.
                changes[key] = value;
            }
            outcome.Question = NullIfEmpty(Text(r?["question"]));
            outcome.Summary = NullIfEmpty(Text(r?["summary"]));
        }
        catch { outcome.Problem = "Pixy worked that out, but couldn't read it as a change."; return outcome; }

        // A change that maps takes priority over a follow-up question: the question is dropped so
        // the user is not asked about something that is already being applied.
        if (changes.Count > 0) outcome.Question = null;

        // An answer to Pixy's own question never gets a second question. If the pass mapped nothing, match the answer's words against the choices the question names.
        if (asked != null)
        {
            // An answer to Pixy's own question never produces a second question, even when the
            // model asked one, so a follow-up cannot loop.
            outcome.Question = null;
            if (changes.Count == 0)
                foreach (var m in MatchAnswer(request, asked, keys, binder)) changes[m.Key] = m.Value;
            if (changes.Count == 0)
            {
                outcome.Problem = "That reply still left Pixy without an answer; anything it didn't know was left as it was.";
                return outcome;
            }
        }
        if (changes.Count == 0)
        {
            if (outcome.Question == null)
                outcome.Problem = "It needs more detail than that to do anything: Pixy didn't want to guess.";
            return outcome;
        }
        var proposal = await PixyToolSettings.ProposeAsync(toolId, changes, cancel);
        // The already-set result is filtered out, so a request that matches the current state
        // reports nothing rather than a refusal.
        var refused = proposal.Problems.Where(p => p != PixyToolSettings.NothingNew).ToList();     // Pixy never narrates "you're already at that".
        if (proposal.HasChanges)
        {
            var result = await PixyToolSettings.ApplyAsync(proposal.ProposalId, cancel);
            // A proposal that fails at apply time still reaches the user as a refusal.
            if (result.Applied) outcome.Changes = result.Changes; else refused.Add(result.Problem ?? "nothing changed");
        }

        // Anything that didn't apply is said out loud.
        if (refused.Count > 0) outcome.Problem = string.Join(" ", refused);

        // Kept on the activity record.
        try { Tortabex.Pet.PixyActivity.Record(PixyIdentity.Name, schema.ToolName + ": " + Trim(request, 120) + " (" + string.Join("; ", changes.Select(v => v.Key + " " + v.Value)) + ")"); } catch { }
        return outcome;
    }

    // Matches an answer to Pixy's own question against the choice settings, first those the question names by label, then those whose choices it mentions.
    private static Dictionary<string, string> MatchAnswer(string answer, string question, List<SettingDef> keys, ToolBinder binder)
    {
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var a = (answer ?? "").Trim().ToLowerInvariant();
        if (a.Length == 0) return found;
        // Only words of three or more letters take part in prefix matching, so short words like
        // "a" or "to" can't match every choice.
        var words = System.Text.RegularExpressions.Regex.Split(a, @"[^\p{L}\p{N}]+").Where(w => w.Length >= 3).ToList();
        var q = (question ?? "").ToLowerInvariant();
        int Score(SettingDef d)
        {
            // A setting whose label appears in the question scores 2. Otherwise it scores 1 only
            // if at least two of its choices appear, each longer than two characters and with a
            // trailing "s" removed. One shared word is not enough to link a setting to the
            // question.
            try { return q.Contains((d.Label ?? "").ToLowerInvariant()) ? 2 : Choices(d, binder.Map[d.Key]).Count(c => c.Length > 2 && q.Contains(c.ToLowerInvariant().TrimEnd('s'))) >= 2 ? 1 : 0; } catch { return 0; }
        }
        foreach (var d in keys.Where(k => k.Kind == SettingKind.Choice).OrderByDescending(Score))
        {
            var b = binder.Map[d.Key];
            // A setting the question points at counts even when it isn't shown right now.
            var active = true; try { active = b.Active?.Invoke() ?? true; } catch { }
            // A hidden setting is skipped unless the question scored it, so an answer can't
            // quietly change a control the current mode doesn't show.
            if (!active && Score(d) == 0) continue;
            foreach (var choice in Choices(d, b))
            {
                var cl = (choice ?? "").ToLowerInvariant();
                if (cl.Length == 0) continue;
                var stem = cl.TrimEnd('s');
                // A choice matches when the whole answer equals it (or its stem), when an answer
                // word is a prefix of it, or when a word starts with its stem. For example, "dark"
                // matches "darkness", and "lines" matches the choice "line".
                if (cl == a || stem == a || words.Any(w => cl.StartsWith(w, StringComparison.Ordinal) || (stem.Length >= 3 && w.StartsWith(stem, StringComparison.Ordinal))))
                { found[d.Key] = choice; return found; }                          // One answer names one control; the first key the question mentioned that this answer names claims it.
            }
        }
        return found;
    }

    // The choices the open window offers right now, falling back to the schema's own list.
    private static IEnumerable<string> Choices(SettingDef d, SettingBinding b)
    {
        // An empty live list counts as absent, just like a faulting one, so the schema's list is
        // used instead.
        try { if (b.LiveChoices?.Invoke() is { Count: > 0 } live) return live; } catch { }        // A faulting read-back degrades to the schema's own list.
        return d.Choices;
    }

    // The JSON schema the answer must follow: a list of changes naming only these keys, plus a question and a summary.
    private static JsonObject ResponseSchema(IEnumerable<string> keys)
    {
        static JsonArray Enum(IEnumerable<string> items) => new JsonArray(items.Select(i => (JsonNode?)JsonValue.Create(i)).ToArray());

        var change = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["setting"] = new JsonObject { ["type"] = "string", ["enum"] = Enum(keys) },
                ["value"] = new JsonObject { ["type"] = "string" }
            },
            ["required"] = Enum(new[] { "setting", "value" }),
            ["additionalProperties"] = false
        };
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["changes"] = new JsonObject { ["type"] = "array", ["items"] = change, ["maxItems"] = 16 },
                ["question"] = new JsonObject { ["type"] = "string" },
                ["summary"] = new JsonObject { ["type"] = "string" }
            },
            ["required"] = Enum(new[] { "changes", "question", "summary" }),
            ["additionalProperties"] = false
        };
    }

    /// <summary>
    /// The invariant culture with "0.###" gives 0.12345 as "0.123" and 2 as "2", whatever the
    /// machine's locale. A missing bound is shown as "?".
    /// </summary>
    private static string F(double? v) => v == null ? "?" : v.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Newlines flattened, cut to <paramref name="max"/> with an ellipsis -- one on-screen sentence, not the notes' full length.</summary>
    private static string Trim(string? s, int max) { s = (s ?? "").Replace('\n', ' ').Trim(); return s.Length <= max ? s : s[..(max - 1)] + "…"; }

    /// <summary>The node's string value directly, without ToString()'s JSON quoting; a node that isn't a string falls back to its JSON text.</summary>
    private static string Text(JsonNode? n)
    {
        // GetValue<string> throws for a number or bool node. Such a node falls back to its JSON
        // text, so 5 becomes "5" and true becomes "true".
        try { return n?.GetValue<string>()?.Trim() ?? ""; }
        catch { return n?.ToString()?.Trim() ?? ""; }
    }

    /// <summary>How Pixy speaks when it maps a request onto a tool's settings, and the name its activity is kept under.</summary>
    private static class PixyIdentity
    {
        internal const string Name = "Pixy";
        internal const string DialoguePosture = "Speak to the user plainly and briefly, as a colleague beside them at the tool. ";
        internal const string TutorNote = "When something can't be done here, say what the window can do instead.";
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
