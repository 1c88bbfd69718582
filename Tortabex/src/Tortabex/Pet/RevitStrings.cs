namespace Tortabex.Pet;

/// <summary>The labels of Revit's own controls that RevitUiLocator finds by name.</summary>
internal static class RevitStrings
{
    public const string EditType = "Edit Type";
    public const string Duplicate = "Duplicate";
    public const string Rename = "Rename";
    public const string Delete = "Delete";
    public const string CategoriesAndTypes = "Categories and Types";
}
