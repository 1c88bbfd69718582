/*
 * Plans new values for a tool's controls through a JSON chat model, then trims that plan down to
 * what the user's request asked for. The outer planner tries ever smaller control listings until
 * one request fits the character budget and returns a usable reply. RequestedOnly then drops
 * changes that keep the window's value, touch controls that do not apply now or were not named, or
 * add effects nobody asked for. CheckDirectionsAsync asks the model which way each changed number
 * should move and drops settings judged not asked. For any value that moved the wrong way it
 * replans once with a note, then merges that replan with the original values the check did not
 * reject. Model failures other than cancellation are recorded, and the code carries on without the
 * model's answer instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Ai;

/// <summary>
/// The conversational pet agent: plans the settings of a tool task from the user's request,
/// checks which way each changed number must move, and keeps only the changes the request asked for.
/// </summary>
public sealed partial class PetAgent
{
    /// <summary>
    /// Takes an already planned values object and may change it in place: it removes keys judged
    /// not_asked before it returns the same object or builds a new one. A later model call only
    /// sees the meanings, so its judgment of direction does not depend on the current numbers.
    /// </summary>
    private async Task<JsonObject> CheckDirectionsAsync(IJsonChatModel json, string question, string designRequest, string goal, string tool, JsonArray fields, string selected, string notes, JsonObject values, CancellationToken cancel)
    {
        // Only numeric controls whose planned value differs from the window's value by at least
        // 1e-9 take part. For example, a field showing 10 and planned at 12 is added, while a
        // planned 10.0 is not.
        var moved = new List<(string Key, string Label, string Meaning, double Current, double Should)>();
        foreach (var pair in values)
        {
            var field = fields.OfType<JsonObject>().FirstOrDefault(f => string.Equals(f["key"]?.ToString(), pair.Key, StringComparison.OrdinalIgnoreCase));
            var kind = field?["kind"]?.ToString();
            if ((kind == "number" || kind == "integer") && TryNumber(field!["value"], out var current) && TryNumber(pair.Value, out var should) && !(Math.Abs(current - should) < 0.000000001))
                moved.Add((pair.Key, field["label"]?.ToString() ?? pair.Key, Bounded(field["meaning"]?.ToString(), 240), current, should));
        }
        // With no moved numbers there is nothing to judge, so the plan is returned untouched.
        if (moved.Count == 0) return values;
        var props = new JsonObject();
        // Every moved key is required and must be exactly up, down or not_asked, so each key later
        // read from the reply has one of those three values.
        foreach (var m in moved) props[m.Key] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("up", "down", "not_asked") };
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray(moved.Select(m => (JsonNode?)m.Key).ToArray()),
            ["properties"] = props
        };
        var messages = new AiMessage[]
        {
            AiMessage.System("A user asked an assistant inside Revit (any language): «" + Bounded(question, 600) + "». For each setting listed, judge only from its meaning which way its value must move to give what the user asked for: up, down, or not_asked when the request does not concern that setting. Ignore the current value when judging. Output only the JSON."),
            AiMessage.User(AiMessage.Readable(new JsonArray(moved.Select(m => (JsonNode?)new JsonObject { ["key"] = m.Key, ["label"] = m.Label, ["meaning"] = m.Meaning }).ToArray()).ToJsonString()))
        };
        JsonObject? data;
        Dictionary<string, string> directions;
        try
        {
            // The limit passed to the model grows with the number of judged settings: three moved
            // values give 30 + 20 × 3 = 90.
            var turn = await json.CompleteJsonAsync(messages, schema, 30 + 20 * moved.Count, cancel).ConfigureAwait(false);
            // A reply that is empty or not an object becomes an empty object before validation.
            // Any parse, validation or lookup failure ends in the catch below.
            data = JsonNode.Parse(turn.Content ?? "") as JsonObject ?? new JsonObject();
            CapabilityRegistry.Validate(schema, data, "arguments");
            // The dictionary ignores case, which matches the case-insensitive key lookup used for
            // fields.
            directions = moved.ToDictionary(m => m.Key, m => data[m.Key]!.ToString(), StringComparer.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // When the judgment cannot be read, the plan is kept exactly as it was and no replan
            // happens.
            ChatDiagnostics.Current?.RecordFailure("task_direction_response", ex);
            return values;
        }
        // A value is wrong when it moves against its judged direction. For example, judged down
        // with current 10 and planned 12 is wrong, because 12 >= 10.
        var wrong = moved.Where(m => GoesAgainst(directions[m.Key], m.Current, m.Should)).ToList();
        ChatDiagnostics.Current?.Record("task_direction", new
        {
            tool,
            directions,
            wrong = wrong.Select(w => w.Key)
        });
        // Settings judged not_asked are removed only if at least one other setting was judged up
        // or down. If every setting is not_asked, all of them stay.
        if (moved.Any(m => directions[m.Key] != "not_asked"))
            foreach (var m in moved.Where(m => directions[m.Key] == "not_asked"))
                values.Remove(m.Key);
        if (wrong.Count == 0) return values;
        // Every wrong entry is up or down, because not_asked never goes against. So ABOVE stands
        // for up and BELOW for down, and numbers are written in invariant culture, for example
        // "Width (width) must go BELOW its current value 10."
        var wrongText = string.Join(" ", wrong.Select(w => w.Label + " (" + w.Key + ") must go " + (directions[w.Key] == "up" ? "ABOVE" : "BELOW") + " its current value " + w.Current.ToString(CultureInfo.InvariantCulture) + "."));
        // The replan works from the design request and carries the direction note appended to the
        // notes. Its result is filtered against the user's question like any other plan.
        var redone = await PlanTaskSettingsAsync(json, designRequest, goal, tool, fields, selected, notes + "\nDirection check: " + wrongText, cancel).ConfigureAwait(false);
        // A null replan yields no redone values; the values that were not wrong are carried over below.
        var redo = redone is not null ? RequestedOnly(redone, fields, question, _turnAct) : new JsonObject();
        // A wrong key survives from the replan only as a number that now moves the judged way and
        // differs from the current value. A replanned 8 for the down-judged 10 stays; 10 or 12 is
        // removed.
        foreach (var m in wrong)
        {
            if (redo[m.Key] is not JsonNode node || !TryNumber(node, out var value) || GoesAgainst(directions[m.Key], m.Current, value) || Math.Abs(value - m.Current) < 0.000000001)
                redo.Remove(m.Key);
        }
        // Original values that were not wrong fill in keys the replan lacks, and the replan wins
        // where both have a key. Values are cloned because a JSON node can belong to only one
        // parent.
        foreach (var pair in values)
            if (!wrong.Any(w => string.Equals(w.Key, pair.Key, StringComparison.OrdinalIgnoreCase)) && !redo.ContainsKey(pair.Key))
                redo[pair.Key] = pair.Value?.DeepClone();
        return redo;
    }

    /// <summary>
    /// True when the control's value on the user's design window equals the requested value —
    /// numbers compare as numbers (`0.16` equals `0.160000`), everything else as trimmed text.
    /// </summary>
    internal static bool SameAsWindow(JsonArray fields, string key, JsonNode? value)
    {
        // A missing field or a null value on either side never counts as equal. Text compares
        // ignoring case, so "True" equals "true".
        var current = fields.OfType<JsonObject>()
            .FirstOrDefault(f => string.Equals(f["key"]?.ToString(), key, StringComparison.OrdinalIgnoreCase))?["value"]?.ToString();
        if (current is null || value is null) return false;
        var requested = value.ToString();
        return string.Equals(current.Trim(), requested.Trim(), StringComparison.OrdinalIgnoreCase)
               || (double.TryParse(current, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) && double.TryParse(requested, NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && Math.Abs(a - b) < 1e-9);
    }

    /// <summary>Literal <c>name=number</c> assignments in the request, mapped onto matching numeric controls.</summary>
    private static JsonObject ExplicitAssignments(string question, JsonArray fields)
    {
        var values = new JsonObject();
        // The name is letters or underscores and the number takes a dot or a comma as its decimal
        // mark. For example, "w = 1,5" gives name w and value 1.5.
        foreach (Match m in Regex.Matches(question, @"(?<![\p{L}\p{N}_])(?<name>[\p{L}_]+)\s*=\s*(?<value>-?\d+(?:[.,]\d+)?)(?![\p{L}\p{N}])", RegexOptions.IgnoreCase))
        {
            var name = m.Groups["name"].Value.ToLowerInvariant();
            // Single-letter names stand for dimensions: w, d, h and r map to width, depth, height
            // and radius. Other names are used as written.
            var dimension = name switch { "w" => "width", "d" => "depth", "h" => "height", "r" => "radius", _ => name };
            // A numeric control matches when its key is the dimension, its key ends in "_" plus
            // the dimension, or its label equals the dimension.
            var matches = fields.OfType<JsonObject>().Where(f => f["kind"]?.ToString() is "number" or "integer").Where(f => f["key"]?.ToString() == dimension || (f["key"]?.ToString().EndsWith("_" + dimension, StringComparison.Ordinal) ?? false) || (f["label"]?.ToString().Equals(dimension, StringComparison.OrdinalIgnoreCase) ?? false)).ToArray();
            // An assignment is skipped unless exactly one control matches, so an ambiguous name
            // assigns nothing.
            if (matches.Length != 1 || !double.TryParse(m.Groups["value"].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) continue;
            // A unit written next to the assigned number must agree with the control's unit.
            var unitMatch = Regex.Match(question[(m.Index + m.Length)..], @"^\s*(cm|mm|m|ft|in|deg|degrees|x)\b", RegexOptions.IgnoreCase);
            var unit = matches[0]["unit"]?.ToString() ?? "";
            // A written unit that differs from the control's unit stores null, not the number. The
            // key is still recorded, so the control still counts as named. For example, "w=150 mm"
            // on a control in m stores width as null.
            values[matches[0]["key"]!.ToString()] = unitMatch.Success && !string.Equals(unitMatch.Groups[1].Value, unit, StringComparison.OrdinalIgnoreCase)
                ? null : JsonValue.Create(value);
        }
        return values;
    }

    /// <summary>True when a planned change from <paramref name="current"/> to <paramref name="planned"/>
    /// goes against the judged direction ("up" or "down"); "not_asked" never does.</summary>
    private static bool GoesAgainst(string direction, double current, double planned) => direction switch
    {
        "up" => planned <= current,
        "down" => planned >= current,
        _ => false,
    };

    /// <summary>A planned value that picks a different option of a choice control than the window shows.</summary>
    private static bool SwitchesChoice(KeyValuePair<string, JsonNode?> pair, JsonArray fields, HashSet<string> choiceKeys) =>
        choiceKeys.Contains(pair.Key) && !SameAsWindow(fields, pair.Key, pair.Value);

    /// <summary>A planned value the window already holds, so it changes nothing.</summary>
    private static bool KeepsWindowValue(string key, JsonNode? value, JsonArray fields, HashSet<string> choiceKeys) =>
        SameAsWindow(fields, key, value);

    /// <summary>Drops unrequested changes from a settings plan result.</summary>
    internal static JsonObject RequestedOnly(JsonObject values, JsonArray fields, string question, TurnAct? act = null)
    {
        // Effects come from the turn's plan, or from effect words in the question.
        bool effects = act?.Effects == true || Regex.IsMatch(question, @"\b(random\w*|fade|fading|gradient)\b", RegexOptions.IgnoreCase);
        var normalizedQuestion = ProductWords(question);
        // When the goal is grounded in "apply" and the request is not mostly Arabic, only the
        // controls the request names or assigns are kept.
        bool namedTarget = WordGroundedGoal("apply", question) is not null && ArabicShare(question) < 0.2;
        // Explicit assignments add their control keys to the named set even when their value was
        // stored as null.
        var explicitTargets = ExplicitAssignments(question, fields);
        var requestedDimensions = new HashSet<string>(explicitTargets.Select(pair => pair.Key), StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields.OfType<JsonObject>())
        {
            var key = field["key"]?.ToString() ?? "";
            var label = ProductWords(field["label"]?.ToString()).Trim();
            var normalizedKey = ProductWords(key).Trim();
            // A label or key only counts when it appears between spaces in the normalized question
            // and is longer than two characters.
            if ((label.Length > 2 && normalizedQuestion.Contains(" " + label + " ")) || (normalizedKey.Length > 2 && normalizedQuestion.Contains(" " + normalizedKey + " ")))
                requestedDimensions.Add(key);
        }
        // A control counts as not applying now only when applies_now is an actual JSON false; a
        // missing or non-boolean flag counts as applying.
        var doesNotApplyNow = new HashSet<string>(fields.OfType<JsonObject>().Where(f => f["applies_now"] is JsonValue v && v.TryGetValue<bool>(out var on) && !on).Select(f => f["key"]?.ToString() ?? ""), StringComparer.OrdinalIgnoreCase);
        var choiceKeys = new HashSet<string>(fields.OfType<JsonObject>().Where(f => f["kind"]?.ToString() == "choice").Select(f => f["key"]?.ToString() ?? ""), StringComparer.OrdinalIgnoreCase);
        // This is worked out once for the whole plan: if any planned value switches a choice
        // control, controls marked as not applying now are no longer filtered out.
        var switchesChoice = values.Any(p => SwitchesChoice(p, fields, choiceKeys));
        var requested = new JsonObject();
        foreach (var pair in values)
        {
            // A change is dropped if it keeps the window's value; or if it targets a control that
            // does not apply now while no choice is switched; or if its key contains bim and the
            // question lacks the word bim; or, for an apply request that names controls, if it
            // targets an unnamed one; or if it is a randomize or fade setting when no effects were
            // asked for.
            if (KeepsWindowValue(pair.Key, pair.Value, fields, choiceKeys)
                || (!switchesChoice && doesNotApplyNow.Contains(pair.Key))
                || (pair.Key.Contains("bim", StringComparison.OrdinalIgnoreCase) && !normalizedQuestion.Contains(" bim "))
                || (namedTarget && requestedDimensions.Count > 0 && !requestedDimensions.Contains(pair.Key))
                || (!effects && (pair.Key.StartsWith("randomize", StringComparison.OrdinalIgnoreCase) || pair.Key.StartsWith("fade", StringComparison.OrdinalIgnoreCase)))) continue;
            requested[pair.Key] = pair.Value?.DeepClone();
        }
        return requested;
    }

    /// <summary>How many characters of control listing one planning request may carry.</summary>
    private const int PlanningBudget = 6000;

    /// <summary>
    /// One planning request: the model proposes new values for <paramref name="controls"/> (their
    /// meanings cut to <paramref name="meaningCharacters"/>), constrained to their keys, kinds and
    /// choices. Not ok when the listing exceeds the planning budget or the reply is unusable.
    /// </summary>
    private async Task<(bool Ok, JsonObject? Data)> PlanTaskSettingsAsync(IJsonChatModel json, string question, string goal, string tool,
        JsonObject[] controls, int meaningCharacters, string selected, string notes, CancellationToken cancel, int total)
    {
        var properties = new JsonObject();
        var listing = new JsonArray();
        foreach (var control in controls)
        {
            var key = control["key"]?.ToString() ?? "";
            // Controls with no key are left out of both the schema and the listing, so the model
            // cannot set them.
            if (key.Length == 0) continue;
            // Each kind maps to a JSON type. A choice with no options falls back to free text.
            properties[key] = control["kind"]?.ToString() switch
            {
                "number" => new JsonObject { ["type"] = "number" },
                "integer" => new JsonObject { ["type"] = "integer" },
                "toggle" => new JsonObject { ["type"] = "boolean" },
                "choice" when control["choices"] is JsonArray options && options.Count > 0 => new JsonObject { ["type"] = "string", ["enum"] = options.DeepClone() },
                _ => new JsonObject { ["type"] = "string" },
            };
            listing.Add(new JsonObject
            {
                ["key"] = key, ["label"] = control["label"]?.DeepClone(), ["kind"] = control["kind"]?.DeepClone(),
                ["value"] = control["value"]?.DeepClone(), ["unit"] = control["unit"]?.DeepClone(),
                ["min"] = control["min"]?.DeepClone(), ["max"] = control["max"]?.DeepClone(),
                ["choices"] = control["choices"]?.DeepClone(),
                ["meaning"] = meaningCharacters > 0 ? Bounded(control["meaning"]?.ToString(), meaningCharacters) : null,
            });
        }
        var controlsText = AiMessage.Readable(listing.ToJsonString());
        // An oversized listing fails before any model call, so the caller can retry with fewer or
        // shorter entries.
        if (controlsText.Length > PlanningBudget) return (false, null);
        // No key is required, so an empty object is a valid reply meaning nothing should change.
        var schema = new JsonObject { ["type"] = "object", ["additionalProperties"] = false, ["properties"] = properties };
        // An unknown tool id is shown to the model as written.
        var toolName = _knowledge.Tools.Find(tool)?.Name ?? tool;
        var messages = new[]
        {
            AiMessage.System("You choose settings of the Pixy tool " + toolName + " so that it gives what the user asked for ("
                + (goal == "suggest" ? "values to recommend" : "values to fill in") + "). Change only the controls the request needs, keep numbers within min and max, "
                + "use only the listed keys and choices, and never add randomness or effects that were not asked for. "
                + "Output only a JSON object of key: new value; output {} when nothing should change."),
            AiMessage.User("Request: " + Bounded(question, 600) + (selected.Length > 0 ? "\nSelected in Revit: " + selected : "")
                + (notes.Length > 0 ? "\nNotes: " + notes : "") + "\nControls (" + controls.Length + " of " + total + "): " + controlsText),
        };
        try
        {
            // The limit passed grows with the control count: ten controls give 60 + 25 × 10 = 310.
            var turn = await json.CompleteJsonAsync(messages, schema, 60 + 25 * controls.Length, cancel).ConfigureAwait(false);
            // An unusable reply is recorded with its reason and reported as not ok, just like a
            // failed call.
            if (StructuredReply.TryRead(turn, schema, "task_settings", out var data, out var reason)) return (true, data);
            ChatDiagnostics.Current?.Record("task_settings_unusable", new { tool, reason });
            return (false, null);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            ChatDiagnostics.Current?.RecordFailure("task_settings_response", ex);
            return (false, null);
        }
    }

    // Tries the whole catalogue first, then only the controls that apply now, with ever shorter
    // meanings; the first attempt that completes gives the plan.
    private async Task<JsonObject?> PlanTaskSettingsAsync(IJsonChatModel json, string question, string goal, string tool, JsonArray fields, string selected, string notes, CancellationToken cancel)
    {
        var all = fields.OfType<JsonObject>().ToArray();
        // Presentable controls leave out text controls and any control whose applies_now is an
        // actual false.
        var presentable = all.Where(f => f["applies_now"] is not JsonValue v || !v.TryGetValue<bool>(out var now) || now).Where(f => f["kind"]?.ToString() != "text").ToArray();
        // The attempts run in order: the full catalogue with 240-character meanings, then the
        // presentable controls with 240, 100 and no meaning characters. Empty slices are skipped.
        foreach (var (slice, characters) in new[] { (all, 240), (presentable, 240), (presentable, 100), (presentable, 0) })
        {
            if (slice.Length == 0) continue;
            // The total passed in is the full field count, so the prompt shows how many controls
            // were left out, for example "Controls (12 of 30)".
            var (ok, data) = await PlanTaskSettingsAsync(json, question, goal, tool, slice, characters, selected, notes, cancel, fields.Count).ConfigureAwait(false);
            if (ok) return data;
        }
        ChatDiagnostics.Current?.Record("task_settings_skipped", new { tool, reason = "controls exceed the planning budget even when compacted", total = all.Length });
        // Null is returned only after every attempt was skipped or came back not ok, whether from
        // the budget, an unusable reply or a failed call.
        return null;
    }
}
