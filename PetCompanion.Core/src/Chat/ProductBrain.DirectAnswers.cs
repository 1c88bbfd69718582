/*
 * Builds fixed, model-free chat replies and structured readings of the Revit selection for the
 * companion. The Quantities and Comparison methods turn inspection results into anonymous objects
 * that carry a status, counts, groupings and an instruction string for the model.
 * TryDirectRunAsync carries out a bare "generate" or close command against the open tool windows.
 * UnderstoodAnswerAsync routes by the model's intent, and DirectAnswerAsync routes by the turn's
 * route, topic and keywords; both lead to the selection, history, support, tool-opening, cancel,
 * purchase or account answers. These read shared conversation state such as _lastProduct,
 * _lastTool and _lastToolRuns, and AccountAnswerAsync reads the account, the Pixels and the ribbon
 * fresh on each call.
 */
using System.Text.RegularExpressions;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Diagnostics;

namespace PetCompanion.Core.Chat;

public sealed partial class ProductBrain : IPetBrain
{
    /// Where the AI Pixel balance is read from.
    public IPixelBalanceSource? PixelSource { get; set; }

    /// The sentences for when the companion must account for the quantities of
    /// the current selection (how long, how big, how much the elements add up
    /// to). Plain values plus the rules for using them: a selection is groups
    /// plus elements queried live from the model, numbers are never invented,
    /// and this is a model reading rather than a schedule or a cost estimate.
    /// Metres throughout, areas m², volumes m³ (Revit keeps internal feet, so
    /// the reading converts), thickness in millimetres because that is how
    /// walls and floors are specified; null means no value.
    private static object Quantities(QuantityInspection q, int offset = 0)
    {
        // Areas scale by the square of the metres-per-foot factor and volumes by its cube, so a
        // single factor keeps all three units consistent. Thickness instead uses 304.8 mm per
        // foot, so 0.5 ft becomes 152.4 mm.
        const double m = MetresPerFoot;
        const double m2 = m * m;
        const double m3 = m2 * m;
        // Page size. With 23 observed elements and offset 10, elements 10–19 are returned and
        // next_offset is 20; at offset 20, elements 20–22 are returned, and 30 is not below 23, so
        // next_offset is null. Paging is measured against observed elements, not against count.
        const int take = 10;
        // Unavailable takes precedence over empty for status. Each element's own values go through
        // ScaledSum as one-item sequences, so nulls are handled the same way as in group and total
        // sums. Type names are cut to 120 characters. groups_observed counts every (category,
        // type) pair, while groups lists only the 10 largest. The missing block counts nulls for
        // each measure separately.
        return new
        {
            status = q.Unavailable is not null ? "unavailable" : q.Count == 0 ? "empty" : "observed",
            source = "Revit API",
            observed_at = q.ObservedAt,
            reason = q.Unavailable,
            count = q.Count,
            observed = q.Elements.Count,
            truncated = q.Truncated,
            offset,
            elements = q.Elements.Skip(offset).Take(take).Select(e => new
            {
                id = e.Id,
                category = e.Category,
                type = e.Type.Length <= 120 ? e.Type : e.Type[..120],
                length_m = ScaledSum(new[] { e.LengthFeet }, m),
                area_m2 = ScaledSum(new[] { e.AreaSquareFeet }, m2),
                volume_m3 = ScaledSum(new[] { e.VolumeCubicFeet }, m3),
                thickness_mm = e.ThicknessFeet is { } t ? Math.Round(t * 304.8, 1) : (double?)null,
            }),
            next_offset = offset + take < (q.Elements.Count) ? offset + take : (int?)null,
            groups_observed = q.Elements.GroupBy(e => (e.Category, e.Type)).Count(),
            // Groups are aggregates for "how many/what in total". To measure ONE
            // element, use its own line above and its id: a group line must never
            // be repeated as that element's area.
            groups = q.Elements.GroupBy(e => (e.Category, e.Type)).OrderByDescending(g => g.Count()).Take(10).Select(g => new
            {
                category = g.Key.Category,
                type = g.Key.Type.Length <= 120 ? g.Key.Type : g.Key.Type[..120],
                count = g.Count(),
                length_m = ScaledSum(g.Select(e => e.LengthFeet), m),
                area_m2 = ScaledSum(g.Select(e => e.AreaSquareFeet), m2),
                volume_m3 = ScaledSum(g.Select(e => e.VolumeCubicFeet), m3),
            }),
            totals = new
            {
                length_m = ScaledSum(q.Elements.Select(e => e.LengthFeet), m),
                area_m2 = ScaledSum(q.Elements.Select(e => e.AreaSquareFeet), m2),
                volume_m3 = ScaledSum(q.Elements.Select(e => e.VolumeCubicFeet), m3),
            },
            missing = new
            {
                length = q.Elements.Count(e => e.LengthFeet is null),
                area = q.Elements.Count(e => e.AreaSquareFeet is null),
                volume = q.Elements.Count(e => e.VolumeCubicFeet is null),
            },
            instruction = "Use elements for each element's measurements, including its ID; groups are aggregates, never an individual element's area. Totals sum only available values. Null means unavailable, not zero. Units: m, m², m³; thickness (wall width or floor/roof thickness) in mm. Each page rereads the current selection. Not a schedule or a cost estimate." + (q.Truncated ? " Only part of the selection was read; say so and suggest a smaller selection." : ""),
        };
    }

