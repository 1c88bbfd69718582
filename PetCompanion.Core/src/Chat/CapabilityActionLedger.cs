/*
 * Collects the results of the capability calls made while one chat reply is handled, and merges
 * them into a single outcome. Record is called after each call. It notes which capabilities were
 * attempted, including the steps inside a workflow. It also drops a settings suggestion once that
 * suggestion has been applied or its tool run has been queued for approval. Result then gives
 * nothing, the single report, or a merged report.
 */
namespace PetCompanion.Core.Chat;

public sealed class CapabilityActionLedger
{
    private readonly List<CapabilityResult> _reports = [];
    private readonly HashSet<string> _attempted = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the settings_suggest report for each tool id, compared without regard to case, so that
    /// a later apply or run for that tool can remove it.
    /// </summary>
    private readonly Dictionary<string, CapabilityResult> _recommendations = new(StringComparer.OrdinalIgnoreCase);
    public bool Attempted(string id) => _attempted.Contains(id);
    public bool HasReports => _reports.Count > 0;

    public void ReportProblem(CapabilityResult problem) => _reports.Add(problem);

    public void Record(CapabilityRegistry registry, string id, System.Text.Json.Nodes.JsonObject args, CapabilityResult result)
    {
        void Note(string name, System.Text.Json.Nodes.JsonObject input)
        {
            // A workflow records every step's capability as attempted, and a step without a
            // capability adds an empty name.
            _attempted.Add(name);
            if (name != "workflow") return;
            if (input["steps"] is System.Text.Json.Nodes.JsonArray steps)
                foreach (var step in steps.OfType<System.Text.Json.Nodes.JsonObject>())
                    _attempted.Add(step["capability"]?.ToString() ?? "");
        }
        // Calls without an effect are neither reported nor marked as attempted.
        if (!registry.HasEffect(id, args)) return;
        var target = args["tool_id"]?.ToString() ?? "";
        // A verified apply, or a tool run that waits for approval, replaces the earlier suggestion
        // for the same tool.
        if (target.Length > 0 && (id == "settings_apply" && result.Verified || id == "model_run_tool" && result.Status == "awaiting_approval")
            && _recommendations.Remove(target, out var suggestion))
            _reports.Remove(suggestion);
        if (id == "settings_suggest" && result.Verified && target.Length > 0)
            _recommendations[target] = result;
        _reports.Add(result);
        Note(id, args);
    }

    /// <summary>
    /// With several reports, the status is chosen in this order: cancelled, failed,
    /// awaiting_approval, then all verified, otherwise unverified. Messages are joined line by
    /// line, and only the last three buttons are kept.
    /// </summary>
    public CapabilityResult? Result => _reports.Count switch
    {
        0 => null,
        1 => _reports[0],
        _ => new CapabilityResult(
            _reports.Any(r => r.Status == "cancelled") ? "cancelled"
                : _reports.Any(r => r.Failed) ? "failed"
                : _reports.Any(r => r.Status == "awaiting_approval") ? "awaiting_approval"
                : _reports.All(r => r.Verified) ? CapabilityResult.VerifiedSequenceStatus(_reports)
                : "unverified",
            string.Join("\n", _reports.Select(r => r.Message)),
            _reports.All(r => r.Verified),
            new System.Text.Json.Nodes.JsonArray(_reports.Select(r => System.Text.Json.Nodes.JsonNode.Parse(r.ToJson())).ToArray()),
            _reports.SelectMany(r => r.Buttons ?? []).TakeLast(3).ToArray())
    };
}
