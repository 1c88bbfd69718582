/*
 * Answers one chat question by trying its routes in a fixed order. Without the local AI, a
 * parameter-change walkthrough comes first, built from the current selection. Next comes a direct
 * answer, which the local model may reword and which is kept only if it passes the fact check.
 * After that come an undo offer, the local model's own answer, and finally a Settings or cloud
 * fallback. Across calls, the class fields carry the previous clarification flag, the last tool, a
 * pending parameter request and the cloud-offer flag. ReadToolAccessAsync builds a locked-tool
 * explanation from the ribbon and the account, which are read together.
 */
using PetCompanion.Core.Ai;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Navigation;
using System.Net.Http;

namespace PetCompanion.Core.Chat
{
    public sealed partial class ProductBrain : IPetBrain
    {
        private async Task<ChatReply?> AnswerTurnAsync(string question, bool chip, CancellationToken cancel, string? requestRoute = null)
        {
            cancel.ThrowIfCancellationRequested();
            // Stored before any route is chosen, so it is set even when the turn ends in the
            // fallback.
            _lastQuestion = ConversationState.Normalize(question);

            // Read before State.Begin, since Begin may move the topic on.
            var previousTopic = State.Topic;
            var askedAboutProduct = _clarifying;
            var turn = State.Begin(question);
            _clarifying = turn.ClarifyProduct;
            var continuation = turn.Recovery || ResponseStyle.IsCorrection(question);

            // Name what the question is about before deciding anything happens.
            var mentioned = _index?.Mentioned(question).FirstOrDefault();
            // Null when the local brain cannot phrase facts; then replies go out unreworded and no
            // exchange is remembered.
            var ask = _local as IFactPhraser;

            // The walkthrough is tried only with the local AI off, host inspection present and no
            // catalog entry named. The question must be a new change request or a follow-up to the
            // stored one.
            if (!_local.IsAvailable && HostInspection != null && mentioned == null
                && (ParameterChange.IsRequest(question)
                    || (_pendingChange != null && ParameterChange.IsFollowUp(question))))
            {
                // A follow-up reuses the stored request, so the original wording still picks the
                // element and parameter.
                var typed = await ParameterChangeAsync(
                    ParameterChange.IsRequest(question) ? question : _pendingChange!, cancel);
                // A null result means the selection couldn't be read, and the turn falls through
                // to the other routes.
                if (typed != null)
                {
                    ask?.RememberExchange(question, typed.Text);
                    return typed;
                }
            }

            // Model understanding is requested only for private turns when the local AI is
            // available.
            Understanding? understood = _local.IsAvailable && ask != null && turn.IsPrivate
                ? await ask.UnderstandAsync(question, cancel) : null;
            if ((understood?.ToolId ?? "").Length > 0) _lastTool = understood!.ToolId!;

            Direct? action;
            if (_local.IsAvailable)
            {
                // With the local AI, only these four intents get a direct answer; everything else
                // reaches the local model below.
                action = understood?.Intent is "my_account" or "my_pixels" or "buy" or "cancel"
                    ? await UnderstoodAnswerAsync(question, turn, understood!, cancel)
                    : null;
            }
            else
            {
                action = continuation && PurchaseIntent.Product(question) == null
                    ? null
                    : await DirectAnswerAsync(question, turn, previousTopic, askedAboutProduct, cancel);
            }

            if (mentioned != null && (understood?.ToolId ?? "").Length == 0) _lastTool = mentioned.Id;

            if (action != null)
            {
                var reply = action.Reply;
                if (ask != null)
                {
                    // For example, Need "renew" and Facts "F" give "What the user needs:
                    // renew\n\nF"; with no Need, only the facts or reply text are sent.
                    var request = $"{(understood?.Need is { Length: > 0 } ? $"What the user needs: {understood.Need}\n\n" : "")}{action.Facts ?? action.Reply.Text}";
                    // No rewording happens when the answer is private and CloudAnswering is set.
                    if (_local.IsAvailable && !(action.Private && CloudAnswering))
                    {
                        var worded = await ask.PhraseAsync(question, request, cancel);
                        // Wording gets one retry when it fails the fact check or names controls
                        // absent from ActionButtons. The rejection reason is appended to the
                        // request.
                        if (worded != null && !(FactCheck.Accepts(worded, request, question) && InventedControls(worded, reply.ActionButtons).Count == 0))
                        {
                            var invented = InventedControls(worded, reply.ActionButtons);
                            worded = await ask.PhraseAsync(question, request
                                + "\n\nYour last wording was rejected: "
                                + (invented is { Count: > 0 }
                                    ? $"it sends the user to a button or tab that doesn't exist ({string.Join(" ", invented)}). Mention only the buttons under this reply. "
                                    : "")
                                + FactCheck.Why(worded, request, question)
                                + " Answer again using only these facts, copying every number exactly.", cancel);
                        }
                        // The retried wording is checked again; if it still fails, the unworded
                        // factual text is kept.
                        if (FactCheck.Accepts(worded, request, question) && InventedControls(worded, reply.ActionButtons).Count == 0)
                            reply = reply.WithText(worded);
                    }
                    // Private answers are remembered by their note rather than by the reply text.
                    ask.RememberExchange(question, action.Private ? action.Note : CustomerReply.Text(reply.Text));
                }
                return CustomerReply.Sanitize(reply);
            }

            // "undo that" from the model is accepted only when revert buttons exist.
            if (UndoAsk.IsMatch(question)
                || ((_local as SmartPet)?.CachedMeaning(question) is { Length: > 0 } meaning && UndoAsk.IsMatch(meaning)))
            {
                // Only offer what's actually there. A run with nothing left to
                // undo must not advertise a permanently disabled "Undo this";
                // find the newest run that still has a button.
                var run = _lastToolRuns
                    .Where(r => r.Value.Buttons?.Any(b => b.Kind == CompanionActionKind.RevertRun && Offerable(b)) == true)
                    .Select(r => (r.Key, r.Value)).LastOrDefault();
                // The undo offer is made only when some run still has an offerable revert button;
                // otherwise the question continues to the local model.
                if (run.Value != null)
                {
                    return UndoOffer();
                }
            }

            // Nothing matched, so the ordinary path still gets the local model.
            if (_local.IsAvailable)
            {
                // After a product clarification, the accumulated query is sent if it ends with
                // this answer, so the model sees the original question and not just the short
                // reply.
                var original = askedAboutProduct && turn.Query.EndsWith(question.Trim(), StringComparison.Ordinal)
                    ? turn.Query : question;
                // A contextual brain gets the understood intent, need, tool and route; a plain
                // brain gets only the text.
                var recalled = _local is IContextualPetBrain context
                    ? await context.AskAsync(new CompanionTurn(turn.Route, original, null,
                            understood?.Need ?? "", turn.Recovery, false, understood?.Intent ?? "",
                            understood?.ToolId ?? "") { RequestRoute = requestRoute }, cancel)
                    : await _local.AskAsync(original, cancel);
                if (recalled != null) return CustomerReply.Sanitize(recalled);
            }

            // The Settings button is included only if it resolves and ActionAvailable approves it;
            // with no callback the menu is empty.
            var menu = new[] { "settings" }.Select(id => CompanionActions.Resolve(id, "", Reference)).OfType<CompanionAction>()
                .Where(a => ActionAvailable?.Invoke(a) ?? false).ToArray();

            if ((_local as SmartPet)?.CloudOfferable ?? false)
            {
                // Records that a cloud answer was offered on this turn.
                _offerCloud = true;
                return Answer("The AI on this PC isn't ready, so I couldn't interpret this request here. I can answer it in the cloud with your Tortabex account (1 AI Pixel), or you can set up the local AI in Settings.").WithButtons(menu);
            }

            return Answer("The local AI is unavailable, so I couldn't interpret this request. Open Settings to check its download and enabled state.")
                .WithButtons(menu);
        }

