/*
 * Reports what happened to a conversation's recorded operations after an interactive approval, and
 * screens capability calls against the kind of request the run holds.
 * ContinueAfterInteractiveApprovalAsync first lets RefreshInteractiveStepsAsync move unfinished
 * interactive steps in _memory.Operations to terminal states. It then builds a markdown report
 * from open_tool_state and tool_settings evidence, adapts it to the question's language and
 * remembers it. GuardCapabilityCallAsync returns a failed CapabilityResult to block a call, or
 * null to let it proceed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PetCompanion.Core.Chat;

namespace PetCompanion.Core.Ai;

public sealed partial class PetAgent
{
 public async Task<ChatReply> ContinueAfterInteractiveApprovalAsync(string question, CancellationToken cancel=default)
 {
  // Refreshing first means steps that finished in the tool since they were recorded are reported
  // with their final status, not as still started.
  await RefreshInteractiveStepsAsync(cancel).ConfigureAwait(false);
  _memory.LatestRoute="operations";
  var ops=CurrentOperations;
  if(ops==null)return new ChatReply{Text="There is no recorded operation for this conversation."};
  var lifecycle=await Registry.RequestAsync("open_tool_state",new JsonObject(),cancel).ConfigureAwait(false);
  var windows=(lifecycle.Evidence?["tools"] as JsonArray)?.OfType<JsonObject>().ToArray();
  // If the state query is unverified or lacks a tools array, one "could not be confirmed" line
  // replaces the per-tool lines; otherwise each distinct tool among the steps gets one line.
  string recorded="**Observed now**\n"+(lifecycle.Verified&&windows!=null?string.Join("\n",ops.Steps.Select(s=>s.Operation.Tool).Distinct().Select(id=>windows.FirstOrDefault(w=>w["tool_id"]?.ToString()==id) is JsonObject state?(state["open"]?.GetValue<bool>()==true?$"**{state["tool_name"]}** is open. Visible evidence must decide whether its controls signal completion.":$"**{state["tool_name"]}** is closed. Only a card-free result can count."):$"**{_knowledge.Tools.Find(id)?.Name??id}** window state could not be confirmed. Visible evidence is required.")):"Current window state could not be confirmed.");
  recorded+="\n\n**Recorded operations**\n"+string.Join("\n",ops.Steps.Select(s=>{
   // Raw statuses become display labels; interactive_started shows "opened" without a point and
   // "started" with one, and unknown statuses pass through unchanged.
   var state=s.Status switch{"interactive_started"=>s.Point==null?"opened":"started",
    "interactive_pending"=>"awaiting_input","interactive_handoff"=>"handed_off",
    "proposed"=>"proposed","approved"=>"approved","completed"=>"completed",
    "cancelled"=>"cancelled","failed"=>"failed","not_attempted"=>"not attempted",
    _=>s.Status};
   // Coordinates print without decimals, so a point of (12.6, 3.2) gives " at 13, 3".
   var place=s.Point==null?"":$" at {s.Point.Value.X:0}, {s.Point.Value.Y:0}";
   return $"• {_knowledge.Tools.Find(s.Operation.Tool)?.Name??s.Operation.Tool} → {state}{place}.";
  }));
  // At most two distinct settings tools are queried, each listing up to 16 fields; fields without
  // applies_now set to true are left out.
  foreach(var id in ops.Steps.Where(s=>s.Operation.Domain=="settings").Select(s=>s.Operation.Tool).Distinct().Take(2))
  {
   var settings=await Registry.RequestAsync("tool_settings",new JsonObject{["tool_id"]=id},cancel).ConfigureAwait(false);
   if(settings.Verified&&settings.Evidence?["settings"] is JsonArray fields)
    recorded+="\n\n**Observed now · "+(_knowledge.Tools.Find(id)?.Name??id)+"**\n"+string.Join("\n",fields.OfType<JsonObject>().Where(f=>f["applies_now"]?.GetValue<bool>()??false).Take(16).Select(f=>$"• **{f["label"]}**: {f["value"]} {f["unit"]}"));
  }
  recorded=await MatchReplyLanguageAsync(question,recorded,cancel).ConfigureAwait(false);
  // Memory receives the Bounded form with 2800, while the reply carries the full text.
  _memory.Remember(question,Bounded(recorded,2800));
  // The status is awaiting_approval whenever an approval exists, but the button appears only when
  // the registry reports that approval as the sole pending one.
  return new(){Text=recorded,
   ActionStatus=ops.Approval==null?null:"awaiting_approval",
   ActionButtons=ops.Approval!=null&&Registry.IsSolePending(ops.Approval)?new[]{new CompanionAction("capability","Approve and Run",CompanionActionKind.Capability,ops.Approval)}:Array.Empty<CompanionAction>()};
 }

 async Task RefreshInteractiveStepsAsync(CancellationToken cancel)
 {
  var ops=_memory.Operations;
  // Only steps still started or pending can change; nothing happens when there are none or
  // tool_lifecycle is unavailable.
  var open=ops?.Steps.Where(s=>s.Status is "interactive_started" or "interactive_pending")
   .ToArray();
  if(open is not {Length:>0}||!Registry.IsAvailable("tool_lifecycle"))return;
  var states=(await Registry.RequestAsync("tool_lifecycle",new JsonObject(),cancel).ConfigureAwait(false)).Evidence?["tools"] as JsonArray;
  // Only entries flagged current_document count, so a tool's state in another document never
  // resolves a step here.
  var documentStates=(states?.OfType<JsonObject>().Where(s=>s["current_document"]?.GetValue<bool>()==true)
   ?? Enumerable.Empty<JsonObject>()).ToArray();
  foreach(var step in open)
  {
   var state=documentStates.FirstOrDefault(s=>s["tool_id"]?.ToString()==step.Operation.Tool);
   var lifecycle=state?["state"]?.ToString()??"";
   var message=state?["message"]?.ToString()??"";
   // A missing or non-terminal state leaves the step untouched, so it can resolve on a later
   // refresh.
   var terminal=lifecycle switch{"completed"=>"completed","failed"=>"failed","cancelled"=>"cancelled",_=>null};
   if(terminal!=null){
    // The third result argument is true only for a completed state with result_verified true;
    // failed and cancelled are never counted.
    var count=lifecycle=="completed"&&state?["result_verified"]?.GetValue<bool>()==true;
    step.Status=terminal;step.Receipt=new CapabilityResult(terminal,message.Length>0?message:"Finished in Revit.",count);
    PetCompanion.Core.Diagnostics.ChatDiagnostics.Current?.Record("interactive_step_resolved",
     new{run=ops!.Id,tool=step.Operation.Tool,state=lifecycle});
   }
  }
 }

 /// <summary>
 /// Shared policy runs first. Request-specific rules apply only when the run carries a request.
 /// </summary>
 async Task<CapabilityResult?> GuardCapabilityCallAsync(RunState run,string id,JsonObject args,
  CancellationToken cancel)
 {
  var guard=PetCompanion.Core.Chat.CapabilityRequestPolicy.Check(Registry,run.Request,id,args);
  if(guard!=null)return guard;
  var request=run.Request;
  if(request==null)return null;
  if(id=="ui_open_tool"&&Resolve(args["target"]?.ToString()??"")is{InteractiveLaunch:true}&&request.Kind is "recommend_settings" or "apply_recommended")
   return CapabilityResult.Fail("This command starts interactive picking, not a settings window. Explain its documented inputs; no command was started.");
  // Each workflow step with a string capability and object arguments is validated, and the first
  // invalid one blocks the whole workflow. Otherwise the workflow passes without the
  // model_run_tool rules below.
  if(id=="workflow"&&args["steps"]is JsonArray steps)
  {
   foreach(var step in steps.OfType<JsonObject>())
   {
    if(step["capability"]is JsonValue v&&step["arguments"]is JsonObject op&&
     await ValidateRequestedSettingsAsync(run,v.GetValue<string>(),op,cancel).ConfigureAwait(false)is{} invalid)
     return invalid;
   }
   return null;
  }
  if(id!="model_run_tool")return null;
  if(request.Kind is "apply_recommended" or "recommend_settings")
   return CapabilityResult.Fail("This request is for settings only. Apply or recommend the fields without running generation.");
  var toolId=args["tool_id"]?.ToString()??"";
  if(request.ToolId is {Length:>0}expected&&!PetCompanion.Core.Chat.CapabilityRequestPolicy.SameTool(toolId,expected))
   return CapabilityResult.Fail($"You asked about {PetCompanion.Core.Chat.CapabilityRequestPolicy.ToolName(expected)}, but that run was for {PetCompanion.Core.Chat.CapabilityRequestPolicy.ToolName(toolId)}, so I didn't start it. Nothing was changed.");
  if(request.Kind=="generate_recommended"&&args["values"]as JsonObject is{Count:>0})
   return CapabilityResult.Fail("Reuse and revalidate the remembered recommendation without replacing its values.");
  // Explicit non-empty values let the run proceed. For generate_recommended they were already
  // rejected above.
  if(args["values"]as JsonObject is{Count:>0})return null;
  if(request.Kind=="configure_and_generate"&&!run.Recommended.Contains(toolId))
   return CapabilityResult.Fail("New settings were requested, but none have been validated for this tool. Recommend explicit supported values first; do not run current or default settings instead.");
  if(request.Kind=="generate_recommended")
  {
   var open=await Registry.RequestAsync("open_tool_state",new JsonObject(),cancel).ConfigureAwait(false);
   var tools=open.Evidence?["tools"] as JsonArray;
   // Reuse passes if the run remembers a recommendation for the tool, or if the open tool state
   // lists that id with a non-empty recommended object.
   if(!run.Recommended.Contains(toolId)&&tools?.OfType<JsonObject>().Any(t=>t["id"]?.ToString()==toolId&&t["recommended"]is JsonObject{Count:>0})!=true)
    return CapabilityResult.Fail("There is no validated recommendation to reuse. Nothing was generated; do not substitute current or default settings.");
  }
  return null;
 }
}