    /// How long ago something was read, for phrasing.
    private static string Ago(TimeSpan span)
    {
        // Minutes and hours are truncated, not rounded. For example, 95 minutes gives TotalHours
        // 1.58, which prints as "1 h 35 min ago". Whole days fold into the hours, so 26 h 5 min
        // prints as "26 h 5 min ago".
        if (span.TotalSeconds < 60) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        return $"{(int)span.TotalHours} h {span.Minutes} min ago";
    }

    /// The sentences for comparing one parameter across the selection: every distinct value with how many elements carry it and which categories, and the ids missing the parameter.
    /// Distinct values, their counts and which ids lack it let the model say what differs and what is missing — observations about data, not findings.
    private static object Comparison(ParameterAcrossSelection c) => new
    {
        status = c.Unavailable is not null ? "unavailable" : c.Count == 0 ? "empty" : "observed",
        source = "Revit API",
        observed_at = c.ObservedAt,
        reason = c.Unavailable, parameter = c.Parameter, count = c.Count, observed = c.Values.Count, truncated = c.Truncated,
        groups = c.Values.Where(v => v.Value is not null).GroupBy(v => (v.Value, v.Scope)).OrderByDescending(g => g.Count()).Take(30).Select(g => new
        {
            value = g.Key.Value,
            scope = g.Key.Scope,
            count = g.Count(),
            categories = g.Select(v => v.Category).Distinct().Take(5),
            ids = g.Select(v => v.Id).Take(5),
        }),
        missing = new
        {
            count = c.Values.Count(v => v.Value is null),
            ids = c.Values.Where(v => v.Value is null).Select(v => v.Id).Take(10),
        },
        instruction = "Values are the project's own data. Differences and missing values are observations, not errors: say what differs and let the user judge. 'type' means the value comes from the element's type.",
    };

    /// Runs unmistakable instructions ("generate", closing the only open
    /// window) straight away; anything else is left to the normal answer.
    private async Task<ChatReply?> TryDirectRunAsync(
        string question, CancellationToken cancel)
    {
        // A direct run needs an available SmartPet and a host that exposes tool settings. Without
        // either, null hands the question back to the normal answer path.
        if (_local is not SmartPet { IsAvailable: true } smart ||
            HostInspection is not ICompanionToolSettings host) return null;

        var close = ExplicitToolRequest.CloseWindow(question) is ("", _);
        // Anchored at both ends, so only a bare command matches. Any number of courtesy words
        // separated by commas or spaces may come first, then "generate" with one of the listed
        // tails, then optional trailing periods or exclamation marks. "ok, please generate again!"
        // matches, but "generate the walls" does not. The second alternative accepts the listed
        // Arabic command words, each with an optional suffix.
        var run = Regex.IsMatch(question.Trim(),
            @"^(?:(?:ok|okay|please|now|yes|thank you)[, ]+)*" +
            @"generate(?: (?:now|again|it|these settings|with current settings|" +
            @"the current settings))?[.!]*$|^(نفذ|ولّد|ولد)( الآن| دلوقتي)?[.!]*$",
            RegexOptions.IgnoreCase);
        // Returning here avoids querying the open windows for ordinary questions.
        if (!run && !close) return null;

        var open = await host.OpenToolsAsync(cancel);

        // With a current operation tool, the run goes ahead when no tool windows are open or when
        // that tool's window is among them. A different set of open windows declines, so the
        // command doesn't act on the wrong tool.
        if (run && smart.CurrentOperationTool is { } current)
        {
            if (open.Count > 0 && !open.Contains(current)) return null;
            return await smart.RunCurrentToolAsync(question, current, cancel);
        }
        // Without a current tool, exactly one open window must exist; zero or several is ambiguous
        // and returns null. When both flags are set, close wins the operation name.
        if (open.Count != 1) return null;
        return await smart.DirectOperationAsync(question,
            close ? "close" : "generate", open[0], cancel);
    }

