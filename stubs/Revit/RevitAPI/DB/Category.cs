// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;

namespace Autodesk.Revit.DB;

/// <summary>A category of elements; built-in ones are named after their enum member.</summary>
public class Category : APIObject
{
    internal Category(ElementId id, string name)
    {
        Id = id;
        Name = name;
        BuiltInCategory = Enum.IsDefined(typeof(BuiltInCategory), (int)id.Value) ? (BuiltInCategory)(int)id.Value : BuiltInCategory.INVALID;
        CategoryType = name.EndsWith("Tags", StringComparison.Ordinal) ? CategoryType.Annotation : CategoryType.Model;
    }

    public ElementId Id { get; }
    public string Name { get; set; }
    public BuiltInCategory BuiltInCategory { get; }
    public CategoryType CategoryType { get; set; }
    public bool AllowsBoundParameters { get; set; } = true;
    public bool IsCuttable { get; set; } = true;
    public Category Parent { get; set; }
    public Color LineColor { get; set; } = new Color(0, 0, 0);
    public Material Material { get; set; }
    public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

    private readonly System.Collections.Generic.Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new System.Collections.Generic.Dictionary<GraphicsStyleType, GraphicsStyle>();

    /// <summary>The category's line style of the given kind (held once the host or add-in gives one).</summary>
    public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) =>
        _styles.TryGetValue(graphicsStyleType, out var style) ? style : null;

    public void SetGraphicsStyle(GraphicsStyleType graphicsStyleType, GraphicsStyle style) => _styles[graphicsStyleType] = style;

    public static Category GetCategory(Document document, ElementId categoryId) =>
        categoryId == null || categoryId == ElementId.InvalidElementId ? null
            : document.Settings.Categories.Get(categoryId.Value, Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value) ? ((BuiltInCategory)(int)categoryId.Value).ToString() : categoryId.ToString());

    public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories[categoryId];
}