        /// <summary>
        /// Returns null when the ribbon can't be read or doesn't list the tool, leaving the caller
        /// to answer another way.
        /// </summary>
        private async Task<Direct?> ReadToolAccessAsync(ToolEntry tool, CancellationToken cancel)
        {
            var accountTask = ReadAccountAsync(cancel);
            var ribbonTask = ReadRibbonAsync(cancel);
            await Task.WhenAll(accountTask, ribbonTask);

            var ribbon = ribbonTask.Result;
            var observed = ribbon?.Tools.FirstOrDefault(o => o.Tool == tool.Id);
            if (ribbon == null || observed == null) return null;

            // Unlocked requires both an enabled button and an Allowed gate. An Unknown gate or a
            // pending refresh counts as pending instead of locked.
            var unlocked = observed.Enabled && observed.Gate == AppliedGate.Allowed;
            var pending = observed.Gate == AppliedGate.Unknown || observed.RefreshPending;
            var lines = new List<string> {
                unlocked ? $"{tool.Name} is unlocked on this computer right now: its ribbon button works."
                    : pending ? $"{tool.Name} is locked right now because its licence check hasn't finished yet. Give it a few seconds and try again."
                    : $"{tool.Name} is locked on this computer right now.",
                ribbon.HasDocument ? "A Revit project is open, so that isn't the reason."
                    : "No Revit project is open, and Tortabex tools need one: open a project first.",
            };

            // The account is consulted only for a definite lock with a project open, because the
            // other cases already explain themselves.
            if (!unlocked && !pending && ribbon.HasDocument)
            {
                var account = accountTask.Result;
                // Only a verified inventory is searched, for the first active licence whose suite
                // includes the tool.
                var covering = account != null && account.State == AccountLookupState.VerifiedInventory
                    ? AccountAnswers.Active(account.Licenses, DateTimeOffset.UtcNow).FirstOrDefault(l => Includes(l.Suite, tool) == true)
                    : null;
                // An unreadable account gets a generic line, and a signed-out account gets a
                // sign-in line. A covering licence points to this computer's activation; with
                // none, no active licence includes the tool. The last branch is reached only for
                // other account states in which some licence does include it.
                lines.Add(account == null || account.State == AccountLookupState.Unavailable
                    ? "I couldn't read the account just now. User Account shows your licences and whether this computer is activated."
                    : account.State == AccountLookupState.SignedOut
                        ? "You're signed out of your Tortabex account, so your licence can't be confirmed here. Sign in from User Account."
                        : covering != null
                            ? $"Your {SuiteName(covering.Suite)} includes {tool.Name} and is active on your account, but it isn't working on this computer. Open User Account to check this computer's activation."
                            : AccountAnswers.Active(account.Licenses, DateTimeOffset.UtcNow).All(l => Includes(l.Suite, tool) != true)
                                ? $"None of the active licences on your account include {tool.Name}."
                                : "User Account shows which licence covers it and whether this computer is activated.");
            }

            // An unlocked tool gets open and show-ribbon buttons; a locked one gets the account
            // button first, then show-ribbon.
            var buttons = unlocked
                ? Buttons(("open-tool", tool.Id), ("show-ribbon", tool.Id))
                : Buttons("account").Concat(Buttons(("show-ribbon", tool.Id))).ToArray();
            var text = string.Join(" ", lines);
            // Returned as a private Direct, with the explanation text as its facts and the
            // sentence as its note.
            return new Direct(Answer(text).WithButtons(buttons),
                $"I checked why {tool.Name} is locked from this computer's ribbon, the open project and the account's licences, and told the user.",
                text, true);
        }

