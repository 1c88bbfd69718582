/*
 * Provides small static helpers and state types for PetAgent: placeholder tokens, normalization of
 * product text, formatting of preparation notes, an attachment size check and a direction check.
 * The helpers are independent and hold no state. RunState groups mutable flags, strings and
 * string-keyed collections into one object. Its collections are readonly fields with ordinal,
 * case-sensitive comparers.
 */
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text.RegularExpressions;
using PetCompanion.Core.Catalog;
using PetCompanion.Core.Chat;

namespace PetCompanion.Core.Ai;

public sealed partial class PetAgent
{
    /// <summary>
    /// Index 0 gives ⟦A⟧ and index 1 gives ⟦B⟧.
    /// </summary>
    internal static string ModelPlaceholder(int index) => "⟦" + (char)('A' + index) + "⟧";

    /// <summary>
    /// Lowercases the text and turns underscores into spaces. Each run of non-letter, non-digit
    /// characters becomes one space, and so does a parenthesized group with the separators around
    /// it. For example, "Pet_Food (Large)" becomes " pet food ". Null input yields two spaces.
    /// </summary>
    internal static string ProductWords(string value) => " " + Regex.Replace(
        (value ?? "").ToLowerInvariant().Replace('_', ' '), @"[^\p{L}\p{N}(]*(?:\([^)]*\)[^\p{L}\p{N}(]*)+|[^\p{L}\p{N}]+", " ").Trim() + " ";

    internal static string PreparationNotes(OperationStep step)
    {
        // Skips blank messages and any message equal to the receipt's, then removes duplicates.
        string[] notes = step.Preparations
            .Select(r => r.Message)
            .Where(m => !string.IsNullOrWhiteSpace(m) && m != step.Receipt?.Message)
            .Distinct()
            .ToArray();
        // Returns an empty string when there are no notes; otherwise each note ends with a
        // newline.
        return notes.Length == 0 ? "" : string.Join("\n", notes) + "\n";
    }

    internal sealed record TurnAct(
        string Act,
        bool CurrentValues,
        bool AlsoInfo,
        bool Effects = false,
        bool Selection = false);

    internal sealed class RunState
    {
        public bool RefreshNeeded;
        public string LastActivity;
        public AiToolRequest Request;
        public string ConversationContext;
        public CapabilityResult OperationResult;
        public bool ContinuationAttempted;
        public bool RepairRequested;
        public bool WindowActionAttempted;
        public bool AnswerOnly;
        public bool EffectRequested;
        public bool InteractiveHandoff;
        public bool HostInteractionActive;
        public bool SettingsRetried;
        public bool ApplyUpgradeAllowed;
        public bool EmptyRetried;
        public string HostOpened;
        public string ApprovalSummary;
        public ChatAction Action;
        public bool AccessAttempted;
        public bool AccountRead;
        public bool SettingsRead;
        public string SettingsTool;
        public readonly CapabilityActionLedger Actions = new();
        public readonly HashSet<string> Observations = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> ReadFacts = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> LifecycleFacts = new(StringComparer.Ordinal);
        public readonly Dictionary<string, CapabilityResult> LaunchReceipts = new(StringComparer.Ordinal);
        public string RequiredGoal = "";
        public readonly HashSet<string> PreparedWindows = new(StringComparer.Ordinal);
        public string NamedTool = "";
        public string SettingsRaw = "";
        public string Question = "";
        public readonly Dictionary<string, string> KeyLabels = new(StringComparer.Ordinal);
        public string LiveSummary = "";
        public readonly HashSet<string> Recommended = new(StringComparer.Ordinal);
        public readonly HashSet<string> Applied = new(StringComparer.Ordinal);
        public readonly List<string> Shown = new();
        public readonly List<CompanionAction> Buttons = new();
    }

    /// <summary>
    /// The limit is 12,582,912 bytes, and a file of exactly that size passes. An oversized file
    /// returns a null path and a message naming the file.
    /// </summary>
    internal static (string Path, string Error) Attachment(string path)
        => new FileInfo(path).Length <= 12 * 1024 * 1024
            ? (path, null)
            : (null, Path.GetFileName(path) + " is larger than 12 MB. Save a smaller copy and ask again.");

    /// <summary>
    /// For "up" with now 5 and to 3, this returns true. Equal values, or any other direction
    /// string, return false.
    /// </summary>
    internal static bool ReversesDirection(string direction, double now, double to)
        => (direction == "up" && to < now) || (direction == "down" && to > now);

    /// <summary>
    /// Uses exactly the same normalization as ProductWords.
    /// </summary>
    internal static string ProductDomains(string value) => ProductWords(value);
}