    /// Answers a question the model has already understood, by its intent.
    /// `null` when the intent needs no fixed answer here.
    private async Task<Direct?> UnderstoodAnswerAsync(
        string question, CompanionTurn turn, Understanding u, CancellationToken cancel)
    {
        // Keyword checks below look at the model's stated need and the raw question together, so a
        // keyword found in either counts.
        var need = u.Need + " " + question;
        switch (u.Intent)
        {
            case "selection":
                // Without a host to inspect, the case breaks out and the method returns null.
                if (HostInspection is not null)
                {
                    var parameters = SelectionAnswers.WantsParameters(need);
                    return new Direct(await SelectionReplyAsync(need, parameters, cancel),
                        "I read the user's current Revit selection" + (parameters ? " and its parameters" : "") + " and showed it in the chat.",
                        null, false);
                }
                break;
            case "history":
                return new Direct(
                    Answer("Your chats with me are saved on this computer: open Chat History to read them. Replies from the Tortabex team are in Contact Support.")
                        .WithButtons(Buttons(new[] { "history", "support" })),
                    "I pointed the user to Chat History and Contact Support.", null, false);
            case "support":
                return new Direct(
                    Answer("Contact Support opens a message to the Tortabex team. Nothing from this chat is sent unless you add it.")
                        .WithButtons(Buttons(new[] { "support" })),
                    "I offered the Contact Support button.", null, false);
            case "suggest_feature":
                // Buttons can drop an action that isn't offered. An empty result falls through to
                // break and null, so no text mentions a button that isn't shown.
                var suggest = Buttons(new[] { ("suggest-feature", IdeaIn(question)) });
                if (suggest is { Length: > 0 })
                {
                    var idea = suggest[0].Target;
                    // The facts handed on with the reply differ depending on whether the question
                    // yielded an idea. When it did, the idea is quoted in the user's words;
                    // otherwise the model is told to ask for it.
                    var facts = "Ideas go to the Tortabex team through the Suggest This to the Tortabex Team button under this reply: it opens a form where the user "
                        + (idea.Length > 0 ? "checks and edits the idea" : "writes the idea")
                        + ", sees exactly what will be sent, and sends it. Nothing is sent from the chat, and there is no suggestion button on the Revit ribbon. Sending doesn't promise it will be built."
                        + (idea.Length > 0
                            ? " The idea, in the user's words: " + idea
                            : " They haven't said what the idea is yet: ask, or they can write it in the form.");
                    return new Direct(
                        Answer(idea.Length > 0
                                ? "Use **Suggest This to the Tortabex Team** below: it opens your idea in a form where you can edit it, add details and send it to the Tortabex team. Nothing is sent until you press Send there."
                                : "Use **Suggest This to the Tortabex Team** below to write your idea and send it to the Tortabex team, or tell me the idea here first. Nothing is sent until you press Send in the form.")
                            .WithButtons(suggest),
                        "I offered the suggestion form for the user's idea.", facts, false);
                }
                break;
            case "open_tool":
                // Returns null here, so this intent gets no fixed answer from this method.
                return null;
            case "cancel":
                return CancelAnswer();
            case "buy":
                // The product is looked for in the model's product field plus the question, then
                // falls back to the last product discussed. With none, plan choices are offered,
                // and Pixel or credit wording picks the top-up list over plans.
                var product = PurchaseIntent.Product(u.Product + " " + question) ?? _lastProduct;
                if (product is not null) return await PurchaseAsync(product, cancel);
                return PlanChoices(Has(need, @"\bpixels?\b|\bcredits?\b|\btop.?up\b|\bstarter\b")
                    ? CompanionRoute.PixelTopUp
                    : CompanionRoute.Plan);
            case "my_pixels":
            case "my_account":
                if (AccountSource is not null)
                {
                    // A private turn keeps its own route. Otherwise, "activat…" wording wins, then
                    // the intent decides. For example, a non-private my_account question about
                    // activating goes to Activation.
                    var route = turn.IsPrivate ? turn.Route
                        : Has(need, @"\bactivat") ? CompanionRoute.Activation
                        : u.Intent == "my_pixels" ? CompanionRoute.Pixels
                        : CompanionRoute.Account;
                    return await AccountAnswerAsync(question, route, cancel);
                }
                break;
        }
        return null;
    }

