using System;
using System.Collections.Generic;
using System.Linq;

namespace PetCompanion.Core.Chat;

/// <summary>
/// A local tool operation's last observed truth.
/// </summary>
public sealed record ToolLifecycleSnapshot(
    string ToolId,
    string? OperationId,
    string? DocumentId,
    string State,
    DateTimeOffset ObservedAt,
    string Message,
    bool BlocksLaunch,
    bool CurrentDocument,
    bool ResultVerified = false);

/// <summary>
/// A tool as the user knows it: what it is called, where it sits, what it needs. Read
/// from the one place a tool is declared, and from one section of Pixy's own handbook.
/// </summary>
public sealed record ToolProfile(
    string Id,
    string Name,
    string? Where,
    string? Summary,
    string? Needs,
    IReadOnlyDictionary<string, string> Parts)
{
    /// <summary>
    /// Which part of the handbook a tool's section has, and the headings that introduce it.
    /// </summary>
    public static readonly IReadOnlyList<(string Kind, string[] Asks)> Kinds =
    [
        ("what", ["What it does", "What it is"]),
        ("before", ["Before you start"]),
        ("steps", ["Step by step"]),
        ("options", ["Every option"]),
        ("creates", ["What it creates or changes", "What it creates"]),
        ("limits", ["Good to know / limits", "Good to know", "Limits"]),
        ("problems", ["Common problems"]),
    ];

    static readonly System.Text.RegularExpressions.Regex Heading = new(
        @"^\*\*(?<label>[^*\r\n]+?):\*\*\s*", System.Text.RegularExpressions.RegexOptions.Multiline);

    public static IEnumerable<string> PartNames => Kinds.Select(k => k.Kind);

    public static ToolProfile From(Catalog.ToolEntry tool, PixyHandbook.Section? section)
    {
        var parts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (section is not null)
        {
            var matches = Heading.Matches(section.Text);
            for (int i = 0; i < matches.Count; i++)
            {
                var label = matches[i].Groups["label"].Value.Trim();
                var from = matches[i].Index + matches[i].Length;
                // The body runs from the end of this heading to the start of the next one, or to
                // the end of the section for the last heading, so text before the first heading
                // never lands in any part.
                var to = i + 1 < matches.Count ? matches[i + 1].Index : section.Text.Length;
                var body = section.Text[from..to].Trim();
                // Labels are compared without regard to case, and the trailing colon sits inside
                // the bold markers, so "**Limits:**" matches while "**Limits**:" does not.
                var kind = Kinds.FirstOrDefault(k => k.Asks.Any(h =>
                    string.Equals(h, label, StringComparison.OrdinalIgnoreCase)));
                // Headings that match no known kind, and headings with nothing under them, are
                // dropped.
                if (kind.Kind is null || body.Length == 0) continue;
                // A kind that appears twice, such as both "Good to know" and "Limits", keeps both
                // bodies joined by a newline, in section order.
                parts[kind.Kind] = parts.TryGetValue(kind.Kind, out var existing)
                    ? existing + "\n" + body : body;
            }
        }
        return new(tool.Id, tool.Name, tool.RibbonPath, tool.Summary, tool.RequirementsSentence(), parts);
    }

    /// <summary>The named part, or every part when "part" is absent or "all".</summary>
    public string Text(string? part = null)
    {
        if (!string.IsNullOrWhiteSpace(part) && part != "all")
            return Parts.TryGetValue(part, out var one) ? one : "";
        // Parts come out in the order of Kinds, not the order of the section, and each is titled
        // with its first heading.
        return string.Join("\n\n",
            Kinds.Where(k => Parts.ContainsKey(k.Kind)).Select(k => k.Asks[0] + ":\n" + Parts[k.Kind]));
    }
}

/// <summary>
/// One setting Pixy shows for a slot.
/// </summary>
public sealed record ToolSettingView(
    string Key,
    string Label,
    string Kind,
    string Value,
    string? Unit,
    double? Min,
    double? Max,
    IReadOnlyList<string>? Choices,
    string? Meaning,
    bool Active)
{
    /// <summary>A value that must never be shown or sent, such as a key.</summary>
    public bool Secret { get; init; }
}
