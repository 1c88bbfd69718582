using Autodesk.Revit.DB;
using Tortabex;
using Xunit;

namespace Pixy.Tests;

/// <summary>
/// The theme's write-and-revert beneath the window-bound session: a category's graphic
/// overrides in a view are staged field by field, recorded on a receipt, verified and restored.
/// </summary>
public class ThemeTests
{
    private static (Document Doc, View View, Category Walls) Model()
    {
        var doc = new Document { Title = "Theme" };
        View view = View3D.CreateIsometric(doc, new ViewFamilyType(doc, "3D", ViewFamily.ThreeDimensional).Id);
        return (doc, view, doc.Settings.Categories[BuiltInCategory.OST_Walls]);
    }

    // Stages the theme's ink and weight on a category, writes them to the view and records the edit.
    private static PresentationRevert Apply(View view, Category category, Color ink, int weight, string unavailable = null)
    {
        var receipt = new PresentationRevert();
        var fields = new PresentationRevert.CategoryFields(unavailable);
        using var original = view.GetCategoryOverrides(category.Id);
        using var staged = new OverrideGraphicSettings(original);
        fields.Set(original, staged, o => o.ProjectionLineColor, (o, c) => o.SetProjectionLineColor(c), ink, PresentationRevert.SameColor);
        fields.Set(original, staged, o => o.ProjectionLineWeight, (o, w) => o.SetProjectionLineWeight(w), weight);
        if (unavailable != null)
        {
            fields.ReportUnavailable(receipt, category.Name, new PresentationTrace("Test"));
            return receipt;
        }
        view.SetCategoryOverrides(category.Id, staged);
        fields.Record(receipt, view, category, new PresentationTrace("Test"));
        return receipt;
    }

    [Fact]
    public void Preset_IsWrittenToTheViewsOverrides_AndRevertedToWhatStoodBefore()
    {
        var (doc, view, walls) = Model();
        view.SetCategoryOverrides(walls.Id, new OverrideGraphicSettings().SetProjectionLineWeight(3));
        var ink = new Color(149, 98, 98);

        PresentationRevert receipt = Apply(view, walls, ink, 5);

        receipt.Verify(doc);
        Assert.Equal(2, receipt.AppliedProperties);
        Assert.Contains(view.UniqueId, receipt.ChangedViews);
        Assert.True(PresentationRevert.SameColor(ink, view.GetCategoryOverrides(walls.Id).ProjectionLineColor));

        receipt.Restore(doc);
        receipt.Verify(doc, restored: true);
        var after = view.GetCategoryOverrides(walls.Id);
        Assert.False(after.ProjectionLineColor.IsValid);
        Assert.Equal(3, after.ProjectionLineWeight);
        Assert.Equal(2, receipt.Restored.Count);
        Assert.Empty(receipt.Kept);
    }

    [Fact]
    public void Revert_KeepsWhatWasChangedSince_AndWhatIsGone()
    {
        var (doc, view, walls) = Model();
        PresentationRevert receipt = Apply(view, walls, new Color(10, 20, 30), 5);
        // Someone sets another weight after the theme was applied: that value stays.
        view.SetCategoryOverrides(walls.Id, view.GetCategoryOverrides(walls.Id).SetProjectionLineWeight(9));

        receipt.Restore(doc);

        var after = view.GetCategoryOverrides(walls.Id);
        Assert.Equal(9, after.ProjectionLineWeight);
        Assert.False(after.ProjectionLineColor.IsValid);
        Assert.Contains(receipt.Kept, k => k.Contains("ProjectionLineWeight preserved newer 9"));

        // A view deleted since is kept as a note, not an error.
        PresentationRevert second = Apply(view, walls, new Color(1, 2, 3), 4);
        doc.Delete(view.Id);
        second.Restore(doc);
        Assert.Contains(second.Kept, k => k.EndsWith("owner missing"));
    }

    [Fact]
    public void Apply_RecordsNothingForFieldsAlreadySet_OrACategoryThatIsUnavailable()
    {
        var (doc, view, walls) = Model();
        view.SetCategoryOverrides(walls.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(1, 2, 3)).SetProjectionLineWeight(4));
        PresentationRevert same = Apply(view, walls, new Color(1, 2, 3), 4);
        Assert.Equal(0, same.Count);
        Assert.Empty(same.ChangedViews);

        PresentationRevert skipped = Apply(view, walls, new Color(9, 9, 9), 7, unavailable: "not in this view");
        Assert.Equal(0, skipped.Count);
        Assert.Equal(2, skipped.SkippedProperties);
        Assert.Equal(1, skipped.Skipped);
        Assert.Equal(4, view.GetCategoryOverrides(walls.Id).ProjectionLineWeight);
    }

    [Fact]
    public void Colours_CompareByChannel_WithUnsetAndMissingAlike()
    {
        Assert.True(PresentationRevert.SameColor(null, Color.InvalidColorValue));
        Assert.True(PresentationRevert.SameColor(new Color(255, 0, 0), new Color(255, 0, 0)));
        Assert.False(PresentationRevert.SameColor(new Color(255, 0, 0), null));
        Assert.False(PresentationRevert.SameColor(new Color(255, 0, 0), new Color(255, 0, 1)));
    }
}