    /// Where a tool is, with buttons to open it or point at it on the ribbon.
    private Direct OpenAnswer(ToolEntry tool)
    {
        // Buttons may filter either action out, so canOpen reflects whether the open-tool button
        // actually survived rather than whether one was requested.
        var buttons = Buttons(new[] { ("open-tool", tool.Id), ("show-ribbon", tool.Id) });
        var canOpen = buttons.Any(b => b.Kind == CompanionActionKind.OpenTool);
        // An empty ribbon path falls back to a generic location so the sentence stays complete.
        var where = tool.RibbonPath.Length > 0 ? tool.RibbonPath : "Tortabex tab";
        var text = canOpen
            ? $"Sure! **{tool.Name}** is on {where}. Press **Open {tool.Name}** below and I'll start it for you."
            : $"**{tool.Name}** is on {where}. Press **Show on Ribbon** and I'll point at it.";
        // The licence-check note goes into the facts only when the open button is offered.
        return new Direct(Answer(text).WithButtons(buttons),
            "I offered to open " + tool.Name + ".",
            text + (canOpen ? " Opening it runs the tool exactly like its ribbon button, including its licence check." : ""),
            false);
    }

    /// How to end an AI plan, with the User Account button.
    private Direct CancelAnswer() => new(
        Answer("You can cancel your AI plan from **User Account › Manage subscription**, or from your TortabexCloud account dashboard online. It keeps working until the end of the period you've paid for. After that the monthly Pixels stop, but one-time Pixels (Starter Pack, trial) stay usable.")
            .WithButtons(Buttons(new[] { "account" })),
        "I explained how to cancel an AI plan and offered User Account.", CancelFacts, false);

    /// The tool the user asks to open: one named in the question, or the last
    /// tool talked about when the question points back at it.
    private ToolEntry? ToolToOpen(string question)
    {
        // Both the tool index and the reference data are needed, to match names and to resolve the
        // remembered tool.
        if (_index is null || Reference is null) return null;
        var text = ConversationState.Normalize(question);
        // A launch verb is required, and opening project files, views, settings and similar
        // non-tool things is excluded first. "open my project" therefore returns null even though
        // it contains "open".
        if (!Has(text, @"\b(open|opening|launch|run)\b|\bstart (it|this|that|the tool)\b")) return null;
        if (Has(text, @"\b(open|opening) (a |the |my )?(project|file|family|view|model|account|settings|support|history|chat)\b")) return null;

        // A tool named in the question takes priority over the remembered one.
        var named = _index.Mentioned(question).FirstOrDefault();
        if (named is not null) return named;

        // A pronoun, or a question of five words or fewer, counts as pointing back. For example,
        // "can you open that" reuses _lastTool, but only if one was recorded.
        var pointsBack = Has(text, @"\b(it|this|that|the tool|from here|button)\b") ||
            text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 5;
        if (_lastTool is null || !pointsBack) return null;
        return Reference.Tools.Find(_lastTool);
    }

    /// <summary>
    /// With no availability delegate attached, no action counts as offerable.
    /// </summary>
    private bool Offerable(CompanionAction action) => ActionAvailable?.Invoke(action) ?? false;