        /// <summary>
        /// Returns null only when the selection can't be read. _pendingChange is set while the user
        /// still has to select something and cleared once the request is resolved or can't proceed.
        /// </summary>
        private async Task<ChatReply?> ParameterChangeAsync(string request, CancellationToken cancel)
        {
            var selection = await ReadSelectionAsync(parameters: true, cancel);
            if (selection == null) return null;

            // Falls back to "element" so the prompts below always name something.
            var what = ParameterChange.AskedThing(request) ?? "element";
            var parameter = ParameterChange.AskedParameter(request);

            if (selection.Count == 0)
            {
                if (selection.Unavailable != null)
                {
                    // Cleared because reselecting can't help until a project is open.
                    _pendingChange = null;
                    return Answer($"I can't read the selection: {selection.Unavailable} Open the project, then ask me again.");
                }
                _pendingChange = request;
                return Answer($"Select the {what} first: click it in the view. Then tell me, and I'll show you where its {parameter ?? "setting"} is.");
            }
            // A non-empty selection with no usable element or no parameters is treated as too
            // broad; the message reports its Count.
            if (selection.Elements.Count == 0 || !selection.ParametersIncluded)
            {
                _pendingChange = request;
                return Answer($"You've selected {selection.Count} elements. Select just the {what} you want to change, then tell me.");
            }

            // Only the first selected element is used.
            var element = selection.Elements[0];
            var noun = ParameterChange.Singular(element.Category);
            var match = ParameterChange.Find(element, request);
            if (match == null)
            {
                _pendingChange = null;
                // Parameter names are ranked so those containing any asked word of three or more
                // letters come first, capped at eight. For the request "top offset", "Top Offset"
                // and "Base Offset" sort ahead of "Comments".
                var words = (parameter ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 3).ToArray();
                var names = element.InstanceParameters.Concat(element.TypeParameters)
                    .Select(p => p.Name.Trim()).Distinct()
                    .OrderByDescending(n => words.Any(w => n.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    .Take(8).ToArray();
                return Answer(
                    (parameter == null
                        ? $"Which parameter of the selected {noun} do you want to change?"
                        : $"The selected {noun} has no parameter called \"{parameter}\".") +
                    (names.Length > 0 ? $" Its parameters include {string.Join(", ", names)}." : ""));
            }

            _pendingChange = null;
            // The plan's spoken steps fill the reply, and the same plan drives the guided
            // walkthrough in the host.
            var plan = ParameterChange.Plan(element, match.Value.Parameter, match.Value.IsType);
            return new ChatReply {
                Kind = ChatReplyKind.Steps,
                Text = $"{match.Value.Parameter.Name.Trim()} is {(match.Value.IsType ? "a type" : "an instance")} parameter of the selected {noun}. Follow me: I'll point at each step.",
                StepsTitle = plan.Title,
                Steps = plan.Steps.Select(s => s.Say).ToArray(),
                Action = ChatAction.GuideRevit(plan),
            };
        }
    }
}
