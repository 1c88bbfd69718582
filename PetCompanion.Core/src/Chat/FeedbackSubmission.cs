using System.Text.RegularExpressions;

namespace PetCompanion.Core.Chat;

// A reviewable, user-initiated product suggestion.
public sealed record FeatureSuggestionDraft(string Feature, string RelatedTool);

public sealed record FeatureSuggestion(
    string Feature,
    string Objective,
    string RelatedTool,
    string PixyVersion,
    string Name,
    string Email)
{
    /// <summary>
    /// Limits are checked on the raw untrimmed text.
    /// </summary>
    public const int FeatureLimit = 1800;
    public const int ObjectiveLimit = 800;

    // The full text of the suggestion, built from its fields.
    public string Message =>
        "Pixy — Feature Suggestion\n\n" +
        $"Requested feature: {Feature.Trim()}\n" +
        (Objective.Trim().Length > 0 ? $"User's objective: {Objective.Trim()}\n" : "") +
        (RelatedTool.Trim().Length > 0 ? $"Related Pixy tool: {RelatedTool.Trim()}\n" : "") +
        (string.IsNullOrWhiteSpace(PixyVersion) ? "" : $"Pixy version: {PixyVersion.Trim()}\n") +
        "Submission source: Pixy Local Assistant";

    // Why the draft can't be sent yet; null when it's ready.
    public string? Problem()
    {
        // Checks run in order and the first failure is returned, so the user fixes one thing at a
        // time.
        if (Feature.Trim().Length == 0) return "Describe the feature you'd like.";
        if (Feature.Length > FeatureLimit) return $"Keep the feature description under {FeatureLimit:N0} characters.";
        if (Objective.Length > ObjectiveLimit) return $"Keep the objective under {ObjectiveLimit:N0} characters.";
        if (Name.Length > 120) return "Keep the name under 120 characters.";
        // Loose shape check only: something, an at sign, and a dotted domain, with no spaces.
        if (Email.Trim().Length == 0 || !Regex.IsMatch(Email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            return "Enter the email address the Pixy team can reply to.";
        // Name and email are left out, since they are meant to carry personal text.
        if (ContainsSecret(Feature + " " + Objective + " " + RelatedTool))
            return "Remove the key, token or password from the text: suggestions never need one.";
        // \n \r \t are legitimate layout in a multi-line message; any other control
        // character is corruption, not structure.
        if (Message.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')))
            return "Remove the unusual characters from the text.";
        return null;
    }

    // Credential-shaped strings are refused outright, because the draft is free
    // text and free text is how secrets travel.
    public static bool ContainsSecret(string text) =>
        Regex.IsMatch(text, @"\b(?:sk|pk|rk)-[\w-]{6,}|\bapi[ _-]?key\s*[:=]|\bpassword\s*[:=]|\btoken\s*[:=]|\b[A-Za-z0-9_\-]{32,}\b", RegexOptions.IgnoreCase);
}

public sealed record FeatureDelivery(FeatureDeliveryState State, string Message);
