using System.Text.RegularExpressions;
using PetCompanion.Core.Navigation;

namespace PetCompanion.Core.Chat;

/// <summary>
/// "Change the head height of these doors" is a Revit tutorial: a type parameter lives under
/// Edit Type, and a one-line answer is useless without the round trip. Everything here is the
/// *detection and the plan*; reading the element's wiring and attaching the steps is
/// <see cref="ChatService"/>'s job, because that is where the element comes from.
/// </summary>
public static class ParameterChange
{
    /// <summary>An instruction, not a question of substance: the verb and a something to change.</summary>
    private static readonly Regex Verb = new(
        @"\b(change|edit|set|modify|adjust|update|increase|decrease|reduce|enlarge|resize|alter)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Something in the model is meant: a determiner and a noun ending the question
    /// ("change the head height of these doors"), or "this", "these", "selected" or
    /// "selection" anywhere in it.
    /// </summary>
    private static readonly Regex InModel = new(
        @"\b(this|these|that|those|selected|selection|my|the)\s+(\w+)\s*\??$" +
        @"|\b(this|these|selected|selection)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The thing being changed: the words between the verb and "of", "on", "for", "in" or
    /// "to", as in "change the head height of these doors".
    /// </summary>
    private static readonly Regex Phrase = new(
        @"\b(?:change|edit|set|modify|adjust|update|increase|decrease|reduce|alter)\s+(?:the\s+|its\s+|my\s+)?" +
        @"(?<p>[a-z][\w ]{0,30}?)\s+(?:of|on|for|in|to)\b",
        RegexOptions.IgnoreCase);

    /// <summary>"…of these doors": the named subject at the end of the question.</summary>
    private static readonly Regex Thing = new(
        @"\b(?:this|these|that|the|my|selected)\s+(?<n>[a-z]\w{2,30})\s*[.?!]?\s*$",
        RegexOptions.IgnoreCase);

    /// <summary>What a follow-up looks like when we asked which element they meant.</summary>
    private static readonly Regex Selected = new(
        @"\b(selected|select(ed)? it|picked|clicked( on)? it|done|did it|"
        + @"i did|ready|ok(ay)?|now)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Both tests must pass: a verb alone is not enough, and InModel runs on the trimmed text
    /// because its first branch anchors at the end, so trailing spaces would otherwise defeat "the
    /// doors?".
    /// </summary>
    public static bool IsRequest(string question)
        => Verb.IsMatch(question) && InModel.IsMatch(question.Trim());

    /// <summary>
    /// "I've selected it" is an answer, not a question, but it must still *read* as one to
    /// continue the question that made us ask for the selection.
    /// </summary>
    public static bool IsFollowUp(string question)
        => Selected.IsMatch(question) && question.Length <= 80;

    /// <summary>
    /// The parameter the question asks about, as it was said ("Head Height", not a guess at
    /// Revit's canonical name) -- which is the form <see cref="Find"/> can then match.
    /// </summary>
    public static string? AskedParameter(string question)
    {
        // The lazy group takes the shortest run up to the first "of", "on", "for", "in" or "to",
        // so "set the width of the door to 900" yields "width", not "width of the door". "enlarge"
        // and "resize" are verbs here but not in this pattern, so those requests give null.
        var m = Phrase.Match(question);
        return m.Success ? m.Groups["p"].Value.Trim() : null;
    }

    /// <summary>
    /// The thing as the person named it: "doors", "shelf", "wall", lower-cased.
    /// </summary>
    public static string? AskedThing(string question)
    {
        // Trimmed first because the pattern is anchored at the end; the noun must be three to
        // thirty-one word characters, so "set this up" yields nothing.
        var m = Thing.Match(question.Trim());
        return m.Success ? m.Groups["n"].Value.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Which of the element's parameters the question is about, by name, preferring the
    /// longest match so "depth" cannot win "head depth". At equal length the instance
    /// parameter wins, because instance parameters are checked first.
    /// </summary>
    public static (ElementParameter Parameter, bool IsType)? Find(SelectedElement element, string question)
    {
        (ElementParameter Parameter, bool IsType)? best = null;
        // Starting at zero together with the three-character floor means a name of one or two
        // letters can never match.
        var bestLength = 0;
        // Instance parameters come first, so with the strict "<=" below a type parameter of the
        // same length never replaces an instance one.
        foreach (var (list, isType) in new[]
        {
            (element.InstanceParameters, false),
            (element.TypeParameters, true),
        })
        {
            foreach (var p in list)
            {
                var name = p.Name.Trim();
                // Names are compared trimmed, so a parameter named " Width " still matches and its
                // padding does not inflate its length.
                if (name.Length < 3 || name.Length <= bestLength) continue;
                // Whole-word, because "Width" must not match "widthwise".
                if (Regex.IsMatch(question, @"(?<![\w])" + Regex.Escape(name) + @"(?![\w])",
                        RegexOptions.IgnoreCase))
                {
                    best = (p, isType);
                    bestLength = name.Length;
                }
            }
        }
        // Null when no parameter name appears in the question; the caller has to handle that.
        return best;
    }

    /// <summary>
    /// "doors" -> "door", "categories" -> "category"; words ending in "ss" stay as they are.
    /// </summary>
    public static string Singular(string category)
    {
        var c = category.Trim().ToLowerInvariant();
        // Only three suffix rules: "doors" gives "door", "categories" gives "category", "glass"
        // stays "glass"; irregular plurals such as "shelves" become "shelve".
        return c.EndsWith("ies") ? c[..^3] + "y"
            : c.EndsWith("s") && !c.EndsWith("ss") ? c[..^1]
            : c;
    }

    /// <summary>
    /// The walk-through for changing one parameter: in the Properties palette for an instance
    /// parameter, or through Edit Type, the row, Apply and OK for a type parameter.
    /// </summary>
    public static RevitGuidePlan Plan(
        SelectedElement element,
        ElementParameter parameter,
        bool isType)
    {
        var name = parameter.Name.Trim();
        var category = Singular(element.Category);
        // Blank values show no "(now …)" note at all rather than an empty one.
        var current = string.IsNullOrWhiteSpace(parameter.Value)
            ? ""
            : $" (now {parameter.Value.Trim()})";

        // Instance parameters need two steps, while type parameters need four that open and close
        // Type Properties; the waits make the type path pause until the dialog actually opens or
        // closes.
        if (!isType)
        {
            // An instance parameter lives in the Properties palette itself, so there is no
            // dialog to open and no type to be accidentally applying everywhere.
            return new RevitGuidePlan(
                $"Change {name}",
                [
                    new RevitGuideStep(RevitControl.PaletteParameter, name,
                        $"{name} is set on this {category} itself, so it's here in the Properties " +
                        $"palette{current}. Click the value and type the new {name.ToLowerInvariant()}.",
                        RevitGuideWait.UserNext),
                    new RevitGuideStep(
                        RevitControl.PaletteApply, null,
                        $"Then press Apply, or move the mouse back into the view. Only this {category} changes.",
                        RevitGuideWait.UserNext),
                ],
                $"That's it: the {category} now has the new {name.ToLowerInvariant()}.");
        }

        // A blank type name falls back to "this type", so the quoted text in the steps still reads
        // as a sentence.
        var typeName = element.Type.Trim().Length > 0 ? element.Type.Trim() : "this type";

        return new RevitGuidePlan(
            $"Change {name}",
            [
                new RevitGuideStep(RevitControl.EditType, null,
                    $"{name} belongs to the {category}'s type, \"{typeName}\", so it's changed in the " +
                    "type. Press Edit Type here in the Properties palette.",
                    RevitGuideWait.TypePropertiesOpens),
                new RevitGuideStep(RevitControl.TypeParameter, name,
                    $"Here's {name}{current}. Click the value and type the new " +
                    $"{name.ToLowerInvariant()}. This changes every {category} of type " +
                    $"\"{typeName}\" in the project; to change only this one, press Duplicate " +
                    $"first and name the new type.",
                    RevitGuideWait.UserNext),
                new RevitGuideStep(RevitControl.TypeApply, null,
                    "Press Apply to see the change in the model.",
                    RevitGuideWait.UserNext),
                new RevitGuideStep(RevitControl.TypeOk, null,
                    "Then press OK to close Type Properties.",
                    RevitGuideWait.TypePropertiesCloses),
            ],
            $"Done: \"{typeName}\" now has the new {name.ToLowerInvariant()}.");
    }
}
