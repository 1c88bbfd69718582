/*
 * Answers an information-only question through a bounded model loop that may use only a read-only
 * subset of the agent's tools. A system prompt is built from the policy, the formatting guard,
 * language hints and product article context. Recent history and prefetched tool details are added
 * when they apply. Two steps may call tools, and a third step gets no tools so it must return
 * plain text. The reply is checked for quoted instructions, matched to the question's language,
 * stored in memory and returned with suggestion chips.
 */
using System.Diagnostics; using System.Text; using System.Text.Json; using System.Text.Json.Nodes; using System.Text.RegularExpressions; using PetCompanion.Core.Chat;
namespace PetCompanion.Core.Ai;
public sealed partial class PetAgent
{
    async Task<ChatReply> AskInternal(string question, CancellationToken cancel)
    {
        Trace?.Invoke("route:information");
        var state = new RunState();
        // Only these four tool names are offered, and any other name the model asks for gets an
        // error result in the loop below.
        var catalog=PetAgent.Tools.Where(t=>t.Name is "search_product" or "search_tools" or "tool_details" or "pixy_guide").ToArray();
        var policy=PolicyInstructions().Replace("{name}",_name());
        var guard="\nAnswer the specific question first. Include only facts needed to answer it, not everything retrieved.\r\nFor a simple question use one or two short sentences. For a complex question give the shortest complete answer.\r\nUse short paragraphs, bullets for items/comparisons, and numbered steps for instructions. Use **bold** sparingly for important values.\r\nFor an answer with several points, put each point on its own line and leave a blank line between paragraphs or sections.\r\nUse a short bold label for each distinct topic in a longer answer. Keep paragraphs to two or three sentences; do not write a wall of text or repeat a heading on every sentence.\r\nNo tables, HTML or code fences. Use a short heading only when it helps. Do not force a closing summary.\r\nFollow-ups address the NEW question; use the conversation's topic instead of repeating the last answer or asking an obvious clarification.\r\nIf genuinely ambiguous, ask one specific question. If the user says the answer is too long or irrelevant, briefly acknowledge what went wrong and answer the intended question directly.\r\nNever append stock support, privacy, apology, warning or upgrade advice. Mention support only for a relevant unresolved issue or an explicit request.\r\nDistinguish what a tool retrieved, what it did not retrieve, and what was not checked. A missing field in one source does not prove the information is inaccessible everywhere.\r\nDo not infer account credits, payment, plan benefits or effective access from license records. State a relevant data limitation in one short sentence and give only the most relevant next step.";
        var guardrails=policy+guard+PetCompanion.Core.Messages.PetLanguage.Instruction+PetCompanion.Core.Messages.PetLanguage.RomanizedHint(question)+"\nThis turn requests information only. Answer from relevant references; no project/account was inspected and no action was performed. Use public article readers before claiming product information is unavailable. Explicitly correct earlier contradictions. Do not claim to open, apply, generate or verify anything. A documentation statement is not a live observation.";
        var messages=new List<AiMessage>{AiMessage.System(guardrails+"\n"+_knowledge.Product.ModelContext(_turnProductArticles))};
        // The last six history messages are included only when Targets finds nothing in the
        // question, and the new question always goes last.
        if(Targets(question).Count==0)messages.AddRange(_history.TakeLast(6));messages.Add(AiMessage.User(question));
        // If the first prefetch returns false and the question matches SettingMeaningAsk, the
        // prefetch is retried with the last tool shown in an earlier turn, when one is recorded.
        if(!PrefetchToolDetails(question,messages,state,"")&&SettingMeaningAsk.IsMatch(question)){if(_lastTool is {Length:>0} t)PrefetchToolDetails(question,messages,state,t);}
        // The answer starts as the fallback, so a loop that breaks early or runs out of steps
        // still has text to return.
        var fallback="I couldn't finish a reliable answer from the available references.";var answer=fallback;
        for(var step=0;step<3;step++)
        {
            cancel.ThrowIfCancellationRequested();
            // Trimming on every step keeps the growing set of tool results within
            // ContextCharacterBudget.
            LimitContext(messages,ContextCharacterBudget);
            Progress?.Invoke(ReplyActivity(state,step));
            // Tools remain available for a bounded number of steps. A final plain-text pass keeps the request finite.
            var turn=await _model.CompleteAsync(messages,step<2?catalog:Array.Empty<AiTool>(),cancel).ConfigureAwait(false);
            // An invalid response or a claim of having executed something ends the loop and leaves
            // the fallback answer.
            if(turn.InvalidResponse||turn.ClaimsExecution)break;
            if(turn.ToolCalls.Count==0){answer=CustomerReply.Text(turn.Content);break;}
            // The assistant's tool-call message has to come before the tool results so that each
            // result's call Id refers back to it.
            messages.Add(new AiMessage("assistant",null,turn.ToolCalls));
            foreach(var call in turn.ToolCalls)
            {
                // The shared state lets ExecuteCached reuse results across calls and steps, and it
                // records which tools were shown.
                var result=step<2&&catalog.Any(t=>t.Name==call.Name)?ExecuteCached(call,state):Error("Only public knowledge can be read in this information request.");
                messages.Add(AiMessage.ToolResult(call.Id,result));
            }
        }
        if(QuotesInstructions(answer,guardrails))answer="I can explain the public product information, but I can't share private instructions.";
        answer=await MatchReplyLanguageAsync(question,answer,cancel).ConfigureAwait(false);
        if(string.IsNullOrWhiteSpace(answer))answer=fallback;_memory.Remember(question,answer.Length<=SceneCharacters?answer:answer[..SceneCharacters]+" …");_memory.LastAnswer=answer;if(state.Shown.Count>0)_lastTool=state.Shown[^1];
        return new ChatReply { Text=answer, Suggestions=await AnswerChipsAsync(question,answer,cancel).ConfigureAwait(false) };
    }
}