    /// Puts a reply the companion wrote on its own into the conversation's
    /// language; the original reply when that can't be done.
    private async Task<ChatReply> SpokenAsync(ChatReply reply, CancellationToken cancel, string? question = null)
    {
        // Only a SmartPet can translate, so any other local brain returns the reply unchanged.
        if (_local is not SmartPet smart) return reply;
        try
        {
            // Without an explicit question, the current turn's question is used to pick the
            // language.
            return await smart.InConversationLanguageAsync(reply, cancel, question ?? _turnQuestion);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Cancellation requested by the caller is rethrown. Any other failure, including
            // cancellation from elsewhere, is recorded and the untranslated reply is kept.
            ChatDiagnostics.Current?.RecordFailure("control_reply_language", ex);
            return reply;
        }
    }

    /// The undo button for the most recent run that can still be undone.
    private ChatReply? UndoOffer()
    {
        // Only runs whose RevertRun button is still offerable are considered. LastOrDefault picks
        // the last such entry in the dictionary's enumeration order.
        var (tool, run) = _lastToolRuns
            .Where(r => r.Value.Buttons?.Any(b => b.Kind == CompanionActionKind.RevertRun && Offerable(b)) ?? false)
            .Select(r => (r.Key, r.Value))
            .LastOrDefault();
        if (run is null) return null;

        var undo = run.Buttons!.First(b => b.Kind == CompanionActionKind.RevertRun);
        // The "Pet edit" key marks the companion's own model change, which gets different wording
        // from a tool run.
        var petEdit = tool == "Pet edit";
        var name = Reference?.Tools.Find(tool)?.Name ?? tool;
        // Keeps only the message's first line and strips its own undo hint, since the reply adds
        // its own instructions.
        var what = run.Message.Split('\n')[0].Replace(" Use Undo This Run (or Ctrl+Z) to restore.", "");
        return CustomerReply.Sanitize(Answer(
                (petEdit ? "My last change to the model: " : "The last " + name + " run: ") + what + "\n\n" +
                (petEdit
                    ? "Press Undo This Run to put back what it changed. Nothing changes until you press it."
                    : "Press Undo This Run to delete what that run added. Nothing is removed until you press it, and Revit's own Undo (Ctrl+Z) restores anything it replaced."))
            .WithButtons(new[] { undo }));
    }

    /// The fixed answers that need no model: selection, chat history,
    /// support, opening a tool, cancelling, buying and the account.
    private async Task<Direct?> DirectAnswerAsync(
        string question, CompanionTurn turn, CompanionTopic topic, bool clarified, CancellationToken cancel)
    {
        // The checks run in a fixed order: selection, history, support, tool opening, cancel,
        // purchase, commerce, then account. An earlier match hides the later ones.
        if (turn.Route == CompanionRoute.Selection && HostInspection is not null)
        {
            var parameters = SelectionAnswers.WantsParameters(question);
            return new Direct(await SelectionReplyAsync(question, parameters, cancel),
                "I read the user's current Revit selection" + (parameters ? " and its parameters" : "") + " and showed it in the chat.",
                null, false);
        }
        if (turn.Route == CompanionRoute.History)
            return new Direct(
                Answer("Your chats with me are saved on this computer: open Chat History to read them. Replies from the Tortabex team are in Contact Support.")
                    .WithButtons(Buttons(new[] { "history", "support" })),
                "I pointed the user to Chat History and Contact Support.", null, false);
        if (turn.Route == CompanionRoute.Support)
            return new Direct(
                Answer("Contact Support opens a message to the Tortabex team. Nothing from this chat is sent unless you add it.")
                    .WithButtons(Buttons(new[] { "support" })),
                "I offered the Contact Support button.", null, false);

        // Tool opening is checked before cancellation and purchase, so "open the plan tool"-style
        // phrasing reaches a tool match first.
        var tool = ToolToOpen(question);
        if (tool is not null) return OpenAnswer(tool);

        // The first alternative catches "unsubscribe" and similar words. The others need a cancel,
        // stop or end word followed later by a plan-related word, so "cancel this" alone does not
        // match.
        if (Has(ConversationState.Normalize(question),
                @"\bun\w*scri\w*|\bcancel\w*\b.*\b(plan|subscription|ai|pixels?|membership)\b|\b(stop|end)\b.*\b(subscription|plan)\b"))
            return CancelAnswer();

        var product = PurchaseIntent.Product(question);
        var buying = PurchaseIntent.WantsToBuy(question) || turn.IsCommerce;
        // A bare product name counts as a purchase only before clarification, and only when the
        // topic is products, plans or Pixels or a product was discussed earlier.
        var bare = !clarified && PurchaseIntent.IsBareProduct(question) &&
            (topic is CompanionTopic.Product or CompanionTopic.Plan or CompanionTopic.Pixels || _lastProduct is not null);
        // For example, "buy it" with no product named reuses the last product, but only when the
        // user is buying and refers back to it.
        if (product is null && buying && _lastProduct is not null &&
            Has(question, @"\b(it|that|this|one|checkout|link|button|action)\b"))
            product = _lastProduct;
        if (product is not null && (buying || bare)) return await PurchaseAsync(product, cancel);

        // A commerce turn without a resolved product shows the choices for its route instead of a
        // checkout.
        if (turn.IsCommerce) return PlanChoices(turn.Route);

        // Account answers are given only for private or licence-help turns, and only when an
        // account source is attached.
        if (!(turn.IsPrivate || turn.Route == CompanionRoute.LicenseHelp) || AccountSource is null) return null;
        // A licence-help question that mentions AI, Pixels or credits is answered as a plan
        // question.
        var route = turn.Route == CompanionRoute.LicenseHelp && Has(question, @"\bai\b|pixel|credit")
            ? CompanionRoute.Plan
            : turn.Route;
        return await AccountAnswerAsync(question, route, cancel);
    }

