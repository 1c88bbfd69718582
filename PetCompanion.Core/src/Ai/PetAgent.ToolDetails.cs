/*
 * Builds the JSON strings that agent tools return and the chat replies that drive operation tasks.
 * ToolDetails and Guide gather catalogue, handbook, feature, guidance and troubleshooting
 * knowledge into JSON evidence, and pass customer-facing text through CustomerReply.Text. The
 * operation methods keep one OperationTask in _memory.Operations, which CurrentOperations treats
 * as live for 30 minutes after its creation. That task runs through RunOperationsAsync, and
 * OperationReplyAsync turns the outcome into a ChatReply. The word helpers split text into
 * lowercase letter-and-digit runs to test whether a message names a setting or is covered by
 * planned operations.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Config;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Ai;

public sealed partial class PetAgent
{
    /// <summary>
    /// Resolves id by id, name or mention and returns an error object if nothing matches; otherwise
    /// it records the id in run.Shown and returns one JSON object. An empty part or "all" asks for
    /// every handbook part that fits. A tool without parts falls back to its handbook section, cut
    /// to 7000 characters.
    /// </summary>
    private string ToolDetails(string id, string part, RunState run)
    {
        var tool = Resolve(id);
        if (tool == null) return Error("Unknown Pixy tool. Use search_tools for a verified id.");
        run.Shown.Add(tool.Id);
        // launch_mode is chosen in order: interactive launch wins, then a tool with any window,
        // and otherwise a manual ribbon command.
        var o = new JsonObject
        {
            ["id"] = tool.Id, ["name"] = tool.Name, ["where"] = tool.RibbonPath,
            ["what"] = CustomerReply.Text(tool.Summary), ["details"] = CustomerReply.Text(tool.Details),
            ["needs"] = tool.RequirementsSentence(),
            ["launch_mode"] = tool.InteractiveLaunch
                ? "interactive Revit selection, no window; launch with ui_open_tool, then the user picks and presses Finish or Esc. " +
                  "Starting is not model completion."
                : tool.Windows.Count > 0 ? "tool window" : "manual ribbon command; no verified chat launch adapter",
            ["coverage"] = "loaded entries for this tool; not guaranteed to document every runtime feature. Parts listed in more_parts didn't fit: ask tool_details again with that part."
        };
        // A tool with parts answers with the one part a conversation needs; a tool
        // without them gets its writing whole, as it always did.
        if (_knowledge.Profiles.TryGetValue(tool.Id, out var profile) && profile.Parts.Count > 0)
        {
            // A named part is returned alone and cut to 7000 characters. An unknown name gives
            // empty text, so the reply lists the part keys the profile has instead.
            if (part.Length > 0 && part != "all")
            {
                var asked = profile.Text(part);
                o["part"] = part;
                o["handbook"] = asked.Length > 0
                    ? Trim(CustomerReply.Text(asked), 7000)
                    : $"This tool's handbook has no {part} part. Parts it has: {string.Join(", ", profile.Parts.Keys)}.";
            }
            else
            {
                // Subtracts 2500 for the other fields, with a floor of 1500. A
                // ToolResultCharacterBudget of 12000 gives 9500; one of 3000 still gives 1500.
                var budget = Math.Max(1500, ToolResultCharacterBudget - 2500);
                var parts = new JsonObject();
                var more = new JsonArray();
                // Parts are walked in ToolProfile.PartNames order, and profile keys missing from
                // that list are skipped. Each part is kept whole or deferred to more_parts, and
                // later smaller parts can still fit. With a budget of 1500 and parts of 1000, 800
                // and 400, the first is kept (500 left), the second deferred, and the third kept
                // (100 left).
                foreach (var name in ToolProfile.PartNames.Where(profile.Parts.ContainsKey))
                {
                    var whole = CustomerReply.Text(profile.Parts[name]);
                    if (whole.Length <= budget) { parts[name] = whole; budget -= whole.Length; }
                    else more.Add(name);
                }
                o["handbook"] = parts;
                if (more.Count > 0) o["more_parts"] = more;
            }
        }
        else if (_knowledge.Handbook.Find(tool.Id) is { } section)
            o["handbook"] = Trim(CustomerReply.Text(section.Text), 7000);
        // Every product article with this ToolId is added whole, without the 7000-character cut.
        var options = new JsonArray();
        foreach (var article in _knowledge.Product.Articles.Where(a => a.ToolId == tool.Id))
            options.Add(CustomerReply.Text(article.Text));
        if (options.Count > 0) o["option_references"] = options;
        // Only intro skips CustomerReply.Text; each feature is cleaned as "name: text".
        if (_knowledge.Features.For(tool.Id) is { } profiled)
        {
            o["intro"] = profiled.Intro;
            var features = new JsonArray();
            foreach (var f in profiled.Features)
                features.Add(CustomerReply.Text(f.Name + ": " + f.Says));
            o["features"] = features;
        }
        var tutorials = new JsonArray();
        foreach (var tutorial in _knowledge.Guidance.TutorialsFor(tool.Id))
            tutorials.Add(tutorial.Title);
        if (tutorials.Count > 0) o["tutorials"] = tutorials;
        var workflows = new JsonArray();
        // Lists every workflow with any step on this tool and shows all of its steps joined by
        // arrows. A step whose id isn't in the catalogue shows its raw ToolId.
        foreach (var workflow in _knowledge.Guidance.Workflows
                     .Where(w => w.Steps.Any(s => s.ToolId == tool.Id)))
            workflows.Add(workflow.Title + ": " + string.Join(" → ",
                workflow.Steps.Select(s => _knowledge.Tools.Find(s.ToolId)?.Name ?? s.ToolId)));
        if (workflows.Count > 0) o["workflows"] = workflows;
        return o.ToJsonString();
    }

    /// <summary>
    /// An empty question gives an error. A question that mentions no catalogue tool returns fixed
    /// guidance without building a ChatEngine.
    /// </summary>
    private string Guide(string question)
    {
        if (question.Length == 0) return Error("Ask a question.");
        if (_index.Mentioned(question).Count == 0)
            return JsonSerializer.Serialize(new
            {
                reference_only = true,
                runtime_checked = false,
                answer = "No specific catalogue tool was identified. Do not choose a default " +
                         "walkthrough. Answer the current goal using conversation context; for " +
                         "troubleshooting use the known symptom and ask only the missing detail " +
                         "needed for the next observation."
            });

        // Builds a new engine for each question, which receives _preferences().Clone() rather than
        // the returned object itself.
        var reply = new ChatEngine(_knowledge.Tools, _knowledge.Features, _knowledge.Guidance,
                _knowledge.Troubleshooting, _preferences().Clone(), _name)
            .Ask(question);
        var evidence = new JsonObject
        {
            ["reference_only"] = true,
            ["runtime_checked"] = false,
            ["answer"] = CustomerReply.Text(reply.Text)
        };
        // Steps, note and tools are added only when present, so a missing key means that part of
        // the reply was empty.
        if (reply.Steps.Count > 0)
        {
            evidence["steps_title"] = reply.StepsTitle;
            var steps = new JsonArray();
            foreach (var s in reply.Steps) steps.Add(CustomerReply.Text(s));
            evidence["steps"] = steps;
        }
        if (!string.IsNullOrWhiteSpace(reply.Footer))
            evidence["note"] = CustomerReply.Text(reply.Footer);
        if (reply.Tools.Count > 0)
        {
            var tools = new JsonArray();
            foreach (var t in reply.Tools) tools.Add($"{t.ToolId}: {t.Name} ({t.Where})");
            evidence["tools"] = tools;
        }
        return evidence.ToJsonString();
    }

    /// <summary>
    /// Input is trimmed, and empty input returns null before any lookup. Lookups run in order:
    /// catalogue Find, then a case-insensitive name match, then the first tool _index.Mentioned
    /// finds in the text.
    /// </summary>
    private ToolEntry? Resolve(string idOrName)
    {
        idOrName = idOrName.Trim();
        if (idOrName.Length == 0) return null;
        return _knowledge.Tools.Find(idOrName)
            ?? _knowledge.Tools.Tools.FirstOrDefault(t => string.Equals(t.Name, idOrName, StringComparison.OrdinalIgnoreCase))
            ?? _index.Mentioned(idOrName).FirstOrDefault();
    }

    /// <summary>
    /// A missing argument or a JSON null gives ""; other values become their text, so a number 3
    /// gives "3".
    /// </summary>
    private static string Str(JsonObject args, string name) =>
        args[name]?.ToString().Trim() ?? "";

    private static string Json(JsonObject o) =>
        o.ToJsonString(new JsonSerializerOptions { WriteIndented = false });

    /// <summary>
    /// Cutting 7500 characters with max 7000 keeps 7000, drops trailing whitespace and adds "…", so
    /// the result can be one character longer than max.
    /// </summary>
    private static string Trim(string text, int max) =>
        text.Length > max ? text[..max].TrimEnd() + "…" : text;

    private static string Error(string message) => new JsonObject { ["error"] = message }.ToJsonString();

    internal static string Clean(string text) => CustomerReply.Text(text);

    /// <summary>
    /// A task created 30 or more minutes ago reads as none, though _memory.Operations itself is
    /// left in place.
    /// </summary>
    private OperationTask? CurrentOperations =>
        _memory.Operations is { } task
        && DateTimeOffset.UtcNow - task.Created < TimeSpan.FromMinutes(30)
            ? task
            : null;

    /// <summary>
    /// Records the dead end first. With no known tool, it takes the top 3 matches and then drops
    /// those that can't launch, so fewer than 3 may remain. No match at all falls back to an
    /// information answer. Otherwise it stores the question, the candidate ids and the time as the
    /// pending clarification.
    /// </summary>
    private async Task<ChatReply?> ToolChoicesAsync(string question, string? tool, string reason, CancellationToken cancel)
    {
        ChatDiagnostics.Current?.Record("dead_end_avoided",
            new { reason, catalog_tool = tool });
        var named = tool is null ? null : _knowledge.Tools.Find(tool);
        if (named is null)
        {
            var matches = Matches(question, 3).Select(m => m.Tool).Where(t => t.CanLaunch).ToList();
            if (matches.Count == 0) return await AnswerInformationAsync(question, cancel).ConfigureAwait(false);
            _memory.Clarification = (question, matches.Select(t => t.Id).ToArray(), DateTimeOffset.UtcNow);
            return await OperationReplyAsync(question, new CapabilityResult(
                "needs_input", "Which tool should I use for this?")
            {
                Suggestions = matches.Select(t => new ChatSuggestion(t.Name, question + " — " + t.Name)).ToArray()
            }, cancel);
        }
        // Buttons keep this order: settings first, Generate and Open only for launchable tools,
        // then the description request.
        var name = named.Name;
        var suggestions = new List<ChatSuggestion>
        {
            new("Suggest settings", "suggest settings for " + name)
        };
        if (named.CanLaunch)
        {
            suggestions.Add(new("Generate", "generate " + name));
            suggestions.Add(new("Open " + name, "open " + name));
        }
        suggestions.Add(new("What does it do?", "what does " + name + " do"));
        return await OperationReplyAsync(question, new CapabilityResult("needs_input",
            "I'm not sure exactly what to do in " + name + " yet. Pick the next step:")
        {
            Suggestions = suggestions
        }, cancel);
    }

    /// <summary>
    /// Same as DirectOperationAsync with the verb "generate".
    /// </summary>
    internal async Task<ChatReply?> RunCurrentToolAsync(string question, string tool, CancellationToken cancel) =>
        await DirectOperationAsync(question, "generate", tool, cancel).ConfigureAwait(false);

    /// <summary>
    /// Builds a one-step task. "generate" gets domain "model"; any other verb gets "window", which
    /// CapabilityFor maps only for open and close. Earlier approvals are forgotten and the stored
    /// task is replaced before running.
    /// </summary>
    internal async Task<ChatReply?> DirectOperationAsync(string question, string verb, string tool, CancellationToken cancel)
    {
        // _turnLanguage takes the reply language only when it is a language code; otherwise it is
        // empty.
        _turnLanguage = IsLanguageCode(ReplyLanguage()) ? ReplyLanguage() : "";
        Registry.ForgetApprovals();
        var task = new OperationTask(question, new[]
        {
            new TaskOperation(verb, verb == "generate" ? "model" : "window", tool, question, question,
                "none", -1, "", null, false)
        });
        _memory.Operations = task;
        var outcome = await RunOperationsAsync(task, cancel).ConfigureAwait(false);
        return await OperationReplyAsync(question, outcome, cancel);
    }

    /// <summary>
    /// Returns null when there is no live task or its interpretation is pending, leaving the turn
    /// to other handling.
    /// </summary>
    internal async Task<ChatReply?> ResumeOperationsAsync(string question, CancellationToken cancel)
    {
        _turnLanguage = IsLanguageCode(ReplyLanguage()) ? ReplyLanguage() : "";
        var task = CurrentOperations;
        if (task is null || task.InterpretationPending) return null;
        // A pending approval is never run here. If it is still the registry's sole pending one,
        // the current outcome is reported again; otherwise the approval is cleared, Awaiting is
        // reset to -1 and a failure is returned.
        if (task.Approval is not null)
        {
            if (Registry.IsSolePending(task.Approval))
                return await OperationReplyAsync(question, OperationOutcome(task), cancel);
            task.Approval = null;
            task.Awaiting = -1;
            return await OperationReplyAsync(question, CapabilityResult.Fail(
                "The approval expired. Request a fresh plan; nothing was run."), cancel);
        }
        // Only the first blocked or needs_input step is reset to pending before the task runs
        // again.
        var stalled = task.Steps.FirstOrDefault(s => s.Status is "blocked" or "needs_input");
        if (stalled is not null) stalled.Status = "pending";
        var outcome = await RunOperationsAsync(task, cancel).ConfigureAwait(false);
        return await OperationReplyAsync(question, outcome, cancel);
    }

    /// <summary>
    /// Returns false when the capability isn't available, and true only when the evidence holds a
    /// non-empty tools array.
    /// </summary>
    private async Task<bool> ToolWindowOpenAsync(CancellationToken cancel)
    {
        if (!Registry.IsAvailable("open_tool_state")) return false;
        var state = await Registry.RequestAsync("open_tool_state", new JsonObject(), cancel).ConfigureAwait(false);
        return state.Evidence?["tools"] is JsonArray tools && tools.Count > 0;
    }

    /// <summary>
    /// A stored meaning applies only when its question string equals this one exactly.
    /// </summary>
    private string? MeaningOf(string question) =>
        _memory.Meaning is { } meaning && meaning.Item1 == question ? meaning.Item2 : null;

    private IReadOnlyList<ToolMatch> Matches(string question, int limit) =>
        _index.Search(question, MeaningOf(question), limit);

    /// <summary>
    /// Falls back to the stored meaning only when the question itself yields no targets.
    /// </summary>
    private IReadOnlyList<ToolEntry> Targets(string question)
    {
        var targets = _index.ActionTargets(question);
        if (targets.Count <= 0 && MeaningOf(question) is { Length: > 0 } meaning)
            return _index.ActionTargets(meaning);
        return targets;
    }

    /// <summary>
    /// Words of the tool's own name, words in NotSettingWords and words under 4 characters are
    /// ignored on both sides. A text word matches a label word when one is a prefix of the other or
    /// their first 5 characters agree. "offsets" and "offset" share all 6 of the shorter word;
    /// "rotation" and "rotate" share "rotat". "spacing" and "space" share only 4, so they don't
    /// match.
    /// </summary>
    private static bool NamesSetting(string text, IReadOnlyList<string> labels, string toolName)
    {
        if (labels.Count == 0) return false;
        var own = new HashSet<string>(Words(toolName), StringComparer.Ordinal);
        var settingWords = labels.SelectMany(l => Words(l))
            .Where(w => w.Length >= 4 && !own.Contains(w) && !NotSettingWords.Contains(w))
            .Distinct().ToArray();
        foreach (var word in Words(text))
        {
            if (word.Length < 4 || own.Contains(word) || NotSettingWords.Contains(word)) continue;
            foreach (var label in settingWords)
            {
                var shared = 0;
                var shorter = Math.Min(word.Length, label.Length);
                while (shared < shorter && word[shared] == label[shared]) shared++;
                if (shared == shorter || shared >= 5) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Lowercases invariantly and keeps runs of Unicode letters and digits, so "L-shape" gives "l"
    /// and "shape".
    /// </summary>
    private static string[] Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value).ToArray();

    /// <summary>
    /// Words of excerpt must appear in message in the same order, with gaps allowed. Words of 4 or
    /// more characters may also match through ToolIndex.OneEditApart. "open grid" matches "open the
    /// grid tool" but not "grid open".
    /// </summary>
    private static bool FromMessage(string excerpt, string message)
    {
        var wanted = Words(excerpt);
        if (wanted.Length == 0) return false;
        var found = 0;
        foreach (var word in Words(message))
        {
            if (found < wanted.Length &&
                (word == wanted[found] || wanted[found].Length >= 4 && ToolIndex.OneEditApart(word, wanted[found])))
                found++;
        }
        return found == wanted.Length;
    }

    /// <summary>
    /// A part is represented when some operation's instruction appears in it in order. It is not
    /// represented if any of its words is a setting word (a label, key or choices token longer than
    /// 2 characters) that no operation's instruction or subject carries.
    /// </summary>
    private static bool RepresentedBy(string part, IReadOnlyList<TaskOperation> operations,
        IReadOnlyDictionary<string, JsonArray> fields)
    {
        var partWords = Words(part);
        if (!operations.Any(o => FromMessage(o.Instruction, part))) return false;
        var carried = operations.SelectMany(o => Words(o.Instruction).Concat(Words(o.Subject))).ToHashSet();
        var settingWords = fields.Values
            .SelectMany(a => a.OfType<JsonObject>())
            .SelectMany(f => Words(f["label"]?.ToString() ?? "")
                .Concat(Words(f["key"]?.ToString() ?? ""))
                .Concat(Words(f["choices"]?.ToJsonString() ?? "")))
            .Where(w => w.Length > 2)
            .ToHashSet();
        return !partWords.Any(w => !carried.Contains(w) && settingWords.Contains(w));
    }

    /// <summary>
    /// Builds a string schema whose enum holds the given values in order.
    /// </summary>
    private static JsonObject Choices(params string[] values) => new()
    {
        ["type"] = "string",
        ["enum"] = new JsonArray(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray())
    };

    /// <summary>
    /// "animate" maps for any domain, and schedule-studio generation gets its own capability. Any
    /// other pair gives null.
    /// </summary>
    private static string? CapabilityFor(TaskOperation op) => (op.Verb, op.Domain) switch
    {
        ("open", "window") => "ui_open_tool",
        ("close", "window") => "ui_close_tool",
        ("open" or "close" or "apply" or "change", "settings") => "settings_apply",
        ("suggest", "settings") => "settings_suggest",
        ("select", "inputs") => "tool_pick_faces",
        ("generate", "model") => op.Tool == "schedule-studio" ? "schedule_make" : "model_run_tool",
        ("read", "inputs") => "tool_inputs",
        ("read", "settings") => "tool_settings",
        ("animate", _) => "tool_animate",
        _ => null
    };
}
