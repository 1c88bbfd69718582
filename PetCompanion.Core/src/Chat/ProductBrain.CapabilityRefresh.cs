/*
 * Refreshes what the host can currently do and rewrites capability argument schemas so their
 * tool_id enums match the host's live tool lists. RefreshHostCapabilitiesAsync resets the shared
 * fields, reads tool lifecycles, and queries the host only when no tool blocks launch. It then
 * pushes updated schemas, using SettingsTools to merge open and catalogued tools.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PetCompanion.Core.Chat;

public sealed partial class ProductBrain : IPetBrain
{
    private async Task RefreshHostCapabilitiesAsync(CancellationToken cancel)
    {
        // Resetting first means a skipped or failed query leaves empty lists and no document, not
        // stale values.
        _openTools = Array.Empty<string>(); _runnableTools = Array.Empty<string>(); _hasDocument = false;
        var lifecycles = (HostInspection as ICompanionToolLifecycle)?.ReadToolLifecycles() ?? Array.Empty<ToolLifecycleSnapshot>();
        // While any lifecycle blocks launch, the host is not queried, and document presence comes
        // only from the lifecycle snapshots.
        _interactiveBusy = lifecycles.Any(s => s.BlocksLaunch); if (_interactiveBusy) _hasDocument = lifecycles.Any(s => s.CurrentDocument);
        // Only a cancellation requested by the caller propagates; other failures are swallowed,
        // keeping whatever fields were set before the failure.
        try
        {
            if (!_interactiveBusy)
            {
                if (HostInspection is not null) _hasDocument = (await HostInspection.ReadAccessAsync(cancel)).HasDocument;
                if (HostInspection is ICompanionToolSettings s) _openTools = await s.OpenToolsAsync(cancel);
                // A host that executes but does not report availability treats every open tool as
                // runnable.
                if (HostInspection is ICompanionExecutionAvailability e) _runnableTools = await e.RunnableToolsAsync(cancel);
                else if (HostInspection is ICompanionExecution) _runnableTools = _openTools;
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch { }
        if (HostInspection is ICompanionToolFaceInputs fi)
        {
            var target = CapabilityRegistry.ObjectSchema(("tool_id", "string"), ("side", "string"));
            target["properties"]!["tool_id"]!["enum"] = new JsonArray(fi.FaceInputTools.Select(t => JsonValue.Create(t)).ToArray<JsonNode?>());
            target["properties"]!["side"]!["enum"] = new JsonArray(new JsonNode?[] { "exterior", "interior", "view" });
            Capabilities.UpdateSchema("tool_pick_faces", target);
        }
        if (HostInspection is ICompanionToolAnimation ta)
        {
            var schema = CapabilityRegistry.ObjectSchema(("tool_id", "string"));
            schema["properties"]!["tool_id"]!["enum"] = new JsonArray(ta.AnimatableTools.Select(t => JsonValue.Create(t)).ToArray<JsonNode?>());
            Capabilities.UpdateSchema("tool_animate", schema);
        }
        var settings = SettingsTools();
        // The two settings capabilities share the merged list; model_run_tool gets the runnable
        // tools plus an extra current_settings boolean.
        foreach (var (name, allowed) in new[] { ("settings_suggest", settings), ("settings_apply", settings), ("model_run_tool", _runnableTools) })
        {
            var target = CapabilityRegistry.ObjectSchema(("tool_id", "string"), ("values", "object"));
            target["properties"]!["tool_id"]!["enum"] = new JsonArray(allowed.Select(t => JsonValue.Create(t)).ToArray<JsonNode?>());
            if (name == "model_run_tool") target["properties"]!["current_settings"] = new JsonObject { ["type"] = "boolean" };
            Capabilities.UpdateSchema(name, target);
        }
    }
    /// <summary>
    /// Open [a, b] and catalogue [b, c] give [a, b, c]; matching is ordinal, so "A" and "a" both
    /// stay.
    /// </summary>
    private IReadOnlyList<string> SettingsTools()
        => _openTools.Concat((HostInspection as ICompanionSettingsCatalogue)?.SettingsTools ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();
}