    /// Reads the account, the Pixel balance and the ribbon together and
    /// answers from them; nothing read is kept.
    private async Task<Direct> AccountAnswerAsync(string question, CompanionRoute route, CancellationToken cancel)
    {
        // The three reads start together and are awaited as a group, so reading .Result afterwards
        // does not block.
        var reading = ReadAccountAsync(cancel);
        var wallet = ReadPixelsAsync(cancel);
        var ribbon = ReadRibbonAsync(cancel);
        await Task.WhenAll(reading, wallet, ribbon);

        var product = PurchaseIntent.Product(question);
        // The product's own family is preferred; otherwise it is derived from the product id.
        var family = product?.Family ?? (product?.ProductId is { } id ? PurchaseIntent.FamilyOf(id) : null);
        var reply = AccountAnswers.Compose(route, reading.Result, wallet.Result, ribbon.Result,
            DateTimeOffset.UtcNow, Offerable, Reference, family);

        if (Has(ConversationState.Normalize(question),
                @"\b(e-?mail|user ?name|account name|my name|signed in as|logged in as)\b"))
        {
            // The explanation is put in front of the composed text. An account button is added if
            // missing, keeping at most three buttons.
            reply = reply.WithText("Your name and email aren't passed to me in the chat, so I can't read them out. **User Account** shows the name and email you're signed in with.\n" + reply.Text);
            if (reply.ActionButtons.All(b => b.Kind != CompanionActionKind.OpenAccount))
                reply = reply.WithButtons(reply.ActionButtons.Concat(Buttons(new[] { "account" })).Take(3).ToArray());
        }

        var access = ribbon.Result;
        // An empty or missing tool list counts as not unlocked, so the "nothing needs buying" line
        // only appears when at least one tool was read and all of them are enabled and not denied.
        var unlocked = access is { Tools.Count: > 0 } &&
            access.Tools.All(t => t.Enabled && t.Gate != AppliedGate.Denied);
        var facts = reply.Text + "\n" + AccountAnswers.Hints(wallet.Result) +
            (unlocked ? "\nEvery Tortabex tool is unlocked on this computer right now, so nothing needs buying to use them." : "");
        return new Direct(reply,
            "I CAN read the user's account: I just read their licences, AI Pixel balance and which tools work on this computer, and showed them in the chat. The details aren't kept here; if they ask again, I read the account again. Never tell them I can't access their account.",
            facts, true);
    }
}
