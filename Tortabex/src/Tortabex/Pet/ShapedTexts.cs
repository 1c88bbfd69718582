namespace PetCompanion.Core.UI;

// The shaped-reply string tables the face-input read answers with; their text is not in the
// repository, so each member is its own name as an opaque token.
internal static class ShapedTasks
{
    internal static string ExtractorsTools => nameof(ExtractorsTools);
}

internal static class ShapedLabels
{
    internal static string ExtractorToolsUnloaded => nameof(ExtractorToolsUnloaded);
}
