/*
 * Builds the chat replies for multi-step operation tasks, translates reply text and UI labels into
 * the turn's language, and answers questions about the active Revit view. OperationOutcome folds
 * the step statuses into one outcome word, a numbered summary, follow-up chips and buttons.
 * OperationReplyAsync and InConversationLanguageAsync then pass that text and those labels through
 * the reply-language step. InConversationLanguageAsync sets the shared _turnLanguage field, and
 * LabelsInReplyLanguageAsync reads it to decide whether to translate. LookAsync captures the view
 * through the registry, optionally attaches a reference image found by ReferenceImage, and asks
 * the model about the pictures.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Chat;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Ai;

public sealed partial class PetAgent
{
    /// <summary>
    /// Turns a task's step statuses into a CapabilityResult with an outcome word, a markdown
    /// summary, evidence JSON, buttons and suggestion chips.
    /// </summary>
    private CapabilityResult OperationOutcome(OperationTask task)
    {
        // An empty step list counts as all done here, because All is true on an empty sequence.
        bool allDone = task.Steps.All(s => s.Status == "completed");
        bool waitingOnApproval = task.Approval is not null;
        // Waiting needs at least one blocked or needs_input step, and every other step must be
        // completed or pending; one failed, cancelled or unverified step rules it out.
        bool waiting = task.Steps.Any(s => s.Status is "blocked" or "needs_input") && task.Steps.All(s => s.Status is "completed" or "blocked" or "needs_input" or "pending");
        // Example: a task whose only step is a settings suggest yields "suggested", a settings
        // step with any other verb yields "applied", and any non-settings step makes it
        // "completed".
        var completedVerb = task.Steps.All(s => s.Operation.Domain == "settings")
            ? task.Steps.All(s => s.Operation.Verb == "suggest") ? "suggested" : "applied"
            : "completed";
        // Order matters: approval outranks everything, and a mix of completed and failed steps
        // reads "partial", not "failed", because the partial test comes first.
        var outcome = waitingOnApproval ? "awaiting_approval"
            : allDone ? completedVerb
            : task.Steps.Any(s => s.Status is "unverified" or "requested" or "running") ? "unverified"
            : task.Steps.Any(s => s.Status == "cancelled") ? "cancelled"
            : waiting ? "needs_input" // a paused chain is not a failure
            : task.Steps.Any(s => s.Status == "completed") ? "partial"
            : task.Steps.Any(s => s.Status == "failed") ? "failed"
            : "blocked";
        // Each step becomes a bold numbered heading with its operation label and tool name,
        // falling back to the raw tool id when the tool isn't found; below it come the status
        // line, any preparation notes and the receipt message.
        string summary = string.Join("\n\n", task.Steps.Select((s, i) =>
            $"**{i + 1}. {OperationLabel(s.Operation)} · {_knowledge.Tools.Find(s.Operation.Tool)?.Name ?? s.Operation.Tool}**\n" +
            $"{(waiting && s.Status == "blocked" ? "Input needed" : StepLabel(s))}\n" +
            PreparationNotes(s) + (s.Receipt?.Message ?? "Waiting for earlier operations.")));

        // Chips from all receipts are kept in step order; later additions go after them and
        // Continue goes in front.
        var chips = task.Steps.SelectMany(s => s.Receipt?.Suggestions ?? []).ToList();
        // Follow-up chips are added only when every step completed, no receipt offered its own,
        // and the last step was a window, settings or inputs operation.
        if (allDone && chips.Count == 0 && task.Steps[^1].Operation is { } last
            && last.Domain is "window" or "settings" or "inputs")
        {
            // Closing a window gets no follow-ups, and neither does a tool that can't be launched.
            if (!(last.Domain == "window" && last.Verb == "close") && _knowledge.Tools.Find(last.Tool) is { CanLaunch: true } tool)
            {
                // Example: a finished "open" on a launchable tool offers both "Suggest settings"
                // and "Generate"; a finished settings suggest offers neither.
                if (last.Domain == "window")
                    chips.Add(new("Suggest settings", $"suggest settings for {tool.Name}")); // settings AFTER a press has something to suggest from
                // After a settings suggest, Generate is left out; after applied settings or an
                // inputs step it is offered.
                if (!(last.Domain == "settings" && last.Verb == "suggest"))
                    chips.Add(new("Generate", $"generate {tool.Name}"));
            }
        }
        // Only a paused chain that is not waiting on approval gets the Continue prompt.
        if (waiting && !waitingOnApproval)
        {
            // Only blocked steps get the Continue prompt; a chain paused only on needs_input steps
            // gets none.
            if (task.Steps.Any(s => s.Status == "blocked"))
            {
                summary += "\n\nWhen that's done, press Continue.";
                // Continue goes first so it survives the later limit of six chips.
                chips.Insert(0, new("Continue", "continue"));
                // Generating with details not given yet? Offer to sort those FIRST:
                // one click instead of typing the settings idea out.
                if (task.Steps.Any(s => s.Status == "blocked" && s.Operation is { Verb: "generate", Domain: "model" })
                    && !task.Steps.Any(s => s.Operation.Domain == "settings"))
                    chips.Add(new("Suggest settings first", "suggest settings for it"));
            }
        }
        // While approval is pending, only the awaiting step's buttons are shown and no chips;
        // otherwise up to three buttons from all steps and up to six chips, deduplicated by
        // utterance.
        return new CapabilityResult(
            outcome, summary, allDone, System.Text.Json.JsonSerializer.SerializeToNode(
                new { task = task.Id, steps = task.Steps.Select(s => new { s.Operation, s.Status, s.Preparations, s.Receipt }) }),
            waitingOnApproval
                ? task.Steps[task.Awaiting].Receipt?.Buttons
                : task.Steps.SelectMany(s => s.Receipt?.Buttons ?? []).Take(3).ToArray())
        { Suggestions = waitingOnApproval ? [] : chips.DistinctBy(c => c.Utterance).Take(6).ToArray() };
    }

    /// <summary>
    /// Arms are tried in order: a settings suggest is caught before the general suggest arm, so
    /// ("inputs", "suggest") reads "Read inputs" while ("settings", "write") reads "Apply
    /// settings".
    /// </summary>
    private static string OperationLabel(TaskOperation op) => (op.Domain, op.Verb) switch
    {
        ("window", "open") => "Open tool",
        ("window", "close") => "Close tool",
        ("settings", "suggest") => "Recommend settings",
        (_, "suggest") => "Read inputs",
        ("settings", _) => "Apply settings",
        ("inputs", "select") => "Select faces",
        ("model", "generate") => "Generate",
        (_, "animate") => "Animate",
        _ => "Read inputs",
    };

    /// <summary>
    /// Gives a step's status line, with wording that depends on the verb only for completed
    /// settings steps.
    /// </summary>
    private static string StepLabel(OperationStep s)
    {
        // Every other status, completed steps in other domains included, falls through to the
        // shared status labels.
        return s.Status switch
        {
            "completed" when s.Operation.Domain == "settings" => s.Operation.Verb == "suggest" ? "Suggested" : "Settings applied",
            var status => OperationStatusLabel(status),
        };
    }

    /// <summary>
    /// Any status not listed, "failed" among them, shows as "Failed".
    /// </summary>
    private static string OperationStatusLabel(string status) => status switch
    {
        "completed" => "Completed and verified",
        "pending" => "Waiting",
        "awaiting_approval" => "Approval required",
        "needs_input" => "Input needed",
        "blocked" => "Blocked",
        "unsupported" => "Not available",
        "requested" => "Command sent; confirmation pending",
        "interactive_started" => "Waiting for native input",
        "unverified" => "Outcome not confirmed",
        "cancelled" => "Stopped",
        "stale" => "Project changed",
        _ => "Failed",
    };

    /// <summary>
    /// Marks the route as operations, translates the result message, stores it in memory cut to
    /// 2800 characters, and then translates chips and buttons before building the reply.
    /// </summary>
    private async Task<ChatReply> OperationReplyAsync(string question, CapabilityResult result, CancellationToken cancel)
    {
        _memory.LatestRoute = "operations";
        // Translation happens before memory is written, so memory holds the text the user actually
        // sees.
        string text = await MatchReplyLanguageAsync(question, result.Message, cancel).ConfigureAwait(false);
        _memory.Remember(question, Bounded(text, 2800));
        _memory.LastAnswer = text;
        return result.ToReply().WithText(text).WithSuggestions(await ChipsInReplyLanguageAsync(question, result.Suggestions, cancel).ConfigureAwait(false))
            .WithButtons(await ButtonsInReplyLanguageAsync(result.Buttons, cancel).ConfigureAwait(false));
    }

    /// <summary>
    /// Returns an empty array when there are no chips; otherwise each chip keeps its utterance and
    /// only its label is replaced.
    /// </summary>
    private async Task<ChatSuggestion[]> ChipsInReplyLanguageAsync(string question,
        IReadOnlyList<ChatSuggestion>? chips, CancellationToken cancel)
    {
        if (chips is not { Count: > 0 }) return [];
        var labels = await LabelsInReplyLanguageAsync(chips.Select(c => c.Label).ToArray(), cancel).ConfigureAwait(false);
        // Indexing by i is safe because the label translator always returns one label per input,
        // in the same order.
        return chips.Select((c, i) => c with { Label = labels[i] }).ToArray();
    }

    /// <summary>
    /// Mirrors the chip translator for action buttons, again replacing only the labels.
    /// </summary>
    private async Task<CompanionAction[]> ButtonsInReplyLanguageAsync(
        IReadOnlyList<CompanionAction>? buttons, CancellationToken cancel)
    {
        if (buttons is not { Count: > 0 }) return [];
        var labels = await LabelsInReplyLanguageAsync(buttons.Select(b => b.Label).ToArray(), cancel).ConfigureAwait(false);
        return buttons.Select((b, i) => b with { Label = labels[i] }).ToArray();
    }

    /// <summary>
    /// Translates a batch of short UI labels (suggestion chips and drive buttons) through
    /// one ordinary model round, identified by index so whitespace can't matter and a
    /// missing or extra line falls back to the English it already was. Best-effort all the
    /// way: any failure keeps English.
    /// </summary>
    private async Task<string[]> LabelsInReplyLanguageAsync(string[] labels, CancellationToken cancel)
    {
        // Without labels or with no turn language set, the English labels come back untouched and
        // the model is not called.
        if (labels.Length == 0 || _turnLanguage == null) return labels;
        string code = _turnLanguage;
        var indexed = new StringBuilder();
        // Example: labels "Continue" and "Generate" are sent as "1. Continue" and "2. Generate" on
        // separate lines.
        for (int i = 0; i < labels.Length; i++)
            indexed.Append(i + 1).Append(". ").AppendLine(labels[i]);
        try
        {
            var turn = await _model.CompleteAsync([
                AiMessage.System($"Translate the short button labels below into {LanguageName(code)}. Keep each label's number and its order; reply with exactly those numbered labels and nothing else. Keep the same tone; don't expand or explain them."),
                new AiMessage("user", indexed.ToString())], [], cancel).ConfigureAwait(false);
            // The reply is split into lines and each label looks up its own numbered line, so
            // reordered or extra lines don't misalign labels.
            var lines = CustomerReply.Text(turn.Content).Split('\n');
            return labels.Select((label, i) =>
            {
                string prefix = $"{i + 1}.";
                // The first line whose trimmed start begins with the label's number and a period
                // is taken; with no such line the English label stays.
                var line = lines.FirstOrDefault(l => l.TrimStart().StartsWith(prefix));
                if (line == null) return label;
                string t = line.TrimStart()[prefix.Length..].Trim();
                // A blank translation, or one that drops a tool name present in the English, keeps
                // the English label.
                return t.Length > 0 && KeepsNames(label, t) ? t : label;
            }).ToArray();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return labels;
        }
    }

    /// <summary>
    /// One question, one way out: the final text of a conversation turn passes through
    /// the reply-language step HERE, once. Labels come through the same gate.
    /// Returns a NEW reply.
    /// </summary>
    internal async Task<ChatReply> InConversationLanguageAsync(ChatReply reply, CancellationToken cancel, string? current = null)
    {
        // Sets the turn language for this turn; a value that isn't a language code becomes empty,
        // which skips translation below.
        _turnLanguage = IsLanguageCode(ReplyLanguage!.Invoke()) ? ReplyLanguage!.Invoke()! : "";
        // Empty or English-family codes such as "en-GB" return the reply unchanged.
        if (_turnLanguage.Length == 0 || _turnLanguage.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            return reply;
        // The text to match is the explicit current question, otherwise the latest user message in
        // history, otherwise empty.
        string original = current ?? _history.LastOrDefault(m => m.Role == "user")?.Content ?? "";
        string text = await MatchReplyLanguageAsync(original, reply.Text, cancel).ConfigureAwait(false);
        // Buttons and suggestions go in one batch, buttons first, so a single model round covers
        // all labels.
        string[] labels = await LabelsInReplyLanguageAsync(
            [.. reply.ActionButtons.Select(b => b.Label), .. reply.Suggestions.Select(s => s.Label)], cancel).ConfigureAwait(false);
        // The suggestions' labels start after the buttons' labels: with 2 buttons and 3
        // suggestions, suggestion 0 takes labels[2].
        int buttons = reply.ActionButtons.Count;
        return reply.WithText(text)
            .WithButtons([.. reply.ActionButtons.Select((b, i) => b with { Label = labels[i] })])
            .WithSuggestions([.. reply.Suggestions.Select((s, i) => s with { Label = labels[buttons + i] })]);
    }

    /// <summary>Guards the translated labels: tool names must survive.</summary>
    private bool KeepsNames(string original, string translated)
        => !_knowledge.Tools.Tools.Select(t => t.Name).Any(n => original.Contains(n, StringComparison.OrdinalIgnoreCase)
            && !translated.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only plain JSON values are parsed, with the invariant culture; "1.5" gives 1.5, while
    /// objects, arrays and non-numeric text give null.
    /// </summary>
    private static double? Number(JsonNode node)
        => node is JsonValue && double.TryParse(node.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : null;

    /// <summary>
    /// Turns a culture code into its English name for the prompt, for example "de" into "German";
    /// an unknown code is passed through as it is.
    /// </summary>
    private static string LanguageName(string code)
    {
        try { return CultureInfo.GetCultureInfo(code).EnglishName; }
        catch (CultureNotFoundException) { return code; }
    }

    /// <summary>
    /// Lists the known tool names found in the text, case-insensitively, as " (A, B)", or returns
    /// an empty string when none appear.
    /// </summary>
    private string KeptNames(string text)
    {
        var names = _knowledge.Tools.Tools.Select(t => t.Name).Where(n => text.Contains(n, StringComparison.OrdinalIgnoreCase)).ToArray();
        return names.Length == 0 ? "" : $" ({string.Join(", ", names)})";
    }

    /// <summary>
    /// With no current task, or a task without steps, the reply is the "empty" result saying there
    /// is nothing to check.
    /// </summary>
    private async Task<ChatReply> OperationStatusAsync(string question, CancellationToken cancel)
    {
        _memory.LatestRoute = "operations";
        if (CurrentOperations is not { Steps.Count: > 0 } task)
            return await OperationReplyAsync(question, new CapabilityResult("empty", "There is no active operation to check."), cancel).ConfigureAwait(false);
        // Interactive steps are refreshed first, so the status reflects what the tool reports now.
        await RefreshInteractiveStepsAsync(cancel).ConfigureAwait(false);
        // The outcome is built after the refresh, so it reflects the steps' updated statuses.
        return await OperationReplyAsync(question, OperationOutcome(task), cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// The chat's "look at the view" path: requests the vision add-on when it is missing,
    /// otherwise requests the active Revit view through the registry and asks the model
    /// about it. A reference image named in the question is attached too.
    /// </summary>
    private async Task<ChatReply> LookAsync(string question, CancellationToken cancel)
    {
        // A missing VisionState callback is treated the same as unsupported.
        _memory.LatestRoute = "information";
        switch (VisionState?.Invoke() ?? "unsupported")
        {
            // Unsupported vision ends the turn with guidance and no capture.
            case "unsupported":
                return new ChatReply { Text = "I can look at the view only with my Small or Large brain. Choose one in Pixy's settings, then ask me again." };
            // When the add-on is missing, the reply is the install request's own result,
            // sanitized, instead of a picture answer.
            case "missing":
            {
                if (!Registry.IsAvailable("vision_install"))
                    return new ChatReply { Text = "To look at the view I need my vision add-on, which isn't installed yet." };
                var install = await Registry.RequestAsync("vision_install", new JsonObject(), cancel).ConfigureAwait(false);
                return CustomerReply.Sanitize(install.ToReply());
            }
        }
        // Without the capture capability, such as when no project or view is open, the turn fails
        // before any progress is shown.
        if (!Registry.IsAvailable("revit_view_image"))
            return new ChatReply { Text = "I can't take a picture of the Revit view here. Open a project and a view first.", OperationFailed = true };
        Progress?.Invoke("Looking at the view…");
        var capture = await Registry.RequestAsync("revit_view_image", new JsonObject(), cancel).ConfigureAwait(false);
        var file = capture.Evidence?["file"]?.ToString();
        // A failed capture, or a reported file that doesn't exist on disk, returns the capture's
        // own message as a failure.
        if (capture.Failed || file is null || !File.Exists(file))
            return new ChatReply { Text = capture.Message, OperationFailed = true };
        // The view name goes into the prompt, with a generic phrase as fallback.
        string view = capture.Evidence?["view"]?.ToString() ?? "the active view";
        // Read fully into a data URL, then delete the capture: the file serves nobody afterwards.
        string image;
        // The finally block deletes the capture even when reading it throws, and a failed delete
        // is ignored.
        try { image = "data:image/png;base64," + Convert.ToBase64String(await File.ReadAllBytesAsync(file, cancel).ConfigureAwait(false)); }
        finally { try { File.Delete(file); } catch { /* best-effort */ } }
        // The reference image is resolved only after the view capture is read, so a not-found
        // error still leaves no capture file behind.
        var (referencePath, referenceError) = ReferenceImage(question);
        if (referenceError is not null)
            return new ChatReply { Text = referenceError, OperationFailed = true };
        // The second picture, read locally like the first.
        string? referenceImage = null;
        if (referencePath is not null)
        {
            // The image type comes from the file extension; anything not listed, including ".png",
            // is labelled png.
            string mime = Path.GetExtension(referencePath).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "jpeg",
                ".bmp" => "bmp",
                ".webp" => "webp",
                _ => "png",
            };
            referenceImage = "data:image/" + mime + ";base64,"
                + Convert.ToBase64String(await File.ReadAllBytesAsync(referencePath, cancel).ConfigureAwait(false));
        }
        // The system prompt changes with the reference image: one picture asks for description or
        // layout issues, two ask for a comparison.
        var request = new List<AiMessage>
        {
            AiMessage.System(referenceImage is null
                ? "You can see a picture of the user's active Revit view, " + view + ". " +
                "Answer their question about it in their language: describe what is drawn, or point out layout and drawing issues (overlaps, empty areas, unreadable or crowded annotation, odd alignment). Say only what is visible; never invent dimensions, names or numbers you can't read in the picture. Keep it short and practical."
                : "You can see two pictures: first the user's active Revit view, " + view + "; second their reference image, " + Path.GetFileName(referencePath!) + ". " +
                "Answer their question in their language by comparing the two: what matches, and what differs in form, layout, openings, materials, colours or framing. Say only what is visible in the pictures; never invent dimensions, names or numbers. Keep it short and practical."),
            new AiMessage("user", question) { ImageDataUrl = image, SecondImageDataUrl = referenceImage },
        };
        AiTurn turn;
        // Model errors are recorded in diagnostics and turned into a failed reply; cancellation
        // propagates.
        try { turn = await _model.CompleteAsync(request, [], cancel).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            ChatDiagnostics.Current?.RecordFailure("look", e);
            return new ChatReply { Text = "I couldn't read the picture of the view. Try again in a moment.", OperationFailed = true };
        }
        string text = CustomerReply.Text(turn.Content);
        // A blank or whitespace-only answer is replaced with a fixed message so the reply is never
        // empty.
        if (text.Trim().Length == 0) text = "I couldn't make out enough of the view to answer that.";
        // Look answers are stored in memory cut to 1500 characters.
        _memory.Remember(question, Bounded(text, 1500));
        return new ChatReply { Text = text };
    }

    /// <summary>
    /// The image a look question refers to: a PATH when the user typed one, otherwise a
    /// bare FILE NAME hunted down on the places people keep pictures.
    /// A named picture that can't be found is an ANSWERABLE failure (one that says
    /// where it looked), never a silent fall back to viewport-only; a question with
    /// no picture in it resolves to nothing and the turn stays exactly as it was.
    /// </summary>
    private static (string? Path, string? Error) ResolvedImage(string path) => (path, null);

    /// <summary>
    /// Returns (path, null) when a picture is found, (null, message) when a named picture can't be
    /// found, and (null, null) when the question names no picture.
    /// </summary>
    internal static (string? Path, string? Error) ReferenceImage(string question)
    {
        var m = ImageName.Match(question ?? "");
        if (!m.Success) return (null, null);
        // Surrounding whitespace and quotes are removed, so a quoted path typed with spaces is
        // still usable.
        string candidate = m.Value.Trim().Trim('"', '\'');
        // A rooted path is checked only where it points; no other folder is searched.
        if (Path.IsPathRooted(candidate))
            return File.Exists(candidate) ? ResolvedImage(candidate)
                : (null, "I couldn't find " + candidate + ". Check the path and ask again.");
        // Folders are searched in order: Desktop, Downloads under the user profile, Pictures, then
        // Documents, and the first match wins.
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (string dir in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Path.Combine(profile, "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        })
        {
            // Folders that don't exist on this machine are skipped.
            if (!Directory.Exists(dir)) continue;
            // A file directly inside the folder is found without starting the recursive search.
            string direct = Path.Combine(dir, candidate);
            if (File.Exists(direct)) return ResolvedImage(direct);
            try
            {
                // Three levels deep, skipping folders that can't be read.
                var hit = Directory.EnumerateFiles(dir, candidate, new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    MaxRecursionDepth = 3,
                    IgnoreInaccessible = true,
                }).FirstOrDefault();
                // The first file the enumeration yields is used, even if several in the tree share
                // the name.
                if (hit is not null) return ResolvedImage(hit);
            }
            catch (IOException) { /* an unreadable folder is treated as having none */ }
        }
        // Reached only when no folder held the file; the message names the searched places and
        // asks for a full path.
        return (null, "I couldn't find a picture called " + candidate
            + " on your Desktop, Downloads, Pictures or Documents. Give its full path and ask again.");
    }
}
