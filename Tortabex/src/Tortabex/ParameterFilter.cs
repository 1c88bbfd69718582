namespace Tortabex;

/// <summary>The scope a selection field's parameter comes from; its label is also the field key's first part.</summary>
internal static class ParameterFilter
{
    internal const string Shared = "Shared";
    internal const string BuiltIn = "Built-in";
    internal const string Project = "Project";
    internal const string Global = "Global";
    internal const string FamilyScoped = "Family";
}

/// <summary>Whether a parameter is read from the element itself or from its type.</summary>
internal enum BindingKind
{
    Instance,
    Type,
}
