/*
 * Answers the companion's questions from one loaded PetKnowledge: the tool catalogue, product
 * articles, feature guides and the map of loaded source paths. Contains decides whether an id
 * names a readable document. List and Read turn catalogue entries into reply text. Capabilities
 * builds a fixed self-description around the agent's tool list. Every member reads the knowledge
 * held at construction, and the class keeps no other state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PetCompanion.Core.Ai;
using PetCompanion.Core.Catalog;

namespace PetCompanion.Core.Chat;

/// <summary>The installed reference the companion answers from: the tool
/// catalogue, product articles, feature guides and loaded source paths.</summary>
public sealed class CompanionReference
{
    private readonly PetKnowledge _knowledge;
    public CompanionReference(PetKnowledge knowledge)
    {
        _knowledge = knowledge;
    }

    public ToolCatalog Tools => _knowledge.Tools;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the panel test is one alternative: "panel:Modify" is
    /// accepted only when "Modify" (the id after its six-character prefix) is a catalogue category.
    /// </summary>
    public bool Contains(string id) =>
        id is "index" or "capabilities" or "sources" ||
        _knowledge.Tools.Find(id) != null || _knowledge.Product.Find(id) != null ||
        id.StartsWith("panel:", StringComparison.Ordinal) &&
        _knowledge.Tools.Categories.Contains(id[6..]);

    /// <summary>The relative path of a loaded reference by its bare file name
    /// ("features.json" → "references/features.json"), or null when it was not
    /// loaded.</summary>
    public string? SourcePath(string file) =>
        _knowledge.SourcePaths.TryGetValue(file, out var path) ? path : null;

    /// <summary>
    /// Each PetAgent tool becomes one "• name: description" line between the fixed paragraphs, so
    /// the list follows the agent's registered tools.
    /// </summary>
    public string Capabilities() =>
        "I use a general local model plus retrieved Tortabex documentation; there is no verified Tortabex-specific model training.\n\n" +
        "Available model functions:\n" +
        string.Join("\n", PetAgent.Tools.Select(t => "• " + t.Name + ": " + t.Description)) +
        "\n\nIn the Revit host, supported inspections read selected element data and applied ribbon gate observations on the Revit API thread. The host can also inspect your signed-in license listing, display saved local chats and loaded source locations, and open account/support or reviewed purchase pages after your click. It has no live GitHub, web browsing, external email/messages, arbitrary file access, or authoritative balance/effective-plan tool. Documentation source references are not live repository access.";

    public string List(string category = "")
    {
        // An empty category lists the whole catalogue; anything else is narrowed by InCategory.
        var matches = string.IsNullOrEmpty(category)
            ? _knowledge.Tools.Tools
            : _knowledge.Tools.InCategory(category);
        // No matches, including an empty catalogue, returns the known categories instead of an
        // empty list.
        if (matches.Count == 0)
            return "No such category is present in the installed catalogue. Categories: " +
                string.Join(", ", _knowledge.Tools.Categories) +
                ". This does not prove a product feature is absent.";
        // The heading names the category only when one was given, and the source falls back to the
        // bare file name when its path was not loaded.
        return $"Complete installed catalogue list{(category.Length == 0 ? "" : " for " + category)} ({matches.Count} entries):\n" +
            string.Join("\n", matches.Select(t => "• " + t.Name + " — " + t.Summary)) +
            "\n\nSource: " + (SourcePath("pet-tools.json") ?? "pet-tools.json") +
            ". Catalogue inclusion does not establish current account access.";
    }

    public string Read(string id)
    {
        // A product article wins over a tool with the same id, and then nothing from the tool
        // entry is added.
        if (_knowledge.Product.Find(id) is { } article)
            return CustomerReply.Text(article.Text);
        var tool = _knowledge.Tools.Find(id);
        if (tool is null) return "That document is not in the installed reference.";

        // Entry + features + written-up how-to, fetched on demand.
        var sb = new System.Text.StringBuilder(tool.Name).AppendLine().AppendLine(tool.Summary);
        // The catalogue entry's own details, when it has any.
        if (!string.IsNullOrWhiteSpace(tool.Details))
            sb.AppendLine(tool.Details);
        // The entry's requirements sentence, when it has one.
        var requires = tool.RequirementsSentence();
        if (requires is not null) sb.AppendLine(requires);
        // Feature guides and help articles are looked up by the same id as the tool, so an entry
        // without them yields only its name, summary and optional details.
        if (_knowledge.Features.For(id) is { } guide)
        {
            sb.AppendLine().AppendLine(guide.Intro);
            foreach (var feature in guide.Features)
                sb.AppendLine("• " + feature.Name + ": " + feature.Says);
        }
        // Help pages are grouped by the exact catalogue id.
        foreach (var toolArticle in _knowledge.Product.Articles.Where(a => a.ToolId == id))
            sb.AppendLine().AppendLine(CustomerReply.Text(toolArticle.Text));
        var reply = sb.ToString();
        return CustomerReply.Text(reply);
    }
}
