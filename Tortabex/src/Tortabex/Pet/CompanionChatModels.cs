namespace Tortabex.Pet;

/// <summary>The fixed words a read-only model query answers with (PetHostInspection.Query).</summary>
internal static class CompanionChatModels
{
    internal const string NoOpenRevitProject = "No Revit project is open.";
    internal const string NotSetPlaceholder = "(not set)";
    internal const string ReadOnlyInspectionSource = "read-only Revit inspection";
    internal const string ScopeVisibleModel = "model";
    internal const string ScopeSelectedElements = "selected elements";
    internal const string ScopeElements = "elements";
    internal const string ScopeLevelsSuffix = " levels, e.g. ";
    internal const string ScopeLevelPending = "(no level)";
    internal const string ConclusionComplete = "Counted from the model itself.";
    internal const string ConclusionPartialLimited = " The scan stopped at its limit, so the numbers are partial.";
    internal const string UnitMetres = "m";
}
